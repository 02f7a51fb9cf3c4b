using System.IO;
using System.Threading;

namespace MSSQLLoader
{
    /// <summary>
    /// One run of the loader: an install or an uninstall, the downloader of the setup and the
    /// run's result. The wizard drives it page by page; DoProcess runs it without a window.
    /// </summary>
    public class MsSqlLoader
    {
        #region Constructors

        /// <summary>
        /// An install without database and user.
        /// </summary>
        public MsSqlLoader(string pInstance, string pSapassword, bool pNoGui)
            : this()
        {
            Install = new Installing(pInstance, pSapassword, pNoGui, this);
        }

        /// <summary>
        /// An install that creates the database and its user afterwards.
        /// </summary>
        public MsSqlLoader(string pInstance, string pSapassword, string pDatabase, string pDatabaseuser, string pDatabaseuserpassword, bool pNoGui)
            : this()
        {
            Install = new Installing(pInstance, pSapassword, pDatabase, pDatabaseuser, pDatabaseuserpassword, pNoGui, this);
        }

        /// <summary>
        /// An uninstall of the instance.
        /// </summary>
        public MsSqlLoader(string pInstance, bool pNoGui)
            : this()
        {
            Uninstall = new Uninstalling(pInstance, pNoGui, this);
        }

        private MsSqlLoader()
        {
            State = FailState.InstallationComplete;
            Downloader = new FileDownloader(true);
            Downloader.Files.Add(new FileInfo(ControlSystem.GetDownloadUrl(), ControlSystem.InstallerFileName));
            Downloader.LocalDirectory = ControlSystem.TargetDirectoryPath;
        }

        #endregion

        #region Properties

        public Installing Install { get; private set; }

        public Uninstalling Uninstall { get; private set; }

        public FileDownloader Downloader { get; private set; }

        /// <summary>
        /// InstallationComplete until something fails; Main returns it as the exit code.
        /// </summary>
        public FailState State { get; set; }

        #endregion

        #region Process

        /// <summary>
        /// The whole run on the calling thread, as the wizard does it without a window.
        /// </summary>
        public void DoProcess()
        {
            if (Install != null)
            {
                if (new ControlMsSql(Install.InstanceName).ControlIsMsSql() == CheckedState.InstallNone)
                {
                    Install.InstallationSuccess();
                    return;
                }
            }
            else if (new ControlMsSql(Uninstall.InstanceName).ControlIsMsSql() == CheckedState.InstallInstace)
            {
                Uninstall.UninstallationSuccess();
                return;
            }

            if (!File.Exists(Path.Combine(ControlSystem.TargetDirectoryPath, ControlSystem.InstallerFileName)) && !DownloadInstaller())
            {
                State = FailState.DownloadFailed;
                return;
            }

            if (Install != null)
            {
                Install.StartInstall();
            }
            else
            {
                Uninstall.StartUninstall();
            }
        }

        /// <summary>
        /// Downloads the installer and waits for its end; false when it failed.
        /// </summary>
        private bool DownloadInstaller()
        {
            bool isDownloaded = false;

            using (var finished = new ManualResetEvent(false))
            {
                System.EventHandler<MsSqlLoaderProgressChangedEventArgs> handler = (pSender, pArgs) =>
                {
                    if (pSender == Downloader && (pArgs.State == MssqlLoaderState.Fail || pArgs.ProgressPercentage == 100))
                    {
                        isDownloaded = pArgs.State != MssqlLoaderState.Fail;
                        finished.Set();
                    }
                };

                FileDownloader.ProgressChangedData += handler;
                Downloader.Start();
                finished.WaitOne();
                FileDownloader.ProgressChangedData -= handler;
            }

            return isDownloaded;
        }

        #endregion
    }
}
