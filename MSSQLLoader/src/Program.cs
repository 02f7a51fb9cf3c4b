/*
 * Entry point of an installer that reads a per-version XML config, copies its URLs and options
 * into the static ControlSystem, then acts on command-line switches. The version comes from
 * /Version, defaulting to 2014, and selects the config file, so it is resolved before anything
 * else. Exactly one action runs: install, uninstall, backup or restore by switch, or an install
 * from the config's database options when no switch is given. Install and uninstall build an
 * MsSqlLoader and either run it on this thread (/Silent) or hand it to a DownloadViewer window.
 * The loader's resulting state becomes the exit code.
 */
using System;
using System.Windows.Forms;
using Jam.Utils;
using ManageMSSQLDatabase;
using MSSQLLoader.Config;

namespace MSSQLLoader
{
	internal static class Program
	{
		#region Fields

		/// <summary>
		/// Set once by Main. StartInstallationFromCommandLine, Install and Uninstall read it for
		/// fallback values and the viewer's names, and they are only reached after it has been
		/// loaded.
		/// </summary>
		private static MsSqlConfig m_ApplicationConfig;
		#endregion

		#region Main function, program entry point

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		private static int Main()
		{
			// Returns the exit code. An install or uninstall returns a FailState value, backup and
			// restore return 0 or -1, an invalid config returns 5, and an unreadable config file
			// returns -1.
			LogWriter.Instance.WriteMessage("MSSQL Installer started");
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
            // Getting version param
            ControlSystem.MsSqlVersion = CommandLineParser.GetParamOption("/Version");
		    if (string.IsNullOrEmpty(ControlSystem.MsSqlVersion))
            {
                LogWriter.Instance.WriteWarning("No version of MSSQL was specified via command line using default '2014'. Please use parameter '/Version' to use a specific MSSQL Server version.");
                ControlSystem.MsSqlVersion = "2014";
            }
            try
            {
                LogWriter.Instance.WriteMessage("Parsing config file");
                // The path is relative to the working directory; with the default version it reads
                // mssqlinstall\2014\InstallationParams.xml. A missing or unreadable file throws,
                // is logged below and leaves the config null.
                m_ApplicationConfig = MsSqlLoaderConfigParser.ParseConfigFile(System.IO.File.ReadAllText(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, @"mssqlinstall\{0}\InstallationParams.xml", ControlSystem.MsSqlVersion)));
            }
            catch (Exception)
            {
                LogWriter.Instance.WriteError("Config file could not be loaded");
            }
            // A parse failure arrives here as an empty, invalid config and shows the error with
            // WrongParameter (5). A null config skips this check and ends at the final return of
            // -1 without a message.
            if (m_ApplicationConfig != null && !m_ApplicationConfig.IsValid)
            {
                MessageBox.Show(Properties.Resources.ConfigFileInvalidMessage, Properties.Resources.InstallResultInstallationFailed, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return (int) FailState.WrongParameter;
            }

            // Checking if user should be asked for download folder
            LogWriter.Instance.WriteMessage("Checking for command line parameters");
            if (m_ApplicationConfig != null)
            {
                // Built before the branches below because two of them use it. It lies under the
                // roaming application data folder, a vendor folder and the product name, and ends
                // in a backslash.
                string appdataFolder = System.String.Format(System.Globalization.CultureInfo.CurrentCulture, @"{0}\{1}\{2}\", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Contoso Labs", Application.ProductName);

                // Download destination
                // Command line parameter always overrides config file
                if (CommandLineParser.ContainsParam("/DownloadFolder"))
                {
                    // Precedence is /DownloadFolder, then /UseAppdataFolder, then the config
                    // folder, then the config's UseAppdataFolder flag. If none applies,
                    // TargetDirectoryPath keeps whatever ControlSystem already holds.
                    ControlSystem.TargetDirectoryPath = CommandLineParser.GetParamOption("/DownloadFolder");
                    LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter found for download folder: {0}", ControlSystem.TargetDirectoryPath));
                }
                else if (CommandLineParser.ContainsParam("/UseAppdataFolder"))
                {
                    ControlSystem.TargetDirectoryPath = appdataFolder;
                    LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter found for appdata folder: {0}", appdataFolder));
                }
                else if (!string.IsNullOrWhiteSpace(m_ApplicationConfig.InstallerOptions.DownloadDestinationFolder))
                {
                    ControlSystem.TargetDirectoryPath = m_ApplicationConfig.InstallerOptions.DownloadDestinationFolder;
                    LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Config file setting for download folder: {0}", ControlSystem.TargetDirectoryPath));
                }
                else if (m_ApplicationConfig.InstallerOptions.UseAppdataFolder)
                {
                    ControlSystem.TargetDirectoryPath = appdataFolder;
                    LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Config file setting for appdata folder: {0}", ControlSystem.TargetDirectoryPath));
                }
                // Copied without checks, because IsValid above has already required all four URLs
                // to be non-blank.
                ControlSystem.Download32De = m_ApplicationConfig.DownloadUrls.X86De;
                ControlSystem.Download64De = m_ApplicationConfig.DownloadUrls.X64De;
                ControlSystem.Download32En = m_ApplicationConfig.DownloadUrls.X86En;
                ControlSystem.Download64En = m_ApplicationConfig.DownloadUrls.X64En;
                // CoreObject is assigned before Initialize is called, both taking the config's
                // installer name.
                Jam.BrineFen.CoreObject = new Jam.BrineFenObject
                {
                    Product = m_ApplicationConfig.InstallerOptions.InstallerName,
                    ProductVarName = m_ApplicationConfig.InstallerOptions.InstallerName
                };
                Jam.BrineFen.Initialize();
                // Language
                // Command line overrule config file
                if (CommandLineParser.ContainsParam("/DE"))
                {
                    // /DE is tested first, so passing both /DE and /EN selects German; with
                    // neither, DiscoverRegion decides.
                    ControlSystem.Region = SqlLanguages.De;
                }
                else if (CommandLineParser.ContainsParam("/EN"))
                {
                    ControlSystem.Region = SqlLanguages.En;
                }
                else
                {
                    ControlSystem.Region = ControlSystem.DiscoverRegion();
                }

                //Command line / setup
                if (CommandLineParser.ContainsParam("/Install"))
                {
                    // The action switches are tested in this order and the first one present wins.
                    // For example, /Uninstall /Backup runs only the uninstall.
                    LogWriter.Instance.WriteMessage("Command line parameter '/Install' was specified");
                    return StartInstallationFromCommandLine();
                }
                if (CommandLineParser.ContainsParam("/Uninstall"))
                {
                    LogWriter.Instance.WriteMessage("Command line parameter '/Uninstall' was specified");
                    return StartUninstallationFromCommandLine();
                }
                if (CommandLineParser.ContainsParam("/Backup"))
                {
                    LogWriter.Instance.WriteMessage("Command line parameter '/Backup' was specified");
                    return StartBackupFromCommandLine();
                }
                if (CommandLineParser.ContainsParam("/Restore"))
                {
                    LogWriter.Instance.WriteMessage("Command line parameter '/Restore' was specified");
                    return StartRestoreFromCommandLine();
                }
                // Reached when no action switch is present. It installs with the config's database
                // options and always passes true for pNoGui, so only /Silent decides whether the
                // DownloadViewer window is shown.
                bool silent = CommandLineParser.ContainsParam("/Silent");
                // Falls keine command line Parameter angegeben wurden.
                return Install(m_ApplicationConfig.DatabaseOptions.DatabaseInstanceName,
                    m_ApplicationConfig.DatabaseOptions.DatabaseSaPassword,
                    m_ApplicationConfig.DatabaseOptions.DatabaseName,
                    m_ApplicationConfig.DatabaseOptions.DatabaseUserName,
                    m_ApplicationConfig.DatabaseOptions.DatabaseUserPassword,
                    true, silent);
            }
            // Reached only when reading the config file failed and left m_ApplicationConfig null.
            return -1;
        }
		#endregion
        #region Restore and Backup

