using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace MSSQLLoader
{
	/// <summary>
	/// Runs SQL Server setup with /ACTION=Uninstall for one instance, then deletes leftover
	/// instance folders under both Program Files folders. The result goes to the parent loader's
	/// State and to FileDownloader progress events. The setup path is computed at construction, so
	/// ControlSystem.TargetDirectoryPath and InstallerFileName must already be set.
	/// </summary>
	public class Uninstalling
	{
        /// <summary>
        /// The downloaded setup program.
        /// </summary>
        private readonly String m_TargetFile = Path.Combine(ControlSystem.TargetDirectoryPath, ControlSystem.InstallerFileName);
        /// <summary>
        /// Lets the application wait until msql has performed changes
        /// </summary>
        private Process m_Proc;
        private MsSqlLoader m_ParentLoader;

        /// <summary>
        /// Thread running the uninstall process
        /// </summary>
		public Thread UninstallThread { get; private set; }

        public string InstanceName { get; set; }

        public bool NoGui { get; set; }

        /// <summary>
        /// public constructor without thread start, for handling config params
        /// </summary>
        public Uninstalling(string pInstance, bool pNoGui, MsSqlLoader pParentLoader)
        {
            InstanceName = pInstance;
            NoGui = pNoGui;
            m_ParentLoader = pParentLoader;
        }
        
        /// <summary>
        /// Starts the uninstall procedure
        /// Calls Threads via Start()
        /// </summary>
		public void StartUninstall()
		{
            LogWriter.Instance.WriteMessage("Starting to uninstall MSSQL...");
			// Resulting arguments with NoGui: /ACTION=Uninstall /Q /FEATURES=SQL,AS,RS,IS,Tools
			// /INSTANCENAME="NAME" /IACCEPTSQLSERVERLICENSETERMS=1 /HIDECONSOLE. Each part ends
			// with a space except the last.
			var info = new ProcessStartInfo { FileName = m_TargetFile };
			info.Arguments += "/ACTION=Uninstall ";
            if (NoGui)
            {
                info.Arguments += "/Q ";
            }
		    info.Arguments += "/FEATURES=SQL,AS,RS,IS,Tools ";
            info.Arguments += String.Format(System.Globalization.CultureInfo.CurrentCulture, @"/INSTANCENAME=""{0}""", InstanceName) + " ";
			info.Arguments += "/IACCEPTSQLSERVERLICENSETERMS=1 ";
			info.Arguments += "/HIDECONSOLE";
            UninstallingServer(info);
            // Runs only after setup has exited, because UninstallingServer waits for the process.
            DeleteRemainingDatabaseFiles();
		}

		/// <summary>
		/// Starts uninstalling server via command line
		/// </summary>
		/// <param name="pInfo"></param>
		private void UninstallingServer(ProcessStartInfo pInfo)
		{
			FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Uninstall));

            // Process.Start can return null. In that case nothing is waited for and the instance
            // check runs immediately.
            m_Proc = Process.Start(pInfo);
            if (m_Proc != null)
                m_Proc.WaitForExit();

            // The outcome comes from ControlMsSql's check after setup, not from setup's exit code.
            var control = new ControlMsSql(InstanceName);
            if (control.ControlIsMsSql() == CheckedState.InstallAll ||
                control.ControlIsMsSql() == CheckedState.InstallInstace)
            {
				m_ParentLoader.State = FailState.InstallationComplete;
				FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Done));
            }
            else
            {
				m_ParentLoader.State = FailState.UninstallationFailed;
				FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Fail));
            }
		}

        /// <summary>
        /// Fires Successevent but without user input
        /// </summary>
        public void UninstallationSuccess()
        {
			m_ParentLoader.State = FailState.InstallationComplete;
			FileDownloader.OnProgressChanged(this, new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Done));
        }
        /// <summary>
        /// Starts Thread for uninstall process
        /// </summary>
		public void Start()
		{
			// Without the setup file nothing starts: UninstallThread stays null and State is not
			// changed here.
			if (!File.Exists(m_TargetFile))
			{
				return;
			}

			UninstallThread = new Thread(StartUninstall);
			UninstallThread.Start();
		}

        /// <summary>
        /// Method for deleting remaining database files on your hard drive
        /// </summary>
		private void DeleteRemainingDatabaseFiles()
		{
            DeleteDatabaseFiles(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            DeleteDatabaseFiles(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
		}

        /// <summary>
        /// A folder is the instance's when its name ends with a dot and the upper-cased instance
        /// name, case-sensitive. For example, "sqlexpress" matches "MSSQL12.SQLEXPRESS" but not
        /// "MSSQL12.MYSQLEXPRESS" or a lower-case folder name. An IO error or denied access is
        /// logged and ends the deleting.
        /// </summary>
        private void DeleteDatabaseFiles(string pPath)
        {
            LogWriter.Instance.WriteMessage("Deleting database files on hard drive...");

            try
            {
                var prefixFolderPath = String.Format(System.Globalization.CultureInfo.CurrentCulture, @"{0}\Microsoft SQL Server", pPath);
                if (!Directory.Exists(prefixFolderPath)) { return; }
                foreach (var folder in Directory.GetDirectories(prefixFolderPath).Where(dir => dir.EndsWith("." + InstanceName.ToUpperInvariant(), StringComparison.Ordinal)))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (IOException ex)
            {
                LogWriter.Instance.WriteError(ex.Message);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                LogWriter.Instance.WriteError(ex.Message);
                return;
            }
        }

        public void Stop()
        {
            m_Proc.Kill();
        }
	}
}
