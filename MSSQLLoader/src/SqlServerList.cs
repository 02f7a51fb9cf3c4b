namespace MSSQLLoader
{
    /// <summary>
    /// One row of the SQL Server instances found on the network, filled by ControlMsSql.
    /// </summary>
    public class SqlServerList
    {
        public string ServerName { get; set; }

        public string InstanceName { get; set; }

        public string IsClustered { get; set; }

        public string Version { get; set; }
    }
}