        /// <summary>
        /// Takes every value from the command line, with no config fallback. It connects to the
        /// instance's full name with SQL authentication and returns 0 (InstallationComplete) on
        /// success or -1 otherwise, each after a message box.
        /// </summary>
        private static int StartBackupFromCommandLine()
        {
            string instance = CommandLineParser.GetParamOption("/Instance");
            string databaseUser = CommandLineParser.GetParamOption("/DbUser");
            string databaseUserPassword = CommandLineParser.GetParamOption("/DbUserPwd");
            string path = CommandLineParser.GetParamOption("/FilePath");
            string fileName = CommandLineParser.GetParamOption("/Db");
            // /Inc carries no value; its presence alone makes the backup incremental.
            bool incremental = CommandLineParser.ContainsParam("/Inc");
            ManageDatabase manageDatabase = new ManageDatabase();
            ControlMsSql control = new ControlMsSql(instance);
            string instanceFullName = control.SqlInstanzFullName;
            manageDatabase.ConnectWithMSSQLAuthentication(instanceFullName, databaseUser, databaseUserPassword);
            if (manageDatabase.Backup(path, fileName, incremental))
            {
                MessageBox.Show(Properties.Resources.BackUpDataSucceeded);
                return (int) FailState.InstallationComplete;
            }
            MessageBox.Show(Properties.Resources.BackUpDataFailed);
            return -1;
        }

