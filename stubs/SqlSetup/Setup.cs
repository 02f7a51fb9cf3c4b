// Stand-in for the SQL Server Express setup program: /ACTION=Install creates a stand-in instance
// (see stubs/Smo/StandInStore.cs) with login sa and the /SAPWD password, /ACTION=Uninstall removes
// it. Other switches are accepted and ignored.
using System;
using System.IO;
using Microsoft.SqlServer.Management.Smo;

namespace SqlSetup
{
    internal static class Setup
    {
        private static int Main(string[] pArgs)
        {
            string action = Switch(pArgs, "/ACTION=");
            string instance = Switch(pArgs, "/INSTANCENAME=");

            if (string.IsNullOrEmpty(instance))
            {
                Console.WriteLine("No instance name was given (/INSTANCENAME=\"NAME\").");
                return 1;
            }

            string folder = StandInStore.InstanceFolder(instance);

            if (string.Equals(action, "Install", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(folder);
                StandInStore.WriteLogin(folder, "sa", Switch(pArgs, "/SAPWD="), "master", new string[0]);
                Console.WriteLine("Installed instance {0} in {1}.", instance, folder);
                return 0;
            }

            if (string.Equals(action, "Uninstall", StringComparison.OrdinalIgnoreCase))
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }

                Console.WriteLine("Uninstalled instance {0}.", instance);
                return 0;
            }

            Console.WriteLine("No action was given (/ACTION=Install or /ACTION=Uninstall).");
            return 1;
        }

        /// <summary>
        /// The value of a /NAME=value switch (its quotes are gone with the command line's parsing),
        /// or null when it is absent.
        /// </summary>
        private static string Switch(string[] pArgs, string pPrefix)
        {
            foreach (string arg in pArgs)
            {
                if (arg.StartsWith(pPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return arg.Substring(pPrefix.Length);
                }
            }

            return null;
        }
    }
}
