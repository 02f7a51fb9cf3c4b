using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MSSQLLoader
{
    /// <summary>
    /// Appends time-stamped lines to MSSQLLoader.log in the temp folder. One instance per process;
    /// the setup's output is logged from the install thread, so writes are serialized.
    /// </summary>
    public sealed class LogWriter
    {
        #region Fields

        private static readonly LogWriter m_Instance = new LogWriter();
        private readonly object m_Lock = new object();
        private readonly string m_LogFilePath = Path.Combine(Path.GetTempPath(), "MSSQLLoader.log");

        #endregion

        private LogWriter()
        {
        }

        public static LogWriter Instance
        {
            get { return m_Instance; }
        }

        #region Write

        public void WriteMessage(string pMessage)
        {
            Write("INFO", pMessage);
        }

        public void WriteWarning(string pMessage)
        {
            Write("WARNING", pMessage);
        }

        public void WriteError(string pMessage)
        {
            Write("ERROR", pMessage);
        }

        private void Write(string pLevel, string pMessage)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, pLevel, pMessage, Environment.NewLine);

            lock (m_Lock)
            {
                // Other loader processes may append to the same file at the same time.
                using (var stream = new FileStream(m_LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(line);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        #endregion
    }
}
