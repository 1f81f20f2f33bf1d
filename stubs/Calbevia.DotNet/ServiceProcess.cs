// Replacement for the maker's Calbevia.DotNet.ServiceProcess and the service installer of Calbevia.DotNet.WindowsServiceHost
// (not available): they act on the Service Control Manager stand-in (stubs/ServiceControl).
extern alias scm;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using scm::ServiceControl;
using scm::System.ServiceProcess;

namespace Calbevia.DotNet.ServiceProcess
{
    public static class ServicesStartStopExtensions
    {
        /// <summary>
        /// Starts (or stops) each service and follows its status until it is Running (or Stopped)
        /// </summary>
        public static void ServicesStartStop(this IEnumerable<string> astrServiceNames, bool fStart)
        {
            foreach (var strName in astrServiceNames)
            {
                try
                {
                    if (fStart)
                    {
                        ServiceStore.Start(strName);
                    }
                    else
                    {
                        ServiceStore.Stop(strName);
                    }
                    var eFinal = fStart ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
                    var eStatus = ServiceStore.Get(strName).Status;
                    Console.WriteLine(@"Service {0}: {1}", strName, eStatus);
                    while (eStatus != eFinal)
                    {
                        Thread.Sleep(250);
                        eStatus = ServiceStore.Get(strName).Status;
                    }
                    Console.WriteLine(@"Service {0}: {1}", strName, eStatus);
                }
                catch (InvalidOperationException oEx)
                {
                    Console.WriteLine(@"ERROR: {0}", oEx.Message);
                }
            }
        }
    }
}

namespace Calbevia.DotNet.WindowsServiceHost
{
    public partial class WindowsServicesManager
    {
        /// <summary>
        /// Installs (or uninstalls) the services with the host's command line, and writes a line per service to the install log
        /// </summary>
        public void InstallServices(IEnumerable<IWindowsServiceHostInfo> aServices, bool fInstall, string strLogFile, string strServiceGroup, string[] astrBaseAddresses, string strUserAccount, string strUserAccountPwd, System.ServiceProcess.ServiceStartMode eStartMode, string strHostPath)
        {
            using (var oLog = File.AppendText(strLogFile))
            {
                foreach (var oService in aServices)
                {
                    string strMessage;
                    var oExisting = ServiceStore.Get(oService.ServiceName);
                    if (fInstall && oExisting == null)
                    {
                        var oRecord = new ServiceRecord
                        {
                            Name = oService.ServiceName,
                            DisplayName = oService.DisplayName,
                            StartMode = eStartMode.ToString(),
                            Account = string.IsNullOrEmpty(strUserAccount) ? "LocalSystem" : strUserAccount,
                            CommandLine = $"\"{strHostPath}\" -sg:{strServiceGroup} " + string.Join(" ", astrBaseAddresses.Select(a => $"-b:{a}")),
                        };
                        ServiceStore.Save(oRecord);
                        strMessage = $"Service {oRecord.Name} ({oRecord.DisplayName}) installed: {oRecord.StartMode}, account {oRecord.Account}, {oRecord.CommandLine}, status {oRecord.Status}";
                    }
                    else if (!fInstall && oExisting != null)
                    {
                        ServiceStore.Delete(oService.ServiceName);
                        strMessage = $"Service {oService.ServiceName} removed";
                    }
                    else
                    {
                        strMessage = fInstall ? $"Service {oService.ServiceName} is already installed" : $"Service {oService.ServiceName} is not installed";
                    }
                    Console.WriteLine(strMessage);
                    oLog.WriteLine(@"{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, strMessage);
                }
            }
        }
    }
}
