/*
 * Reads the backup settings from BackupConfiguration.xml in the application's base directory into
 * a list of per-database entries; a missing file or invalid XML makes Load throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ZenlaNia.Garvetro.DbServer.Management
{
    public class BackupConfiguration
    {
        public List<DatabaseBackupInfo> Databases { get; set; } = new List<DatabaseBackupInfo>();

        public static BackupConfiguration Load()
        {
            using (var stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackupConfiguration.xml")))
                return (BackupConfiguration)new XmlSerializer(typeof(BackupConfiguration)).Deserialize(stream);
        }
    }
}
