/*
 * Existence checks used before creating a database: one looks in an SMO server's database
 * collection, the other tries to open a connection.
 */
using Microsoft.SqlServer.Management.Smo;
using System.Data.SqlClient;

namespace ManageMSSQLDatabase
{
    public static class Helper
    {
        public static Database CheckingIfDatabaseExists(Server server, string databaseName)
        {
            // A null server gives null, the same result as a name the collection does not contain.
            if (server != null && server.Databases.Contains(databaseName))
            {
                return server.Databases[databaseName];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A successful open counts as existing; an absent database or an unreachable server throws
        /// SqlException and gives false.
        /// </summary>
        public static bool CheckIfDatabaseExistsSqlCommand(string pConnectionString)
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
    }
}
