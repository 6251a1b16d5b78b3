/*
 * Holds the Settings page's editable copy of AppSettings. LoadFrom copies values in and clears
 * IsDirty, and ToAppSettings builds a new AppSettings from the current values. ResetToDefaults
 * loads the defaults and then marks the page dirty. Property setters raise change events but never
 * touch IsDirty, which changes only when set directly or through LoadFrom and ResetToDefaults.
 */
using System;
using System.Runtime.CompilerServices;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.UI.ViewModels
{
    /// <summary>
    /// ViewModel for the Settings page.
    /// Binds to AppSettings and persists changes.
    /// </summary>
    public class SettingsViewModel : BaseViewModel
    {
        private string _theme = "Light";
        private bool _useCompression;
        private bool _useEncryption;
        private bool _verifyIntegrity = true;
        private bool _skipDuplicates;
        /// <summary>
        /// Starts from the default key path so the field is not blank before LoadFrom runs.
        /// </summary>
        private string _encryptionKeyStoragePath = AppSettings.DefaultEncryptionKeyStoragePath;
        private MultiBackupMode _multiAccountBackupMode;
        private bool _isDirty;
        private string _saveStatusMessage = string.Empty;

        // ── Appearance ───────────────────────────────

        public string Theme
        {
            get => _theme;
            set => SetProperty(ref _theme, value);
        }

        public bool UseCompression
        {
            get => _useCompression;
            set => SetProperty(ref _useCompression, value);
        }

        public bool UseEncryption
        {
            get => _useEncryption;
            set
            {
                // ShowEncryptionPanel mirrors UseEncryption, so its change is raised together with
                // it.
                if (SetProperty(ref _useEncryption, value))
                    OnPropertyChanged(nameof(ShowEncryptionPanel));
            }
        }

        public bool ShowEncryptionPanel => _useEncryption;

        public bool VerifyIntegrity
        {
            get => _verifyIntegrity;
            set => SetProperty(ref _verifyIntegrity, value);
        }

        public bool SkipDuplicates
        {
            get => _skipDuplicates;
            set => SetProperty(ref _skipDuplicates, value);
        }

        public string EncryptionKeyStoragePath
        {
            get => _encryptionKeyStoragePath;
            set => SetProperty(ref _encryptionKeyStoragePath, value);
        }

        public MultiBackupMode MultiAccountBackupMode
        {
            get => _multiAccountBackupMode;
            set
            {
                // Both radio-style flags are raised because a mode change turns one on and the
                // other off.
                if (SetProperty(ref _multiAccountBackupMode, value))
                {
                    OnPropertyChanged(nameof(IsSequentialMode));
                    OnPropertyChanged(nameof(IsParallelMode));
                }
            }
        }

        public bool IsSequentialMode
        {
            get => _multiAccountBackupMode == MultiBackupMode.Sequential;
            set
            {
                // Writing false is ignored, so unchecking a radio button never changes the mode;
                // only the button being checked does.
                if (value)
                    MultiAccountBackupMode = MultiBackupMode.Sequential;
            }
        }

        public bool IsParallelMode
        {
            get => _multiAccountBackupMode == MultiBackupMode.Parallel;
            set
            {
                if (value)
                    MultiAccountBackupMode = MultiBackupMode.Parallel;
            }
        }

        public bool IsDirty
        {
            get => _isDirty;
            set => SetProperty(ref _isDirty, value);
        }

        public string SaveStatusMessage
        {
            get => _saveStatusMessage;
            set => SetProperty(ref _saveStatusMessage, value);
        }

        // ── Methods ──────────────────────────────────

        public void LoadFrom(AppSettings settings)
        {
            if (settings == null) return;

            // Each assignment goes through its setter and raises PropertyChanged only where the
            // value differs.
            Theme                 = settings.Theme;
            UseCompression        = settings.UseCompression;
            UseEncryption         = settings.UseEncryption;
            VerifyIntegrity       = settings.VerifyIntegrity;
            SkipDuplicates        = settings.SkipDuplicates;
            // A blank stored path is replaced with the default before display.
            EncryptionKeyStoragePath = string.IsNullOrWhiteSpace(settings.EncryptionKeyStoragePath)
                ? AppSettings.DefaultEncryptionKeyStoragePath
                : settings.EncryptionKeyStoragePath;
            MultiAccountBackupMode = settings.MultiAccountBackupMode;
            // Set last, after all fields, so the page starts clean after a load.
            IsDirty               = false;
        }

        public AppSettings ToAppSettings()
        {
            // Only these seven values are set; every other AppSettings member keeps whatever the
            // AppSettings constructor and initializers give. The key path is trimmed, and a blank
            // one becomes the default.
            return new AppSettings
            {
                Theme                    = Theme,
                UseCompression           = UseCompression,
                UseEncryption            = UseEncryption,
                VerifyIntegrity          = VerifyIntegrity,
                SkipDuplicates           = SkipDuplicates,
                EncryptionKeyStoragePath = string.IsNullOrWhiteSpace(EncryptionKeyStoragePath)
                    ? AppSettings.DefaultEncryptionKeyStoragePath
                    : EncryptionKeyStoragePath.Trim(),
                MultiAccountBackupMode   = MultiAccountBackupMode
            };
        }

        public void ResetToDefaults()
        {
            LoadFrom(AppSettings.Default);
            // Must come after LoadFrom, which clears IsDirty; in the reverse order a reset page
            // would look unchanged.
            IsDirty = true;
        }
    }
}
