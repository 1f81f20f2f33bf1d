/*
 * Tests the tray controller in two ways. One way launches its executable under mono with service
 * switches, against a service record written straight into ServiceStore. The other builds
 * ViewManager in-process and calls its private menu-opening and timer handlers by reflection, then
 * reads the notify icon's context menu. Install rewrites the record with a given status, so a test
 * can change the state the tray sees between calls. The last test checks three things in
 * LogHelper: how it picks today's log file, how it searches for the startup success line, and the
 * 100-line cap when it merges log lines.
 */
extern alias scm;

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using scm::ServiceControl;
using scm::System.ServiceProcess;
using VideoOS.ACMServer.TrayController;
using VideoOS.ACMServer.TrayController.LogWindow;
using Xunit;

namespace Calbevia.Tests
{
    public class TrayTests
    {
        private const string ServiceName = "VideoOS.ACMServer";

        /// <summary>
        /// Saving again under the same name replaces the record, which is how
        /// MenuFollowsTheServiceState switches from Running to Stopped.
        /// </summary>
        private static void Install(ServiceControllerStatus eStatus)
        {
            ServiceStore.Save(new ServiceRecord { Name = ServiceName, DisplayName = "Calbevia ACM Server", StartMode = "Automatic", Account = "LocalSystem", CommandLine = "melnera.exe", Status = eStatus, ChangedUtc = DateTime.UtcNow.AddMinutes(-1) });
        }

        /// <summary>
        /// Starts the executable that sits beside the test assembly; redirected output is drained
        /// by an unawaited read so the child never blocks on a full pipe before WaitForExit.
        /// </summary>
        private static Process RunTray(string strArguments)
        {
            var strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VideoOS.ACMServer.TrayController.exe");
            var oProcess = Process.Start(new ProcessStartInfo("mono", $"\"{strExe}\" {strArguments}") { UseShellExecute = false, RedirectStandardOutput = true });
            oProcess.StandardOutput.ReadToEndAsync();
            return oProcess;
        }

        [Fact]
        public void ServiceCommandsChangeTheServiceStatus()
        {
            Install(ServiceControllerStatus.Stopped);
            // An empty TimeOut.txt is created in the working directory for the length of the test
            // and removed in finally.
            File.WriteAllText("TimeOut.txt", string.Empty);
            try
            {
                // Each tray run must exit within 60 seconds, and only then is the stored status
                // checked.
                Assert.True(RunTray("-startservice").WaitForExit(60000));
                Assert.Equal(ServiceControllerStatus.Running, ServiceStore.Get(ServiceName).Status);

                Assert.True(RunTray("-restartservice").WaitForExit(60000));
                Assert.Equal(ServiceControllerStatus.Running, ServiceStore.Get(ServiceName).Status);

                Assert.True(RunTray("-stopservice").WaitForExit(60000));
                Assert.Equal(ServiceControllerStatus.Stopped, ServiceStore.Get(ServiceName).Status);

                // Restart issued while the service is Stopped still ends with it Running.
                Assert.True(RunTray("-restartservice").WaitForExit(60000));
                Assert.Equal(ServiceControllerStatus.Running, ServiceStore.Get(ServiceName).Status);
            }
            finally
            {
                ServiceStore.Delete(ServiceName);
                File.Delete("TimeOut.txt");
            }
        }

        [Fact]
        public void TrayEndsWhenTheServiceIsNotInstalled()
        {
            // With no record present, the tray is only required to exit within 30 seconds rather
            // than stay open.
            ServiceStore.Delete(ServiceName);

            Assert.True(RunTray(string.Empty).WaitForExit(30000));
        }

        [Fact]
        public void MenuFollowsTheServiceState()
        {
            AcmServer.Deploy();
            // The plugin logs folder must exist before ViewManager is built; the menu is later
            // expected to hold a "View Test logs" item.
            var strPluginLogs = Path.Combine(AcmServer.ServiceFolder, "Plugins", "TestAcmServerPlugin", "logs");
            Directory.CreateDirectory(strPluginLogs);
            Install(ServiceControllerStatus.Running);
            try
            {
                var oView = new ViewManager();
                var oNotifyIcon = (NotifyIcon)typeof(ViewManager).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oView);
                // Invoking the opening handler with a null sender and a fresh CancelEventArgs
                // fills the menu as if the user had opened it.
                typeof(ViewManager).GetMethod("ContextMenuStripOpening", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oView, new object[] { null, new CancelEventArgs() });
                // Single throws if a text is missing or appears twice, so each lookup checks
                // presence and uniqueness.
                Func<string, ToolStripItem> fnItem = s => oNotifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == s);

