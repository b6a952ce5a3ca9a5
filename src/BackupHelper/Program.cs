/*
 * Runs one pass of SQL Server database backups from a loaded configuration and reports each
 * outcome to the event log or by email. Main loads the configuration and hands it to Run, which
 * handles each configured database in turn through InitializeDatabaseBackup. For each database,
 * that method checks the target directory and prunes old backup files. It then issues the BACKUP
 * statement through StartDatabaseBackup and chooses one of three reporting methods: success,
 * incomplete or failed. All of them share the lazily created Log.
 */
using System.IO;
using System.Linq;
using ZenlaNia.Garvetro.DbServer.Management;

namespace ZenlaNia.Garvetro.DbServer.Backup
{
    internal class Program
    {
        /// <summary>
        /// Created on first use and cached in _log, so every report in the run writes through the
        /// same EventLog2 instance.
        /// </summary>
        internal static EventLog2 Log
        {
            get
            {
                if (_log == null)
                    _log = EventLog2.Create("Application", System.Environment.MachineName, "Garvetro");
                return _log;
            }
        }

        private static void InitializeDatabaseBackup(DatabaseBackupInfo databasebackupInfo)
        {
            var databaseBackup = new DatabaseBackup(databasebackupInfo);
            var directory = new DirectoryInfo(databaseBackup.Directory);
            var backupGenerationsRemovedMessage = string.Empty;
            // Computed before the try block so the catch block can use it to decide whether a log
            // file may be written into the backup directory.
            var backupDirectoryAccessible = Path2.TryCreateFile(directory, false);
            try
            {
                if (!directory.Exists)
                    throw new System.Exception(System.StringUtility.FormatString(Resources.DbServerManager.DbServerManager_BackupConfig_DirectoryNotFoundException, databaseBackup.Directory));

                // Matches files named after the database, then a space, then any text, with the
                // configured extension.
                var backupFilesInDirectory = Directory.GetFiles(databasebackupInfo.Directory, $"{databaseBackup.Database} *.{databaseBackup.Extension}");

                //Remove older backup files
                if (databasebackupInfo.RemoveOlderBackupFiles && backupFilesInDirectory.Count() + 1 > databasebackupInfo.MaximumBackupGenerations)
                {
                    if (backupDirectoryAccessible)
                    {
                        // Orders by creation time so that the oldest files are removed first,
                        // leaving exactly the maximum once the new backup is written.
                        var filesToRemove = backupFilesInDirectory
                            .Select(backupFile => new { File = backupFile, CreateDate = new FileInfo(backupFile).CreationTime })
                            .OrderBy(pair => pair.CreateDate)
                            .Select(pair => pair.File)
                            .Take(backupFilesInDirectory.Count() + 1 - databasebackupInfo.MaximumBackupGenerations)
                            .ToList();
                        foreach (var file in filesToRemove)
                        {
                            // A failed deletion is recorded rather than thrown, so the backup
                            // still runs and is later reported as incomplete.
                            try
                            {
                                File.Delete(file);
                            }
                            catch (System.Exception ex)
                            {
                                backupGenerationsRemovedMessage += System.StringUtility.FormatString(Resources.DbServerManager.DbServerManager_BackupConfig_RemoveOlderBackupFailed, file, ex.Message) + "\n";
                            }
                        }
                    }
                    else
                        backupGenerationsRemovedMessage += Resources.DbServerManager.DbServerManager_BackupConfig_RemoveOlderBackupsFailed;
                }

                StartDatabaseBackup(databaseBackup);

                // An empty message means every selected file was deleted or none needed deleting.
                if (string.IsNullOrEmpty(backupGenerationsRemovedMessage))
                    LogSuccessedBackup(databasebackupInfo, databaseBackup);
                else
                    LogIncompleteBackup(databasebackupInfo, databaseBackup, backupGenerationsRemovedMessage);
            }
            catch (System.Exception ex)
            {
                var logFile = string.Empty;
                if (backupDirectoryAccessible)
                {
                    // Puts any pruning messages ahead of the exception text so the log file holds
                    // both causes.
                    var logMessage = string.IsNullOrEmpty(backupGenerationsRemovedMessage) ? System.StringUtility.FormatString(Resources.DbServerManager.DbServerManager_BackupConfig_ErrorRaised, ex.Message + "\n\n" + Resources.DbServerManager.DbServerManager_Details + "\n\n") : System.StringUtility.FormatString(Resources.DbServerManager.DbServerManager_BackupConfig_ErrorRaised, backupGenerationsRemovedMessage + "\n\n" + ex.Message + "\n\n" + Resources.DbServerManager.DbServerManager_Details + "\n\n");
                    File.WriteAllText(databaseBackup.LogFile, logMessage);
                    logFile = databaseBackup.LogFile;
                }
                else
                {
                    // With no usable directory the log file is skipped, logFile stays empty, and
                    // the event log records why.
                    Log.WriteErrorEntry(System.StringUtility.FormatString(Resources.DbServerManager.DbServerManager_BackupConfig_WriteLogFileFailed, databaseBackup.Database, databaseBackup.Directory));
                }
                // A failure while reporting is caught separately so that it cannot escape and stop
                // the remaining databases.
                try
                {
                    LogFailedBackup(databasebackupInfo, databaseBackup, ex, logFile, backupGenerationsRemovedMessage);
                }
                catch (System.Exception exc)
                {
                    // The "g" format gives the general short date and time, matching the other
                    // report messages.
                    var failedMessage = string.Format(Resources.DbServerManager.DbServerManager_BackupConfig_LogFailed, databaseBackup.DataSource, databaseBackup.Database, databaseBackup.Date.ToString("g"), exc.Message + "\n\n" + Resources.DbServerManager.DbServerManager_Details + "\n\n" + exc.ToString());
                    Log.WriteErrorEntry(failedMessage);
                }
            }
        }

