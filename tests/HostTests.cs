/*
 * Integration tests start the host executable as a separate process through the Melnera helper and
 * check its console output and the files it leaves in the host folder. They cover the help text,
 * the encrypted hardware id file, the licence report with and without elevation, the refusal of
 * console and service mode under an invalid licence, unknown service groups, the settings file
 * written from the base-address option and read back, and the rejection of a module compiled
 * without the trusted key. Tests that create files in the shared host folder delete them in
 * finally blocks, and they rely on test parallelization being turned off for the assembly. The
 * last test calls the base-address helpers directly, without a process.
 */
using System;
using System.IO;
using System.Linq;
using Calbevia.DotNet.WindowsServiceHost;
using Xunit;

namespace Calbevia.Tests
{
    public class HostTests
    {
        [Fact]
        public void HelpPrintsTheCommandLineReference()
        {
            // -c selects the console interface and -? asks for the help text.
            var strOutput = Melnera.Run("-c -?");

            Assert.Contains("Command line reference", strOutput);
            Assert.Contains("Create the hardware id file for this machine", strOutput);
        }

        [Fact]
        public void HardwareIdFileIsWrittenEncrypted()
        {
            // The file is deleted first so that the assertions read a file written by this run,
            // not one left from an earlier run.
            var strFile = Path.Combine(Melnera.HostFolder, "melnera.hid");
            File.Delete(strFile);

            var strOutput = Melnera.Run("-c -hid");

            Assert.Contains($"Hardware ID file was created under: {strFile}", strOutput);
            var strContent = File.ReadAllText(strFile);
            // FromBase64String throws if the content is not Base64, so this line checks both the
            // encoding and that more than 100 bytes were written.
            Assert.True(Convert.FromBase64String(strContent).Length > 100);
            // The plain-text field name must not appear, so the content is not stored readable.
            Assert.DoesNotContain("HardwareID", strContent);
        }

        [Fact]
        public void ListPrintsTheLicenceReportAndTheServices()
        {
            var strOutput = Melnera.Run("-c -l");

            // The test machine has no validly signed licence, so the report shows InvalidSignature
            // and no service is marked as licensed.
            Assert.Contains("License Status               : InvalidSignature", strOutput);
            Assert.Contains("Services available in this host:", strOutput);
            Assert.DoesNotContain("(Licensed)", strOutput);

            // The same command run as an unprivileged user stops at the elevation check before any
            // service is listed.
            var strUnelevated = Melnera.RunUnelevated("-c -l");
            Assert.Contains("This command line interface requires elevation to run.", strUnelevated);
            Assert.DoesNotContain("Services available in this host:", strUnelevated);
        }

        [Fact]
        public void ConsoleModeIsRefusedByTheLicence()
        {
            // Without a licence, console mode ends with the error before it would wait for Enter,
            // so the prompt never appears.
            var strOutput = Melnera.Run("-c");

            Assert.Contains("ERROR: Invalid license, software cannot run", strOutput);
            Assert.DoesNotContain("Hit <Enter/Return>", strOutput);
        }

        [Fact]
        public void ServiceModeIsRefusedAndWrittenToTheEventLog()
        {
            // The Guid in "N" format (32 hex digits, no hyphens) gives each run its own event log
            // folder.
            var strEventLog = Path.Combine(Path.GetTempPath(), "melnera-eventlog-" + Guid.NewGuid().ToString("N"));

            // Empty arguments start service mode, and MONO_EVENTLOG_TYPE with a local: path makes
            // Mono's EventLog write its entries as files under that folder.
            Melnera.Run(string.Empty, ("MONO_EVENTLOG_TYPE", "local:" + strEventLog));

            // Entries are searched in every subfolder. GetFiles throws if the host never created
            // the folder, which also fails the test.
            var astrEntries = Directory.GetFiles(strEventLog, "*", SearchOption.AllDirectories);
            Assert.Contains(astrEntries, f => File.ReadAllText(f).Contains("Invalid license, software cannot run"));
        }

