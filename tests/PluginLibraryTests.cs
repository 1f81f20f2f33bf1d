/*
 * Exercises the plugin library without starting plugins. Each validation rule is tested by
 * breaking one field of a fresh copy of a configuration fetched from a test server and reading the
 * error from the next status event. The configuration index is queried on a six-unit tree and then
 * reset. The state cache is updated, persisted to a temporary file, checked through a second
 * file-backed cache and reloaded. The plugin scan test compiles two plugins signed with different
 * keys into the server's plugin folder and checks which one the server lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Calbevia.ACMServer;
using Calbevia.ACMServer.Plugins;
using Newtonsoft.Json.Linq;
using VideoOS.ACMServer.Plugin.Configuration;
using VideoOS.ACMServer.Plugin.States;
using Xunit;

namespace Calbevia.Tests
{
    /// <summary>
    /// The rules beneath the plugin jobs: the validation of a fetched configuration, the configuration index and the
    /// state cache of the plugin library, the trusted-key plugin scan
    /// </summary>
    public class PluginLibraryTests
    {
        [Fact]
        public void FetchedConfigurationIsValidatedByEachRule()
        {
            using (var oServer = new AcmServer())
            using (var oEvents = oServer.Listen())
            {
                var strToken = oServer.Token();
                // The system is created with two doors, Front and Back, which yields the units
                // Door.Front, Door.Back, AccessPoint.Front and AccessPoint.Back used below.
                var strId = oServer.CreateSystem(strToken, "Front, Back");
                var oValid = oServer.FetchConfiguration(strToken, strId, oEvents);
                var oSystem = oServer.PluginSystem(strId);
                // Each call deserialises a new copy of the valid configuration, so the breaks do
                // not add up. It applies one break, validates through OnConfigReady and returns
                // the ErrorMessage from the second argument of the next status-changed event.
                Func<Action<ACMSConfiguration>, string> fnError = fnBreak =>
                {
                    var oConfiguration = oValid.ToObject<ACMSConfiguration>();
                    fnBreak(oConfiguration);
                    new FetchConfigContext(oSystem, false, null, null, null, DateTime.UtcNow).OnConfigReady(oConfiguration);
                    return (string)oEvents.Next("OnFetchConfigurationStatusChanged")[1]["ErrorMessage"];
                };
                Func<ACMSConfiguration, string, ACMSUnit> fnUnit = (c, s) => c.Units.Single(u => u.Id == s);

                // Without a break the error is null, so each message below comes from its single
                // change alone.
                Assert.Null(fnError(c => { }));
                Assert.Contains("The ACElement with the name: 'Front' does not have na Id.", fnError(c => fnUnit(c, "Door.Front").Id = null));
                Assert.Contains("The ACElement with the id: 'Locked' does not have a Name.", fnError(c => c.StateTypes[0].Name = ""));
                Assert.Contains("More than one ACElement has the id: 'Lock'", fnError(c => c.EventTypes[0].Id = "Lock"));
                Assert.Contains("does not contain an ACServerType element", fnError(c => c.ServerType = null));
                Assert.Contains("does not contain an ACServer element", fnError(c => c.Server = null));
                Assert.Contains("The InstanceType of the ACServer element must match", fnError(c => c.Server.InstanceTypeId = "DemoDoor"));
                Assert.Contains("The InstanceType 'Gate' was not found", fnError(c => fnUnit(c, "Door.Back").InstanceTypeId = "Gate"));
                Assert.Contains("The ACUnit.ParentUnit 'Door.Side' was not found", fnError(c => fnUnit(c, "AccessPoint.Back").ParentUnitId = "Door.Side"));
                Assert.Contains("The ACUnit 'Back' has the parent property set to itselves.", fnError(c => fnUnit(c, "Door.Back").ParentUnitId = "Door.Back"));
                // An access point with no parent is rejected with the same message as one whose
                // parent is another access point.
                Assert.Contains("The parent of the access point ACUnit 'Back access point' must be a door ACUnit", fnError(c => fnUnit(c, "AccessPoint.Back").ParentUnitId = null));
                Assert.Contains("The parent of the access point ACUnit 'Back access point' must be a door ACUnit", fnError(c => fnUnit(c, "AccessPoint.Back").ParentUnitId = "AccessPoint.Front"));
                // Front and Back point at each other, which forms a cycle of two.
                Assert.Contains("has a circular reference to itself", fnError(c => { fnUnit(c, "Door.Front").ParentUnitId = "Door.Back"; fnUnit(c, "Door.Back").ParentUnitId = "Door.Front"; }));
                // Back placed under Front makes one door the descendant of another.
                Assert.Contains("The door ACUnit 'Back' can not be a decendant of another door ('Front')", fnError(c => fnUnit(c, "Door.Back").ParentUnitId = "Door.Front"));
                // Adding ids that no type defines triggers the not-found checks for command, event
                // and state types.
                Assert.Contains("The CommandType 'Open' was not found", fnError(c => c.UnitTypes[0].CommandTypeIds.Add("Open")));
                Assert.Contains("The EventType 'Forced' was not found", fnError(c => c.UnitTypes[1].EventTypeIds.Add("Forced")));
                Assert.Contains("The StateType 'Online' was not found", fnError(c => c.ServerType.StateTypeIds.Add("Online")));
            }
        }

        [Fact]
        public void ConfigurationIndexFindsParentsChildrenTypesAndProperties()
        {
            var oIndex = new ConfigurationFastAccess();
            // Tree: site has children hall and d2. Hall has child d1, d1 has reader r1 (Address
            // 7), and d2 has reader r2 (Address 8).
            var oConfiguration = new ACMSConfiguration
            {
                UnitTypes = { new ACMSUnitType { Id = "Area" }, new ACMSUnitType { Id = "Door" }, new ACMSUnitType { Id = "Reader" } },
                Units =
                {
                    new ACMSUnit { Id = "site", InstanceTypeId = "Area" },
                    new ACMSUnit { Id = "hall", InstanceTypeId = "Area", ParentUnitId = "site" },
                    new ACMSUnit { Id = "d1", InstanceTypeId = "Door", ParentUnitId = "hall" },
                    new ACMSUnit { Id = "d2", InstanceTypeId = "Door", ParentUnitId = "site" },
                    new ACMSUnit { Id = "r1", InstanceTypeId = "Reader", ParentUnitId = "d1", Properties = { new ACMSProperty("Address", "7") } },
                    new ACMSUnit { Id = "r2", InstanceTypeId = "Reader", ParentUnitId = "d2", Properties = { new ACMSProperty("Address", "8") } },
                },
            };
            oIndex.SetConfiguration(oConfiguration);

            // Parents come nearest first: r1 → d1 → hall → site.
            Assert.Equal(new[] { "d1", "hall", "site" }, oIndex.GetAllParents("r1"));
            Assert.Empty(oIndex.GetAllParents("site"));
            Assert.Equal(new[] { "hall", "d2" }, oIndex.GetChildren("site"));
            Assert.Empty(oIndex.GetChildren("r1"));
            // All children come depth first in configuration order: hall, its subtree d1 and r1,
            // then d2 and r2.
            Assert.Equal(new[] { "hall", "d1", "r1", "d2", "r2" }, oIndex.GetAllChildren("site"));
            Assert.Equal(new[] { "d1", "d2" }, oIndex.GetUnitsByType("Door"));
            // An unknown type gives null, whereas an unknown or childless unit gives an empty
            // list.
            Assert.Null(oIndex.GetUnitsByType("Gate"));
            Assert.Same(oConfiguration.Units[4], oIndex.GetUnit("r1"));
            Assert.Null(oIndex.GetUnit("r9"));
            Assert.Same(oConfiguration.UnitTypes[2], oIndex.GetUnitType("Reader"));
            // The search covers only the descendants of the start unit of the given type: r2 is
            // under site, hall holds only r1 with Address 7, and doors have no Address.
            Assert.Equal(new[] { "r2" }, oIndex.FindUnitByProperty("site", "Reader", "Address", "8").Select(u => u.Id));
            Assert.Empty(oIndex.FindUnitByProperty("hall", "Reader", "Address", "8"));
            Assert.Empty(oIndex.FindUnitByProperty("site", "Door", "Address", "8"));

            // A new configuration replaces the index completely, so nothing from the previous tree
            // is found.
            oIndex.SetConfiguration(new ACMSConfiguration());
            Assert.Null(oIndex.GetUnit("r1"));
            Assert.Empty(oIndex.GetAllChildren("site"));
        }

        [Fact]
        public void StateCacheUpdatesPersistsAndForgetsOldUnits()
        {
            var strFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var dtNow = DateTime.UtcNow;
            using (var oCache = new StateCache())
            {
                // An update made before InitializeAsync is accepted and later reaches the file, as
                // the stored "lock" entry shows.
                Assert.True(oCache.SetStateIds("lock", new[] { "Locked" }, dtNow));
                Thread.Sleep(500);
                oCache.InitializeAsync(strFile).Wait();

                Assert.True(oCache.SetStateIds("door", new[] { "Closed", "Locked" }, dtNow));
                // An update stamped 30 seconds after the last accepted one returns false and
                // leaves the states as they were.
                Assert.False(oCache.SetStateIds("door", new[] { "Open" }, dtNow.AddSeconds(30)));
                Assert.Equal(new[] { "Closed", "Locked" }, oCache.GetStateIdsAsync("door").Result);
                // Two minutes later, the same states in another order still return false, so the
                // comparison ignores order and only a real change returns true.
                Assert.False(oCache.SetStateIds("door", new[] { "Locked", "Closed" }, dtNow.AddMinutes(2)));
                Assert.True(oCache.SetStateIds("door", new[] { "Open" }, dtNow.AddMinutes(2)));
                Assert.Equal(dtNow.AddMinutes(2), oCache.GetLastUpdated("door"));

                var astrComplete = new List<string>();
                // Alarm is added and Open is removed, and the full resulting list, here just
                // Alarm, is written to the given list.
                Assert.True(oCache.PartialUpdateStateIds("door", new[] { "Alarm" }, new[] { "Open" }, dtNow.AddMinutes(3), astrComplete));
                Assert.Equal(new[] { "Alarm" }, astrComplete);
                Assert.False(oCache.PartialUpdateStateIds("door", new[] { "Alarm" }, null, dtNow.AddMinutes(3)));
                // An unknown unit is created by a partial update. The list now holds only Online,
                // so the earlier Alarm was replaced, not added to.
                Assert.True(oCache.PartialUpdateStateIds("reader", new[] { "Online" }, null, dtNow.AddHours(-2), astrComplete));
                Assert.Equal(new[] { "Online" }, astrComplete);

                var oStored = new SqliteStateCache();
                oStored.InitializeAsync(strFile).Wait();
                // Writes reach the file asynchronously, so the second cache polls for up to 15
                // seconds until all three units are stored.
                SpinWait.SpinUntil(() => oStored.GetStateIdsAsync("door").Result.SequenceEqual(new[] { "Alarm" }) && oStored.GetStateIdsAsync("reader").Result.Any() && oStored.GetStateIdsAsync("lock").Result.Any(), 15000);
                Assert.Equal(new[] { "Alarm" }, oStored.GetStateIdsAsync("door").Result);
                Assert.Equal(new[] { "Locked" }, oStored.GetStateIdsAsync("lock").Result);

                // The cutoff of one hour ago removes reader, stamped two hours ago, and keeps
                // door, stamped three minutes ahead.
                oCache.DeleteOldUnits(dtNow.AddHours(-1)).Wait();
                Assert.Equal(DateTime.MinValue, oCache.GetLastUpdated("reader"));
                Assert.Equal(dtNow.AddMinutes(3), oCache.GetLastUpdated("door"));
                // The second cache finds no unit older than the cutoff left in the file.
                Assert.Equal(0, oStored.DeleteOldUnits(dtNow.AddHours(-1)).Result);
                oStored.Dispose();
            }
            using (var oCache = new StateCache())
            {
                // A new cache loads the file: door keeps Alarm, the deleted reader is gone, and an
                // unknown unit gives an empty list rather than null.
                oCache.InitializeAsync(strFile).Wait();
                Assert.Equal(new[] { "Alarm" }, oCache.GetStateIdsAsync("door").Result);
                Assert.Empty(oCache.GetStateIdsAsync("reader").Result);
                Assert.Empty(oCache.GetStateIdsAsync("gate").Result);
            }
            File.Delete(strFile);
        }

        [Fact]
        public void PluginScanLoadsOnlyPluginsSignedWithTheTrustedKey()
        {
            var strFolder = Path.Combine(AcmServer.ServiceFolder, "Plugins", "KeyTest");
            Directory.CreateDirectory(strFolder);
            try
            {
                var strOtherKey = Path.Combine(strFolder, "other.snk");
                // A new 1024-bit RSA key is exported with its private part in the CSP blob form
                // used for strong-name key files, so it can sign the Other plugin.
                using (var oRsa = new RSACryptoServiceProvider(1024))
                {
                    File.WriteAllBytes(strOtherKey, oRsa.ExportCspBlob(true));
                }
                // Other is signed with the new key, Trusted with the repository key. The server's
                // start output names Trusted and never names Other.
                Compile("Other", strOtherKey, strFolder);
                Compile("Trusted", Path.Combine(AcmServer.RepositoryFolder, "Calbevia.snk"), strFolder);

                using (var oServer = new AcmServer())
                {
                    Assert.Contains("Found 2 ACM Server Plugins:", oServer.StartOutput);
                    Assert.Contains("- Trusted - ", oServer.StartOutput);
                    Assert.DoesNotContain("Other", oServer.StartOutput);
                }
            }
            finally
            {
                Directory.Delete(strFolder, true);
            }
        }

        /// <summary>
        /// Compiles a plugin exporting an empty container, signed with the key file
        /// </summary>
        private static void Compile(string strName, string strKeyFile, string strFolder)
        {
            Compiler.Compile($"using System; using System.Collections.Generic; using Calbevia.ACMServer.Plugins; [ACMSPluginInfo(\"1.0.0.0\", \"{strName}\", \"Tests\", \"{Guid.NewGuid()}\")] public class {strName}Container : IACMSPluginContainer {{ public ACMSPluginDefinition PluginDefinition {{ get {{ return new ACMSPluginDefinition(); }} }} public IDictionary<Guid, ACMSPlugin> PluginsById {{ get {{ return new Dictionary<Guid, ACMSPlugin>(); }} }} public void Initialize(string[] baseAddresses) {{ }} public void Shutdown() {{ }} }}",
                Path.Combine(strFolder, strName + "Plugin.dll"), strKeyFile, "System.dll", "System.Core.dll", "VideoOS.ACMServer.dll", "System.Composition.AttributedModel.dll");
        }
    }
}
