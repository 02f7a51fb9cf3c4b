/*
 * Checks whether a named SQL Server instance exists on a machine by starting the SQL Browser
 * service and the instance's own Windows service, enumerating the SQL Server data sources that are
 * visible, and looking for a row whose server and instance names both match. ControlIsMsSql is the
 * public entry point and maps the outcome to a CheckedState. It returns InstallNone when the pair
 * is found, InstallInstace when the instance service, the enumeration or the search fails, and
 * InstallAll when an exception escapes the browser-service step. m_ServerList is filled by
 * StartSqlInstanceServiceAndGetInstanceNameList before CheckServerListForInstanceName reads it, so
 * those two calls must stay in that order.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Sql;
using System.Globalization;
using System.ServiceProcess;
using Jam.ExtensionMethods;

namespace MSSQLLoader
{
    /// <summary>
    /// Class is checking if MSSQL or MSSQLServer is installed.
    /// </summary>
    class ControlMsSql
    {
        /// <summary>
        /// Built as "server\instance". For example, machine "PC1" and instance "sqlexpress" passed
        /// to the one-argument constructor give "PC1\SQLEXPRESS".
        /// </summary>
        public string SqlInstanzFullName { get; private set; }
        private readonly string m_ServerName;
        private readonly string m_InstanzName;
        private readonly string m_SqlInstanceServiceName;
        /// <summary>
        /// Holds SqlServerList entries. It stays null until
        /// StartSqlInstanceServiceAndGetInstanceNameList assigns it, and
        /// CheckServerListForInstanceName depends on that assignment having happened.
        /// </summary>
        private ArrayList m_ServerList;

        /// <summary>
        /// The service name of a named instance is this prefix plus the instance name, for example
        /// "MSSQL$SQLEXPRESS".
        /// </summary>
        private const string cSqlInstanceServicePrefix = "MSSQL$";
        private const string cSqlBrowserServiceName = "SQLBrowser";

        /// <summary>
        /// Local-machine form. The instance name is upper-cased with the current culture, so both
        /// the service name and the later name comparison use upper case. A null name throws
        /// NullReferenceException here.
        /// </summary>
        public ControlMsSql(string pInstanzName)
        {
            m_InstanzName = pInstanzName.ToUpper(); 
            m_SqlInstanceServiceName = cSqlInstanceServicePrefix + m_InstanzName;
            m_ServerName = Environment.MachineName;
            SqlInstanzFullName = m_ServerName + @"\" + m_InstanzName;
        }

        /// <summary>
        /// Unlike the other constructor, this one keeps the instance name's casing as given. An
        /// empty server name falls back to the local machine name. The name matching later is
        /// case-sensitive, so the casing passed here must match what the enumeration reports.
        /// </summary>
        public ControlMsSql(string pInstanzName, string pServerName)
        {
            m_InstanzName = pInstanzName;
            m_SqlInstanceServiceName = cSqlInstanceServicePrefix + pInstanzName;
            m_ServerName = pServerName;

            if (pServerName.Equals(string.Empty))
            {
                m_ServerName = Environment.MachineName;
            }

            SqlInstanzFullName = m_ServerName + @"\" + m_InstanzName;
        }

        /// <summary>
        ///    Check if MSSQL is installed.
        /// </summary>
        /// <returns>CheckState: true: MSSQL is installed, false is not installed. <see cref="CheckedState"/></returns>
        public CheckedState ControlIsMsSql()
        {
            try
            {
                return GetInstallCheckState();
            }
            catch (Exception)
            {
                // if Error occurs: suggest installation
                return CheckedState.InstallAll;
            }
        }

        private CheckedState GetInstallCheckState()
        {
            // SQLBrowser must be running to obtain instance names
            StartService(cSqlBrowserServiceName);

            // Exceptions from starting the browser service are not caught here, so they reach
            // ControlIsMsSql and become InstallAll. Any failure after that point, including the
            // MissingMemberException thrown when no row matches, becomes InstallInstace.
            try
            {
                StartSqlInstanceServiceAndGetInstanceNameList();
                return CheckServerListForInstanceName();
            }
            catch (Exception)
            {
                // Checking failed = instance does not exist
                return CheckedState.InstallInstace;
            }
        }

        private void StartSqlInstanceServiceAndGetInstanceNameList()
        {
            LogWriter.Instance.WriteMessage("Starting SQL service.");
            StartService(m_SqlInstanceServiceName);
            // GetInstanceName returns null instead of throwing, and a null result triggers exactly
            // one more enumeration attempt.
            ArrayList instanceNames = GetInstanceName();

            // Retry if failed
            if (instanceNames == null)
            {
                instanceNames = GetInstanceName();
            }

            // If both attempts fail, the list is empty. The search then logs an error and throws,
            // so the caller reports InstallInstace.
            m_ServerList = new ArrayList(instanceNames ?? new ArrayList());
        }

        private CheckedState CheckServerListForInstanceName()
        {
            LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Searching in SQL servers for '{0}'...", m_ServerName));

            // An empty list is only logged. The loop then does nothing and execution falls through
            // to the throw at the end.
            if (m_ServerList.IsEmpty())
            {
                LogWriter.Instance.WriteError("No available SQL servers were found!");
            }

            foreach (SqlServerList sqlServerList in m_ServerList)
            {
                LogWriter.Instance.WriteMessage(string.Format(CultureInfo.InvariantCulture, "Checking server '{0}' and instance '{1} ", sqlServerList.ServerName, sqlServerList.InstanceName));

                // string.Equals here is ordinal and case-sensitive, so "pc1" does not match "PC1".
                // Rows for other machines are skipped.
                if (sqlServerList.ServerName.Equals(m_ServerName))
                {
                    LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "SQL server '{0}' found.", m_ServerName));

                    LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Searching for an instance with name '{0}'...", m_InstanzName));

                    if (sqlServerList.InstanceName.Equals(m_InstanzName))
                    {
                        LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Instance '{0} found.", m_InstanzName));
                        return CheckedState.InstallNone;
                    }
                }
            }

            LogWriter.Instance.WriteError(string.Format(CultureInfo.CurrentCulture, "Server '{0}' not found or does not contain an instance named {1}.", m_ServerName, m_InstanzName));

            // This exception only carries the "not found" result back to GetInstallCheckState,
            // which turns it into InstallInstace.
            throw new MissingMemberException(Properties.Resources.InstanzeDoesNotExist);
        }

        private void StartService(string pService)
        {
            try
            {
                StartOrCloseServiceController(pService);
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException is replaced; ServiceController raises it, for
                // example, when no service has that name. A TimeoutException from WaitForStatus
                // and other exceptions pass through unchanged.
                throw new InvalidOperationException(Properties.Resources.couldNotFindService);
            }
        }

        private void StartOrCloseServiceController(string pService)
        {
            using (var sqlServiceController = new ServiceController(pService))
            {
                // Only a stopped or stopping service is started; a running or start-pending one is
                // left as is. A start is awaited up to 30 s, then a TimeoutException is thrown.
                if (sqlServiceController.Status.Equals(ServiceControllerStatus.Stopped) ||
                    sqlServiceController.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    sqlServiceController.Start();
                    sqlServiceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    sqlServiceController.Refresh();
                }

                sqlServiceController.Close();
            }
        }

        // ReSharper disable once AssignNullToNotNullAttribute
        // Needed to catch some unknown errors
        private ArrayList GetInstanceName()
        {
            try
            {
                // Any exception becomes null here, which
                // StartSqlInstanceServiceAndGetInstanceNameList treats as a failed attempt and
                // retries once.
                return CopyAllInstanceNamesToList();
            }
            catch
            {
                return null;
            }
        }

        private ArrayList CopyAllInstanceNamesToList()
        {
            // The enumerator queries the network and returns a table whose columns are, in order,
            // server name, instance name, clustered flag and version. The rows below are read by
            // position, and DBNull cells become empty strings through ToString.
            DataTable sqlInstance = SqlDataSourceEnumerator.Instance.GetDataSources();

            // declaring array list
            var serverList = new ArrayList();

            foreach (DataRow dataRow in sqlInstance.Rows)
            {
                // Creating SQLServerlist Object
                var sqlServerList = new SqlServerList
                {
                    ServerName = dataRow[0].ToString(),
                    InstanceName = dataRow[1].ToString(),
                    IsClustered = dataRow[2].ToString(),
                    Version = dataRow[3].ToString()
                };

                // Adding SQLServer object to the arrayList
                serverList.Add(sqlServerList);
            }

            return serverList;
        }
    }
}
