using System.IO;
using System.Net;
using System.Text.Json;
using Xunit;

namespace in_ad_sync_worker.Tests
{
    [Collection("machine")]
    public class StartTests
    {
        private const string Waiting = "Queue acme/adauth is waiting for messages";

        [Fact]
        public void FirstRunWithInitStoresTheConfigAndLaterStartsUseIt()
        {
            using (var worker = new WorkerProcess("in_ad_sync_worker.dll", "-init", "acme-setup-token"))
            {
                Assert.True(worker.WaitFor(Waiting), worker.Output);
            }
            var stored = JsonDocument.Parse(File.ReadAllText(Machine.AppSettings)).RootElement.GetProperty("Syvidex_Config").GetProperty("config").GetString();
            // Uses the key that Worker derives from the host name: lowercased, then padded on the
            // left with X to 32 characters. A host named vm thus gives thirty X followed by vm.
            var config = JsonSerializer.Deserialize<Syvidex_Config>(Worker.Decrypt(stored, Dns.GetHostName().ToLower().PadLeft(32, 'X')));
            Assert.Equal("ACME", config.CompanyCode);
            Assert.Equal(5671, config.Port);

            var later = new WorkerProcess("in_ad_sync_worker.dll");
            Assert.True(later.WaitFor(Waiting), later.Output);
            // Disposing interrupts the worker, so the closing message shows that a normal stop
            // closes its broker connection.
            later.Dispose();
            Assert.Contains("RabbitMQ connection is closed.", later.Output);
        }

        [Fact]
        public void UnknownTokenMakesTheStartFail()
        {
            using var worker = new WorkerProcess("in_ad_sync_worker.dll", "-init", "unknown-token");
            Assert.NotEqual(0, worker.ExitCode());
            Assert.Contains("401", worker.Output);
            Assert.DoesNotContain(Waiting, worker.Output);
        }

        [Fact]
        public void EncryptThenDecryptGivesBackTheText()
        {
            const string key = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXvm";
            var text = "{\"Domain\":\"example.local\",\"Port\":5671}";
            var cipher = Worker.Encrypt(text, key);
            Assert.NotEqual(text, cipher);
            Assert.Equal(text, Worker.Decrypt(cipher, key));
        }
    }
}
