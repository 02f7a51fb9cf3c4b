/*
 * Connects to a SQL Server instance and, through two routes with separate state, creates databases
 * and logins and backs up and restores databases. The SMO route starts with
 * ConnectWithMSSQLAuthentication or ConnectWithWindowsAuthentication, which set m_Connection and
 * m_Server. CreateDatabase then sets m_Database, which CreatingUser needs; Backup runs on m_Server
 * and Restore on m_Connection. The SqlClient route starts with ConnectViaSqlConnection, whose
 * connection-string builder the ViaSqlConnection create methods rewrite and reuse. HandleSaUser
 * stands apart from both and drives sqlcmd directly.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Globalization;

namespace ManageMSSQLDatabase
{
    [ComVisible(true), Guid("94DA3A22-E710-4374-B8A7-28E841ED18FB"), ClassInterface(ClassInterfaceType.None), ComDefaultInterface(typeof(IManageDatabase))]
    public class ManageDatabase : IManageDatabase
    {
        /// <summary>
        /// Filled by ConnectViaSqlConnection; each ViaSqlConnection create method overwrites its
        /// Database key, so it keeps the last database named.
        /// </summary>
        private SqlConnectionStringBuilder m_SqlConnectionStringBuilder;

        /// <summary>
        /// CreatingUser replaces this with a connection as the new login, and Restore later uses
        /// whichever connection is held here.
        /// </summary>
        private ServerConnection m_Connection;

        private Server m_Server;

        /// <summary>
        /// Set by CreateDatabase to the found or new database, or to null; CreatingUser reads its
        /// name and users, so CreateDatabase must succeed first.
        /// </summary>
        private Database m_Database;

        /// <summary>
        /// Backup sets it to 10 before starting, the progress handler raises it, and Backup and
        /// Restore reset it to 0 when they finish.
        /// </summary>
        private int m_ProgressValue;

        public int ProgressValue
        {
            get { return m_ProgressValue; }
            set { m_ProgressValue = value; }
        }

        /// <summary>
        /// All three arguments must be non-empty, or false comes back without connecting. The
        /// connection is opened only to read IsOpen, and m_Connection and m_Server stay assigned
        /// afterwards, also when Initialize fails.
        /// </summary>
        public bool ConnectWithMSSQLAuthentication(string pSqlInstance, string pLogin, string pPassword)
        {
            if (!String.IsNullOrEmpty(pSqlInstance) && !String.IsNullOrEmpty(pLogin) && !String.IsNullOrEmpty(pPassword))
            {
                try
                {
                    this.m_Connection = new ServerConnection(pSqlInstance, pLogin, pPassword);
                    this.m_Server = new Server(this.m_Connection);

                    if (!this.m_Server.Initialize())
                    {
                        return false;
                    }

                    this.m_Connection.Connect();
                    bool isOpen = this.m_Connection.IsOpen;
                    this.m_Connection.Cancel();

                    return isOpen;
                }
                catch (ConnectionException)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public bool ConnectWithWindowsAuthentication(string sqlInstance)
        {
            try
            {
                this.m_Connection = new ServerConnection();

                this.m_Connection.ServerInstance = sqlInstance;
                this.m_Server = new Server(this.m_Connection);

                // The Initialize result is ignored here, unlike the SQL authentication path; a
                // SqlException or a ConnectionException turns into false.
                this.m_Server.Initialize();

                this.m_Connection.Connect();
                bool isOpen = this.m_Connection.IsOpen;
                this.m_Connection.Cancel();

                return isOpen;
            }
            catch (SqlException)
            {
                return false;
            }
            catch (ConnectionException)
            {
                return false;
            }
        }

        /// <summary>
        /// Tries Windows authentication against master first and, only if that fails, retries the
        /// same builder with the given login and password. For example, an instance that refuses
        /// Windows logins fails the first open and passes the second, leaving IntegratedSecurity
        /// false in the builder for later calls.
        /// </summary>
        public bool ConnectViaSqlConnection(string pSqlInstance, string pLogin, string pPassword)
        {
            this.m_SqlConnectionStringBuilder = new SqlConnectionStringBuilder(string.Format(CultureInfo.CurrentCulture, "Data Source={0};Initial Catalog=master;Integrated Security=True", pSqlInstance));

            bool isOpen = this.OpenConnection(this.m_SqlConnectionStringBuilder.ConnectionString);

            if (!isOpen)
            {
                // Windows authentication is turned off, so SqlClient sends these credentials.
                this.m_SqlConnectionStringBuilder.IntegratedSecurity = false;
                this.m_SqlConnectionStringBuilder.UserID = pLogin;  
                this.m_SqlConnectionStringBuilder.Password = pPassword; 

                isOpen = this.OpenConnection(this.m_SqlConnectionStringBuilder.ConnectionString);
            }

            return isOpen;
        }

        /// <summary>
        /// A probe: the connection is disposed when the using block ends, so true means the
        /// settings opened once, not that a connection stays open.
        /// </summary>
        private bool OpenConnection(string pConnectionString)
        {
            using (SqlConnection sqlConnection = new SqlConnection(pConnectionString)) 
            {
                try 
                {
                    sqlConnection.Open();
                        
                    return true;
                }
                catch (SqlException) 
                {
                    return false; 
                }
            }
        }

        /// <summary>
        /// Needs a prior successful connect, because a second call finds both fields null;
        /// m_Database and the builder are left as they were.
        /// </summary>
        public void DisconnectFromDatabaseInstance()
        {
            this.m_Connection.Disconnect();
            this.m_Server.ConnectionContext.Disconnect();

            this.m_Server = null;
            this.m_Connection = null;
        }

        /// <summary>
        /// Returns true at once when SMO already lists the database. Otherwise it opens a separate
        /// SqlConnection from the SMO connection string, creates the database and looks it up
        /// again, so true means that second lookup found it.
        /// </summary>
        public bool CreateDatabase(string pDatabaseName)
        {
            try
            {
                this.m_Database = Helper.CheckingIfDatabaseExists(this.m_Server, pDatabaseName);

                if (this.m_Database == null)
                {
                    using (SqlConnection sqlConnection = new SqlConnection(this.m_Server.ConnectionContext.ConnectionString)) 
                    {
                        using (SqlCommand sqlCommand = new SqlCommand()) 
                        {
                            sqlConnection.Open(); 
                            sqlCommand.Connection = sqlConnection;
                            // CREATE DATABASE takes no variable for its name, so the name is
                            // passed as a parameter and bracketed by QUOTENAME in dynamic SQL; for
                            // example a]b becomes CREATE DATABASE [a]]b].
                            sqlCommand.Parameters.Add("@databasename", SqlDbType.NChar).Value = pDatabaseName;
                            sqlCommand.CommandText = "DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@databasename); EXEC(@sql);";
                            sqlCommand.ExecuteNonQuery();
                            sqlConnection.Close(); 
                        }
                    }

                    this.m_Database = Helper.CheckingIfDatabaseExists(this.m_Server, pDatabaseName);

                    return this.m_Database != null;
                }
                else
                {
                    return true;  
                }
            }
            catch (SqlException)
            {
                return false;
            }
            catch (ConnectionException)
            {
                return false;
            }
        }

        /// <summary>
        /// Needs ConnectViaSqlConnection first. A successful open with Database set to the name
        /// counts as existing. Otherwise Database is cleared, which also removes the earlier master
        /// catalog because both keys are the same, so the create runs in the login's default
        /// database.
        /// </summary>
        public bool CreateDatabaseViaSqlConnection(string pDatabaseName)
        {
            this.m_SqlConnectionStringBuilder["Database"] = pDatabaseName;

            if (Helper.CheckIfDatabaseExistsSqlCommand(this.m_SqlConnectionStringBuilder.ConnectionString))
            {
                return true;
            }
            else
            {
                this.m_SqlConnectionStringBuilder["Database"] = string.Empty; 

                using (SqlConnection sqlConnection = new SqlConnection(this.m_SqlConnectionStringBuilder.ConnectionString)) 
                {
                    using (SqlCommand sqlCommand = new SqlCommand()) 
                    {
                        try
                        {
                            sqlConnection.Open(); 
                            sqlCommand.Connection = sqlConnection;
                            sqlCommand.Parameters.Add("@databasename", SqlDbType.NVarChar).Value = pDatabaseName;
                            sqlCommand.CommandText = "DECLARE @sql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@databasename); EXEC(@sql);"; 
                            sqlCommand.ExecuteNonQuery();
                            sqlConnection.Close(); 
                            return true;
                        }
                        catch (SqlException) 
                        {
                            return false; 
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens in pDatabaseName, so CREATE USER lands in that database while CREATE LOGIN is
        /// server-wide; any error raised in the batch comes back as SqlException and so as false.
        /// </summary>
        public bool CreateUserViaSqlConnection(string pDatabaseName, string pDatabaseUser, string pDatabaseUserPassword)
        {
            this.m_SqlConnectionStringBuilder["Database"] = pDatabaseName;

            using (SqlConnection sqlConnection = new SqlConnection(this.m_SqlConnectionStringBuilder.ConnectionString)) 
            {
                using (SqlCommand sqlCommand = new SqlCommand()) 
                {
                    try
                    {
                        sqlConnection.Open(); 
                        sqlCommand.Connection = sqlConnection;
                        sqlCommand.Parameters.Add("@user", SqlDbType.NVarChar).Value = pDatabaseUser;
                        // A null password becomes empty; in the built text each single quote is
                        // doubled, so pa'ss is written as N'pa''ss', while the names go through
                        // QUOTENAME.
                        sqlCommand.Parameters.Add("@password", SqlDbType.NVarChar).Value = pDatabaseUserPassword ?? string.Empty;
                        sqlCommand.Parameters.Add("@database", SqlDbType.NVarChar).Value = pDatabaseName;
                        sqlCommand.CommandText = "DECLARE @sql nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@user) + N' WITH PASSWORD=N''' + REPLACE(@password, N'''', N'''''') + N''', DEFAULT_DATABASE=' + QUOTENAME(@database) + N'; CREATE USER ' + QUOTENAME(@user) + N' FOR LOGIN ' + QUOTENAME(@user) + N';'; EXEC(@sql);";
                        sqlCommand.ExecuteNonQuery();
                        sqlConnection.Close(); 
                        return true;
                    }
                    catch (SqlException)
                    {
                        return false; 
                    }
                }
            }
        }

        /// <summary>
        /// Needs m_Database from CreateDatabase. Any login of that name loses its credentials and
        /// is dropped, then a SQL login is created with password policy off and that database as
        /// its default. A same-named database user is replaced by one mapped to the new login and
        /// added to db_owner. A credential with the fixed name windowsCredential, whose identity is
        /// the Windows domain name, is recreated on each call and attached, and success means the
        /// new login can connect.
        /// </summary>
        public bool CreatingUser(string userName, string password)
        {
            try
            {
                Login login = this.m_Server.Logins[userName];

                if (login != null)
                {
                    foreach (string credential in login.EnumCredentials())
                    {
                        login.DropCredential(credential);
                    }

                    login.Drop();
                }

                login = new Login(this.m_Server, userName);
                login.DefaultDatabase = this.m_Database.Name;
                login.PasswordPolicyEnforced = false;
                login.LoginType = LoginType.SqlLogin;
                login.Create(password);

                User dbUser = this.m_Database.Users[userName];

                if (dbUser != null)
                {
                    dbUser.Drop();
                }

                dbUser = new User(this.m_Database, login.Name);
                dbUser.Login = userName;
                dbUser.Create();
                dbUser.AddToRole("db_owner");

                Credential windowsCredential = this.m_Server.Credentials["windowsCredential"];

                if (windowsCredential != null)
                {
                    windowsCredential.Drop();
                }

                windowsCredential = new Credential(this.m_Server, "windowsCredential");
                windowsCredential.Identity = Environment.UserDomainName;
                windowsCredential.Create();

                login.AddCredential("windowsCredential");
               login.Alter();

                string tempName = this.m_Server.Name;

                // The admin connection is abandoned here; afterwards m_Connection belongs to the
                // new user, so later calls run with that user's rights.
                this.m_Connection.Cancel();

                this.m_Connection = new ServerConnection(tempName, userName, password);

                this.m_Connection.Connect();
                bool isOpen = this.m_Connection.IsOpen;
                this.m_Connection.Cancel();

                return isOpen;
            }
            catch (SqlException)
            {
                return false;
            }
            catch (SmoException)
            {
                return false;
            }
            catch (ConnectionException)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs sqlcmd with Windows authentication (-E) and writes an ALTER LOGIN for sa to its
        /// standard input, followed by GO so sqlcmd executes it. Quotes are stripped from the
        /// instance name so it stays one quoted argument, e.g. a"b gives -S "ab" -E. It waits up to
        /// three seconds and does not check the outcome.
        /// </summary>
        public void HandleSaUser(string sqlInstance, bool enable)
        {
            string arg = "-S \"" + (sqlInstance ?? string.Empty).Replace("\"", string.Empty) + "\" -E";

            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                // The path is fixed under the ProgramFilesX86 special folder; if the file is
                // missing, Start throws and nothing here catches it.
                process.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Microsoft SQL Server\110\Tools\Binn\SQLCMD.exe";
                process.StartInfo.Arguments = arg;

                process.Start();

                if (enable)
                {
                    process.StandardInput.WriteLine("ALTER LOGIN sa ENABLE;");
                }
                else
                {
                    process.StandardInput.WriteLine("ALTER LOGIN sa DISABLE;");
                }

                process.StandardInput.WriteLine("GO");
                process.StandardInput.Flush();
                process.WaitForExit(3000);
            }
        }

        /// <summary>
        /// Makes a full backup of the named database on m_Server, or a differential one when
        /// Incremental is true, into one file. A missing file is created empty first, and
        /// Initialize true overwrites any backup sets already in it. ProgressValue moves in steps
        /// of 10 through ProgressEventHandler and returns to 0 in finally; any exception gives
        /// false.
        /// </summary>
        public bool Backup(string fileNameWithPath, string instanceDatabaseName, bool Incremental)
        {
            Backup sqlBackup = new Backup();

            try
            {
                if (!System.IO.File.Exists(fileNameWithPath))
                {
                    using (System.IO.File.Create(fileNameWithPath))
                    { }
                }

                sqlBackup.Action = BackupActionType.Database;
                sqlBackup.Database = instanceDatabaseName;
                sqlBackup.Devices.AddDevice(fileNameWithPath, DeviceType.File);
                sqlBackup.Incremental = Incremental;
                sqlBackup.Initialize = true;

                this.ProgressValue = 10;
                sqlBackup.PercentCompleteNotification = 10;
                sqlBackup.PercentComplete += this.ProgressEventHandler;

                sqlBackup.SqlBackup(this.m_Server);

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
            finally
            {
                this.ProgressValue = 0;
            }
        }

        /// <summary>
        /// The database name is the text after the last backslash, so SRV\SQL\Sales and Sales both
        /// give Sales: with no backslash, LastIndexOf is -1 and the whole string is kept. The
        /// database goes offline with immediate rollback, is restored from the first backup set in
        /// the file, then comes back online.
        /// </summary>
        public bool Restore(string fileNameWithPath, string instanceDatabaseName)
        {
            string dbName = instanceDatabaseName.Substring(instanceDatabaseName.LastIndexOf('\\') + 1, instanceDatabaseName.Length - instanceDatabaseName.LastIndexOf('\\') - 1);

            try
            {
                // Each ] in the name is doubled so it stays inside the brackets, and each single
                // quote in the path is doubled inside N'...'.
                this.m_Connection.ExecuteNonQuery("ALTER DATABASE [" + dbName.Replace("]", "]]") + "] SET OFFLINE WITH ROLLBACK IMMEDIATE");
                // STATS = 10 only makes the server send progress messages; ProgressValue is not
                // updated during a restore.
                this.m_Connection.ExecuteNonQuery("RESTORE DATABASE [" + dbName.Replace("]", "]]") + "] FROM  DISK = N'" + (fileNameWithPath ?? string.Empty).Replace("'", "''") + "' WITH  FILE = 1,  NOUNLOAD,  STATS = 10");
                this.m_Connection.ExecuteNonQuery("ALTER DATABASE [" + dbName.Replace("]", "]]") + "] SET ONLINE");

                return true;
            }
            catch (ConnectionException ex)
            {
                // Only ConnectionException is caught; a failure here tries to bring the database
                // back online before showing the error, and a failure of that try is dropped.
                try
                {
                    this.m_Connection.ExecuteNonQuery("ALTER DATABASE [" + dbName.Replace("]", "]]") + "] SET ONLINE");
                }
                catch (ConnectionException)
                {
                }

                // The dialog is modal, so the call blocks until it is closed before returning
                // false.
                MessageBox.Show(ex.ToString());
                return false;
            }
            finally
            {
                this.ProgressValue = 0;
            }
        }
         
        /// <summary>
        /// Attached in Backup; copies each reported percentage into ProgressValue for callers
        /// polling it.
        /// </summary>
        private void ProgressEventHandler(object sender, PercentCompleteEventArgs e)
        {
            ProgressValue = e.Percent;
        }
    }
}
