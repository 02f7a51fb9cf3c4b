/*
 * Runs a download session that Start begins, Pause and Resume suspend and Stop ends, with the work
 * done on its own background thread. The controlling thread and the download thread share the
 * volatile flags, the current request and the partial file path. With progress support, HEAD
 * requests first sum the file sizes, and each file is then streamed to disk in 8 KB reads. The
 * progress arguments are built from the running byte count and a stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace MSSQLLoader
{
    /// <summary>
    /// Downloads Files one after another into LocalDirectory on a background thread. Progress, the
    /// end (100 percent) and a failure (State Fail) are raised through the static
    /// ProgressChangedData, on the thread that called Start when it has a synchronization context
    /// (the wizard's UI thread), else on the download thread.
    /// </summary>
    public class FileDownloader
    {
        #region Fields

        private const int cBufferSize = 8192;
        private const int cProgressIntervalMs = 100; // time between two progress events
        /// <summary>
        /// Converts byte counts to MB for the event, e.g. 1572864 bytes gives 1.5.
        /// </summary>
        private const double cBytesPerMb = 1024 * 1024;

        /// <summary>
        /// When false, totalBytes stays 0, so the percentage reads 0 until the final 100.
        /// </summary>
        private readonly bool m_SupportsProgress;
        /// <summary>
        /// Starts signaled so reads do not block; Pause resets it and Resume or Stop sets it again.
        /// </summary>
        private readonly ManualResetEvent m_ResumeEvent = new ManualResetEvent(true);
        /// <summary>
        /// Files fully written in this run, which Stop deletes only when asked.
        /// </summary>
        private readonly List<string> m_CompletedFiles = new List<string>();
        /// <summary>
        /// Measures transfer time for the speed and is held while paused.
        /// </summary>
        private readonly Stopwatch m_Watch = new Stopwatch();
        private SynchronizationContext m_Context;
        private Thread m_Thread;
        /// <summary>
        /// Volatile so that Stop, on another thread, sees the current request and can abort it.
        /// </summary>
        private volatile WebRequest m_Request;
        /// <summary>
        /// Path of the file being written; null between files and after completion.
        /// </summary>
        private volatile string m_PartialFile;
        private volatile bool m_IsBusy;
        private volatile bool m_IsPaused;
        private volatile bool m_IsStopping;

        #endregion

        #region Constructor, properties and event

        /// <summary>
        /// With progress support the sizes are read first, so the percentage is over all bytes.
        /// </summary>
        public FileDownloader(bool pSupportsProgress)
        {
            m_SupportsProgress = pSupportsProgress;
            Files = new List<FileInfo>();
        }

        /// <summary>
        /// Download progress, and the loader's stages that Installing and Uninstalling report.
        /// </summary>
        public static event EventHandler<MsSqlLoaderProgressChangedEventArgs> ProgressChangedData;

        public List<FileInfo> Files { get; private set; }

        public string LocalDirectory { get; set; }

        public bool CanPause
        {
            get { return m_IsBusy && !m_IsPaused; }
        }

        public bool CanResume
        {
            get { return m_IsBusy && m_IsPaused; }
        }

        public bool CanStop
        {
            get { return m_IsBusy; }
        }

        public static void OnProgressChanged(object pSender, MsSqlLoaderProgressChangedEventArgs pArgs)
        {
            // The local copy keeps a handler that unsubscribes between the check and the call from
            // leaving a null delegate.
            EventHandler<MsSqlLoaderProgressChangedEventArgs> handler = ProgressChangedData;

            if (handler != null)
            {
                handler(pSender, pArgs);
            }
        }

        #endregion

        #region Control

        public void Start()
        {
            // Captured before the thread starts, so events reach the calling thread's context.
            m_Context = SynchronizationContext.Current;
            m_CompletedFiles.Clear();
            m_IsStopping = false;
            m_IsPaused = false;
            // Clears any pause left over from an earlier run.
            m_ResumeEvent.Set();
            m_IsBusy = true;
            // A background thread does not keep the process alive at exit.
            m_Thread = new Thread(Download) { IsBackground = true };
            m_Thread.Start();
        }

        public void Pause()
        {
            m_IsPaused = true;
            m_ResumeEvent.Reset();
        }

        public void Resume()
        {
            m_IsPaused = false;
            m_ResumeEvent.Set();
        }

        /// <summary>
        /// Ends the download and deletes the partial file, and the completed ones when asked.
        /// </summary>
        public void Stop(bool pDeleteCompletedFiles)
        {
            // The flag is set before the event, so the woken thread sees it and WaitWhilePaused
            // returns false.
            m_IsStopping = true;
            m_ResumeEvent.Set();

            WebRequest request = m_Request;
            if (request != null)
            {
                // Aborting makes a blocked GetResponse or Read throw; Download catches this and
                // returns quietly because m_IsStopping is set.
                request.Abort();
            }

            // A handler that runs on the download thread (no context) and calls Stop would
            // deadlock if it joined its own thread.
            if (m_Thread != null && m_Thread != Thread.CurrentThread)
            {
                m_Thread.Join();
            }

            m_IsBusy = false;
            DeletePartialFile();

            if (pDeleteCompletedFiles)
            {
                m_CompletedFiles.ForEach(File.Delete);
                m_CompletedFiles.Clear();
            }
        }

        #endregion

        #region Download thread

        private void Download()
        {
            try
            {
                long totalBytes = 0;

                if (m_SupportsProgress)
                {
                    // A failing HEAD request ends the whole download through the catch block with
                    // State Fail.
                    Files.ForEach(pFile => totalBytes += GetFileSize(pFile.Path));
                }

                Directory.CreateDirectory(LocalDirectory);
                long receivedBytes = 0;
                long lastEventMs = 0;
                m_Watch.Restart();

                foreach (FileInfo file in Files)
                {
                    // FileMode.Create overwrites an earlier file of the same name.
                    m_PartialFile = Path.Combine(LocalDirectory, file.Name);
                    m_Request = WebRequest.Create(file.Path);

                    using (WebResponse response = m_Request.GetResponse())
                    using (Stream source = response.GetResponseStream())
                    using (var target = new FileStream(m_PartialFile, FileMode.Create))
                    {
                        var buffer = new byte[cBufferSize];
                        int count;

                        // The pause check before every read makes Pause take effect within one
                        // buffer; false ends the loop early.
                        while (WaitWhilePaused() && (count = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            target.Write(buffer, 0, count);
                            receivedBytes += count;

                            // At most one event per interval, whatever the read rate.
                            if (m_Watch.ElapsedMilliseconds - lastEventMs >= cProgressIntervalMs)
                            {
                                lastEventMs = m_Watch.ElapsedMilliseconds;
                                // 100 percent is raised only once all files are complete.
                                int percent = totalBytes > 0 ? (int)Math.Min(99, receivedBytes * 100 / totalBytes) : 0;
                                // E.g. 52428800 of 209715200 bytes gives 25.
                                RaiseProgress(percent, totalBytes, receivedBytes);
                            }
                        }
                    }

                    // A stopped file is not recorded as completed; Stop deletes it as the partial
                    // file.
                    if (m_IsStopping)
                    {
                        return;
                    }

                    m_CompletedFiles.Add(m_PartialFile);
                    m_PartialFile = null;
                }

                m_IsBusy = false;
                // When sizes are unknown (total 0), the received count stands in as the total, so
                // the final event shows matching sizes and no time left.
                RaiseProgress(100, Math.Max(totalBytes, receivedBytes), receivedBytes);
            }
            catch (Exception ex)
            {
                // A stopped download ends quietly; Stop deletes its files.
                if (m_IsStopping)
                {
                    return;
                }

                LogWriter.Instance.WriteError(string.Format(System.Globalization.CultureInfo.CurrentCulture, "Download failed: {0}", ex.Message));
                // Only the unfinished file is removed; completed files stay.
                DeletePartialFile();
                m_IsBusy = false;
                // These arguments carry percent 0, so listeners must check State rather than the
                // percentage.
                Raise(new MsSqlLoaderProgressChangedEventArgs(MssqlLoaderState.Fail));
            }
        }

        /// <summary>
        /// Blocks while paused, with the clock held; false once Stop was called.
        /// </summary>
        private bool WaitWhilePaused()
        {
            if (m_IsPaused)
            {
                // Stopping the clock keeps the pause time out of the speed.
                m_Watch.Stop();
                m_ResumeEvent.WaitOne();
                m_Watch.Start();
            }

            return !m_IsStopping;
        }

        private static long GetFileSize(string pUrl)
        {
            WebRequest request = WebRequest.Create(pUrl);
            request.Method = "HEAD";

            using (WebResponse response = request.GetResponse())
            {
                // ContentLength is -1 when the server gives no size, so such a file adds 0.
                return Math.Max(0, response.ContentLength);
            }
        }

        private void DeletePartialFile()
        {
            string partialFile = m_PartialFile;
            // Cleared before deleting, so the download thread and Stop do not both act on the same
            // path.
            m_PartialFile = null;

            if (partialFile != null)
            {
                File.Delete(partialFile);
            }
        }

        private void RaiseProgress(int pPercent, long pTotalBytes, long pReceivedBytes)
        {
            // The minimum avoids dividing by zero on the first event.
            double seconds = Math.Max(m_Watch.Elapsed.TotalSeconds, 0.001);
            double bytesPerSecond = pReceivedBytes / seconds;
            // E.g. 100 MB total and 40 MB received in 20 s is 2 MB/s, which leaves 30 s.
            double secondsLeft = bytesPerSecond > 0 ? Math.Max(0, pTotalBytes - pReceivedBytes) / bytesPerSecond : 0;

            // Speed is passed in KB/s with one decimal.
            Raise(new MsSqlLoaderProgressChangedEventArgs(pPercent, Math.Round(pTotalBytes / cBytesPerMb, 2), Math.Round(pReceivedBytes / cBytesPerMb, 2), Math.Round(bytesPerSecond / 1024, 1), secondsLeft));
        }

        private void Raise(MsSqlLoaderProgressChangedEventArgs pArgs)
        {
            if (m_Context != null)
            {
                // Post is asynchronous, so the download thread does not wait for the handlers.
                m_Context.Post(pState => OnProgressChanged(this, pArgs), null);
            }
            else
            {
                OnProgressChanged(this, pArgs);
            }
        }

        #endregion
    }
}
