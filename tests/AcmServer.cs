using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Collections.Generic;
using Calbevia.ACMServer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calbevia.Tests
{
    /// <summary>
    /// The ACM Server module started as melnera's console mode starts it, behind the licence: OnStart(base address) ... OnStop()
    /// </summary>
    internal sealed class AcmServer : IDisposable
    {
        public static string ModuleBuildFolder => Path.Combine(RepositoryFolder, "001_ACMServer", "bin", "Debug");

        public static string RepositoryFolder
        {
            get
            {
                var oFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(oFolder.FullName, "VideoOSACMServer.slnx")))
                {
                    oFolder = oFolder.Parent;
                }
                return oFolder.FullName;
            }
        }

        public static string ServiceFolder => Path.Combine(Melnera.HostFolder, "Services", "VideoOSACMServerService");

        private readonly VideoOSACMServer m_oServer = new VideoOSACMServer();

        public AcmServer(string strScheme = "http", int nPort = 0)
        {
            BaseAddress = $"{strScheme}://localhost:{(nPort == 0 ? FreePort() : nPort)}";
            var oConsole = Console.Out;
            var oOutput = new StringWriter();
            Console.SetOut(oOutput);
            try
            {
                m_oServer.OnStart(BaseAddress);
            }
            finally
            {
                Console.SetOut(oConsole);
            }
            StartOutput = oOutput.ToString();
            // the host's certificate is self-signed
            var oHandler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            Client = new HttpClient(oHandler) { BaseAddress = new Uri(BaseAddress + "/ACMServer/") };
        }

        public string BaseAddress { get; }

        public string StartOutput { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// Copies the module's build output to the host's Services folder, as the README's deploy command does
        /// </summary>
        public static void Deploy()
        {
            Directory.CreateDirectory(ServiceFolder);
            foreach (var strFile in Directory.GetFiles(ModuleBuildFolder))
            {
                File.Copy(strFile, Path.Combine(ServiceFolder, Path.GetFileName(strFile)), true);
            }
        }

        public static int FreePort()
        {
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            var nPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return nPort;
        }

        public string Token(string strUserName = "u")
        {
            var oResponse = Client.PostAsync("token", new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = strUserName, ["password"] = "p" })).Result;
            Assert.Equal(HttpStatusCode.OK, oResponse.StatusCode);
            return (string)JObject.Parse(oResponse.Content.ReadAsStringAsync().Result)["access_token"];
        }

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

        public JToken Get(string strPath, string strToken)
        {
            var oResponse = Send(HttpMethod.Get, strPath, strToken);
            Assert.Equal(HttpStatusCode.OK, oResponse.StatusCode);
            return JToken.Parse(oResponse.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            Client.Dispose();
            m_oServer.OnStop();
        }
    }
}
