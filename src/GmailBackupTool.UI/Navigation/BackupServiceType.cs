/*
 * Names the backup services and supplies the display strings shown for each.
 * BackupServiceChangedEventArgs carries the chosen service as a read-only value.
 * BackupServiceLabels turns a service into step labels, page titles and short names, with a
 * generic fallback for None or any unlisted value.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GmailBackupTool.UI.Navigation
{
    /// <summary>
    /// None stands for "no service selected"; the label methods treat it as their fallback case.
    /// </summary>
    public enum BackupServiceType
    {
        None,
        Email,
        Contacts,
        Drive,
        Calendar
    }

    public class BackupServiceChangedEventArgs : EventArgs
    {
        public BackupServiceChangedEventArgs(BackupServiceType service)
        {
            Service = service;
        }

        public BackupServiceType Service { get; }
    }

    public static class BackupServiceLabels
    {
        /// <summary>
        /// True for Contacts, Drive and Calendar; false for Email and None.
        /// </summary>
        public static bool IsServiceOnlySetup(BackupServiceType service)
        {
            return service == BackupServiceType.Contacts
                || service == BackupServiceType.Drive
                || service == BackupServiceType.Calendar;
        }

        /// <summary>
        /// Each label keeps the same "3" step prefix followed by two spaces, so only the service
        /// word changes between services.
        /// </summary>
        public static string GetSetupStepLabel(BackupServiceType service)
        {
            switch (service)
            {
                case BackupServiceType.Email: return "3  Email Setup";
                case BackupServiceType.Contacts: return "3  Contact Setup";
                case BackupServiceType.Drive: return "3  Drive Setup";
                case BackupServiceType.Calendar: return "3  Calendar Setup";
                default: return "3  Setup";
            }
        }

        public static string GetSetupTitle(BackupServiceType service)
        {
            switch (service)
            {
                case BackupServiceType.Email: return "Email Backup Setup";
                case BackupServiceType.Contacts: return "Contact Backup Setup";
                case BackupServiceType.Drive: return "Drive Backup Setup";
                case BackupServiceType.Calendar: return "Calendar Backup Setup";
                default: return "Service Setup";
            }
        }

        public static string GetServiceName(BackupServiceType service)
        {
            switch (service)
            {
                case BackupServiceType.Contacts: return "Contact";
                case BackupServiceType.Email: return "Email";
                case BackupServiceType.Drive: return "Drive";
                case BackupServiceType.Calendar: return "Calendar";
                // None and any value cast from an undefined number both return "Service".
                default: return "Service";
            }
        }
    }
}
