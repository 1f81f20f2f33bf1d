/*
 * Checks the module as a whole: start and stop, the token endpoint and bearer checks, CORS
 * preflight, the token lifetime from the settings file, debug logging of API calls, and the host's
 * listing of the deployed module. Each test builds its own AcmServer in a using block, so the
 * module is stopped even when an assertion fails. The settings and logging tests change
 * process-wide state and put it back in finally blocks, so later tests see the defaults again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Calbevia.ACMServer.Settings;
using Newtonsoft.Json.Linq;
using NLog.Targets;
using Xunit;

namespace Calbevia.Tests
{
    public class AcmServerTests
    {
        [Fact]
        public void StartFindsThePluginsAndStopEndsServing()
        {
            string strBase;
            using (var oServer = new AcmServer())
            {
                strBase = oServer.BaseAddress;
                // The plugin count can be any number here. The demo tests pin it to one.
                Assert.Matches(@"Found \d+ ACM Server Plugins:", oServer.StartOutput);
                Assert.Contains($"Server module address        : {strBase}/ACMServer", oServer.StartOutput);
                // Starting the module creates the Plugins folder in the service folder.
                Assert.True(Directory.Exists(Path.Combine(AcmServer.ServiceFolder, "Plugins")));
            }
            using (var oClient = new HttpClient(AcmServer.TrustingHandler()))
            {
                // The server was disposed above, so OnStop has run and the request fails to
                // connect. ThrowsAny accepts the AggregateException that .Result throws.
                Assert.ThrowsAny<Exception>(() => oClient.GetAsync(strBase + "/ACMServer/CalbeviaACMTest").Result);
            }
        }

        [Fact]
        public void TokenIsIssuedOverHttpsForTheSettingsAccountAndRefusedOtherwise()
        {
            using (var oServer = new AcmServer())
            {
                Assert.False(string.IsNullOrEmpty(oServer.Token()));

                // Three refusals, in order: an empty user name with the right password, the right
                // user with a wrong password, and an unknown user with the right password.
                foreach (var oRefused in new[] { oServer.RequestToken(string.Empty), oServer.RequestToken(strPassword: "wrong"), oServer.RequestToken("intruder") })
                {
                    Assert.Equal(HttpStatusCode.BadRequest, oRefused.StatusCode);
                    Assert.Equal("invalid_grant", (string)JObject.Parse(oRefused.Content.ReadAsStringAsync().Result)["error"]);
                }

                // Any grant type other than password is refused with 400, even without an account.
                var oOtherGrant = oServer.Client.PostAsync("token", new StringContent("grant_type=client_credentials", System.Text.Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
                Assert.Equal(HttpStatusCode.BadRequest, oOtherGrant.StatusCode);
            }
            using (var oServer = new AcmServer("http"))
            {
                // Over plain http the token endpoint answers 404, so tokens are only issued over
                // https.
                Assert.Equal(HttpStatusCode.NotFound, oServer.RequestToken().StatusCode);
            }
        }

        [Fact]
        public void ControllersNeedTheTokenAndAnswerNotFoundForUnknownIds()
        {
            using (var oServer = new AcmServer())
            {
                foreach (var strPath in new[] { "plugins", "systems", "plugindefinitions" })
                {
                    // No header and a bogus bearer value are both refused with 401 on each listing
                    // route.
                    Assert.Equal(HttpStatusCode.Unauthorized, oServer.Send(HttpMethod.Get, strPath).StatusCode);
                    Assert.Equal(HttpStatusCode.Unauthorized, oServer.Send(HttpMethod.Get, strPath, "not-a-token").StatusCode);
                }
                var strToken = oServer.Token();
                Assert.IsType<JArray>(oServer.Get("systems", strToken));
                Assert.IsType<JArray>(oServer.Get("plugins", strToken));
                Assert.IsType<JArray>(oServer.Get("plugindefinitions", strToken));

                // A fresh random Guid, so no plugin, definition or system can have this id.
                var strId = Guid.NewGuid().ToString();
                foreach (var strPath in new[] { "plugins/", "plugindefinitions/", "systems/" })
                {
                    var oResponse = oServer.Send(HttpMethod.Get, strPath + strId, strToken);
                    Assert.Equal(HttpStatusCode.NotFound, oResponse.StatusCode);
                    // The 404 body names the id that was asked for.
                    Assert.Contains($"There is no existing resource with id:{strId}", oResponse.Content.ReadAsStringAsync().Result);
                }
            }
        }

        [Fact]
        public void TestControllerAnswersWithoutToken()
        {
            using (var oServer = new AcmServer())
            {
                // The null token means no Authorization header is sent, and the controller still
                // answers 200.
                Assert.Equal(new[] { "value1", "value2" }, oServer.Get("CalbeviaACMTest", null).ToObject<string[]>());
                Assert.Equal("value", (string)oServer.Get("CalbeviaACMTest/5", null));
            }
        }

        [Fact]
        public void CorsPreflightIsAnsweredForAnyOrigin()
        {
            using (var oServer = new AcmServer())
            {
                var oRequest = new HttpRequestMessage(HttpMethod.Options, "plugins");
                // The preflight asks for GET with an Authorization header from an outside origin.
                oRequest.Headers.Add("Origin", "http://client.example");
                oRequest.Headers.Add("Access-Control-Request-Method", "GET");
                oRequest.Headers.Add("Access-Control-Request-Headers", "authorization");
                var oResponse = oServer.Client.SendAsync(oRequest).Result;

                Assert.Equal(HttpStatusCode.OK, oResponse.StatusCode);
                // The request's origin is echoed back in Access-Control-Allow-Origin, not a
                // wildcard.
                Assert.Equal("http://client.example", oResponse.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.Equal("GET", oResponse.Headers.GetValues("Access-Control-Allow-Methods").Single());

                // The token POST lacks user name and password. The assertion only checks that the
                // CORS header is added whatever the outcome.
                var oTokenRequest = new HttpRequestMessage(HttpMethod.Post, "token") { Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("grant_type", "password") }) };
                oTokenRequest.Headers.Add("Origin", "http://client.example");
                Assert.Equal("http://client.example", oServer.Client.SendAsync(oTokenRequest).Result.Headers.GetValues("Access-Control-Allow-Origin").Single());
            }
        }

        [Fact]
        public void SettingsAreWrittenAndTheirTokenLifetimeIsUsed()
        {
            // The written settings file holds the default lifetime of one day in TimeSpan's
            // d.hh:mm:ss form.
            Assert.Contains("\"TokenExpiresAfter\": \"1.00:00:00\"", File.ReadAllText(VideoOSACMServerSettings.ConfigFilePath));
            // Cuts the lifetime to two seconds in the file itself, so that Load below reads it.
            File.WriteAllText(VideoOSACMServerSettings.ConfigFilePath, File.ReadAllText(VideoOSACMServerSettings.ConfigFilePath).Replace("1.00:00:00", "00:00:02"));
            try
            {
                VideoOSACMServerSettings.Load();
                using (var oServer = new AcmServer())
                {
                    var strToken = oServer.Token();
                    Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Get, "plugins", strToken).StatusCode);
                    // 2500 ms is past the 2 s lifetime with a 500 ms margin, so the same token is
                    // then refused with 401.
                    Thread.Sleep(2500);
                    Assert.Equal(HttpStatusCode.Unauthorized, oServer.Send(HttpMethod.Get, "plugins", strToken).StatusCode);
                }
            }
            finally
            {
                // Puts the one-day lifetime back in the shared settings so later tests get their
                // usual tokens.
                VideoOSACMServerSettings.Current.TokenSettings.TokenExpiresAfter = TimeSpan.FromDays(1);
                // FileShare.None holds the file exclusively, so Save must throw IOException rather
                // than fail silently.
                using (File.Open(VideoOSACMServerSettings.ConfigFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    Assert.Throws<IOException>(() => VideoOSACMServerSettings.Save());
                }
                // The lock is released, so this Save writes the restored one-day value and the
                // check at the top passes again in a later run.
                VideoOSACMServerSettings.Save();
            }
        }

        /// <summary>
        /// An inner handler whose send always faults, used to see that the logging handler passes
        /// the failure on.
        /// </summary>
        private class FailingHandler : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromException<HttpResponseMessage>(new InvalidOperationException("The controller failed"));
            }
        }

        [Fact]
        public void ApiUsageIsLoggedAtDebugLevel()
        {
            // Keeps only the message text of each log entry, at Debug level and above, in memory
            // for the assertions.
            var oTarget = new MemoryTarget { Layout = "${message}" };
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(oTarget, NLog.LogLevel.Debug);
            try
            {
                using (var oServer = new AcmServer())
                {
                    oServer.Get("CalbeviaACMTest", null);
                    // An empty Doors value gives a POST whose request and response both carry a
                    // JSON body to look for in the logs.
                    Assert.False((bool)oServer.Post($"plugins/{AcmServer.DemoPluginId}/ValidateProperties", oServer.Token(), new[] { new { Key = "Doors", Value = "" } })["isValid"]);
                }
                Assert.Contains(oTarget.Logs, l => l.Contains("HTTP Request") && l.Contains("/ACMServer/CalbeviaACMTest"));
                Assert.Contains(oTarget.Logs, l => l.Contains("HTTP Response") && l.Contains("Status Code       : OK"));
                Assert.Contains(oTarget.Logs, l => l.Contains("HTTP Request v1.1") && l.Contains("HTTP Method       : POST") && l.Contains("[{\"Key\":\"Doors\",\"Value\":\"\"}]"));
                Assert.Contains(oTarget.Logs, l => l.Contains("HTTP Response v1.1") && l.Contains("HTTP Method       : POST") && l.Contains("\"isValid\":false"));

                using (var oInvoker = new HttpMessageInvoker(new Calbevia.DotNet.WebApi.NLogApiUsageHandler { InnerHandler = new FailingHandler() }))
                {
                    // GetAwaiter().GetResult() throws the original exception rather than an
                    // AggregateException, so Throws can match the exact type.
                    Assert.Throws<InvalidOperationException>(() => oInvoker.SendAsync(new HttpRequestMessage(HttpMethod.Get, "http://localhost/ACMServer/plugins"), CancellationToken.None).GetAwaiter().GetResult());
                }
            }
            finally
            {
                // A fresh, empty configuration stops the memory target from collecting logs in
                // later tests.
                NLog.LogManager.Configuration = new NLog.Config.LoggingConfiguration();
            }
        }

        [Fact]
        public void HostListsTheDeployedModuleAndItsHttpsAddressServes()
        {
            // The host lists only what is in its Services folder, so the build output is copied
            // there first.
            AcmServer.Deploy();
            var nPort = AcmServer.FreePort();

            // The host is run with an https base address on a new port. Its output text is kept
            // for the assertions.
            var strOutput = Melnera.Run($"-b:https://localhost:{nPort} -c -l");

            Assert.Contains("Service Group: ACMServer", strOutput);
            Assert.Contains("- VideoOS.ACMServer (Unlicensed)", strOutput);
            // An unknown service group gives an error line, while the ACMServer group runs without
            // one.
            Assert.Contains("ERROR: Invalid service group NoSuchGroup", Melnera.Run("-c -sg:NoSuchGroup"));
            Assert.DoesNotContain("ERROR", Melnera.Run("-c -l -sg:ACMServer"));

            // Passes the same port that the host was run with, so this instance uses it and not
            // the shared lazily bound https port.
            using (var oServer = new AcmServer("https", nPort))
            {
                Assert.Equal("value", (string)oServer.Get("CalbeviaACMTest/5", null));
            }
        }
    }
}
