/*
 * Runs one SQL statement on an open connection with no command timeout and returns the count that
 * ExecuteNonQuery reports.
 */
using System.Data.SqlClient;

namespace ZenlaNia.Garvetro.DbServer.Management
{
    public static class SqlConnectionExtensions
    {
        public static int ExecuteNonQueryCommand(this SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = 0 })
                return command.ExecuteNonQuery();
        }
    }
}
