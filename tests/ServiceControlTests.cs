/*
 * Drives the service command-line tool through a full install, start, stop and uninstall cycle for
 * one service name. Along the way it checks the stored service record, the status lines the tool
 * prints and an install log written to a per-run temp file. A second test checks that an
 * unrecognised start mode produces an option-parsing error that names the bad value.
 */
extern alias scm;

using System;
using System.IO;
using scm::ServiceControl;
using scm::System.ServiceProcess;
using Xunit;

namespace Calbevia.Tests
{
    public class ServiceControlTests
    {
        private const string ServiceName = "VideoOS.ACMServer";

        [Fact]
        public void InstallStartStopUninstallTheModuleService()
        {
            AcmServer.Deploy();
            // The GUID in "N" format has no hyphens, so each run gets its own log file name.
            var strLog = Path.Combine(Path.GetTempPath(), $"install-{Guid.NewGuid():N}.log");
            // Uninstall first so a service left from an earlier run cannot make the install fail;
            // this call passes no log option, so nothing it writes is checked.
            Melnera.Run("-c -u");
            try
            {
                Melnera.Run($"-c -i -sg:ACMServer -mode:Manual -usr:svc-acm -pwd:secret -instlog:{strLog}");

                var oRecord = ServiceStore.Get(ServiceName);
                Assert.Equal(ServiceControllerStatus.Stopped, oRecord.Status);
                Assert.Equal("Manual", oRecord.StartMode);
                Assert.Equal("svc-acm", oRecord.Account);
                Assert.Contains("melnera.exe\" -sg:ACMServer -b:https://localhost:8443/", oRecord.CommandLine);
                Assert.Contains($"Service {ServiceName} (Calbevia ACM Server) installed", File.ReadAllText(strLog));

                var strStart = Melnera.Run("-c -start");
                // Comparing IndexOf positions asserts that the StartPending line was printed
                // before the Running line.
                Assert.True(strStart.IndexOf($"Service {ServiceName}: StartPending") < strStart.IndexOf($"Service {ServiceName}: Running"));
                Assert.Equal(ServiceControllerStatus.Running, ServiceStore.Get(ServiceName).Status);

                var strStop = Melnera.Run("-c -stop");
                Assert.True(strStop.IndexOf($"Service {ServiceName}: StopPending") < strStop.IndexOf($"Service {ServiceName}: Stopped"));

                Melnera.Run($"-c -u -instlog:{strLog}");
                Assert.Null(ServiceStore.Get(ServiceName));
                // Removal is checked in both ServiceStore and the ServiceController listing.
                Assert.DoesNotContain(ServiceController.GetServices(), s => s.ServiceName == ServiceName);
                Assert.Contains($"Service {ServiceName} removed", File.ReadAllText(strLog));
            }
            finally
            {
                // Deleting in finally removes the temp log even when an assertion above fails.
                File.Delete(strLog);
            }
        }

        [Fact]
        public void UnknownStartModeIsRefusedByTheOptionParser()
        {
            var strOutput = Melnera.Run("-c -i -mode:Sometimes");

            Assert.Contains("ERROR: Unknown error, software cannot run: Mono.Options.OptionException", strOutput);
            Assert.Contains("Sometimes", strOutput);
        }
    }
}
