/*
 * End-to-end tests run the built program under Mono against a local SQL Server stub and an
 * aiosmtpd mailbox. They then inspect backup files, the file-based Mono event log and the received
 * mails. One fixture starts both servers for the class and owns a temp directory. Each Run call
 * overwrites BackupConfiguration.xml next to the test binaries, which is the same directory the
 * program loads it from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ZenlaNia.Garvetro.DbServer.Backup.Tests
{
    // Starts the SQL Server stand-in (127.0.0.1:14330) and aiosmtpd (127.0.0.1:2525) once for all tests.
    public class Servers : IDisposable
    {
        /// <summary>
        /// A random folder under the system temp path, static so the tests can reach it; it holds
        /// Sales.mdf, the mailbox, the event logs and the backup directories, and Dispose deletes
        /// it.
        /// </summary>
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process[] _servers;

        public Servers()
        {
            Directory.CreateDirectory(Temp);
            // The generations test expects to read this text back from the new backup file.
            File.WriteAllText(Path.Combine(Temp, "Sales.mdf"), "Sales data");
            var stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/sqlserver.py");
            _servers = new[] { Process.Start("/usr/bin/python3", $"{stub} 14330 {Temp}"), Process.Start("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox {Temp}/mail") };
            // Polls each port up to 100 times, 100 ms apart, about ten seconds in all, until a TCP
            // connect succeeds; if a server never comes up, the constructor still returns and the
            // tests fail later.
            foreach (var port in new[] { 14330, 2525 })
                for (var tries = 0; tries < 100 && !new TcpClient().ConnectAsync("127.0.0.1", port).ContinueWith(connect => !connect.IsFaulted).Result; tries++)
                    Thread.Sleep(100);
        }

        public void Dispose()
        {
            foreach (var server in _servers)
                server.Kill();
            Directory.Delete(Temp, true);
        }
    }

    public class ProgramTests : IClassFixture<Servers>
    {
        /// <summary>
        /// The fragment ends with an open EmailNotification element, so callers append the level
        /// and the closing tag.
        /// </summary>
        private const string Mail = "<EmailProvider><Host>127.0.0.1</Host><Port>2525</Port><From>backup@garvetro.test</From><To>admin@garvetro.test</To></EmailProvider><EmailNotification>";

        // Starts the built program as the scheduler does; returns the event log entries that it wrote.
        private static string[] Run(string databases)
        {
            // A new path for each run, so a call reads only the entries written by its own run.
            var eventLog = Path.Combine(Servers.Temp, Path.GetRandomFileName());
            var program = AppDomain.CurrentDomain.BaseDirectory;
            File.WriteAllText(Path.Combine(program, "BackupConfiguration.xml"), $"<BackupConfiguration><Databases>{databases}</Databases></BackupConfiguration>");
            var startInfo = new ProcessStartInfo("mono", Path.Combine(program, "BackupHelper.exe")) { UseShellExecute = false };
            // Mono's local event log writes entries as files under this path.
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            using (var process = Process.Start(startInfo))
                process.WaitForExit();
            // An absent directory means nothing was logged, and the call then returns an empty
            // array.
            return Directory.Exists(eventLog) ? Directory.GetFiles(eventLog + "/Application", "*.log").Select(File.ReadAllText).ToArray() : new string[0];
        }

        private static string Database(string name, string directory, string settings)
        {
            return $"<DatabaseBackupInfo><ConnectionString>Data Source=127.0.0.1,14330;User ID=backup;Password=backup</ConnectionString><Database>{name}</Database><Directory>{directory}</Directory>{settings}</DatabaseBackupInfo>";
        }

        [Fact]
        public void MissingBackupDirectoryWritesBothErrorEntries()
        {
            // The directory is never created, so the backup has nowhere to go.
            var directory = Path.Combine(Servers.Temp, "missing");

            var entries = Run(Database("Sales", directory, ""));

            // One entry is for the log file that could not be written and one is for the backup
            // error.
            Assert.Equal(2, entries.Length);
            Assert.Contains(entries, entry => entry.Contains($"Cannot write the backup log file of Sales into '{directory}'"));
            Assert.Contains(entries, entry => entry.Contains("Backup of Sales on 127.0.0.1,14330") && entry.Contains($"Backup directory '{directory}' not found."));
        }

        [Fact]
        public void BackupIsWrittenAndOnlyTheNewestGenerationsRemain()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Servers.Temp, "generations")).FullName;
            // Ages 1 to 3 days make 'Sales 1.bak' the newest old file and 'Sales 3.bak' the
            // oldest.
            for (var age = 1; age <= 3; age++)
            {
                File.WriteAllText($"{directory}/Sales {age}.bak", "");
                File.SetLastWriteTime($"{directory}/Sales {age}.bak", DateTime.Now.AddDays(-age));
            }

            var entries = Run(Database("Sales", directory, "<RemoveOlderBackupFiles>true</RemoveOlderBackupFiles><MaximumBackupGenerations>2</MaximumBackupGenerations>"));

            var backups = Directory.GetFiles(directory).OrderBy(name => name).ToArray();
            // With two generations kept, the new backup and 'Sales 1.bak' remain; names sort '1'
            // first, and the new file's name begins with its year, so backups[1] is the new backup
            // holding 'Sales data'.
            Assert.Equal(new[] { $"{directory}/Sales 1.bak", "Sales data" }, new[] { backups[0], File.ReadAllText(backups[1]) });
            // 4 is EventLogEntryType.Information, the type used by WriteSuccessEntry.
            Assert.Contains("EntryType: 4", Assert.Single(entries));
        }

        [Fact]
        public void FailedBackupIsMailedWithItsLogFileAndSuccessIsMailedWhenAsked()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Servers.Temp, "mailed")).FullName;

            // Unknown fails and is mailed under OnlyFailedBackups; Sales succeeds and is mailed
            // because its entry asks for successes too.
            var entries = Run(Database("Unknown", directory, Mail + "OnlyFailedBackups</EmailNotification>") + Database("Sales", directory, Mail + "SuccessAndFailedBackups</EmailNotification>"));

            Assert.Empty(entries);
            var logFile = Assert.Single(Directory.GetFiles(directory, "Unknown *.log"));
            Assert.Contains("Database 'Unknown' does not exist.", File.ReadAllText(logFile));
            // The aiosmtpd Mailbox handler stores each received message as a Maildir file under
            // new.
            var mails = Directory.GetFiles(Servers.Temp + "/mail/new").Select(File.ReadAllText).ToArray();
            // The attachment's filename must match the log file left in the backup directory.
            Assert.Contains(mails, mail => mail.Contains("Subject: Garvetro: backup failed") && mail.Contains($"filename=\"{Path.GetFileName(logFile)}\""));
            Assert.Contains(mails, mail => mail.Contains("Subject: Garvetro: backup succeeded") && mail.Contains("Backup of Sales on 127.0.0.1,14330"));
        }
    }
}
