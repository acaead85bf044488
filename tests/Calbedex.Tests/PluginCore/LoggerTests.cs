/*
 * Checks the singleton Logger through its file readers. Plain messages must reach only the session
 * log, errors must reach both the log and the error file, and old log files beyond fifty are
 * pruned oldest first. Writes happen in the background, so every check polls through WaitFor. Each
 * test tags its entries with a fresh GUID because the session files are shared with other tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using global::PluginCore.Logging;
using Xunit;

namespace Calbedex.Tests.PluginCore
{
    public class LoggerTests
    {
        // The logger writes on a background thread
        private static string WaitFor(Func<string> read, string text)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string content = read();
            while (!content.Contains(text) && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
                content = read();
            }
            return content;
        }

        [Fact]
        public void LogsMessagesAndErrorsToSessionFiles()
        {
            string marker = Guid.NewGuid().ToString();
            Logger.Instance.Log("Uploading model " + marker);
            try
            {
                throw new InvalidOperationException("Export failed " + marker);
            }
            catch (Exception e)
            {
                Logger.Instance.Log("", e);
            }

            WaitFor(Logger.Instance.GetLogsFileContent, "Export failed " + marker); // each entry is written by its own task
            // Waiting for each marker separately makes the result independent of which write
            // finished first.
            string logs = WaitFor(Logger.Instance.GetLogsFileContent, "Uploading model " + marker);
            Assert.StartsWith("ApplicationName: ", logs);
            Assert.Contains("Message: 'Uploading model " + marker + "'", logs);
            Assert.Contains("Message: 'Export failed " + marker + "', Exception:", logs); // empty message falls back to the exception's
            Assert.Contains("Type: 'System.InvalidOperationException'", logs);

            // The error file must get only the exception entry; the plain message must stay out of
            // it.
            string errors = WaitFor(Logger.Instance.GetErrorsFileContent, "Export failed " + marker);
            Assert.Contains("Export failed " + marker, errors);
            Assert.DoesNotContain("Uploading model " + marker, errors);
        }

        [Fact]
        public void KeepsAtMostFiftyLogFilesDroppingTheOldest()
        {
            string marker = Guid.NewGuid().ToString();
            Logger.Instance.Log("start " + marker);
            WaitFor(Logger.Instance.GetLogsFileContent, "start " + marker);

            // The folder under roaming application data where the test expects the logger's files.
            string logsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Calbedex", "Tekla", "Logs");
            try
            {
                // Sixty files with write times one minute apart, all far older than the session
                // log, so the count exceeds fifty and index 00 is the oldest.
                for (int i = 0; i < 60; i++)
                {
                    string old = Path.Combine(logsDir, $"logs_old_{i:00}_{marker}.txt");
                    File.WriteAllText(old, "old");
                    File.SetLastWriteTimeUtc(old, new DateTime(2001, 1, 1).AddMinutes(i));
                }

                // The test expects pruning to have run by the time this entry appears in the log.
                Logger.Instance.Log("after " + marker);
                string logs = WaitFor(Logger.Instance.GetLogsFileContent, "after " + marker);

                string[] files = Directory.GetFiles(logsDir);
                Assert.True(files.Length <= 50);
                Assert.DoesNotContain(files, f => f.Contains($"logs_old_00_{marker}")); // oldest went first
                Assert.StartsWith("ApplicationName: ", logs); // the session file itself stays
                Assert.Contains("start " + marker, logs);
            }
            finally
            {
                // Removes only this test's leftovers, matched by the marker, whether or not
                // pruning deleted them.
                foreach (string old in Directory.GetFiles(logsDir, $"logs_old_*_{marker}.txt"))
                    File.Delete(old);
            }
        }
    }
}
