/*
 * Drives the demo plugin through the module's HTTP routes with a bearer token: plugins and their
 * definitions, systems and their properties, configuration fetches, commands, credential holders,
 * connection state and alarms. Results that the module reports asynchronously are read from a
 * HubEvents opened before the action, and HubEvents.Next drops messages of other methods while it
 * waits. Each test starts its own module, and only the restart test relies on what an earlier
 * module left behind, a file in the plugin's folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calbevia.Tests
{
    /// <summary>
    /// The plugin and system jobs of the ACM Server, over HTTP with a token, through the demo plugin
    /// </summary>
    public class DemoPluginTests
    {
        [Fact]
        public void PluginIsFoundServedValidatedInitializedAndClosed()
        {
            using (var oServer = new AcmServer())
            {
                // Only the demo plugin DLL is copied into the plugin folder, and exactly one
                // plugin is reported at start.
                Assert.Contains("Found 1 ACM Server Plugins:" + Environment.NewLine + "- Demo - 2b1751f4-5797-4930-9dd6-6ad88210bca6", oServer.StartOutput);
                var strToken = oServer.Token();

                // Single fails unless exactly one plugin is served.
                var oPlugin = (JObject)oServer.Get("plugins", strToken).Single();
                Assert.Equal(AcmServer.DemoPluginId, (string)oPlugin["id"]);
                // The property definitions come back in the order Doors, UserName, Password.
                Assert.Equal(new[] { "Doors", "UserName", "Password" }, oPlugin["propertyDefinitions"].Select(d => (string)d["key"]));
                Assert.Equal("Demo", (string)oServer.Get($"plugins/{AcmServer.DemoPluginId}", strToken)["name"]);
                // The plugin definition is reached through the pluginDefId that the plugin answer
                // carries.
                Assert.Equal("Calbevia", (string)oServer.Get($"plugindefinitions/{oPlugin["pluginDefId"]}", strToken)["manufacturer"]);

                // A whitespace-only Doors value is invalid. The error is keyed under the lowercase
                // name.
                var oErrors = oServer.Post($"plugins/{AcmServer.DemoPluginId}/ValidateProperties", strToken, new[] { new { Key = "Doors", Value = " " } });
                Assert.False((bool)oErrors["isValid"]);
                Assert.NotNull(oErrors["errors"]["doors"]);
                Assert.True((bool)oServer.Post($"plugins/{AcmServer.DemoPluginId}/ValidateProperties", strToken, new[] { new { Key = "Doors", Value = "Front" } })["isValid"]);

                // Plugin Init and Close are GET routes that answer 200.
                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Get, $"plugins/{AcmServer.DemoPluginId}/Init", strToken).StatusCode);
                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Get, $"plugins/{AcmServer.DemoPluginId}/Close", strToken).StatusCode);
            }
        }

        [Fact]
        public void SystemIsCreatedGivenItsPropertiesInitializedAndClosed()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                var strId = oServer.CreateSystem(strToken, "Front");

                // The new system shows up in the listing of all systems.
                Assert.Contains(oServer.Get("systems", strToken), s => (string)s["id"] == strId);
                Assert.Equal("Front", (string)oServer.Get($"systems/{strId}", strToken)["properties"].Single(p => (string)p["key"] == "Doors")["value"]);

                var oConfiguration = oServer.FetchConfiguration(strToken, strId, oEvents);
                // Init is posted with the configuration that the fetch delivered on the hub. After
                // that, commands on its doors succeed.
                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Post, $"systems/{strId}/Init", strToken, oConfiguration).StatusCode);
                Assert.True((bool)oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "Door.Front")["success"]);

                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Get, $"systems/{strId}/Close", strToken).StatusCode);
                // After Close, the system reports Disconnected.
                Assert.Equal("Disconnected", (string)oServer.Get($"systems/{strId}/GetSystemConnectionState", strToken)["stateTypeIds"][0]);

                var strUnknown = Guid.NewGuid().ToString();
                Assert.Equal(HttpStatusCode.NotFound, oServer.Send(HttpMethod.Get, $"systems/{strUnknown}/Connect", strToken).StatusCode);
                // Both a GET and a POST route answer 404 for a system id that was never created.
                Assert.Equal(HttpStatusCode.NotFound, oServer.Send(HttpMethod.Post, $"systems/{strUnknown}/SetProperties", strToken, new object[0]).StatusCode);
            }
        }

        [Fact]
        public void FetchReportsProgressAndTheConfigurationOrItsValidationErrorAndCanBeCancelled()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                // The space after the comma does not reach the ids: the units below are Door.Back
                // and AccessPoint.Back.
                var strId = oServer.CreateSystem(strToken, "Front, Back");

                oServer.Post($"systems/{strId}/StartFetchConfiguration", strToken, new { RequestStart = DateTime.UtcNow });
                var aProgress = oEvents.Next("OnFetchConfigurationStatusChanged");
                Assert.Equal(strId, (string)aProgress[0]);
                // Progress grows per door read: with two doors, the first report is 0.5 after
                // Front, and the next is 1.0.
                Assert.Equal(0.5, (double)aProgress[1]["Progress"]);
                Assert.Equal("Read door Front", (string)aProgress[1]["ProgressMessage"]);
                Assert.Equal(1.0, (double)oEvents.Next("OnFetchConfigurationStatusChanged")[1]["Progress"]);
                var oConfiguration = oEvents.Next("OnFetchConfigurationStatusChanged")[1]["Configuration"];
                // Each door gives two units, the door and then its access point, and each access
                // point has its door as parent.
                Assert.Equal(new[] { "Door.Front", "AccessPoint.Front", "Door.Back", "AccessPoint.Back" }, oConfiguration["Units"].Select(u => (string)u["Id"]));
                Assert.Equal("Door.Back", (string)oConfiguration["Units"][3]["ParentUnitId"]);

                // A repeated door name makes the fetched configuration invalid.
                oServer.Post($"systems/{strId}/SetProperties", strToken, new[] { new { Key = "Doors", Value = "Front,Front" } });
                oServer.Post($"systems/{strId}/StartFetchConfiguration", strToken, new { RequestStart = DateTime.UtcNow });
                JArray aArgs;
                // Skips the status messages without an error until the one that reports the
                // validation error.
                while ((aArgs = oEvents.Next("OnFetchConfigurationStatusChanged")) != null && aArgs[1]["ErrorMessage"].Type == JTokenType.Null)
                {
                }
                Assert.Contains("More than one ACElement has the id: 'Door.Front'", (string)aArgs[1]["ErrorMessage"]);
                // An invalid configuration is not delivered.
                Assert.Equal(JTokenType.Null, aArgs[1]["Configuration"].Type);

                // Eight doors keep the fetch running long enough to cancel it after its first
                // status message.
                oServer.Post($"systems/{strId}/SetProperties", strToken, new[] { new { Key = "Doors", Value = "A,B,C,D,E,F,G,H" } });
                oServer.Post($"systems/{strId}/StartFetchConfiguration", strToken, new { RequestStart = DateTime.UtcNow });
                Assert.NotNull(oEvents.Next("OnFetchConfigurationStatusChanged"));
                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Get, $"systems/{strId}/CancelFetchConfiguration", strToken).StatusCode);
                // After the cancel, no further status arrives within 2500 ms.
                Assert.Null(oEvents.Next("OnFetchConfigurationStatusChanged", 2500));
            }
        }

        [Fact]
        public void PersonalizedFetchCarriesTheUserAndTheConfigVersionAndCanBeCancelled()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                var strId = oServer.CreateSystem(strToken, "Front");

                // The credentials match the system's UserName and Password properties. The
                // configVersion query value comes back in the result.
                Assert.True((bool)oServer.Post($"systems/{strId}/StartFetchPersonalizedConfiguration?configVersion=7", strToken, new { RequestStart = DateTime.UtcNow, Credentials = new { Username = "operator", Password = "secret" } }));
                var aProgress = oEvents.Next("OnFetchPersonalizedConfigurationStatusChanged");
                Assert.Equal("operator", (string)aProgress[1]["Username"]);
                var aResult = oEvents.Next("OnFetchPersonalizedConfigurationStatusChanged");
                // The version comes back as the string "7", and the one door gives two units.
                Assert.Equal("7", (string)aResult[1]["ConfigVersion"]);
                Assert.Equal("operator", (string)aResult[1]["Username"]);
                Assert.Equal(2, aResult[1]["Configuration"]["Units"].Count());

                oServer.Post($"systems/{strId}/StartFetchPersonalizedConfiguration?configVersion=8", strToken, new { RequestStart = DateTime.UtcNow, Credentials = new { Username = "operator", Password = "wrong" } });
                // Credentials that do not match the system's account end the fetch with this error
                // message.
                Assert.Equal("Invalid user name or password.", (string)oEvents.Next("OnFetchPersonalizedConfigurationStatusChanged")[1]["ErrorMessage"]);

                // The system's account is changed, so the next personalized fetch runs for this
                // other user.
                oServer.Post($"systems/{strId}/SetProperties", strToken, new[] { new { Key = "Doors", Value = "A,B,C,D,E,F,G,H" }, new { Key = "UserName", Value = "a user" }, new { Key = "Password", Value = "p" } });
                oServer.Post($"systems/{strId}/StartFetchPersonalizedConfiguration?configVersion=9", strToken, new { RequestStart = DateTime.UtcNow, Credentials = new { Username = "a user", Password = "p" } });
                Assert.NotNull(oEvents.Next("OnFetchPersonalizedConfigurationStatusChanged"));
                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Get, $"systems/{strId}/CancelFetchPersonalizedConfiguration?userName=a%2Buser", strToken).StatusCode);
                // After the cancel, no further status for the fetch arrives within 2500 ms.
                Assert.Null(oEvents.Next("OnFetchPersonalizedConfigurationStatusChanged", 2500));
            }
        }
    
        [Fact]
        public void AppliedConfigurationIsUsedAndConfigurationUpdateIsAnswered()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                var strId = oServer.CreateSystem(strToken, "Front");
                var oConfiguration = oServer.FetchConfiguration(strToken, strId, oEvents);
                // Before any configuration is applied, the lock on the door fails.
                Assert.False((bool)oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "Door.Front")["success"]);

                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Post, $"systems/{strId}/ApplyConfiguration", strToken, oConfiguration).StatusCode);

                // ApplyConfiguration gives the system the configuration, and the same lock now
                // succeeds.
                Assert.True((bool)oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "Door.Front")["success"]);
                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Get, $"systems/{strId}/OnConfigurationUpdate", strToken).StatusCode);
            }
        }

        [Fact]
        public void CommandsChangeTheDoorStatesAndRaiseEvents()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                // Creates the system with two doors, fetches its configuration and initializes it.
                var strId = oServer.Init(strToken, "Front, Back", oEvents);

                var oResult = oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "Door.Front");
                Assert.True((bool)oResult["success"]);
                var aStates = oEvents.Next("OnStatesChanged");
                // The first argument of a hub message is the system id, and the second is the list
                // of changes.
                Assert.Equal(strId, (string)aStates[0]);
                Assert.Equal("Door.Front", (string)aStates[1][0]["OperationableInstanceId"]);
                Assert.Equal(new[] { "Locked" }, aStates[1][0]["StateTypeIds"].ToObject<string[]>());
                var oEvent = oEvents.Next("OnEventsOccured")[1][0];
                Assert.Equal("DoorLocked", (string)oEvent["EventTypeId"]);
                Assert.Equal("Door Front locked", (string)oEvent["Message"]);

                // Results come in the order of the requested ids. Door.Back has had no command, so
                // its state list is empty.
                var aoStates = oServer.Post($"systems/{strId}/GetStates", strToken, new[] { "Door.Front", "Door.Back" });
                Assert.Equal(new[] { "Locked" }, aoStates[0]["stateTypeIds"].ToObject<string[]>());
                Assert.Empty(aoStates[1]["stateTypeIds"]);

                // Three refusals: an unknown door, the Open command on Door.Back, and a door
                // command sent to an access point.
                Assert.False((bool)oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "Door.Side")["success"]);
                Assert.False((bool)oServer.Post($"systems/{strId}/ExecuteCommand/Open", strToken, "Door.Back")["success"]);
                Assert.False((bool)oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "AccessPoint.Back")["success"]);

                var oWrongUser = new { OperationalInstanceId = "Door.Back", CommandTypeId = "Unlock", UserName = "operator", Password = "wrong" };
                // A personalized command is checked against the system's account. Only the right
                // password succeeds.
                Assert.False((bool)oServer.Post($"systems/{strId}/ExecutePersonalizedCommand/Unlock", strToken, oWrongUser)["success"]);
                var oUser = new { OperationalInstanceId = "Door.Back", CommandTypeId = "Unlock", UserName = "operator", Password = "secret" };
                Assert.True((bool)oServer.Post($"systems/{strId}/ExecutePersonalizedCommand/Unlock", strToken, oUser)["success"]);
                Assert.Equal("Door.Back", (string)oEvents.Next("OnEventsOccured")[1][0]["OperationableInstanceId"]);
            }
        }

        [Fact]
        public void DisabledUnitsAndEventTypesRaiseNoEvents()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                var strId = oServer.Init(strToken, "Front, Back", oEvents);

                // Disables Door.Front, the first unit by id.
                oServer.Post($"systems/{strId}/OperationableInstanceEnabledStateChanged", strToken, new { Ids = new[] { "Door.Front" }, Values = new[] { false } });
                // Disables the DoorUnlocked event type. Json.NET sends the tuple as an object with
                // Item1 and Item2.
                oServer.Post($"systems/{strId}/EventTypeEnabledStateChanged", strToken, new[] { Tuple.Create("DoorUnlocked", false) });

                oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "Door.Front");
                oServer.Post($"systems/{strId}/ExecuteCommand/Unlock", strToken, "Door.Back");
                // The lock on the disabled Door.Front raises no state change, so the first one is
                // for Door.Back.
                Assert.Equal("Door.Back", (string)oEvents.Next("OnStatesChanged")[1][0]["OperationableInstanceId"]);
                oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "Door.Back");
                // DoorUnlocked is disabled, so the next event is the DoorLocked of the second
                // Door.Back command.
                Assert.Equal("DoorLocked", (string)oEvents.Next("OnEventsOccured")[1][0]["EventTypeId"]);

                oServer.Post($"systems/{strId}/OperationableInstanceEnabledStateChanged", strToken, new { Ids = new[] { "Door.Front" }, Values = new[] { true } });
                oServer.Post($"systems/{strId}/ExecuteCommand/Unlock", strToken, "Door.Front");
                // Once re-enabled, Door.Front raises state changes again.
                Assert.Equal("Door.Front", (string)oEvents.Next("OnStatesChanged")[1][0]["OperationableInstanceId"]);
            }
        }

        [Fact]
        public void CredentialHoldersAreCreatedFoundAndUsersValidated()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                var strId = oServer.CreateSystem(strToken, "Front");

                // The id holds a slash and a space, to check that it survives in a URL path.
                oServer.Post($"systems/{strId}/CreateCredentialHolder", strToken, new[] { "card/7 a", "Anna Berg" });
                Assert.Equal("Anna Berg", (string)oEvents.Next("OnCredentialHoldersChanged")[1][0]["Name"]);
                oServer.Post($"systems/{strId}/CreateCredentialHolder", strToken, new[] { "8", "Hanna Lind" });
                oServer.Post($"systems/{strId}/CreateCredentialHolder", strToken, new[] { "9", "Olof Ek" });

                // The path carries the id escaped twice: "card/7 a" becomes "card%2F7%20a" and
                // then "card%252F7%2520a".
                Assert.Equal("Anna Berg", (string)oServer.Get($"systems/{strId}/GetCredentialHolder/{Uri.EscapeDataString(Uri.EscapeDataString("card/7 a"))}", strToken)["name"]);
                // No holder has the id 10, so the answer is 404.
                Assert.Equal(HttpStatusCode.NotFound, oServer.Send(HttpMethod.Get, $"systems/{strId}/GetCredentialHolder/10", strToken).StatusCode);

                // The match ignores case and also hits inside the second holder's name. With
                // MaxResults 1, one of the two is returned and moreAvailable is true.
                var oFound = oServer.Post($"systems/{strId}/SearchCredentialHolders", strToken, new { Name = "ANNA", MaxResults = 1 });
                Assert.Equal(new[] { "Anna Berg" }, oFound["credentialHolders"].Select(c => (string)c["name"]));
                Assert.True((bool)oFound["moreAvailable"]);
                // An empty name matches all three holders.
                Assert.Equal(3, oServer.Post($"systems/{strId}/SearchCredentialHolders", strToken, new { Name = "" })["credentialHolders"].Count());

                Assert.True((bool)oServer.Post($"systems/{strId}/ValidateUserCredentials", strToken, new { Username = "operator", Password = "secret" }));
                // The password check is case-sensitive.
                Assert.False((bool)oServer.Post($"systems/{strId}/ValidateUserCredentials", strToken, new { Username = "operator", Password = "Secret" }));
                Assert.True((bool)oServer.Get($"systems/{strId}/PersonalizedLoginSupportedGet", strToken));
            }
        }

        [Fact]
        public void ConnectionStateFollowsConnectAndDisconnectAndAlarmsAreForwarded()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                var strId = oServer.CreateSystem(strToken, "Front");

                // Connect reports Connected both as a hub state change and through the state
                // routes.
                Assert.Equal(HttpStatusCode.OK, oServer.Send(HttpMethod.Get, $"systems/{strId}/Connect", strToken).StatusCode);
                Assert.Equal(new[] { "Connected" }, oEvents.Next("OnStatesChanged")[1][0]["StateTypeIds"].ToObject<string[]>());
                Assert.Equal("Connected", (string)oServer.Get($"systems/{strId}/GetSystemConnectionState", strToken)["stateTypeIds"][0]);
                // GetStates with the system's own id returns its connection state.
                Assert.Equal("Connected", (string)oServer.Post($"systems/{strId}/GetStates", strToken, new[] { strId })[0]["stateTypeIds"][0]);

                oServer.Send(HttpMethod.Get, $"systems/{strId}/Disconnect", strToken);
                Assert.Equal(new[] { "Disconnected" }, oEvents.Next("OnStatesChanged")[1][0]["StateTypeIds"].ToObject<string[]>());
                Assert.Equal("Disconnected", (string)oServer.Get($"systems/{strId}/GetSystemConnectionState", strToken)["stateTypeIds"][0]);

                // An alarm posted for the system comes back on the hub as OnAlarmChanged, keeping
                // its state.
                oServer.Post($"systems/{strId}/AlarmChanged", strToken, new { Alarm = new { Id = "alarm-1", SourceId = "Door.Front", State = "Acknowledged" } });
                var aAlarm = oEvents.Next("OnAlarmChanged");
                Assert.Equal(strId, (string)aAlarm[0]);
                Assert.Equal("Acknowledged", (string)aAlarm[1]["State"]);
            }
        }

        [Fact]
        public void LockedDoorIsReadBackFromSqliteAfterARestart()
        {
            string strId;
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                strId = oServer.Init(strToken, "Front", oEvents);
                oServer.Post($"systems/{strId}/ExecuteCommand/Lock", strToken, "Door.Front");
            }
            // Stopping the module leaves a file named after the system id in the plugin's folder.
            Assert.True(File.Exists(Path.Combine(AcmServer.DemoFolder, strId + ".db")));

            using (var oServer = new AcmServer())
            {
                var strToken = oServer.Token();
                // A fresh module gets the same system id again, and the lock state is read back
                // from that file.
                Assert.Equal(strId, oServer.CreateSystem(strToken, "Front", strId));
                Assert.Equal("Locked", (string)oServer.Post($"systems/{strId}/GetStates", strToken, new[] { "Door.Front" })[0]["stateTypeIds"][0]);
            }
        }

        [Fact]
        public void StopShutsThePluginDownAndItsSystemsDisconnect()
        {
            // No using block: the module is stopped in the middle of the test while the event
            // stream is still being read.
            var oServer = new AcmServer();
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                var strId = oServer.CreateSystem(strToken, "Front");
                oServer.Send(HttpMethod.Get, $"systems/{strId}/Connect", strToken);
                Assert.NotNull(oEvents.Next("OnStatesChanged"));

                oServer.Dispose();

                // Stopping the module disconnects the system, and that state change still reaches
                // the stream before it ends.
                var aStates = oEvents.Next("OnStatesChanged");
                Assert.Equal(strId, (string)aStates[0]);
                Assert.Equal("Disconnected", (string)aStates[1][0]["StateTypeIds"][0]);
            }
        }
    }
}
