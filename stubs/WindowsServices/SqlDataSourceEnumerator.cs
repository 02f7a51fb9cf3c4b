// Stand-in for the SQL Server Browser as System.Data.Sql.SqlDataSourceEnumerator reaches it,
// compiled into the loader off Windows, where its name wins over System.Data's (warning CS0436):
// it lists the stand-in SQL Server's instances (see stubs/Smo/StandInStore.cs) whose service runs.
using System.IO;
using System.ServiceProcess;
using Microsoft.SqlServer.Management.Smo;

namespace System.Data.Sql
{
    /// <summary>
    /// Lists the running stand-in instances of this machine.
    /// </summary>
    internal sealed class SqlDataSourceEnumerator
    {
        private static readonly SqlDataSourceEnumerator m_Instance = new SqlDataSourceEnumerator();

        public static SqlDataSourceEnumerator Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// One row for each instance folder whose service runs: ServerName, InstanceName,
        /// IsClustered, Version (unknown to the stand-in).
        /// </summary>
        public DataTable GetDataSources()
        {
            var table = new DataTable("SqlDataSources");
            table.Columns.Add("ServerName");
            table.Columns.Add("InstanceName");
            table.Columns.Add("IsClustered");
            table.Columns.Add("Version");

            foreach (string folder in Directory.Exists(StandInStore.Root) ? Directory.GetDirectories(StandInStore.Root) : new string[0])
            {
                string instanceName = Path.GetFileName(folder);
                using (var service = new ServiceController(ServiceController.cInstanceServicePrefix + instanceName))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        table.Rows.Add(Environment.MachineName, instanceName, "No", DBNull.Value);
                    }
                }
            }

            return table;
        }
    }
}
