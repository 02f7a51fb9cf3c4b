using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-in SQL Server of the whole test run: a temporary SQLSERVER_STANDIN_DIR, and
    /// instances made by the stand-in setup as the README makes them.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly string StandInDir = Path.Combine(Path.GetTempPath(), "standin-tests-" + Guid.NewGuid().ToString("N"));

        static TestHost()
        {
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", StandInDir);
        }

        public static string InstanceFolder(string pInstance)
        {
            return Path.Combine(StandInDir, pInstance.ToUpperInvariant());
        }

        /// <summary>
        /// Runs a program with mono in a folder and gives its exit code.
        /// </summary>
        public static int Run(string pExe, string pArguments, string pWorkingDirectory = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, pExe) + "\" " + pArguments)
            {
                UseShellExecute = false,
                WorkingDirectory = pWorkingDirectory ?? Dir
            };
            info.EnvironmentVariables["SQLSERVER_STANDIN_DIR"] = StandInDir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";

            using (Process process = Process.Start(info))
            {
                Assert.True(process.WaitForExit(120000), pExe + " did not end");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Installs a stand-in instance with sa's password and a database file; gives
        /// MACHINE\INSTANCE.
        /// </summary>
        public static string Install(string pInstance, string pSaPassword, string pDatabase = null, byte[] pContent = null)
        {
            Assert.Equal(0, Run("SqlSetup.exe", "/ACTION=Install /INSTANCENAME=\"" + pInstance + "\" /SAPWD=\"" + pSaPassword + "\""));

            if (pDatabase != null)
            {
                File.WriteAllBytes(Path.Combine(InstanceFolder(pInstance), pDatabase + ".mdf"), pContent);
            }

            return Environment.MachineName + "\\" + pInstance;
        }
    }
}
