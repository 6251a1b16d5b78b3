/*
 * Lets the user pick several saved accounts and turns each one into a BackupParams entry for a
 * batch backup. On load it reads every account from DatabaseService, sorts them by email, and
 * preselects only those for which CredentialStore reports a saved password. The select-all
 * checkbox and the per-row checkboxes keep each other in step through the _syncingSelectAll guard.
 * Continue checks the selection and destination, resolves the export layout, loads each password
 * and stores the list in BackupParamsList before closing with DialogResult true. Cancel closes
 * with false and leaves the list unassigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Storage;

namespace GmailBackupTool.UI.Views
{
    public partial class MultiAccountBackupDialog : Window
    {
        /// <summary>
        /// Set while UpdateSelectAllCheckbox writes CbSelectAll.IsChecked, so the Changed event
        /// that write raises does not re-run CbSelectAll_Changed and overwrite every row's
        /// selection.
        /// </summary>
        private bool _syncingSelectAll;

        private readonly ObservableCollection<MultiAccountRow> _rows
            = new ObservableCollection<MultiAccountRow>();

        /// <summary>
        /// Assigned only by a successful Continue, so callers should read it only after ShowDialog
        /// returned true; otherwise it is null.
        /// </summary>
        public List<BackupParams> BackupParamsList { get; private set; }

        public MultiAccountBackupDialog()
        {
            InitializeComponent();
            AccountsList.ItemsSource = _rows;
            TbDestination.Text       = AppSettings.DefaultBackupFolder;
            // Accounts are loaded when the window's Loaded event fires rather than in the
            // constructor, because loading awaits a database call.
            Loaded += async (_, __) => await LoadAccountsAsync();
        }

        private async Task LoadAccountsAsync()
        {
            // Clearing first keeps a repeated load from duplicating rows.
            _rows.Clear();
            try
            {
                using var db = new DatabaseService();
                // ConfigureAwait(true) resumes on the UI thread, which the loop needs because it
                // adds to the collection bound to AccountsList.
                var accounts = await db.GetAllAccountsAsync().ConfigureAwait(true);

                foreach (var a in accounts.OrderBy(x => x.Email))
                {
                    // Rows without a saved password are still listed but start unselected, and
                    // select-all never checks them.
                    bool hasCred = CredentialStore.HasPassword(a.Id);
                    _rows.Add(new MultiAccountRow
                    {
                        Account       = a,
                        IsSelected    = hasCred,
                        HasCredential = hasCred,
                        DisplayText   = hasCred
                            ? $"{a.Email}  ({a.ImapHost}:{a.Port})"
                            : $"{a.Email}  — no saved password",
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Could not load accounts:\n{ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // This also runs after a load failure, so the error box can be followed by this one.
            if (_rows.Count == 0)
            {
                MessageBox.Show(
                    "No saved accounts found. Add accounts from Email Accounts or complete a single backup first.",
                    "No Accounts", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Brings the header checkbox in line with the initial selection; for example, two
            // accounts that both have credentials and are both preselected leave it checked.
            UpdateSelectAllCheckbox();
        }

        private void CbSelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingSelectAll) return;

            // A null (indeterminate) state counts as unchecked.
            bool check = CbSelectAll.IsChecked == true;
            foreach (var row in _rows)
                row.IsSelected = check && row.HasCredential;

            // Redraws the items so the row checkboxes show the new IsSelected values.
            AccountsList.Items.Refresh();
        }

        private void AccountCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSelectAllCheckbox();
        }

        private void UpdateSelectAllCheckbox()
        {
            _syncingSelectAll = true;
            try
            {
                var eligible = _rows.Where(r => r.HasCredential).ToList();
                // Handled separately because All() returns true for an empty list, which would
                // check the header when there is nothing to select.
                if (eligible.Count == 0)
                {
                    CbSelectAll.IsChecked = false;
                    return;
                }

                CbSelectAll.IsChecked = eligible.All(r => r.IsSelected);
            }
            finally
            {
                // The finally block clears the guard on the early return as well.
                _syncingSelectAll = false;
            }
        }

        private void BtnBrowseDest_Click(object sender, RoutedEventArgs e)
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description          = "Select backup destination folder",
                ShowNewFolderButton  = true,
            };
            // The current text becomes the starting folder only when it names an existing
            // directory.
            if (!string.IsNullOrWhiteSpace(TbDestination.Text) &&
                System.IO.Directory.Exists(TbDestination.Text))
                dlg.SelectedPath = TbDestination.Text;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                TbDestination.Text = dlg.SelectedPath;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            var selected = _rows.Where(r => r.IsSelected).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(
                    "Select at least one account with a saved password.",
                    "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If any selected row lacks a saved password, the whole batch is rejected rather than
            // that row being skipped.
            if (selected.Where(r => !r.HasCredential).ToList().Count > 0)
            {
                MessageBox.Show(
                    "Some selected accounts have no saved password. Edit them in the wizard first.",
                    "Missing Password", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var baseDest = TbDestination.Text?.Trim();
            if (string.IsNullOrWhiteSpace(baseDest))
            {
                MessageBox.Show(
                    "Enter a backup destination folder.",
                    "Destination", MessageBoxButton.OK, MessageBoxImage.Warning);
                TbDestination.Focus();
                return;
            }

            try
            {
                // GetFullPath resolves relative input against the current directory and throws on
                // a malformed path, which is reported and stops the batch.
                baseDest = Path.GetFullPath(baseDest);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Invalid destination path:\n{ex.Message}",
                    "Destination", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Falls back to "PST" when no format is selected; the same tag goes to the layout
            // selector and becomes SaveFormat for every account.
            var tag = (CbFormat.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "PST";
            // If TrySelect returns false, the dialog stays open and BackupParamsList stays
            // unassigned.
            if (!GmailBackupTool.UI.Helpers.ExportLayoutModeSelector.TrySelect(tag, this,
                    out var layout))
                return;

            var settings = GmailBackupTool.UI.Services.AppSettingsService.Instance.Current;
            var list     = new List<BackupParams>();

            foreach (var row in selected)
            {
                // A password failure for any account aborts the whole batch, so no partial list is
                // ever returned.
                var credResult = CredentialStore.LoadPassword(row.Account.Id);
                if (!credResult.IsSuccess)
                {
                    MessageBox.Show(
                        $"Could not load password for {row.Account.Email}:\n{credResult.ErrorMessage}",
                        "Credentials", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var dest = !string.IsNullOrWhiteSpace(row.Account.StoragePath)
                    ? row.Account.StoragePath!
                    : Path.Combine(baseDest, SanitizePathSegment(row.Account.Email));

                list.Add(new BackupParams
                {
                    Email                = row.Account.Email,
                    Password             = credResult.Value!,
                    ImapHost             = row.Account.ImapHost,
                    Port                 = row.Account.Port,
                    UseSsl               = row.Account.UseSsl,
                    SaveFormat           = tag,
                    DestinationPath      = dest,
                    SkipDuplicates       = settings.SkipDuplicates,
                    SelectedFolderNames  = new(),
                    ExportLayoutMode     = layout,
                });
            }

            BackupParamsList = list;
            DialogResult     = true;
            Close();
        }

        /// <summary>
        /// Trims the address and replaces each character that is invalid in a file name with '_',
        /// e.g. "a:b" becomes "a_b"; blank input yields "account".
        /// </summary>
        private static string SanitizePathSegment(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return "account";
            var s = email.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s;
        }
    }
}
