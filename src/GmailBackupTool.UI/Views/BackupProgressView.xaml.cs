/*
 * Runs one or several mail-account backups from a WPF view and shows their progress. Configuration
 * calls such as StartBackup, StartMultipleBackup and the Apply methods only store BackupParams and
 * fill the summary; the Start button then runs RunBackupAsync or RunMultipleBackupsAsync. Both go
 * through ExecuteHybridBackupExportAsync, which downloads with BackupService and then exports,
 * either streaming each saved file into an exporter or exporting the cached files afterwards.
 * Progress is mapped onto one bar, with download covering 0–90% and export 90–99%, and 100% set
 * only on completion. Pause holds the single slot of _pauseGate, which progress callbacks and the
 * service's per-message hook must pass through.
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
using System.Windows.Media;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Core.Export;
using GmailBackupTool.Core.Licensing;
using GmailBackupTool.Core.Services;
using GmailBackupTool.OAuth;
using GmailBackupTool.Storage;
using GmailBackupTool.UI.Services;

namespace GmailBackupTool.UI.Views
{
    public partial class BackupProgressView : UserControl
    {
        // ── State ──────────────────────────────────────────────────────────────
        private BackupParams _params;
        /// <summary>
        /// A new source is created for each Start click and is disposed and nulled in that click's
        /// finally block, so Stop does nothing once no run is active.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _isRunning  = false;
        /// <summary>
        /// True while the Pause button holds the only slot of _pauseGate; every path that clears it
        /// must also release the slot, or the next run would block at the gate.
        /// </summary>
        private bool _isPaused;
        /// <summary>
        /// Keeps the free-limit dialog to one showing per run; it is cleared on Start and in
        /// ResetProgressPanel.
        /// </summary>
        private bool _freeLimitDialogShown;
        private static readonly SolidColorBrush GreenBrush =
            new SolidColorBrush(Color.FromRgb(46, 125, 50));
        // Stopwatch is restarted for each backup run.
        // ElapsedMilliseconds == 0 → show 00:00 (no backup running).
        // Uses DispatcherTimer so the clock updates even when the download phase
        // is waiting on IMAP.
        private readonly Stopwatch      _elapsedSw    = new Stopwatch();
        /// <summary>
        /// A free slot means running and a held slot means paused. Waiters take the slot and give
        /// it back at once, so they pass freely unless Pause is holding it.
        /// </summary>
        private readonly SemaphoreSlim  _pauseGate    = new SemaphoreSlim(1, 1);
        private readonly ObservableCollection<FolderProgressItem> _folderItems
                                      = new ObservableCollection<FolderProgressItem>();
        private readonly ObservableCollection<AccountProgressItem> _accountItems
                                      = new ObservableCollection<AccountProgressItem>();
        private readonly TextBlock      TbPercent     = new TextBlock();  // hidden handle, not part of the layout
        /// <summary>
        /// Created on the first Start and reused afterwards; it ticks on the UI thread every second
        /// so the elapsed clock keeps moving between progress reports.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _elapsedTimer;
        private Stopwatch               _exportPhaseSw;
        /// <summary>
        /// True while a streaming exporter is alive; ApplyExportProgressUpdate then leaves TbSpeed
        /// alone so the download speed text is not replaced by "Exporting…".
        /// </summary>
        private bool                    _streamingExportActive;

        // Multi-account state
        private List<BackupParams> _allParams = null;
        /// <summary>
        /// Only consulted when more than one account is queued.
        /// </summary>
        private MultiBackupMode    _backupMode = MultiBackupMode.Sequential;
        /// <summary>
        /// Per-account display percent (0–100), indexed like _accountItems. Parallel runs average
        /// it to drive the shared bar.
        /// </summary>
        private double[]           _accountPercentages;
        // Maximum amount of progress bar belongs to e-mail download phase; remainder is export.
        // 90% download → 10% export. If export is finished, it becomes 100%.
        private const int ExportProgressBasePercent = 90;

        /// <summary>
        /// Clamps the setting to 1–4 and falls back to 2 when no settings are loaded. For example,
        /// 8 gives 4 and 0 gives 1.
        /// </summary>
        private int MaxParallelAccountBackups =>
            Math.Max(1, Math.Min(4, AppSettingsService.Instance.Current?.MaxParallelAccountBackups ?? 2));

        // ── Constructor ────────────────────────────────────────────────────────
        public BackupProgressView()
        {
            InitializeComponent();
            // Folder rows and account cards bind to these collections, which are later updated by
            // replacing elements.
            FolderProgressList.ItemsSource = _folderItems;
            AccountQueueList.ItemsSource   = _accountItems;
        }

        // Guards against double-start (Start button pressed while already running)
        public bool IsBackupInProgress => _isRunning;

        /// <summary>True when account setup and backup options have been applied for this run.</summary>
        public bool HasConfiguration => _params != null;

        /// <summary>True when more than one account is queued for backup.</summary>
        public bool IsMultiAccountBackup => _allParams != null && _allParams.Count > 1;

        /// <summary>Primary queued account (single-account runs use the only entry).</summary>
        public BackupParams CurrentConfiguration => _params;

        /// <summary>All queued accounts, including single-account runs as a 1-item list.</summary>
        public IReadOnlyList<BackupParams> MultiAccountConfigurations =>
            _allParams != null ? _allParams : new List<BackupParams>();

        /// <summary>Sequential vs parallel mode for multi-account runs.</summary>
        public MultiBackupMode MultiBackupMode => _backupMode;

        // ── Public API ─────────────────────────────────────────────────────────
        /// <summary>
        /// Shows queued account settings on this tab but never starts a backup
        /// (used after navigating from the setup wizard).
        /// </summary>
        public void StartBackup(BackupParams parameters)
        {
            // A null _allParams is what marks a single-account run everywhere else in this class.
            _params     = parameters;
            _allParams  = null;
            MultiAccountCard.Visibility = Visibility.Collapsed;
            ResetProgressPanel();
            PopulateAccountSummary();
        }

        /// <summary>
        /// Stores multiple account configs but never starts a backup — requires
        /// the user to click “Start Backup” manually.
        /// </summary>
        public void StartMultipleBackup(List<BackupParams> paramsList, MultiBackupMode mode)
        {
            // Throws on an empty queue, whereas ApplyMultipleConfiguration quietly returns for the
            // same input.
            if (paramsList == null || paramsList.Count == 0)
                throw new ArgumentException("At least one account required.", nameof(paramsList));

            _allParams         = paramsList;
            _backupMode        = mode;
            // The first queued account fills the summary card until a sequential run switches
            // _params to each account in turn.
            _params            = paramsList[0];
            // Sized to the queue, so index i here matches card i in _accountItems.
            _accountPercentages = new double[paramsList.Count];
            _accountItems.Clear();
            foreach (var p in paramsList)
                _accountItems.Add(new AccountProgressItem
                {
                    Email           = p.Email,
                    Status          = "Pending",
                    StatusColorHex  = "#FF9E9E9E",
                    PercentComplete = 0,
                    StatusMessage   = "Waiting..."
                });

            MultiAccountCard.Visibility = Visibility.Visible;
            // Changing SelectedIndex can raise CbBackupMode_SelectionChanged, which also saves the
            // mode into the app settings.
            SetBackupModeSelector(mode);
            int n = paramsList.Count;
            // A one-item list is still shown as "1 account queued", but IsMultiAccountBackup and
            // the Start handler treat it as a single-account run.
            TbActiveAccount.Text = $"{n} account{(n == 1 ? "" : "s")} queued";
            ResetProgressPanel();
            PopulateAccountSummary();
            // Do NOT start – user must press “Start Backup”.
        }

        /// <summary>Re-show account summary when user returns to backup step (does not start backup).</summary>
        public void RefreshDisplay()
        {
            // Returns early while a run is active, so returning to this step does not wipe live
            // progress.
            if (_isRunning) return;
            ResetProgressPanel();
            PopulateAccountSummary();
        }

        /// <summary>Applies settings without starting backup (e.g. "apply to all accounts" from account step).</summary>
        public void ApplyConfiguration(BackupParams parameters)
        {
            // Ignored while running, so a settings change cannot swap the account under an active
            // backup.
            if (_isRunning || parameters == null) return;
            _params    = parameters;
            _allParams = null;
            MultiAccountCard.Visibility = Visibility.Collapsed;
            ResetProgressPanel();
            PopulateAccountSummary();
        }

        /// <summary>Queues multiple accounts without starting backup.</summary>
        public void ApplyMultipleConfiguration(List<BackupParams> paramsList, MultiBackupMode mode)
        {
            if (_isRunning || paramsList == null || paramsList.Count == 0) return;
            // A single account takes the single-account path, which keeps _allParams null.
            if (paramsList.Count == 1)
            {
                ApplyConfiguration(paramsList[0]);
                return;
            }

            _allParams  = paramsList;
            _backupMode = mode;
            _params     = paramsList[0];
            _accountPercentages = new double[paramsList.Count];
            _accountItems.Clear();
            foreach (var p in paramsList)
                _accountItems.Add(new AccountProgressItem { Email = p.Email });  // ResetProgressPanel sets them Pending
            MultiAccountCard.Visibility = Visibility.Visible;
            SetBackupModeSelector(mode);
            TbActiveAccount.Text = $"{paramsList.Count} accounts queued";
            ResetProgressPanel();
            PopulateAccountSummary();
        }

        private void SetBackupModeSelector(MultiBackupMode mode)
        {
            if (CbBackupMode == null) return;
            // Index 1 is Parallel and anything else is Sequential, so this depends on the order of
            // the ComboBox items.
            CbBackupMode.SelectedIndex = mode == MultiBackupMode.Parallel ? 1 : 0;
            UpdateBackupModeDescription();
        }

        private void CbBackupMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The mode is read from the selected item's Tag string; an item whose Tag does not
            // parse as MultiBackupMode is ignored.
            if (CbBackupMode?.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag &&
                Enum.TryParse(tag, out MultiBackupMode mode))
            {
                _backupMode = mode;
                UpdateBackupModeDescription();

                // The choice is saved right away, so it persists even if no backup is started.
                var settings = AppSettingsService.Instance.Current;
                settings.MultiAccountBackupMode = mode;
                AppSettingsService.Instance.Save(settings);
            }
        }

        private void UpdateBackupModeDescription()
        {
            if (TbBackupModeDescription == null) return;
            TbBackupModeDescription.Text = _backupMode == MultiBackupMode.Sequential
                ? "Sequential: backs up one email account at a time, then starts the next account."
                : "Parallel: backs up multiple email accounts at the same time, up to the app limit.";
        }

        // ── Panel reset ────────────────────────────────────────────────────────
        private void ResetProgressPanel()
        {
            BtnOpenDestination.Visibility = Visibility.Collapsed;
            TbPercent.Text = "0%";
            SetProgressBar(0);
            TbCurrentFolder.Text = "Waiting to start...";
            TbEmailsDone.Text    = "0";
            TbTotalEmails.Text   = "0";
            TbSpeed.Text         = "0.0 MB/s";
            // Stops the clock and zeroes the stopwatch, so the elapsed display shows 00:00 until
            // the next Start.
            ResetElapsedTimer();
            _freeLimitDialogShown = false;

            // Reset per-account cards when re-used for another run
            if (_accountItems.Count > 0)
            {
                // Each card is replaced with a new item rather than edited in place; the
                // replacement raises the collection's Replace notification, so the bound row
                // redraws.
                for (int i = 0; i < _accountItems.Count; i++)
                {
                    var old = _accountItems[i];
                    _accountItems[i] = new AccountProgressItem
                    {
                        Email           = old.Email,
                        Status          = "Pending",
                        StatusColorHex  = "#FF9E9E9E",
                        PercentComplete = 0,
                        StatusMessage   = "Waiting..."
                    };
                }
                if (_accountPercentages != null)
                    Array.Clear(_accountPercentages, 0, _accountPercentages.Length);
            }
        }

        private void PopulateAccountSummary()
        {
            // Without a configuration there is nothing to summarise, and the existing text is left
            // as it is.
            if (_params == null) return;
            TbAccountEmail.Text  = _params.Email;
            TbAccountServer.Text = $"{_params.ImapHost}:{_params.Port}  |  " +
                                   (_params.UseSsl ? "SSL/TLS" : "STARTTLS");
            TbFormat.Text      = _params.SaveFormat;
            TbDestination.Text = _params.DestinationPath;
            TbStatusMessage.Text = "Ready. Click Start Backup to begin.";
            _folderItems.Clear();
            // Rows follow the order of SelectedFolderNames, and OnProgressUpdate updates them by
            // u.FolderIndex, so that order must match the one the backup reports.
            foreach (var folder in _params.SelectedFolderNames ?? new System.Collections.Generic.List<string>())
            {
                int total = 0;
                // A folder missing from FolderEmailCounts, or a null dictionary, leaves total at 0
                // and shows "Pending".
                _params.FolderEmailCounts?.TryGetValue(folder, out total);
                _folderItems.Add(new FolderProgressItem
                {
                    FolderName   = GetFriendlyFolderName(folder),
                    ProgressText = total > 0 ? $"0/{total:N0}" : "Pending",
                    BarWidth     = 0
                });
            }
        }

        /// <summary>
        /// Null or whitespace input is returned unchanged. Examples: "[Gmail]/Sent Mail" becomes
        /// "Sent Mail", "Work/Projects/Alpha" becomes "Alpha", and "inbox" becomes "Inbox".
        /// </summary>
        private static string GetFriendlyFolderName(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return fullPath;
            // Strip Gmail [Gmail]/ or [Google Mail]/ prefix
            string name = System.Text.RegularExpressions.Regex.Replace(
                fullPath, @"^\[[^\]]+\]/", string.Empty);
            // For hierarchical names show only the leaf segment
            int slash = name.LastIndexOf('/');
            // Only the last path segment is kept, so two folders with the same leaf name show the
            // same label.
            if (slash >= 0) name = name.Substring(slash + 1);
            // Make INBOX friendlier
            if (name.Equals("INBOX", System.StringComparison.OrdinalIgnoreCase))
                return "Inbox";
            return name;
        }

        // ── Start / Stop ───────────────────────────────────────────────────────
        private async void BtnStartBackup_Click(object sender, RoutedEventArgs e)
        {
            // A queue of exactly one account runs as a single backup using _params.
            bool isMulti = _allParams != null && _allParams.Count > 1;
            if (_params == null && !isMulti)
            {
                MessageBox.Show("No backup configuration found.\n" +
                                "Please go back and fill in account details.",
                                "No Configuration",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The configuration check comes first, so a second click during a run only returns
            // here.
            if (_isRunning) return;

            _isRunning = true;
            _isPaused  = false;
            _freeLimitDialogShown = false;
            // If a previous run left the gate held, the slot is freed so the new run does not
            // start paused.
            if (_pauseGate.CurrentCount == 0)
                _pauseGate.Release();
            _cts       = new CancellationTokenSource();
            BtnStartBackup.IsEnabled = false;
            BtnStop.IsEnabled        = true;
            // Pause is offered only for single-account runs; multi-account progress callbacks do
            // not wait at the gate.
            BtnPauseResume.IsEnabled = !isMulti;
            BtnOpenDestination.Visibility = Visibility.Collapsed;
            if (CbBackupMode != null) CbBackupMode.IsEnabled = false;
            BtnPauseResume.Content   = "⏸ Pause";
            // Resets the colour, since SetCompletionProgress turns the status text green after a
            // successful run.
            TbStatusMessage.Foreground =
                (SolidColorBrush)FindResource("TextSecondaryBrush");
            TbStatusMessage.Text =
                isMulti
                    ? $"Starting {_allParams.Count} account backup ({_backupMode})..."
                    : "Connecting to server...";

            // Start elapsed timer — shows time running until backup finishes
            StartElapsedTimer();

            try
            {
                // Cancellation surfaces as OperationCanceledException and is reported as a user
                // stop. Any other exception shows its message in a box and reveals the Open
                // Destination button.
                if (isMulti)
                    await RunMultipleBackupsAsync(_cts.Token);
                else
                    await RunBackupAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                TbStatusMessage.Text = "Backup cancelled by user.";
                TbCurrentFolder.Text = "Stopped.";
            }
            catch (Exception ex)
            {
                TbStatusMessage.Text = "Error: " + ex.Message;
                ShowOpenDestinationButton();
                MessageBox.Show(ex.Message, "Backup Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isRunning = false;
                // If the run ended while paused, the held slot is given back so the gate is free
                // for the next run.
                if (_isPaused)
                    _pauseGate.Release();
                _isPaused  = false;
                BtnStartBackup.IsEnabled = true;
                BtnStop.IsEnabled        = false;
                BtnPauseResume.IsEnabled = false;
                if (CbBackupMode != null) CbBackupMode.IsEnabled = true;
                BtnPauseResume.Content   = "⏸ Pause";
                StopElapsedTimer();
                // Disposing and nulling here makes a late Stop click a no-op through the
                // null-conditional call.
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Release only the hold that Pause took; a progress callback may be passing the gate.
            if (_isPaused)
            {
                _isPaused = false;
                _pauseGate.Release();
            }
            // The slot is released before cancelling, so anything blocked at the gate either
            // passes or observes the cancelled token.
            _cts?.Cancel();
            BtnStop.IsEnabled        = false;
            BtnPauseResume.IsEnabled = false;
            TbStatusMessage.Text = "Stopping...";
        }

        /// <summary>
        /// Pausing takes the gate's slot; if a progress callback is passing through at that moment,
        /// the await finishes once it gives the slot back, and only then does the button change to
        /// Resume.
        /// </summary>
        private async void BtnPauseResume_Click(object sender, RoutedEventArgs e)
        {
            if (!_isRunning) return;

            if (_isPaused)
            {
                _isPaused = false;
                _pauseGate.Release();
                BtnPauseResume.Content = "⏸ Pause";
                TbStatusMessage.Text = "Resuming...";
            }
            else
            {
                _isPaused = true;
                await _pauseGate.WaitAsync();
                BtnPauseResume.Content = "▶ Resume";
                TbStatusMessage.Text = "Paused. Click Resume to continue.";
            }
        }

        /// <summary>Holds the backup service between messages while the user has paused.</summary>
        private async Task WaitIfPausedAsync(CancellationToken token)
        {
            // Takes the slot and returns it at once: this passes immediately while running, waits
            // while Pause holds the slot, and throws if the token is cancelled while waiting.
            await _pauseGate.WaitAsync(token).ConfigureAwait(false);
            _pauseGate.Release();
        }

        // ── Core backup logic ──────────────────────────────────────────────────
        private async Task RunBackupAsync(CancellationToken token)
        {
            // The edition is decided for each run: activated licenses, or the testing switch, put
            // the shared CommercialModePolicy into commercial mode before options are built.
            AppSettings appSettings = AppSettingsService.Instance.Current;
            var licenseService = new LicenseService();
            await licenseService.LoadLocalLicenseAsync().ConfigureAwait(false);
            CommercialModePolicy.Configure(appSettings.DisableLicenseModeForTesting || licenseService.IsActivated);
            BackupOptions options = BuildBackupOptions(_params, appSettings);

            // The Progress is constructed on the UI thread, so callbacks post back there. Each
            // update first waits at the pause gate, so the view stops updating while paused.
            // ConfigureAwait(true) keeps OnProgressUpdate on the UI thread.
            var backupProgress = new Progress<BackupProgressInfo>(async u =>
            {
                try
                {
                    await _pauseGate.WaitAsync(token).ConfigureAwait(true);
                    _pauseGate.Release();
                    OnProgressUpdate(u);
                }
                catch (OperationCanceledException)
                {
                    // stopped while paused
                }
            });

            // The database connection stays open through both download and export and is disposed
            // only after the outcome has been shown.
            using (var db = new DatabaseService())
            {
                var storage = new StorageService(
                    _params.DestinationPath, appSettings.UseCompression, appSettings.UseEncryption, appSettings.EncryptionKeyStoragePath);

                // After ConfigureAwait(false) the rest of this method may run on a pool thread,
                // which is why the outcome is applied through the dispatcher.
                HybridBackupExportOutcome outcome = await ExecuteHybridBackupExportAsync(
                    storage, db, options, _params, backupProgress, token).ConfigureAwait(false);

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Both branches set the same status text; only a non-skipped outcome with a
                    // successful export fills the bar to 100% and turns the text green.
                    if (outcome.ExportSkipped)
                    {
                        TbStatusMessage.Text = outcome.StatusMessage;
                        if (ShouldShowOpenDestination(outcome, token.IsCancellationRequested))
                            ShowOpenDestinationButton();
                    }
                    else
                    {
                        TbStatusMessage.Text = outcome.StatusMessage;
                        if (outcome.ExportSucceeded)
                            SetCompletionProgress();
                        if (ShouldShowOpenDestination(outcome, token.IsCancellationRequested))
                            ShowOpenDestinationButton();
                    }
                });
            }
        }

        private async Task RunMultipleBackupsAsync(CancellationToken token)
        {
            AppSettings appSettings = AppSettingsService.Instance.Current;
            // Every account runs under the same edition decision made once below.
            int total = _allParams.Count;

            // LicenseService to determine free/pro mode (loaded from local DB)
            var licenseService = new LicenseService();
            await licenseService.LoadLocalLicenseAsync().ConfigureAwait(false);
            CommercialModePolicy.Configure(appSettings.DisableLicenseModeForTesting || licenseService.IsActivated);

            // Shared free-tier limiter: all accounts combined must stay within
            // the free edition cap. Null for Pro mode.
            FreeTierEmailLimiter sharedFreeTierLimiter =
                CommercialModePolicy.Instance.IsFreeEdition
                    ? new FreeTierEmailLimiter(CommercialModePolicy.Instance)
                    : null;

            // Sequential mode checks for cancellation before each account. A cancel here throws
            // out to the Start handler, so the summary below is skipped and accounts not yet
            // reached stay Pending.
            if (_backupMode == MultiBackupMode.Sequential)
            {
                for (int i = 0; i < total; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // Copies the loop index for use inside the dispatcher lambda.
                    int capturedI = i;
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        TbActiveAccount.Text = $"Account {capturedI + 1} of {total}";
                        TbStatusMessage.Text = $"Account {capturedI + 1}/{total}: Connecting to {_allParams[capturedI].Email}…";
                        // Pointing _params at the current account makes the summary card, the Open
                        // Destination button and BuildExportOptions' default follow it.
                        _params = _allParams[capturedI];
                        PopulateAccountSummary();
                        // Places the bar at the start of this account's share. For example,
                        // account 3 of 4 gives (2·100 + 0)/4 = 50%.
                        ResetCurrentAccountProgress(capturedI, total);
                    });
                    await RunSingleAccountInMultiModeAsync(i, _allParams[i], appSettings, token, total, sharedFreeTierLimiter).ConfigureAwait(false);
                }
            }
            else
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    TbActiveAccount.Text = $"{total} accounts running";
                    TbStatusMessage.Text = $"Starting up to {MaxParallelAccountBackups} accounts at a time…";
                });

                // All account tasks start at once, but the semaphore lets only
                // MaxParallelAccountBackups of them run their backups at the same time.
                using (var accountGate = new SemaphoreSlim(MaxParallelAccountBackups))
                {
                    await Task.WhenAll(_allParams.Select((p, i) =>
                        RunParallelAccountAsync(i, p, appSettings, token, accountGate, sharedFreeTierLimiter))).ConfigureAwait(false);
                }

            }

            // Totals are read from the cards on the UI thread, because every card status is set
            // there.
            int done = 0, failed = 0, cancelled = 0, skipped = 0;
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                done   = _accountItems.Count(a => a.Status == "Done");
                // ExportFailed, meaning the download worked but the export did not, is counted as
                // a failure.
                failed = _accountItems.Count(a => a.Status == "Failed" || a.Status == "ExportFailed");
                cancelled = _accountItems.Count(a => a.Status == "Cancelled");
                // Cards reach "Skipped" when RunSingleAccountInMultiModeAsync gets a successful
                // backup that left nothing to export.
                skipped = _accountItems.Count(a => a.Status == "Skipped");

                SetProgressBar(100);
                TbPercent.Text        = "100%";
                TbCurrentFolder.Text  = skipped > 0
                    ? "Queue stopped before all accounts could run."
                    : "All accounts finished.";
                TbActiveAccount.Text  = skipped > 0
                    ? $"{done} done  ·  {failed} failed  ·  {cancelled} cancelled  ·  {skipped} skipped"
                    : $"{done} done  ·  {failed} failed  ·  {cancelled} cancelled";
                TbStatusMessage.Text  = skipped > 0
                    ? $"Multi-account backup stopped: {done}/{total} succeeded, {skipped} skipped."
                    : $"Multi-account backup complete: {done}/{total} succeeded.";
                // The button appears if any account ended as Done, Failed or ExportFailed.
                if (done > 0 || failed > 0) ShowOpenDestinationButton();
            });
        }

        /// <summary>Wrapper that acquires a semaphore slot before running one account backup (parallel mode).</summary>
        private async Task RunParallelAccountAsync(int index, BackupParams p,
                                                   AppSettings appSettings,
                                                   CancellationToken token,
                                                   SemaphoreSlim accountGate,
                                                   FreeTierEmailLimiter sharedFreeTierLimiter)
        {
            // The slot is awaited before the try, so Release runs only after a slot was actually
            // taken. A cancel while waiting throws out of Task.WhenAll without running the
            // account.
            await accountGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await RunSingleAccountInMultiModeAsync(
                    index, p, appSettings, token, _allParams.Count, sharedFreeTierLimiter)
                    .ConfigureAwait(false);
            }
            finally
            {
                accountGate.Release();
            }
        }

        /// <summary>Executes backup + export for one account and updates its card status.</summary>
        private async Task RunSingleAccountInMultiModeAsync(int index, BackupParams p,
                                                             AppSettings appSettings,
                                                             CancellationToken token,
                                                             int totalAccounts,
                                                             FreeTierEmailLimiter sharedFreeTierLimiter = null)
        {
            // Show per-account status while backing up (do not replace queue list with one account row)
            await SetAccountStatusAsync(index, "Running", "#FF1E88E5", 0, "Connecting…");

            try
            {
                var options = BuildBackupOptions(p, appSettings);
                // This code runs after ConfigureAwait(false) continuations, so the callback may
                // arrive on a pool thread; every UI change is therefore sent through the
                // dispatcher, and these updates do not wait at the pause gate.
                var backupProgress = new Progress<BackupProgressInfo>(update =>
                {
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        SetAccountStatusSync(index, "Running", "#FF1E88E5",
                                             update.PercentComplete, update.StatusMessage ?? "Running…");
                        if (update.FreeLimitReached)
                            TryShowFreeLimitDialog();
                        // Sequential mode places the account's 0–90% download share inside its
                        // slice of the queue. For example, account 2 of 4 at 50% download maps to
                        // 45, giving (100 + 45)/4 ≈ 36%.
                        if (_backupMode == MultiBackupMode.Sequential)
                        {
                            int displayPercent = MapBackupPercentToDisplay(update.PercentComplete);
                            OnProgressUpdate(update, CalculateMultiAccountPercent(index, totalAccounts, displayPercent));
                        }
                        else if (_accountPercentages != null)
                        {
                            // Parallel mode stores the mapped percent and shows the truncated
                            // average. For example, three accounts at 90, 45 and 0 give 45%.
                            _accountPercentages[index] = MapBackupPercentToDisplay(update.PercentComplete);
                            int avg = (int)_accountPercentages.Average();
                            SetProgressBar(avg);
                            TbPercent.Text = $"{avg}%";
                        }
                    });
                });

                using (var db = new DatabaseService())
                {
                    var storage = new StorageService(p.DestinationPath,
                                                     appSettings.UseCompression, appSettings.UseEncryption, appSettings.EncryptionKeyStoragePath);
                    HybridBackupExportOutcome outcome = await ExecuteHybridBackupExportAsync(
                        storage, db, options, p, backupProgress, token, index, totalAccounts, sharedFreeTierLimiter).ConfigureAwait(false);

                    // Cancellation is checked first, so a cancelled account is marked Cancelled
                    // whatever the outcome says.
                    if (token.IsCancellationRequested)
                    {
                        await SetAccountStatusAsync(index, "Cancelled", "#FF856404", 100, "Export cancelled.");
                    }
                    else if (outcome.ExportSkipped)
                    {
                        // A successful download with nothing to export is marked Skipped at 100%.
                        // A failed download with nothing on disk is marked as failed.
                        if (outcome.BackupSucceeded)
                        {
                            // Invoke blocks this thread until the card has been replaced on the UI
                            // thread.
                            Application.Current.Dispatcher.Invoke(() =>
                                SetAccountStatusSync(index, "Skipped", "#FF9E9E9E", 100, outcome.StatusMessage));
                        }
                        else
                        {
                            await SetAccountStatusAsync(index,
                                token.IsCancellationRequested ? "Cancelled" : "Failed",
                                token.IsCancellationRequested ? "#FF9E9E9E" : "#FFE53935",
                                0,
                                outcome.StatusMessage);
                        }
                    }
                    else if (outcome.ExportSucceeded)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (_backupMode == MultiBackupMode.Sequential)
                            {
                                // Fills the account's whole slice. For example, finishing account
                                // 1 of 2 shows 50%.
                                int displayPercent = CalculateMultiAccountPercent(index, totalAccounts, 100);
                                TbPercent.Text = $"{displayPercent}%";
                                SetProgressBar(displayPercent);
                                // "Done" appears only after the last account; earlier accounts
                                // reset the speed text for the next one.
                                TbSpeed.Text   = index + 1 >= totalAccounts ? "Done" : "0.0 MB/s";
                                UpdateElapsedDisplay();
                            }
                            else if (_accountPercentages != null)
                            {
                                _accountPercentages[index] = 100;
                                int avg = (int)_accountPercentages.Average();
                                SetProgressBar(avg);
                                TbPercent.Text = $"{avg}%";
                            }
                        });
                        await SetAccountStatusAsync(index, "Done", "#FF43A047", 100, "Done ✓");
                    }
                    else if (outcome.BackupSucceeded)
                    {
                        // An account whose mail downloaded but whose export failed gets the orange
                        // ExportFailed card rather than Failed.
                        await SetAccountStatusAsync(index, "ExportFailed", "#FFF57C00", 100,
                            outcome.StatusMessage ?? "Export failed.");
                    }
                    else
                    {
                        await SetAccountStatusAsync(index, "Failed", "#FFE53935", 0,
                            outcome.StatusMessage ?? "Failed");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                await SetAccountStatusAsync(index, "Cancelled", "#FF9E9E9E", 0, "Cancelled");
            }
            catch (Exception ex)
            {
                // Long messages are cut to their first 57 characters plus an ellipsis, so the card
                // text never exceeds 58 characters.
                await SetAccountStatusAsync(index, "Failed", "#FFE53935", 0,
                    ex.Message.Length > 60 ? ex.Message.Substring(0, 57) + "…" : ex.Message);
            }
        }

        /// <summary>Update one AccountProgressItem on the UI thread (async).</summary>
        private Task SetAccountStatusAsync(int index, string status, string colorHex,
                                           int percent, string message)
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
                SetAccountStatusSync(index, status, colorHex, percent, message)).Task;
        }

        /// <summary>Synchronous version — must be called ON the dispatcher thread.</summary>
        private void SetAccountStatusSync(int index, string status, string colorHex,
                                          int percent, string message)
        {
            // Indexes outside the card list are ignored instead of throwing.
            if (index < 0 || index >= _accountItems.Count) return;
            // The card is replaced rather than mutated so the collection's Replace notification
            // refreshes the row; only the email is carried over.
            _accountItems[index] = new AccountProgressItem
            {
                Email           = _accountItems[index].Email,
                Status          = status,
                StatusColorHex  = colorHex,
                PercentComplete = percent,
                StatusMessage   = message
            };
        }

        private void ResetCurrentAccountProgress(int accountIndex, int totalAccounts)
        {
            // Uses 0% for the account, so the bar shows where this account's slice begins.
            int displayPercent = CalculateMultiAccountPercent(accountIndex, totalAccounts, 0);
            TbPercent.Text = $"{displayPercent}%";
            SetProgressBar(displayPercent);
            TbCurrentFolder.Text = "Waiting to start...";
            TbEmailsDone.Text    = "0";
            TbTotalEmails.Text   = "0";
            TbSpeed.Text         = "0.0 MB/s";
            UpdateElapsedDisplay();
        }

        /// <summary>
        /// Each account owns an equal 100/total slice of the bar. For example, account index 1 of 3
        /// at 50% gives (100 + 50)/3 = 50. Both the index and the percent are clamped first, and a
        /// total of zero or less returns just the clamped account percent.
        /// </summary>
        private static int CalculateMultiAccountPercent(int accountIndex, int totalAccounts,
                                                        int accountPercent)
        {
            if (totalAccounts <= 0)
                return Math.Max(0, Math.Min(100, accountPercent));

            accountIndex = Math.Max(0, Math.Min(totalAccounts - 1, accountIndex));
            accountPercent = Math.Max(0, Math.Min(100, accountPercent));

            double overall = ((accountIndex * 100.0) + accountPercent) / totalAccounts;
            return Math.Max(0, Math.Min(100, (int)Math.Round(overall)));
        }

        /// <summary>
        /// Any account that looks like Gmail, or that uses OAuth2, is forced onto
        /// imap.gmail.com:993 with SSL and OAuth2, ignoring the entered host and port. An
        /// unparsable SaveFormat becomes EML, and duplicates are skipped if either the account or
        /// the app setting asks for it.
        /// </summary>
        private static BackupOptions BuildBackupOptions(BackupParams p, AppSettings appSettings)
        {
            bool isGmail = IsLikelyGmailAccount(p);
            bool useGmailOAuth = p.AuthMode == ImapAuthMode.OAuth2 || isGmail;
            return new BackupOptions
            {
                AccountId = p.Email,
                Email = p.Email,
                ImapHost = useGmailOAuth ? "imap.gmail.com" : p.ImapHost,
                Port = useGmailOAuth ? 993 : p.Port,
                UseSsl = useGmailOAuth || p.UseSsl,
                AuthMode = useGmailOAuth ? ImapAuthMode.OAuth2 : p.AuthMode,
                SaveFormat = ParseFormat(p.SaveFormat),
                DestinationPath = p.DestinationPath,
                SplitPst = p.SplitPst,
                SplitSizeGb = p.SplitSizeGb,
                UseDateRange = p.UseDateRange,
                DateFrom = p.DateFrom,
                DateTo = p.DateTo,
                SkipDuplicates = p.SkipDuplicates || appSettings.SkipDuplicates,
                FullMailboxExport = true,
                VerifyIntegrity = appSettings.VerifyIntegrity,
                SelectedFolders = p.SelectedFolderNames ?? new List<string>()
            };
        }

        private static bool IsLikelyGmailAccount(BackupParams p)
        {
            if (p == null) return false;
            if (!string.IsNullOrWhiteSpace(p.ImapHost) &&
                p.ImapHost.IndexOf("gmail.com", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            return !string.IsNullOrWhiteSpace(p.Email) &&
                   p.Email.EndsWith("@gmail.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Sum of exact folder counts from the folder scan (before apply cap / per-run limit).</summary>
        private static int ResolveExpectedEmailTotal(BackupParams p)
        {
            // Sums only the selected folders found in the scan counts, or every scanned folder
            // when none are selected. For example, Inbox 120 plus Sent 30 plus one unscanned
            // folder gives 150, which is then passed to
            // CommercialModePolicy.GetEffectiveEmailTotal.
            if (p?.FolderEmailCounts == null || p.FolderEmailCounts.Count == 0)
                return 0;

            int raw = 0;
            var selected = p.SelectedFolderNames;
            if (selected != null && selected.Count > 0)
            {
                foreach (var folder in selected)
                {
                    if (string.IsNullOrWhiteSpace(folder)) continue;
                    if (p.FolderEmailCounts.TryGetValue(folder, out int c))
                        raw += c;
                }
            }
            else
            {
                foreach (var kvp in p.FolderEmailCounts)
                    raw += kvp.Value;
            }

            return CommercialModePolicy.Instance.GetEffectiveEmailTotal(raw);
        }

        /// <summary>
        /// Outcome flags are read in a fixed order: ExportSkipped first, then ExportSucceeded, then
        /// BackupSucceeded. StatusMessage is always set, and CleanupWarning is set only when cache
        /// cleanup failed after a successful export.
        /// </summary>
        private sealed class HybridBackupExportOutcome
        {
            public bool BackupSucceeded { get; set; }

            /// <summary>True when IMAP had no messages to save (idle / empty mailbox).</summary>
            public bool ExportSkipped { get; set; }

            public bool ExportSucceeded { get; set; }
            public string StatusMessage { get; set; }

            /// <summary>Set when export succeeded but EML cache cleanup reported errors.</summary>
            public string CleanupWarning { get; set; }
        }

        /// <summary>
        /// MBOX / EML / MSG / PST: download and export stream in parallel (batch queue).
        /// Other formats: download first, then export from cache EML.
        /// </summary>
        private async Task<HybridBackupExportOutcome> ExecuteHybridBackupExportAsync(
            StorageService storage,
            DatabaseService db,
            BackupOptions options,
            BackupParams p,
            IProgress<BackupProgressInfo> backupProgress,
            CancellationToken token,
            int multiAccountIndex = -1,
            int multiAccountTotal = 0,
            FreeTierEmailLimiter sharedFreeTierLimiter = null)
        {
            ExportFormat fmt = options.SaveFormat;
            // The format decides whether export runs alongside the download or afterwards from the
            // cached files.
            bool streaming = HybridExportPolicy.UsesStreamingPipeline(fmt);
            // Cleared at the start so a flag left by an earlier account cannot suppress the
            // "Exporting…" speed text.
            _streamingExportActive = false;
            Result<BackupJob> backup;
            bool wasCancelled;
            string accountId;
            int emlFilesOnDisk;

            ExportOptions exportOptions = BuildExportOptions(p);
            exportOptions.OutputFolder = p.DestinationPath;
            // A new session folder name is generated for each call, so each account in a
            // multi-account run gets its own export folder.
            exportOptions.ExportSessionFolder = ExportMailboxLayout.CreateExportSessionFolderName();
            exportOptions.SelectedFolderPaths = new List<string>();

            StreamingMailboxExporter streamingExporter = null;

            // The streaming exporter has to exist before the download starts, so the service can
            // hand it each saved message as it is written.
            if (streaming)
            {
                _streamingExportActive = true;
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (multiAccountIndex >= 0)
                        SetAccountStatusSync(multiAccountIndex, "Running", "#FF1E88E5", 0,
                            $"Backing up and exporting as {fmt}…");
                    else
                        TbStatusMessage.Text = $"Backing up and exporting as {fmt}…";
                });

                streamingExporter = new StreamingMailboxExporter(
                    storage,
                    db,
                    fmt,
                    exportOptions,
                    CreateExportProgressReporter(multiAccountIndex, multiAccountTotal),
                    token,
                    expectedEmailTotal: ResolveExpectedEmailTotal(p));
            }

            // In the non-streaming path this stays null and the service is given no per-file
            // callback.
            Action<SavedEmlEvent> onSavedEml = null;
            if (streamingExporter != null)
                onSavedEml = streamingExporter.TryEnqueue;

            accountId = options.AccountId ?? p.Email;
            // The account's cache is prepared before download, and again under the same account id
            // that export and cleanup later use.
            await PostExportCleanup
                .PrepareForFullExportBackupAsync(storage, db, accountId)
                .ConfigureAwait(false);

            var googleOAuth = new GoogleOAuthService(null);
            var backupService = new BackupService(db, storage, googleOAuth);
            Task<Result<BackupJob>> backupTask;
            bool useGmailOAuth = IsLikelyGmailAccount(p);
            // The OAuth and password paths get the same progress, token, shared limiter, per-file
            // callback and pause hook; only the password path passes p.Password.
            if (options.AuthMode == ImapAuthMode.OAuth2 || useGmailOAuth)
            {
                backupTask = backupService.RunWithOAuthAsync(
                    options,
                    backupProgress,
                    token,
                    sharedFreeTierLimiter,
                    onSavedEml,
                    WaitIfPausedAsync);
            }
            else
            {
                backupTask = backupService.RunAsync(
                    options,
                    p.Password,
                    backupProgress,
                    token,
                    sharedFreeTierLimiter,
                    onSavedEml,
                    WaitIfPausedAsync);
            }

            backup = await backupTask.ConfigureAwait(false);
            // Cancellation is read once, right after the download, and all later branching uses
            // this snapshot.
            wasCancelled = token.IsCancellationRequested;

            accountId = options.AccountId ?? p.Email;
            string root = storage.GetEmailsRoot(accountId);
            emlFilesOnDisk = CountCachedEmlFiles(root);
            // Counts whatever is larger, the service's processed count or the files found on disk.
            // For example, a download that failed after caching 40 files still exports those 40.
            int emailsForExport = Math.Max(
                backup.IsSuccess ? (backup.Value?.EmailsProcessed ?? 0) : 0,
                emlFilesOnDisk);

            // Account records are saved only after a successful download.
            if (backup.IsSuccess)
                await PersistAccountAsync(db, backup.Value, p).ConfigureAwait(false);

            // With nothing to export, the streaming exporter is disposed and the message explains
            // why: nothing downloaded, a stop, or the backup's own error.
            if (emailsForExport == 0)
            {
                streamingExporter?.Dispose();
                _streamingExportActive = false;
                string skipMessage = backup.IsSuccess
                    ? "No emails were downloaded — export skipped."
                    : wasCancelled
                        ? "Backup stopped."
                        : string.IsNullOrWhiteSpace(backup.ErrorMessage)
                            ? "Backup failed."
                            : backup.ErrorMessage;
                return new HybridBackupExportOutcome
                {
                    BackupSucceeded = backup.IsSuccess,
                    ExportSkipped = true,
                    ExportSucceeded = false,
                    StatusMessage = skipMessage
                };
            }

            Result exportResult;
            string cleanupHint = null;
            if (streaming && streamingExporter != null)
            {
                try
                {
                    // CompleteAsync finishes the files already queued during download. The
                    // exporter is disposed even if it throws.
                    exportResult = await streamingExporter
                        .CompleteAsync(accountId, emailsForExport)
                        .ConfigureAwait(false);
                }
                finally
                {
                    streamingExporter.Dispose();
                    _streamingExportActive = false;
                }
            }
            else
            {
                // Only the single-account path sets the export-phase bar to 90% here; a
                // multi-account card moves to Exporting at 95% instead.
                if (backup.IsSuccess)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        if (multiAccountIndex >= 0)
                            SetAccountStatusSync(multiAccountIndex, "Exporting", "#FFF57C00", 95,
                                $"Exporting as {fmt}…");
                        else
                        {
                            TbStatusMessage.Text = $"Organizing and exporting emails as {fmt}…";
                            _exportPhaseSw = Stopwatch.StartNew();
                            SetExportPhaseProgress(0);
                        }
                    });
                }
                else if (emlFilesOnDisk > 0)
                {
                    string stopLabel = wasCancelled
                        ? "Backup stopped."
                        : string.IsNullOrWhiteSpace(backup.ErrorMessage)
                            ? "Backup failed."
                            : backup.ErrorMessage;
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                        TbStatusMessage.Text = $"{stopLabel} Exporting downloaded emails to {fmt}…");
                }

                exportResult = await RunMailboxExportAsync(storage, db, accountId, fmt, exportOptions, token)
                    .ConfigureAwait(false);
            }

            // Cache cleanup runs only after a successful export; its failure adds a hint to the
            // status and does not change success.
            if (exportResult.IsSuccess)
            {
                var cleanup = await PostExportCleanup
                    .CleanupAfterSuccessfulExportAsync(storage, db, accountId)
                    .ConfigureAwait(false);
                if (cleanup.IsFailure)
                    cleanupHint = " Internal backup cache could not be fully removed — see Logs folder.";
            }

            // Outcome messages are chosen in this order: a stop first, then a successful backup,
            // then a failed backup, each combined with the export result.
            if (wasCancelled)
            {
                return new HybridBackupExportOutcome
                {
                    BackupSucceeded = backup.IsSuccess,
                    ExportSkipped = false,
                    ExportSucceeded = exportResult.IsSuccess,
                    CleanupWarning = cleanupHint,
                    StatusMessage = exportResult.IsSuccess
                        ? $"Backup stopped. {fmt} files saved to destination.{cleanupHint}"
                        : "Backup stopped. Export also failed: " + exportResult.ErrorMessage
                };
            }

            if (backup.IsSuccess)
                return new HybridBackupExportOutcome
                {
                    BackupSucceeded = true,
                    ExportSkipped = false,
                    ExportSucceeded = exportResult.IsSuccess,
                    CleanupWarning = cleanupHint,
                    StatusMessage = exportResult.IsSuccess
                        ? $"Backup and {fmt} export completed successfully.{cleanupHint}"
                        : $"Backup succeeded but {fmt} export failed: {exportResult.ErrorMessage}"
                };

            string backupErr = string.IsNullOrWhiteSpace(backup.ErrorMessage)
                ? "Backup failed."
                : backup.ErrorMessage;
            return new HybridBackupExportOutcome
            {
                BackupSucceeded = false,
                ExportSkipped = false,
                ExportSucceeded = exportResult.IsSuccess,
                CleanupWarning = cleanupHint,
                StatusMessage = exportResult.IsSuccess
                    ? $"{backupErr} {fmt} files saved to destination.{cleanupHint}"
                    : backupErr + " Export also failed: " + exportResult.ErrorMessage
            };
        }

        private ExportOptions BuildExportOptions(BackupParams p = null)
        {
            // Falls back to the view's current _params when no account is given.
            BackupParams params_ = p ?? _params;
            return new ExportOptions
            {
                LayoutMode = params_.ExportLayoutMode,
                AccountEmail = params_.Email,
                FolderDisplayNames = params_.FolderDisplayNames ?? new Dictionary<string, string>(),
                SelectedFolderPaths = params_.SelectedFolderNames ?? new List<string>(),
            };
        }

        private async Task<Result> RunMailboxExportAsync(
            StorageService storage,
            DatabaseService db,
            string accountId,
            ExportFormat format,
            ExportOptions exportOptions,
            CancellationToken token)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                TbStatusMessage.Text = $"Organizing and exporting emails as {format}…";
                _exportPhaseSw = Stopwatch.StartNew();
                SetExportPhaseProgress(0);
            });

            // Missing options or output folder fall back to the current _params, so a caller must
            // have set _params first in that case.
            exportOptions = exportOptions ?? BuildExportOptions();
            exportOptions.OutputFolder = exportOptions.OutputFolder ?? _params.DestinationPath;
            var exporter = new GmailBackupTool.Core.Export.ExportEngine(storage, db);
            var exportProgress = CreateExportProgressReporter();

            return await exporter.ExportAsync(
                accountId, format, exportOptions.OutputFolder, exportOptions,
                exportProgress, token).ConfigureAwait(false);
        }

        private IProgress<ExportProgressInfo> CreateExportProgressReporter(
            int multiAccountIndex = -1, int multiAccountTotal = 0)
        {
            return new Progress<ExportProgressInfo>(ep =>
            {
                // The dispatcher call is fire-and-forget; export updates are applied in the order
                // they are queued on the UI thread.
                _ = Application.Current.Dispatcher.InvokeAsync(() =>
                    ApplyExportProgressUpdate(ep, multiAccountIndex, multiAccountTotal));
            });
        }

        private void ApplyExportProgressUpdate(ExportProgressInfo ep,
            int multiAccountIndex = -1, int multiAccountTotal = 0)
        {
            // Maps export 0–100% onto 90–99%. For example, 50% gives 90 + round(5) = 95, and 100%
            // would give 100 but is clamped to 99 so only completion shows 100%.
            int overall = ExportProgressBasePercent
                + (int)Math.Round(ep.PercentComplete * (100 - ExportProgressBasePercent) / 100.0);
            overall = Math.Max(ExportProgressBasePercent, Math.Min(99, overall));

            int displayForBar = overall;
            // Queue scaling applies only in multi-account runs with more than one account;
            // otherwise the bar shows the 90–99 value directly.
            if (multiAccountIndex >= 0 && multiAccountTotal > 1)
            {
                if (_backupMode == MultiBackupMode.Sequential)
                {
                    displayForBar = CalculateMultiAccountPercent(
                        multiAccountIndex, multiAccountTotal, overall);
                }
                else if (_accountPercentages != null &&
                         multiAccountIndex < _accountPercentages.Length)
                {
                    // Parallel mode records this account's export value and shows the truncated
                    // average over all accounts.
                    _accountPercentages[multiAccountIndex] = overall;
                    displayForBar = (int)_accountPercentages.Average();
                }
            }

            TbPercent.Text = $"{displayForBar}%";
            SetProgressBar(displayForBar);
            if (!_streamingExportActive)
                TbSpeed.Text = "Exporting…";
            UpdateElapsedDisplay();

            // The account card shows its own unscaled 90–99 value, not its share of the queue.
            if (multiAccountIndex >= 0 && multiAccountIndex < _accountItems.Count)
            {
                SetAccountStatusSync(multiAccountIndex, "Exporting", "#FFF57C00",
                    overall, string.IsNullOrWhiteSpace(ep.StatusMessage)
                        ? "Exporting…"
                        : ep.StatusMessage);
            }

            // Blank export messages leave the previous status text in place.
            if (!string.IsNullOrWhiteSpace(ep.StatusMessage))
                TbStatusMessage.Text = ep.StatusMessage;
        }

        /// <summary>
        /// Scales download progress into the first 90% of the bar. For example, 50 gives 45, 33
        /// gives round(29.7) = 30, and 100 or more gives 90.
        /// </summary>
        private static int MapBackupPercentToDisplay(int backupPercent)
        {
            if (backupPercent >= 100)
                return ExportProgressBasePercent;

            return Math.Min(ExportProgressBasePercent,
                (int)Math.Round(backupPercent * (double)ExportProgressBasePercent / 100.0));
        }

        /// Update progress bar (ExportProgressBasePercent–99%) during the format export phase.
        private void SetExportPhaseProgress(int exportPercent)
        {
            // Uses the same 90–99 mapping as ApplyExportProgressUpdate, but always for the
            // single-account bar.
            int overall = ExportProgressBasePercent
                + (int)Math.Round(exportPercent * (100 - ExportProgressBasePercent) / 100.0);
            overall = Math.Max(ExportProgressBasePercent, Math.Min(99, overall));

            TbPercent.Text = $"{overall}%";
            SetProgressBar(overall);
            UpdateElapsedDisplay();
            TbSpeed.Text = "Exporting…";
        }

        private void SetCompletionProgress()
        {
            TbPercent.Text = "100%";
            SetProgressBar(100);
            UpdateElapsedDisplay();
            TbSpeed.Text = "Done";
            // Green marks success; the Start handler resets the colour on the next run.
            TbStatusMessage.Foreground = GreenBrush;
        }

        private Task PersistAccountAsync(DatabaseService db, BackupJob job)
        {
            return PersistAccountAsync(db, job, _params);
        }

        /// <summary>
        /// Looks up the account by its trimmed email and creates a record only when none exists,
        /// detecting the provider. On every save it overwrites LastBackupAt, StoragePath and
        /// TotalBacked with this job's count rather than adding to it.
        /// </summary>
        private async Task PersistAccountAsync(DatabaseService db, BackupJob job, BackupParams p)
        {
            if (p == null) return;
            // Any exception, including one from a null Email, is swallowed, so persistence never
            // changes the backup outcome.
            try
            {
                string accountId = p.Email.Trim();
                var account = await db.GetAccountByIdAsync(accountId).ConfigureAwait(false);
                if (account == null)
                {
                    bool gmail = p.AuthMode == ImapAuthMode.OAuth2 || IsLikelyGmailAccount(p);
                    account = new EmailAccount
                    {
                        Id           = accountId,
                        Email        = p.Email,
                        ProviderId   = gmail ? "Gmail" : ProviderConfig.DetectFromEmail(p.Email)?.ProviderId ?? "Others",
                        ImapHost     = gmail ? "imap.gmail.com" : p.ImapHost,
                        Port         = gmail ? 993 : p.Port,
                        UseSsl       = gmail || p.UseSsl,
                        StoragePath  = p.DestinationPath,
                        IsActive     = true,
                        CreatedAt    = DateTime.UtcNow
                    };
                }
                account.LastBackupAt = DateTime.UtcNow;
                account.TotalBacked  = job?.EmailsProcessed ?? 0;
                account.StoragePath  = p.DestinationPath;
                await db.SaveAccountAsync(account).ConfigureAwait(false);
            }
            catch
            {
                // Saving account info is best-effort; the backup result is unaffected.
            }
        }

        // ── Live progress updates (called from background thread via Progress<T>) ─
        private void OnProgressUpdate(BackupProgressInfo u, int? displayPercentOverride = null)
        {
            // Off the UI thread, the call is repeated synchronously on the dispatcher, and the
            // caller waits until it finishes.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => OnProgressUpdate(u, displayPercentOverride));
                return;
            }

            // Sequential multi-account runs pass a queue-scaled percent here; otherwise the
            // download percent is mapped to 0–90.
            int percent = displayPercentOverride ?? MapBackupPercentToDisplay(u.PercentComplete);

            TbPercent.Text       = $"{percent}%";
            SetProgressBar(percent);
            TbCurrentFolder.Text = string.IsNullOrEmpty(u.CurrentFolder)
                ? "—" : "Current folder: " + u.CurrentFolder;
            TbEmailsDone.Text    = u.EmailsDone.ToString("N0");
            TbTotalEmails.Text   = u.TotalEmails.ToString("N0");
            // The raw service percent, not the display percent, decides when the speed text says
            // "Done".
            bool backupDone = u.PercentComplete >= 100;
            TbSpeed.Text         = backupDone ? "Done" : $"{u.SpeedMbps:0.0} MB/s";
            UpdateElapsedDisplay();
            TbStatusMessage.Text = u.StatusMessage;

            if (u.FreeLimitReached)
                TryShowFreeLimitDialog();

            // Update only the folder row matching the current folder (avoid resetting
            // every row to Syncing — causes flicker and makes it hard to see progress)
            if (u.FolderIndex >= 0 && u.FolderIndex < _folderItems.Count)
            {
                // Folder bars are at most 300 units wide. For example, 25 of 100 gives 75, and a
                // folder with a total of zero shows "Empty" with no bar.
                double fraction = u.FolderTotal > 0 ? (double)u.FolderDone / u.FolderTotal : 0;
                _folderItems[u.FolderIndex] = new FolderProgressItem
                {
                    FolderName   = _folderItems[u.FolderIndex].FolderName,
                    ProgressText = u.FolderTotal > 0
                        ? $"{u.FolderDone:N0}/{u.FolderTotal:N0}"
                        : "Empty",
                    BarWidth     = Math.Max(0, Math.Min(300d, 300d * fraction))
                };
            }
        }

        /// <summary>
        /// Shows the Free Edition limit modal once per backup run. Stops downloads via shared
        /// cancellation (service) while mail already saved stays on disk for export.
        /// </summary>
        private void TryShowFreeLimitDialog()
        {
            if (_freeLimitDialogShown)
                return;

            // The flag is set before ShowDialog, because ShowDialog runs a nested message loop in
            // which further progress callbacks can arrive and would otherwise open a second
            // dialog.
            _freeLimitDialogShown = true;

            var owner = Window.GetWindow(this);
            var dlg = new FreeLimitReachedDialog();
            if (owner != null)
            {
                // A minimized owner is restored first so the modal dialog is not hidden behind it.
                if (owner.WindowState == WindowState.Minimized)
                    owner.WindowState = WindowState.Normal;
                dlg.Owner = owner;
            }

            dlg.ShowDialog();
            RestoreMainWindowAfterDialog(owner);
        }

        /// <summary>Brings the main window back after a modal child closes abruptly.</summary>
        private static void RestoreMainWindowAfterDialog(Window owner)
        {
            if (owner == null)
                return;
            if (owner.WindowState == WindowState.Minimized)
                owner.WindowState = WindowState.Normal;
            owner.Activate();
            owner.Focus();
        }

        private void SetProgressBar(int percent)
        {
            percent = Math.Max(0, Math.Min(100, percent));
            // Width comes from the loaded track, or from the view's width minus 80 as a fallback;
            // with neither available the fill is 0. For example, a 400-wide track at 45% gives
            // 180.
            double trackWidth = 0;
            if (ProgressTrack != null && ProgressTrack.IsLoaded && ProgressTrack.ActualWidth > 0)
                trackWidth = ProgressTrack.ActualWidth;
            else if (ActualWidth > 80)
                trackWidth = ActualWidth - 80;

            ProgressFill.Width = Math.Max(0, trackWidth * percent / 100.0);
        }

        /// <summary>
        /// Counts .eml, .eml.gz, .eml.enc, and .eml.gz.enc under the account cache.
        /// </summary>
        private static int CountCachedEmlFiles(string emlRoot)
        {
            // Counts recursively across the four cached suffixes; a missing or blank root counts
            // as 0.
            if (string.IsNullOrWhiteSpace(emlRoot) || !Directory.Exists(emlRoot))
                return 0;

            string[] patterns = { "*.eml", "*.eml.gz", "*.eml.enc", "*.eml.gz.enc" };
            int total = 0;
            foreach (string pattern in patterns)
            {
                string[] files = Directory.GetFiles(emlRoot, pattern, SearchOption.AllDirectories);
                total += files.Length;
            }

            return total;
        }

        // ── Time helpers ───────────────────────────────────────────────────────

        private static ExportFormat ParseFormat(string format)
        {
            ExportFormat parsed;
            // Matches the format name ignoring case and falls back to EML when it does not parse.
            return Enum.TryParse(format, true, out parsed) ? parsed : ExportFormat.EML;
        }

        private void StartElapsedTimer()
        {
            // Restarted for each run; the timer and its Tick handler are created only once, so the
            // handler is attached a single time.
            _elapsedSw.Restart();
            if (_elapsedTimer == null)
            {
                _elapsedTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _elapsedTimer.Tick += (s, args) => UpdateElapsedDisplay();
            }
            _elapsedTimer.Start();
            UpdateElapsedDisplay();
        }

        private void StopElapsedTimer()
        {
            _elapsedTimer?.Stop();
            UpdateElapsedDisplay();
        }

        private void ResetElapsedTimer()
        {
            _elapsedTimer?.Stop();
            _elapsedSw.Reset();
            UpdateElapsedDisplay();
        }

        private void UpdateElapsedDisplay()
        {
            if (TbEta == null) return;
            // Shows minutes and seconds, or hours too once past an hour, via FormatElapsed.
            TbEta.Text = _elapsedSw.ElapsedMilliseconds <= 0
                ? "00:00"
                : FormatElapsed(_elapsedSw.Elapsed);
        }

        private void BtnOpenDestination_Click(object sender, RoutedEventArgs e)
        {
            // In multi-account runs this is whichever account _params points to last: the last one
            // a sequential run started, or the first queued account in parallel mode.
            string path = _params?.DestinationPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show("No destination folder is set.",
                    "Open Folder", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!Directory.Exists(path))
            {
                MessageBox.Show("The destination folder does not exist yet:\n" + path,
                    "Open Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // UseShellExecute lets the shell open the folder path in its file manager instead
                // of treating it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open folder:\n" + ex.Message,
                    "Open Folder", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string FormatElapsed(TimeSpan elapsed)
        {
            // Hours are not wrapped at 24. For example, 75 s gives "01:15" and 3725 s gives
            // "01:02:05".
            if (elapsed.TotalHours >= 1.0)
                return $"{(int)elapsed.TotalHours:D2}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            return $"{(int)elapsed.TotalMinutes:D2}:{elapsed.Seconds:D2}";
        }

        private static bool ShouldShowOpenDestination(HybridBackupExportOutcome outcome, bool wasCancelled)
        {
            // Cancelled runs never show the button. A successful export or a failed backup does. A
            // successful backup with a failed export shows it unless the export was skipped.
            if (outcome == null)
                return false;
            if (wasCancelled)
                return false;
            if (outcome.ExportSucceeded)
                return true;
            if (!outcome.BackupSucceeded)
                return true;
            return !outcome.ExportSkipped;
        }

        private void ShowOpenDestinationButton()
        {
            BtnOpenDestination.Visibility = Visibility.Visible;
        }
    }
}
