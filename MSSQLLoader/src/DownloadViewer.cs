/*
 * Runs a five-page wizard that downloads one installer file, shows a licence, starts an install or
 * uninstall, and ends on a result page. The constructor sets up a FileDownloader for the single
 * installer file, adds two progress bars in code, and loads RTF texts chosen by region and by
 * whether Loader.Install is set. Page show handlers start the download and the install, and their
 * progress comes back through the static FileDownloader.ProgressChangedData event. Loader.State
 * holds the shared outcome: CheckFailState jumps to the finish page and shows a message whenever
 * it is not InstallationComplete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Jam.ExtensionMethods;
using Jam.Forms.Wizard;
using MSSQLLoader.Properties;

namespace MSSQLLoader
{
    public class DownloadViewer : Form
    {
        /// <summary>
        /// Counts Downloading events. Labels are refreshed only when it is a multiple of
        /// cCounterSize, so on events 0, 10, 20 and so on.
        /// </summary>
        private int m_UpdateCounter;
        private const int cCounterSize = 10; //number of progress events between label updates
        /// <summary>
        /// Set once the finish page is shown from Next. While it is true, showing the installing
        /// page again starts nothing.
        /// </summary>
        private bool m_IsInstalled;
        private ControlMsSql m_Checking;
        private CheckedState m_State;
        private readonly ProgressBar m_DownloadPb;
        private readonly ProgressBar m_InstallingPb;
        /// <summary>
        /// Computed once, when the form is built, before the constructor body runs. When the
        /// installer already sits in the target directory, the download page is skipped in both
        /// directions.
        /// </summary>
        private readonly bool m_IsDownloaded = System.IO.File.Exists(
       System.IO.Path.Combine(ControlSystem.TargetDirectoryPath, ControlSystem.InstallerFileName));

        /// <summary>
        /// RTF files are read from {CurrentDirectory}\mssqlinstall\{MsSqlVersion}\{name}.
        /// FileMode.Open throws FileNotFoundException for a missing file, and these opens lie
        /// outside the try, so construction fails.
        /// </summary>
        public DownloadViewer(MsSqlLoader pLoader, String pWindowTitle, string pLicenceRtfFileNameDe, string pLicenceRtfFileNameEn)
        {
            InitializeComponent();
            Text = pWindowTitle;

            Loader = pLoader;
            Installer = Loader.Install;
            Uninstaller = Loader.Uninstall;
            Downloader = Loader.Downloader;

	        try
	        {
				var downloadFileList = new List<FileInfo>();

				// Replaces the downloader taken from Loader.Downloader just above. The page
				// handlers, the cancel handler and the pause and resume buttons all use this
				// instance.
				Downloader = new FileDownloader(true);

				var file = new FileInfo(ControlSystem.GetDownloadUrl(), ControlSystem.InstallerFileName);

				downloadFileList.Add(file);

				// Clear before AddRange so the list holds only the one installer file, saved under
				// ControlSystem.InstallerFileName in the target directory.
				Downloader.Files.Clear();
				Downloader.Files.AddRange(downloadFileList);
		        Downloader.LocalDirectory = ControlSystem.TargetDirectoryPath;
	        }
	        catch (System.IO.FileNotFoundException)
	        {
				// The failure is not shown here. The next CheckFailState call, made when the
				// download page is shown, jumps to the finish page with the download message.
				Loader.State = FailState.DownloadFailed;
	        }

            // Bars are placed 40 px above the panel bottom with 12 px margins each side. For a
            // panel 400 px wide, the bar starts at x 12 and is 376 px wide.
            m_DownloadPb = new ProgressBar
            {
                Location = new System.Drawing.Point(12, downloadPanel.Height - 40),
                Name = "installingPB",
                Size = new System.Drawing.Size(downloadPanel.Width - (12 * 2), 28)
            };

            downloadPanel.Controls.Add(m_DownloadPb);

            m_InstallingPb = new ProgressBar
            {
                Location = new System.Drawing.Point(12, panel2.Height - 40),
                Name = "installingPB",
                Size = new System.Drawing.Size(panel2.Width - (12 * 2), 28)
            };

            panel2.Controls.Add(m_InstallingPb);

            // SqlLanguages.De selects the German files. Every other region uses the English ones.
            if (ControlSystem.Region.Equals(SqlLanguages.De))
            {
                using (
                    var fileStreamLicence = new System.IO.FileStream(
                        string.Format(System.Globalization.CultureInfo.CurrentCulture, @"{0}\mssqlinstall\{1}\{2}",
                            Environment.CurrentDirectory,
                            ControlSystem.MsSqlVersion,
                            pLicenceRtfFileNameDe),
                        System.IO.FileMode.Open))
                {
                    eulaRichTextBox.LoadFile(fileStreamLicence, RichTextBoxStreamType.RichText);
                }

                // A non-null Loader.Install selects the install texts. Otherwise the uninstall
                // texts are loaded.
                if (Loader.Install != null) //install
                {
                    using (
                        var fileStreamInformation = new System.IO.FileStream(
                            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                @"{0}\mssqlinstall\{1}\{2}",
                                Environment.CurrentDirectory,
                                ControlSystem.MsSqlVersion,
                      "InformationInstall_DE.rtf"),
                            System.IO.FileMode.Open))
                    {
                        using (
                            var fileStreamFinish = new System.IO.FileStream(
                                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                    @"{0}\mssqlinstall\{1}\{2}",
                                    Environment.CurrentDirectory,
                                    ControlSystem.MsSqlVersion,
                          "FinishInstall_DE.rtf"),
                                System.IO.FileMode.Open))
                        {
                            // The information text goes to the first page, and the finish text to
                            // the last page.
                            informationRichTextBox.LoadFile(fileStreamInformation, RichTextBoxStreamType.RichText);
                            finishRichTextBox.LoadFile(fileStreamFinish, RichTextBoxStreamType.RichText);
                        }
                    }
                }
                else //uninstall
                {
                    using (
                        var fileStreamInformation = new System.IO.FileStream(
                            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                @"{0}\mssqlinstall\{1}\{2}",
                                Environment.CurrentDirectory,
                                ControlSystem.MsSqlVersion,
                      "InformationUninstall_DE.rtf"),
                            System.IO.FileMode.Open))
                    {
                        using (
                            var fileStreamFinish = new System.IO.FileStream(
                                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                    @"{0}\mssqlinstall\{1}\{2}",
                                    Environment.CurrentDirectory,
                                    ControlSystem.MsSqlVersion,
                          "FinishUninstall_DE.rtf"),
                                System.IO.FileMode.Open))
                        {
                            informationRichTextBox.LoadFile(fileStreamInformation, RichTextBoxStreamType.RichText);
                            finishRichTextBox.LoadFile(fileStreamFinish, RichTextBoxStreamType.RichText);
                        }
                    }

                }
            }
            else
            {

                using (
                    var fileStreamLicence = new System.IO.FileStream(
                        string.Format(System.Globalization.CultureInfo.CurrentCulture, @"{0}\mssqlinstall\{1}\{2}",
                            Environment.CurrentDirectory,
                            ControlSystem.MsSqlVersion,
                            pLicenceRtfFileNameEn),
                        System.IO.FileMode.Open))
                {
                    eulaRichTextBox.LoadFile(fileStreamLicence, RichTextBoxStreamType.RichText);
                }

                if (Loader.Install != null) //install
                {
                    using (
                        var fileStreamInformation = new System.IO.FileStream(
                            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                @"{0}\mssqlinstall\{1}\{2}",
                                Environment.CurrentDirectory,
                                ControlSystem.MsSqlVersion,
                      "InformationInstall_EN.rtf"),
                            System.IO.FileMode.Open))
                    {
                        using (
                            var fileStreamFinish = new System.IO.FileStream(
                                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                    @"{0}\mssqlinstall\{1}\{2}",
                                    Environment.CurrentDirectory,
                                    ControlSystem.MsSqlVersion,
                          "FinishInstall_EN.rtf"),
                                System.IO.FileMode.Open))
                        {
                            informationRichTextBox.LoadFile(fileStreamInformation, RichTextBoxStreamType.RichText);
                            finishRichTextBox.LoadFile(fileStreamFinish, RichTextBoxStreamType.RichText);
                        }
                    }
                }
                else //uninstall
                {
                    using (
                        var fileStreamInformation = new System.IO.FileStream(
                            string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                @"{0}\mssqlinstall\{1}\{2}",
                                Environment.CurrentDirectory,
                                ControlSystem.MsSqlVersion,
                      "InformationUninstall_EN.rtf"),
                            System.IO.FileMode.Open))
                    {
                        using (
                            var fileStreamFinish = new System.IO.FileStream(
                                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                    @"{0}\mssqlinstall\{1}\{2}",
                                    Environment.CurrentDirectory,
                                    ControlSystem.MsSqlVersion,
                          "FinishUninstall_EN.rtf"),
                                System.IO.FileMode.Open))
                        {
                            informationRichTextBox.LoadFile(fileStreamInformation, RichTextBoxStreamType.RichText);
                            finishRichTextBox.LoadFile(fileStreamFinish, RichTextBoxStreamType.RichText);
                        }
                    }

                }
            }

            // Adds two blank lines, then one "Key: Value" line per command-line parameter, after
            // the finish text. CheckFailState later replaces the whole text, so on failure this
            // listing is dropped.
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine();

            ControlSystem.CommandLineParameterDictionary.ForEach(
                (pair) => sb.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}: {1}", pair.Key, pair.Value)));

            finishRichTextBox.Text += sb.ToString();
        }

        #region Eigenschaften

        /// <summary>
        /// Loader.State is read and written by the handlers below and decides what the finish page
        /// shows.
        /// </summary>
        public MsSqlLoader Loader { get; set; }

        public Installing Installer { get; set; }

        public Uninstalling Uninstaller { get; set; }

		public FileDownloader Downloader { get; set; }

        #endregion

        #region Events

        private delegate void InstallerProgressChangesDelegate(object pSender, MsSqlLoaderProgressChangedEventArgs pArgs);

        /// <summary>
        /// Subscribed to the static progress event on the installing page. Events may arrive on
        /// another thread, so BeginInvoke reposts the call to the UI thread without waiting. Done
        /// goes to the finish page, Fail goes through CheckFailState, and any other state is
        /// ignored.
        /// </summary>
        private void InstallerProgressChanges(object pSender,
            MsSqlLoaderProgressChangedEventArgs pArgs)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new InstallerProgressChangesDelegate(InstallerProgressChanges),
                    new object[] { pSender, pArgs });
            }
            else
            {
                if (pArgs.State.Equals(MssqlLoaderState.Done))
                {
                    wizardDownload.NextTo(wizardPageFinish);
                }
                else if (pArgs.State.Equals(MssqlLoaderState.Fail))
                {
                    CheckFailState();
                }
            }
        }

        /// <summary>
        /// Returns early until the window handle exists, since the control updates below need it.
        /// </summary>
        private void DownloaderProgressChanged(object pSender, MsSqlLoaderProgressChangedEventArgs pArgs)
        {
			if (!IsHandleCreated)
	        {
		        return;
	        }

			if (pArgs.State == MssqlLoaderState.Downloading)
            {
                // The percentage in receivedMBValuelbl is the bar value from the previous event,
                // because the bar is set only after this block.
                if (m_UpdateCounter % cCounterSize == 0)
                {
                    fileSizelbl.Text = Resources.FileSize;
                    durationlbl.Text = Resources.TimeLeft;
                    speedlbl.Text = Resources.TransferRate;
                    receivedMBlbl.Text = Resources.Downloaded;
                    fileSizeValuelbl.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} MB", pArgs.TotalMb);
                    durationValuelbl.Text = FormatTime(pArgs.Duration);
                    speedValuelbl.Text = FormatSpeed(pArgs.Speed);
                    receivedMBValuelbl.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} MB ({1}%)", pArgs.ReceivedMb, m_DownloadPb.Value);
                }
				m_UpdateCounter++;
                m_DownloadPb.Value = pArgs.ProgressPercentage;
            }

            // Checked on every event, not just Downloading ones. Navigation is locked and the
            // handler unsubscribes itself before CheckFailState runs. The jump to the licence page
            // follows that check.
            if (m_DownloadPb.Value.Equals(m_DownloadPb.Maximum))
            {
                wizardDownload.NextEnabled = false;
                wizardDownload.BackEnabled = false;

   				FileDownloader.ProgressChangedData -= DownloaderProgressChanged;

	            CheckFailState();

                wizardDownload.NextTo(wizardPageLicence);
            }
        }

        /// <summary>
        /// Whole minutes and seconds are truncated by the int casts. For example, 125.7 gives "2
        /// min 5 sec", and 59.9 gives "59 sec".
        /// </summary>
        private static string FormatTime(double pDuration)
        {
            if (pDuration >= 60)
            {
                return (int)(pDuration / 60) + " min " + (int)(pDuration % 60) + " sec";
            }
            return ((int)pDuration) + " sec";
        }

        /// <summary>
        /// The input is treated as KB/s. For example, 2048 gives "2 MB/s", exactly 1024 gives "1024
        /// KB/s" because 1 is not greater than 1, and 512.37 gives "512.4 KB/s".
        /// </summary>
        private static string FormatSpeed(double pSpeed)
        {
            var result = pSpeed / 1024;

            if (result > 1)
            {
                return Math.Round(result, 1) + " MB/s";
            }

            result = Math.Round(pSpeed, 1);

            return result + " KB/s";
        }

        /// <summary>
        /// With the installer present, the page jumps on to the licence page. Otherwise the
        /// download starts only while the bar is not full, with Next and Back locked until
        /// DownloaderProgressChanged sees the bar reach Maximum.
        /// </summary>
        private void WizardPageDownloadShowFromNext(object pSender, EventArgs pEventArgs)
        {
            if (m_IsDownloaded)
            {
                wizardDownload.NextTo(wizardPageLicence);
            }
            else
            {
                if (!m_DownloadPb.Value.Equals(m_DownloadPb.Maximum))
                {
                    wizardDownload.NextEnabled = false;
                    wizardDownload.BackEnabled = false;

                    FileDownloader.ProgressChangedData += DownloaderProgressChanged;

                    try
                    {
                        Downloader.Start();
                    }
                    catch (ThreadStartException)
                    {
                        Loader.State = FailState.DownloadFailed;
                    }
                }
                // Runs even when no download was started. This is how a DownloadFailed set in the
                // constructor reaches the finish page.
                CheckFailState();
            }
        }

        /// <summary>
        /// Coming back with the installer present skips on to the info page. Otherwise the bar is
        /// filled, so a later ShowFromNext does not start a second download, and the panel is
        /// disabled.
        /// </summary>
        private void WizardPageDownloadShowFromBack(object pSender, EventArgs pEventArgs)
        {
            if (m_IsDownloaded)
            {
                wizardDownload.NextTo(wizardPageInfo);
            }
            else
            {
                m_DownloadPb.Value = m_DownloadPb.Maximum;

                downloadPanel.Enabled = false;
            }
        }

        private void LicenseAcceptChBxCheckedChanged(object pSender, EventArgs pEventArgs)
        {
            wizardDownload.NextEnabled = licenseAcceptChBx.Checked;
        }

        /// <summary>
        /// With no uninstaller, Next follows the checkbox. With only an uninstaller, the licence
        /// page is skipped. With both set, neither branch runs.
        /// </summary>
        private void WizardPageLicenceShowFromNext(object pSender, EventArgs pEventArgs)
        {
            if (Uninstaller == null)
            {
                wizardDownload.NextEnabled = licenseAcceptChBx.Checked;
            }
            else if (Uninstaller != null && Installer == null)
            {
                wizardDownload.NextTo(WizardPageInstalling);
            }
        }

        /// <summary>
        /// Returning to the licence page freezes the checkbox, so acceptance cannot be changed
        /// afterwards.
        /// </summary>
        private void WizardPageLicenceShowFromBack(object pSender, EventArgs pEventArgs)
        {
            licenseAcceptChBx.Enabled = false;
        }

        /// <summary>
        /// Installer takes priority over Uninstaller when both are set. Next and Back stay locked;
        /// only Cancel, whose added handler calls Installer.Stop, leaves the page until the
        /// progress event reports Done or Fail.
        /// </summary>
        private void WizardPageInstallingShowFromNext(object pSender, EventArgs pEventArgs)
        {
            if (!m_IsInstalled)
            {
                wizardDownload.NextEnabled = false;
                wizardDownload.BackEnabled = false;
                wizardDownload.CancelEnabled = true;
                wizardDownload.CloseFromCancel += (sender, args) =>
                {
                    if (Installer != null)
                    {
                        Installer.Stop();
                    }
                };

                // InstallerProgressChanges handles Done and Fail for both install and uninstall.
                // Dispose removes this subscription.
                FileDownloader.ProgressChangedData += InstallerProgressChanges;

                if (Installer != null) //Install
                {
                    WizardPageInstalling.HeaderDescription =
                        Resources.WizardHeaderInstallStartedTitle;

                    try
                    {
                        Installer.Start();

                        // The marquee style is set only after Start returns without throwing. The
                        // uninstall path keeps the bar's default style.
                        m_InstallingPb.Style = ProgressBarStyle.Marquee;
                    }
                    catch (ThreadStartException)
                    {
                        Loader.State = FailState.InstallationFailed;
                    }
                }
                else if (Uninstaller != null) //Uninstall
                {
                    WizardPageInstalling.HeaderDescription =
                        Resources.WizardHeaderUninstallStartedTitle;

                    try
                    {
                        Uninstaller.Start();
                    }
                    catch (ThreadStartException)
                    {
                        Loader.State = FailState.InstallationFailed;
                    }
                }
            }

            // Runs even when m_IsInstalled is true, so a failure stored in Loader.State still
            // redirects to the finish page.
            CheckFailState();
        }

        /// <summary>
        /// Returning to this page shows the AlreadyInstalled text and a full, continuous bar
        /// instead of restarting work.
        /// </summary>
        private void WizardPageInstallingShowFromBack(object pSender, EventArgs pEventArgs)
        {
            installInfolbl.Text = Resources.AlreadyInstalled;
            installInfolbl.Enabled = false;

            m_InstallingPb.Style = ProgressBarStyle.Continuous;
            m_InstallingPb.Value = m_InstallingPb.Maximum;
        }

        private void WizardPageFinishShowFromNext(object pSender, EventArgs pEventArgs)
        {
            m_IsInstalled = true;
        }

        /// <summary>
        /// Checks the named instance before the first page is shown. If the install check returns
        /// InstallNone, or the uninstall check returns InstallInstace, the matching success call
        /// runs and the wizard goes straight to the finish page with Back and Cancel disabled.
        /// </summary>
        private void DownloadViewerLoad(object pSender, EventArgs pEventArgs)
        {
            if (Installer != null)
            {
                m_Checking = new ControlMsSql(Installer.InstanceName);
                m_State = m_Checking.ControlIsMsSql();

                if (m_State.Equals(CheckedState.InstallNone))
                {
                    Installer.InstallationSuccess();

                    wizardDownload.NextTo(wizardPageFinish);
                    wizardDownload.BackEnabled = false;
                    wizardDownload.CancelEnabled = false;
                }
            }
            else if (Uninstaller != null)
            {
                m_Checking = new ControlMsSql(Uninstaller.InstanceName);
                m_State = m_Checking.ControlIsMsSql();

                if (m_State.Equals(CheckedState.InstallInstace))
                {
                    Uninstaller.UninstallationSuccess();

                    wizardDownload.NextTo(wizardPageFinish);
                    wizardDownload.BackEnabled = false;
                    wizardDownload.CancelEnabled = false;
                }
            }
        }

        /// <summary>
        /// Any state other than InstallationComplete moves to the finish page and replaces its
        /// whole text with the matching message. A state not listed throws
        /// ArgumentOutOfRangeException after the page has already changed.
        /// </summary>
        private void CheckFailState()
        {
            if (Loader.State != FailState.InstallationComplete)
            {
                wizardDownload.NextTo(wizardPageFinish);

                string printout = "";

                switch (Loader.State)
                {
                    case FailState.DownloadFailed:
                        printout = Resources.InstallResultDownloadFailed;
                        break;
                    case FailState.InstallationFailed:
                        printout = Resources.InstallResultInstallationFailed;
                        break;
                    case FailState.CreateDatabaseFailed:
                        printout = Resources.InstallResultDatabaseCreateFailed;
                        break;
                    case FailState.CreateUserFailed:
                        printout = Resources.InstallResultUserCreateFailed;
                        break;
                    case FailState.WrongParameter:
                        printout = Resources.InstallResultWrongParam;
                        break;
                    case FailState.UninstallationFailed:
                        printout = Resources.InstallResultUninstallFailed;
                        break;
                    case FailState.RestartNeeded:
                        printout = Resources.InstallResultRestartNeeded;
                        break;
                    case FailState.NetFx3ActivationNeeded:
                        printout = Resources.InstallResultNetFx3ActivationNeeded;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                finishRichTextBox.Text = printout;                
            }
        }

        private void WizardDownloadCloseFromCancel(object pSender, CancelEventArgs pEventArgs)
        {
            // The setup can end between HasExited and Kill, which then throws.
            try
            {
                if (Installing.InstallProcess != null)
                {
                    if (!Installing.InstallProcess.HasExited)
                    {
                        Installing.InstallProcess.Kill();
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                LogWriter.Instance.WriteError(ex.Message);
            }

            // Set on every cancel, even during install, so anything reading Loader.State
            // afterwards sees a failure.
            Loader.State = FailState.DownloadFailed;

            // A download that cannot be stopped directly but can be resumed is resumed first,
            // given one second, and then stopped.
            if (Downloader.CanStop)
            {
                Downloader.Stop(true);
            }
            else if (Downloader.CanResume) 
            {
                Downloader.Resume();
                Thread.Sleep(1000);

                Downloader.Stop(true);
            }

            // Blocks the UI thread for one second before the close continues.
            Thread.Sleep(1000);
        }

		/// <summary>
		/// Pause and resume toggle each other's buttons only when the downloader allows the action.
		/// Otherwise both buttons keep their state.
		/// </summary>
		private void BtnPauseClick(object pSender, EventArgs pEventArgs)
		{
			if (Downloader.CanPause)
			{
				Downloader.Pause();

				btnPause.Enabled = false;
				btnResume.Enabled = true;
			}
		}

		private void BtnResumeClick(object pSender, EventArgs pEventArgs)
		{
			if (Downloader.CanResume)
			{
				Downloader.Resume();

				btnResume.Enabled = false;
				btnPause.Enabled = true;
			}
		}

        #endregion

        #region Designer

        /// <summary>
        /// Designer-created controls. Their layout and texts come from the form's resources in
        /// InitializeComponent.
        /// </summary>
        private IContainer components;
        private WizardPage wizardPageLicence;
        private CheckBox licenseAcceptChBx;
        private RichTextBox eulaRichTextBox;
        private WizardPage WizardPageInstalling;
        private TableLayoutPanel tableLayoutPanel1;
        private Label statelbl;
        private ProgressBar progressBar;
        private WizardPage wizardPageInfo;
        private Wizard wizardDownload;
        private WizardPage wizardPageDownload;
        private Panel downloadPanel;
        private Label fileSizelbl;
        private Panel panel2;
        private Label receivedMBlbl;
        private Label speedlbl;
        private Label durationlbl;
        private Label durationValuelbl;
        private Label speedValuelbl;
        private Label receivedMBValuelbl;
        private Label fileSizeValuelbl;
        private RichTextBox informationRichTextBox;
        private WizardPage wizardPageFinish;
        private RichTextBox finishRichTextBox;
        private Label installInfolbl;
        private Button btnResume;
        private Button btnPause;
        private Label lblInstalling;
        private Label lblDownloading;

        protected override void Dispose(bool disposing)
        {
            // The install or uninstall thread may still raise the static event after the form
            // is gone.
            FileDownloader.ProgressChangedData -= InstallerProgressChanges;

            // components is null when the designer created no container-owned components, hence
            // the check.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// ApplyResources loads each control's layout and text from the form's resources under the
        /// name given. Pages run in the order info, download, licence, installing, finish: Next
        /// follows that order and NextTo jumps within it. Layout is suspended while controls are
        /// added and resumed at the end, so it is calculated once.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(DownloadViewer));

            tableLayoutPanel1 = new TableLayoutPanel();
            statelbl = new Label();
            progressBar = new ProgressBar();
            wizardDownload = new Wizard();
            wizardPageInfo = new WizardPage();
            informationRichTextBox = new RichTextBox();
            wizardPageFinish = new WizardPage();
            finishRichTextBox = new RichTextBox();
            WizardPageInstalling = new WizardPage();
            panel2 = new Panel();
            lblInstalling = new Label();
            installInfolbl = new Label();
            wizardPageLicence = new WizardPage();
            eulaRichTextBox = new RichTextBox();
            licenseAcceptChBx = new CheckBox();
            wizardPageDownload = new WizardPage();
            downloadPanel = new Panel();
            lblDownloading = new Label();
            btnResume = new Button();
            btnPause = new Button();
            durationValuelbl = new Label();
            speedValuelbl = new Label();
            receivedMBValuelbl = new Label();
            fileSizeValuelbl = new Label();
            durationlbl = new Label();
            speedlbl = new Label();
            receivedMBlbl = new Label();
            fileSizelbl = new Label();

            tableLayoutPanel1.SuspendLayout();
            wizardDownload.SuspendLayout();
            wizardPageInfo.SuspendLayout();
            wizardPageFinish.SuspendLayout();
            WizardPageInstalling.SuspendLayout();
            panel2.SuspendLayout();
            wizardPageLicence.SuspendLayout();
            wizardPageDownload.SuspendLayout();
            downloadPanel.SuspendLayout();
            SuspendLayout();

            // tableLayoutPanel1
            resources.ApplyResources(tableLayoutPanel1, "tableLayoutPanel1");
            tableLayoutPanel1.Controls.Add(statelbl, 0, 0);
            tableLayoutPanel1.Controls.Add(progressBar, 0, 2);
            tableLayoutPanel1.Name = "tableLayoutPanel1";

            // statelbl
            resources.ApplyResources(statelbl, "statelbl");
            statelbl.Name = "statelbl";

            // progressBar
            resources.ApplyResources(progressBar, "progressBar");
            progressBar.Name = "progressBar";

            // wizardDownload
            wizardDownload.Controls.Add(wizardPageInfo);
            wizardDownload.Controls.Add(wizardPageDownload);
            wizardDownload.Controls.Add(wizardPageLicence);
            wizardDownload.Controls.Add(WizardPageInstalling);
            wizardDownload.Controls.Add(wizardPageFinish);
            resources.ApplyResources(wizardDownload, "wizardDownload");
            wizardDownload.Name = "wizardDownload";
            wizardDownload.Pages.AddRange(new[]
            {
                wizardPageInfo,
                wizardPageDownload,
                wizardPageLicence,
                WizardPageInstalling,
                wizardPageFinish
            });
            wizardDownload.CloseFromCancel += WizardDownloadCloseFromCancel;

            // wizardPageInfo
            wizardPageInfo.Controls.Add(informationRichTextBox);
            resources.ApplyResources(wizardPageInfo, "wizardPageInfo");
            wizardPageInfo.IsFinishPage = false;
            wizardPageInfo.Name = "wizardPageInfo";

            // informationRichTextBox
            resources.ApplyResources(informationRichTextBox, "informationRichTextBox");
            informationRichTextBox.Name = "informationRichTextBox";
            informationRichTextBox.ReadOnly = true;

            // wizardPageFinish
            wizardPageFinish.Controls.Add(finishRichTextBox);
            resources.ApplyResources(wizardPageFinish, "wizardPageFinish");
            wizardPageFinish.IsFinishPage = true;
            wizardPageFinish.Name = "wizardPageFinish";
            wizardPageFinish.ShowFromNext += WizardPageFinishShowFromNext;

            // finishRichTextBox
            resources.ApplyResources(finishRichTextBox, "finishRichTextBox");
            finishRichTextBox.Name = "finishRichTextBox";
            finishRichTextBox.ReadOnly = true;

            // WizardPageInstalling
            WizardPageInstalling.Controls.Add(panel2);
            WizardPageInstalling.Controls.Add(installInfolbl);
            resources.ApplyResources(WizardPageInstalling, "WizardPageInstalling");
            WizardPageInstalling.IsFinishPage = false;
            WizardPageInstalling.Name = "WizardPageInstalling";
            WizardPageInstalling.ShowFromBack += WizardPageInstallingShowFromBack;
            WizardPageInstalling.ShowFromNext += WizardPageInstallingShowFromNext;

            // panel2
            panel2.Controls.Add(lblInstalling);
            resources.ApplyResources(panel2, "panel2");
            panel2.Name = "panel2";

            // lblInstalling
            resources.ApplyResources(lblInstalling, "lblInstalling");
            lblInstalling.Name = "lblInstalling";

            // installInfolbl
            resources.ApplyResources(installInfolbl, "installInfolbl");
            installInfolbl.Name = "installInfolbl";

            // wizardPageLicence
            wizardPageLicence.Controls.Add(eulaRichTextBox);
            wizardPageLicence.Controls.Add(licenseAcceptChBx);
            resources.ApplyResources(wizardPageLicence, "wizardPageLicence");
            wizardPageLicence.IsFinishPage = false;
            wizardPageLicence.Name = "wizardPageLicence";
            wizardPageLicence.ShowFromBack += WizardPageLicenceShowFromBack;
            wizardPageLicence.ShowFromNext += WizardPageLicenceShowFromNext;

            // eulaRichTextBox
            resources.ApplyResources(eulaRichTextBox, "eulaRichTextBox");
            eulaRichTextBox.Name = "eulaRichTextBox";
            eulaRichTextBox.ReadOnly = true;

            // licenseAcceptChBx
            resources.ApplyResources(licenseAcceptChBx, "licenseAcceptChBx");
            licenseAcceptChBx.Name = "licenseAcceptChBx";
            licenseAcceptChBx.UseVisualStyleBackColor = true;
            licenseAcceptChBx.CheckedChanged += LicenseAcceptChBxCheckedChanged;

            // wizardPageDownload
            wizardPageDownload.Controls.Add(downloadPanel);
            resources.ApplyResources(wizardPageDownload, "wizardPageDownload");
            wizardPageDownload.IsFinishPage = false;
            wizardPageDownload.Name = "wizardPageDownload";
            wizardPageDownload.ShowFromBack += WizardPageDownloadShowFromBack;
            wizardPageDownload.ShowFromNext += WizardPageDownloadShowFromNext;

            // downloadPanel
            downloadPanel.Controls.Add(lblDownloading);
            downloadPanel.Controls.Add(btnResume);
            downloadPanel.Controls.Add(btnPause);
            downloadPanel.Controls.Add(durationValuelbl);
            downloadPanel.Controls.Add(speedValuelbl);
            downloadPanel.Controls.Add(receivedMBValuelbl);
            downloadPanel.Controls.Add(fileSizeValuelbl);
            downloadPanel.Controls.Add(durationlbl);
            downloadPanel.Controls.Add(speedlbl);
            downloadPanel.Controls.Add(receivedMBlbl);
            downloadPanel.Controls.Add(fileSizelbl);
            resources.ApplyResources(downloadPanel, "downloadPanel");
            downloadPanel.Name = "downloadPanel";

            // lblDownloading
            resources.ApplyResources(lblDownloading, "lblDownloading");
            lblDownloading.Name = "lblDownloading";

            // btnResume
            resources.ApplyResources(btnResume, "btnResume");
            btnResume.Name = "btnResume";
            btnResume.UseVisualStyleBackColor = true;
            btnResume.Click += BtnResumeClick;

            // btnPause
            resources.ApplyResources(btnPause, "btnPause");
            btnPause.Name = "btnPause";
            btnPause.UseVisualStyleBackColor = true;
            btnPause.Click += BtnPauseClick;

            // durationValuelbl
            resources.ApplyResources(durationValuelbl, "durationValuelbl");
            durationValuelbl.Name = "durationValuelbl";

            // speedValuelbl
            resources.ApplyResources(speedValuelbl, "speedValuelbl");
            speedValuelbl.Name = "speedValuelbl";

            // receivedMBValuelbl
            resources.ApplyResources(receivedMBValuelbl, "receivedMBValuelbl");
            receivedMBValuelbl.Name = "receivedMBValuelbl";

            // fileSizeValuelbl
            resources.ApplyResources(fileSizeValuelbl, "fileSizeValuelbl");
            fileSizeValuelbl.Name = "fileSizeValuelbl";

            // durationlbl
            resources.ApplyResources(durationlbl, "durationlbl");
            durationlbl.Name = "durationlbl";

            // speedlbl
            resources.ApplyResources(speedlbl, "speedlbl");
            speedlbl.Name = "speedlbl";

            // receivedMBlbl
            resources.ApplyResources(receivedMBlbl, "receivedMBlbl");
            receivedMBlbl.Name = "receivedMBlbl";

            // fileSizelbl
            resources.ApplyResources(fileSizelbl, "fileSizelbl");
            fileSizelbl.Name = "fileSizelbl";

            // DownloadViewer
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(wizardDownload);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Name = "DownloadViewer";
            ShowIcon = false;
            Load += DownloadViewerLoad;

            tableLayoutPanel1.ResumeLayout(false);
            tableLayoutPanel1.PerformLayout();
            wizardDownload.ResumeLayout(false);
            wizardPageInfo.ResumeLayout(false);
            wizardPageFinish.ResumeLayout(false);
            WizardPageInstalling.ResumeLayout(false);
            WizardPageInstalling.PerformLayout();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            wizardPageLicence.ResumeLayout(false);
            wizardPageLicence.PerformLayout();
            wizardPageDownload.ResumeLayout(false);
            downloadPanel.ResumeLayout(false);
            downloadPanel.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}
