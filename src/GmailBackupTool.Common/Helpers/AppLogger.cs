/*
 * Appends timestamped lines at INFO, WARN or ERROR level to a per-day file in
 * AppSettings.LogsFolder, with the full text of any exception on the lines that follow. A lock
 * serialises writes within the process, and any error while logging is discarded, so a log call
 * never throws to its caller.
 */
using System;
using System.IO;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.Common.Helpers
{
    public static class AppLogger
    {
        private static readonly object Sync = new object();

        public static void Info(string message)    => Write("INFO",  message, null);
        public static void Warning(string message, Exception ex = null) => Write("WARN",  message, ex);
        public static void Error(string message,   Exception ex = null) => Write("ERROR", message, ex);

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
                if (ex != null)
                    line += $"{Environment.NewLine}{ex}";  // full inner + stack trace

                lock (Sync)
                {
                    Directory.CreateDirectory(AppSettings.LogsFolder);
                    var path = Path.Combine(AppSettings.LogsFolder, $"imap_backup_{DateTime.Now:yyyy-MM-dd}.log");
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