        /// <summary>
        /// errorMessage carries the pruning notes gathered before the failure. When it is not
        /// empty, it is placed ahead of the exception text.
        /// </summary>
        private static void LogFailedBackup(DatabaseBackupInfo databasebackupInfo, DatabaseBackup databaseBackup, System.Exception backupException, string logPath, string errorMessage)
        {
            var message = string.IsNullOrEmpty(errorMessage) ? string.Format(Resources.DbServerManager.DbServerManager_BackupConfig_BackupFailedMessage, databaseBackup.DataSource, databaseBackup.Database, databaseBackup.Date.ToString("g"), backupException.ToString()) : string.Format(Resources.DbServerManager.DbServerManager_BackupConfig_BackupFailedMessage, databaseBackup.DataSource, databaseBackup.Database, databaseBackup.Date.ToString("g"), errorMessage + "\n\n" + backupException.ToString());

            // Both email modes report failures by email, passing logPath, which is empty when no
            // log file was written. Only Disabled falls back to the event log.
            switch (databasebackupInfo.EmailNotification)
            {
                case EmailNotificationType.Disabled:
                    Log.WriteErrorEntry(message);
                    break;
                case EmailNotificationType.SuccessAndFailedBackups:
                case EmailNotificationType.OnlyFailedBackups:
                    var subject = Resources.DbServerManager.DbServerManager_BackupConfig_BackupFailedSubject;
                    Email.Send(databasebackupInfo.EmailProvider, message, subject, logPath);
                    break;
            }
        }
        private static void LogSuccessedBackup(DatabaseBackupInfo databasebackupInfo, DatabaseBackup databaseBackup)
        {
            var message = string.Format(Resources.DbServerManager.DbServerManager_BackupConfig_BackupSuccessMessage, databaseBackup.DataSource, databaseBackup.Database, databaseBackup.Date.ToString("g"));
            // A success is emailed only in SuccessAndFailedBackups mode; the other two modes
            // record it as a success entry in the event log.
            switch (databasebackupInfo.EmailNotification)
            {
                case EmailNotificationType.Disabled:
                case EmailNotificationType.OnlyFailedBackups:
                    Log.WriteSuccessEntry(message);

                    break;
                case EmailNotificationType.SuccessAndFailedBackups:
                    var subject = Resources.DbServerManager.DbServerManager_BackupConfig_BackupSuccessSubject;
                    Email.Send(databasebackupInfo.EmailProvider, message, subject, null);
                    break;
            }
        }