        [Fact]
        public void UnknownServiceGroupIsRefused()
        {
            var strOutput = Melnera.Run("-c -sg:NoSuchGroup");

            Assert.Contains("ERROR: Invalid service group NoSuchGroup, software cannot run", strOutput);
        }

        [Fact]
        public void BaseAddressOptionReplacesTheSettingsAndTheSettingsAreReadBack()
        {
            var strSettings = Path.Combine(Melnera.HostFolder, "ServiceHostSettings.json");
            File.Delete(strSettings);
            try
            {
                Assert.Contains("Running with Base addresse(s): http://localhost:8090", Melnera.Run("-b:http://localhost:8090 -c -l"));
                Assert.Contains("https://localhost:8443", File.ReadAllText(strSettings));
                Assert.True(File.Exists(Path.Combine(Melnera.HostFolder, "ServiceHostNLog-1-0.xml")));

                // Swapping the stored address for 8091 and running without -b shows that the host
                // reads the address back from the file.
                File.WriteAllText(strSettings, File.ReadAllText(strSettings).Replace("https://localhost:8443", "http://localhost:8091"));

                Assert.Contains("Running with Base addresse(s): http://localhost:8091", Melnera.Run("-c -l"));

                File.WriteAllText(strSettings, File.ReadAllText(strSettings).Replace("\"1.0\"", "\"2.0\""));
                Assert.Contains("Running with Base addresse(s): https://localhost:8443", Melnera.Run("-c -l"));
            }
            finally
            {
                File.Delete(strSettings);
            }
        }

        [Fact]
        public void ModuleNotSignedWithATrustedKeyIsNotLoaded()
        {
            var strFolder = Path.Combine(Melnera.HostFolder, "Services", "UntrustedService");
            Directory.CreateDirectory(strFolder);
            try
            {
                // The service is built from source with no key file, unlike the plugins in the
                // other tests, and placed where the host scans for services.
                Compiler.Compile(
                    "[Calbevia.DotNet.WindowsServiceHost.WindowsServiceHostInfo(\"1.0.0.0\", \"Untrusted.Service\", \"Untrusted\", Calbevia.DotNet.WindowsServiceHost.WindowsServiceHostServiceStartMode.Manual, \"Untrusted\", new string[] { \"Untrusted\" })] public class UntrustedService : Calbevia.DotNet.WindowsServiceHost.WindowsServiceHostStartableBase { }",
                    Path.Combine(strFolder, "Untrusted.Service.dll"), null, "System.dll", "System.ServiceProcess.dll", "Calbevia.DotNet.dll", "System.Composition.AttributedModel.dll");

                var strOutput = Melnera.Run("-c -l");

                Assert.DoesNotContain("Untrusted", strOutput);
                // Because the module is not loaded, its group name is rejected like any unknown
                // group.
                Assert.Contains("ERROR: Invalid service group Untrusted", Melnera.Run("-c -sg:Untrusted"));
            }
            finally
            {
                Directory.Delete(strFolder, true);
            }
        }

        [Fact]
        public void BaseAddressHelpersComposeTheModuleAddresses()
        {
            Assert.Equal(new[] { "http://a:1/", "https://b:2/" }, WindowsServiceHostHelpers.GetServicesBaseAddresses(new[] { "http://a:1", "http://a:1/", "https://b:2" }, true));
            Assert.Equal(new[] { "http://a:1" }, WindowsServiceHostHelpers.GetServicesBaseAddresses(new[] { "http://a:1/" }, false));
            // The service name is appended after exactly one slash, whether or not the base
            // address already ends in one.
            Assert.Equal(new[] { "http://a:1/ACMServer", "https://b:2/ACMServer" }, WindowsServiceHostServiceHelpers.ComposeODataServiceAddressesFromCommonBaseAddresses(new[] { "http://a:1/", "https://b:2" }, "ACMServer"));
        }
    }
}
