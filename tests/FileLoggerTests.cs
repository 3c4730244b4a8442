/*
 * Checks that FileLogger writes one line per call, in call order, into a per-day file under the
 * given folder. Each line starts with a millisecond timestamp and a level tag, and the error line
 * also carries the exception's message.
 */
using System;
using System.IO;
using BigPlatformLauncher.Services;
using Xunit;

namespace BigPlatformLauncher.Tests
{
    public sealed class FileLoggerTests
    {
        [Fact]
        public void EachLevelLandsInTheDaysFileAndErrorCarriesTheException()
        {
            // A fresh GUID-named temp folder keeps runs apart, and the finally block removes it
            // even when an assertion fails.
            string directory = Path.Combine(Path.GetTempPath(), "bpl-logs-" + Guid.NewGuid().ToString("N"));
            try
            {
                var logger = new FileLogger(directory);
                logger.Info("启动");
                logger.Warn("扫描失败");
                logger.Error("切换失败", new InvalidOperationException("窗口丢失"));

                // The expected file name uses today's local date in yyyyMMdd form, and the lines
                // are read in the order they were logged.
                string[] lines = File.ReadAllLines(
                    Path.Combine(directory, "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
                Assert.EndsWith(" [INFO] 启动", lines[0]);
                Assert.EndsWith(" [WARN] 扫描失败", lines[1]);
                Assert.Contains(" [ERROR] 切换失败", lines[2]);
                Assert.Contains("窗口丢失", lines[2]);
                // Only the first line's prefix is checked against the full date, time and
                // millisecond layout.
                Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} ", lines[0]);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
