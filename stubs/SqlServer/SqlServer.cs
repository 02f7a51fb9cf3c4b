// Stand-in for SQL Server's network side on the stand-in instances of stubs/Smo/StandInStore.cs:
// the SQL Server Browser on UDP 1434, which names TCP port 1433 for an instance whose folder
// exists, and TDS on TCP 1433 for every instance (see TdsConnection). It serves until it is ended.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.SqlServer.Management.Smo;

namespace SqlServer
{
    internal static class SqlServer
    {
        #region Fields

        private const int cBrowserPort = 1434;
        private const int cTdsPort = 1433;

        #endregion

        #region Methods

        private static int Main()
        {
            UdpClient browser;
            TcpListener listener;

            try
            {
                browser = new UdpClient(cBrowserPort);
                listener = new TcpListener(IPAddress.Any, cTdsPort);
                listener.Start();
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("The stand-in SQL Server cannot use UDP port {0} and TCP port {1}: {2}", cBrowserPort, cTdsPort, ex.Message);
                return 1;
            }

            new Thread(() => Browse(browser)) { IsBackground = true }.Start();

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsConnection(client).Serve()) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers the Browser's request for one instance (byte 4, the name, byte 0) with the TCP
        /// port, when the instance's folder exists; other requests get no answer.
        /// </summary>
        private static void Browse(UdpClient pBrowser)
        {
            while (true)
            {
                var sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = pBrowser.Receive(ref sender);

                if (request.Length < 2 || request[0] != 4)
                {
                    continue;
                }

                string instance = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                string folder = StandInStore.InstanceFolder(instance);

                if (instance.Length > 0 && Directory.Exists(folder))
                {
                    byte[] text = Encoding.ASCII.GetBytes(string.Format("ServerName;{0};InstanceName;{1};IsClustered;No;Version;11.0.2100.60;tcp;{2};;", Environment.MachineName, Path.GetFileName(folder), cTdsPort));
                    var answer = new byte[3 + text.Length];
                    answer[0] = 5;
                    answer[1] = (byte)text.Length;
                    answer[2] = (byte)(text.Length >> 8);
                    text.CopyTo(answer, 3);
                    pBrowser.Send(answer, answer.Length, sender);
                }
            }
        }

        #endregion
    }
}
