/*
 * Queries and controls one Windows service, found again by name on every call, and blocks until
 * the requested state is reached or a timeout expires. Start, Stop and Restart each read the
 * timeout from a text file again, so an edit applies to the next command. Those three methods do
 * not rethrow failures; they write them to the console and show them in a warning message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace VideoOS.ACMServer.TrayController
{
    public class ACMServiceManager
    {
        private const string SERVICE_NAME = "VideoOS.ACMServer";
        private const string TIMEOUT_FILENAME = "TimeOut.txt";

        public string Version
        {
            get
            {
                // Reads the file version of the service's assembly under the common application
                // data folder. FileVersionInfo.GetVersionInfo throws FileNotFoundException when
                // that file is missing, and the menu builder catches it.
                var versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "VideoOS", "ServiceHost", "Services", "VideoOSACMServerService", "VideoOS.ACMServer.dll"));
                return versionInfo.FileVersion;
            }
        }

        /// <summary>
        /// Returns null when the service is not installed, so callers can tell "absent" apart from
        /// every real status.
        /// </summary>
        public ServiceControllerStatus? ServiceStatus()
        {
            return GetController()?.Status;
        }

        /// <summary>
        /// Only a Stopped service is started, and any other status, pending ones included, does
        /// nothing. A timeout while waiting for Running ends up in the message box.
        /// </summary>
        public void Start()
        {
            var serviceController = GetController();
            if (serviceController?.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(GetTimeout());
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    MessageBox.Show(ex.Message, @"An Error Has Occured", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        public void Refresh()
        {
            GetController()?.Refresh();
        }

        public void Stop()
        {
            var serviceController = GetController();
            if (serviceController?.Status == ServiceControllerStatus.Running)
            {
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(GetTimeout());
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    MessageBox.Show(ex.Message, @"An Error Has Occured", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Unlike Start and Stop, this acts from any status: a service that is not already stopped
        /// is stopped first and then started.
        /// </summary>
        public void Restart()
        {
            var serviceController = GetController();
            if (serviceController != null)
            {
                try
                {
                    var beforeStopTick = Environment.TickCount;
                    var totalTimeout = GetTimeout();
                    var stopTimeout = TimeSpan.FromMilliseconds(totalTimeout);
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, stopTimeout);
                    }
                    var afterStopTick = Environment.TickCount;
                    // The stop wait uses up part of a single shared budget. For example, with
                    // 30000 ms in total and a stop that took 12000 ms, the start wait gets 18000
                    // ms.
                    var startTimeout = TimeSpan.FromMilliseconds(totalTimeout - (afterStopTick - beforeStopTick));
                    serviceController.Start();
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, startTimeout);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    MessageBox.Show(ex.Message, @"An Error Has Occured", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }


        private ServiceController GetController()
        {
            // Enumerates all services on the machine on every call and picks the one whose name
            // matches exactly, case-sensitively.
            var serviceController = ServiceController.GetServices().Where(service => service.ServiceName.Equals(SERVICE_NAME)).FirstOrDefault();
            if (serviceController == null)
            {
                // A missing service asks the message loop to end, but null is still returned, so
                // every caller guards against it.
                Application.Exit();
            }
            return serviceController;
        }

        /// <summary>
        /// The timeout in milliseconds is the first line of TimeOut.txt if it parses as an integer,
        /// and 30000 otherwise. The relative name resolves against the process's current directory,
        /// and read errors keep the default.
        /// </summary>
        private static int GetTimeout()
        {
            int timeout = 30000; // Default
            try
            {
                if (File.Exists(TIMEOUT_FILENAME))
                {
                    using (var sr = File.OpenText(TIMEOUT_FILENAME))
                    {
                        if (int.TryParse(sr.ReadLine(), out int fileTimeout))
                        {
                            timeout = fileTimeout;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

            }
            Console.Out.WriteLine($"Timeout is: {timeout}");
            return timeout;
        }
    }
}
