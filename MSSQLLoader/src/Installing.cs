/*
 * Runs the downloaded SQL Server setup program, streams its standard output into the log, and then
 * acts on the exit code. On success it adds firewall rules, re-checks the instance with
 * ControlMsSql and, when the seven-argument constructor was used, creates a database and a user
 * with retries. Progress is raised through FileDownloader.OnProgressChanged. The result is stored
 * in the parent loader's State: the failure outcomes shown here go through SetFailureState and
 * success goes through InstallationComplete. Start runs StartInstall on a new thread, and Stop
 * kills the setup process held in the static InstallProcess.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MSSQLLoader
{
    public class Installing
    {
        #region properties

        /// <summary>
        /// Static, so it is shared by every Installing object. Stop reads it, and a second install
        /// started in the same process replaces it.
        /// </summary>
        public static Process InstallProcess { get; set; }
        public Thread InstallThread { get; private set; }

        public string InstanceName { get; set; }
        public string SaPassword { get; set; }
        public bool NoGui { get; set; }
        public string Database { get; set; }
        public string DatabaseUser { get; set; }
        public string DatabaseUserPassword { get; set; }
        #endregion
        #region variables

        /// <summary>
        /// Computed once at construction from ControlSystem's directory and file name. Start
        /// returns silently if no file exists at this path.
        /// </summary>
        private readonly string m_TargetFile = Path.Combine(ControlSystem.TargetDirectoryPath, ControlSystem.InstallerFileName);
        /// <summary>
        /// Set in CreateUserAndDatabase and read by both retry loops. It decides whether the
        /// SqlConnection-based or the ServerConnection-based ManageDatabase methods are used for
        /// the database and the user.
        /// </summary>
        private bool m_ConnectedViaSql;
        private readonly MsSqlLoader m_ParentLoader;
        /// <summary>
        /// True only when the seven-argument constructor is used, which is what makes
        /// InstallationSuccess create the database and user.
        /// </summary>
        private readonly bool m_IsUserAndDatabaseCreate;

        #endregion

        #region constructor

        public Installing(string pInstance, string pSaPassword, bool pNoGui, MsSqlLoader pParentLoader)
        {
            InstanceName = pInstance;
            SaPassword = pSaPassword;
            NoGui = pNoGui;
            m_IsUserAndDatabaseCreate = false;
            m_ParentLoader = pParentLoader;
        }

        public Installing(string pInstance, string pSaPassword, string pDatabase, string pDatabaseUser, string pDatabaseUserPassword, bool pNoGui, MsSqlLoader pParentLoader)
        {
            InstanceName = pInstance;
            SaPassword = pSaPassword;
            Database = pDatabase;
            DatabaseUser = pDatabaseUser;
            DatabaseUserPassword = pDatabaseUserPassword;
            NoGui = pNoGui;
            m_IsUserAndDatabaseCreate = true;
            m_ParentLoader = pParentLoader;
       }

        #endregion

        /// <summary>
        /// Runs on InstallThread when started through Start, so the blocking reads and waits below
        /// do not hold up the caller.
        /// </summary>
        public void StartInstall()
        {
            LogWriter.Instance.WriteMessage("Starting MSSQL setup");
            FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Installing));

            try
            {               
                LogWriter.Instance.WriteMessage("--------------------------------");
                LogWriter.Instance.WriteMessage("Output of MS SQL setup start");
                LogWriter.Instance.WriteMessage("--------------------------------");
      
                // start process
                InstallProcess = Process.Start(CreateSetupStartInfo());

                // read output of process output and observe process end
                while (InstallProcess != null && !InstallProcess.StandardOutput.EndOfStream)
                {
                    string line = InstallProcess.StandardOutput.ReadLine();
                    LogWriter.Instance.WriteMessage(line);
                }

                LogWriter.Instance.WriteMessage("--------------------------------");
                LogWriter.Instance.WriteMessage("Output of MS SQL setup end");
                LogWriter.Instance.WriteMessage("--------------------------------");
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Only a Win32Exception from starting the process is handled here, for example
                // when the file cannot be executed. Other exceptions leave this method unhandled.
                MessageBox.Show(ex.Message, Properties.Resources.InstallResultInstallationFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetFailureState(FailState.InstallationFailed);
                return;
            }

            // If Process.Start returned null, the code stays 0 and the flow continues as though
            // setup succeeded.
            int lExitCode = 0;
            if (InstallProcess != null)
            {
                InstallProcess.WaitForExit();
                lExitCode = InstallProcess.ExitCode;
                LogWriter.Instance.WriteMessage(string.Format(CultureInfo.InvariantCulture, "MS SQL Installer exit code: {0}", lExitCode));
            }

            // exit codes: https://msdn.microsoft.com/en-us/library/ms144259.aspx
            switch (lExitCode)
            {
                // Only these two codes stop here. Any other code, including other non-zero ones,
                // goes on to the firewall rules and the instance check, and that check decides the
                // result.
                case -2053898239:   // NET Fx3 Activation required
                    SetFailureState(FailState.NetFx3ActivationNeeded);
                    return;

                case 3010:         // Reboot required
                    SetFailureState(FailState.RestartNeeded);
                    return;
            }
  
            // Firewall rules have to be added after the installation process finished. Otherwise SQL service does not start.
            FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Firewall));
            AddFirewallRules();

            LogWriter.Instance.WriteMessage("MSSQL Express setup finished.");

            // Checking if MS SQL is installed
            var lControlMsSql = new ControlMsSql(InstanceName);
            // Uses the local-machine constructor, so the instance name is upper-cased for the
            // service name and the lookup.
            CheckedState lCheckState = lControlMsSql.ControlIsMsSql();

            if (lCheckState != CheckedState.InstallNone)    // Check if instanz is found
            {     
                LogWriter.Instance.WriteError(string.Format(CultureInfo.InvariantCulture, "Installation of MSSQL and configuration failed. State expected: '{0}' but actual state is '{1}'", CheckedState.InstallNone, lCheckState));

                // A missing instance right after setup is treated as needing a restart; a
                // missing product means the installation failed.
                if (lCheckState == CheckedState.InstallInstace)
                {
                    SetFailureState(FailState.RestartNeeded);
                }
                else
                {
                    SetFailureState(FailState.InstallationFailed);
                }

                return;
            }

            LogWriter.Instance.WriteMessage("Installation of MS SQL and configuration succeeded");

            // install ok
            InstallationSuccess();
        }

        /// <summary>
        /// Public, so it can be called to run only the post-install steps. The branch depends on
        /// which constructor built this object.
        /// </summary>
        public void InstallationSuccess()
        {
            if (m_IsUserAndDatabaseCreate)
            {
                CreateUserAndDatabase();
            }
            else
            {
                InstallationComplete();
            }
        }

        private void SetFailureState(FailState pFailState)
        {
            // The state is written before the Fail event is raised, so handlers reading the parent
            // loader see the reason.
            m_ParentLoader.State = pFailState;
            FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Fail));
        }

        /// <summary>
        /// Add firewall rules for sql instance and SQLBrowser service.
        /// </summary>
        private void AddFirewallRules()
        {
            // Firewall rule for MSSQL instance
            // MSSQL11: for MSSQL2012
            // MSSQL12: for MSSQL2014
            string sqlBinnPath = string.Format(CultureInfo.CurrentCulture, @"C:\Program Files (x86)\Microsoft SQL Server\MSSQL11.{0}\MSSQL\Binn\sqlservr.exe", InstanceName);
            // For instance "SQLEXPRESS", the rule is named "MSSQLSQLEXPRESS" and allows inbound
            // traffic for sqlservr.exe under the fixed Program Files path built above.
            ControlSystem.PerformNetShell(string.Format(CultureInfo.CurrentCulture, "advfirewall firewall add rule name=\"MSSQL{1}\" dir=in action=allow program=\"{0}\" enable=yes", sqlBinnPath, InstanceName));

            // Firewall rule for SQL Browser
            ControlSystem.PerformNetShell("advfirewall firewall add rule name=\"SQLBrowser\" dir=in action=allow protocol=UDP localport=1434");
            // Both browser rules share the name "SQLBrowser" and cover UDP port 1434, one inbound
            // and one outbound.
            ControlSystem.PerformNetShell("advfirewall firewall add rule name=\"SQLBrowser\" dir=out action=allow protocol=UDP localport=1434");
        }

        private ProcessStartInfo CreateSetupStartInfo()
        {
            // UseShellExecute must be false for RedirectStandardOutput to work, and StartInstall
            // reads that redirected output.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = m_TargetFile,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                Verb = "runas"             // request elevation (call process with admin permissions)
            };

            // for available parameters, see: https://technet.microsoft.com/en-us/library/ms144259(v=sql.110).aspx 

            // install-action            
            processStartInfo.Arguments += "/ACTION=Install ";

            // hide the installer gui
            if (NoGui)
            {
                processStartInfo.Arguments += "/Q ";
            }
            else
            {
                processStartInfo.Arguments += "/QS ";
            }


            // The value is wrapped in quotes and escaped by EscapeArgumentValue, so a password
            // containing spaces or quotes stays one argument. The appended " " only adds a second
            // separator space.
            processStartInfo.Arguments += string.Format(CultureInfo.CurrentCulture, "/SAPWD=\"{0}\" ", EscapeArgumentValue(SaPassword)) + " ";

            // security mode
            processStartInfo.Arguments += "/SECURITYMODE=SQL ";

            // instance name
            processStartInfo.Arguments += string.Format(CultureInfo.CurrentCulture, "/INSTANCENAME=\"{0}\"", EscapeArgumentValue(InstanceName)) + " ";

            // Agree on SQL terms of use
            processStartInfo.Arguments += "/IACCEPTSQLSERVERLICENSETERMS ";

            // Enable TCP/IP protocol
            processStartInfo.Arguments += "/TCPENABLED=1 ";

            // features
            processStartInfo.Arguments += "/FEATURES=SQL ";

            // enable NP
            processStartInfo.Arguments += "/NPENABLED=1 ";

            // Start SQL server Browsing service automatically
            processStartInfo.Arguments += "/BROWSERSVCSTARTUPTYPE=Automatic ";

            // hide Console Window
            processStartInfo.Arguments += "/HIDECONSOLE ";

            return processStartInfo;
        }

        /// <summary>
        /// Escapes quotes and trailing backslashes of a value placed inside a quoted command line argument.
        /// </summary>
        private static string EscapeArgumentValue(string pValue)
        {
            // Null or empty values are returned unchanged, so an empty password yields /SAPWD="".
            if (string.IsNullOrEmpty(pValue))
            {
                return pValue;
            }

            var builder = new StringBuilder();
            int backslashCount = 0;
            foreach (char character in pValue)
            {
                // Backslashes are only counted at this point, because whether they need doubling
                // depends on the character that follows them.
                if (character == '\\')
                {
                    backslashCount++;
                    continue;
                }

                if (character == '"')
                {
                    // A run of backslashes before a quote is doubled and one more is added to
                    // escape the quote. For example, a\"b becomes a\\\"b: one backslash gives
                    // 1*2+1 = 3.
                    builder.Append('\\', backslashCount * 2 + 1);
                }
                else
                {
                    // Backslashes that are not followed by a quote are literal and are copied
                    // unchanged.
                    builder.Append('\\', backslashCount);
                }

                builder.Append(character);
                backslashCount = 0;
            }

            // Trailing backslashes are doubled because the caller's closing quote follows them.
            // For example, C:\dir\ becomes C:\dir\\, so the quote still ends the value.
            builder.Append('\\', backslashCount * 2);
            return builder.ToString();
        }

        private void CreateUserAndDatabase()
        {
            FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.CreateUserAndDatabase));

            var manageDatabase = new ManageMSSQLDatabase.ManageDatabase();
            var controlMsSql = new ControlMsSql(InstanceName);

            // Trying to connect via SqlConnection at first
            LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Trying to connect to '{0}' via SqlConnection...", controlMsSql.SqlInstanzFullName));
            // Set before the first attempt and cleared only if it fails, so a success through the
            // fallback leaves it false.
            m_ConnectedViaSql = true;
            bool isConnectionOk = manageDatabase.ConnectViaSqlConnection(controlMsSql.SqlInstanzFullName, "sa", SaPassword);

            if (!isConnectionOk)
            {
                m_ConnectedViaSql = false;
                LogWriter.Instance.WriteWarning("Could not connect via SqlConnection.");

                // Connecting via ServerConnection (old connection)
                LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Trying to connect to '{0}' via ServerConnection...", controlMsSql.SqlInstanzFullName));
                isConnectionOk = manageDatabase.ConnectWithMSSQLAuthentication(controlMsSql.SqlInstanzFullName, "sa", SaPassword);
            }

            // A failed connection is only logged. The database loop below still runs and its
            // failure is what reports an error state.
            if (isConnectionOk)
            {
                LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Connecting to '{0}' succeeded.", controlMsSql.SqlInstanzFullName));
            }
            else
            {
                LogWriter.Instance.WriteError(string.Format(CultureInfo.CurrentCulture, "Connecting to '{0}' failed!", controlMsSql.SqlInstanzFullName));
            }

            // Try to create Database multiple times
            bool isDbCreated = false;
            const int cMaxRetryCounter = 5;
            // Up to five attempts with a 5-second sleep after each failure, including the last, so
            // a total failure waits about 25 seconds. The log counts from 0, as "(0/5)" through
            // "(4/5)".
            for (var i = 0; (i < cMaxRetryCounter) && !isDbCreated; i++)
            {
                LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Checking for database '{0}' ({1}/{2}).", Database, i, cMaxRetryCounter));

                // Creating Database via SqlConnection or ServerConnection
                isDbCreated = m_ConnectedViaSql ? manageDatabase.CreateDatabaseViaSqlConnection(Database) : manageDatabase.CreateDatabase(Database);

                // Wait for Database creation (DB may needs time to get available)
                if (!isDbCreated)
                {
                    Thread.Sleep(5000);
                    LogWriter.Instance.WriteWarning(string.Format(CultureInfo.CurrentCulture, "Database '{0}' does not seem to be available. Retrying...", Database));
                }
            }

            if (isDbCreated)
            {
                LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Database '{0}' is available.", Database));

                CreateUser(manageDatabase);
            }
            else
            {
                LogWriter.Instance.WriteError(string.Format(CultureInfo.CurrentCulture, "Database '{0}' is not available !", Database));
                // Reaching here means all five attempts failed, so the user is never created.
                SetFailureState(FailState.CreateDatabaseFailed);
            }
        }

        private void CreateUser(ManageMSSQLDatabase.ManageDatabase pManageDatabase)
        {
            LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Trying to create user '{0}'...", DatabaseUser));

            // try to create User multiple times
            bool isUserCreated = false;
            const int cMaxRetryCounter = 5;
            // Same five-attempt, 5-second pattern as the database loop. Only the SqlConnection
            // variant is given the database name.
            for (var i = 0; (i < cMaxRetryCounter) && !isUserCreated; i++)
            {
                LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Creating user '{0}' ({1}/{2}).", DatabaseUser, i, cMaxRetryCounter));

                // Creating user via SqlConnection or ServerConnection
                isUserCreated = m_ConnectedViaSql ? pManageDatabase.CreateUserViaSqlConnection(Database, DatabaseUser, DatabaseUserPassword) : pManageDatabase.CreatingUser(DatabaseUser, DatabaseUserPassword);

                // Wait for user creation (user may needs time to get available)
                if (!isUserCreated)
                {
                    Thread.Sleep(5000);
                    LogWriter.Instance.WriteWarning(string.Format(CultureInfo.CurrentCulture, "User '{0}' does not seem to be available. Retrying...", DatabaseUser));
                }
            }

            if (isUserCreated)
            {
                LogWriter.Instance.WriteMessage(string.Format(CultureInfo.CurrentCulture, "Creating user '{0}' succeeded.", DatabaseUser));
                CreateUserSuccess();
            }
            else
            {
                LogWriter.Instance.WriteError(string.Format(CultureInfo.CurrentCulture, "Creating user '{0}' failed!", DatabaseUser));
                SetFailureState(FailState.CreateUserFailed);
            }
        }

        private void CreateUserSuccess()
        {
            InstallationComplete();
        }

        private void InstallationComplete()
        {
            // Success is stored through the FailState enum as InstallationComplete, followed by
            // the Done progress event.
            m_ParentLoader.State = FailState.InstallationComplete;
            FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Done));
        }

        /// <summary>
        ///   run the process.
        /// </summary>
        public void Start()
        {
            // check if the file exists
            if (!File.Exists(m_TargetFile))
            {
                return;
            }

            // start new Thread
            InstallThread = new Thread(StartInstall);
            InstallThread.Start();
        }

        /// <summary>
        ///   stop the thread.
        /// </summary>
        public void Stop()
        {
            try
            {
                LogWriter.Instance.WriteMessage("The action was cancelled by the user.");
                // HasExited and Kill can still race with the process ending; Kill then throws.
                if (InstallProcess != null && !InstallProcess.HasExited)
                {
                    InstallProcess.Kill();
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Kill failures are logged and not rethrown, so Stop does not throw for these two
                // exception types.
                LogWriter.Instance.WriteError(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                LogWriter.Instance.WriteError(ex.Message);
            }
        }
    }
}
