using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BigPlatformLauncher.Services
{
    /// <summary>
    /// Appends one line per call to the day's log file; pipe, process-exit and UI threads all log,
    /// so writes are serialized, and a failed write is swallowed because logging must never break a
    /// job.
    /// </summary>
    public sealed class FileLogger
    {
        private readonly object _sync = new object();
        private readonly Encoding _encoding = new UTF8Encoding(false);

        public FileLogger(string logDirectory)
        {
            LogDirectory = logDirectory;
        }

        public string LogDirectory { get; private set; }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message, Exception exception)
        {
            Write("ERROR", exception == null ? message : message + "：" + exception);
        }

        private void Write(string level, string message)
        {
            DateTime now = DateTime.Now;
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                " [" + level + "] " + message + Environment.NewLine;
            try
            {
                lock (_sync)
                {
                    // Created when first needed, so a log folder deleted while running comes back.
                    Directory.CreateDirectory(LogDirectory);
                    string path = Path.Combine(
                        LogDirectory,
                        "launcher-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                    File.AppendAllText(path, line, _encoding);
                }
            }
            catch
            {
                /* 日志写入失败不影响功能 */
            }
        }
    }
}
