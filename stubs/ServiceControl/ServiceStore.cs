// Stand-in for the Windows Service Control Manager: a file-backed store of the installed services, shared by every
// process of the machine. It runs no process: it keeps each service's settings and the status the SCM would show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace ServiceControl
{
    /// <summary>
    /// One installed service
    /// </summary>
    public class ServiceRecord
    {
        /// <summary>
        /// Each service is one Name.service file of key=value lines under the common application
        /// data folder. A status change is saved with its time, and CommandLine is only stored, so
        /// starting a service runs nothing.
        /// </summary>
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string StartMode { get; set; }
        public string Account { get; set; }
        public string CommandLine { get; set; }
        public ServiceControllerStatus Status { get; set; } = ServiceControllerStatus.Stopped;
        public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;
    }

    public static class ServiceStore
    {
        /// <summary>
        /// How long a service stays StartPending or StopPending
        /// </summary>
        public static readonly TimeSpan PendingTime = TimeSpan.FromSeconds(1);

        public static string StoreFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ServiceControlManager");

        private static string RecordPath(string strName) => Path.Combine(StoreFolder, strName + ".service");

        public static IEnumerable<ServiceRecord> GetServices()
        {
            return Directory.Exists(StoreFolder) ? Directory.GetFiles(StoreFolder, "*.service").Select(f => Get(Path.GetFileNameWithoutExtension(f))).Where(r => r != null).ToList() : new List<ServiceRecord>();
        }

        /// <summary>
        /// The installed service, with a pending status that has lasted PendingTime completed; null when not installed
        /// </summary>
        public static ServiceRecord Get(string strName)
        {
            string[] astrLines;
            try
            {
                astrLines = File.ReadAllLines(RecordPath(strName));
            }
            catch (IOException)
            {
                return null;
            }
            var dictValues = astrLines.Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
            var oRecord = new ServiceRecord
            {
                Name = dictValues["Name"],
                DisplayName = dictValues["DisplayName"],
                StartMode = dictValues["StartMode"],
                Account = dictValues["Account"],
                CommandLine = dictValues["CommandLine"],
                Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), dictValues["Status"]),
                ChangedUtc = new DateTime(long.Parse(dictValues["ChangedUtc"]), DateTimeKind.Utc),
            };
            // A pending status is completed only when read, and the file keeps StartPending or
            // StopPending until the next Save. For example, a start saved at time t reads as
            // StartPending until t plus one second, then as Running.
            if (DateTime.UtcNow - oRecord.ChangedUtc >= PendingTime)
            {
                if (oRecord.Status == ServiceControllerStatus.StartPending)
                {
                    oRecord.Status = ServiceControllerStatus.Running;
                }
                else if (oRecord.Status == ServiceControllerStatus.StopPending)
                {
                    oRecord.Status = ServiceControllerStatus.Stopped;
                }
            }
            return oRecord;
        }

        public static void Save(ServiceRecord oRecord)
        {
            Directory.CreateDirectory(StoreFolder);
            var strTemp = RecordPath(oRecord.Name) + "." + Guid.NewGuid().ToString("N");
            File.WriteAllLines(strTemp, new[]
            {
                "Name=" + oRecord.Name,
                "DisplayName=" + oRecord.DisplayName,
                "StartMode=" + oRecord.StartMode,
                "Account=" + oRecord.Account,
                "CommandLine=" + oRecord.CommandLine,
                "Status=" + oRecord.Status,
                "ChangedUtc=" + oRecord.ChangedUtc.Ticks,
            });
            File.Copy(strTemp, RecordPath(oRecord.Name), true);
            File.Delete(strTemp);
        }

        public static void Delete(string strName)
        {
            File.Delete(RecordPath(strName));
        }

        /// <summary>
        /// Starts a stopped service: it is StartPending, then Running
        /// </summary>
        public static void Start(string strName)
        {
            Change(strName, ServiceControllerStatus.Stopped, ServiceControllerStatus.StartPending, "An instance of the service is already running.");
        }

        /// <summary>
        /// Stops a running service: it is StopPending, then Stopped
        /// </summary>
        public static void Stop(string strName)
        {
            Change(strName, ServiceControllerStatus.Running, ServiceControllerStatus.StopPending, "The service has not been started.");
        }

        private static void Change(string strName, ServiceControllerStatus eFrom, ServiceControllerStatus eTo, string strError)
        {
            // Start needs Stopped and Stop needs Running, so starting a service that still reads
            // StartPending throws rather than waiting.
            var oRecord = Get(strName) ?? throw new InvalidOperationException($"Service {strName} was not found on computer '.'.");
            if (oRecord.Status != eFrom)
            {
                throw new InvalidOperationException($"Cannot change service {strName} on computer '.': {strError}");
            }
            oRecord.Status = eTo;
            oRecord.ChangedUtc = DateTime.UtcNow;
            Save(oRecord);
        }
    }
}
