/*
 * Hosts the start pages in one grid, showing a single panel with the others collapsed, and raises
 * BackupServiceChanged only when the chosen service actually changes. For email it fills server
 * settings from the address and chooses between password entry and Google sign-in by whether the
 * account looks like Gmail. It also loads folders with message counts over IMAP, saves accounts to
 * the database and credential store, and turns the form into BackupParams for the Backup page. For
 * Contacts, Drive and Calendar it restores or waits for a Google sign-in and shows that service's
 * wizard, which is rebuilt only when the signed-in email changes. Both sign-in cards record the
 * last connected account in the app settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using GmailBackupTool.IMAP;
using GmailBackupTool.OAuth;
using GmailBackupTool.Storage;
using GmailBackupTool.UI.Helpers;
using GmailBackupTool.UI.Navigation;
using GmailBackupTool.UI.Services;

namespace GmailBackupTool.UI.Views
{
    /// <summary>
    /// The hub: welcome, service choice, the email setup (account, folders, options) and the
    /// Contacts, Drive and Calendar wizards behind Google sign-in.
    /// </summary>
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// One OAuth service is shared by email folder loading and all three wizards, so they all
        /// use the same token store.
        /// </summary>
        private readonly GoogleOAuthService _oauthService = new GoogleOAuthService();
        private readonly ObservableCollection<FolderCheckItem> _folders = new ObservableCollection<FolderCheckItem>();
        /// <summary>
        /// Starts at None so the first switch to a real service raises BackupServiceChanged.
        /// </summary>
        private BackupServiceType _service = BackupServiceType.None;
        /// <summary>
        /// The wizards are kept between visits so progress survives navigation while the same
        /// account stays signed in.
        /// </summary>
        private ContactBackupWizardView _contactWizard;
        private DriveBackupWizardView _driveWizard;
        private CalendarBackupWizardView _calendarWizard;

        public event EventHandler<BackupServiceChangedEventArgs> BackupServiceChanged;

        public HomeView()
        {
            InitializeComponent();
            FolderList.ItemsSource = _folders;
            TbEmailTitle.Text = BackupServiceLabels.GetSetupTitle(BackupServiceType.Email);
            TbDestination.Text = DestinationFolderService.GetLastDestinationPath(BackupServiceType.Email);
            EmailSignInCard.AccountConnected += OnGoogleAccountConnected;
            ServiceSignInCard.AccountConnected += OnGoogleAccountConnected;
            // Disconnecting only empties the host; the cached wizard stays until a different email
            // connects.
            ServiceSignInCard.AccountDisconnected += () => WizardHost.Content = null;
        }

        // ── Pages ────────────────────────────────────────────────────────────

        public void ResetToWelcome() => ShowPanel(WelcomePanel, BackupServiceType.None);

        public void ShowServicesPage() => ShowPanel(ServicesPanel, BackupServiceType.None);

        public void ScrollToFolders()
        {
            ShowEmailSetup();
            FoldersSection.BringIntoView();
        }

        public void ScrollToBackupOptions()
        {
            ShowEmailSetup();
            OptionsSection.BringIntoView();
        }

        private void ShowEmailSetup() => ShowPanel(EmailPanel, BackupServiceType.Email);

        public void ShowContactBackupService() => ShowGoogleService(BackupServiceType.Contacts);
        /// <summary>
        /// Shows the service first so the wizard exists when an account is connected; with no
        /// wizard yet, ?. skips the page change.
        /// </summary>
        public void ShowContactSelectItems() { ShowContactBackupService(); _contactWizard?.ShowSelectItemsPage(); }
        public void ShowContactBackupPage() { ShowContactBackupService(); _contactWizard?.ShowBackupPage(); }

        public void ShowDriveBackupService() => ShowGoogleService(BackupServiceType.Drive);
        public void ShowDriveSelectItems() { ShowDriveBackupService(); _driveWizard?.ShowSelectItemsPage(); }
        public void ShowDriveBackupPage() { ShowDriveBackupService(); _driveWizard?.ShowBackupPage(); }

        public void ShowCalendarBackupService() => ShowGoogleService(BackupServiceType.Calendar);
        public void ShowCalendarSelectItems() { ShowCalendarBackupService(); _calendarWizard?.ShowSelectItemsPage(); }
        public void ShowCalendarBackupPage() { ShowCalendarBackupService(); _calendarWizard?.ShowBackupPage(); }

        private void ShowPanel(FrameworkElement panel, BackupServiceType service)
        {
            // Every other child of the grid is collapsed, so exactly the requested panel is
            // visible.
            foreach (var child in RootGrid.Children.OfType<FrameworkElement>())
                child.Visibility = child == panel ? Visibility.Visible : Visibility.Collapsed;
            // Repeated navigation within the same service raises no event.
            if (_service != service)
            {
                _service = service;
                BackupServiceChanged?.Invoke(this, new BackupServiceChangedEventArgs(service));
            }
        }

        private void ShowGoogleService(BackupServiceType service)
        {
            ShowPanel(GoogleServicePanel, service);
            TbServiceStep.Text = BackupServiceLabels.GetSetupStepLabel(service);
            TbServiceTitle.Text = BackupServiceLabels.GetSetupTitle(service);
            // Tries to restore the last Google account only when the card is not already
            // connected; a blank result then empties the wizard host.
            if (!ServiceSignInCard.IsConnected)
                ServiceSignInCard.RestoreSession(AppSettingsService.Instance.Current.LastGoogleAccountEmail);
            ShowWizard(ServiceSignInCard.ConnectedEmail);
        }

        /// <summary>The signed-in account's wizard for the current service, built on first use.</summary>
        private void ShowWizard(string email)
        {
            // Without a signed-in email there is nothing to show, so any earlier wizard is taken
            // off screen.
            if (string.IsNullOrWhiteSpace(email))
            {
                WizardHost.Content = null;
                return;
            }
            // The Email and None services match no case, which leaves the host as it was.
            switch (_service)
            {
                case BackupServiceType.Contacts:
                    // Comparing by email means switching accounts builds a fresh wizard and drops
                    // the previous account's progress, while the same account keeps its wizard.
                    if (_contactWizard?.AccountEmail != email)
                        _contactWizard = new ContactBackupWizardView(email, _oauthService);
                    WizardHost.Content = _contactWizard;
                    break;
                case BackupServiceType.Drive:
                    if (_driveWizard?.AccountEmail != email)
                        _driveWizard = new DriveBackupWizardView(email, _oauthService);
                    WizardHost.Content = _driveWizard;
                    break;
                case BackupServiceType.Calendar:
                    if (_calendarWizard?.AccountEmail != email)
                        _calendarWizard = new CalendarBackupWizardView(email, _oauthService);
                    WizardHost.Content = _calendarWizard;
                    break;
            }
        }

        private void OnGoogleAccountConnected(string email)
        {
            // Saved so a later visit can restore the session for this account.
            var settings = AppSettingsService.Instance.Current;
            settings.LastGoogleAccountEmail = email;
            AppSettingsService.Instance.Save(settings);
            // In email setup the address goes into TbEmail, which triggers provider detection
            // through TbEmail_TextChanged; elsewhere it opens that service's wizard.
            if (_service == BackupServiceType.Email)
                TbEmail.Text = email;
            else
                ShowWizard(email);
        }

        private void GetStarted_Click(object sender, RoutedEventArgs e) => ShowServicesPage();
        private void ServiceEmail_Click(object sender, RoutedEventArgs e) => ShowEmailSetup();
        private void ServiceContacts_Click(object sender, RoutedEventArgs e) => ShowContactBackupService();
        private void ServiceDrive_Click(object sender, RoutedEventArgs e) => ShowDriveBackupService();
        private void ServiceCalendar_Click(object sender, RoutedEventArgs e) => ShowCalendarBackupService();

        // ── Email setup ──────────────────────────────────────────────────────

        /// <summary>A Google account: a Gmail address, or any address on Gmail's IMAP host (as BackupProgressView decides).</summary>
        private bool IsGmail => TbEmail.Text.Trim().EndsWith("@gmail.com", StringComparison.OrdinalIgnoreCase)
                                || TbEmail.Text.Trim().EndsWith("@googlemail.com", StringComparison.OrdinalIgnoreCase)
                                || TbHost.Text.IndexOf("gmail.com", StringComparison.OrdinalIgnoreCase) >= 0;

        private void TbEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            string email = TbEmail.Text.Trim();
            // Host, port and SSL are overwritten only when a provider is recognised, so settings
            // typed for an unknown domain are kept; setting TbHost also fires TbHost_TextChanged.
            var provider = ProviderAutoDetect.DetectFromEmail(email);
            if (provider != null)
            {
                TbHost.Text = provider.ImapHost;
                TbPort.Text = provider.Port.ToString();
                CbSsl.IsChecked = provider.UseSsl;
            }
            ShowSignInForGoogleAccounts();
        }

        private void TbHost_TextChanged(object sender, TextChangedEventArgs e) => ShowSignInForGoogleAccounts();

        private void ShowSignInForGoogleAccounts()
        {
            string email = TbEmail.Text.Trim();
            // Non-Gmail accounts get the provider's app-password and enable-IMAP hints on separate
            // lines, with blank hints left out.
            TbProviderHint.Text = IsGmail
                ? "Gmail accounts sign in with Google."
                : string.Join("\n", new[] { ProviderAutoDetect.GetAppPasswordHint(email), ProviderAutoDetect.GetEnableImapHint(email) }
                    .Where(h => !string.IsNullOrWhiteSpace(h)));
            // Gmail accounts hide the password entry and show the Google sign-in card instead,
            // restoring a stored session for the typed address when not yet connected.
            PasswordPanel.Visibility = IsGmail ? Visibility.Collapsed : Visibility.Visible;
            EmailSignInCard.Visibility = IsGmail ? Visibility.Visible : Visibility.Collapsed;
            if (IsGmail && !EmailSignInCard.IsConnected)
                EmailSignInCard.RestoreSession(email);
        }

        public void PreloadForEdit(EmailAccount account)
        {
            // A null account changes nothing, not even the visible page.
            if (account == null) return;
            ShowEmailSetup();
            // Setting the email first triggers auto-detection, which the saved host, port and SSL
            // on the next lines then override; swapping the order would let detection win.
            TbEmail.Text = account.Email;
            TbHost.Text = account.ImapHost;
            TbPort.Text = account.Port.ToString();
            CbSsl.IsChecked = account.UseSsl;
            var password = CredentialStore.LoadPassword(account.Id);
            // A password that cannot be loaded leaves the box empty instead of failing.
            PbPassword.Password = password.IsSuccess ? password.Value : string.Empty;
            if (!string.IsNullOrWhiteSpace(account.StoragePath))
                TbDestination.Text = account.StoragePath;
            // The previous account's folders are cleared, so the user must load folders again
            // before starting a backup.
            _folders.Clear();
        }

        private async void SaveAccount_Click(object sender, RoutedEventArgs e)
        {
            string email = TbEmail.Text.Trim();
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowWarning("Email address is required.");
                return;
            }
            // A non-numeric or non-positive port falls back to 993 below.
            int.TryParse(TbPort.Text, out int port);
            // The Id is the email, so saving the same address again updates that account;
            // Gmail-looking accounts get "Gmail", others the detected provider or "Others".
            var account = new EmailAccount
            {
                Id = email,
                Email = email,
                ProviderId = IsGmail ? "Gmail" : ProviderAutoDetect.DetectFromEmail(email)?.ProviderId ?? "Others",
                ImapHost = TbHost.Text.Trim(),
                Port = port > 0 ? port : 993,
                UseSsl = CbSsl.IsChecked == true,
                StoragePath = TbDestination.Text.Trim()
            };
            try
            {
                using (var db = new DatabaseService())
                {
                    // ConfigureAwait(true) returns to the UI thread, which the control reads and
                    // message boxes that follow need.
                    var existing = await db.GetAccountByIdAsync(email).ConfigureAwait(true);
                    if (existing != null)
                    {
                        // An existing account keeps its creation time, last backup time and
                        // backed-up total rather than resetting them.
                        account.CreatedAt = existing.CreatedAt;
                        account.LastBackupAt = existing.LastBackupAt;
                        account.TotalBacked = existing.TotalBacked;
                    }
                    await db.SaveAccountAsync(account).ConfigureAwait(true);
                }
                // A password is stored only for non-Google accounts with a non-empty box, so an
                // empty box leaves any stored password as it was.
                if (!IsGmail && !string.IsNullOrEmpty(PbPassword.Password))
                {
                    var saved = CredentialStore.SavePassword(email, PbPassword.Password);
                    if (saved.IsFailure)
                    {
                        ShowWarning(saved.ErrorMessage);
                        return;
                    }
                }
                MessageBox.Show("Account saved.", "Email Account", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ShowWarning("Could not save the account:\n" + ex.Message);
            }
        }

        private async void LoadFolders_Click(object sender, RoutedEventArgs e)
        {
            string email = TbEmail.Text.Trim();
            // The button stays disabled for the whole load and is re-enabled in finally on every
            // exit path.
            BtnLoadFolders.IsEnabled = false;
            try
            {
                Result<List<FolderItem>> result;
                if (IsGmail)
                {
                    // Google accounts get a valid token first, refreshed if needed, and a token
                    // failure is turned into the folder result's failure.
                    var token = await _oauthService.GetValidTokenAsync(email).ConfigureAwait(true);
                    result = token.IsFailure
                        ? Result<List<FolderItem>>.Fail(token.ErrorMessage)
                        : await ImapClientWrapper.GetFoldersWithCountsOAuthAsync(email, token.Value.AccessToken).ConfigureAwait(true);
                }
                else
                {
                    int.TryParse(TbPort.Text, out int port);
                    result = await ImapClientWrapper.GetFoldersWithCountsAsync(
                        TbHost.Text.Trim(), port, CbSsl.IsChecked == true, email, PbPassword.Password).ConfigureAwait(true);
                }

                // On failure the previously loaded list is left untouched.
                if (result.IsFailure)
                {
                    ShowWarning(result.ErrorMessage);
                    return;
                }
                _folders.Clear();
                foreach (var folder in result.Value)
                    _folders.Add(new FolderCheckItem
                    {
                        Name = folder.DisplayName,
                        FullPath = folder.FullPath,
                        EmailCount = folder.EmailCount,
                        CountLabel = $"({folder.EmailCount:N0})"
                    });
            }
            finally
            {
                BtnLoadFolders.IsEnabled = true;
            }
        }

        private void BrowseDestination_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select backup destination folder",
                ShowNewFolderButton = true
            };
            // The dialog starts at the current destination only when that folder exists.
            if (System.IO.Directory.Exists(TbDestination.Text))
                dlg.SelectedPath = TbDestination.Text;
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                TbDestination.Text = dlg.SelectedPath;
        }

        private void StartBackup_Click(object sender, RoutedEventArgs e)
        {
            // Validation errors are shown to the user, and the layout dialog can still cancel the
            // start.
            var parameters = BuildParams(showErrors: true);
            if (parameters == null)
                return;
            if (!ExportLayoutModeSelector.TrySelect(parameters.SaveFormat, Window.GetWindow(this), out var layout))
                return;
            parameters.ExportLayoutMode = layout;
            // The destination is remembered only once a backup is actually starting.
            DestinationFolderService.SaveLastDestinationPath(BackupServiceType.Email, parameters.DestinationPath);
            (Window.GetWindow(this) as MainWindow)?.NavigateToBackup(parameters);
        }

        private void MultiAccount_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new MultiAccountBackupDialog { Owner = Window.GetWindow(this) };
            // Navigates only when the dialog was confirmed and returned at least one account.
            if (dialog.ShowDialog() == true && dialog.BackupParamsList?.Count > 0)
                (Window.GetWindow(this) as MainWindow)?.NavigateToMultipleBackup(dialog.BackupParamsList);
        }

        /// <summary>Gives the Backup page the current form (or the running multi-account set).</summary>
        public void SyncBackupConfiguration(BackupProgressView view)
        {
            if (view == null) return;
            // A running multi-account backup keeps its own configurations, so the single-account
            // form cannot overwrite them.
            if (view.IsMultiAccountBackup)
            {
                view.ApplyMultipleConfiguration(view.MultiAccountConfigurations.ToList(), view.MultiBackupMode);
                return;
            }
            var parameters = BuildParams(showErrors: false);
            // An incomplete form shows no warnings here; the page just redraws its current state.
            if (parameters == null)
            {
                view.RefreshDisplay();
                return;
            }
            // BuildParams leaves the layout at its default, so the layout chosen earlier for the
            // view is carried over when there is one.
            parameters.ExportLayoutMode = view.CurrentConfiguration?.ExportLayoutMode ?? parameters.ExportLayoutMode;
            view.ApplyConfiguration(parameters);
        }

        private BackupParams BuildParams(bool showErrors)
        {
            string email = TbEmail.Text.Trim();
            // The first failing check wins, in the order email, selected folders, destination.
            string error =
                string.IsNullOrWhiteSpace(email) ? "Email address is required." :
                !_folders.Any(f => f.IsChecked) ? "Please load the folders and select at least one folder." :
                string.IsNullOrWhiteSpace(TbDestination.Text) ? "Destination path is required." :
                null;
            if (error != null)
            {
                if (showErrors) ShowWarning(error);
                return null;
            }

            int.TryParse(TbPort.Text, out int port);
            // The folder fields are keyed by full path; a display name shared by more than one
            // loaded folder (ignoring case), such as two folders called "Archive" at
            // "Work/Archive" and "Old/Archive", is replaced by the full path so each stays
            // distinguishable. The format falls back to "PST" when nothing is selected.
            return new BackupParams
            {
                Email = email,
                Password = IsGmail ? null : PbPassword.Password,
                ImapHost = TbHost.Text.Trim(),
                Port = port > 0 ? port : 993,
                UseSsl = CbSsl.IsChecked == true,
                AuthMode = IsGmail ? ImapAuthMode.OAuth2 : ImapAuthMode.Password,
                SaveFormat = (CbFormat.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "PST",
                DestinationPath = TbDestination.Text.Trim(),
                SkipDuplicates = CbSkipDuplicates.IsChecked == true,
                SelectedFolderNames = _folders.Where(f => f.IsChecked).Select(f => f.FullPath).ToList(),
                FolderEmailCounts = _folders.ToDictionary(f => f.FullPath, f => f.EmailCount),
                FolderDisplayNames = _folders.ToDictionary(f => f.FullPath, f =>
                    _folders.Count(o => string.Equals(o.Name, f.Name, StringComparison.OrdinalIgnoreCase)) > 1 ? f.FullPath : f.Name),
                UseDateRange = CbDateRange.IsChecked == true,
                DateFrom = DpFrom.SelectedDate,
                DateTo = DpTo.SelectedDate
            };
        }

        private static void ShowWarning(string message) =>
            MessageBox.Show(message, "Email Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
