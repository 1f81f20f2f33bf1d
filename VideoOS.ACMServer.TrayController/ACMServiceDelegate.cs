/*
 * Relaunches this same executable with one service command as its argument, so the start, stop or
 * restart runs in a separate process that Program.Main hands to ACMServiceManager. The caller
 * never waits for that child process and sees the result only through later status polling.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Windows;

namespace VideoOS.ACMServer.TrayController
{
    public class ACMServiceDelegate
    {
        public static void StartService() {
            RunServiceCommand("-startservice");
        }

        public static void RestartService() {
            RunServiceCommand("-restartservice");
        }

        public static void StopService() {
            RunServiceCommand("-stopservice");
        }

        static void RunServiceCommand(string command)
        {
            using (Process process = new Process())
            {
                string entryAssemblyPath = System.Reflection.Assembly.GetEntryAssembly().Location;
                process.StartInfo.FileName = entryAssemblyPath;
                process.StartInfo.Arguments = command;
                process.StartInfo.UseShellExecute = true;
                // With UseShellExecute set, the "runas" verb makes Windows ask for elevation
                // before the child starts.
                process.StartInfo.Verb = "runas";
                try
                {
                    process.Start();
                }
                catch(Win32Exception) { } // This occurs when the user chooses not to grant sufficient privileges by clicking no
            }
        }
    }
}
