using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace MSSQLLoader
{
    /// <summary>
    /// Settings of the run that Main takes from the config and the command line, and the system
    /// calls they lead to.
    /// </summary>
    public static class ControlSystem
    {
        #region Properties

        static ControlSystem()
        {
            TargetDirectoryPath = Path.GetTempPath();
            CommandLineParameterDictionary = new Dictionary<string, string>();
        }

        /// <summary>
        /// Picks the folder mssqlinstall\{MsSqlVersion}.
        /// </summary>
        public static string MsSqlVersion { get; set; }

        /// <summary>
        /// Where the installer is saved and started from; the temp folder until Main sets another.
        /// </summary>
        public static string TargetDirectoryPath { get; set; }

        public static string Download32De { get; set; }

        public static string Download64De { get; set; }

        public static string Download32En { get; set; }

        public static string Download64En { get; set; }

        public static SqlLanguages Region { get; set; }

        /// <summary>
        /// The install parameters in effect, listed on the finish page.
        /// </summary>
        public static Dictionary<string, string> CommandLineParameterDictionary { get; private set; }

        /// <summary>
        /// The file name in GetDownloadUrl's URL; the installer is saved and started under it.
        /// </summary>
        public static string InstallerFileName
        {
            get
            {
                string url = GetDownloadUrl().Split('?')[0];
                return url.Substring(url.LastIndexOf('/') + 1);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// De when the UI culture's language is German, else En.
        /// </summary>
        public static SqlLanguages DiscoverRegion()
        {
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? SqlLanguages.De : SqlLanguages.En;
        }

        /// <summary>
        /// The download URL for Region and the operating system's bitness.
        /// </summary>
        public static string GetDownloadUrl()
        {
            if (Region == SqlLanguages.De)
            {
                return Environment.Is64BitOperatingSystem ? Download64De : Download32De;
            }

            return Environment.Is64BitOperatingSystem ? Download64En : Download32En;
        }

        /// <summary>
        /// Runs netsh with the arguments, waits for it and logs its output and exit code.
        /// </summary>
        public static void PerformNetShell(string pArguments)
        {
            LogWriter.Instance.WriteMessage("netsh " + pArguments);

            var processStartInfo = new ProcessStartInfo("netsh", pArguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    LogWriter.Instance.WriteMessage(output.Trim());
                    LogWriter.Instance.WriteMessage(string.Format(CultureInfo.InvariantCulture, "netsh exit code: {0}", process.ExitCode));
                }
            }
            catch (Win32Exception ex)
            {
                LogWriter.Instance.WriteError(ex.Message);
            }
        }

        #endregion
    }
}
