using System;
using ManageMSSQLDatabase;

namespace Example
{
    /// <summary>
    /// A caller's use of the library: Example.exe INSTANCE PASSWORD DATABASE FILE connects as sa to
    /// MACHINE\INSTANCE, backs DATABASE up to FILE, restores it from there and disconnects.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] pArgs)
        {
            if (pArgs.Length != 4)
            {
                Console.WriteLine("Usage: Example.exe INSTANCE PASSWORD DATABASE FILE");
                return 2;
            }

            string instance = Environment.MachineName + @"\" + pArgs[0];
            IManageDatabase manageDatabase = new ManageDatabase();

            bool connected = manageDatabase.ConnectWithMSSQLAuthentication(instance, "sa", pArgs[1]);
            Console.WriteLine("Connect to {0}: {1}", instance, connected);
            if (!connected)
            {
                return 1;
            }

            Console.WriteLine("Backup of {0} to {1}: {2}", pArgs[2], pArgs[3], manageDatabase.Backup(pArgs[3], pArgs[2], false));
            Console.WriteLine("Restore of {0} from {1}: {2}", pArgs[2], pArgs[3], manageDatabase.Restore(pArgs[3], pArgs[2]));

            manageDatabase.DisconnectFromDatabaseInstance();
            Console.WriteLine("Disconnected.");
            return 0;
        }
    }
}
