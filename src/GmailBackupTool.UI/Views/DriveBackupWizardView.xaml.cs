/*
 * Runs a two-step Drive backup wizard as a WPF user control. The first page fetches the account's
 * Drive item tree from the server with an OAuth access token and lets the user check items. The
 * second page takes a destination folder and runs the backup: the checked items, flattened, become
 * backup options together with app settings. The service gets a cancellation token, a pause
 * callback and a progress reporter, and every outcome is recorded as a report. Pause, resume and
 * stop share `_isPaused`, `_pauseCompletion` and `_backupCancellation`, while a stopwatch and a
 * one-second dispatcher timer drive the elapsed and rate readouts.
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
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.GoogleApis;
using GmailBackupTool.OAuth;
using GmailBackupTool.UI.Services;
using Microsoft.Win32;
using FormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using FormsDialogResult = System.Windows.Forms.DialogResult;

namespace GmailBackupTool.UI.Views;

public partial class DriveBackupWizardView : System.Windows.Controls.UserControl
{
    private readonly string _accountEmail;
    private readonly GoogleOAuthService _oauthService;
    /// <summary>
    /// Holds the top-level Drive items shown in the list. Being observable, items added after the
    /// control is bound still appear.
    /// </summary>
    private readonly ObservableCollection<DriveBackupItemSummary> _driveItems = new();
    /// <summary>
    /// Non-null only while a backup runs. It is created in `StartBackup_Click` and disposed and
    /// cleared in its `finally`, so the Pause and Stop handlers use null to mean "nothing running".
    /// </summary>
    private CancellationTokenSource? _backupCancellation;
    /// <summary>
    /// Each pause creates a new completion source whose task the backup awaits through
    /// `WaitIfPausedAsync`. Completing it releases the waiting backup.
    /// </summary>
    private TaskCompletionSource<bool>? _pauseCompletion;
    private bool _isPaused;
    private readonly Stopwatch _backupStopwatch = new();
    /// <summary>
    /// Created lazily on the first backup and then reused. It ticks once a second to refresh the
    /// elapsed text.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _backupTimer;

    public DriveBackupWizardView(string accountEmail, GoogleOAuthService oauthService)
    {
        _accountEmail = accountEmail;
        // A null service is replaced with one built without a token store, so later token calls
        // never dereference null.
        _oauthService = oauthService ?? new GoogleOAuthService((OAuthTokenStore?)null);
        InitializeComponent();
        // The list is bound before any items exist. The load on `Loaded` fills the same
        // collection, so the binding is never reassigned.
        DriveItemsControl.ItemsSource = _driveItems;
        // Pre-fills the folder last saved for the Drive service.
        TbDestinationPath.Text = GetLastDestinationPath();

        Loaded += DriveBackupWizardView_Loaded;
    }

    public string AccountEmail => _accountEmail;

    public bool IsBackupPageVisible => BackupPanel.Visibility == Visibility.Visible;

    /// <summary>Shows only the Select Items step.</summary>
    public void ShowSelectItemsPage()
    {
        SelectItemsPanel.Visibility = Visibility.Visible;
        BackupPanel.Visibility = Visibility.Collapsed;
        TbDriveStepTitle.Text = "Select Items";
        TbDriveStepSubtitle.Text = "Fetch your Drive contents from the server, then choose what to back up.";
    }

    /// <summary>Shows only the Backup step once items are selected.</summary>
    public void ShowBackupPage()
    {
        // Only top-level items are inspected here. A page switch with nothing checked falls back
        // to the Select Items page after the warning.
        if (!_driveItems.Any(i => i.IsChecked))
        {
            System.Windows.MessageBox.Show(
                "Please select at least one item to back up.\n\nIf the list is empty, click 'Load from Server' first.",
                "Drive Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            ShowSelectItemsPage();
            return;
        }

        SelectItemsPanel.Visibility = Visibility.Collapsed;
        BackupPanel.Visibility = Visibility.Visible;
        TbDriveStepTitle.Text = "Backup";
        TbDriveStepSubtitle.Text = "Set the destination and start the backup.";
    }

    public bool TryNavigateBackToSelectItems()
    {
        // Returns false when already on the first page, so the caller can handle Back itself.
        if (!IsBackupPageVisible)
            return false;

        ShowSelectItemsPage();
        return true;
    }

    private async void DriveBackupWizardView_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes the automatic load happen once. `Loaded` fires again whenever
        // the control re-enters the visual tree, and without this each re-entry would refetch and
        // clear the list.
        Loaded -= DriveBackupWizardView_Loaded;
        await LoadDriveItemsAsync();
    }

    private async void LoadDriveItems_Click(object sender, RoutedEventArgs e)
    {
        await LoadDriveItemsAsync();
    }

    private void SelectAllItems_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _driveItems)
            SetCheckedRecursive(item, true);
    }

    private void DeselectAllItems_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _driveItems)
            SetCheckedRecursive(item, false);
    }

    private void NextToBackup_Click(object sender, RoutedEventArgs e)
    {
        ShowBackupPage();
    }

    /// <summary>
    /// Fetches a token, asks the Drive service for the item tree, and fills `_driveItems`. Any
    /// failure is reported only through the status text.
    /// </summary>
    private async Task LoadDriveItemsAsync()
    {
        if (string.IsNullOrWhiteSpace(_accountEmail))
        {
            TbItemLoadStatus.Text = "No signed-in Google account found.";
            return;
        }

        // Disabling the button prevents overlapping loads while the await is pending. The
        // `finally` block always re-enables it.
        BtnLoadDriveItems.IsEnabled = false;
        TbItemLoadStatus.Text = "Loading Drive contents from server…";
        // Clearing before the fetch means a failed reload leaves an empty list rather than stale
        // items.
        _driveItems.Clear();

        try
        {
            var tokenResult = await _oauthService.GetValidTokenAsync(_accountEmail);
            if (tokenResult.IsFailure)
            {
                TbItemLoadStatus.Text = tokenResult.ErrorMessage;
                return;
            }

            var itemsResult = await new GoogleDriveBackupService().GetBackupItemsAsync(tokenResult.Value.AccessToken);
            if (itemsResult.IsFailure)
            {
                TbItemLoadStatus.Text = itemsResult.ErrorMessage;
                return;
            }

            foreach (var item in itemsResult.Value)
                _driveItems.Add(item);

            // Sums `Count` over top-level categories only. For example, three categories with 10,
            // 5 and 0 files give "Found 3 categories — 15 files total."
            var totalFiles = _driveItems.Sum(i => i.Count);
            TbItemLoadStatus.Text = _driveItems.Count == 0
                ? "No items found in this Drive account."
                : $"Found {_driveItems.Count} categories — {totalFiles:N0} files total. Check the items you want to back up.";
        }
        catch (Exception ex)
        {
            TbItemLoadStatus.Text = "Error: " + ex.Message;
        }
        finally
        {
            BtnLoadDriveItems.IsEnabled = true;
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FormsFolderBrowserDialog
        {
            Description = "Choose where Drive backup files will be saved.",
            ShowNewFolderButton = true
        };

        // Preselects the current folder only when it exists, so the dialog never opens at an
        // invalid path.
        if (Directory.Exists(TbDestinationPath.Text))
            dialog.SelectedPath = TbDestinationPath.Text;

        if (dialog.ShowDialog() == FormsDialogResult.OK)
        {
            TbDestinationPath.Text = dialog.SelectedPath;
            // The path is saved as soon as it is picked, so it survives even if no backup is
            // started.
            SaveLastDestinationPath(dialog.SelectedPath);
        }
    }

    private void OpenDestination_Click(object sender, RoutedEventArgs e)
    {
        DestinationFolderService.OpenDestinationFolder(TbDestinationPath.Text);
    }

    private async void StartBackup_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_accountEmail))
        {
            System.Windows.MessageBox.Show("No signed-in Google account is available.", "Drive Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(TbDestinationPath.Text))
        {
            System.Windows.MessageBox.Show("Choose a destination folder for the Drive backup.", "Drive Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Flattens the whole tree in pre-order so that nested checked folders and files count as
        // selected, not just top-level categories.
        var selectedItems = FlattenDriveItems(_driveItems)
            .Where(i => i.IsChecked)
            .ToList();

        if (!selectedItems.Any())
        {
            System.Windows.MessageBox.Show("Please select at least one item.", "Drive Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Resets the UI and pause state before the first await, so a new run never inherits a
        // pause or token from a previous one.
        BtnStartBackup.IsEnabled = false;
        BtnPauseBackup.Visibility = Visibility.Visible;
        BtnStopBackup.Visibility = Visibility.Visible;
        BtnPauseBackup.IsEnabled = true;
        BtnStopBackup.IsEnabled = true;
        BtnPauseBackup.Content = "Pause";
        _isPaused = false;
        _pauseCompletion = null;
        // A fresh token source per run, because a cancelled source cannot be reused.
        _backupCancellation = new CancellationTokenSource();
        TbStatus.Text = "Backing up Drive files…";
        ResultPanel.Visibility = Visibility.Collapsed;
        BtnOpenDestination.Visibility = Visibility.Collapsed;
        StartProgress("Preparing Drive backup...");

        SaveLastDestinationPath(TbDestinationPath.Text.Trim());
        // Captured before any server call so the recorded report covers token retrieval as well.
        var startedAtUtc = DateTime.UtcNow;

        try
        {
            var tokenResult = await _oauthService.GetValidTokenAsync(_accountEmail);
            if (tokenResult.IsFailure)
            {
                TbStatus.Text = "Failed.";
                CompleteProgress("Failed: " + tokenResult.ErrorMessage, false);
                ShowOpenDestinationButton();
                ShowResultPanel("Drive backup failed", tokenResult.ErrorMessage);
                return;
            }

            var options = BuildOptionsFromSelection(selectedItems);
            // Combines the four export formats for the report. With default settings this gives
            // "DOCX/XLSX/PPTX/PNG".
            var outputFormat = $"{options.DocsExport}/{options.SheetsExport}/{options.SlidesExport}/{options.DrawingsExport}";
            // `Progress<T>` is created on the UI thread, so `OnDriveProgressUpdate` runs on that
            // thread and can touch controls directly.
            var progress = new Progress<DriveBackupProgressInfo>(OnDriveProgressUpdate);
            var result = await new GoogleDriveBackupService().RunAsync(
                tokenResult.Value.AccessToken,
                options,
                _backupCancellation.Token,
                WaitIfPausedAsync,
                progress);

            if (result.IsFailure)
            {
                var status = _backupCancellation.IsCancellationRequested
                    ? BackupStatus.Failed
                    : BackupStatus.Failed;
                await ServiceBackupReportRecorder.RecordAsync(
                    GmailBackupTool.UI.Navigation.BackupServiceType.Drive,
                    _accountEmail,
                    TbDestinationPath.Text.Trim(),
                    outputFormat,
                    0,
                    startedAtUtc,
                    status,
                    _backupCancellation.IsCancellationRequested ? "Stopped by user." : result.ErrorMessage);

                // A failed result after Stop was pressed is shown as "Stopped." and gets no result
                // panel or open-folder button. Other failures get both.
                TbStatus.Text = _backupCancellation.IsCancellationRequested ? "Stopped." : "Failed.";
                CompleteProgress(_backupCancellation.IsCancellationRequested
                    ? "Stopped by user."
                    : "Failed: " + result.ErrorMessage,
                    false);
                if (!_backupCancellation.IsCancellationRequested)
                {
                    ShowOpenDestinationButton();
                    ShowResultPanel("Drive backup failed", result.ErrorMessage);
                }
            }
            else
            {
                await ServiceBackupReportRecorder.RecordAsync(
                    GmailBackupTool.UI.Navigation.BackupServiceType.Drive,
                    _accountEmail,
                    TbDestinationPath.Text.Trim(),
                    outputFormat,
                    result.Value,
                    startedAtUtc,
                    BackupStatus.Completed,
                    null);

                // `result.Value` is the number of exported files.
                TbStatus.Text = $"Completed. {result.Value:N0} files exported.";
                CompleteProgress($"Completed. {result.Value:N0} files exported.", true);
                ShowOpenDestinationButton();
                // Reads the stopwatch after `CompleteProgress` has stopped it, so this time
                // matches the progress detail text.
                ShowResultPanel("Drive backup completed", $"Files exported: {result.Value:N0}. Time taken: {FormatElapsed(_backupStopwatch.Elapsed)}.");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation surfacing as an exception is recorded with format "N/A" and zero files.
            // Like a stopped result, it shows no result panel.
            await ServiceBackupReportRecorder.RecordAsync(
                GmailBackupTool.UI.Navigation.BackupServiceType.Drive,
                _accountEmail,
                TbDestinationPath.Text.Trim(),
                "N/A",
                0,
                startedAtUtc,
                BackupStatus.Failed,
                "Stopped by user.");

            TbStatus.Text = "Stopped.";
            CompleteProgress("Stopped by user.", false);
        }
        catch (Exception ex)
        {
            await ServiceBackupReportRecorder.RecordAsync(
                GmailBackupTool.UI.Navigation.BackupServiceType.Drive,
                _accountEmail,
                TbDestinationPath.Text.Trim(),
                "N/A",
                0,
                startedAtUtc,
                BackupStatus.Failed,
                ex.Message);

            TbStatus.Text = "Failed.";
            CompleteProgress("Failed: " + ex.Message, false);
            ShowOpenDestinationButton();
            ShowResultPanel("Drive backup failed", ex.Message);
        }
        finally
        {
            // Releases any backup still awaiting a pause before the state is cleared, so no
            // awaiter is left pending.
            ResumePausedBackup();
            _backupCancellation?.Dispose();
            // Clearing the field makes later Pause and Stop clicks return early.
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

    /// <summary>
    /// Turns the flattened selection into `DriveBackupOptions`. Each area or type flag defaults to
    /// included when no item of that group is selected. For example, selecting only "file:abc"
    /// includes every area and type and yields `SelectedDriveFileIds` ["abc"], while selecting
    /// "starred" and "type_pdfs" leaves only Starred and PDFs on.
    /// </summary>
    private DriveBackupOptions BuildOptionsFromSelection(List<DriveBackupItemSummary> selected)
    {
        // Case-insensitive, so the `Contains` checks below match ids regardless of letter case.
        var selectedIds = selected.Select(i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var driveAreas = selected.Where(IsDriveAreaItem).ToList();
        var driveTypes = selected.Where(IsDriveTypeItem).ToList();
        // Strips the prefix to get the raw id. For example, "file:abc" becomes "abc"; folders and
        // shared drives work the same way with their own prefixes.
        var selectedFileIds = selected
            .Where(i => i.Id is not null && i.Id.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Id!.Substring("file:".Length))
            .ToList();
        var selectedFolderIds = selected
            .Where(i => i.Id is not null && i.Id.StartsWith("folder:", StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Id!.Substring("folder:".Length))
            .ToList();
        var selectedSharedDriveIds = selected
            .Where(i => i.Id is not null && i.Id.StartsWith("shared_drive:", StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Id!.Substring("shared_drive:".Length))
            .ToList();

        // Scans the loaded top-level list rather than the selection, so it records whether area
        // items exist at all. When none exist, My Drive is always included.
        var hasDriveAreaSelection = _driveItems.Any(i =>
            i.Id == "my_drive" || i.Id == "shared_with_me" || i.Id == "shared_drives" ||
            i.Id == "starred" || i.Id == "trash" || (i.Id is not null && i.Id.StartsWith("shared_drive:", StringComparison.OrdinalIgnoreCase)));

        return new DriveBackupOptions
        {
            AccountEmail = _accountEmail,
            DestinationPath = TbDestinationPath.Text.Trim(),
            IncludeMyDrive = !hasDriveAreaSelection || driveAreas.Count == 0 || selectedIds.Contains("my_drive"),
            IncludeSharedWithMe = driveAreas.Count == 0 || selectedIds.Contains("shared_with_me"),
            IncludeSharedDrives = driveAreas.Count == 0 || selectedIds.Contains("shared_drives") || selectedSharedDriveIds.Count > 0,
            IncludeStarred = driveAreas.Count == 0 || selectedIds.Contains("starred"),
            IncludeTrash = driveAreas.Count == 0 || selectedIds.Contains("trash"),
            IncludeDocuments = driveTypes.Count == 0 || selectedIds.Contains("type_documents"),
            IncludeSpreadsheets = driveTypes.Count == 0 || selectedIds.Contains("type_spreadsheets"),
            IncludePresentations = driveTypes.Count == 0 || selectedIds.Contains("type_presentations"),
            IncludeDrawings = driveTypes.Count == 0 || selectedIds.Contains("type_drawings"),
            IncludePdfs = driveTypes.Count == 0 || selectedIds.Contains("type_pdfs"),
            IncludeImages = driveTypes.Count == 0 || selectedIds.Contains("type_images"),
            IncludeVideos = driveTypes.Count == 0 || selectedIds.Contains("type_videos"),
            IncludeAudio = driveTypes.Count == 0 || selectedIds.Contains("type_audio"),
            IncludeArchives = driveTypes.Count == 0 || selectedIds.Contains("type_archives"),
            IncludeOtherFiles = driveTypes.Count == 0 || selectedIds.Contains("type_other"),
            FolderLayout = AppSettingsService.Instance.Current.DriveFolderLayout ?? "Preserve",
            DocsExport = AppSettingsService.Instance.Current.DriveDocsExport ?? "DOCX",
            SheetsExport = AppSettingsService.Instance.Current.DriveSheetsExport ?? "XLSX",
            SlidesExport = AppSettingsService.Instance.Current.DriveSlidesExport ?? "PPTX",
            DrawingsExport = AppSettingsService.Instance.Current.DriveDrawingsExport ?? "PNG",
            CreateManifest = false,
            SkipUnchangedFiles = AppSettingsService.Instance.Current.DriveSkipUnchangedFiles,
            KeepDuplicateNames = AppSettingsService.Instance.Current.DriveKeepDuplicateNames,
            ExportShortcutsAsText = AppSettingsService.Instance.Current.DriveExportShortcutsAsText,
            SelectedDriveFileIds = selectedFileIds,
            SelectedDriveFolderIds = selectedFolderIds,
            SelectedSharedDriveIds = selectedSharedDriveIds
        };
    }

    /// <summary>
    /// Resets every counter and restarts the stopwatch, so the elapsed time and rate are measured
    /// from this call.
    /// </summary>
    private void StartProgress(string detail)
    {
        BtnOpenDestination.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        PbBackupProgress.IsIndeterminate = false;
        PbBackupProgress.Value = 0;
        TbDrivePercent.Text = "0%";
        TbFilesExported.Text = "0";
        TbTotalFiles.Text = "0";
        TbDriveRate.Text = "0/min";
        TbCurrentDriveItem.Text = "Waiting";
        TbProgressDetail.Text = detail;
        _backupStopwatch.Restart();
        // The timer is built once, so repeated runs do not attach extra `Tick` handlers.
        if (_backupTimer is null)
        {
            _backupTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _backupTimer.Tick += (_, _) => UpdateElapsed();
        }
        _backupTimer.Start();
        UpdateElapsed();
    }

    private void ShowResultPanel(string title, string message)
    {
        TbResultTitle.Text = title;
        TbResultMessage.Text = message;
        ResultPanel.Visibility = Visibility.Visible;
    }

    private void ShowOpenDestinationButton()
    {
        BtnOpenDestination.Visibility = Visibility.Visible;
    }

    private void CloseResultPanel_Click(object sender, RoutedEventArgs e)
    {
        ResultPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Stops both clocks first, so the time-taken text and the elapsed label show the same frozen
    /// value.
    /// </summary>
    private void CompleteProgress(string detail, bool completed)
    {
        _backupTimer?.Stop();
        _backupStopwatch.Stop();
        PbBackupProgress.IsIndeterminate = false;
        PbBackupProgress.Value = completed ? 100 : 0;
        // On failure the value was just set to 0, so this always shows "0%". On success it shows
        // "100%".
        TbDrivePercent.Text = completed ? "100%" : $"{(int)PbBackupProgress.Value}%";
        // A failed run keeps its last measured rate instead of "Done".
        TbDriveRate.Text = completed ? "Done" : TbDriveRate.Text;
        TbProgressDetail.Text = detail + " Time taken: " + FormatElapsed(_backupStopwatch.Elapsed) + ".";
        UpdateElapsed();
    }

    private void OnDriveProgressUpdate(DriveBackupProgressInfo update)
    {
        // Ignores empty reports so the readouts keep their last values.
        if (update == null)
            return;

        var percent = update.PercentComplete;

        PbBackupProgress.IsIndeterminate = false;
        PbBackupProgress.Value = percent;
        TbDrivePercent.Text = percent.ToString() + "%";
        TbFilesExported.Text = update.FilesExported.ToString("N0");
        TbTotalFiles.Text = update.TotalFiles.ToString("N0");
        TbCurrentDriveItem.Text = string.IsNullOrWhiteSpace(update.CurrentItem) ? "Drive" : update.CurrentItem;
        TbProgressDetail.Text = string.IsNullOrWhiteSpace(update.StatusMessage) ? "Backing up Drive files..." : update.StatusMessage;

        // Elapsed time is floored at one second (1/60 minute) to avoid dividing by zero. For
        // example, 3 files at 0.5 s give 3 ÷ (1/60) = "180/min".
        var minutes = Math.Max(_backupStopwatch.Elapsed.TotalMinutes, 1.0 / 60.0);
        var rate = update.FilesExported / minutes;
        // Rates of 10 or more are shown without decimals. For example, 30 files in 2 minutes give
        // "15/min", and 5 files in 2 minutes give "2.5/min".
        TbDriveRate.Text = rate >= 10 ? rate.ToString("0") + "/min" : rate.ToString("0.0") + "/min";

        UpdateElapsed();
    }

    private void UpdateElapsed()
    {
        TbElapsed.Text = "Elapsed: " + FormatElapsed(_backupStopwatch.Elapsed);
    }

    /// <summary>
    /// Adds an hours field only from one hour up. For example, 125 s gives "02:05", and 3903 s
    /// gives "01:05:03".
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed)
    {
        return elapsed.TotalHours >= 1
            ? elapsed.ToString("hh\\:mm\\:ss")
            : elapsed.ToString("mm\\:ss");
    }

    /// <summary>
    /// Toggles between pausing and resuming. It does nothing when no backup is running.
    /// </summary>
    private void PauseBackup_Click(object sender, RoutedEventArgs e)
    {
        if (_backupCancellation is null)
            return;

        if (_isPaused)
        {
            ResumePausedBackup();
            TbStatus.Text = "Backing up Drive files…";
            BtnPauseBackup.Content = "Pause";
        }
        else
        {
            _isPaused = true;
            // A new completion source per pause. Its task stays incomplete until
            // `ResumePausedBackup` sets it, and the backup blocks on it through
            // `WaitIfPausedAsync`.
            _pauseCompletion = new TaskCompletionSource<bool>();
            TbStatus.Text = "Paused.";
            BtnPauseBackup.Content = "Resume";
        }
    }

    private void StopBackup_Click(object sender, RoutedEventArgs e)
    {
        if (_backupCancellation is null)
            return;

        // Resumes before cancelling because the pause task does not observe the token. A backup
        // parked on it would otherwise never see the cancellation.
        TbStatus.Text = "Stopping…";
        ResumePausedBackup();
        _backupCancellation.Cancel();
        // Both buttons stay disabled until the `finally` block in `StartBackup_Click` resets them.
        BtnPauseBackup.IsEnabled = false;
        BtnStopBackup.IsEnabled = false;
    }

    /// <summary>
    /// The pause callback handed to the backup service. It returns a completed task when not
    /// paused, a cancelled task if a stop is already requested, and otherwise the current pause
    /// task, which finishes on resume.
    /// </summary>
    private Task WaitIfPausedAsync(CancellationToken token)
    {
        // Copies the field once so the null check and the returned task refer to the same
        // completion source.
        var pause = _pauseCompletion;
        if (!_isPaused || pause is null)
            return Task.CompletedTask;

        if (token.IsCancellationRequested)
            return Task.FromCanceled(token);

        return pause.Task;
    }

    /// <summary>
    /// Does nothing when not paused. `TrySetResult` is used so that completing an already completed
    /// source does not throw.
    /// </summary>
    private void ResumePausedBackup()
    {
        if (!_isPaused)
            return;

        _isPaused = false;
        _pauseCompletion?.TrySetResult(true);
    }

    /// <summary>
    /// Area items are the five fixed ids plus any per-shared-drive item.
    /// </summary>
    private static bool IsDriveAreaItem(DriveBackupItemSummary item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Id))
            return false;

        return item.Id == "my_drive" ||
               item.Id == "shared_with_me" ||
               item.Id == "shared_drives" ||
               item.Id == "starred" ||
               item.Id == "trash" ||
               item.Id.StartsWith("shared_drive:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Type filters are any id beginning with "type_", compared case-insensitively.
    /// </summary>
    private static bool IsDriveTypeItem(DriveBackupItemSummary item)
    {
        return item is not null &&
               !string.IsNullOrWhiteSpace(item.Id) &&
               item.Id.StartsWith("type_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Yields each parent before its children, depth-first. A null child list ends that branch.
    /// </summary>
    private static IEnumerable<DriveBackupItemSummary> FlattenDriveItems(IEnumerable<DriveBackupItemSummary>? items)
    {
        if (items is null)
            yield break;

        foreach (var item in items)
        {
            yield return item;
            foreach (var child in FlattenDriveItems(item.Children))
                yield return child;
        }
    }

    /// <summary>
    /// Applies the same check state to an item and its whole subtree, which the select-all and
    /// deselect-all buttons use.
    /// </summary>
    private static void SetCheckedRecursive(DriveBackupItemSummary item, bool value)
    {
        if (item is null)
            return;

        item.IsChecked = value;
        foreach (var child in item.Children)
            SetCheckedRecursive(child, value);
    }

    /// <summary>
    /// Destinations are stored per service type, so the Drive path is kept separately from other
    /// services.
    /// </summary>
    private static string GetLastDestinationPath()
    {
        return DestinationFolderService.GetLastDestinationPath(GmailBackupTool.UI.Navigation.BackupServiceType.Drive);
    }

    private static void SaveLastDestinationPath(string path)
    {
        DestinationFolderService.SaveLastDestinationPath(GmailBackupTool.UI.Navigation.BackupServiceType.Drive, path);
    }
}
