/*
 * Drives a two-page contacts backup wizard: the first page loads the account's contact items into
 * an observable list the user checks, and the second picks VCF or CSV and a folder, then runs the
 * backup. Loading and backup each fetch an OAuth token before calling GoogleContactsBackupService.
 * During a run, progress reports update the counters, percent and rate, while a stopwatch and a
 * one-second DispatcherTimer keep the elapsed label moving between reports. Pause, resume and stop
 * share the cancellation source, pause flag and pause completion source with the running backup.
 * Every outcome after a token is obtained is recorded through ServiceBackupReportRecorder.
 */
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Core.GoogleApis;
using GmailBackupTool.OAuth;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace GmailBackupTool.UI.Views
{
    /// <summary>
    /// Interaction logic for ContactBackupWizardView.xaml
    /// </summary>
    public partial class ContactBackupWizardView : UserControl
    {
        /// <summary>
        /// Signed-in account; when it is blank, both item loading and backup stop at their first
        /// check with a message.
        /// </summary>
        private readonly string _accountEmail;

        private readonly GoogleOAuthService _oauthService;

        /// <summary>
        /// Bound as the items source in the constructor and refilled only after a successful load;
        /// the selection checks read IsChecked straight from its elements.
        /// </summary>
        private readonly ObservableCollection<ContactBackupItemSummary> _contactItems = new ObservableCollection<ContactBackupItemSummary>();

        /// <summary>
        /// Restarted at each backup start and stopped at completion; it feeds both the elapsed
        /// label and the per-minute rate.
        /// </summary>
        private readonly Stopwatch _backupStopwatch = new Stopwatch();

        /// <summary>
        /// Non-null only while a backup runs; the pause and stop handlers treat null as no active
        /// run, and the final cleanup disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _backupCancellation;

        /// <summary>
        /// Created fresh on each pause; the pause callback hands out its task, and resuming
        /// completes it so the run can continue.
        /// </summary>
        private TaskCompletionSource<bool>? _pauseCompletion;

        /// <summary>
        /// Paired with the completion source: the pause callback blocks only when this is true and
        /// the source is set.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// Created lazily on the first backup and reused afterwards, so its Tick handler is
        /// attached once.
        /// </summary>
        private DispatcherTimer? _backupTimer;

        public ContactBackupWizardView(string accountEmail, GoogleOAuthService oauthService)
        {
            _accountEmail = accountEmail;
            // A null service is replaced with one built from null, so later token calls always
            // have an instance.
            _oauthService = oauthService ?? new GoogleOAuthService(null);

            // Controls exist only after InitializeComponent, so binding, the saved format default
            // and the last folder must follow it.
            InitializeComponent();
            ContactItemsControl.ItemsSource = _contactItems;
            ApplySavedDefaults();
            TbDestinationPath.Text = GetLastDestinationPath();

            Loaded += ContactBackupWizardView_Loaded;
        }

        public string ContactDestinationPath { get; set; }

        public string AccountEmail
        {
            get { return _accountEmail; }
        }
        public bool IsBackupPageVisible
        {
            get { return BackupPanel.Visibility == Visibility.Visible; }
        }

        private async void ContactBackupWizardView_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first makes the automatic item load run once, even though WPF raises
            // Loaded again whenever the control re-enters a visual tree.
            Loaded -= ContactBackupWizardView_Loaded;
            await LoadContactItemsAsync();
        }

        public void ShowSelectItemsPage()
        {
            SelectItemsPanel.Visibility = Visibility.Visible;
            BackupPanel.Visibility = Visibility.Collapsed;

            TbContactStepTitle.Text = "Select Items";
            TbContactStepSubtitle.Text = "Fetch contact categories and labels from the selected Google account.";
        }

        public void ShowBackupPage()
        {
            // Keeps the backup page unreachable with nothing checked by falling back to the
            // selection page.
            if (!HasSelectedContactItems())
            {
                MessageBox.Show(
                    "Please select at least one contact item.",
                    "Contacts Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                ShowSelectItemsPage();
                return;
            }

            SelectItemsPanel.Visibility = Visibility.Collapsed;
            BackupPanel.Visibility = Visibility.Visible;

            TbContactStepTitle.Text = "Backup";
            TbContactStepSubtitle.Text = "Choose export format and destination path for the selected contact items.";
        }

        public bool TryNavigateBackToSelectItems()
        {
            // Returns false when the selection page is already showing, telling the caller that no
            // navigation took place.
            if (!IsBackupPageVisible)
            {
                return false;
            }

            ShowSelectItemsPage();
            return true;
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose where contacts backup files will be saved.";

                // Seeds the dialog only with a folder that exists; otherwise the dialog opens at
                // its own default.
                if (System.IO.Directory.Exists(TbDestinationPath.Text))
                {
                    dialog.SelectedPath = TbDestinationPath.Text;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    TbDestinationPath.Text = dialog.SelectedPath;
                    // Persisted immediately so the next wizard opens at this folder through
                    // GetLastDestinationPath.
                    SaveLastDestinationPath(dialog.SelectedPath);
                }
            }
        }

        private void OpenDestination_Click(object sender, RoutedEventArgs e)
        {
            Services.DestinationFolderService.OpenDestinationFolder(TbDestinationPath.Text);
        }

        private void NextToBackup_Click(object sender, RoutedEventArgs e)
        {
            ShowBackupPage();
        }

        private async void LoadContactItems_Click(object sender, RoutedEventArgs e)
        {
            await LoadContactItemsAsync();
        }

        private void SelectAllItems_Click(object sender, RoutedEventArgs e)
        {
            foreach (ContactBackupItemSummary item in _contactItems)
            {
                item.IsChecked = true;
            }

            // Refresh regenerates the item containers so the check boxes show the IsChecked values
            // set in the loop.
            ContactItemsControl.Items.Refresh();
        }

        private void DeselectAllItems_Click(object sender, RoutedEventArgs e)
        {
            foreach (ContactBackupItemSummary item in _contactItems)
            {
                item.IsChecked = false;
            }

            ContactItemsControl.Items.Refresh();
        }

        private async Task LoadContactItemsAsync()
        {
            if (string.IsNullOrWhiteSpace(_accountEmail))
            {
                TbItemLoadStatus.Text = "No signed-in Google account is available.";
                return;
            }

            // The button is disabled for the duration of the call and re-enabled in finally, so
            // clicks cannot start overlapping loads.
            BtnLoadContactItems.IsEnabled = false;
            TbItemLoadStatus.Text = "Loading contact items from server...";

            try
            {
                Result<GmailBackupTool.Common.Models.OAuthToken> tokenResult =
                    await _oauthService.GetValidTokenAsync(_accountEmail);

                // A failed token or item fetch only shows its message and leaves the current list
                // untouched.
                if (tokenResult.IsFailure)
                {
                    TbItemLoadStatus.Text = tokenResult.ErrorMessage;
                    return;
                }

                GoogleContactsBackupService service = new GoogleContactsBackupService();
                Result<List<ContactBackupItemSummary>> result =
                    await service.GetBackupItemsAsync(tokenResult.Value.AccessToken);

                if (result.IsFailure)
                {
                    TbItemLoadStatus.Text = result.ErrorMessage;
                    return;
                }

                // The list is cleared only after a successful fetch, so an earlier list survives a
                // failure.
                _contactItems.Clear();

                foreach (ContactBackupItemSummary item in result.Value)
                {
                    _contactItems.Add(item);
                }

                // Sums each item's Count; for example, items of 120 and 30 report 150 contacts.
                int totalContacts = _contactItems.Sum(i => i.Count);
                TbItemLoadStatus.Text = string.Format("Loaded {0:N0} contact items ({1:N0} contacts counted across items).", _contactItems.Count, totalContacts);
            }
            catch (Exception ex)
            {
                TbItemLoadStatus.Text = ex.Message;
            }
            finally
            {
                BtnLoadContactItems.IsEnabled = true;
            }
        }

        private async void StartBackup_Click(object sender, RoutedEventArgs e)
        {
            // All three checks run before any UI state changes, so a rejected start leaves the
            // buttons and progress display as they were.
            if (string.IsNullOrWhiteSpace(_accountEmail))
            {
                MessageBox.Show(
                    "No signed-in Google account is available.",
                    "Contacts Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (string.IsNullOrWhiteSpace(TbDestinationPath.Text))
            {
                MessageBox.Show(
                    "Choose a destination folder for the contacts backup.",
                    "Contacts Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            if (!HasSelectedContactItems())
            {
                MessageBox.Show(
                    "Please select at least one contact item.",
                    "Contacts Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // Switches into running mode: pause and stop appear enabled, pause state is reset, and
            // a new cancellation source is created for this run.
            BtnStartBackup.IsEnabled = false;
            BtnPauseBackup.Visibility = Visibility.Visible;
            BtnStopBackup.Visibility = Visibility.Visible;
            BtnPauseBackup.IsEnabled = true;
            BtnStopBackup.IsEnabled = true;
            BtnPauseBackup.Content = "Pause";
            _isPaused = false;
            _pauseCompletion = null;
            _backupCancellation = new CancellationTokenSource();
            TbStatus.Text = "Backing up contacts...";
            BtnOpenDestination.Visibility = Visibility.Collapsed;
            StartProgress("Preparing contacts backup...");
            // The trimmed folder is saved before the run, so it is remembered even if the backup
            // later fails.
            SaveLastDestinationPath(TbDestinationPath.Text.Trim());
            // This start time goes into every report recorded below.
            DateTime startedAtUtc = DateTime.UtcNow;

            try
            {
                Result<GmailBackupTool.Common.Models.OAuthToken> tokenResult =
                    await _oauthService.GetValidTokenAsync(_accountEmail);

                // A token failure ends the run without recording a report, unlike every failure
                // path after it.
                if (tokenResult.IsFailure)
                {
                    MessageBox.Show(
                        tokenResult.ErrorMessage,
                        "Contacts Backup",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    TbStatus.Text = "Failed.";
                    CompleteProgress("Failed: " + tokenResult.ErrorMessage, false);
                    ShowOpenDestinationButton();
                    return;
                }

                // Ids are distinct ignoring case, and the ids "contacts" and "other" also turn on
                // the two include flags.
                List<string> selectedIds = GetSelectedContactItemIds();

                ContactBackupOptions options = new ContactBackupOptions
                {
                    AccountEmail = _accountEmail,
                    DestinationPath = TbDestinationPath.Text.Trim(),
                    ExportFormat = GetSelectedFormat(),
                    IncludeAllContacts = selectedIds.Contains("contacts"),
                    IncludeOtherContacts = selectedIds.Contains("other"),
                    SelectedContactItemIds = selectedIds,
                    PersonFields = "names,emailAddresses,phoneNumbers,addresses,organizations,birthdays,biographies"
                };

                GoogleContactsBackupService service = new GoogleContactsBackupService();
                // A Progress created on the UI thread captures its synchronization context, so
                // OnContactProgressUpdate runs on the UI thread.
                Progress<ContactBackupProgressInfo> progress = new Progress<ContactBackupProgressInfo>(OnContactProgressUpdate);

                // WaitIfPausedAsync is passed as the pause callback; on success, the returned
                // value is the exported contact count that is shown and recorded.
                Result<int> result = await service.RunAsync(
                    tokenResult.Value.AccessToken,
                    options,
                    _backupCancellation.Token,
                    WaitIfPausedAsync,
                    progress);

                if (result.IsFailure)
                {
                    // A failed result after Stop is treated as a user stop: it is recorded as
                    // failed with a stop note, with no error box and no open-folder button.
                    if (_backupCancellation != null && _backupCancellation.IsCancellationRequested)
                    {
                        await Services.ServiceBackupReportRecorder.RecordAsync(
                            Navigation.BackupServiceType.Contacts,
                            _accountEmail,
                            TbDestinationPath.Text.Trim(),
                            options.ExportFormat,
                            0,
                            startedAtUtc,
                            GmailBackupTool.Common.Models.BackupStatus.Failed,
                            "Stopped by user.");
                        TbStatus.Text = "Stopped.";
                        CompleteProgress("Stopped by user.", false);
                    }
                    else
                    {
                        await Services.ServiceBackupReportRecorder.RecordAsync(
                            Navigation.BackupServiceType.Contacts,
                            _accountEmail,
                            TbDestinationPath.Text.Trim(),
                            options.ExportFormat,
                            0,
                            startedAtUtc,
                            GmailBackupTool.Common.Models.BackupStatus.Failed,
                            result.ErrorMessage);
                        MessageBox.Show(
                            result.ErrorMessage,
                            "Contacts Backup",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);

                        TbStatus.Text = "Failed.";
                        CompleteProgress("Failed: " + result.ErrorMessage, false);
                        ShowOpenDestinationButton();
                    }

                    return;
                }

                // On success, the exported count is recorded with Completed status before the UI
                // is updated.
                await Services.ServiceBackupReportRecorder.RecordAsync(
                    Navigation.BackupServiceType.Contacts,
                    _accountEmail,
                    TbDestinationPath.Text.Trim(),
                    options.ExportFormat,
                    result.Value,
                    startedAtUtc,
                    GmailBackupTool.Common.Models.BackupStatus.Completed,
                    null);

                TbStatus.Text = string.Format("Completed. {0:N0} contacts exported.", result.Value);
                CompleteProgress(string.Format("Completed. {0:N0} contacts exported.", result.Value), true);
                ShowOpenDestinationButton();

                MessageBox.Show(
                    string.Format(
                        "Contacts backup completed.\n\nExported contacts: {0:N0}",
                        result.Value),
                    "Contacts Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // The options object is scoped inside try, so the format is read again from the
                // radio buttons here.
                await Services.ServiceBackupReportRecorder.RecordAsync(
                    Navigation.BackupServiceType.Contacts,
                    _accountEmail,
                    TbDestinationPath.Text.Trim(),
                    GetSelectedFormat(),
                    0,
                    startedAtUtc,
                    GmailBackupTool.Common.Models.BackupStatus.Failed,
                    "Stopped by user.");
                TbStatus.Text = "Stopped.";
                CompleteProgress("Stopped by user.", false);
            }
            catch (Exception ex)
            {
                await Services.ServiceBackupReportRecorder.RecordAsync(
                    Navigation.BackupServiceType.Contacts,
                    _accountEmail,
                    TbDestinationPath.Text.Trim(),
                    GetSelectedFormat(),
                    0,
                    startedAtUtc,
                    GmailBackupTool.Common.Models.BackupStatus.Failed,
                    ex.Message);
                TbStatus.Text = "Failed.";
                CompleteProgress("Failed: " + ex.Message, false);
                ShowOpenDestinationButton();

                MessageBox.Show(
                    ex.Message,
                    "Contacts Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Releases any awaiter still parked on a pause before the run state is cleared,
                // then restores the idle button layout.
                ResumePausedBackup();
                _backupCancellation?.Dispose();
                _backupCancellation = null;
                _isPaused = false;
                _pauseCompletion = null;

                BtnStartBackup.IsEnabled = true;
                BtnPauseBackup.IsEnabled = false;
                BtnStopBackup.IsEnabled = false;
                BtnPauseBackup.Visibility = Visibility.Collapsed;
                BtnStopBackup.Visibility = Visibility.Collapsed;
                BtnPauseBackup.Content = "Pause";
            }
        }

        private void StartProgress(string detail)
        {
            BtnOpenDestination.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            PbBackupProgress.IsIndeterminate = false;
            PbBackupProgress.Value = 0;
            TbBackupPercent.Text = "0%";
            TbDoneLabel.Text = "Contacts Exported";
            TbTotalLabel.Text = "Total Contacts";
            TbCurrentLabel.Text = "Current Item";
            TbItemsExported.Text = "0";
            TbTotalItems.Text = "0";
            TbBackupRate.Text = "0/min";
            TbCurrentItem.Text = "Waiting";
            TbProgressDetail.Text = detail;
            // Restart zeroes the elapsed time, so each run's rate and time are measured from its
            // own start.
            _backupStopwatch.Restart();

            // The timer and its handler are created once; later runs only call Start.
            if (_backupTimer == null)
            {
                _backupTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };

                _backupTimer.Tick += (s, e) => UpdateElapsed();
            }

            _backupTimer.Start();
            UpdateElapsed();
        }

        private void CompleteProgress(string detail, bool completed)
        {
            if (_backupTimer != null)
            {
                _backupTimer.Stop();
            }

            _backupStopwatch.Stop();
            PbBackupProgress.IsIndeterminate = false;
            // On failure or stop the bar is reset to 0, so the percent text reads 0% rather than
            // the last reported progress.
            PbBackupProgress.Value = completed ? 100 : 0;
            TbBackupPercent.Text = completed ? "100%" : string.Format("{0}%", (int)PbBackupProgress.Value);

            if (completed)
            {
                TbBackupRate.Text = "Done";
            }

            // Appends the total time; for example, a 2 min 5 s run ends with "Completed. 250
            // contacts exported. Time taken: 02:05."
            TbProgressDetail.Text = detail + " Time taken: " + FormatElapsed(_backupStopwatch.Elapsed) + ".";
            UpdateElapsed();
        }

        private void ShowOpenDestinationButton()
        {
            BtnOpenDestination.Visibility = Visibility.Visible;
        }

        private void OnContactProgressUpdate(ContactBackupProgressInfo? update)
        {
            if (update == null)
            {
                return;
            }

            // The reported percent is clamped to 0..100 before it reaches the bar and label, so
            // 105 shows as 100%.
            int percent = Math.Max(0, Math.Min(100, update.PercentComplete));
            PbBackupProgress.IsIndeterminate = false;
            PbBackupProgress.Value = percent;
            TbBackupPercent.Text = percent.ToString() + "%";
            TbItemsExported.Text = update.ContactsExported.ToString("N0");
            TbTotalItems.Text = update.TotalContacts.ToString("N0");
            TbCurrentItem.Text = string.IsNullOrWhiteSpace(update.CurrentItem) ? "Contacts" : update.CurrentItem;
            TbProgressDetail.Text = string.IsNullOrWhiteSpace(update.StatusMessage) ? "Backing up contacts..." : update.StatusMessage;

            // Elapsed time is floored at one second so early reports cannot divide by almost zero.
            // For example, 45 contacts at 30 s gives 90/min, 3 at 30 s gives 6.0/min, and 2 at 0.2
            // s is treated as 1 s, giving 120/min.
            double elapsedMinutes = Math.Max(_backupStopwatch.Elapsed.TotalMinutes, 1.0 / 60.0);
            double ratePerMinute = update.ContactsExported / elapsedMinutes;
            // Rates of 10 or more show as whole numbers; smaller rates show one decimal place.
            TbBackupRate.Text = ratePerMinute >= 10
                ? string.Format("{0:0}/min", ratePerMinute)
                : string.Format("{0:0.0}/min", ratePerMinute);
            UpdateElapsed();
        }

        private void UpdateElapsed()
        {
            TbElapsed.Text = "Elapsed: " + FormatElapsed(_backupStopwatch.Elapsed);
        }

        private static string FormatElapsed(TimeSpan elapsed)
        {
            // An hour or more adds an hours field: 1 h 5 min 3 s gives 01:05:03, while 4 min 7 s
            // gives 04:07.
            if (elapsed.TotalHours >= 1)
            {
                return elapsed.ToString(@"hh\:mm\:ss");
            }

            return elapsed.ToString(@"mm\:ss");
        }

        private string GetSelectedFormat()
        {
            // Anything other than a checked CSV button, including an unset one, means VCF.
            if (RbCsv.IsChecked == true)
            {
                return "CSV";
            }

            return "VCF";
        }

        private void ApplySavedDefaults()
        {
            string savedFormat = Services.AppSettingsService.Instance.Current.ContactDefaultExportFormat;

            // A missing setting counts as VCF, and the comparison ignores case and surrounding
            // spaces, so " csv " selects CSV.
            if ((savedFormat ?? "VCF").Trim().ToUpperInvariant() == "CSV")
            {
                RbCsv.IsChecked = true;
            }
            else
            {
                RbVcf.IsChecked = true;
            }
        }

        private bool HasSelectedContactItems()
        {
            return _contactItems.Any(i => i.IsChecked);
        }

        private List<string> GetSelectedContactItemIds()
        {
            // Checked items with a blank Id are left out, and ids that differ only in case
            // collapse to the first one met.
            return _contactItems
                .Where(i => i.IsChecked && !string.IsNullOrWhiteSpace(i.Id))
                .Select(i => i.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        private void PauseBackup_Click(object sender, RoutedEventArgs e)
        {
            // Ignored when no backup is running.
            if (_backupCancellation == null)
            {
                return;
            }

            // A second click resumes: the pending pause task is completed and the button label
            // switches back.
            if (_isPaused)
            {
                ResumePausedBackup();
                TbStatus.Text = "Backing up contacts...";
                BtnPauseBackup.Content = "Pause";
                return;
            }

            _isPaused = true;
            // A new source is needed for each pause because a completed task cannot block again;
            // the run waits on it at its next call to WaitIfPausedAsync.
            _pauseCompletion = new TaskCompletionSource<bool>();
            TbStatus.Text = "Paused.";
            BtnPauseBackup.Content = "Resume";
        }

        private void StopBackup_Click(object sender, RoutedEventArgs e)
        {
            if (_backupCancellation == null)
            {
                return;
            }

            TbStatus.Text = "Stopping...";
            // Releasing a pause first lets a run blocked on the pause task continue and observe
            // the cancelled token.
            ResumePausedBackup();
            _backupCancellation.Cancel();
            BtnPauseBackup.IsEnabled = false;
            BtnStopBackup.IsEnabled = false;
        }

        private Task WaitIfPausedAsync(CancellationToken token)
        {
            // The field is read once, so the check and the returned task use the same source even
            // if resume or cleanup clears the field.
            TaskCompletionSource<bool>? pauseCompletion = _pauseCompletion;

            if (!_isPaused || pauseCompletion == null)
            {
                return Task.CompletedTask;
            }

            // When paused with a cancelled token, a cancelled task is returned instead of waiting.
            if (token.IsCancellationRequested)
            {
                return Task.FromCanceled(token);
            }

            return pauseCompletion.Task;
        }

        private void ResumePausedBackup()
        {
            // Does nothing when not paused; TrySetResult does not throw if the source is already
            // completed.
            if (!_isPaused)
            {
                return;
            }

            _isPaused = false;
            _pauseCompletion?.TrySetResult(true);
        }
        /// <summary>
        /// Both folder helpers key the stored path by the Contacts service type.
        /// </summary>
        private static string GetLastDestinationPath()
        {
            return Services.DestinationFolderService.GetLastDestinationPath(UI.Navigation.BackupServiceType.Contacts);
        }

        private static void SaveLastDestinationPath(string path)
        {
            Services.DestinationFolderService.SaveLastDestinationPath(UI.Navigation.BackupServiceType.Contacts, path);
        }
    }
}
