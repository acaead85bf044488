/*
 * Writes a per-session log file and a per-session error file under the roaming application data
 * folder, and can also report errors to a BIM service. The static constructor builds one key from
 * the UTC start time plus a GUID, creates both files with a session header, and then creates the
 * single instance that Instance returns. Log builds a LogMessage, hands the disk write to a
 * background runner, and, when asked, sends the text to the service. Every file write, cleanup and
 * read is serialised on LogFilesLock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using PluginCore.Utilities;
using PluginCore.Shared;
using System.Net.NetworkInformation;
using PluginCore.Comments.Threading;
using PluginCore.Logging;
using PluginCore.RPC;
using System.Linq;

namespace PluginCore.Logging
{
    /// <summary>
    /// Thread-safe singleton
    /// 
    /// The logger provides a way to log messages in the Calbedex applications. 
    /// The LogMessage will be written to a log file on the Calbedex local AppData folder.
    /// An optional Exception can be provided which will be appended to the LogMessage and written in the log file.
    /// </summary>
    public sealed class Logger
    {
        /// <summary>
        /// Title used by DisplayErrorLogMessageToUser when the caller passes null.
        /// </summary>
        private const string DefaultErrorLogTitle = "Calbedex plugin error";
        private static Logger _Instance = null;
        private static readonly object LoggerLock = new object();
        /// <summary>
        /// Lets a failure inside the background write be logged once. The flag is cleared on the
        /// first failure and never set back, so later write failures are dropped silently.
        /// </summary>
        private bool TryLoggingErrorWhileWritingToLogFiles = true;

        /// <summary>
        /// Runs once, before Logger is first used, so both session files exist before any Log call.
        /// If a folder or file cannot be created, the exception surfaces as a
        /// TypeInitializationException and Logger cannot be used.
        /// </summary>
        static Logger()
        {
            // Create log file when logger is created so it reflects app opening/start

            // Build file content
            string uniqueLogFileKey = DateTime.UtcNow.ToString("yyyy-MM-dd_HH.mm.ss.fff") + "_" + Guid.NewGuid().ToString();
            // The same header starts both files, so each file names the application, the plugin
            // and their versions on its own.
            string initialContent = GetSessionApplicationInfoAsString();

            // Both file names carry the same key, so a session's logs_ file and errors_ file can
            // be paired by name.
            SessionLogsFileName = Path.Combine(GetLogDirectory("Logs").FullName, $"logs_{uniqueLogFileKey}.txt");
            File.WriteAllText(SessionLogsFileName, initialContent);

            SessionErrorsFileName = Path.Combine(GetLogDirectory("Errors").FullName, $"errors_{uniqueLogFileKey}.txt");
            File.WriteAllText(SessionErrorsFileName, initialContent);

            // Created only after both file names are set, because every write reads those static
            // fields.
            _Instance = new Logger();
        }

        public static Logger Instance
        {
            get
            {
                // The instance is assigned once by the static constructor; the getter only reads
                // that reference under LoggerLock.
                lock (LoggerLock)
                {
                    return _Instance;
                }
            }
        }

        private static string GetSessionApplicationInfoAsString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("ApplicationName: " + PluginSession.ApplicationName);
            builder.AppendLine("ApplicationVersion: " + PluginSession.ApplicationVersion);
            builder.AppendLine($"Plugin: {PluginSession.Plugin}");
            builder.AppendLine("PluginVersion: " + PluginSession.PluginVersion);
            builder.AppendLine("============================================");

            return builder.ToString();
        }

        /// <summary>
        /// Keeps the caller's text, untrimmed, when it has any non-blank character. Otherwise it
        /// falls back to the exception message, and then to an empty string. For example, the
        /// message "  " with an exception whose message is "Timeout" gives Message "Timeout".
        /// </summary>
        private LogMessage CreateLogMessage(string message, Exception exception = null)
        {
            return new LogMessage()
            {
                Message = !String.IsNullOrEmpty(message?.Trim()) ? message : (exception != null ? exception.Message : string.Empty),
                Exception = exception,
                Timestamp = DateTime.UtcNow
            };
        }


        /// <summary>
        /// Returns the built message so the caller can also show it through DisplayLogMessageToUser
        /// or DisplayErrorLogMessageToUser. The disk write is queued on every call. The server
        /// report is sent only when the flag is true and a login exists.
        /// </summary>
        public LogMessage Log(string message, Exception exception = null, bool reportAsErrorToBimServer = false)
        {
            LogMessage logMessage = CreateLogMessage(message, exception);

            LogToDisc(logMessage);

            if (reportAsErrorToBimServer)
            {
                TryLogErrorToBimServer(logMessage);
            }

            return logMessage;
        }


        /// <summary>
        /// Shared by the background writers and by GetLogsFileContent and GetErrorsFileContent, so
        /// no read overlaps an append or a deletion.
        /// </summary>
        private static readonly object LogFilesLock = new object();
        /// <summary>
        /// Cap on files per directory; CleanLogDirectory trims to one below this before each
        /// append.
        /// </summary>
        private const int MAX_LOG_FILES_IN_DIRECTORY = 50;

        /// <summary>
        /// Set only by the static constructor and fixed for the rest of the session.
        /// </summary>
        private static string SessionLogsFileName;
        private static string SessionErrorsFileName;

        private void LogToDisc(LogMessage logMessage)
        {
            // The write runs through ThreadingUtil.RunInBackground, so any exception from it is
            // caught in this lambda and never reaches the caller of Log.
            ThreadingUtil.RunInBackground(() =>
            {
                try
                {
                    // Lock to prevent accessing the same log file at the same time E.g. trying to move it or delete it while its being written to
                    lock (LogFilesLock)
                    {
                        // The text is built once and reused, so the entry in the error file
                        // matches the entry in the log file.
                        string logMessageToString = logMessage.ToString();

                        // Add general log message
                        var logsDir = GetLogDirectory("Logs");
                        // Trimming happens before the append, so the directory holds at most the
                        // cap while the session file is written.
                        CleanLogDirectory(logsDir);
                        File.AppendAllText(SessionLogsFileName, logMessageToString);

                        // Add specific if type error
                        if (logMessage.Exception != null)
                        {
                            var errorsDir = GetLogDirectory("Errors");
                            CleanLogDirectory(errorsDir);
                            File.AppendAllText(SessionErrorsFileName, logMessageToString);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reporting the failure calls Log again, which queues another write. Clearing
                    // the flag first means a second failure ends the chain instead of looping for
                    // as long as the disk fault lasts.
                    if (TryLoggingErrorWhileWritingToLogFiles)
                    {
                        TryLoggingErrorWhileWritingToLogFiles = false;
                        Log("Encountered error while writing to log files", exception);
                    }
                }
            });
        }

        // Bim service is lazy loaded, to prevent cyclic calls 
        CADClient BimService = null;
        /// <summary>
        /// Does nothing until a login exists. The service client is created on the first reported
        /// error from the login's credentials and environment endpoint, and is then reused.
        /// </summary>
        void TryLogErrorToBimServer(LogMessage logMessage)
        {
            if (PluginSession.LoginInfo != null)
            {
                if (BimService == null)
                {
                    BimService = new PluginService(PluginSession.LoginInfo.Auth, PluginSession.Plugin, new Endpoints(PluginSession.LoginInfo.Environment).BIMServiceEndpoint);
                }

                BimService.LogError(logMessage.ToString());
            }
        }

        public void DisplayLogMessageToUser(LogMessage logMessage)
        {
            Utilities.MessageBox.ShowLogMessage(logMessage, null, MessageBoxButton.OK, MessageBoxImage.Information);
        }


        public void DisplayErrorLogMessageToUser(LogMessage logMessage, string title = null)
        {
            Utilities.MessageBox.ShowLogMessage(logMessage, title ?? DefaultErrorLogTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Returns an empty string when the session file is missing. The read takes LogFilesLock,
        /// so it never sees a half-written append.
        /// </summary>
        public string GetLogsFileContent()
        {
            lock (LogFilesLock)
            {
                string logsContent = string.Empty;
                if (File.Exists(SessionLogsFileName))
                {
                    logsContent += File.ReadAllText(SessionLogsFileName);
                }

                return logsContent;
            }
        }

        /// <summary>
        /// Same locking and empty-string rule as GetLogsFileContent, applied to the session error
        /// file.
        /// </summary>
        public string GetErrorsFileContent()
        {
            lock (LogFilesLock)
            {
                string errorContent = string.Empty;
                if (File.Exists(SessionErrorsFileName))
                {
                    errorContent += File.ReadAllText(SessionErrorsFileName);
                }

                return errorContent;
            }
        }

        /// <summary>
        /// Resolves to the roaming AppData folder, then Calbedex, then the plugin name, then Logs
        /// or Errors. The folder is created when it is missing.
        /// </summary>
        private static DirectoryInfo GetLogDirectory(string subDirectory)
        {
            return LoggerUtil.GetDirectoryInfo(Path.Combine(LoggerUtil.GetAppDataRoamingCalbedexFolderPath(), PluginSession.Plugin.ToString(), subDirectory));
        }

        /// <summary>
        /// Deletes the oldest files by last write time until one slot is free. For example, with 50
        /// files, 50 - 50 + 1 = 1 file is deleted; with 53 files, 4 are deleted, leaving 49. Below
        /// 50 files, nothing is deleted.
        /// </summary>
        private void CleanLogDirectory(DirectoryInfo logDir)
        {
            FileInfo[] logFiles = logDir.GetFiles();
            if (logFiles.Length >= MAX_LOG_FILES_IN_DIRECTORY)
            {
                // Remove the oldest files to make space for the new
                foreach (FileInfo oldFile in logFiles.OrderBy(f => f.LastWriteTimeUtc).Take(logFiles.Length - MAX_LOG_FILES_IN_DIRECTORY + 1))
                {
                    File.Delete(oldFile.FullName);
                }
            }
        }

        /// <summary>
        /// One log entry: the message text, an optional exception, and the UTC time set when it was
        /// created.
        /// </summary>
        public class LogMessage
        {
            public string Message;
            public Exception Exception;
            public DateTime Timestamp;

            /// <summary>
            /// Produces "[time]: Message: '...'". When there is an exception, the formatted
            /// exception follows between separator lines. Every entry ends with a line break so
            /// entries stay apart in the file.
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();

                // Title and stack trace

                builder.Append($"[{Timestamp}]: ");
                builder.Append("Message: '" + Message + "'");

                if (Exception != null)
                {
                    builder.AppendLine(", Exception:");
                    builder.AppendLine("============================================");
                    builder.AppendLine(LoggerUtil.FormatException(Exception));
                    builder.AppendLine("============================================");
                }

                builder.AppendLine();

                return builder.ToString();
            }
        }
    }

    class LoggerUtil
    {
        /// <summary>
        /// Returns the existing folder, or creates it and returns the new one, so callers can write
        /// into it straight away.
        /// </summary>
        public static DirectoryInfo GetDirectoryInfo(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);

            if (!dir.Exists)
            {
                dir = Directory.CreateDirectory(path);
            }

            return dir;
        }

        public static string GetAppDataRoamingCalbedexFolderPath()
        {
            // SpecialFolderOption.Create makes the system application data folder if it does not
            // exist yet.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Calbedex");
        }

        /// <summary>
        /// Reads the line of the outermost exception's top frame. The result is 0 when there is no
        /// frame or no file and line information.
        /// </summary>
        private static int GetExceptionLineNumber(Exception e)
        {
            var st = new StackTrace(e, true);
            var frame = st.GetFrame(0);

            return frame?.GetFileLineNumber() ?? 0;
        }

        /// <summary>
        /// Joins the messages of the whole inner-exception chain and appends each inner stack
        /// trace. For example, an outer exception "A" wrapping an inner "B" gives the message "A
        /// --&gt; B".
        /// </summary>
        public static string FormatException(Exception exception)
        {
            string formattedMessage = exception.Message;
            string formattedStackTrace = exception.StackTrace;
            int lineNumber = GetExceptionLineNumber(exception);

            Exception nextException = exception;
            while (nextException.InnerException != null)
            {
                nextException = nextException.InnerException;
                formattedMessage += " --> " + nextException.Message;
                formattedStackTrace += "\nInnerStack:\n\t" + nextException.StackTrace;
            }

            // Type reports the innermost exception, while Linenumber comes from the outermost one.
            return $"Message: '{formattedMessage}'\nType: '{nextException.GetType()}'\nStacktrace: '{formattedStackTrace}'\nLinenumber: {lineNumber}";
        }

        /// <summary>
        /// Lists the OS version and every adapter that is up and not loopback. Any failure is
        /// appended to the text instead of being thrown.
        /// </summary>
        static string GetMachineInfo()
        {
            string machineInfo = "";

            try
            {
                machineInfo = "OS version: " + Environment.OSVersion.VersionString;

                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface adapter in nics)
                {
                    if (adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        machineInfo += "\nNetwork:";
                        machineInfo += "\n\tName: " + adapter.Name;
                        machineInfo += "\n\tDescription: " + adapter.Description;
                        machineInfo += "\n\tSpeed: " + adapter.Speed.ToString();
                        machineInfo += "\n\tType: " + adapter.NetworkInterfaceType.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                machineInfo += $"\nFailed getting all machineInfo: {e.GetType()} - {e.Message}";
            }

            return machineInfo;
        }
    }
}
