/*
 * Appends timestamped, leveled lines to a log file per local date in a logs subfolder of
 * Program.ExeDirectory, with every write serialized by one lock. The writer is opened lazily and
 * reopened when the date changes. A running byte count triggers a size rollover that archives the
 * file and prunes old ones. Failures inside Log are swallowed, so logging does not throw to the
 * caller.
 */
using System;
using System.IO;
using System.Text;

namespace TorbeLor
{
    public class FileLogger : IDisposable
    {
        private readonly string _logDir;
        private readonly long _maxFileSizeBytes;
        private readonly int _maxFiles;

        private StreamWriter _writer;
        private string _currentDate;
        private long _currentSize;
        private readonly object _lock = new object();

        public FileLogger()
        {
            _logDir = Path.Combine(Program.ExeDirectory, "logs");
            _maxFileSizeBytes = 10 * 1024 * 1024;
            _maxFiles = 10;

            if (!Directory.Exists(_logDir))
                Directory.CreateDirectory(_logDir);
        }

        public void Log(string level, string message)
        {
            var now = DateTime.Now;
            var dateStr = now.ToString("yyyy-MM-dd");
            var line = $"[{now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}";

            lock (_lock)
            {
                try
                {
                    // Opens the file on first use, after Dispose, or when the date rolls over.
                    // Starting the count at the existing file's length keeps the size limit right
                    // across restarts.
                    if (_writer == null || _currentDate != dateStr)
                    {
                        _writer?.Flush();
                        _writer?.Dispose();

                        _currentDate = dateStr;
                        var logFile = Path.Combine(_logDir, $"agent-{dateStr}.log");
                        var fileInfo = new FileInfo(logFile);
                        _currentSize = fileInfo.Exists ? fileInfo.Length : 0;

                        _writer = new StreamWriter(logFile, append: true, encoding: Encoding.UTF8)
                        {
                            AutoFlush = true
                        };
                    }

                    // Checked before writing, so a file can go past 10 MiB by one line. The full
                    // file is renamed with a time suffix, such as .143005, and a fresh one is
                    // started. If the rename fails, the new writer appends to the same file.
                    if (_currentSize > _maxFileSizeBytes)
                    {
                        _writer.Flush();
                        _writer.Dispose();

                        var logFile = Path.Combine(_logDir, $"agent-{dateStr}.log");
                        var archivedFile = logFile + "." + now.ToString("HHmmss");
                        try
                        {
                            File.Move(logFile, archivedFile);
                        }
                        catch { }

                        _writer = new StreamWriter(logFile, append: true, encoding: Encoding.UTF8)
                        {
                            AutoFlush = true
                        };
                        _currentSize = 0;

                        CleanOldLogs();
                    }

                    _writer.WriteLine(line);
                    // Estimates the bytes written as the line's UTF-8 size plus 2 for the line
                    // break.
                    _currentSize += Encoding.UTF8.GetByteCount(line) + 2;
                }
                catch
                {
                }
            }
        }

        public void Info(string message) => Log("INFO", message);
        public void Warn(string message) => Log("WARN", message);
        public void Error(string message) => Log("ERROR", message);
        /// <summary>
        /// Records only the exception's type name and message, not its stack trace.
        /// </summary>
        public void Error(string message, Exception ex) => Log("ERROR", $"{message} | {ex.GetType().Name}: {ex.Message}");

        /// <summary>
        /// Keeps 10 log files by name order. The yyyy-MM-dd date makes older days sort first, so
        /// with 13 matching files the first 3 after sorting are deleted.
        /// </summary>
        private void CleanOldLogs()
        {
            try
            {
                var files = Directory.GetFiles(_logDir, "agent-*.log*");
                if (files.Length > _maxFiles)
                {
                    Array.Sort(files);
                    for (int i = 0; i < files.Length - _maxFiles; i++)
                    {
                        File.Delete(files[i]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets the writer to null under the lock, so a later Log call reopens the file instead of
        /// using a disposed writer.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _writer?.Flush();
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
