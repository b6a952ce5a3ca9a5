using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ZenlaNia.Garvetro.DbServer.Backup.Tests
{
    public class ProgramTests
    {
        private static readonly string Temp = Path.Combine(Path.GetTempPath(), "BackupHelper.Tests." + Process.GetCurrentProcess().Id);

        // Starts the built program as the scheduler does, on the given configuration; returns the event log entries it wrote.
        private static string[] Run(string databases)
        {
            var programDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var eventLog = Path.Combine(Temp, "eventlog", Path.GetRandomFileName());
            File.WriteAllText(Path.Combine(programDirectory, "BackupConfiguration.xml"), $"<BackupConfiguration><Databases>{databases}</Databases></BackupConfiguration>");
            var startInfo = new ProcessStartInfo("mono", "BackupHelper.exe") { UseShellExecute = false, WorkingDirectory = programDirectory };
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            using (var process = Process.Start(startInfo))
                process.WaitForExit();
            var entries = Path.Combine(eventLog, "Application");
            return Directory.Exists(entries) ? Directory.GetFiles(entries, "*.log").Select(File.ReadAllText).ToArray() : new string[0];
        }

        private static string Database(string name, string directory, string settings = "")
        {
            return $"<DatabaseBackupInfo><ConnectionString>Data Source=127.0.0.1,14330;User ID=backup;Password=backup</ConnectionString><Database>{name}</Database><Directory>{directory}</Directory>{settings}</DatabaseBackupInfo>";
        }

        [Fact]
        public void MissingBackupDirectoryWritesBothErrorEntries()
        {
            var directory = Path.Combine(Temp, "missing");

            var entries = Run(Database("Sales", directory));

            Assert.Equal(2, entries.Length);
            Assert.All(entries, entry => Assert.Contains("EntryType: 1", entry));
            Assert.Contains(entries, entry => entry.Contains($"Cannot write the backup log file of Sales into '{directory}'"));
            Assert.Contains(entries, entry => entry.Contains("Backup of Sales on 127.0.0.1,14330") && entry.Contains($"Backup directory '{directory}' not found."));
        }
    }
}