        /// <summary>
        /// Connects as 'sa' with the /Password value. HandleSaUser is called with true before
        /// connecting and with false after Restore on both the success and failure paths. Returns 0
        /// or -1, as the backup does.
        /// </summary>
        private static int StartRestoreFromCommandLine()
        {
            string instance = CommandLineParser.GetParamOption("/Instance");
            string saPwd = CommandLineParser.GetParamOption("/Password");
            string path = CommandLineParser.GetParamOption("/FilePath");
            string fileName = CommandLineParser.GetParamOption("/Db");

            ManageDatabase manageDatabase = new ManageDatabase();
            ControlMsSql control = new ControlMsSql(instance);
            string instanceFullName = control.SqlInstanzFullName;
            manageDatabase.HandleSaUser(instanceFullName, true);
            manageDatabase.ConnectWithMSSQLAuthentication(instanceFullName, "sa", saPwd);
            if (manageDatabase.Restore(path, fileName))
            {
                manageDatabase.HandleSaUser(instanceFullName, false);
                MessageBox.Show(Properties.Resources.RestoreSuccessfulMessage);
                return (int)FailState.InstallationComplete;
            }
            manageDatabase.HandleSaUser(instanceFullName, false);
            MessageBox.Show(Properties.Resources.RestoreFailedMessage);
            return -1;
        }
        #endregion
        #region Uninstall

        /// <summary>
        /// Reads only /Instance, /NoGUI and /Silent. Unlike install there is no config fallback, so
        /// a missing /Instance makes Uninstall return WrongParameter (5).
        /// </summary>
        private static int StartUninstallationFromCommandLine()
        {
            string instance = CommandLineParser.GetParamOption("/Instance");
            bool noGui = CommandLineParser.ContainsParam("/NoGUI");
            bool silent = CommandLineParser.ContainsParam("/Silent");
            return Uninstall(instance, noGui, silent);
        }
        #endregion
        #region Install