        private static void LogIncompleteBackup(DatabaseBackupInfo databasebackupInfo, DatabaseBackup databaseBackup, string incompletedMessages)
        {
            var message = string.Format(Resources.DbServerManager.DbServerManager_BackupConfig_BackupIncompleteMessage, databaseBackup.DataSource, databaseBackup.Database, databaseBackup.Date.ToString("g"), incompletedMessages);
            // An incomplete backup is treated like a success for routing, but it is written as an
            // error entry when it is not emailed.
            switch (databasebackupInfo.EmailNotification)
            {
                case EmailNotificationType.Disabled:
                case EmailNotificationType.OnlyFailedBackups:
                    Log.WriteErrorEntry(message);
                    break;
                case EmailNotificationType.SuccessAndFailedBackups:
                    var subject = Resources.DbServerManager.DbServerManager_BackupConfig_BackupIncompleteSubject;
                    Email.Send(databasebackupInfo.EmailProvider, message, subject, null);
                    break;
            }
        }

        private static void Run(BackupConfiguration backupConfiguration)
        {

            // Databases are processed one after another, and each call catches its own failures so
            // later databases still run.
            foreach (var databasebackupInfo in backupConfiguration.Databases)
                InitializeDatabaseBackup(databasebackupInfo);
        }

        private static void StartDatabaseBackup(DatabaseBackup databaseBackup)
        {
            using (var connection = new System.Data.SqlClient.SqlConnection(databaseBackup.ConnectionString))
            {
                // Doubling single quotes keeps the path inside the T-SQL string literal. A null
                // path becomes an empty string.
                var pathName = (databaseBackup.FullName ?? string.Empty).Replace("'", "''");
                // Doubling closing brackets keeps the name inside the bracketed T-SQL identifier.
                var databaseName = (databaseBackup.Database ?? string.Empty).Replace("]", "]]");
                // NOINIT appends to an existing file rather than overwriting it. STATS = 10
                // reports progress every ten percent.
                var sqlCmd = $"DECLARE @pathName NVARCHAR(512); SET @pathName = '{pathName}'; BACKUP DATABASE [{databaseName}] TO  DISK = @pathName WITH NOFORMAT, NOINIT,  NAME = N'db_backup', SKIP, NOREWIND, NOUNLOAD,  STATS = 10";
                connection.Open();
                connection.ExecuteNonQueryCommand(sqlCmd);
            }
        }

        static void Main(string[] args)
        {
            try
            {
                var backupConfiguration = BackupConfiguration.Load();
                // With no databases configured, the program exits without creating the event log.
                if (!backupConfiguration.Databases.Any())
                    return;
                Run(backupConfiguration);
            }
            catch (System.Exception ex)
            {
                try
                {
                    // Catches only failures that escape the per-database handling, such as a
                    // failed configuration load.
                    Log.WriteErrorEntry(ex.ToString());
                }
                catch (System.Exception evtException)
                {
                    // If the event log itself cannot be written, the error goes to the console,
                    // and ReadLine waits for input before the process exits.
                    System.Console.WriteLine(evtException.ToString());
                    System.Console.ReadLine();
                }
            }
        }
        /// <summary>
        /// Backing field for Log; it stays null until the first report is written.
        /// </summary>
        static EventLog2 _log;
    }
}
