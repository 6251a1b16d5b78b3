/*
 * Holds the user-editable settings for mail, contacts, calendar and Drive backups, plus static
 * paths for config, tokens, database and logs. Every property has a default, so a new instance is
 * a complete baseline, and Default returns a new one on each call. Config, database and logs sit
 * under a machine-wide application data root, while DefaultBackupFolder points into the current
 * user's profile. The static paths are recomputed on each access, and nothing here creates the
 * folders.
 */
using System;
using System.IO;

namespace GmailBackupTool.Common.Models
{
    public class AppSettings
    {
        public static AppSettings Default => new AppSettings();

        public string Theme { get; set; } = "Light";
        public bool UseCompression { get; set; } = false;
        public bool UseEncryption { get; set; } = false;
        public bool SkipDuplicates { get; set; } = true;
        public bool VerifyIntegrity { get; set; } = true;
        /// <summary>
        /// These two start with the same defaults as ImapClientSettings: invalid certificates
        /// rejected and a 120-second timeout.
        /// </summary>
        public bool AllowInvalidSslCertificates { get; set; } = false;
        public int ImapTimeoutSeconds { get; set; } = 120;
        public bool DisableLicenseModeForTesting { get; set; } = false;
        /// <summary>
        /// Evaluated as each instance is constructed, giving the EncryptionKeys folder under
        /// ConfigFolder.
        /// </summary>
        public string EncryptionKeyStoragePath { get; set; } = DefaultEncryptionKeyStoragePath;

        /// <summary>
        /// Built once from CommonApplicationData. ConfigFolder, DatabasePath and LogsFolder all
        /// derive from it.
        /// </summary>
        private static readonly string AppDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SelnoTo", "GmailBackupTool");

        public static string DefaultEncryptionKeyStoragePath =>
            Path.Combine(ConfigFolder, "EncryptionKeys");

        /// <summary>
        /// Starts empty rather than null, as do the contact, calendar and Drive last-destination
        /// paths.
        /// </summary>
        public string LastBackupDestinationPath { get; set; } = string.Empty;

        // ── Contacts settings ──
        public string ContactLastBackupDestinationPath { get; set; } = string.Empty;
        /// <summary>
        /// Contacts default to VCF with every field included, taken from the main contact list but
        /// not other contacts.
        /// </summary>
        public string ContactDefaultExportFormat { get; set; } = "VCF";
        public bool ContactIncludeAllContacts { get; set; } = true;
        public bool ContactIncludeOtherContacts { get; set; } = false;
        public bool ContactIncludeNames { get; set; } = true;
        public bool ContactIncludeEmailAddresses { get; set; } = true;
        public bool ContactIncludePhoneNumbers { get; set; } = true;
        public bool ContactIncludeAddresses { get; set; } = true;
        public bool ContactIncludeOrganizations { get; set; } = true;
        public bool ContactIncludeBirthdaysAndNotes { get; set; } = true;

        // ── Calendar settings ──
        public string CalendarLastBackupDestinationPath { get; set; } = string.Empty;
        /// <summary>
        /// Calendars default to ICS from primary and shared calendars but not subscribed ones, with
        /// no date range and every event field.
        /// </summary>
        public string CalendarDefaultExportFormat { get; set; } = "ICS";
        public bool CalendarIncludePrimaryCalendars { get; set; } = true;
        public bool CalendarIncludeSubscribedCalendars { get; set; } = false;
        public bool CalendarIncludeSharedCalendars { get; set; } = true;
        public bool CalendarUseDateRange { get; set; } = false;
        public bool CalendarIncludeTitleAndTime { get; set; } = true;
        public bool CalendarIncludeLocation { get; set; } = true;
        public bool CalendarIncludeDescription { get; set; } = true;
        public bool CalendarIncludeAttendees { get; set; } = true;
        public bool CalendarIncludeReminders { get; set; } = true;
        public bool CalendarIncludeConferenceLinks { get; set; } = true;

        // ── Drive settings ──
        public string DriveLastBackupDestinationPath { get; set; } = string.Empty;
        /// <summary>
        /// Drive defaults cover My Drive and every file type. Shared with me, shared drives,
        /// starred and trash are off.
        /// </summary>
        public bool DriveIncludeMyDrive { get; set; } = true;
        public bool DriveIncludeSharedWithMe { get; set; } = false;
        public bool DriveIncludeSharedDrives { get; set; } = false;
        public bool DriveIncludeDocuments { get; set; } = true;
        public bool DriveIncludeSpreadsheets { get; set; } = true;
        public bool DriveIncludePresentations { get; set; } = true;
        public bool DriveIncludeDrawings { get; set; } = true;
        public bool DriveIncludePdfs { get; set; } = true;
        public bool DriveIncludeImages { get; set; } = true;
        public bool DriveIncludeVideos { get; set; } = true;
        public bool DriveIncludeAudio { get; set; } = true;
        public bool DriveIncludeArchives { get; set; } = true;
        public bool DriveIncludeOtherFiles { get; set; } = true;
        public bool DriveIncludeStarred { get; set; } = false;
        public bool DriveIncludeTrash { get; set; } = false;
        public string DriveFolderLayout { get; set; } = "Preserve";
        /// <summary>
        /// Docs, Sheets, Slides and Drawings files default to DOCX, XLSX, PPTX and PNG.
        /// </summary>
        public string DriveDocsExport { get; set; } = "DOCX";
        public string DriveSheetsExport { get; set; } = "XLSX";
        public string DriveSlidesExport { get; set; } = "PPTX";
        public string DriveDrawingsExport { get; set; } = "PNG";
        public bool DriveCreateManifest { get; set; } = true;
        public bool DriveSkipUnchangedFiles { get; set; } = true;
        public bool DriveKeepDuplicateNames { get; set; } = true;
        public bool DriveExportShortcutsAsText { get; set; } = true;

        // ── Multi-account ──
        public MultiBackupMode MultiAccountBackupMode { get; set; }
        /// <summary>
        /// Two account backups at a time by default. MultiAccountBackupMode starts at its enum's
        /// zero value.
        /// </summary>
        public int MaxParallelAccountBackups { get; set; } = 2;
        public string LastGoogleAccountEmail { get; set; } = string.Empty;

        /// <summary>
        /// Lives in the user's profile, unlike the machine-wide paths below.
        /// </summary>
        public static string DefaultBackupFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ImapBackup");

        public static string ConfigFolder =>
            Path.Combine(AppDataRoot, "Config");

        public static string SettingsFilePath =>
            Path.Combine(ConfigFolder, "app_settings.json");

        public static string AccountsFilePath =>
            Path.Combine(ConfigFolder, "accounts.json");

        public static string TokensFolder =>
            Path.Combine(ConfigFolder, "tokens");

        /// <summary>
        /// The database sits beside Config under the data root, not inside it.
        /// </summary>
        public static string DatabasePath =>
            Path.Combine(AppDataRoot, "Database", "GmailBackup.db");

        /// <summary>
        /// AppLogger creates this folder and writes its daily files here.
        /// </summary>
        public static string LogsFolder =>
            Path.Combine(AppDataRoot, "Logs");
    }
}