                Assert.NotNull(oNotifyIcon.Icon);
                Assert.NotNull(fnItem("Status: Running"));
                Assert.NotNull(fnItem("Version: 1.0.0.0"));
                Assert.False(fnItem("Start ACM Server service").Enabled);
                Assert.True(fnItem("Stop ACM Server service").Enabled);
                Assert.True(fnItem("Restart ACM Server service").Enabled);
                Assert.NotNull(fnItem("View ACM Server logs"));
                Assert.NotNull(fnItem("View Test logs"));
                Assert.True(fnItem("&Exit").Enabled);

                // The record is switched to Stopped and Timer_Tick is called directly, so the menu
                // refreshes without waiting for the timer; item 0 must then show the new status.
                Install(ServiceControllerStatus.Stopped);
                typeof(ViewManager).GetMethod("Timer_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(oView, new object[] { null, EventArgs.Empty });

                Assert.Equal("Status: Stopped", oNotifyIcon.ContextMenuStrip.Items[0].Text);
                Assert.True(fnItem("Start ACM Server service").Enabled);
                Assert.False(fnItem("Stop ACM Server service").Enabled);
                Assert.False(fnItem("Restart ACM Server service").Enabled);
                oNotifyIcon.Dispose();

                var strPlugins = Path.Combine(AcmServer.ServiceFolder, "Plugins");
                // The Plugins folder is moved aside so a second ViewManager is built without it;
                // the test only requires that construction does not throw.
                Directory.Move(strPlugins, strPlugins + ".away");
                try
                {
                    var oViewWithoutPlugins = new ViewManager();
                    ((NotifyIcon)typeof(ViewManager).GetField("_notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(oViewWithoutPlugins)).Dispose();
                }
                finally
                {
                    // Moving the folder back lets the outer finally find and delete the plugin
                    // folder.
                    Directory.Move(strPlugins + ".away", strPlugins);
                }
            }
            finally
            {
                ServiceStore.Delete(ServiceName);
                // Deletes the TestAcmServerPlugin folder (the parent of logs) recursively.
                Directory.Delete(Path.GetDirectoryName(strPluginLogs), true);
            }
        }

        [Fact]
        public void LogPreviewFindsTodaysLogAndItsSuccessLineAndCapsTheLines()
        {
            var oFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tray-logs-" + Guid.NewGuid().ToString("N")));
            try
            {
                var oHelper = new LogHelper(new LogDirectory(oFolder));
                // An empty folder gives no log file and no success line.
                Assert.Null(oHelper.GetLastModifiedLogFile());
                Assert.False(oHelper.ParseLogFileForSuccessLine());

                // A dated log from three days ago and other.log both contain the success text, yet
                // neither counts, so the result stays null.
                File.WriteAllText(Path.Combine(oFolder.FullName, $"C{DateTime.Now.AddDays(-3):yyyy-MM-dd}.log"), "Event Server startup sequence completed\n");
                File.WriteAllText(Path.Combine(oFolder.FullName, "other.log"), "Event Server startup sequence completed\n");
                Assert.Null(oHelper.GetLastModifiedLogFile());

                var strToday = Path.Combine(oFolder.FullName, $"C{DateTime.Now:yyyy-MM-dd}.log");
                File.WriteAllText(strToday, string.Join("\n", Enumerable.Range(0, 30).Select(i => "line " + i)) + "\n");
                Assert.Equal(strToday, oHelper.GetLastModifiedLogFile().FullName);
                // Thirty plain lines give false; once the success line is appended, the result is
                // true even with a line after it.
                Assert.False(oHelper.ParseLogFileForSuccessLine());
                File.AppendAllText(strToday, "Event Server startup sequence completed\nline 31\n");
                Assert.True(oHelper.ParseLogFileForSuccessLine());

                var astrLines = Enumerable.Range(0, 80).Select(i => "old " + i).ToList();
                // 80 old plus 30 new lines is 110, capped at 100 by dropping the oldest ten, so
                // the list starts at "old 10" and ends at "new 29"; 100 plus 150 again yields 100.
                var astrCombined = oHelper.CombineLogLines(astrLines, Enumerable.Range(0, 30).Select(i => "new " + i).ToList());
                Assert.Equal(100, astrCombined.Count);
                Assert.Equal("old 10", astrCombined.First());
                Assert.Equal("new 29", astrCombined.Last());
                Assert.Equal(100, oHelper.CombineLogLines(astrCombined, Enumerable.Range(0, 150).Select(i => "many " + i).ToList()).Count);

                // The observer is built and disposed only to show that this does not throw.
                new LogDirectoryObserver(new LogDirectory(oFolder)).Dispose();
            }
            finally
            {
                oFolder.Delete(true);
            }
        }
    }
}