        private static int StartInstallationFromCommandLine()
        {
            // Each value takes the command-line option when it is non-empty and the config's
            // database option otherwise. For example, without /Db the config's DatabaseName is
            // used.
            string instance = string.IsNullOrEmpty(CommandLineParser.GetParamOption("/Instance")) ? m_ApplicationConfig.DatabaseOptions.DatabaseInstanceName : CommandLineParser.GetParamOption("/Instance") ;
            string sapassword = string.IsNullOrEmpty(CommandLineParser.GetParamOption("/Password")) ? m_ApplicationConfig.DatabaseOptions.DatabaseSaPassword : CommandLineParser.GetParamOption("/Password");
            string database = string.IsNullOrEmpty(CommandLineParser.GetParamOption("/Db")) ? m_ApplicationConfig.DatabaseOptions.DatabaseName : CommandLineParser.GetParamOption("/Db");
            string databaseuser = string.IsNullOrEmpty(CommandLineParser.GetParamOption("/DbUser")) ? m_ApplicationConfig.DatabaseOptions.DatabaseUserName : CommandLineParser.GetParamOption("/DbUser");
            string databaseuserpassword = string.IsNullOrEmpty(CommandLineParser.GetParamOption("/DbUserPwd")) ? m_ApplicationConfig.DatabaseOptions.DatabaseUserPassword : CommandLineParser.GetParamOption("/DbUserPwd");

            bool noGui = CommandLineParser.ContainsParam("/NoGUI");
            bool silent = CommandLineParser.ContainsParam("/Silent");
            // Records the resolved values after fallback under fixed display keys. The log lines
            // below mask both passwords with asterisks.
            ControlSystem.CommandLineParameterDictionary.Add("Instance", instance);
            ControlSystem.CommandLineParameterDictionary.Add("Password", sapassword);
            ControlSystem.CommandLineParameterDictionary.Add("Database", database);
            ControlSystem.CommandLineParameterDictionary.Add("Database User", databaseuser);
            ControlSystem.CommandLineParameterDictionary.Add("Database User-Password", databaseuserpassword);

            LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter for '/Instance' = {0}", instance));
            LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter for '/Password' = {0}", "********"));
            LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter for '/Db' = {0}", database));
            LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter for '/DbUser' = {0}", databaseuser));
            LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter for '/DbUserPwd' = {0}", "********"));
            LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter for '/NoGUI' = {0}", noGui));
            LogWriter.Instance.WriteMessage(System.String.Format(System.Globalization.CultureInfo.CurrentCulture, "Command line parameter for '/Silent' = {0}", silent));
            return Install(instance,sapassword,database,databaseuser,databaseuserpassword, noGui, silent);
        }

        /// <summary>
        /// Installs Software via Downloader
        /// </summary>
        /// <param name="pInstance">If you want to use other Instance</param>
        /// <param name="pSapassword">sets SA Password</param>
        private static int Install(string pInstance,
                                    string pSapassword, 
                                    string pDatabase,
                                    string pDatabaseuser,
                                    string pDatabaseuserpassword, 
                                    bool pNoGui,
                                    bool pSilent)
        {
            // /Silent implies no GUI, so a silent run always passes pNoGui as true to the loader.
            if (pSilent)
            {
                pNoGui = true;
            }
            MsSqlLoader loader;
            // If database, user or user password is null or empty, the three-argument constructor
            // is used and all three are dropped. For example, with /Db App, no /DbUser and an
            // empty config user name, the loader gets none of them.
            if (string.IsNullOrEmpty(pDatabase) || string.IsNullOrEmpty(pDatabaseuser) || string.IsNullOrEmpty(pDatabaseuserpassword))
            {
                loader = new MsSqlLoader(pInstance, pSapassword, pNoGui);
            }
            else
            {
                loader = new MsSqlLoader(pInstance, pSapassword, pDatabase, pDatabaseuser, pDatabaseuserpassword, pNoGui);
            }
            // A silent run executes the loader synchronously on this thread. Otherwise the loader
            // is handed to a DownloadViewer, and Application.Run blocks until that window closes.
            if (pSilent)
            {
                loader.DoProcess();
            }
            else
            {
                Application.Run(new DownloadViewer(loader, m_ApplicationConfig.InstallerOptions.InstallerName, m_ApplicationConfig.InstallerOptions.LicenseRtfFileNameDe, m_ApplicationConfig.InstallerOptions.LicenseRtfFileNameEn));
            }
            // The loader's FailState becomes the exit code; for example, a failed download returns
            // 1.
            return (int) loader.State;
        }

        private static int Uninstall(string pInstance, bool pNoGui, bool pSilent)
        {
            if (pSilent)
            {
                pNoGui = true;
            }
            // Checked after the silent override and before any loader is built, so an empty
            // instance returns 5 without running anything.
            if (string.IsNullOrEmpty(pInstance))
            {
                return (int)FailState.WrongParameter;
            }
            MsSqlLoader loader = new MsSqlLoader(pInstance, pNoGui);
            if (pSilent)
            {
                loader.DoProcess();
            }
            else
            {
                // Uses the same viewer as Install, with the config's installer name and license
                // file names.
                Application.Run(new DownloadViewer(loader, m_ApplicationConfig.InstallerOptions.InstallerName, m_ApplicationConfig.InstallerOptions.LicenseRtfFileNameDe, m_ApplicationConfig.InstallerOptions.LicenseRtfFileNameEn));
            }
            return (int)loader.State;
        }
        #endregion
	}
}
