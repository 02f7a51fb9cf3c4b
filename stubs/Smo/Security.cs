// Stand-in for SMO's Login, User and Credential: each keeps its record as a file of the
// stand-in instance (see StandInStore), so a login that is created connects afterwards.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
    public enum LoginType
    {
        SqlLogin
    }

    /// <summary>
    /// A login with its password, default database and credentials.
    /// </summary>
    public class Login
    {
        private readonly Server m_Server;
        private readonly List<string> m_Credentials = new List<string>();
        private string m_Password;

        /// <summary>
        /// A new login, or the stored one when its record exists.
        /// </summary>
        public Login(Server pServer, string pName)
        {
            m_Server = pServer;
            Name = pName;

            if (File.Exists(RecordFile))
            {
                string[] lines = File.ReadAllLines(RecordFile);
                m_Password = lines[0];
                DefaultDatabase = lines[1];
                m_Credentials.AddRange(lines.Skip(2));
            }
        }

        public string Name { get; private set; }

        public string DefaultDatabase { get; set; }

        public bool PasswordPolicyEnforced { get; set; }

        public LoginType LoginType { get; set; }

        private string RecordFile
        {
            get { return StandInStore.RecordFile(m_Server.InstanceFolder, "logins", Name); }
        }

        public StringCollection EnumCredentials()
        {
            var credentials = new StringCollection();
            credentials.AddRange(m_Credentials.ToArray());
            return credentials;
        }

        public void AddCredential(string pCredentialName)
        {
            m_Credentials.Add(pCredentialName);
            Alter();
        }

        public void DropCredential(string pCredentialName)
        {
            m_Credentials.Remove(pCredentialName);
            Alter();
        }

        public void Create(string pPassword)
        {
            m_Password = pPassword;
            Alter();
        }

        /// <summary>
        /// Stores the login's record.
        /// </summary>
        public void Alter()
        {
            m_Server.ConnectionContext.EnsureOpen();
            StandInStore.WriteLogin(m_Server.InstanceFolder, Name, m_Password, DefaultDatabase, m_Credentials.ToArray());
        }

        public void Drop()
        {
            m_Server.ConnectionContext.EnsureOpen();
            File.Delete(RecordFile);
        }
    }

    /// <summary>
    /// A database user mapped to a login, with its roles.
    /// </summary>
    public class User
    {
        private readonly Database m_Database;
        private readonly List<string> m_Roles = new List<string>();

        /// <summary>
        /// A new user, or the stored one when its record exists.
        /// </summary>
        public User(Database pDatabase, string pName)
        {
            m_Database = pDatabase;
            Name = pName;

            if (File.Exists(FileOf(pDatabase, pName)))
            {
                string[] lines = File.ReadAllLines(FileOf(pDatabase, pName));
                Login = lines[0];
                m_Roles.AddRange(lines.Skip(1));
            }
        }

        public string Name { get; private set; }

        public string Login { get; set; }

        internal static string FileOf(Database pDatabase, string pName)
        {
            return StandInStore.UserFile(pDatabase.Parent.InstanceFolder, pDatabase.Name, pName);
        }

        /// <summary>
        /// Stores the user: its login on the first line, then its roles.
        /// </summary>
        public void Create()
        {
            m_Database.Parent.ConnectionContext.EnsureOpen();
            StandInStore.WriteUser(m_Database.Parent.InstanceFolder, m_Database.Name, Name, Login, m_Roles);
        }

        public void AddToRole(string pRole)
        {
            m_Roles.Add(pRole);
            Create();
        }

        public void Drop()
        {
            m_Database.Parent.ConnectionContext.EnsureOpen();
            File.Delete(FileOf(m_Database, Name));
        }
    }

    /// <summary>
    /// A credential with its identity.
    /// </summary>
    public class Credential
    {
        private readonly Server m_Server;

        public Credential(Server pServer, string pName)
        {
            m_Server = pServer;
            Name = pName;
        }

        public string Name { get; private set; }

        public string Identity { get; set; }

        private string RecordFile
        {
            get { return StandInStore.RecordFile(m_Server.InstanceFolder, "credentials", Name); }
        }

        public void Create()
        {
            m_Server.ConnectionContext.EnsureOpen();
            Directory.CreateDirectory(Path.GetDirectoryName(RecordFile));
            File.WriteAllText(RecordFile, Identity ?? string.Empty);
        }

        public void Drop()
        {
            m_Server.ConnectionContext.EnsureOpen();
            File.Delete(RecordFile);
        }
    }
}
