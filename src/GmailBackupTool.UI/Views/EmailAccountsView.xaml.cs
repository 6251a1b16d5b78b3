/*
 * A WPF control that lists the saved email accounts from the database and lets the user edit or
 * delete them. When the control loads, it reads every account and maps each to an
 * AccountDisplayItem row. It then shows either the list or an empty-state panel. The edit and
 * delete buttons find their account through the Id in the button's Tag, which must match a row in
 * the current list. Edit and add both switch the main window to its Home view, and edit also fills
 * in that view's form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Storage;

namespace GmailBackupTool.UI.Views
{
    /// <summary>
    /// Display row for a saved email account.
    /// </summary>
    public class AccountDisplayItem
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string ServerInfo { get; set; }
        public string LastBackupText { get; set; }
    }

    public partial class EmailAccountsView : UserControl
    {
        private readonly DatabaseService _db;
        /// <summary>
        /// Starts empty and is replaced whole by each load. Edit and delete check ids against this
        /// list before they touch the database.
        /// </summary>
        private List<AccountDisplayItem> _accounts = new List<AccountDisplayItem>();

        public EmailAccountsView()
        {
            InitializeComponent();
            _db = new DatabaseService(null);
            Loaded += async (s, e) => { Loaded -= (s2, e2) => { }; await LoadAccountsAsync(); };
        }

        private async Task LoadAccountsAsync()
        {
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the code after the await can
                // safely assign the list and change controls.
                var saved = await _db.GetAllAccountsAsync().ConfigureAwait(true);
                _accounts = saved.Select(a => new AccountDisplayItem
                {
                    Id = a.Id,
                    Email = a.Email,
                    ServerInfo = a.ServerDisplay,
                    LastBackupText = a.LastBackupDisplay
                }).ToList();
            }
            catch (Exception ex)
            {
                // On failure the list is reset, so RefreshList shows the empty-state panel rather
                // than rows left over from an earlier load.
                _accounts = new List<AccountDisplayItem>();
                MessageBox.Show("Could not load saved accounts:\n" + ex.Message,
                    "Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            RefreshList();
        }

        private void RefreshList()
        {
            if (_accounts.Count == 0)
            {
                EmptyState.Visibility   = Visibility.Visible;
                AccountsList.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyState.Visibility   = Visibility.Collapsed;
                AccountsList.Visibility = Visibility.Visible;
                // Assigning the same List instance again would not change the property, so
                // ItemsSource is cleared first to make the control rebuild its rows.
                AccountsList.ItemsSource = null;
                AccountsList.ItemsSource = _accounts;
            }
        }

        private void BtnAddAccount_Click(object sender, RoutedEventArgs e)
        {
            // If the host window is not a MainWindow, the click does nothing.
            var main = Window.GetWindow(this) as MainWindow;
            main?.NavigateViaTag("Home");
        }

        private async void BtnEditAccount_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag holds a string account Id is handled. Any other sender is
            // ignored.
            if (!(sender is Button btn && btn.Tag is string id)) return;
            var item = _accounts.FirstOrDefault(a => a.Id == id);
            if (item == null) return;

            EmailAccount acct;
            try
            {
                acct = await _db.GetAccountByIdAsync(id).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load account details:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // A missing record gets a warning and no navigation, so the form is never filled with
            // null.
            if (acct == null) { MessageBox.Show("Account record not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var main = Window.GetWindow(this) as MainWindow;
            if (main == null) return;

            // Navigate to Home and pre-populate the form
            main.NavigateViaTag("Home");
            // The form is filled only after the Home view is shown. If GetHomeView returns null,
            // the edit stops quietly.
            HomeView home = main.GetHomeView();
            home?.PreloadForEdit(acct);
        }

        private async void BtnDeleteAccount_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn && btn.Tag is string id)) return;
            var item = _accounts.FirstOrDefault(a => a.Id == id);
            if (item == null) return;

            var conf = MessageBox.Show(
                $"Delete account '{item.Email}'?\n\nThis will not delete any backup files on disk.",
                "Delete Account", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (conf != MessageBoxResult.Yes) return;

            try
            {
                // The steps run in order. If the database delete throws, the stored password and
                // the row are left as they were. If DeletePassword throws, the database record is
                // already gone but the row stays until the next load.
                await _db.DeleteAccountAsync(id).ConfigureAwait(true);
                CredentialStore.DeletePassword(id);
                // Removing the last row makes RefreshList switch to the empty-state panel.
                _accounts.Remove(item);
                RefreshList();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not delete account:\n" + ex.Message,
                    "Delete Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>Simple view-model for the folder checkbox list.</summary>
    public class FolderCheckItem
    {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public int EmailCount { get; set; }
        /// <summary>
        /// New folder items start checked and selectable, with an empty count label until a caller
        /// sets one.
        /// </summary>
        public bool IsChecked { get; set; } = true;
        public bool IsSelectionEnabled { get; set; } = true;
        public string CountLabel { get; set; } = string.Empty;
    }
}
