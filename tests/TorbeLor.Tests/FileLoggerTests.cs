/*
 * Checks log rotation at agent start. Today's log, filled just past 10 MiB, is archived under a
 * numeric suffix, a fresh log is begun, and the folder is pruned to ten files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TorbeLor.Tests
{
    public class FileLoggerTests
    {
        [Fact]
        public void PastTenMiBTheDaysLogIsArchivedAndOnlyTheTenNewestFilesStay()
        {
            string logDir = TestAgent.LogDirectory;
            if (Directory.Exists(logDir)) Directory.Delete(logDir, true);
            Directory.CreateDirectory(logDir);
            // Twelve old logs plus the archive and the new log make fourteen. Keeping ten removes
            // the four earliest-named, so 2000-01-05 sorts first.
            for (int day = 1; day <= 12; day++)
                File.WriteAllText(Path.Combine(logDir, $"agent-2000-01-{day:00}.log"), "old day");
            string today = $"agent-{DateTime.Now:yyyy-MM-dd}.log";
            using (var full = File.Create(Path.Combine(logDir, today)))
                full.SetLength(10 * 1024 * 1024 + 1);

            // Only starting and stopping an agent is needed to trigger the archiving and pruning.
            using (new TestAgent())
            {
            }

            var files = Directory.GetFiles(logDir).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToList();
            Assert.Equal(10, files.Count);
            Assert.Equal("agent-2000-01-05.log", files[0]);
            string archive = Assert.Single(files, name => name.StartsWith(today + "."));
            // The archive is named as today's file plus a dot and six digits, and it keeps the
            // full oversized content.
            Assert.Matches(@"\.\d{6}$", archive);
            Assert.Equal(10 * 1024 * 1024 + 1, new FileInfo(Path.Combine(logDir, archive)).Length);
            Assert.Contains("TorbeLor started", TestAgent.ReadLog(logDir));
        }
    }
}
