/*
 * Loads, normalizes and saves the application settings as indented JSON, and pushes the IMAP
 * values into the process-wide ImapClientSettings. One lazily created instance holds the current
 * AppSettings. Current loads from disk on first read, and Save replaces the cached object only
 * after the file is written. Load and Save both run ApplyDefaults, which repairs blank paths,
 * invalid format names and option groups left with nothing selected, so callers can rely on those
 * values being filled.
 */
using System;
using System.IO;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Common.Helpers;
using Newtonsoft.Json;

namespace GmailBackupTool.UI.Services
{
    /// <summary>
    /// Singleton service managing app settings persistence.
    /// </summary>
    public class AppSettingsService
    {
        /// <summary>
        /// Guards only the creation of the instance; reads and writes of the settings themselves
        /// are not locked.
        /// </summary>
        private static readonly object _lock = new object();
        private static AppSettingsService _instance;

        public static AppSettingsService Instance
        {
            get
            {
                // Double-checked: the outer test skips the lock once the instance exists, and the
                // inner test stops two threads that both passed the first check from each
                // constructing one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new AppSettingsService();
                    }
                }
                return _instance;
            }
        }

        private AppSettingsService() { }

        private AppSettings _current;
        public AppSettings Current
        {
            get
            {
                // The first access triggers a disk read; later reads return the cached object even
                // if the file changes.
                if (_current == null) Load();
                return _current;
            }
        }

        public AppSettings Load()
        {
            try
            {
                var path = AppSettings.SettingsFilePath;
                if (File.Exists(path))
                {
                    var json  = File.ReadAllText(path);
                    // A JSON literal of null deserializes to null, so the default settings are
                    // used in its place.
                    _current  = JsonConvert.DeserializeObject<AppSettings>(json) ?? AppSettings.Default;
                    ApplyDefaults(_current);
                    ApplyImapSettings(_current);
                    // The raw text is checked rather than the object because ApplyDefaults has
                    // already filled EncryptionKeyStoragePath. A file whose JSON never contains
                    // that key and asks for Dark is switched to Light in memory.
                    if (!json.Contains("EncryptionKeyStoragePath")
                        && string.Equals(_current.Theme, "Dark", StringComparison.OrdinalIgnoreCase))
                    {
                        _current.Theme = "Light";
                    }
                }
                else
                {
                    _current = AppSettings.Default;
                }
            }
            catch
            {
                // Any failure reading or parsing the file, including invalid JSON, falls back to
                // defaults instead of throwing.
                _current = AppSettings.Default;
            }
            return _current;
        }

        /// <summary>
        /// Mutates the given object in place. Null strings become empty, a blank theme becomes
        /// Light, and a non-positive timeout becomes 120. Each format field outside its allowed
        /// list is reset to its first choice; for example, a DriveDocsExport of "RTF" becomes
        /// "DOCX".
        /// </summary>
        private static void ApplyDefaults(AppSettings settings)
        {
            if (settings == null) return;

            if (string.IsNullOrWhiteSpace(settings.Theme))
                settings.Theme = "Light";
            if (string.IsNullOrWhiteSpace(settings.EncryptionKeyStoragePath))
                settings.EncryptionKeyStoragePath = AppSettings.DefaultEncryptionKeyStoragePath;
            if (settings.LastBackupDestinationPath == null)
                settings.LastBackupDestinationPath = string.Empty;
            if (settings.ContactLastBackupDestinationPath == null)
                settings.ContactLastBackupDestinationPath = string.Empty;
            if (settings.CalendarLastBackupDestinationPath == null)
                settings.CalendarLastBackupDestinationPath = string.Empty;
            if (settings.DriveLastBackupDestinationPath == null)
                settings.DriveLastBackupDestinationPath = string.Empty;
            if (settings.LastGoogleAccountEmail == null)
                settings.LastGoogleAccountEmail = string.Empty;
            if (settings.ImapTimeoutSeconds <= 0)
                settings.ImapTimeoutSeconds = 120;
            if (!IsOneOf(settings.ContactDefaultExportFormat, "VCF", "CSV"))
                settings.ContactDefaultExportFormat = "VCF";
            // Each option group with no flag set gets a starting selection; groups with at least
            // one flag set are left untouched.
            if (!settings.ContactIncludeAllContacts && !settings.ContactIncludeOtherContacts)
                settings.ContactIncludeAllContacts = true;
            // With all six contact fields off, names, email addresses and phone numbers are turned
            // back on; the other three stay off.
            if (!settings.ContactIncludeNames
                && !settings.ContactIncludeEmailAddresses
                && !settings.ContactIncludePhoneNumbers
                && !settings.ContactIncludeAddresses
                && !settings.ContactIncludeOrganizations
                && !settings.ContactIncludeBirthdaysAndNotes)
            {
                settings.ContactIncludeNames = true;
                settings.ContactIncludeEmailAddresses = true;
                settings.ContactIncludePhoneNumbers = true;
            }
            if (!IsOneOf(settings.CalendarDefaultExportFormat, "ICS", "CSV"))
                settings.CalendarDefaultExportFormat = "ICS";
            if (!settings.CalendarIncludePrimaryCalendars
                && !settings.CalendarIncludeSharedCalendars
                && !settings.CalendarIncludeSubscribedCalendars)
            {
                settings.CalendarIncludePrimaryCalendars = true;
            }
            if (!settings.CalendarIncludeTitleAndTime
                && !settings.CalendarIncludeLocation
                && !settings.CalendarIncludeDescription
                && !settings.CalendarIncludeAttendees
                && !settings.CalendarIncludeReminders
                && !settings.CalendarIncludeConferenceLinks)
            {
                settings.CalendarIncludeTitleAndTime = true;
            }
            if (!settings.DriveIncludeMyDrive
                && !settings.DriveIncludeSharedWithMe
                && !settings.DriveIncludeSharedDrives
                && !settings.DriveIncludeStarred
                && !settings.DriveIncludeTrash)
            {
                settings.DriveIncludeMyDrive = true;
            }
            // Unlike the other groups, an empty file-type selection re-enables all ten types.
            if (!settings.DriveIncludeDocuments
                && !settings.DriveIncludeSpreadsheets
                && !settings.DriveIncludePresentations
                && !settings.DriveIncludeDrawings
                && !settings.DriveIncludePdfs
                && !settings.DriveIncludeImages
                && !settings.DriveIncludeVideos
                && !settings.DriveIncludeAudio
                && !settings.DriveIncludeArchives
                && !settings.DriveIncludeOtherFiles)
            {
                settings.DriveIncludeDocuments = true;
                settings.DriveIncludeSpreadsheets = true;
                settings.DriveIncludePresentations = true;
                settings.DriveIncludeDrawings = true;
                settings.DriveIncludePdfs = true;
                settings.DriveIncludeImages = true;
                settings.DriveIncludeVideos = true;
                settings.DriveIncludeAudio = true;
                settings.DriveIncludeArchives = true;
                settings.DriveIncludeOtherFiles = true;
            }
            if (!IsOneOf(settings.DriveFolderLayout, "Preserve", "Type", "Flat"))
                settings.DriveFolderLayout = "Preserve";
            if (!IsOneOf(settings.DriveDocsExport, "DOCX", "PDF", "ODT", "TXT"))
                settings.DriveDocsExport = "DOCX";
            if (!IsOneOf(settings.DriveSheetsExport, "XLSX", "PDF", "CSV", "ODS"))
                settings.DriveSheetsExport = "XLSX";
            if (!IsOneOf(settings.DriveSlidesExport, "PPTX", "PDF", "ODP"))
                settings.DriveSlidesExport = "PPTX";
            if (!IsOneOf(settings.DriveDrawingsExport, "PNG", "PDF", "SVG"))
                settings.DriveDrawingsExport = "PNG";
        }

        /// <summary>
        /// Trims and compares ignoring case but does not rewrite the stored value, so " csv" passes
        /// and stays as written. Null or whitespace always fails.
        /// </summary>
        private static bool IsOneOf(string value, params string[] allowedValues)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            foreach (var allowedValue in allowedValues)
            {
                if (string.Equals(value.Trim(), allowedValue, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Public so callers can push IMAP values without saving. Null falls back to the default
        /// settings, and a non-positive timeout is replaced with 120 seconds.
        /// </summary>
        public static void ApplyImapSettings(AppSettings settings)
        {
            if (settings == null)
                settings = AppSettings.Default;

            ImapClientSettings.AllowInvalidSslCertificates = settings.AllowInvalidSslCertificates;
            ImapClientSettings.TimeoutSeconds = settings.ImapTimeoutSeconds > 0
                ? settings.ImapTimeoutSeconds
                : 120;
        }

        public void Save(AppSettings settings)
        {
            // ApplyDefaults also changes the caller's object, so the instance passed in is what
            // gets cached after a successful write.
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            ApplyDefaults(settings);
            try
            {
                // Creates the config folder if it is missing and does nothing when it already
                // exists.
                Directory.CreateDirectory(AppSettings.ConfigFolder);
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(AppSettings.SettingsFilePath, json);
                // These run only after the write succeeds, so a failed save leaves the cached
                // settings and IMAP values as they were.
                _current = settings;
                ApplyImapSettings(_current);
            }
            catch (Exception ex)
            {
                // Any IO or serialization error is rethrown with the file path added, and the
                // original is kept as the inner exception.
                throw new InvalidOperationException(
                    "Failed to save settings to '" + AppSettings.SettingsFilePath + "': " + ex.Message, ex);
            }
        }

        public void SaveCurrent()
        {
            // Without a prior load, this writes the default settings to disk.
            Save(_current ?? AppSettings.Default);
        }
    }
}
