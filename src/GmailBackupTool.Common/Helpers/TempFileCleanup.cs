/*
 * Manages the app's folder under the system temp path. CreateTempFilePath hands out unique file
 * names in its App subfolder. Both cleanup entry points delete that subfolder, then every other
 * entry under the app's temp folder except WebView2Cache. Startup cleanup also removes leftover
 * PST test files with fixed names from the temp root. Deletion failures are logged or ignored per
 * entry and do not escape the cleanup calls.
 */
using System;
using System.IO;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.Common.Helpers
{
    /// <summary>
    /// Tracks app-owned temporary paths and removes them on startup/exit.
    /// </summary>
    public static class TempFileCleanup
    {
        private const string SystemTempSubfolder = "GmailBackupTool";

        public static string AppTempDirectory => Path.Combine(
            Path.GetTempPath(), SystemTempSubfolder, "App");

        public static string SystemTempDirectory => Path.Combine(
            Path.GetTempPath(), SystemTempSubfolder);

        public static void CleanupOnStartup()
        {
            // The App subfolder is removed as a whole first, and the sweep that follows handles
            // its remaining siblings.
            CleanupDirectory(AppTempDirectory);
            CleanupSystemTempExceptWebView();
            CleanupLegacySmokeTestFiles();
        }

        public static void CleanupOnExit()
        {
            CleanupDirectory(AppTempDirectory);
            CleanupSystemTempExceptWebView();
        }

        /// <summary>
        /// Normalises the extension: blank becomes ".tmp" and "eml" becomes ".eml". The name is a
        /// GUID in "N" format, 32 hex digits with no hyphens.
        /// </summary>
        public static string CreateTempFilePath(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
                extension = ".tmp";
            if (!extension.StartsWith(".", StringComparison.Ordinal))
                extension = "." + extension;

            // The folder is recreated here because cleanup may have deleted it.
            Directory.CreateDirectory(AppTempDirectory);
            return Path.Combine(AppTempDirectory, $"{Guid.NewGuid():N}{extension}");
        }

        private static void CleanupDirectory(string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || !Directory.Exists(directoryPath))
                return;

            try
            {
                Directory.Delete(directoryPath, recursive: true);
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Temp cleanup skipped for {directoryPath}.", ex);
            }
        }

        private static void CleanupSystemTempExceptWebView()
        {
            if (!Directory.Exists(SystemTempDirectory))
                return;

            try
            {
                foreach (var entry in Directory.GetFileSystemEntries(SystemTempDirectory))
                {
                    string name = Path.GetFileName(entry);
                    // WebView2Cache, matched case-insensitively, survives every sweep.
                    if (name.Equals("WebView2Cache", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each entry has its own try, so one locked file does not stop the rest of the
                    // sweep.
                    try
                    {
                        if (File.Exists(entry))
                            File.Delete(entry);
                        else if (Directory.Exists(entry))
                            Directory.Delete(entry, recursive: true);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Temp cleanup skipped for {SystemTempDirectory}.", ex);
            }
        }

        private static void CleanupLegacySmokeTestFiles()
        {
            try
            {
                string root = Path.GetTempPath();
                string[] patterns =
                {
                    "pst_smoke_*.pst",
                    "pst_verify_test.pst",
                    "pst_smoke_keep.pst"
                };

                foreach (var pattern in patterns)
                {
                    // Only the top level of the temp root is searched, and the last two patterns
                    // are exact file names.
                    foreach (var file in Directory.GetFiles(root, pattern, SearchOption.TopDirectoryOnly))
                        TryDeleteFile(file);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Legacy temp PST cleanup skipped.", ex);
            }
        }

        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
