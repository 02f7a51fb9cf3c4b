// Stand-in for SMO's Server, Database and their collections: they read the stand-in instance's
// files (see StandInStore) and open the connection on demand, as SMO does.
using System;
using System.IO;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Smo
{
    /// <summary>
    /// The base of SMO's failed-operation exceptions; the stand-in's objects fail with
    /// ConnectionException or an IO exception instead.
    /// </summary>
    public class SmoException : Exception
    {
    }

    /// <summary>
    /// Objects of one kind, looked up by name; the indexer gives null for a missing one.
    /// </summary>
    public class NamedCollection<T> where T : class
    {
        private readonly Server m_Server;
        private readonly Func<string, T> m_Find;

        internal NamedCollection(Server pServer, Func<string, T> pFind)
        {
            m_Server = pServer;
            m_Find = pFind;
        }

        public T this[string pName]
        {
            get
            {
                m_Server.ConnectionContext.EnsureOpen();
                return m_Find(pName);
            }
        }

        public bool Contains(string pName)
        {
            return this[pName] != null;
        }
    }

    /// <summary>
    /// A stand-in instance reached through its connection.
    /// </summary>
    public class Server
    {
        private bool m_Initialized;

        public Server(ServerConnection pServerConnection)
        {
            ConnectionContext = pServerConnection;
        }

        public ServerConnection ConnectionContext { get; private set; }

        public string Name
        {
            get { return ConnectionContext.ServerInstance; }
        }

        public NamedCollection<Database> Databases
        {
            get { return new NamedCollection<Database>(this, pName => File.Exists(StandInStore.DatabaseFile(InstanceFolder, pName)) ? new Database(this, pName) : null); }
        }

        public NamedCollection<Login> Logins
        {
            get { return new NamedCollection<Login>(this, pName => File.Exists(StandInStore.RecordFile(InstanceFolder, "logins", pName)) ? new Login(this, pName) : null); }
        }

        public NamedCollection<Credential> Credentials
        {
            get { return new NamedCollection<Credential>(this, pName => File.Exists(StandInStore.RecordFile(InstanceFolder, "credentials", pName)) ? new Credential(this, pName) : null); }
        }

        internal string InstanceFolder
        {
            get { return ConnectionContext.InstanceFolder; }
        }

        /// <summary>
        /// Opens the connection; true the first time, false when already initialized.
        /// </summary>
        public bool Initialize()
        {
            ConnectionContext.EnsureOpen();

            if (m_Initialized)
            {
                return false;
            }

            m_Initialized = true;
            return true;
        }
    }

    /// <summary>
    /// A database of the instance: one file in the instance folder.
    /// </summary>
    public class Database
    {
        internal Database(Server pServer, string pName)
        {
            Parent = pServer;
            Name = pName;
        }

        public string Name { get; private set; }

        internal Server Parent { get; private set; }

        public NamedCollection<User> Users
        {
            get { return new NamedCollection<User>(Parent, pName => File.Exists(User.FileOf(this, pName)) ? new User(this, pName) : null); }
        }
    }
}
