// Stand-in for Windows' service manager as System.ServiceProcess.ServiceController reaches it,
// compiled into the loader off Windows: the services of the stand-in SQL Server (see
// stubs/Smo/StandInStore.cs). MSSQL$NAME exists while the instance folder NAME does, SQLBrowser
// while any instance folder does. A service is stopped until Start records it as running.
using System.Globalization;
using System.IO;
using Microsoft.SqlServer.Management.Smo;

namespace System.ServiceProcess
{
    /// <summary>
    /// The states of a service that the stand-in knows.
    /// </summary>
    internal enum ServiceControllerStatus
    {
        Stopped,
        StopPending,
        Running
    }

    /// <summary>
    /// One service of the stand-in SQL Server, found by its name without case.
    /// </summary>
    internal class ServiceController : IDisposable
    {
        #region Fields

        internal const string cInstanceServicePrefix = "MSSQL$";
        private const string cBrowserServiceName = "SQLBrowser";
        private readonly string m_ServiceName;

        #endregion

        #region Constructor

        public ServiceController(string pServiceName)
        {
            m_ServiceName = pServiceName;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Running when Start recorded it, else Stopped; throws InvalidOperationException for a
        /// service that does not exist, as on Windows.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get { return File.Exists(RunningRecord) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        /// <summary>
        /// The file that records the service as running: in its instance folder, or for
        /// SQLBrowser beside the instance folders.
        /// </summary>
        private string RunningRecord
        {
            get
            {
                if (m_ServiceName.StartsWith(cInstanceServicePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    string folder = StandInStore.InstanceFolder(m_ServiceName.Substring(cInstanceServicePrefix.Length));
                    if (Directory.Exists(folder))
                    {
                        return Path.Combine(folder, "service.running");
                    }
                }
                else if (m_ServiceName.Equals(cBrowserServiceName, StringComparison.OrdinalIgnoreCase) &&
                         Directory.Exists(StandInStore.Root) && Directory.GetDirectories(StandInStore.Root).Length > 0)
                {
                    return Path.Combine(StandInStore.Root, cBrowserServiceName + ".running");
                }

                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Service {0} was not found on computer '.'.", m_ServiceName));
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Records the service as running.
        /// </summary>
        public void Start()
        {
            File.WriteAllText(RunningRecord, string.Empty);
        }

        /// <summary>
        /// Start records the status before it returns, so there is nothing to wait for: throws
        /// TimeoutException when the service does not have the status.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus pDesiredStatus, TimeSpan pTimeout)
        {
            if (Status != pDesiredStatus)
            {
                throw new TimeoutException(string.Format(CultureInfo.InvariantCulture, "Service {0} did not reach {1} in {2}.", m_ServiceName, pDesiredStatus, pTimeout));
            }
        }

        /// <summary>
        /// Nothing to read again: Status reads the record each time.
        /// </summary>
        public void Refresh()
        {
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        #endregion
    }
}
