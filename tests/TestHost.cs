using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The stand-in SQL Server of the whole test run: a temporary SQLSERVER_STANDIN_DIR, its
    /// network side (stubs/SqlServer) until the run ends, and instances made by the stand-in setup
    /// as the README makes them.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static readonly string StandInDir = Path.Combine(Path.GetTempPath(), "standin-tests-" + Process.GetCurrentProcess().Id);

        /// <summary>
        /// The wizard tests' domains share this process: only the first domain starts the server.
        /// </summary>
        static TestHost()
        {
            if (Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR") == StandInDir)
            {
                return;
            }

            Environment.SetEnvironmentVariable("SQLSERVER_STANDIN_DIR", StandInDir);
            Process server = Start("SqlServer.exe", string.Empty);
            AppDomain.CurrentDomain.DomainUnload += (pSender, pArgs) => server.Kill();

            for (int i = 0; i < 100 && !server.HasExited && !IsListening(1433); i++)
            {
                Thread.Sleep(100);
            }

            Assert.False(server.HasExited, "The stand-in SQL Server ended; are its ports taken?");
        }

        private static bool IsListening(int pPort)
        {
            try
            {
                using (new TcpClient("127.0.0.1", pPort))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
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
            using (Process process = Start(pExe, pArguments, pWorkingDirectory))
            {
                Assert.True(process.WaitForExit(120000), pExe + " did not end");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts a program with mono in a folder.
        /// </summary>
        public static Process Start(string pExe, string pArguments, string pWorkingDirectory = null)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, pExe) + "\" " + pArguments)
            {
                UseShellExecute = false,
                WorkingDirectory = pWorkingDirectory ?? Dir
            };
            info.EnvironmentVariables["SQLSERVER_STANDIN_DIR"] = StandInDir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";

            return Process.Start(info);
        }

        /// <summary>
        /// Closes this process's windows every half second until it is disposed, such as a
        /// message box that a call shows on the test's thread.
        /// </summary>
        public static IDisposable CloseWindows()
        {
            return new System.Threading.Timer(pState =>
            {
                try
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(pForm => pForm.IsHandleCreated).ToArray())
                    {
                        form.BeginInvoke(new Action(form.Close));
                    }
                }
                catch (InvalidOperationException)
                {
                    // A window opened or closed meanwhile; the next turn sees it.
                }
            }, null, 500, 500);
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

    /// <summary>
    /// A download site of the test on 127.0.0.1: it serves the content under any name ending in
    /// .exe, a chunk every 50 ms when chunked, and answers 404 to everything without content.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly byte[] m_Content;
        private readonly int m_ChunkSize;

        public TestSite(byte[] pContent, int pChunkSize = int.MaxValue)
        {
            m_Content = pContent;
            m_ChunkSize = pChunkSize;
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)portFinder.LocalEndpoint).Port + "/";
            portFinder.Stop();
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        private void Serve()
        {
            while (m_Listener.IsListening)
            {
                try
                {
                    HttpListenerContext context = m_Listener.GetContext();
                    ThreadPool.QueueUserWorkItem(pState => Answer(context));
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Answer(HttpListenerContext pContext)
        {
            try
            {
                if (m_Content == null || !pContext.Request.Url.AbsolutePath.EndsWith(".exe"))
                {
                    pContext.Response.StatusCode = 404;
                }
                else
                {
                    pContext.Response.ContentLength64 = m_Content.Length;

                    for (int sent = 0; pContext.Request.HttpMethod == "GET" && sent < m_Content.Length; sent += m_ChunkSize)
                    {
                        pContext.Response.OutputStream.Write(m_Content, sent, Math.Min(m_ChunkSize, m_Content.Length - sent));
                        pContext.Response.OutputStream.Flush();
                        Thread.Sleep(m_ChunkSize < m_Content.Length ? 50 : 0);
                    }
                }

                pContext.Response.Close();
            }
            catch (Exception)
            {
                // The client went away, as Stop does.
            }
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
