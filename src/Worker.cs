/*
 * Runs a hosted background service that takes directory requests from a RabbitMQ queue, answers
 * them against Active Directory, and publishes the results back to a queue. Connection settings
 * come from an AES-encrypted JSON block whose key is derived from the machine's host name. With
 * the "-init" argument, a fresh block is first fetched over HTTP and written back to the settings
 * file. StartAsync must open the connection and channel before ExecuteAsync attaches a consumer.
 * Each message is either a credential check plus group test or a group member listing. The latest
 * outcome of each kind is saved to a JSON file.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Net;
using System.Net.Http;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.ComponentModel;
using System.Security.Cryptography;
using System.IO;
using Microsoft.Extensions.Options;

namespace in_ad_sync_worker
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        /// <summary>
        /// The factory, connection and channel are created in StartAsync and used by the consumer,
        /// so ExecuteAsync depends on StartAsync having completed.
        /// </summary>
        private ConnectionFactory _connectionFactory;
        private IConnection _connection;
        private IModel _channel;

        private string QueueName;
        private string Username;
        private string Password;
        private string MQUrl;
        private string Domain;
        private string CompanyCode;

        private int QPort;

        private AD_Log filelog;

        /// <summary>
        /// AES key for "auth" payloads; it is replaced by the configured key when one is set, and
        /// its UTF-8 byte length must be 16, 24 or 32.
        /// </summary>
        private string key = "REPLACE_WITH_32_CHAR_SHARED_KEY_";

        /// <summary>
        /// Access token sent as the x-access-token header in Init; StartAsync sets it from the
        /// argument after "-init".
        /// </summary>
        private string token = "";

        public Worker(ILogger<Worker> logger, IOptions<Syvidex_Config> mq)
        {
            _logger = logger;
            // The configured key takes precedence; the built-in value is used only when the option
            // is null.
            key = mq.Value.key ?? key;
            Syvidex_Config mqConfig;
            if (!String.IsNullOrEmpty(mq.Value.config))
            {
                // The key is the lower-cased host name left-padded with 'X' to 32 characters, e.g.
                // "host01" becomes 26 X's followed by "host01", giving a 32-byte AES-256 key for
                // ASCII names; a name longer than 32 characters is not truncated, and the key
                // assignment then throws.
                mqConfig = JsonSerializer.Deserialize<Syvidex_Config>(Decrypt(mq.Value.config, Dns.GetHostName().ToLower().PadLeft(32, 'X')));
            }
            else
            {
                // With no encrypted block, every connection field keeps the default from a new
                // config object.
                mqConfig = new Syvidex_Config();
            }
            Domain = mqConfig.Domain;
            Username = mqConfig.Username;
            Password = mqConfig.Password;
            QPort = mqConfig.Port;
            MQUrl = mqConfig.MQUrl;
            // The queue name is fixed, not configured; sendAuthtoQ also uses it as the reply
            // routing key.
            QueueName = "adauth";
            CompanyCode = mqConfig.CompanyCode;
            //log file
            var pathlog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syvidex\\ADSync\\ad_sync_log.json");
            // An unreadable or malformed log file is replaced by an empty log, so startup
            // continues either way.
            if (File.Exists(pathlog))
            {
                try
                {
                    filelog = JsonSerializer.Deserialize<AD_Log>(File.ReadAllText(pathlog));
                }
                catch (Exception ex)
                {
                    _logger.LogError("AD Sync Read Log Error:", ex);
                    filelog = new AD_Log();
                }
            }
            else
            {
                filelog = new AD_Log();
            }
        }

        /// <summary>
        /// Persists the whole filelog object, overwriting the previous file; there is no await, so
        /// the work finishes before the returned task. Write errors are only logged.
        /// </summary>
        private async Task WriteLogfile()
        {
            try
            {
                var pathlog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syvidex\\ADSync\\ad_sync_log.json");
                var options = new JsonSerializerOptions
                {
                    IgnoreNullValues = true,
                    WriteIndented = true
                };
                string output = JsonSerializer.Serialize(this.filelog, options);
                File.WriteAllText(pathlog, output);
            }
            catch (Exception ex)
            {
                _logger.LogError("AD Sync Write Log Error:", ex);
            }
        }
        /// <summary>
        /// Re-provisions the connection settings: it reads the settings file, asks the API to
        /// verify the setup token for this host, decrypts the returned block into the fields, and
        /// stores the still-encrypted block back under the config section so the constructor can
        /// use it on later starts.
        /// </summary>
        private async Task Init()
        {
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syvidex\\ADSync\\appSettings.json");
            string text = File.ReadAllText(filePath);
            // Deserializing to Dictionary<string, object> keeps every other section as a
            // JsonElement, so re-serializing the root writes those sections back unchanged.
            var root = JsonSerializer.Deserialize<Dictionary<string, object>>(text);
            var info = JsonSerializer.Serialize(root["Syvidex_Config"]);
            Syvidex_Config conf = JsonSerializer.Deserialize<Syvidex_Config>(info);

            using (var httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("x-access-token", token);
                using (var httpResponse = await httpClient.GetAsync(conf.apiurl + "company/verif_ad_setup_token/" + Dns.GetHostName(), HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-2xx response throws here; the throw is outside the inner try, so it
                    // surfaces through Init().Wait() and stops StartAsync.
                    httpResponse.EnsureSuccessStatusCode();

                    if (httpResponse.Content != null && httpResponse.Content.Headers.ContentType.MediaType == "application/json")
                    {
                        using var contentStream = await httpResponse.Content.ReadAsStreamAsync();
                        using var streamReader = new StreamReader(contentStream);
                        try
                        {
                            string json = streamReader.ReadToEnd();
                            res res = JsonSerializer.Deserialize<res>(json);

                            // The same host-name-derived key as in the constructor, so a block
                            // fetched here can later be decrypted on startup.
                            string str = Decrypt(res.data.config, Dns.GetHostName().ToLower().PadLeft(32, 'X'));
                            Syvidex_Config mqConfig = JsonSerializer.Deserialize<Syvidex_Config>(str);
                            Domain = mqConfig.Domain;
                            Username = mqConfig.Username;
                            Password = mqConfig.Password;
                            QPort = mqConfig.Port;
                            MQUrl = mqConfig.MQUrl;
                            QueueName = "adauth";
                            CompanyCode = mqConfig.CompanyCode;

                            // The encrypted form is stored, not the decrypted one, because the
                            // constructor expects to decrypt it.
                            conf.config = res.data.config;
                            root["Syvidex_Config"] = conf;
                            var options = new JsonSerializerOptions
                            {
                                IgnoreNullValues = true,
                                WriteIndented = true
                            };
                            string output = JsonSerializer.Serialize(root, options);
                            File.WriteAllText(filePath, output);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Init AD Sync Service Error:");
                        }
                    }
                    else
                    {
                        Console.WriteLine("HTTP Response was invalid and cannot be deserialised.");
                    }
                }
            }
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            // Finds "-init" and takes the following argument as the token. For args
            // ["svc.exe","-init","abc"], the match is at index 1, i becomes 2, and token is "abc".
            // If "-init" is last, i equals Length and token stays empty.
            string[] strArgs = Environment.GetCommandLineArgs();
            int i = 0;
            bool fInitExist = false;
            foreach (var str in strArgs)
            {
                _logger.LogInformation("arg: " + str);
                if (str == "-init")
                {
                    i++;
                    fInitExist = true;
                    break;
                }
                i++;
            }
            if (fInitExist)
            {
                token = i < strArgs.Length ? strArgs[i] : "";
                // Blocks until provisioning completes, so the factory below sees the refreshed
                // credentials.
                Init().Wait();
            }

            _connectionFactory = new ConnectionFactory
            {
                UserName = Username,
                Password = Password,
                HostName = MQUrl,
                Port = QPort,
                VirtualHost = "/" + CompanyCode.ToLower(),
                DispatchConsumersAsync = true,
                Ssl = new SslOption()
                {
                    Enabled = true,
                    ServerName = MQUrl
                }
            };

            // Retries every 5 seconds until the connection is open; the wait returns early on
            // cancellation, and the next line then throws, ending startup.
            while (_connection == null || !_connection.IsOpen)
            {
                try
                {
                    _connection = _connectionFactory.CreateConnection();
                    _channel = _connection.CreateModel();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "MQConnection Error - retry");
                    cancellationToken.WaitHandle.WaitOne(5000);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Prefetch count 1: the broker delivers one unacknowledged message at a time, so
            // requests are handled one after another.
            _channel.BasicQos(0, 1, false);

            _logger.LogInformation("Queue " + CompanyCode.ToLower() + "/" + QueueName + " is waiting for messages. User:" + Username);

            return base.StartAsync(cancellationToken);

        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            stoppingToken.ThrowIfCancellationRequested();

            // Registers the handler and returns; the real work happens per delivery in the
            // Received callback while the channel stays open.
            var consumer = new AsyncEventingBasicConsumer(_channel);

            consumer.Received += async (bc, ea) =>
            {
                // Body is decoded as UTF-8 first so that it can be logged verbatim if parsing
                // fails.
                var body = Encoding.UTF8.GetString(ea.Body.ToArray());
                try
                {
                    mqmes mqmessage = JsonSerializer.Deserialize<mqmes>(body);
                    switch (mqmessage.type)
                    {
                        case "auth":
                            // For "auth", the payload is a JSON string holding "IV:cipher" hex
                            // encrypted with key; it is decrypted before it is parsed into a
                            // payload.
                            string str = Decrypt(mqmessage.payload.GetString(), key);

                            payload p = JsonSerializer.Deserialize<payload>(str);
                            AuthResult authresult = IsAuthenticated(p.domain, p.username, p.password, p.group);
                            // The password is blanked before the payload is sent back, so the
                            // reply never carries it.
                            p.password = "";
                            p.success = authresult.Success;
                            p.message = authresult.Reason;
                            p.code = authresult.Code;
                            mqmessage.payload = p;
                            //send message to Q
                            sendAuthtoQ(mqmessage);
                            if (authresult.Success)
                            {
                                _logger.LogInformation("AD Auth SUCCESS " + p.username + "@" + p.domain);
                            }
                            else
                            {
                                _logger.LogError("AD Auth FAILED " + p.username + "@" + p.domain + " - REASON: " + authresult.Reason + " " + authresult.Code);
                            }
                            //analytics
                            filelog.Last_Auth = new Auth()
                            {
                                Timestamp = DateTime.Now,
                                User = new ADUser() { userid = p.username },
                                Success = authresult.Success
                            };
                            WriteLogfile().Wait();
                            break;
                        case "syncgrp":
                            // "syncgrp" payloads arrive as a plain JSON object, not encrypted, so
                            // the raw text is parsed directly.
                            payload p1 = JsonSerializer.Deserialize<payload>(mqmessage.payload.GetRawText());
                            List<ADUser> aDUsers = getGroupMembers(p1.domain, p1.group);
                            // Null means an unknown group or a directory error; in that case
                            // nothing is published, but the message is still acknowledged.
                            if (aDUsers != null)
                            {
                                p1.users = aDUsers;

                                mqmessage.payload = p1;
                                //send message to Q
                                sendAuthtoQ(mqmessage);
                                _logger.LogInformation($"Sync AD Group {p1.group}@{p1.domain}, Total Users: {p1.users.Count}");
                            }
                            else
                            {
                                _logger.LogError("Sync AD Group " + p1.group + "@" + p1.domain + ", FAILED");
                            }
                            break;
                        // Unknown message types fall through to the ack and are dropped.
                        default:
                            break;
                    }

                    // Manual acknowledgement after handling; with prefetch 1, the next delivery
                    // arrives only after this.
                    _channel.BasicAck(ea.DeliveryTag, false);
                }
                catch (JsonException)
                {
                    // Failed to parse JSON, drop the message without requeueing
                    _logger.LogError($"JSON Parse Error: '{body}'.");
                    _channel.BasicNack(ea.DeliveryTag, false, false);
                }
                catch (RabbitMQ.Client.Exceptions.AlreadyClosedException)
                {
                    _logger.LogInformation("RabbitMQ is closed!");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                    // Any other failure, including a decryption error, rejects the message without
                    // requeueing so it is not redelivered.
                    _channel.BasicNack(ea.DeliveryTag, false, false);
                }
            };

            // autoAck is false, which makes the BasicAck and BasicNack calls in the handler
            // responsible for settlement.
            _channel.BasicConsume(QueueName, false, consumer);

            await Task.CompletedTask;
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // The base stops ExecuteAsync first; the connection is closed afterwards.
            await base.StopAsync(cancellationToken);
            _connection.Close();
            _logger.LogInformation("RabbitMQ connection is closed.");
        }

        /// <summary>
        /// Returns Success true only when the credentials are accepted and the user is in grp. A
        /// Win32Exception maps its native code to a reason name, and an unmapped code becomes
        /// "UNKNOWN". A group mismatch gives Reason "Group" and Code set to the lower-cased group.
        /// Any other exception puts its message in Reason.
        /// </summary>
        public AuthResult IsAuthenticated(string srvr, string usr, string pwd, string grp)
        {
            AuthResult authresult = new AuthResult() { Success = false, Reason = "", Groups = new List<string>(), Code = "" };
            try
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, srvr))
                {
                    try
                    {
                        Win32Authentication.AuthenticateUser(usr, pwd, srvr);
                        authresult.Success = true;
                    }
                    catch (Win32Exception e)
                    {
                        authresult.Success = false;
                        authresult.Code = e.NativeErrorCode.ToString();
                        switch (e.NativeErrorCode)
                        {
                            case 1326:
                                authresult.Reason = "ERROR_LOGON_FAILURE";
                                break;
                            case 1327:
                                authresult.Reason = "ERROR_ACCOUNT_RESTRICTION";
                                break;
                            case 1330:
                                authresult.Reason = "ERROR_PASSWORD_EXPIRED";
                                break;
                            case 1331:
                                authresult.Reason = "ERROR_ACCOUNT_DISABLED";
                                break;
                            case 1907:
                                authresult.Reason = "ERROR_PASSWORD_MUST_CHANGE";
                                break;
                            case 1909:
                                authresult.Reason = "ERROR_ACCOUNT_LOCKED_OUT";
                                break;
                            default:
                                authresult.Reason = "UNKNOWN";
                                break;
                        }
                    }

                    if (authresult.Success)
                    {
                        UserPrincipal user = UserPrincipal.FindByIdentity(pc, usr);
                        DirectoryEntry directoryEntry = user.GetUnderlyingObject() as DirectoryEntry;
                        bool fIsMember = false;
                        // memberof holds distinguished names. grp matches either a whole DN or the
                        // leading CN, case-insensitively, e.g. grp "Staff" matches
                        // "CN=Staff,OU=Groups,DC=corp,DC=local" but not "CN=Staff2,...".
                        if (directoryEntry.Properties.Contains("memberof"))
                        {
                            foreach (var g in directoryEntry.Properties["memberof"])
                            {
                                // Groups are collected only up to the first match because of the
                                // break, so the list is partial for members.
                                authresult.Groups.Add(g.ToString());
                                if (grp.ToLower() == g.ToString().ToLower() || g.ToString().ToLower().StartsWith("cn=" + grp.ToLower() + ","))
                                {
                                    fIsMember = true;
                                    break;
                                }
                            }
                        }
                        if (!fIsMember)
                        {
                            authresult.Reason = "Group";
                            authresult.Code = grp.ToLower();
                        }
                        authresult.Success = fIsMember;
                    }


                    return authresult;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, e.Message);
                authresult.Reason = e.Message;
                return authresult;
            }
        }

        /// <summary>
        /// Lists the user members of grp and records the result as the last sync. It returns null
        /// when the group is not found or on any error, and an empty list when the group has no
        /// user members.
        /// </summary>
        public List<ADUser> getGroupMembers(string srvr, string grp)
        {
            List<ADUser> users = new List<ADUser>();
            try
            {
                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, srvr))
                {
                    // Find the group in question
                    var group = GroupPrincipal.FindByIdentity(pc, grp);
                    if (group != null)
                    {
                        // iterate over all group members
                        foreach (Principal p in group.GetMembers())
                        {
                            UserPrincipal u = p as UserPrincipal;
                            // Keeps only user principals whose structural class is "user"; group
                            // members and other principal types are skipped.
                            if (u != null && p.StructuralObjectClass == "user")
                            {
                                users.Add(new ADUser()
                                {
                                    userid = p.SamAccountName,
                                    firstname = u.GivenName,
                                    surname = u.Surname,
                                    email = u.EmailAddress,
                                    enabled = u.Enabled ?? true,
                                    islockedout = u.IsAccountLockedOut(),
                                    name = u.Name,
                                    guid = u.Guid.ToString()
                                });
                            }
                        }
                    }
                    else
                    {
                        _logger.LogError("Get Group Error - Invalid Group");
                        return null;
                    }
                }

                //analytics
                filelog.Last_Sync = new Sync()
                {
                    Timestamp = DateTime.Now,
                    Users = users,
                    Group = grp,
                    Domain = srvr
                };
                // The log is written only after a successful lookup, so failures leave the
                // previous Last_Sync in place.
                WriteLogfile().Wait();
            }
            catch (Exception ex)
            {
                _logger.LogError("Get Group Error -" + ex.Message);
                return null;
            }
            return users;
        }

        /// <summary>
        /// Opens a new connection per reply to the "/adsync" virtual host, separate from the
        /// per-company consuming one, and publishes to the default exchange. With the default
        /// exchange, the routing key QueueName delivers the message to the queue of that name.
        /// </summary>
        public void sendAuthtoQ(mqmes msg)
        {
            try
            {
                var cf = new ConnectionFactory
                {
                    UserName = Username,
                    Password = Password,
                    HostName = MQUrl,
                    Port = QPort,
                    VirtualHost = "/adsync",
                    Ssl = new SslOption()
                    {
                        Enabled = true,
                        ServerName = MQUrl
                    }
                };
                using (var conn = cf.CreateConnection())
                using (var chnl = conn.CreateModel())
                {
                    var props = chnl.CreateBasicProperties();
                    // Per-message TTL in milliseconds: 600000 ms is 10 minutes, after which an
                    // unconsumed reply is discarded by the broker.
                    props.Expiration = "600000";
                    var options = new JsonSerializerOptions
                    {
                        IgnoreNullValues = true
                    };

                    chnl.BasicPublish("", QueueName, props, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg, options)));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error Sending Message to Q: '" + ex.Message + "'.");
            }
        }

        /// <summary>
        /// Produces "IVhex:cipherhex" with a fresh random IV per call; Decrypt reverses this format
        /// using the same key.
        /// </summary>
        public static string Encrypt(string str, string key)
        {
            using var aesProvider = new AesCryptoServiceProvider();
            try
            {
                aesProvider.Key = Encoding.UTF8.GetBytes(key);
                aesProvider.GenerateIV();
                var buffer = Encoding.UTF8.GetBytes(str);
                var bytes = aesProvider.CreateEncryptor().TransformFinalBlock(buffer, 0, buffer.Length);
                var ivStr = ToHexString(aesProvider.IV);
                var encStr = ToHexString(bytes);
                return ivStr + ":" + encStr;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        public static string Decrypt(string encodedStr, string key)
        {
            using var aesProvider = new AesCryptoServiceProvider();
            try
            {
                aesProvider.Key = Encoding.UTF8.GetBytes(key);

                var strArr = encodedStr.Split(':');

                // Expects exactly the Encrypt format; input without ':' makes strArr[1] throw, and
                // the exception is printed and rethrown.
                aesProvider.IV = FromHexString(strArr[0]);
                var encodedBuffer = FromHexString(strArr[1]);

                return Encoding.UTF8.GetString(aesProvider.CreateDecryptor()
                    .TransformFinalBlock(encodedBuffer, 0, encodedBuffer.Length));
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }
        /// <summary>
        /// Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            var sb = new StringBuilder();

            foreach (var t in bytes)
            {
                sb.Append(t.ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads pairs of hex digits, e.g. "0AFF" gives {10, 255}. An odd trailing digit is ignored
        /// because the length is halved, and non-hex characters make Convert.ToByte throw.
        /// </summary>
        public static byte[] FromHexString(string hexString)
        {
            var raw = new byte[hexString.Length / 2];
            for (var i = 0; i < raw.Length; i++)
            {
                raw[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }
            return raw;
        }
    }
}
