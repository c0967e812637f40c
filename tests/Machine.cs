using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace in_ad_sync_worker.Tests
{
    // The worker's files under CommonApplicationData, put back as they were found, and the setup API stand-in.
    public sealed class Machine : IDisposable
    {
        public static readonly string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string AppSettings = Path.Combine(Folder, "Syvidex\\ADSync\\appSettings.json");
        public static readonly string Log = Path.Combine(Folder, "Syvidex\\ADSync\\ad_sync_log.json");
        public const string SharedKey = "acme-shared-key-for-auth-payload";

        /// <summary>
        /// Field initializers run before the constructor body, so the original settings are read
        /// before it overwrites them.
        /// </summary>
        private readonly string _appSettings = File.Exists(AppSettings) ? File.ReadAllText(AppSettings) : null;
        private readonly string _log = File.Exists(Log) ? File.ReadAllText(Log) : null;
        private readonly WorkerProcess _setupApi = new WorkerProcess("SetupApi.dll", "--urls", "http://localhost:5081");

        public Machine()
        {
            File.WriteAllText(AppSettings, "{ \"Syvidex_Config\": { \"apiurl\": \"http://localhost:5081/\", \"key\": \"" + SharedKey + "\" } }");
            Assert.True(_setupApi.WaitFor("Now listening on"), _setupApi.Output);
        }

        public void Dispose()
        {
            _setupApi.Dispose();
            Restore(AppSettings, _appSettings);
            Restore(Log, _log);
        }

        private static void Restore(string path, string text)
        {
            if (text == null)
            {
                File.Delete(path);
            }
            else
            {
                File.WriteAllText(path, text);
            }
        }
    }

    /// <summary>
    /// xUnit builds the Machine once before the first test of the collection and disposes it after
    /// the last.
    /// </summary>
    [CollectionDefinition("machine")]
    public class MachineCollection : ICollectionFixture<Machine>
    {
    }
}
