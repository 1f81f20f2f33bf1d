// Stand-in for System.ServiceProcess.ServiceController and ServiceControllerStatus, which Mono does not implement:
// the members the tray controller calls, acting on the Service Control Manager stand-in (ServiceStore).
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ServiceControl;

namespace System.ServiceProcess
{
    /// <summary>
    /// Service state comes from ServiceStore's files, not the Service Control Manager. Start and
    /// Stop only change the stored status, which reads as Running or Stopped after
    /// ServiceStore.PendingTime, and then clear the cached status.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string strMessage) : base(strMessage)
        {
        }
    }

    public class ServiceController
    {
        private ServiceControllerStatus? m_eStatus;

        public ServiceController(string strName)
        {
            ServiceName = strName;
        }

        public string ServiceName { get; private set; }

        /// <summary>
        /// The status read at the first call after creation or Refresh, as the real controller caches it
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (!m_eStatus.HasValue)
                {
                    m_eStatus = (ServiceStore.Get(ServiceName) ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.")).Status;
                }
                return m_eStatus.Value;
            }
        }

        public static ServiceController[] GetServices()
        {
            return ServiceStore.GetServices().Select(r => new ServiceController(r.Name)).ToArray();
        }

        public void Start()
        {
            ServiceStore.Start(ServiceName);
            Refresh();
        }

        public void Stop()
        {
            ServiceStore.Stop(ServiceName);
            Refresh();
        }

        public void Refresh()
        {
            m_eStatus = null;
        }

        public void WaitForStatus(ServiceControllerStatus eDesired, TimeSpan tsTimeout)
        {
            var oWatch = Stopwatch.StartNew();
            Refresh();
            while (Status != eDesired)
            {
                if (oWatch.Elapsed > tsTimeout)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
                Refresh();
            }
        }
    }
}
