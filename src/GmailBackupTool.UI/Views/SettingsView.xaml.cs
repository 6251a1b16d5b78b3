/*
 * Backs a settings screen that edits one backup service's options (email, contacts, calendar or
 * Drive) and persists them through the shared AppSettingsService. The constructor fixes the
 * service, fills every control from the stored settings, then shows only the cards for that
 * service. Save reads all controls into a fresh AppSettings, validates the current service's
 * group, saves it and applies theme and IMAP settings at once. Reset restores defaults for the
 * current service's group only and then reloads the controls. The _isLoading and _syncingPathText
 * flags stop event handlers from reacting while the code itself is setting controls.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using GmailBackupTool.Common.Models;
using GmailBackupTool.UI.Navigation;
using GmailBackupTool.UI.Services;
using GmailBackupTool.UI.ViewModels;

// Aliases keep the Windows Forms types from clashing with the WPF ones.
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace GmailBackupTool.UI.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Fixed at construction; it chooses the visible cards, which checks run on Save and which
        /// group Reset restores.
        /// </summary>
        private readonly BackupServiceType _service;
        private readonly AppSettingsService _settingsService = AppSettingsService.Instance;
        private readonly SettingsViewModel _settingsVm = new SettingsViewModel();
        /// <summary>
        /// True while LoadSettings writes stored values into the controls, so the theme and
        /// encryption handlers fired by those writes do nothing.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// True only while SetKeyPathText writes TbKeyPath. TextChanged fires synchronously during
        /// that write, so the flag is still set when the handler runs and skips its own scroll.
        /// </summary>
        private bool _syncingPathText;

        /// <summary>
        /// The parameterless form opens the email settings.
        /// </summary>
        public SettingsView()
            : this(BackupServiceType.Email)
        {
        }

        public SettingsView(BackupServiceType service)
        {
            // None has no settings layout of its own, so it is treated as Email.
            _service = service == BackupServiceType.None ? BackupServiceType.Email : service;
            // InitializeComponent must run before anything below, because every named control is
            // created here.
            InitializeComponent();
            DataContext = _settingsVm;
            LoadSettings();
            ApplyServiceLayout();
        }

        private void LoadSettings()
        {
            // Set before any control is touched. Checking CbEncryption or changing CbTheme below
            // raises events that would otherwise apply the theme or rebuild the key panel partway
            // through loading.
            _isLoading = true;
            var s = _settingsService.Load();

            // Only the exact string "Dark" picks index 1. Any other value, null included, shows
            // Light.
            CbTheme.SelectedIndex = s.Theme == "Dark" ? 1 : 0;
            CbCompression.IsChecked = s.UseCompression;
            CbEncryption.IsChecked = s.UseEncryption;
            CbVerifyIntegrity.IsChecked = s.VerifyIntegrity;
            CbSkipDupGlobal.IsChecked = s.SkipDuplicates;
            CbAllowInvalidSsl.IsChecked = s.AllowInvalidSslCertificates;
            TbImapTimeout.Text = s.ImapTimeoutSeconds.ToString();

            // Fills the contact, calendar and Drive panels even when they stay hidden, so
            // BuildSettingsFromUI can read their values back unchanged.
            LoadServiceDefaults(s);

            // Called directly because CbEncryption_Checked returns early while _isLoading is set.
            UpdateEncryptionKeyPanel(s);

            // Multi-account backup mode is loaded through SettingsViewModel.LoadFrom.
            _settingsVm.LoadFrom(s);

            _isLoading = false;
        }

        /// <summary>
        /// Email shows the storage, IMAP and multi-account cards and hides the service-defaults
        /// card. Every other service shows that card with only its own panel. Both separators stay
        /// collapsed, since at most one panel is visible.
        /// </summary>
        private void ApplyServiceLayout()
        {
            bool email = _service == BackupServiceType.Email;
            bool contacts = _service == BackupServiceType.Contacts;
            bool drive = _service == BackupServiceType.Drive;
            bool calendar = _service == BackupServiceType.Calendar;

            GeneralSettingsCard.Visibility = Visibility.Visible;
            StorageSettingsCard.Visibility = email ? Visibility.Visible : Visibility.Collapsed;
            ImapConnectionCard.Visibility = email ? Visibility.Visible : Visibility.Collapsed;
            MultiAccountSettingsCard.Visibility = email ? Visibility.Visible : Visibility.Collapsed;
            ServiceDefaultsCard.Visibility = email ? Visibility.Collapsed : Visibility.Visible;
            ContactDefaultsPanel.Visibility = contacts ? Visibility.Visible : Visibility.Collapsed;
            CalendarDefaultsPanel.Visibility = calendar ? Visibility.Visible : Visibility.Collapsed;
            DriveDefaultsPanel.Visibility = drive ? Visibility.Visible : Visibility.Collapsed;
            ContactCalendarSeparator.Visibility = Visibility.Collapsed;
            CalendarDriveSeparator.Visibility = Visibility.Collapsed;
            // The heading is the service label from BackupServiceLabels followed by " Settings".
            TbServiceDefaultsTitle.Text = BackupServiceLabels.GetServiceName(_service) + " Settings";
        }

        /// <summary>
        /// Only updates the view model. The mode is read back from _settingsVm in
        /// BuildSettingsFromUI when Save is clicked.
        /// </summary>
        private void CardSequential_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _settingsVm.MultiAccountBackupMode = MultiBackupMode.Sequential;
        }

        private void CardParallel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _settingsVm.MultiAccountBackupMode = MultiBackupMode.Parallel;
        }

        /// <summary>
        /// Shows the key-path panel only when encryption is on. When it is off, TbKeyPath keeps
        /// whatever text it already held.
        /// </summary>
        private void UpdateEncryptionKeyPanel(AppSettings settings)
        {
            bool encrypt = settings.UseEncryption;
            EncryptionKeyPanel.Visibility = encrypt ? Visibility.Visible : Visibility.Collapsed;
            if (!encrypt)
                return;

            // On first enable (or legacy blank settings), show the default path.
            string path = string.IsNullOrWhiteSpace(settings.EncryptionKeyStoragePath)
                ? AppSettings.DefaultEncryptionKeyStoragePath
                : settings.EncryptionKeyStoragePath.Trim();

            SetKeyPathText(path);
        }

        /// <summary>
        /// All code-driven writes to TbKeyPath go through here. A null path becomes an empty box,
        /// and the view then scrolls to the end of the text.
        /// </summary>
        private void SetKeyPathText(string path)
        {
            _syncingPathText = true;
            try
            {
                TbKeyPath.Text = path ?? string.Empty;
                ScrollKeyPathToEnd();
            }
            finally
            {
                _syncingPathText = false;
            }
        }

        /// <summary>
        /// The null check covers calls that arrive before the control exists.
        /// </summary>
        private void ScrollKeyPathToEnd()
        {
            if (TbKeyPath == null)
                return;

            // Deferred at Loaded priority so it runs after pending layout, once ScrollableWidth
            // reflects the new text and size.
            TbKeyPath.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Putting the caret at the end with no selection leaves the text box showing the
                // tail of a long path.
                int len = (TbKeyPath.Text ?? string.Empty).Length;
                TbKeyPath.CaretIndex = len;
                TbKeyPath.SelectionLength = 0;

                // Scrolling the inner ScrollViewer to its full ScrollableWidth moves the view
                // horizontally. ScrollToEnd is used only when no ScrollViewer is found in the
                // control's visual tree.
                var scrollViewer = FindScrollViewer(TbKeyPath);
                if (scrollViewer != null)
                {
                    // Filename / end of path is the most useful part to see first.
                    scrollViewer.ScrollToHorizontalOffset(scrollViewer.ScrollableWidth);
                }
                else
                {
                    TbKeyPath.ScrollToEnd();
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Depth-first search in child order that returns the first ScrollViewer found, which is
        /// root itself when root is one. It returns null when the subtree has none.
        /// </summary>
        private static ScrollViewer? FindScrollViewer(System.Windows.DependencyObject root)
        {
            if (root is ScrollViewer sv)
                return sv;

            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                var found = FindScrollViewer(child);
                if (found != null)
                    return found;
            }

            return null;
        }

        private void TbKeyPath_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Programmatic writes have already scheduled their own scroll in SetKeyPathText.
            if (_syncingPathText)
                return;

            // Keep the end of a long path visible while the user types / edits.
            if (TbKeyPath.CaretIndex >= TbKeyPath.Text.Length)
                ScrollKeyPathToEnd();
        }

        private void TbKeyPath_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus or being resized can move the view away from the end, so both events
            // scroll back.
            ScrollKeyPathToEnd();
        }

        private void TbKeyPath_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            ScrollKeyPathToEnd();
        }

        private void CbEncryption_Checked(object sender, RoutedEventArgs e)
        {
            // During LoadSettings the panel is updated explicitly after all controls are set.
            if (_isLoading)
                return;

            // A temporary AppSettings carries only the encryption fields. It keeps text already in
            // the box, or puts in the default key folder when the box is blank.
            UpdateEncryptionKeyPanel(new AppSettings
            {
                UseEncryption = true,
                EncryptionKeyStoragePath = string.IsNullOrWhiteSpace(TbKeyPath.Text)
                    ? AppSettings.DefaultEncryptionKeyStoragePath
                    : TbKeyPath.Text.Trim()
            });
        }

        /// <summary>
        /// Only hides the panel. The typed path stays in TbKeyPath, so re-checking the box shows
        /// the same path again.
        /// </summary>
        private void CbEncryption_Unchecked(object sender, RoutedEventArgs e)
        {
            EncryptionKeyPanel.Visibility = Visibility.Collapsed;
        }

        private void BtnBrowseKeyPath_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Select folder to store the encryption key file",
                ShowNewFolderButton = true
            };

            // The dialog starts in the current folder only if that folder exists. Otherwise it
            // opens at its own default.
            if (!string.IsNullOrWhiteSpace(TbKeyPath.Text) && Directory.Exists(TbKeyPath.Text))
                dialog.SelectedPath = TbKeyPath.Text;

            // A chosen folder goes through SetKeyPathText, so the TextChanged handler skips it and
            // the end of the path comes into view.
            if (dialog.ShowDialog() == DialogResult.OK)
                SetKeyPathText(dialog.SelectedPath);
        }

        private void CbTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The CbTheme null check guards against the event arriving before the named field is
            // assigned. The new theme is applied only as a preview and is not saved until Save is
            // clicked.
            if (_isLoading || CbTheme == null) return;
            // Index 0 maps to "Light" and any other index maps to "Dark", matching the mapping in
            // LoadSettings.
            string theme = CbTheme.SelectedIndex == 0 ? "Light" : "Dark";
            ThemeManager.Apply(theme);
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs on the built settings object, not on the controls, so any warning
            // refers to exactly what would be saved.
            var s = BuildSettingsFromUI();
            if (!ValidateServiceDefaults(s))
                return;

            // Only the email view checks and normalizes the key path. Other views save it as
            // BuildSettingsFromUI produced it.
            if (_service == BackupServiceType.Email && s.UseEncryption)
            {
                if (string.IsNullOrWhiteSpace(s.EncryptionKeyStoragePath))
                {
                    MessageBox.Show("Enter or browse to a folder for the encryption key storage path.",
                        "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TbKeyPath.Focus();
                    return;
                }

                // A relative entry becomes absolute here. For example, "keys" resolves against the
                // process's current directory.
                if (!TryNormalizeFolderPath(s.EncryptionKeyStoragePath, out var normalized, out var pathError))
                {
                    MessageBox.Show(pathError, "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TbKeyPath.Focus();
                    return;
                }

                s.EncryptionKeyStoragePath = normalized;
                // Writes the normalized form back to the box, so the user sees exactly the path
                // that was stored.
                SetKeyPathText(normalized);
            }

            try
            {
                // Saving comes first. The IMAP settings, the theme and the key panel are then
                // brought in line with what was stored.
                _settingsService.Save(s);
                AppSettingsService.ApplyImapSettings(s);
                ThemeManager.Apply(s.Theme);
                UpdateEncryptionKeyPanel(s);

                MessageBox.Show($"{BackupServiceLabels.GetServiceName(_service)} settings saved successfully.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not save settings:\n" + ex.Message, "Save Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show($"Reset {BackupServiceLabels.GetServiceName(_service)} settings to default values?",
                "Reset Settings", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes, including closing the box, leaves the settings untouched.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Starts from the service's current settings, or AppSettings.Default when there
                // are none, so other services' groups keep their saved values.
                var current = _settingsService.Current ?? AppSettings.Default;
                var s = ResetSettingsForCurrentService(current);
                _settingsService.Save(s);
                // After saving, the controls are refilled from storage and the layout is applied
                // again. The theme is applied because Reset in the email view can change it.
                LoadSettings();
                ApplyServiceLayout();
                ThemeManager.Apply(s.Theme);
            }
            catch (Exception ex)
            {
                // Load is called again before the error is shown. Its result is not used here.
                _settingsService.Load();
                MessageBox.Show("Could not reset settings:\n" + ex.Message, "Reset Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Restores defaults for the fields of the current view's service only. For example, Reset
        /// in the Calendar view restores the calendar format, sources and event fields and leaves
        /// contact, Drive and general fields as passed in.
        /// </summary>
        private AppSettings ResetSettingsForCurrentService(AppSettings current)
        {
            var defaults = AppSettings.Default;
            // Default is read once into defaults and read again here when current is null, so the
            // fields are copied from one default instance onto another.
            var s = current ?? AppSettings.Default;

            switch (_service)
            {
                case BackupServiceType.Contacts:
                    s.ContactDefaultExportFormat = defaults.ContactDefaultExportFormat;
                    s.ContactIncludeAllContacts = defaults.ContactIncludeAllContacts;
                    s.ContactIncludeOtherContacts = defaults.ContactIncludeOtherContacts;
                    s.ContactIncludeNames = defaults.ContactIncludeNames;
                    s.ContactIncludeEmailAddresses = defaults.ContactIncludeEmailAddresses;
                    s.ContactIncludePhoneNumbers = defaults.ContactIncludePhoneNumbers;
                    s.ContactIncludeAddresses = defaults.ContactIncludeAddresses;
                    s.ContactIncludeOrganizations = defaults.ContactIncludeOrganizations;
                    s.ContactIncludeBirthdaysAndNotes = defaults.ContactIncludeBirthdaysAndNotes;
                    break;

                case BackupServiceType.Calendar:
                    s.CalendarDefaultExportFormat = defaults.CalendarDefaultExportFormat;
                    s.CalendarIncludePrimaryCalendars = defaults.CalendarIncludePrimaryCalendars;
                    s.CalendarIncludeSharedCalendars = defaults.CalendarIncludeSharedCalendars;
                    s.CalendarIncludeSubscribedCalendars = defaults.CalendarIncludeSubscribedCalendars;
                    s.CalendarUseDateRange = defaults.CalendarUseDateRange;
                    s.CalendarIncludeTitleAndTime = defaults.CalendarIncludeTitleAndTime;
                    s.CalendarIncludeLocation = defaults.CalendarIncludeLocation;
                    s.CalendarIncludeDescription = defaults.CalendarIncludeDescription;
                    s.CalendarIncludeAttendees = defaults.CalendarIncludeAttendees;
                    s.CalendarIncludeReminders = defaults.CalendarIncludeReminders;
                    s.CalendarIncludeConferenceLinks = defaults.CalendarIncludeConferenceLinks;
                    break;

                case BackupServiceType.Drive:
                    s.DriveIncludeMyDrive = defaults.DriveIncludeMyDrive;
                    s.DriveIncludeSharedWithMe = defaults.DriveIncludeSharedWithMe;
                    s.DriveIncludeSharedDrives = defaults.DriveIncludeSharedDrives;
                    s.DriveIncludeStarred = defaults.DriveIncludeStarred;
                    s.DriveIncludeTrash = defaults.DriveIncludeTrash;
                    s.DriveIncludeDocuments = defaults.DriveIncludeDocuments;
                    s.DriveIncludeSpreadsheets = defaults.DriveIncludeSpreadsheets;
                    s.DriveIncludePresentations = defaults.DriveIncludePresentations;
                    s.DriveIncludeDrawings = defaults.DriveIncludeDrawings;
                    s.DriveIncludePdfs = defaults.DriveIncludePdfs;
                    s.DriveIncludeImages = defaults.DriveIncludeImages;
                    s.DriveIncludeVideos = defaults.DriveIncludeVideos;
                    s.DriveIncludeAudio = defaults.DriveIncludeAudio;
                    s.DriveIncludeArchives = defaults.DriveIncludeArchives;
                    s.DriveIncludeOtherFiles = defaults.DriveIncludeOtherFiles;
                    s.DriveFolderLayout = defaults.DriveFolderLayout;
                    s.DriveDocsExport = defaults.DriveDocsExport;
                    s.DriveSheetsExport = defaults.DriveSheetsExport;
                    s.DriveSlidesExport = defaults.DriveSlidesExport;
                    s.DriveDrawingsExport = defaults.DriveDrawingsExport;
                    // The manifest option is set to false directly, the same way
                    // BuildSettingsFromUI does, rather than taken from the defaults.
                    s.DriveCreateManifest = false;
                    s.DriveSkipUnchangedFiles = defaults.DriveSkipUnchangedFiles;
                    s.DriveKeepDuplicateNames = defaults.DriveKeepDuplicateNames;
                    s.DriveExportShortcutsAsText = defaults.DriveExportShortcutsAsText;
                    break;

                // Email, and any other value, resets the general, IMAP, encryption and
                // multi-account fields.
                default:
                    s.Theme = defaults.Theme;
                    s.UseCompression = defaults.UseCompression;
                    s.UseEncryption = defaults.UseEncryption;
                    s.VerifyIntegrity = defaults.VerifyIntegrity;
                    s.SkipDuplicates = defaults.SkipDuplicates;
                    s.AllowInvalidSslCertificates = defaults.AllowInvalidSslCertificates;
                    s.ImapTimeoutSeconds = defaults.ImapTimeoutSeconds;
                    s.EncryptionKeyStoragePath = defaults.EncryptionKeyStoragePath;
                    s.MultiAccountBackupMode = defaults.MultiAccountBackupMode;
                    break;
            }

            return s;
        }

        /// <summary>
        /// Builds a new settings object from the controls of every panel, visible or not. Fields
        /// this screen does not edit are copied from the stored settings, so saving does not clear
        /// them.
        /// </summary>
        private AppSettings BuildSettingsFromUI()
        {
            // IsChecked is a nullable bool, so only true counts as checked. An indeterminate or
            // null state reads as false.
            bool encrypt = CbEncryption.IsChecked == true;
            var existing = _settingsService.Current ?? AppSettings.Default;
            var s = new AppSettings
            {
                Theme = CbTheme.SelectedIndex == 0 ? "Light" : "Dark",
                UseCompression = CbCompression.IsChecked == true,
                UseEncryption = encrypt,
                VerifyIntegrity = CbVerifyIntegrity.IsChecked == true,
                SkipDuplicates = CbSkipDupGlobal.IsChecked == true,
                AllowInvalidSslCertificates = CbAllowInvalidSsl.IsChecked == true,
                ImapTimeoutSeconds = ParseImapTimeout(TbImapTimeout.Text),
                EncryptionKeyStoragePath = encrypt
                    ? (string.IsNullOrWhiteSpace(TbKeyPath.Text)
                        ? AppSettings.DefaultEncryptionKeyStoragePath
                        : TbKeyPath.Text.Trim())
                    : (_settingsService.Current?.EncryptionKeyStoragePath
                        ?? AppSettings.DefaultEncryptionKeyStoragePath)
            };

            // Null stored values become empty strings in the saved settings.
            s.LastBackupDestinationPath = existing.LastBackupDestinationPath ?? string.Empty;
            s.ContactLastBackupDestinationPath = existing.ContactLastBackupDestinationPath ?? string.Empty;
            s.CalendarLastBackupDestinationPath = existing.CalendarLastBackupDestinationPath ?? string.Empty;
            s.DriveLastBackupDestinationPath = existing.DriveLastBackupDestinationPath ?? string.Empty;
            s.LastGoogleAccountEmail = existing.LastGoogleAccountEmail ?? string.Empty;
            s.DisableLicenseModeForTesting = existing.DisableLicenseModeForTesting;
            // A stored value of zero or less is replaced by the default. For example, 0 is
            // replaced and 3 is kept.
            s.MaxParallelAccountBackups = existing.MaxParallelAccountBackups > 0
                ? existing.MaxParallelAccountBackups
                : AppSettings.Default.MaxParallelAccountBackups;
            // If nothing is selected in a combo box, the fixed fallback text is saved. The same
            // rule holds for every GetComboText call below.
            s.ContactDefaultExportFormat = GetComboText(CbContactDefaultFormat, "VCF");
            s.ContactIncludeAllContacts = CbContactAllContacts.IsChecked == true;
            s.ContactIncludeOtherContacts = CbContactOtherContacts.IsChecked == true;
            s.ContactIncludeNames = CbContactNames.IsChecked == true;
            s.ContactIncludeEmailAddresses = CbContactEmailAddresses.IsChecked == true;
            s.ContactIncludePhoneNumbers = CbContactPhoneNumbers.IsChecked == true;
            s.ContactIncludeAddresses = CbContactAddresses.IsChecked == true;
            s.ContactIncludeOrganizations = CbContactOrganizations.IsChecked == true;
            s.ContactIncludeBirthdaysAndNotes = CbContactBirthdays.IsChecked == true;
            s.CalendarDefaultExportFormat = GetComboText(CbCalendarDefaultFormat, "ICS");
            s.CalendarIncludePrimaryCalendars = CbCalendarPrimary.IsChecked == true;
            s.CalendarIncludeSharedCalendars = CbCalendarShared.IsChecked == true;
            s.CalendarIncludeSubscribedCalendars = CbCalendarSubscribed.IsChecked == true;
            s.CalendarUseDateRange = CbCalendarUseDateRange.IsChecked == true;
            s.CalendarIncludeTitleAndTime = CbCalendarTitleAndTime.IsChecked == true;
            s.CalendarIncludeLocation = CbCalendarLocation.IsChecked == true;
            s.CalendarIncludeDescription = CbCalendarDescription.IsChecked == true;
            s.CalendarIncludeAttendees = CbCalendarAttendees.IsChecked == true;
            s.CalendarIncludeReminders = CbCalendarReminders.IsChecked == true;
            s.CalendarIncludeConferenceLinks = CbCalendarConferenceLinks.IsChecked == true;
            s.DriveIncludeMyDrive = CbDriveMyDrive.IsChecked == true;
            s.DriveIncludeSharedWithMe = CbDriveSharedWithMe.IsChecked == true;
            s.DriveIncludeSharedDrives = CbDriveSharedDrives.IsChecked == true;
            s.DriveIncludeStarred = CbDriveStarred.IsChecked == true;
            s.DriveIncludeTrash = CbDriveTrash.IsChecked == true;
            s.DriveIncludeDocuments = CbDriveDocuments.IsChecked == true;
            s.DriveIncludeSpreadsheets = CbDriveSpreadsheets.IsChecked == true;
            s.DriveIncludePresentations = CbDrivePresentations.IsChecked == true;
            s.DriveIncludeDrawings = CbDriveDrawings.IsChecked == true;
            s.DriveIncludePdfs = CbDrivePdfs.IsChecked == true;
            s.DriveIncludeImages = CbDriveImages.IsChecked == true;
            s.DriveIncludeVideos = CbDriveVideos.IsChecked == true;
            s.DriveIncludeAudio = CbDriveAudio.IsChecked == true;
            s.DriveIncludeArchives = CbDriveArchives.IsChecked == true;
            s.DriveIncludeOtherFiles = CbDriveOtherFiles.IsChecked == true;
            s.DriveFolderLayout = GetComboText(CbDriveFolderLayout, "Preserve");
            s.DriveDocsExport = GetComboText(CbDriveDocsExport, "DOCX");
            s.DriveSheetsExport = GetComboText(CbDriveSheetsExport, "XLSX");
            s.DriveSlidesExport = GetComboText(CbDriveSlidesExport, "PPTX");
            s.DriveDrawingsExport = GetComboText(CbDriveDrawingsExport, "PNG");
            // Always saved as false, whatever the controls show.
            s.DriveCreateManifest = false;
            s.DriveSkipUnchangedFiles = CbDriveSkipUnchanged.IsChecked == true;
            s.DriveKeepDuplicateNames = CbDriveKeepDuplicateNames.IsChecked == true;
            s.DriveExportShortcutsAsText = CbDriveExportShortcuts.IsChecked == true;
            // Taken from the view model, which the mode cards and LoadFrom update.
            s.MultiAccountBackupMode = _settingsVm.MultiAccountBackupMode;
            return s;
        }

        /// <summary>
        /// Every panel is filled no matter which service is shown, so hidden values round-trip
        /// unchanged through BuildSettingsFromUI.
        /// </summary>
        private void LoadServiceDefaults(AppSettings s)
        {
            CbContactAllContacts.IsChecked = s.ContactIncludeAllContacts;
            CbContactOtherContacts.IsChecked = s.ContactIncludeOtherContacts;
            CbContactNames.IsChecked = s.ContactIncludeNames;
            CbContactEmailAddresses.IsChecked = s.ContactIncludeEmailAddresses;
            CbContactPhoneNumbers.IsChecked = s.ContactIncludePhoneNumbers;
            CbContactAddresses.IsChecked = s.ContactIncludeAddresses;
            CbContactOrganizations.IsChecked = s.ContactIncludeOrganizations;
            CbContactBirthdays.IsChecked = s.ContactIncludeBirthdaysAndNotes;
            // Stored text picks the matching combo item. Blank text falls back to "VCF", and an
            // unmatched value selects the first item.
            SetComboText(CbContactDefaultFormat, s.ContactDefaultExportFormat, "VCF");

            CbCalendarPrimary.IsChecked = s.CalendarIncludePrimaryCalendars;
            CbCalendarShared.IsChecked = s.CalendarIncludeSharedCalendars;
            CbCalendarSubscribed.IsChecked = s.CalendarIncludeSubscribedCalendars;
            CbCalendarUseDateRange.IsChecked = s.CalendarUseDateRange;
            CbCalendarTitleAndTime.IsChecked = s.CalendarIncludeTitleAndTime;
            CbCalendarLocation.IsChecked = s.CalendarIncludeLocation;
            CbCalendarDescription.IsChecked = s.CalendarIncludeDescription;
            CbCalendarAttendees.IsChecked = s.CalendarIncludeAttendees;
            CbCalendarReminders.IsChecked = s.CalendarIncludeReminders;
            CbCalendarConferenceLinks.IsChecked = s.CalendarIncludeConferenceLinks;
            SetComboText(CbCalendarDefaultFormat, s.CalendarDefaultExportFormat, "ICS");

            CbDriveMyDrive.IsChecked = s.DriveIncludeMyDrive;
            CbDriveSharedWithMe.IsChecked = s.DriveIncludeSharedWithMe;
            CbDriveSharedDrives.IsChecked = s.DriveIncludeSharedDrives;
            CbDriveStarred.IsChecked = s.DriveIncludeStarred;
            CbDriveTrash.IsChecked = s.DriveIncludeTrash;
            CbDriveDocuments.IsChecked = s.DriveIncludeDocuments;
            CbDriveSpreadsheets.IsChecked = s.DriveIncludeSpreadsheets;
            CbDrivePresentations.IsChecked = s.DriveIncludePresentations;
            CbDriveDrawings.IsChecked = s.DriveIncludeDrawings;
            CbDrivePdfs.IsChecked = s.DriveIncludePdfs;
            CbDriveImages.IsChecked = s.DriveIncludeImages;
            CbDriveVideos.IsChecked = s.DriveIncludeVideos;
            CbDriveAudio.IsChecked = s.DriveIncludeAudio;
            CbDriveArchives.IsChecked = s.DriveIncludeArchives;
            CbDriveOtherFiles.IsChecked = s.DriveIncludeOtherFiles;
            CbDriveSkipUnchanged.IsChecked = s.DriveSkipUnchangedFiles;
            CbDriveKeepDuplicateNames.IsChecked = s.DriveKeepDuplicateNames;
            CbDriveExportShortcuts.IsChecked = s.DriveExportShortcutsAsText;
            SetComboText(CbDriveFolderLayout, s.DriveFolderLayout, "Preserve");
            SetComboText(CbDriveDocsExport, s.DriveDocsExport, "DOCX");
            SetComboText(CbDriveSheetsExport, s.DriveSheetsExport, "XLSX");
            SetComboText(CbDriveSlidesExport, s.DriveSlidesExport, "PPTX");
            SetComboText(CbDriveDrawingsExport, s.DriveDrawingsExport, "PNG");
        }

        /// <summary>
        /// Email has no service-defaults card, so it always passes. The other services each check
        /// their own group.
        /// </summary>
        private bool ValidateServiceDefaults(AppSettings s)
        {
            switch (_service)
            {
                case BackupServiceType.Contacts:
                    return ValidateContactDefaults(s);
                case BackupServiceType.Calendar:
                    return ValidateCalendarDefaults(s);
                case BackupServiceType.Drive:
                    return ValidateDriveDefaults(s);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Needs at least one contact source and at least one field. The first group that fails
        /// shows a warning, focuses its first check box and returns false, which stops Save before
        /// anything is written.
        /// </summary>
        private bool ValidateContactDefaults(AppSettings s)
        {
            if (!s.ContactIncludeAllContacts && !s.ContactIncludeOtherContacts)
            {
                MessageBox.Show("Select at least one default contact source.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CbContactAllContacts.Focus();
                return false;
            }

            if (!s.ContactIncludeNames
                && !s.ContactIncludeEmailAddresses
                && !s.ContactIncludePhoneNumbers
                && !s.ContactIncludeAddresses
                && !s.ContactIncludeOrganizations
                && !s.ContactIncludeBirthdaysAndNotes)
            {
                MessageBox.Show("Select at least one default contact field.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CbContactNames.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same pattern as the contact check. Needs at least one calendar source and at least one
        /// event field.
        /// </summary>
        private bool ValidateCalendarDefaults(AppSettings s)
        {
            if (!s.CalendarIncludePrimaryCalendars
                && !s.CalendarIncludeSharedCalendars
                && !s.CalendarIncludeSubscribedCalendars)
            {
                MessageBox.Show("Select at least one default calendar source.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CbCalendarPrimary.Focus();
                return false;
            }

            if (!s.CalendarIncludeTitleAndTime
                && !s.CalendarIncludeLocation
                && !s.CalendarIncludeDescription
                && !s.CalendarIncludeAttendees
                && !s.CalendarIncludeReminders
                && !s.CalendarIncludeConferenceLinks)
            {
                MessageBox.Show("Select at least one default calendar event field.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CbCalendarTitleAndTime.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Needs at least one Drive area and at least one file type. Starred and Trash count as
        /// areas here.
        /// </summary>
        private bool ValidateDriveDefaults(AppSettings s)
        {
            if (!s.DriveIncludeMyDrive
                && !s.DriveIncludeSharedWithMe
                && !s.DriveIncludeSharedDrives
                && !s.DriveIncludeStarred
                && !s.DriveIncludeTrash)
            {
                MessageBox.Show("Select at least one default Drive area.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CbDriveMyDrive.Focus();
                return false;
            }

            if (!s.DriveIncludeDocuments
                && !s.DriveIncludeSpreadsheets
                && !s.DriveIncludePresentations
                && !s.DriveIncludeDrawings
                && !s.DriveIncludePdfs
                && !s.DriveIncludeImages
                && !s.DriveIncludeVideos
                && !s.DriveIncludeAudio
                && !s.DriveIncludeArchives
                && !s.DriveIncludeOtherFiles)
            {
                MessageBox.Show("Select at least one default Drive file type.", "Settings",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                CbDriveDocuments.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the text only from a selected ComboBoxItem and trims it. A null combo box, no
        /// selection, a non-ComboBoxItem item or blank content all return the fallback.
        /// </summary>
        private static string GetComboText(ComboBox comboBox, string fallback)
        {
            var text = (comboBox?.SelectedItem as ComboBoxItem)?.Content?.ToString();
            return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. For example, value " pdf " selects an item
        /// whose content is "PDF". A blank value is looked up as the fallback text instead.
        /// </summary>
        private static void SetComboText(ComboBox comboBox, string value, string fallback)
        {
            if (comboBox == null)
                return;

            var wanted = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem combo
                    && string.Equals(combo.Content?.ToString()?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = combo;
                    return;
                }
            }

            // No match selects the first item, and an empty list gets index -1. For example, a
            // stored "DOC" with no such item ends up on index 0.
            comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Accepts whole seconds from 30 to 600 inclusive. Anything else becomes 120. For example,
        /// "45" gives 45, "600" gives 600, "20" gives 120 and "abc" gives 120.
        /// </summary>
        private static int ParseImapTimeout(string text)
        {
            return int.TryParse(text, out int n) && n >= 30 && n <= 600
                ? n
                : 120;
        }

        /// <summary>
        /// Returns true with an absolute path, or false with a message ready for display. Both out
        /// values start as null, so on failure normalized stays null.
        /// </summary>
        private static bool TryNormalizeFolderPath(string path, out string normalized, out string error)
        {
            normalized = null;
            error = null;

            if (string.IsNullOrWhiteSpace(path))
            {
                error = "Enter or browse to a folder for the encryption key storage path.";
                return false;
            }

            try
            {
                // GetFullPath trims and resolves the entry against the current directory. It
                // throws on forms it cannot parse, and that exception's message is passed on to
                // the user.
                normalized = Path.GetFullPath(path.Trim());
            }
            catch (Exception ex)
            {
                error = "The folder path is not valid:\n" + ex.Message;
                return false;
            }

            // A second check on the resolved path. Any character from GetInvalidPathChars rejects
            // it, even when GetFullPath did not throw.
            if (normalized.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                error = "The folder path contains invalid characters.";
                return false;
            }

            return true;
        }
    }
}
