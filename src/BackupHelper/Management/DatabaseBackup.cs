/*
 * Derives the names for one backup run from a configuration entry. The server name is parsed out
 * of the connection string, and the clock is read once in the constructor, so every name built
 * later shares one timestamp.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace ZenlaNia.Garvetro.DbServer.Management
{
    public class DatabaseBackup
    {
        public DatabaseBackup(DatabaseBackupInfo databaseBackupInfo)
        {
            ConnectionString = databaseBackupInfo.ConnectionString;
            DataSource = new SqlConnectionStringBuilder(ConnectionString).DataSource;
            Database = databaseBackupInfo.Database;
            Directory = databaseBackupInfo.Directory;
            Date = DateTime.Now;
        }

        public string ConnectionString { get; }
        public string DataSource { get; }
        public string Database { get; }
        public string Directory { get; }
        public DateTime Date { get; }
        public string Extension => "bak";
        /// <summary>
        /// The file is named 'Database yyyy-MM-dd HH-mm-ss.bak' inside Directory, and LogFile
        /// changes only the extension, so the backup and its log share a stem.
        /// </summary>
        public string FullName => Path.Combine(Directory, $"{Database} {Date:yyyy-MM-dd HH-mm-ss}.{Extension}");
        public string LogFile => Path.ChangeExtension(FullName, "log");
    }
}
