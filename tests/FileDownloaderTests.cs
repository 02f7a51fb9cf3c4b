/*
 * Tests FileDownloader against a local TestSite. Each test starts one download of setup.exe into
 * its own temporary folder and learns how it ended through the static ProgressChangedData event.
 * The handler keeps the last event and sets m_Ended on a Fail state or at 100 percent. A test
 * waits on m_Ended and then checks m_LastEvent and the file on disk. Because the event is static,
 * the constructor subscribes this instance's handler and Dispose removes it again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MSSQLLoader;
using Xunit;

namespace Tests
{
    public class FileDownloaderTests : IDisposable
    {
        /// <summary>
        /// 40000 bytes counting 0 to 255 over and over (byte 300 is 44), so a truncated or shifted
        /// copy does not compare equal.
        /// </summary>
        private static readonly byte[] m_Content = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "download-" + Guid.NewGuid().ToString("N"));
        private readonly ManualResetEvent m_Ended = new ManualResetEvent(false);
        private MsSqlLoaderProgressChangedEventArgs m_LastEvent;

        public FileDownloaderTests()
        {
            FileDownloader.ProgressChangedData += OnProgress;
        }

        public void Dispose()
        {
            FileDownloader.ProgressChangedData -= OnProgress;
        }

        private void OnProgress(object pSender, MsSqlLoaderProgressChangedEventArgs pArgs)
        {
            m_LastEvent = pArgs;
            if (pArgs.State == MssqlLoaderState.Fail || pArgs.ProgressPercentage == 100)
            {
                m_Ended.Set();
            }
        }

        private FileDownloader StartDownload(TestSite pSite)
        {
            var downloader = new FileDownloader(true) { LocalDirectory = m_Folder };
            // Qualified because System.IO, also imported, has a FileInfo as well.
            downloader.Files.Add(new MSSQLLoader.FileInfo(pSite.Url + "setup.exe", "setup.exe"));
            downloader.Start();
            return downloader;
        }

        [Fact]
        public void DownloadEndsWithAHundredPercentAndTheServedBytes()
        {
            using (var site = new TestSite(m_Content))
            {
                StartDownload(site);

                Assert.True(m_Ended.WaitOne(30000));
                Assert.Equal(MssqlLoaderState.Downloading, m_LastEvent.State);
                Assert.Equal(100, m_LastEvent.ProgressPercentage);
                Assert.Equal(m_Content, File.ReadAllBytes(Path.Combine(m_Folder, "setup.exe")));
            }
        }

        [Fact]
        public void NotFoundRaisesFailAndLeavesNoFile()
        {
            using (var site = new TestSite(null))
            {
                StartDownload(site);

                Assert.True(m_Ended.WaitOne(30000));
                Assert.Equal(MssqlLoaderState.Fail, m_LastEvent.State);
                Assert.False(File.Exists(Path.Combine(m_Folder, "setup.exe")));
            }
        }

        [Fact]
        public void StopDuringASlowTransferLeavesNoFile()
        {
            using (var site = new TestSite(m_Content, 1000))
            {
                FileDownloader downloader = StartDownload(site);
                string file = Path.Combine(m_Folder, "setup.exe");
                // Waits at most 200 × 25 ms = 5 s for the file to appear, the sign that the
                // transfer has begun.
                for (int i = 0; i < 200 && !File.Exists(file); i++)
                {
                    Thread.Sleep(25);
                }

                Assert.True(downloader.CanStop);
                // The test counts on the transfer still running at this point, as CanStop asserts.
                downloader.Stop(true);

                Assert.False(File.Exists(file));
                // After Stop, neither 100 percent nor Fail may be reported within half a second.
                Assert.False(m_Ended.WaitOne(500));
            }
        }
    }
}
