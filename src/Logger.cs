using System;
using System.Diagnostics;
using System.IO;

namespace TrayApp
{
    /// <summary>
    /// Writes to one file per local day, BrokerAgent_yyyy-MM-dd.log, under
    /// ProgramData\Melviren\BrokerAgent\logs. Files older than 30 days are removed once, on first
    /// use. LastStatus holds the most recent message.
    /// </summary>
    public static class Logger
    {
        private static string logFile;
        private static readonly object logLock = new object();
        private static string logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Melviren", "BrokerAgent", "logs");

        // Store the latest status
        public static string LastStatus { get; private set; } = "Loading...";

        /// <summary>
        /// The static constructor runs before the first Log call. If it fails, logFile stays null,
        /// and every Log call then fails quietly with a NullReferenceException inside its catch.
        /// </summary>
        static Logger()
        {
            try
            {
                if (!Directory.Exists(logDirectory))
                {
                    Directory.CreateDirectory(logDirectory);
                    Debug.WriteLine($"[DEBUG] Created log directory: {logDirectory}");
                }
                // Cleanup runs only once per process start. A long-running process does not prune
                // again after midnight.
                CleanOldLogs();
                UpdateLogFile();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ERROR] Failed to initialize logger: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private static void UpdateLogFile()
        {
            try
            {
                var todayDate = DateTime.Now.ToString("yyyy-MM-dd");
                logFile = Path.Combine(logDirectory, $"BrokerAgent_{todayDate}.log");
                Debug.WriteLine($"[DEBUG] Log file path set to: {logFile}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ERROR] Failed to set log file path: {ex.Message}\n{ex.StackTrace}");
            }
        }

        public static void Log(string message)
        {
            try
            {
                // Switches to a new file when the date rolls over. The file check and the
                // timestamp read the same time, so a message at midnight stays with its date.
                var now = DateTime.Now;
                if (!logFile.Contains(now.ToString("yyyy-MM-dd")))
                {
                    UpdateLogFile();
                }
                var logMessage = $"{now:yyyy-MM-dd HH:mm:ss} - {message}";
                // LastStatus is updated even if the append below fails.
                LastStatus = message; // Update the latest status
                // Timer runs can overlap, so appends take turns.
                lock (logLock)
                {
                    File.AppendAllText(logFile, logMessage + Environment.NewLine);
                }
                Debug.WriteLine($"[DEBUG] Log written: {logMessage}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ERROR] Failed to write log: {ex.Message}\n{ex.StackTrace}");
            }
        }

        // Returns the path of today's log file
        public static string GetLatestLogFilePath()
        {
            try
            {
                var todayDate = DateTime.Now.ToString("yyyy-MM-dd");
                var todayLogFile = Path.Combine(logDirectory, $"BrokerAgent_{todayDate}.log");

                return todayLogFile;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ERROR] Failed to get latest log file path: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }

        private static void CleanOldLogs()
        {
            try
            {
                var logFiles = Directory.GetFiles(logDirectory, "*.log");
                // Age is measured from creation time, not from the date in the file name. For
                // example, on 2024-03-31 any file created before 2024-03-01 at the same time of
                // day is deleted.
                var cutoffDate = DateTime.Now.AddDays(-30);
                foreach (var file in logFiles)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.CreationTime < cutoffDate)
                    {
                        fileInfo.Delete();
                        Debug.WriteLine($"[DEBUG] Deleted old log file: {file}");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[ERROR] Failed to clean old log files: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
