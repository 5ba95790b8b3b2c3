/*
 * Writes diagnostic lines tagged with a local timestamp and an area name to the debugger output
 * and appends them to a log file, and swallows failures of both writes so they do not reach the
 * caller. LogException and LogTiming only build a message and pass it to Log. Log calls
 * ResolveLogPath on each write, which picks the file from app settings and falls back to a
 * temp-folder path. A shared static lock serializes the file appends.
 */
using System;
using System.IO;
using System.Configuration;

namespace ExcelAddIn1
{
    internal static class CysaFenDebugLog
    {
        /// <summary>
        /// Guards only the append, so concurrent callers in this process do not interleave their
        /// lines; directory creation runs outside it.
        /// </summary>
        private static readonly object LogLock = new object();

        public static void Log(string area, string message)
        {
            // Blank or whitespace messages are dropped, so no line is written at all, not even a
            // timestamp.
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            string normalizedArea = string.IsNullOrWhiteSpace(area) ? "General" : area.Trim();
            // An area of " Ocr " and message "done" produce "[yyyy-MM-dd HH:mm:ss.fff] [Ocr] done"
            // in local time; a blank area becomes "General".
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{normalizedArea}] {message}";
            try
            {
                System.Diagnostics.Debug.WriteLine(line);
            }
            catch
            {
            }

            try
            {
                // The path is resolved again on every call and is not cached here.
                string logPath = ResolveLogPath();
                string directory = Path.GetDirectoryName(logPath);
                // A bare file name, such as the last fallback, has an empty directory part, so
                // creation is skipped rather than attempted on an empty path.
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                lock (LogLock)
                {
                    File.AppendAllText(logPath, line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs an exception with the operation that failed, its type, message and stack trace.
        /// </summary>
        public static void LogException(string area, Exception exception, string operation = null)
        {
            if (exception == null)
            {
                return;
            }

            // An operation of "Load " gives "Load failed: InvalidOperationException: <message>",
            // then a newline and the stack trace; without an operation the message starts at the
            // type name.
            string prefix = string.IsNullOrWhiteSpace(operation) ? string.Empty : operation.Trim() + " failed: ";
            Log(area, prefix + exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace);
        }

        public static void LogTiming(string area, string operation, long elapsedMs, string details = null)
        {
            // For ("Scan", 42, null) the message is "Scan took 42ms"; with details "p=3" it
            // becomes "Scan took 42ms | p=3".
            string normalizedOperation = string.IsNullOrWhiteSpace(operation) ? "operation" : operation.Trim();
            string message = string.IsNullOrWhiteSpace(details)
                ? $"{normalizedOperation} took {elapsedMs}ms"
                : $"{normalizedOperation} took {elapsedMs}ms | {details}";

            Log(area, message);
        }

        /// <summary>
        /// Resolution order is CysaFen.DebugLog, then CysaFen.StartupDebugLog, then
        /// CysaFenStartup.log in the temp folder, then the bare file name relative to the working
        /// directory. Environment variables such as %TEMP% in configured paths are expanded.
        /// </summary>
        private static string ResolveLogPath()
        {
            // Each setting is read in its own try block, so a failure reading configuration falls
            // through to the next option instead of ending the lookup.
            try
            {
                string configuredPath = (ConfigurationManager.AppSettings["CysaFen.DebugLog"] ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(configuredPath))
                {
                    return Environment.ExpandEnvironmentVariables(configuredPath);
                }
            }
            catch
            {
            }

            try
            {
                string legacyConfiguredPath = (ConfigurationManager.AppSettings["CysaFen.StartupDebugLog"] ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(legacyConfiguredPath))
                {
                    return Environment.ExpandEnvironmentVariables(legacyConfiguredPath);
                }
            }
            catch
            {
            }

            try
            {
                return Path.Combine(Path.GetTempPath(), "CysaFenStartup.log");
            }
            catch
            {
                return "CysaFenStartup.log";
            }
        }
    }
}
