/*
 * Tests ManageDatabase against instances made by TestHost.Install, each under its own name so
 * tests share no state. Every operation runs on the connection that the same object made before,
 * and after a failed connect the later calls must return false. A database lives as
 * InstanceFolder\Name.mdf, so results are checked by reading or writing that file directly.
 */
using System.Data.SqlClient;
using System.IO;
using ManageMSSQLDatabase;
using Xunit;

namespace Tests
{
    public class ManageDatabaseTests
    {
        /// <summary>
        /// These bytes are written as the database file, and backup and restore are checked by
        /// comparing files byte for byte with them.
        /// </summary>
        private static readonly byte[] m_Content = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };

        [Fact]
        public void BackupWritesTheDatabaseToTheFileAndResetsProgress()
        {
            string server = TestHost.Install("BACKUPTEST", "sa-pw", "Sales", m_Content);
            string file = Path.GetTempFileName();
            var manageDatabase = new ManageDatabase();
            Assert.True(manageDatabase.ConnectWithMSSQLAuthentication(server, "sa", "sa-pw"));

            Assert.True(manageDatabase.Backup(file, "Sales", false));

            Assert.Equal(m_Content, File.ReadAllBytes(file));
            // Progress must be back at 0 after a finished backup, as after the failed one in the
            // next test.
            Assert.Equal(0, manageDatabase.ProgressValue);
        }

        [Fact]
        public void BackupReturnsFalseAndResetsProgressWhenTheLoginFails()
        {
            string server = TestHost.Install("BACKUPFAILTEST", "sa-pw", "Sales", m_Content);
            var manageDatabase = new ManageDatabase();
            Assert.False(manageDatabase.ConnectWithMSSQLAuthentication(server, "sa", "wrong"));

            Assert.False(manageDatabase.Backup(Path.GetTempFileName(), "Sales", false));

            Assert.Equal(0, manageDatabase.ProgressValue);
        }

        [Fact]
        public void RestoreReplacesTheDatabaseWithTheBackupAndFailsForAMissingDatabase()
        {
            string server = TestHost.Install("RESTORETEST", "sa-pw", "Sales", m_Content);
            string file = Path.GetTempFileName();
            var manageDatabase = new ManageDatabase();
            manageDatabase.ConnectWithMSSQLAuthentication(server, "sa", "sa-pw");
            manageDatabase.Backup(file, "Sales", false);
            string database = Path.Combine(TestHost.InstanceFolder("RESTORETEST"), "Sales.mdf");
            // Overwriting the database with one byte makes a successful restore visible as the
            // original eleven bytes coming back.
            File.WriteAllBytes(database, new byte[] { 42 });

            // Restore takes its target as server\database in one string, unlike Backup's separate
            // database name.
            Assert.True(manageDatabase.Restore(file, server + "\\Sales"));

            Assert.Equal(m_Content, File.ReadAllBytes(database));

            // The database cannot be brought back online either; the error's message box is closed.
            using (TestHost.CloseWindows())
            {
                Assert.False(manageDatabase.Restore(file, server + "\\Missing"));
            }
        }

        [Fact]
        public void CreatingUserLeavesALoginThatConnectsWithItsPasswordAndFailsAfterAFailedConnect()
        {
            string server = TestHost.Install("USERTEST", "sa-pw");
            var manageDatabase = new ManageDatabase();
            manageDatabase.ConnectWithMSSQLAuthentication(server, "sa", "sa-pw");
            // The ] in the name checks that CreateDatabase copes with the character that T-SQL
            // bracket quoting must double.
            Assert.True(manageDatabase.CreateDatabase("Sa]les"));

            // CreatingUser takes no database argument and works on the connection made above.
            Assert.True(manageDatabase.CreatingUser("app", "app-pw"));

            // A fresh object proves that the login exists on the server, not just in this object.
            Assert.True(new ManageDatabase().ConnectWithMSSQLAuthentication(server, "app", "app-pw"));

            var failed = new ManageDatabase();
            Assert.False(failed.ConnectWithMSSQLAuthentication(server, "sa", "wrong"));
            // Without a connection both calls must return false rather than act.
            Assert.False(failed.CreateDatabase("Sales"));
            Assert.False(failed.CreatingUser("app", "app-pw"));
        }

        [Fact]
        public void SqlConnectionCallsConnectWithTheLoginAndCreateTheDatabaseAndAUser()
        {
            string server = TestHost.Install("SQLCONNECTIONTEST", "sa-pw");
            var manageDatabase = new ManageDatabase();
            // A failed connect must not stop a later successful one on the same object.
            Assert.False(manageDatabase.ConnectViaSqlConnection(server, "sa", "wrong"));
            Assert.True(manageDatabase.ConnectViaSqlConnection(server, "sa", "sa-pw"));

            Assert.True(manageDatabase.CreateDatabaseViaSqlConnection("Sales"));
            Assert.True(File.Exists(Path.Combine(TestHost.InstanceFolder("SQLCONNECTIONTEST"), "Sales.mdf")));

            // The database check above could not open, and SqlClient refuses that connection
            // string again for 5 s; the loader waits instead.
            SqlConnection.ClearAllPools();
            // The apostrophe in the password tests quoting, and logging in with it afterwards
            // confirms it was kept as given.
            Assert.True(manageDatabase.CreateUserViaSqlConnection("Sales", "app", "O'k"));
            Assert.True(new ManageDatabase().ConnectViaSqlConnection(server, "app", "O'k"));
        }

        [Fact]
        public void ConnectFailsForAnEmptyOrWrongPasswordAndWithWindowsAuthenticationForAMissingInstance()
        {
            string server = TestHost.Install("CONNECTTEST", "sa-pw");

            // An empty password fails like a wrong one. Windows authentication succeeds for an
            // existing instance and fails for a name with no instance behind it.
            Assert.False(new ManageDatabase().ConnectWithMSSQLAuthentication(server, "sa", string.Empty));
            Assert.False(new ManageDatabase().ConnectWithMSSQLAuthentication(server, "sa", "wrong"));
            Assert.True(new ManageDatabase().ConnectWithWindowsAuthentication(server));
            Assert.False(new ManageDatabase().ConnectWithWindowsAuthentication(server + "MISSING"));
        }
    }
}
