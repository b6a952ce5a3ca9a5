/*
 * Holds one database entry from the XML configuration: connection, target directory, settings for
 * pruning old backups, and email notification settings.
 */
namespace ZenlaNia.Garvetro.DbServer.Management
{
    public class DatabaseBackupInfo
    {
        public string ConnectionString { get; set; }
        public string Database { get; set; }
        public string Directory { get; set; }
        public bool RemoveOlderBackupFiles { get; set; }
        public int MaximumBackupGenerations { get; set; }
        public EmailNotificationType EmailNotification { get; set; }
        public EmailProvider EmailProvider { get; set; }
    }
}
