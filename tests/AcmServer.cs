/*
 * Starts the VideoOSACMServer module in-process on a localhost base address for tests, keeps the
 * console output of its start, and gives HTTP helpers that get a bearer token from the module's
 * token endpoint and call its controllers with JSON bodies. The constructor sets the account in
 * the shared static settings, copies the demo plugin DLL into the host's plugin folder and only
 * then starts the module. Dispose stops it. HubEvents reads the module's signalr event stream on a
 * background task and queues each message, and Next takes the messages of one hub method within a
 * timeout. FetchConfiguration and Init mix HTTP posts with those waits, so tests open the
 * HubEvents before they trigger the actions whose events they wait for.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Calbevia.ACMServer;
using Calbevia.ACMServer.Plugins;
using Calbevia.ACMServer.Settings;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calbevia.Tests
{
    /// <summary>
    /// The ACM Server module started as melnera's console mode starts it, behind the licence: OnStart(base address) ... OnStop()
    /// </summary>
    internal sealed class AcmServer : IDisposable
    {
        /// <summary>
        /// The module's Debug build output under the repository. Deploy copies every file found
        /// here.
        /// </summary>
        public static string ModuleBuildFolder => Path.Combine(RepositoryFolder, "Calbevia.ACMServer", "bin", "Debug");

        /// <summary>
        /// The nearest folder, walking up from the test run's base directory, that holds the
        /// solution file.
        /// </summary>
        public static string RepositoryFolder
        {
            get
            {
                var oFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Each pass moves one level up, so a test run from any bin subfolder still finds
                // the repository root.
                while (!File.Exists(Path.Combine(oFolder.FullName, "VideoOSACMServer.slnx")))
                {
                    oFolder = oFolder.Parent;
                }
                return oFolder.FullName;
            }
        }

        /// <summary>
        /// The module's folder under the host's Services folder. Deploy and the plugin copy both
        /// write here.
        /// </summary>
        public static string ServiceFolder => Path.Combine(Melnera.HostFolder, "Services", "VideoOSACMServerService");

        public static string DemoFolder => Path.Combine(ServiceFolder, "Plugins", "DemoAcmServerPlugin");

        /// <summary>
        /// Id of the demo plugin, used in the plugins/{id} routes. The tests expect exactly this
        /// plugin to be found.
        /// </summary>
        public const string DemoPluginId = "f8614c77-e537-4222-9a5a-55c2c99ef3c8";

        /// <summary>
        /// Account that the constructor writes into the token settings. RequestToken sends it by
        /// default.
        /// </summary>
        public const string UserName = "operator";

        public const string Password = "secret";

        /// <summary>
        /// A port that melnera's start has bound its certificate to, as it does for each https base address
        /// </summary>
        private static readonly Lazy<int> s_nHttpsPort = new Lazy<int>(() =>
        {
            // FreePort only picks a number. Melnera.Run is then called with that port as its https
            // base address.
            var nPort = FreePort();
            // Lazy runs this once per test process, so however many AcmServer instances use https,
            // they all share this one port and the host is run only once.
            Melnera.Run($"-b:https://localhost:{nPort} -c -l");
            return nPort;
        });

        /// <summary>
        /// One module instance per AcmServer. OnStart and OnStop are called on it by the
        /// constructor and Dispose.
        /// </summary>
        private readonly VideoOSACMServer m_oServer = new VideoOSACMServer();

        public AcmServer(string strScheme = "https", int nPort = 0)
        {
            BaseAddress = $"{strScheme}://localhost:{(nPort != 0 ? nPort : strScheme == "https" ? s_nHttpsPort.Value : FreePort())}";
            // the account that the administrator gives in the module's settings
            VideoOSACMServerSettings.Current.TokenSettings.UserName = UserName;
            // These settings are static and shared, so every instance, and every test in the
            // process, issues tokens for this same account.
            VideoOSACMServerSettings.Current.TokenSettings.Password = Password;
            // The plugin DLL has to be in place before OnStart, because the start looks in the
            // plugin folder for plugins.
            Copy(Path.Combine(RepositoryFolder, "stubs", "DemoAcmServerPlugin", "bin", "Debug", "DemoAcmServerPlugin.dll"), DemoFolder);
            var oConsole = Console.Out;
            var oOutput = new StringWriter();
            // Captures what OnStart writes to the console, such as the found plugins and the
            // module address, so tests can assert on StartOutput.
            Console.SetOut(oOutput);
            try
            {
                m_oServer.OnStart(BaseAddress);
            }
            finally
            {
                // Restoring in finally keeps a failing OnStart from leaving the console redirected
                // for later tests.
                Console.SetOut(oConsole);
            }
            StartOutput = oOutput.ToString();
            // The trailing slash matters: relative paths such as "token" resolve to
            // /ACMServer/token. Without the slash they would replace the ACMServer segment.
            Client = new HttpClient(TrustingHandler()) { BaseAddress = new Uri(BaseAddress + "/ACMServer/") };
        }

        public string BaseAddress { get; }

        public string StartOutput { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// Copies the module's build output to the host's Services folder, as the README's deploy command does
        /// </summary>
        public static void Deploy()
        {
            // Copies every top-level file of the build folder. Subfolders are not copied.
            foreach (var strFile in Directory.GetFiles(ModuleBuildFolder))
            {
                Copy(strFile, ServiceFolder);
            }
        }

        /// <summary>
        /// Copies a file to a folder as a new file: a loaded assembly that it replaces stays intact
        /// </summary>
        private static void Copy(string strFile, string strFolder)
        {
            // CreateDirectory also returns an existing folder, so the target path is always
            // buildable.
            var strTarget = Path.Combine(Directory.CreateDirectory(strFolder).FullName, Path.GetFileName(strFile));
            // File.Copy without overwrite throws when the target exists, so any earlier copy is
            // deleted first.
            File.Delete(strTarget);
            File.Copy(strFile, strTarget);
        }

        /// <summary>
        /// The host's certificate is self-signed
        /// </summary>
        public static HttpClientHandler TrustingHandler() => new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };

        /// <summary>
        /// Binds to port 0 so the OS picks an unused loopback port, reads the number and then
        /// releases it for the caller.
        /// </summary>
        public static int FreePort()
        {
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            var nPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return nPort;
        }

        /// <summary>
        /// Posts the form fields of a password grant. Either argument can be overridden to test
        /// refusals, and the other keeps its default.
        /// </summary>
        public HttpResponseMessage RequestToken(string strUserName = UserName, string strPassword = Password) => Client.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = strUserName, ["password"] = strPassword })).Result;

        public string Token()
        {
            var oResponse = RequestToken();
            Assert.Equal(HttpStatusCode.OK, oResponse.StatusCode);
            // The token is the access_token field of the JSON answer. A non-OK answer fails the
            // assertion before it is parsed.
            return (string)JObject.Parse(oResponse.Content.ReadAsStringAsync().Result)["access_token"];
        }

        /// <summary>
        /// A null token sends no Authorization header. A body is serialized to JSON, so a string
        /// body such as "Door.Front" is sent as a quoted JSON string.
        /// </summary>
        public HttpResponseMessage Send(HttpMethod oMethod, string strPath, string strToken = null, object oBody = null)
        {
            var oRequest = new HttpRequestMessage(oMethod, strPath);
            if (strToken != null)
            {
                oRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", strToken);
            }
            if (oBody != null)
            {
                oRequest.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(oBody), System.Text.Encoding.UTF8, "application/json");
            }
            return Client.SendAsync(oRequest).Result;
        }

        public JToken Get(string strPath, string strToken) => Answer(Send(HttpMethod.Get, strPath, strToken));

        public JToken Post(string strPath, string strToken, object oBody) => Answer(Send(HttpMethod.Post, strPath, strToken, oBody));

        /// <summary>
        /// The JSON of an OK answer; null for an empty one
        /// </summary>
        private static JToken Answer(HttpResponseMessage oResponse)
        {
            Assert.Equal(HttpStatusCode.OK, oResponse.StatusCode);
            var strBody = oResponse.Content.ReadAsStringAsync().Result;
            // A non-empty body is parsed as any JSON value. A plain JSON string comes back as a
            // JValue that callers cast to string.
            return strBody.Length == 0 ? null : JToken.Parse(strBody);
        }

        /// <summary>
        /// Creates a demo system with its properties, as a client does
        /// </summary>
        public string CreateSystem(string strToken, string strDoors, string strSystemId = null)
        {
            // The answer is the system's id as a JSON string. Passing strSystemId reuses a known
            // id, as the restart test does.
            var strId = (string)Post($"plugins/{DemoPluginId}/CreateSystem", strToken, strSystemId ?? Guid.NewGuid().ToString());
            // Sets the three properties that the demo plugin defines. The account matches the one
            // the personalized calls check.
            Post($"systems/{strId}/SetProperties", strToken, new[] { new { Key = "Doors", Value = strDoors }, new { Key = "UserName", Value = "operator" }, new { Key = "Password", Value = "secret" } });
            return strId;
        }

        /// <summary>
        /// Fetches a system's configuration and waits for it on the event hub
        /// </summary>
        public JObject FetchConfiguration(string strToken, string strSystemId, HubEvents oEvents)
        {
            // The fetch runs in the background. Its result only arrives as hub messages, not in
            // this HTTP answer.
            Post($"systems/{strSystemId}/StartFetchConfiguration", strToken, new { RequestStart = DateTime.UtcNow });
            JArray aArgs;
            // Skips the status messages whose Configuration is null, such as progress reports, and
            // stops at the first one that carries a configuration.
            while ((aArgs = oEvents.Next("OnFetchConfigurationStatusChanged")) != null && aArgs[1]["Configuration"].Type == JTokenType.Null)
            {
            }
            return (JObject)aArgs[1]["Configuration"];
        }

        /// <summary>
        /// Creates a demo system and initializes it with its fetched configuration
        /// </summary>
        public string Init(string strToken, string strDoors, HubEvents oEvents)
        {
            var strId = CreateSystem(strToken, strDoors);
            Post($"systems/{strId}/Init", strToken, FetchConfiguration(strToken, strId, oEvents));
            return strId;
        }

        /// <summary>
        /// The system object that the module's plugin manager holds
        /// </summary>
        public ACMSSystem PluginSystem(string strId)
        {
            // Reads the module's non-public static PluginManager by reflection, because it has no
            // public accessor.
            var oManager = typeof(VideoOSACMServer).GetProperty("PluginManager", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var aoContainers = (IEnumerable<System.Composition.Export<IACMSPluginContainer>>)oManager.GetType().GetProperty("ACMPlugins").GetValue(oManager);
            // Looks the id up in every plugin of every container, and Single then needs exactly
            // one plugin in all. Otherwise the indexer or Single throws.
            return aoContainers.SelectMany(c => c.Value.PluginsById.Values).Select(p => p.SystemsById[Guid.Parse(strId)]).Single();
        }

        public HubEvents Listen() => new HubEvents(BaseAddress);

        public void Dispose()
        {
            Client.Dispose();
            // Stopping the module ends the event stream, and the HubEvents reader then finishes.
            m_oServer.OnStop();
        }
    }

    /// <summary>
    /// The messages of the SystemEvents hub, read from the module's event stream
    /// </summary>
    internal sealed class HubEvents : IDisposable
    {
        /// <summary>
        /// Has its own client with the same certificate callback, because the stream stays open for
        /// the whole life of the object.
        /// </summary>
        private readonly HttpClient m_oClient = new HttpClient(AcmServer.TrustingHandler());
        /// <summary>
        /// Filled by the reader task and drained by Next. BlockingCollection lets Next wait for a
        /// message with a timeout.
        /// </summary>
        private readonly BlockingCollection<JObject> m_aoMessages = new BlockingCollection<JObject>();

        public HubEvents(string strBaseAddress)
        {
            // ResponseHeadersRead returns as soon as the headers arrive. Waiting for the whole
            // body would block until the module stops.
            var oResponse = m_oClient.GetAsync(strBaseAddress + "/ACMServer/signalr", HttpCompletionOption.ResponseHeadersRead).Result;
            Assert.Equal("text/event-stream", oResponse.Content.Headers.ContentType.MediaType);
            var oReader = new StreamReader(oResponse.Content.ReadAsStreamAsync().Result);
            // The stream opens with this comment line. Checking it makes sure the connection is up
            // before the constructor returns.
            Assert.Equal(": connected", oReader.ReadLine());
            Task.Run(() =>
            {
                try
                {
                    string strLine;
                    while ((strLine = oReader.ReadLine()) != null)
                    {
                        if (strLine.StartsWith("data: "))
                        {
                            // Only lines with the "data: " prefix carry a message, and
                            // Substring(6) drops those six characters before the JSON is parsed.
                            m_aoMessages.Add(JObject.Parse(strLine.Substring(6)));
                        }
                    }
                }
                catch (Exception)
                {
                    // the stream ends when the module stops
                }
            });
        }

        /// <summary>
        /// The arguments of the next message of the method, skipping the others; null when none comes in time
        /// </summary>
        public JArray Next(string strMethod, int nTimeoutMilliseconds = 10000)
        {
            // The deadline is fixed at the start. Skipped messages use up the same budget rather
            // than restarting it.
            var oEnd = DateTime.UtcNow.AddMilliseconds(nTimeoutMilliseconds);
            // Waits only for the time left. For example, with the default 10000 ms, a message of
            // another method arriving after 3000 ms leaves about 7000 ms for the next wait. Past
            // the deadline, Math.Max gives 0, so only messages already queued are still taken.
            while (m_aoMessages.TryTake(out var oMessage, (int)Math.Max(0, (oEnd - DateTime.UtcNow).TotalMilliseconds)))
            {
                // Every message must come from the SystemEvents hub. A message of another hub
                // fails the test here.
                Assert.Equal("SystemEvents", (string)oMessage["H"]);
                // Messages of other methods are taken and dropped, so a later Next for them no
                // longer sees them.
                if ((string)oMessage["M"] == strMethod)
                {
                    return (JArray)oMessage["A"];
                }
            }
            return null;
        }

        public void Dispose()
        {
            m_oClient.Dispose();
        }
    }
}
