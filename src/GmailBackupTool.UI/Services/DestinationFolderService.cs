/*
 * Reads and stores the last destination folder for each backup service, and opens a folder in the
 * system shell. The paths live in the shared AppSettingsService settings. Contacts, Calendar and
 * Drive have their own fields, while Email, None and any other value share the general field.
 * Problems opening a folder are shown to the user in message boxes instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using GmailBackupTool.Common.Models;
using GmailBackupTool.UI.Navigation;

namespace GmailBackupTool.UI.Services
{
    /// <summary>
    /// Persists the last backup destination and opens it in Explorer.
    /// </summary>
    public static class DestinationFolderService
    {
        /// <summary>
        /// Falls back in order: the service's own path, then the general path, then the default
        /// backup folder. For Drive with an empty Drive path and a general path of "D:\Mail", the
        /// result is "D:\Mail".
        /// </summary>
        public static string GetLastDestinationPath(BackupServiceType service)
        {
            var settings = AppSettingsService.Instance.Current;
            var path = GetServicePath(settings, service);
            if (string.IsNullOrWhiteSpace(path))
                path = settings.LastBackupDestinationPath;

            if (!string.IsNullOrWhiteSpace(path))
                return path;

            return AppSettings.DefaultBackupFolder;
        }

        /// <summary>
        /// Blank input is ignored. The path is trimmed and compared with the stored one, ignoring
        /// case. Only a real change is written, and then the whole current settings object is
        /// saved, which can throw InvalidOperationException. Storing " d:\backup " over "D:\Backup"
        /// writes nothing.
        /// </summary>
        public static void SaveLastDestinationPath(BackupServiceType service, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            var normalizedPath = path.Trim();
            var settings = AppSettingsService.Instance.Current;
            var pathChanged = !string.Equals(
                GetServicePath(settings, service),
                normalizedPath,
                StringComparison.OrdinalIgnoreCase);

            if (pathChanged)
                SetServicePath(settings, service, normalizedPath);

            if (pathChanged)
                AppSettingsService.Instance.Save(settings);
        }

        public static void OpenDestinationFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show("No destination folder is set.", "Open Folder",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Trimmed so stray spaces do not make an existing folder look missing.
            var folderPath = path.Trim();
            if (!Directory.Exists(folderPath))
            {
                MessageBox.Show(
                    "The destination folder does not exist yet:\n" + folderPath,
                    "Open Folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // UseShellExecute hands the folder path to the shell, which opens it in its
                // default folder viewer instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folderPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open folder:\n" + ex.Message, "Open Folder",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string GetServicePath(AppSettings settings, BackupServiceType service)
        {
            switch (service)
            {
                case BackupServiceType.Contacts:
                    return settings.ContactLastBackupDestinationPath;
                case BackupServiceType.Calendar:
                    return settings.CalendarLastBackupDestinationPath;
                case BackupServiceType.Drive:
                    return settings.DriveLastBackupDestinationPath;
                // Email and None both use the general LastBackupDestinationPath.
                default:
                    return settings.LastBackupDestinationPath;
            }
        }

        private static void SetServicePath(AppSettings settings, BackupServiceType service, string path)
        {
            switch (service)
            {
                case BackupServiceType.Contacts:
                    settings.ContactLastBackupDestinationPath = path;
                    break;
                case BackupServiceType.Calendar:
                    settings.CalendarLastBackupDestinationPath = path;
                    break;
                case BackupServiceType.Drive:
                    settings.DriveLastBackupDestinationPath = path;
                    break;
                default:
                    settings.LastBackupDestinationPath = path;
                    break;
            }
        }
    }
}
