using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ManageMSSQLDatabase;
using MSSQLLoader;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The loader's jobs as a user starts them: the built program with mono, stubs/ first on PATH,
    /// the setup served by the test's own site.
    /// </summary>
    public class JobTests
    {
        private static readonly byte[] m_Setup = File.ReadAllBytes(Path.Combine(TestHost.Dir, "SqlSetup.exe"));
        private readonly string m_DownloadFolder = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs the loader in a folder whose config downloads from the site.
        /// </summary>
        private int RunLoader(TestSite pSite, string pArguments)
        {
            string folder = Path.Combine(m_DownloadFolder + "-run", "mssqlinstall", "2014");
            Directory.CreateDirectory(folder);
            string config = File.ReadAllText(Path.Combine(TestHost.Dir, "mssqlinstall", "2014", "InstallationParams.xml"));
            File.WriteAllText(Path.Combine(folder, "InstallationParams.xml"), config.Replace("http://localhost:8014/", pSite.Url));

            string stubs = TestHost.Dir;
            while (!File.Exists(Path.Combine(stubs, "stubs", "netsh")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }

            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            return TestHost.Run("MSSQLLoader.exe", pArguments + " /EN /DownloadFolder \"" + m_DownloadFolder + "\"", m_DownloadFolder + "-run");
        }

        [Fact]
        public void SilentInstallDownloadsAndRunsTheSetupAndAddsTheFirewallRules()
        {
            using (var site = new TestSite(m_Setup))
            {
                Assert.Equal((int)FailState.InstallationComplete, RunLoader(site, "/Install /Silent /Instance SILENT /Password \"p\\\"q\""));
            }

            Assert.Single(Directory.GetFiles(m_DownloadFolder, "SQLEXPR_*_ENU.exe"));
            Assert.True(new ManageDatabase().ConnectWithMSSQLAuthentication(Environment.MachineName + "\\SILENT", "sa", "p\"q"));
            Assert.Contains("name=MSSQLSILENT dir=in action=allow", File.ReadAllText(Path.Combine(TestHost.StandInDir, "netsh.log")));
        }

        [Fact]
        public void SilentUninstallRemovesTheInstance()
        {
            TestHost.Install("GONE", "pw");

            using (var site = new TestSite(m_Setup))
            {
                Assert.Equal((int)FailState.InstallationComplete, RunLoader(site, "/Uninstall /Instance GONE /Silent"));
            }

            Assert.False(Directory.Exists(TestHost.InstanceFolder("GONE")));
        }

        [Fact]
        public void SilentInstallExitsWithDownloadFailedWhenTheSetupIsNotFound()
        {
            using (var site = new TestSite(null))
            {
                Assert.Equal((int)FailState.DownloadFailed, RunLoader(site, "/Install /Silent /Instance MISSING /Password pw"));
            }

            Assert.False(Directory.Exists(TestHost.InstanceFolder("MISSING")));
        }

        [Fact]
        public void UninstallWizardRunsToTheFinishPage()
        {
            TestHost.Install("WIZARD", "pw");
            Directory.CreateDirectory(m_DownloadFolder);
            File.WriteAllBytes(Path.Combine(m_DownloadFolder, "SQLEXPR_ENU.exe"), m_Setup);

            // The wizard's handlers stay on the static progress event, so it runs in a domain of
            // its own.
            AppDomain domain = AppDomain.CreateDomain("wizard", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("folder", m_DownloadFolder);
            domain.DoCallBack(RunUninstallWizard);

            Assert.Equal(true, domain.GetData("isFinishShown"));
            Assert.Equal(FailState.InstallationComplete, domain.GetData("state"));
            Assert.False(Directory.Exists(TestHost.InstanceFolder("WIZARD")));
            AppDomain.Unload(domain);
        }

        /// <summary>
        /// Opens the uninstall wizard as Program does, clicks Next once and closes it when the
        /// finish page shows.
        /// </summary>
        private static void RunUninstallWizard()
        {
            ControlSystem.MsSqlVersion = "2014";
            ControlSystem.Region = SqlLanguages.En;
            ControlSystem.Download32En = ControlSystem.Download64En = "http://127.0.0.1:9/SQLEXPR_ENU.exe";
            ControlSystem.TargetDirectoryPath = (string)AppDomain.CurrentDomain.GetData("folder");
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var loader = new MsSqlLoader("WIZARD", false);

            var thread = new Thread(() =>
            {
                var viewer = new DownloadViewer(loader, "Uninstall", "License_DE.rtf", "License_EN.rtf");
                var next = (Button)viewer.Controls.Find("nextButton", true)[0];
                Control finish = viewer.Controls.Find("wizardPageFinish", true)[0];
                viewer.Shown += (pSender, pArgs) => next.PerformClick();
                finish.VisibleChanged += (pSender, pArgs) =>
                {
                    if (finish.Visible && viewer.Visible)
                    {
                        AppDomain.CurrentDomain.SetData("isFinishShown", true);
                        viewer.BeginInvoke(new Action(viewer.Close));
                    }
                };
                Application.Run(viewer);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join(60000);
            AppDomain.CurrentDomain.SetData("state", loader.State);
        }
    }
}
