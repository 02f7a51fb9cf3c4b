/*
 * Each test drives MSSQLLoader end to end and then checks what it left behind: files in the
 * download folder, the instance folder under TestHost.StandInDir, logins made through
 * ManageDatabase, and the firewall lines in netsh.log. Command-line jobs run the built
 * MSSQLLoader.exe as a separate process through RunLoader or TestHost.Start. The test that needs
 * the loader's static ControlSystem settings builds MsSqlLoader in this process, and the wizard
 * runs in its own AppDomain on an STA thread. The static constructor sets PATH once, before any
 * test, so loaders started afterwards inherit it.
 */
using System;
using System.Diagnostics;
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
        /// <summary>
        /// The bytes of SqlSetup.exe from the tests' build folder, which TestSite serves as the
        /// setup download.
        /// </summary>
        private static readonly byte[] m_Setup = File.ReadAllBytes(Path.Combine(TestHost.Dir, "SqlSetup.exe"));
        /// <summary>
        /// Unique per test instance, so tests share no downloads; RunLoader and the wizard also
        /// derive their working folders from it.
        /// </summary>
        private readonly string m_DownloadFolder = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Puts the repository's stubs/ (netsh) first on PATH, then a folder with stubs/sqlcmd
        /// under the two names that Mono looks up for HandleSaUser's Windows path, as stubs/run
        /// does.
        /// </summary>
        static JobTests()
        {
            string stubs = TestHost.Dir;
            // Climbs from the build folder through its parents until one of them holds
            // stubs/netsh.
            while (!File.Exists(Path.Combine(stubs, "stubs", "netsh")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }

            stubs = Path.Combine(stubs, "stubs");
            string tools = TestHost.StandInDir + "-tools";
            Directory.CreateDirectory(Path.Combine(tools, "Microsoft SQL Server", "110", "Tools", "Binn"));
            // Backslash is an ordinary file-name character off Windows, so the first name links
            // SQLCMD.exe inside Binn, while the second is one file directly in tools whose name is
            // the whole Windows path; ln -sf replaces a link left by an earlier run.
            foreach (string name in new[] { "Microsoft SQL Server/110/Tools/Binn/SQLCMD.exe", @"\Microsoft SQL Server\110\Tools\Binn\SQLCMD.exe" })
            {
                using (Process link = Process.Start("ln", "-sf \"" + Path.Combine(stubs, "sqlcmd") + "\" \"" + tools + "/" + name + "\""))
                {
                    link.WaitForExit();
                }
            }

            // Colon-separated as on Unix, with stubs first; processes started afterwards inherit
            // this PATH by default, and lookups inside this process see it at once.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + tools + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Runs the loader in a folder whose config downloads from the site.
        /// </summary>
        private int RunLoader(TestSite pSite, string pArguments)
        {
            // The config goes into mssqlinstall/2014 under a -run folder, and that -run folder is
            // passed to TestHost.Run as its last argument.
            string folder = Path.Combine(m_DownloadFolder + "-run", "mssqlinstall", "2014");
            Directory.CreateDirectory(folder);
            string config = File.ReadAllText(Path.Combine(TestHost.Dir, "mssqlinstall", "2014", "InstallationParams.xml"));
            // Points the copied config's fixed download address at this test's site.
            File.WriteAllText(Path.Combine(folder, "InstallationParams.xml"), config.Replace("http://localhost:8014/", pSite.Url));

            // The exit code is returned so that tests can compare it with FailState values cast to
            // int.
            return TestHost.Run("MSSQLLoader.exe", pArguments + " /EN /DownloadFolder \"" + m_DownloadFolder + "\"", m_DownloadFolder + "-run");
        }

        [Fact]
        public void SilentInstallRunsTheDownloadedSetupAddsTheFirewallRulesAndCreatesTheDatabaseAndUser()
        {
            using (var site = new TestSite(m_Setup))
            {
                // The C# literal yields /Password "p\"q", which command-line parsing turns into
                // p"q, and /DbUserPwd O'k holds a single quote; the logins below check that both
                // arrived intact.
                Assert.Equal((int)FailState.InstallationComplete, RunLoader(site, "/Install /Silent /Instance SILENT /Password \"p\\\"q\" /Db Sales /DbUser u1 /DbUserPwd \"O'k\""));
            }

            // Exactly one file matching SQLEXPR_*_ENU.exe must be in the download folder.
            Assert.Single(Directory.GetFiles(m_DownloadFolder, "SQLEXPR_*_ENU.exe"));
            Assert.True(new ManageDatabase().ConnectWithMSSQLAuthentication(Environment.MachineName + "\\SILENT", "sa", "p\"q"));
            Assert.True(File.Exists(Path.Combine(TestHost.InstanceFolder("SILENT"), "Sales.mdf")));
            Assert.True(new ManageDatabase().ConnectWithMSSQLAuthentication(Environment.MachineName + "\\SILENT", "u1", "O'k"));
            string[] firewall = File.ReadAllLines(Path.Combine(TestHost.StandInDir, "netsh.log"));
            // Single, so the instance's firewall rule must appear exactly once.
            Assert.Single(firewall, pLine => pLine.Contains("name=MSSQLSILENT dir=in action=allow"));
            Assert.Contains(firewall, pLine => pLine.EndsWith("name=SQLBrowser dir=in action=allow protocol=UDP localport=1434"));
        }

        /// <summary>
        /// The run as Program's /Silent starts it, in this process so that the message box of a
        /// setup that cannot start can be closed, against a stand-in folder without instances.
        /// </summary>
        [Fact]
        public void SilentInstallFailsWhenTheSetupCannotStartOrInstallsNothing()
        {
            // A folder with no instance folders; SQLSERVER_STANDIN_DIR points there until the
            // finally block restores it for the tests that follow.
            string root = TestHost.StandInDir + "-nosetup";
            string setup = Path.Combine(m_DownloadFolder, "SQLEXPR_ENU.exe");
            Directory.CreateDirectory(m_DownloadFolder);
            // ControlSystem's settings are static, so they are set here for the MsSqlLoader built
            // in this process.
            ControlSystem.Region = SqlLanguages.En;
            ControlSystem.Download32En = ControlSystem.Download64En = "http://127.0.0.1:9/SQLEXPR_ENU.exe";
            ControlSystem.TargetDirectoryPath = m_DownloadFolder;
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", root);

            try
            {
                // Text that cannot run as a program, so starting the setup fails and the loader
                // shows a message box, which CloseWindows closes.
                File.WriteAllText(setup, "not a program");
                var loader = new MsSqlLoader("NOSETUP", "pw", true);
                using (TestHost.CloseWindows())
                {
                    loader.DoProcess();
                }

                Assert.Equal(FailState.InstallationFailed, loader.State);
                // No netsh.log here means no firewall rule was added after the failed start.
                Assert.False(File.Exists(Path.Combine(root, "netsh.log")));

                // A script that starts but exits 1 without creating an instance; chmod +x makes it
                // executable.
                File.WriteAllText(setup, "#!/bin/sh\nexit 1\n");
                using (Process chmod = Process.Start("chmod", "+x \"" + setup + "\""))
                {
                    chmod.WaitForExit();
                }

                loader = new MsSqlLoader("NOSETUP", "pw", true);
                loader.DoProcess();
                // The setup ran but created nothing, and the state must still be
                // InstallationFailed.
                Assert.Equal(FailState.InstallationFailed, loader.State);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", TestHost.StandInDir);
            }
        }

        [Fact]
        public void SilentInstallOnAnInstalledInstanceSkipsTheSetupAndCreatesTheUser()
        {
            // Creates EXISTING with a one-byte Sales database before the loader runs.
            TestHost.Install("EXISTING", "pw", "Sales", new byte[] { 1 });

            // The site has no setup, so a download would end the run with DownloadFailed.
            using (var site = new TestSite(null))
            {
                // InstallationComplete from a site that has no setup shows that the download and
                // the setup were both skipped.
                Assert.Equal((int)FailState.InstallationComplete, RunLoader(site, "/Install /Silent /Instance EXISTING /Password pw /Db Sales /DbUser u /DbUserPwd w"));
            }

            Assert.True(new ManageDatabase().ConnectWithMSSQLAuthentication(Environment.MachineName + "\\EXISTING", "u", "w"));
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
                // Exit code DownloadFailed is expected, and afterwards no instance folder may
                // exist.
                Assert.Equal((int)FailState.DownloadFailed, RunLoader(site, "/Install /Silent /Instance MISSING /Password pw"));
            }

            Assert.False(Directory.Exists(TestHost.InstanceFolder("MISSING")));
        }

        [Fact]
        public void BackupWritesTheDatabaseToTheFile()
        {
            // Seven distinct bytes, so the backup file must match them exactly.
            var content = new byte[] { 7, 6, 5, 4, 3, 2, 1 };
            TestHost.Install("JOBBACKUP", "pw", "Sales", content);
            string file = Path.Combine(Path.GetTempPath(), "backup-" + Guid.NewGuid().ToString("N") + ".bak");

            // The loader then shows its result in a message box, which the test closes.
            using (Process loader = TestHost.Start("MSSQLLoader.exe", "/Backup /Instance JOBBACKUP /DbUser sa /DbUserPwd pw /FilePath \"" + file + "\" /Db Sales"))
            {
                // Polls up to 600 × 100 ms = 60 s until the backup file exists with all 7 bytes;
                // the loader is then killed while it waits on its message box.
                for (int i = 0; i < 600 && !(File.Exists(file) && new System.IO.FileInfo(file).Length == content.Length); i++)
                {
                    Thread.Sleep(100);
                }

                loader.Kill();
            }

            Assert.Equal(content, File.ReadAllBytes(file));
        }

        [Fact]
        public void RestoreReplacesTheDatabaseWithTheBackupAndDisablesSa()
        {
            // The returned string serves as the server name for the logins below.
            string instance = TestHost.Install("JOBRESTORE", "pw", "Sales", new byte[] { 1, 2, 3 });
            string file = Path.Combine(Path.GetTempPath(), "restore-" + Guid.NewGuid().ToString("N") + ".bak");
            // Two bytes, unlike the three-byte database, so the check at the end shows that the
            // restore replaced it.
            File.WriteAllBytes(file, new byte[] { 9, 8 });

            // sa is disabled last, just before the result's message box, which the test closes.
            using (Process loader = TestHost.Start("MSSQLLoader.exe", "/Restore /Instance JOBRESTORE /Password pw /FilePath \"" + file + "\" /Db Sales"))
            {
                // Polls up to 60 s while sa can still log in; once it cannot, the last step has
                // run and the loader is killed.
                for (int i = 0; i < 600 && new ManageDatabase().ConnectWithMSSQLAuthentication(instance, "sa", "pw"); i++)
                {
                    Thread.Sleep(100);
                }

                loader.Kill();
            }

            Assert.Equal(new byte[] { 9, 8 }, File.ReadAllBytes(Path.Combine(TestHost.InstanceFolder("JOBRESTORE"), "Sales.mdf")));
            Assert.False(new ManageDatabase().ConnectWithMSSQLAuthentication(instance, "sa", "pw"));
        }

        [Fact]
        public void InstallWizardDownloadsAndRunsTheSetupAfterTheLicenceIsAccepted()
        {
            using (var site = new TestSite(m_Setup, 1000))
            {
                // Passes the site URL, so the wizard installs with the sa password pw set in
                // RunWizardInDomain.
                AppDomain domain = RunWizard("WIZARDINSTALL", site.Url);

                // The downloaded name comes from the Download32En and Download64En URLs set in
                // RunWizardInDomain.
                Assert.True(File.Exists(Path.Combine(m_DownloadFolder, "SQLEXPR_ENU.exe")));
                Assert.True(new ManageDatabase().ConnectWithMSSQLAuthentication(Environment.MachineName + "\\WIZARDINSTALL", "sa", "pw"));
                Assert.Contains("name=MSSQLWIZARDINSTALL", File.ReadAllText(Path.Combine(TestHost.StandInDir, "netsh.log")));
                // Results come back through the domain's data, which RunWizardInDomain sets.
                Assert.Equal(true, domain.GetData("isFinishShown"));
                Assert.Equal(FailState.InstallationComplete, domain.GetData("state"));
            }
        }

        [Fact]
        public void UninstallWizardRunsToTheFinishPage()
        {
            TestHost.Install("WIZARD", "pw");
            Directory.CreateDirectory(m_DownloadFolder);
            // The setup is placed in the download folder beforehand, because the uninstall runs
            // without a site.
            File.WriteAllBytes(Path.Combine(m_DownloadFolder, "SQLEXPR_ENU.exe"), m_Setup);

            AppDomain domain = RunWizard("WIZARD", null);

            Assert.Equal(true, domain.GetData("isFinishShown"));
            Assert.Equal(FailState.InstallationComplete, domain.GetData("state"));
            Assert.False(Directory.Exists(TestHost.InstanceFolder("WIZARD")));
        }

        /// <summary>
        /// Runs the wizard for an install from the site, or for an uninstall without one. Its
        /// loader's settings are static, so it runs in a domain of its own.
        /// </summary>
        private AppDomain RunWizard(string pInstance, string pSiteUrl)
        {
            // Created with this domain's setup information, so it loads the same assemblies;
            // values go in and results come out through SetData and GetData.
            AppDomain domain = AppDomain.CreateDomain(pInstance, null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("instance", pInstance);
            domain.SetData("url", pSiteUrl);
            domain.SetData("folder", m_DownloadFolder);
            // The callback is a static method, so no instance of this class has to cross into the
            // other domain.
            domain.DoCallBack(RunWizardInDomain);
            return domain;
        }

        /// <summary>
        /// Opens the wizard as Program does and goes through it as a user: Next on the info page,
        /// the licence accepted, and closes it on the finish page.
        /// </summary>
        private static void RunWizardInDomain()
        {
            AppDomain current = AppDomain.CurrentDomain;
            // These static fields belong to the new domain, so each wizard run starts from its own
            // values.
            ControlSystem.MsSqlVersion = "2014";
            ControlSystem.Region = SqlLanguages.En;
            string siteUrl = (string)current.GetData("url");
            // Both bitness choices get the same URL, ending in SQLEXPR_ENU.exe.
            ControlSystem.Download32En = ControlSystem.Download64En = (siteUrl ?? "http://127.0.0.1:9/") + "SQLEXPR_ENU.exe";
            ControlSystem.TargetDirectoryPath = (string)current.GetData("folder");
            // Relative paths, such as the licence file names below, then resolve against the build
            // folder.
            Environment.CurrentDirectory = current.BaseDirectory;
            string instance = (string)current.GetData("instance");
            // Without a site URL, the constructor without a password is used, for the uninstall.
            MsSqlLoader loader = siteUrl == null ? new MsSqlLoader(instance, false) : new MsSqlLoader(instance, "pw", false);

            // Windows Forms needs an STA thread running its own message loop, so the wizard runs
            // on a new thread rather than on the callback's.
            var thread = new Thread(() =>
            {
                var viewer = new DownloadViewer(loader, instance, "License_DE.rtf", "License_EN.rtf");
                var next = (Button)viewer.Controls.Find("nextButton", true)[0];
                Control licence = viewer.Controls.Find("wizardPageLicence", true)[0];
                Control finish = viewer.Controls.Find("wizardPageFinish", true)[0];
                // Next is clicked as soon as the viewer is first shown, which leaves the info
                // page.
                viewer.Shown += (pSender, pArgs) => next.PerformClick();
                // BeginInvoke runs the accept and Next only after the page change that raised
                // VisibleChanged has finished.
                licence.VisibleChanged += (pSender, pArgs) => viewer.BeginInvoke(new Action(() =>
                {
                    if (licence.Visible)
                    {
                        ((CheckBox)viewer.Controls.Find("licenseAcceptChBx", true)[0]).Checked = true;
                        next.PerformClick();
                    }
                }));
                // True only while the finish page is visible inside a visible viewer.
                finish.VisibleChanged += (pSender, pArgs) => current.SetData("isFinishShown", finish.Visible && viewer.Visible);
                // Checks every 100 ms for the finish page, then closes the viewer, which ends
                // Application.Run and with it the thread.
                var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
                timer.Tick += (pSender, pArgs) =>
                {
                    if (true.Equals(current.GetData("isFinishShown")))
                    {
                        timer.Stop();
                        viewer.Close();
                    }
                };
                Application.Run(viewer);
            });
            // Background, so a wizard that never reaches the finish page cannot keep the test
            // process alive.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits at most 60 s; the loader's state is recorded whether or not the thread has
            // ended.
            thread.Join(60000);
            current.SetData("state", loader.State);
        }
    }
}
