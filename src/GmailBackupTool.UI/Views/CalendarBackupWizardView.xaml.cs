/*
 * A WPF control that runs a two-page calendar backup wizard for one Google account. After loading,
 * it gets an OAuth token and fills a checkable calendar list from GoogleCalendarBackupService. The
 * backup page collects the export format, the date range and the destination folder.
 * StartBackup_Click then calls the service's RunAsync, passing a progress callback and a pause
 * hook, and records a report for success, failure or stop. Pause and Stop share three fields:
 * _backupCancellation is non-null only while a run is active, and _isPaused with _pauseCompletion
 * forms the gate that WaitIfPausedAsync hands out and ResumePausedBackup opens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.GoogleApis;
using GmailBackupTool.OAuth;
using GmailBackupTool.UI.Navigation;
using GmailBackupTool.UI.Services;

namespace GmailBackupTool.UI.Views
{
    /// <summary>
    /// Holds progress figures as settable properties, with no logic of its own.
    /// </summary>
    public class BackupProgressUpdate
    {
        public int PercentComplete { get; set; }
        public string CurrentFolder { get; set; }
        public int EmailsDone { get; set; }
        public int TotalEmails { get; set; }
        public double SpeedMbps { get; set; }
        public int EtaSeconds { get; set; }
        /// <summary>
        /// Starts at -1 rather than 0, so an instance that was never given a folder index differs
        /// from the first folder.
        /// </summary>
        public int FolderIndex { get; set; } = -1;
        public int FolderDone { get; set; }
        public int FolderTotal { get; set; }
        public string StatusMessage { get; set; }
    }

    public partial class CalendarBackupWizardView : UserControl
    {
        private readonly string _accountEmail;
        private readonly GoogleOAuthService _oauthService;
        /// <summary>
        /// Set once as the ItemsSource in the constructor, then cleared and refilled in place, so
        /// the binding never has to be replaced.
        /// </summary>
        private readonly ObservableCollection<CalendarBackupItemSummary> _calendarItems = new ObservableCollection<CalendarBackupItemSummary>();
        private readonly Stopwatch _backupStopwatch = new Stopwatch();
        /// <summary>
        /// A new source is created for each run and disposed and nulled in StartBackup_Click's
        /// finally block. The Pause and Stop handlers treat null as "no backup running".
        /// </summary>
        private CancellationTokenSource _backupCancellation;
        /// <summary>
        /// A fresh source is created on each pause. Its Task is what WaitIfPausedAsync returns, and
        /// completing it lets the paused run continue.
        /// </summary>
        private TaskCompletionSource<bool> _pauseCompletion;
        private bool _isPaused;
        /// <summary>
        /// Created lazily by the first StartProgress call and reused for later runs, so the Tick
        /// handler is attached only once.
        /// </summary>
        private DispatcherTimer _backupTimer;

        public CalendarBackupWizardView(string accountEmail, GoogleOAuthService oauthService)
        {
            _accountEmail = accountEmail;
            // Falls back to a new GoogleOAuthService when the caller passes null.
            _oauthService = oauthService ?? new GoogleOAuthService();

            InitializeComponent();
            CalendarItemsControl.ItemsSource = _calendarItems;
            // Saved defaults and the last destination are applied before the first load, so the
            // backup page opens pre-filled.
            ApplySavedDefaults();
            TbDestinationPath.Text = GetLastDestinationPath();
            Loaded += CalendarBackupWizardView_Loaded;
        }

        public string AccountEmail
        {
            get { return _accountEmail; }
        }

        public bool IsBackupPageVisible
        {
            get { return BackupPanel.Visibility == Visibility.Visible; }
        }

        private async void CalendarBackupWizardView_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first, because WPF can raise Loaded again when the control re-enters
            // the visual tree. Without this, the calendar list would be fetched again each time.
            Loaded -= CalendarBackupWizardView_Loaded;
            await LoadCalendarItemsAsync();
        }

        public void ShowSelectItemsPage()
        {
            SelectItemsPanel.Visibility = Visibility.Visible;
            BackupPanel.Visibility = Visibility.Collapsed;
            TbCalendarStepTitle.Text = "Select Items";
            TbCalendarStepSubtitle.Text = "Fetch calendars from the selected Google account.";
        }

        public void ShowBackupPage()
        {
            // Stays on the selection page and warns instead of showing the backup page with
            // nothing to back up.
            if (!HasSelectedCalendarItems())
            {
                MessageBox.Show("Please select at least one calendar.", "Calendar Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                ShowSelectItemsPage();
                return;
            }

            SelectItemsPanel.Visibility = Visibility.Collapsed;
            BackupPanel.Visibility = Visibility.Visible;
            TbCalendarStepTitle.Text = "Backup";
            TbCalendarStepSubtitle.Text = "Choose export format, date range, and destination for the selected calendars.";
        }

        public bool TryNavigateBackToSelectItems()
        {
            // Returns false when the selection page is already showing, so the caller can handle
            // Back some other way.
            if (!IsBackupPageVisible)
            {
                return false;
            }

            ShowSelectItemsPage();
            return true;
        }

        private async void LoadCalendarItems_Click(object sender, RoutedEventArgs e)
        {
            await LoadCalendarItemsAsync();
        }

        private async Task LoadCalendarItemsAsync()
        {
            // Returns before the button is disabled, so the button stays usable on this path.
            if (string.IsNullOrWhiteSpace(_accountEmail))
            {
                TbItemLoadStatus.Text = "No signed-in Google account is available.";
                return;
            }

            BtnLoadCalendarItems.IsEnabled = false;
            TbItemLoadStatus.Text = "Loading calendars from server...";

            try
            {
                // A valid token is requested on every load, so a reload can pick up a refreshed
                // token.
                var tokenResult = await _oauthService.GetValidTokenAsync(_accountEmail);
                if (tokenResult.IsFailure)
                {
                    TbItemLoadStatus.Text = tokenResult.ErrorMessage;
                    return;
                }

                var service = new GoogleCalendarBackupService();
                var result = await service.GetBackupItemsAsync(tokenResult.Value.AccessToken);
                if (result.IsFailure)
                {
                    TbItemLoadStatus.Text = result.ErrorMessage;
                    return;
                }

                // The list is cleared only after both the token and the fetch succeed. On any
                // failure the previously loaded calendars and their check states stay.
                _calendarItems.Clear();
                foreach (var item in result.Value)
                {
                    _calendarItems.Add(item);
                }

                // Adds up each calendar's Count; for example, calendars with 120 and 30 events
                // give "150 events counted".
                var eventCount = _calendarItems.Sum(i => i.Count);
                TbItemLoadStatus.Text = "Loaded " + _calendarItems.Count.ToString("N0") + " calendar(s) (" + eventCount.ToString("N0") + " events counted across calendars).";
            }
            catch (Exception ex)
            {
                TbItemLoadStatus.Text = ex.Message;
            }
            finally
            {
                // Runs on every exit path, including the early returns inside try, so the load
                // button is always re-enabled.
                BtnLoadCalendarItems.IsEnabled = true;
            }
        }

        private void SelectAllItems_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _calendarItems)
            {
                item.IsChecked = true;
            }
            // Rebinds the item containers so the checkboxes show the IsChecked values set directly
            // on the items.
            CalendarItemsControl.Items.Refresh();
        }

        private void DeselectAllItems_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _calendarItems)
            {
                item.IsChecked = false;
            }
            CalendarItemsControl.Items.Refresh();
        }

        private void NextToBackup_Click(object sender, RoutedEventArgs e)
        {
            ShowBackupPage();
        }

        private bool HasSelectedCalendarItems()
        {
            return _calendarItems.Any(i => i.IsChecked);
        }

        private List<string> GetSelectedCalendarIds()
        {
            // Skips checked items with blank ids and merges ids that differ only in case. For
            // example, "Team@x" and "team@x" become one entry, taking the first one seen.
            return _calendarItems
                .Where(i => i.IsChecked && !string.IsNullOrWhiteSpace(i.Id))
                .Select(i => i.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // Uses the WinForms folder picker inside a using block, so the dialog is disposed
            // after it closes.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Choose where calendar backup files will be saved.";
                // Starts the dialog at the current path only if that folder exists.
                if (Directory.Exists(TbDestinationPath.Text))
                {
                    dialog.SelectedPath = TbDestinationPath.Text;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    TbDestinationPath.Text = dialog.SelectedPath;
                    // The path is saved only when the user confirms with OK.
                    SaveLastDestinationPath(dialog.SelectedPath);
                }
            }
        }

        private void OpenDestination_Click(object sender, RoutedEventArgs e)
        {
            DestinationFolderService.OpenDestinationFolder(TbDestinationPath.Text);
        }

        /// <summary>
        /// Checks the account, the destination and the selection first, then runs the backup. Each
        /// outcome (token failure, service failure, stop, exception or success) sets its own status
        /// and progress text, and all but token failure record a report.
        /// </summary>
        private async void StartBackup_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_accountEmail))
            {
                MessageBox.Show("No signed-in Google account is available.", "Calendar Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(TbDestinationPath.Text))
            {
                MessageBox.Show("Choose a destination folder for the calendar backup.", "Calendar Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!HasSelectedCalendarItems())
            {
                MessageBox.Show("Please select at least one calendar.", "Calendar Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The buttons change before the first await, so Start can't be clicked again while a
            // run is in progress.
            BtnStartBackup.IsEnabled = false;
            BtnPauseBackup.Visibility = Visibility.Visible;
            BtnStopBackup.Visibility = Visibility.Visible;
            BtnPauseBackup.IsEnabled = true;
            BtnStopBackup.IsEnabled = true;
            BtnPauseBackup.Content = "Pause";
            // Clears any pause state left from an earlier run before the new cancellation source
            // exists.
            _isPaused = false;
            _pauseCompletion = null;
            _backupCancellation = new CancellationTokenSource();
            TbStatus.Text = "Backing up calendars...";
            BtnOpenDestination.Visibility = Visibility.Collapsed;
            StartProgress("Preparing calendar backup...");
            // The trimmed destination is saved before the run starts, so it is kept even if the
            // backup fails.
            SaveLastDestinationPath(TbDestinationPath.Text.Trim());
            // The UTC start time is captured once and passed to every report call, whatever the
            // outcome.
            var startedAtUtc = DateTime.UtcNow;

            try
            {
                var tokenResult = await _oauthService.GetValidTokenAsync(_accountEmail);
                if (tokenResult.IsFailure)
                {
                    MessageBox.Show(tokenResult.ErrorMessage, "Calendar Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TbStatus.Text = "Failed.";
                    CompleteProgress("Failed: " + tokenResult.ErrorMessage, false);
                    ShowOpenDestinationButton();
                    return;
                }

                var service = new GoogleCalendarBackupService();
                // Date bounds are sent only when the custom range is chosen; otherwise both are
                // null. Even with a custom range, either picker may still be null if it has no
                // date.
                var options = new CalendarBackupOptions
                {
                    AccountEmail = _accountEmail,
                    DestinationPath = TbDestinationPath.Text.Trim(),
                    ExportFormat = GetSelectedFormat(),
                    SelectedCalendarIds = GetSelectedCalendarIds(),
                    UseDateRange = RbCustomDateRange.IsChecked == true,
                    DateFrom = RbCustomDateRange.IsChecked == true ? DpDateFrom.SelectedDate : null,
                    DateTo = RbCustomDateRange.IsChecked == true ? DpDateTo.SelectedDate : null
                };

                // Progress<T> captures the UI SynchronizationContext at creation, so
                // OnCalendarProgressUpdate runs on the UI thread and can touch controls.
                var progress = new Progress<CalendarBackupProgressInfo>(OnCalendarProgressUpdate);
                // WaitIfPausedAsync is passed as a delegate, so the service decides when to check
                // for a pause.
                var result = await service.RunAsync(tokenResult.Value.AccessToken, options, _backupCancellation.Token,
                    WaitIfPausedAsync,
                    progress);

                if (result.IsFailure)
                {
                    // A failed result after Stop is treated as a stop: it is reported as "Stopped
                    // by user." with no error box and no open-folder button.
                    if (_backupCancellation != null && _backupCancellation.IsCancellationRequested)
                    {
                        await ServiceBackupReportRecorder.RecordAsync(BackupServiceType.Calendar, _accountEmail, TbDestinationPath.Text.Trim(), options.ExportFormat, 0, startedAtUtc, BackupStatus.Failed, "Stopped by user.");
                        TbStatus.Text = "Stopped.";
                        CompleteProgress("Stopped by user.", false);
                        return;
                    }

                    await ServiceBackupReportRecorder.RecordAsync(BackupServiceType.Calendar, _accountEmail, TbDestinationPath.Text.Trim(), options.ExportFormat, 0, startedAtUtc, BackupStatus.Failed, result.ErrorMessage);
                    MessageBox.Show(result.ErrorMessage, "Calendar Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                    TbStatus.Text = "Failed.";
                    CompleteProgress("Failed: " + result.ErrorMessage, false);
                    ShowOpenDestinationButton();
                    return;
                }

                // result.Value is the number of exported events; it goes into the report and into
                // all three completion messages.
                await ServiceBackupReportRecorder.RecordAsync(BackupServiceType.Calendar, _accountEmail, TbDestinationPath.Text.Trim(), options.ExportFormat, result.Value, startedAtUtc, BackupStatus.Completed, null);
                TbStatus.Text = "Completed. " + result.Value.ToString("N0") + " events exported.";
                CompleteProgress("Completed. " + result.Value.ToString("N0") + " events exported.", true);
                ShowOpenDestinationButton();
                MessageBox.Show("Calendar backup completed.\n\nExported events: " + result.Value.ToString("N0"), "Calendar Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                // GetSelectedFormat is read again here because options is declared inside the try
                // block and is out of scope in the catch.
                await ServiceBackupReportRecorder.RecordAsync(BackupServiceType.Calendar, _accountEmail, TbDestinationPath.Text.Trim(), GetSelectedFormat(), 0, startedAtUtc, BackupStatus.Failed, "Stopped by user.");
                TbStatus.Text = "Stopped.";
                CompleteProgress("Stopped by user.", false);
            }
            catch (Exception ex)
            {
                await ServiceBackupReportRecorder.RecordAsync(BackupServiceType.Calendar, _accountEmail, TbDestinationPath.Text.Trim(), GetSelectedFormat(), 0, startedAtUtc, BackupStatus.Failed, ex.Message);
                TbStatus.Text = "Failed.";
                CompleteProgress("Failed: " + ex.Message, false);
                ShowOpenDestinationButton();
                MessageBox.Show(ex.Message, "Calendar Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Any paused wait is released before the fields are cleared. Otherwise a task
                // still waiting on _pauseCompletion would never complete.
                ResumePausedBackup();
                // Disposed, then nulled, so later Pause or Stop clicks return at their null check.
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
            // The labels are reset on each run because CompleteProgress and
            // OnCalendarProgressUpdate overwrite these fields.
            PbBackupProgress.IsIndeterminate = false;
            PbBackupProgress.Value = 0;
            TbBackupPercent.Text = "0%";
            TbDoneLabel.Text = "Events Exported";
            TbTotalLabel.Text = "Total Calendars";
            TbCurrentLabel.Text = "Current Calendar";
            TbItemsExported.Text = "0";
            TbTotalItems.Text = "0";
            TbBackupRate.Text = "0/min";
            TbCurrentItem.Text = "Waiting";
            TbProgressDetail.Text = detail;
            // Restart sets the elapsed time back to zero, so the time shown is for this run only.
            _backupStopwatch.Restart();
            if (_backupTimer == null)
            {
                _backupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _backupTimer.Tick += (s, e) => UpdateElapsed();
            }
            _backupTimer.Start();
            // Shows "Elapsed: 00:00" at once instead of waiting for the first one-second tick.
            UpdateElapsed();
        }

        private void CompleteProgress(string detail, bool completed)
        {
            // The timer exists after StartProgress; the check covers a call that comes before any
            // run has started.
            if (_backupTimer != null)
            {
                _backupTimer.Stop();
            }
            // Stopping the stopwatch freezes Elapsed, so the "Time taken" text and the final
            // UpdateElapsed show the same value.
            _backupStopwatch.Stop();
            PbBackupProgress.IsIndeterminate = false;
            // A failure or stop resets the bar to 0 instead of keeping the last partial
            // percentage, so the percent text shows "0%" as well.
            PbBackupProgress.Value = completed ? 100 : 0;
            TbBackupPercent.Text = completed ? "100%" : ((int)PbBackupProgress.Value) + "%";
            if (completed)
            {
                TbBackupRate.Text = "Done";
            }
            TbProgressDetail.Text = detail + " Time taken: " + FormatElapsed(_backupStopwatch.Elapsed) + ".";
            UpdateElapsed();
        }

        private void ShowOpenDestinationButton()
        {
            BtnOpenDestination.Visibility = Visibility.Visible;
        }

        private void OnCalendarProgressUpdate(CalendarBackupProgressInfo update)
        {
            // Ignores null reports, leaving the last shown values unchanged.
            if (update == null)
            {
                return;
            }

            var percent = update.PercentComplete;
            PbBackupProgress.IsIndeterminate = false;
            PbBackupProgress.Value = percent;
            TbBackupPercent.Text = percent + "%";
            TbItemsExported.Text = update.EventsExported.ToString("N0");
            TbTotalItems.Text = update.TotalCalendars.ToString("N0");
            // A blank current item shows the generic "Calendar", and a blank status message shows
            // the default text.
            TbCurrentItem.Text = string.IsNullOrWhiteSpace(update.CurrentItem) ? "Calendar" : update.CurrentItem;
            TbProgressDetail.Text = string.IsNullOrWhiteSpace(update.StatusMessage) ? "Backing up calendars..." : update.StatusMessage;

            // Elapsed time has a floor of one second (1/60 minute). This prevents division by zero
            // and very large rates right after the start.
            var elapsedMinutes = Math.Max(_backupStopwatch.Elapsed.TotalMinutes, 1d / 60d);
            var rate = update.EventsExported / elapsedMinutes;
            // Rates of 10 or more are shown as whole numbers. For example, 30 events after 0.5 s
            // use the 1 s floor: 30 ÷ (1/60) = 1800, shown as "1800/min". Five events after 2
            // minutes give 2.5, shown as "2.5/min".
            TbBackupRate.Text = rate >= 10 ? rate.ToString("0") + "/min" : rate.ToString("0.0") + "/min";
            UpdateElapsed();
        }

        private void UpdateElapsed()
        {
            TbElapsed.Text = "Elapsed: " + FormatElapsed(_backupStopwatch.Elapsed);
        }

        /// <summary>
        /// Under one hour, only minutes and seconds are shown: 75 s becomes "01:15". From one hour
        /// on, hours are added: 3725 s becomes "01:02:05".
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed.TotalHours >= 1)
            {
                return elapsed.ToString("hh\\:mm\\:ss");
            }

            return elapsed.ToString("mm\\:ss");
        }

        private void PauseBackup_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no backup is running.
            if (_backupCancellation == null)
            {
                return;
            }

            // The button toggles: a second click resumes the run and restores the "Pause" caption.
            if (_isPaused)
            {
                ResumePausedBackup();
                TbStatus.Text = "Backing up calendars...";
                BtnPauseBackup.Content = "Pause";
                return;
            }

            _isPaused = true;
            // A new source is created on each pause, because one completed by an earlier resume
            // would not block the run.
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
            // Releases a paused run before cancelling, because the pause task does not watch the
            // token and would otherwise never complete.
            ResumePausedBackup();
            _backupCancellation.Cancel();
            BtnPauseBackup.IsEnabled = false;
            BtnStopBackup.IsEnabled = false;
        }

        /// <summary>
        /// Returns a completed task when not paused, or a canceled task if the token is already
        /// cancelled. Otherwise it returns the pause task, which completes only through
        /// ResumePausedBackup.
        /// </summary>
        private Task WaitIfPausedAsync(CancellationToken token)
        {
            // The field is read once, so the null check and the returned task refer to the same
            // source.
            var completion = _pauseCompletion;
            if (!_isPaused || completion == null)
            {
                return Task.CompletedTask;
            }

            if (token.IsCancellationRequested)
            {
                return Task.FromCanceled(token);
            }

            return completion.Task;
        }

        private void ResumePausedBackup()
        {
            // Does nothing when not paused, so the several callers (the Pause toggle, Stop and the
            // finally block) can all call it.
            if (!_isPaused)
            {
                return;
            }

            _isPaused = false;
            var completion = _pauseCompletion;
            if (completion != null)
            {
                // TrySetResult does not throw if the task has already completed.
                completion.TrySetResult(true);
            }
        }

        private string GetSelectedFormat()
        {
            // Anything other than the CSV option selects ICS.
            return RbCsv.IsChecked == true ? "CSV" : "ICS";
        }

        private void ApplySavedDefaults()
        {
            var settings = AppSettingsService.Instance.Current;
            RbCustomDateRange.IsChecked = settings.CalendarUseDateRange;
            RbAllEvents.IsChecked = !settings.CalendarUseDateRange;

            // A null setting counts as ICS, and the value is trimmed and upper-cased. For example,
            // " csv " matches "CSV", and any other value selects ICS.
            string format = (settings.CalendarDefaultExportFormat ?? "ICS").Trim().ToUpperInvariant();
            if (format == "CSV")
            {
                RbCsv.IsChecked = true;
            }
            else
            {
                RbIcs.IsChecked = true;
            }
        }

        private static string GetLastDestinationPath()
        {
            // The saved path is stored per backup service type, so the calendar destination is
            // kept separate from other backup types.
            return DestinationFolderService.GetLastDestinationPath(BackupServiceType.Calendar);
        }

        private static void SaveLastDestinationPath(string path)
        {
            DestinationFolderService.SaveLastDestinationPath(BackupServiceType.Calendar, path);
        }
    }
}
