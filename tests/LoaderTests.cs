/*
 * Tests the loader's config parsing, its choice of download by region and bitness, its check of
 * installed instances, and exit codes of MSSQLLoader.exe run under mono through TestHost.
 * ControlSystem's Region and download fields are static, so each test sets them before reading
 * results. The instance check points SQLSERVER_STANDIN_DIR at a folder of its own.
 */
using System;
using System.IO;
using MSSQLLoader;
using MSSQLLoader.Config;
using Xunit;

namespace Tests
{
    public class LoaderTests
    {
        private static string ShippedConfig()
        {
            return File.ReadAllText(Path.Combine(TestHost.Dir, "mssqlinstall", "2014", "InstallationParams.xml"));
        }

        [Fact]
        public void ConfigRules()
        {
            Assert.True(MsSqlLoaderConfigParser.ParseConfigFile(ShippedConfig()).IsValid);

            // A truncated document must still give back a config object that is only marked
            // invalid.
            MsSqlConfig malformed = MsSqlLoaderConfigParser.ParseConfigFile("<MSSQLInstallerOptions><Install");
            Assert.NotNull(malformed);
            Assert.False(malformed.IsValid);

            // Blanking the shipped download URL must fail validation, and so must dropping the
            // instance name below.
            Assert.False(MsSqlLoaderConfigParser.ParseConfigFile(ShippedConfig().Replace("http://localhost:8014/SQLEXPR_x64_ENU.exe", " ")).IsValid);
            Assert.False(MsSqlLoaderConfigParser.ParseConfigFile(ShippedConfig().Replace("<DatabaseInstanceName>SQLEXPRESS</DatabaseInstanceName>", string.Empty)).IsValid);
        }

        [Fact]
        public void DownloadUrlAndInstallerFileNameFollowRegion()
        {
            ControlSystem.Download32De = "http://site/de/x86/SQLEXPR_x86_DEU.exe";
            ControlSystem.Download64De = "http://site/de/x64/SQLEXPR_x64_DEU.exe";
            ControlSystem.Download32En = "http://site/en/x86/SQLEXPR_x86_ENU.exe";
            ControlSystem.Download64En = "http://site/en/x64/SQLEXPR_x64_ENU.exe";
            // GetDownloadUrl is expected to pick the 32- or 64-bit field by the OS. For example, a
            // 64-bit machine with region De expects Download64De.
            string bitness = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            ControlSystem.Region = SqlLanguages.De;
            Assert.Equal("http://site/de/" + bitness + "/SQLEXPR_" + bitness + "_DEU.exe", ControlSystem.GetDownloadUrl());
            Assert.Equal("SQLEXPR_" + bitness + "_DEU.exe", ControlSystem.InstallerFileName);

            // InstallerFileName must follow a Region change without another GetDownloadUrl call.
            ControlSystem.Region = SqlLanguages.En;
            Assert.Equal("SQLEXPR_" + bitness + "_ENU.exe", ControlSystem.InstallerFileName);
        }

        [Fact]
        public void InstanceCheckAnswersFromTheServicesOfTheInstances()
        {
            // Instances that other tests made under StandInDir must not count; the finally block
            // restores the shared value.
            string root = TestHost.StandInDir + "-check";
            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", root);

            try
            {
                // No instance folder gives InstallAll, another instance's folder gives
                // InstallInstace, and CHECK's own folder gives InstallNone.
                Assert.Equal(CheckedState.InstallAll, new ControlMsSql("CHECK").ControlIsMsSql());

                Directory.CreateDirectory(Path.Combine(root, "OTHER"));
                Assert.Equal(CheckedState.InstallInstace, new ControlMsSql("CHECK").ControlIsMsSql());

                Directory.CreateDirectory(Path.Combine(root, "CHECK"));
                Assert.Equal(CheckedState.InstallNone, new ControlMsSql("CHECK").ControlIsMsSql());
            }
            finally
            {
                Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", TestHost.StandInDir);
            }
        }

        [Fact]
        public void UnreadableConfigExitsWithMinusOne()
        {
            // No config exists for version 1999. The loader's -1 arrives as 255 because the exit
            // code is read as one byte.
            Assert.Equal(255, TestHost.Run("MSSQLLoader.exe", "/Version 1999"));
        }

        [Fact]
        public void UninstallWithoutInstanceExitsWithWrongParameter()
        {
            Assert.Equal((int)FailState.WrongParameter, TestHost.Run("MSSQLLoader.exe", "/Uninstall"));
        }
    }
}
