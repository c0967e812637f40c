using System;
using System.Text;
using System.Text.Json;
using System.Threading;
using RabbitMQ.Client;
using Xunit;

namespace in_ad_sync_worker.Tests
{
    // auth and syncgrp requests sent to the worker through the broker, and its answers on /adsync.
    [Collection("machine")]
    public sealed class RequestTests : IDisposable
    {
        /// <summary>
        /// Two connections are needed because requests and answers live on different virtual hosts,
        /// and each connection is bound to one of them.
        /// </summary>
        private readonly IConnection _company = Connect("/acme");
        private readonly IConnection _answers = Connect("/adsync");
        private readonly IModel _requests;
        private readonly IModel _replies;
        private readonly WorkerProcess _worker;

        // Starts on empty queues: a request that an earlier worker had not acknowledged when it stopped goes back to its queue.
        public RequestTests()
        {
            _requests = _company.CreateModel();
            _replies = _answers.CreateModel();
            _requests.QueuePurge("adauth");
            _replies.QueuePurge("adauth");
            // The worker is started only after the purge, and the constructor waits for its
            // waiting message so that no request is published before it consumes.
            _worker = new WorkerProcess("in_ad_sync_worker.dll", "-init", "acme-setup-token");
            Assert.True(_worker.WaitFor("is waiting for messages"), _worker.Output);
        }

        public void Dispose()
        {
            _worker.Dispose();
            _company.Dispose();
            _answers.Dispose();
        }

        /// <summary>
        /// Connects over TLS on port 5671 with the broker account that the tests use; ServerName
        /// must match the broker's certificate.
        /// </summary>
        private static IConnection Connect(string virtualHost) => new ConnectionFactory
        {
            HostName = "localhost",
            Port = 5671,
            UserName = "adsync",
            Password = "adsync-secret",
            VirtualHost = virtualHost,
            Ssl = new SslOption { Enabled = true, ServerName = "localhost" }
        }.CreateConnection();

        /// <summary>
        /// Publishes through the default exchange, whose empty name routes by queue name. It then
        /// polls the answer queue every 100 ms, up to 300 tries or about 30 s, taking messages with
        /// auto-acknowledge. It returns the payload of the first answer and asserts that this
        /// answer has the request's type, so tests must ask one thing at a time.
        /// </summary>
        private JsonElement Ask(string message)
        {
            _requests.BasicPublish("", "adauth", null, Encoding.UTF8.GetBytes(message));
            for (var i = 0; i < 300; i++)
            {
                var answer = _replies.BasicGet("adauth", true);
                if (answer != null)
                {
                    var reply = JsonDocument.Parse(answer.Body.ToArray()).RootElement;
                    Assert.Equal(JsonDocument.Parse(message).RootElement.GetProperty("type").GetString(), reply.GetProperty("type").GetString());
                    return reply.GetProperty("payload");
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("no answer to " + message + "\n" + _worker.Output);
        }

        /// <summary>
        /// The credentials travel as a JSON string encrypted with the given key, so the worker can
        /// read them only when it holds that same key.
        /// </summary>
        private static string AuthMessage(string username, string password, string group, string key)
        {
            var payload = JsonSerializer.Serialize(new { domain = "example.local", username, password, group });
            return JsonSerializer.Serialize(new { type = "auth", payload = Worker.Encrypt(payload, key) });
        }

        private JsonElement Auth(string username, string password, string group) => Ask(AuthMessage(username, password, group, Machine.SharedKey));

        private static JsonElement LastLog(string name) => JsonDocument.Parse(System.IO.File.ReadAllText(Machine.Log)).RootElement.GetProperty(name);

        /// <summary>
        /// The password of a successful member comes back emptied. The log keeps only the last
        /// attempt, which here is the failed attempt by a non-member.
        /// </summary>
        [Fact]
        public void AuthChecksThePasswordAndTheGroup()
        {
            var member = Auth("alice", "Alice#2026", "VPN Users");
            Assert.True(member.GetProperty("success").GetBoolean());
            Assert.Equal("", member.GetProperty("password").GetString());

            var wrongPassword = Auth("alice", "wrong", "VPN Users");
            Assert.False(wrongPassword.GetProperty("success").GetBoolean());
            Assert.Equal("ERROR_LOGON_FAILURE", wrongPassword.GetProperty("message").GetString());
            Assert.Equal("1326", wrongPassword.GetProperty("code").GetString());

            var outsider = Auth("bob", "Bob#2026", "VPN Users");
            Assert.False(outsider.GetProperty("success").GetBoolean());
            Assert.Equal("Group", outsider.GetProperty("message").GetString());
            Assert.Equal("vpn users", outsider.GetProperty("code").GetString());

            Assert.Equal("bob", LastLog("Last_Auth").GetProperty("User").GetProperty("userid").GetString());
            Assert.False(LastLog("Last_Auth").GetProperty("Success").GetBoolean());
        }

        /// <summary>
        /// The two users come in the order of the sample group's member list. The second user is
        /// both disabled and locked out, which shows that the two flags are reported separately.
        /// </summary>
        [Fact]
        public void SyncgrpAnswersTheGroupsUsers()
        {
            var users = Ask("{\"type\":\"syncgrp\",\"payload\":{\"domain\":\"example.local\",\"group\":\"VPN Users\"}}").GetProperty("users");
            Assert.Equal(2, users.GetArrayLength());
            Assert.Equal("alice", users[0].GetProperty("userid").GetString());
            Assert.Equal("Alice Martin", users[0].GetProperty("name").GetString());
            Assert.Equal("alice@example.local", users[0].GetProperty("email").GetString());
            Assert.True(users[0].GetProperty("enabled").GetBoolean());
            Assert.Equal("carol", users[1].GetProperty("userid").GetString());
            Assert.False(users[1].GetProperty("enabled").GetBoolean());
            Assert.True(users[1].GetProperty("islockedout").GetBoolean());

            Assert.Equal("VPN Users", LastLog("Last_Sync").GetProperty("Group").GetString());
            Assert.Equal(2, LastLog("Last_Sync").GetProperty("Users").GetArrayLength());
        }

        /// <summary>
        /// The first answer that Ask takes must be the syncgrp one, so neither unreadable message
        /// was answered and the worker went on. An empty adauth queue afterwards shows that both
        /// messages were taken off rather than requeued.
        /// </summary>
        [Fact]
        public void MessagesThatCannotBeReadAreDroppedAndTheNextIsAnswered()
        {
            _requests.BasicPublish("", "adauth", null, Encoding.UTF8.GetBytes("not json"));
            // encrypted with the built-in key, which the setting Syvidex_Config:key replaces
            _requests.BasicPublish("", "adauth", null, Encoding.UTF8.GetBytes(AuthMessage("alice", "Alice#2026", "VPN Users", "REPLACE_WITH_32_CHAR_SHARED_KEY_")));
            Assert.Equal("Staff", Ask("{\"type\":\"syncgrp\",\"payload\":{\"domain\":\"example.local\",\"group\":\"Staff\"}}").GetProperty("group").GetString());
            Assert.Contains("JSON Parse Error: 'not json'", _worker.Output);
            Assert.Equal(0u, _requests.MessageCount("adauth"));
        }
    }
}
