/*
 * COM-visible contract that ManageDatabase exposes as its default interface, so COM clients reach
 * the connect, create, user, backup and restore calls through it; ProgressValue lets a caller poll
 * the percentage a running backup reports.
 */
using System.Runtime.InteropServices;

namespace ManageMSSQLDatabase
{
    [Guid("8905D6B2-897A-4DEF-84CC-08E04040313E"), ComVisible(true)]
    public interface IManageDatabase
    {
        bool Backup(string fileNameWithPath, string instanceDatabaseName, bool Incremental);

        bool ConnectWithMSSQLAuthentication(string sqlInstance, string login, string pPassword);

        bool ConnectWithWindowsAuthentication(string sqlInstance);

        void DisconnectFromDatabaseInstance();

        bool CreatingUser(string userName, string password);

        bool CreateDatabase(string pDatabaseName);

        int ProgressValue
        {
            get;
            set;
        }

        bool Restore(string fileNameWithPath, string instanceDatabaseName);
    }
}
