// Stand-in for SMO's Microsoft.SqlServer.Management.Common: a connection to a stand-in instance
// (see StandInStore). It opens when the instance folder exists and, with a login, the password is
// the one stored for that login and the login is not disabled; it runs only the statements that
// ManageDatabase.Restore sends.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Smo;

namespace Microsoft.SqlServer.Management.Common
{
    /// <summary>
    /// Thrown when a connection cannot be opened or a statement fails.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(string pMessage) : base(pMessage)
        {
        }
    }

    /// <summary>
    /// A connection to MACHINE\INSTANCE, with a SQL login or, without one, Windows authentication.
    /// </summary>
    public class ServerConnection
    {
        #region Fields

        private static readonly Regex m_AlterDatabase = new Regex(@"^\s*ALTER\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]\s+SET\s+(OFFLINE|ONLINE)\b", RegexOptions.IgnoreCase);
        private static readonly Regex m_RestoreDatabase = new Regex(@"^\s*RESTORE\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]\s+FROM\s+DISK\s*=\s*N'((?:[^']|'')*)'", RegexOptions.IgnoreCase);

        private readonly string m_Login;
        private readonly string m_Password;

        #endregion

        #region Constructors

        public ServerConnection()
        {
        }

        public ServerConnection(string pServerInstance, string pLogin, string pPassword)
        {
            ServerInstance = pServerInstance;
            m_Login = pLogin;
            m_Password = pPassword;
        }

        #endregion

        #region Properties

        public string ServerInstance { get; set; }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// The same connection for System.Data.SqlClient.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                var builder = new SqlConnectionStringBuilder { DataSource = ServerInstance };

                if (m_Login == null)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.UserID = m_Login;
                    builder.Password = m_Password;
                }

                return builder.ConnectionString;
            }
        }

        /// <summary>
        /// The folder of the instance this connection reaches.
        /// </summary>
        internal string InstanceFolder
        {
            get { return StandInStore.InstanceFolder(ServerInstance); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Opens the connection; throws ConnectionException for a missing instance, a wrong
        /// login or password, or a disabled login.
        /// </summary>
        public void Connect()
        {
            if (!Directory.Exists(InstanceFolder))
            {
                throw new ConnectionException(string.Format("Instance '{0}' was not found.", ServerInstance));
            }

            if (m_Login != null && !StandInStore.CanLogIn(InstanceFolder, m_Login, m_Password))
            {
                throw new ConnectionException(string.Format("Login failed for user '{0}'.", m_Login));
            }

            IsOpen = true;
        }

        /// <summary>
        /// Opens the connection unless it is open.
        /// </summary>
        internal void EnsureOpen()
        {
            if (!IsOpen)
            {
                Connect();
            }
        }

        /// <summary>
        /// Ends a running statement; statements here end before the call returns, so the
        /// connection stays as it is.
        /// </summary>
        public void Cancel()
        {
        }

        public void Disconnect()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Runs ALTER DATABASE [x] SET OFFLINE|ONLINE and RESTORE DATABASE [x] FROM DISK = N'file'.
        /// </summary>
        public int ExecuteNonQuery(string pSqlCommand)
        {
            EnsureOpen();

            Match alter = m_AlterDatabase.Match(pSqlCommand);

            if (alter.Success)
            {
                DatabaseFileOf(alter.Groups[1].Value, true);
                return -1;
            }

            Match restore = m_RestoreDatabase.Match(pSqlCommand);

            if (restore.Success)
            {
                string backupFile = restore.Groups[2].Value.Replace("''", "'");

                if (!File.Exists(backupFile))
                {
                    throw new ConnectionException(string.Format("Cannot open backup device '{0}'.", backupFile));
                }

                File.Copy(backupFile, DatabaseFileOf(restore.Groups[1].Value, false), true);
                return -1;
            }

            throw new ConnectionException(string.Format("The stand-in does not run '{0}'.", pSqlCommand));
        }

        /// <summary>
        /// The file of a bracketed database name; throws when it must exist and does not.
        /// </summary>
        private string DatabaseFileOf(string pQuotedName, bool pMustExist)
        {
            string name = pQuotedName.Replace("]]", "]");
            string file = StandInStore.DatabaseFile(InstanceFolder, name);

            if (pMustExist && !File.Exists(file))
            {
                throw new ConnectionException(string.Format("Database '{0}' does not exist.", name));
            }

            return file;
        }

        #endregion
    }
}
