// Stand-in for SQL Server: where the stand-in keeps its instances. Each instance is a folder under
// SQLSERVER_STANDIN_DIR (default: sqlserver-standin in the temp folder); a database is one file in
// it, logins, users and credentials are files in its sub folders. Shared by stubs/Smo,
// stubs/SqlSetup and stubs/SqlServer.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.SqlServer.Management.Smo
{
    /// <summary>
    /// Paths and login records of the stand-in instances.
    /// </summary>
    internal static class StandInStore
    {
        #region Paths

        /// <summary>
        /// The folder that holds one folder per instance.
        /// </summary>
        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "sqlserver-standin") : root;
            }
        }

        /// <summary>
        /// The folder of an instance; the instance is the text after the last backslash of
        /// MACHINE\INSTANCE, compared without case as SQL Server does.
        /// </summary>
        public static string InstanceFolder(string pServerName)
        {
            string name = pServerName ?? string.Empty;
            return Path.Combine(Root, name.Substring(name.LastIndexOf('\\') + 1).ToUpperInvariant());
        }

        /// <summary>
        /// The file that holds a database of the instance.
        /// </summary>
        public static string DatabaseFile(string pInstanceFolder, string pName)
        {
            return Path.Combine(pInstanceFolder, pName + ".mdf");
        }

        /// <summary>
        /// The file of a record (login, credential, user) in a sub folder of the instance.
        /// </summary>
        public static string RecordFile(string pInstanceFolder, string pKind, string pName)
        {
            return Path.Combine(Path.Combine(pInstanceFolder, pKind), pName);
        }

        /// <summary>
        /// The file of a database user's record.
        /// </summary>
        public static string UserFile(string pInstanceFolder, string pDatabase, string pName)
        {
            return RecordFile(Path.Combine(pInstanceFolder, "users"), pDatabase, pName);
        }

        #endregion

        #region Logins and users

        /// <summary>
        /// True when the login's record exists with this password and the login is not disabled
        /// (sqlcmd writes a record in the disabled sub folder).
        /// </summary>
        public static bool CanLogIn(string pInstanceFolder, string pLogin, string pPassword)
        {
            string loginFile = RecordFile(pInstanceFolder, "logins", pLogin);
            return File.Exists(loginFile) && File.ReadAllLines(loginFile)[0] == pPassword &&
                !File.Exists(RecordFile(pInstanceFolder, "disabled", pLogin));
        }

        /// <summary>
        /// Writes a login: its password on the first line, then its default database and its
        /// credentials.
        /// </summary>
        public static void WriteLogin(string pInstanceFolder, string pName, string pPassword, string pDefaultDatabase, string[] pCredentials)
        {
            string file = RecordFile(pInstanceFolder, "logins", pName);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string[] lines = new string[2 + pCredentials.Length];
            lines[0] = pPassword ?? string.Empty;
            lines[1] = pDefaultDatabase ?? string.Empty;
            pCredentials.CopyTo(lines, 2);
            File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// Writes a database user: its login on the first line, then its roles.
        /// </summary>
        public static void WriteUser(string pInstanceFolder, string pDatabase, string pName, string pLogin, IEnumerable<string> pRoles)
        {
            string file = UserFile(pInstanceFolder, pDatabase, pName);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var lines = new List<string> { pLogin ?? pName };
            lines.AddRange(pRoles);
            File.WriteAllLines(file, lines);
        }

        #endregion
    }
}
