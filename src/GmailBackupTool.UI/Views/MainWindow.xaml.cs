/*
 * Code-behind for the main window: it swaps pages into MainContentHost according to a string tag
 * and keeps the sidebar, page header and title-bar back button in step with that tag. NavigateTo
 * is the central dispatcher, and most buttons and public entry points end up there. Two pieces of
 * state drive everything: _activeTag, the current page, and _currentBackupService, the service
 * context that decides which sidebar items apply and what Reports and Settings refer to. Most
 * views are created on first use and then reused. ReportsView, SettingsView and ActivationView are
 * built anew each time they are shown. License state is read once, after the window has loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using GmailBackupTool.Core.Services;
using GmailBackupTool.Core.Licensing;
using GmailBackupTool.UI.Services;
using GmailBackupTool.UI.Navigation;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds three button groups: the always-present top buttons, the service-scoped items (each
    /// tied to a tag and a service), and the Reports/Settings context buttons.
    /// </summary>
    private readonly SidebarNavigationState _sidebarNavigation;
    /// <summary>
    /// Cached page views, created lazily and reused so their state survives moving between pages.
    /// </summary>
    private HomeView? _homeView;
    private EmailAccountsView? _emailAccountsView;
    private BackupProgressView? _backupProgressView;
    private HelpView? _helpView;
    private AboutView? _aboutView;
    /// <summary>
    /// None means there is no service context; NavigateTo then redirects Reports and Settings to
    /// Home, and their labels drop the service prefix.
    /// </summary>
    private BackupServiceType _currentBackupService = BackupServiceType.None;
    /// <summary>
    /// Compared against string literals throughout, so it must match the Tag strings set on the
    /// sidebar buttons.
    /// </summary>
    private string _activeTag = "Home";
    /// <summary>
    /// Page that Back returns to from Settings. It is recorded only when Settings is entered from a
    /// different page.
    /// </summary>
    private string _settingsBackTargetTag = "Home";
    /// <summary>
    /// Shared by Help and About, so Back from either returns to the last non-info page, or to Help
    /// when About was opened from Help.
    /// </summary>
    private string _infoBackTargetTag = "Home";

    public MainWindow()
    {
        InitializeComponent();
        ApplyStableSidebarIcons();
        // Each service item binds a button to the navigation tag it activates and the service it
        // belongs to; Apply later receives the current service and active tag to style these
        // groups.
        _sidebarNavigation = new SidebarNavigationState(
            new[] { BtnHome, BtnServices, BtnHelp, BtnAbout },
            new[]
            {
                new SidebarNavigationItem(BtnEmailAccounts, "EmailAccounts", BackupServiceType.Email),
                new SidebarNavigationItem(BtnSelectFolders, "SelectFolders", BackupServiceType.Email),
                new SidebarNavigationItem(BtnBackupOptions, "BackupOptions", BackupServiceType.Email),
                new SidebarNavigationItem(BtnBackup, "Backup", BackupServiceType.Email),
                new SidebarNavigationItem(BtnContactBackup, "ContactBackup", BackupServiceType.Contacts),
                new SidebarNavigationItem(BtnContactSelectItems, "ContactSelectItems", BackupServiceType.Contacts),
                new SidebarNavigationItem(BtnContactBackupRun, "ContactBackupRun", BackupServiceType.Contacts),
                new SidebarNavigationItem(BtnDriveBackup, "DriveBackup", BackupServiceType.Drive),
                new SidebarNavigationItem(BtnDriveSelectItems, "DriveSelectItems", BackupServiceType.Drive),
                new SidebarNavigationItem(BtnDriveBackupRun, "DriveBackupRun", BackupServiceType.Drive),
                new SidebarNavigationItem(BtnCalendarBackup, "CalendarBackup", BackupServiceType.Calendar),
                new SidebarNavigationItem(BtnCalendarSelectItems, "CalendarSelectItems", BackupServiceType.Calendar),
                new SidebarNavigationItem(BtnCalendarBackupRun, "CalendarBackupRun", BackupServiceType.Calendar)
            },
            new[] { BtnReports, BtnSettings });
        // Must follow the assignment above, because UpdateSidebarForService calls SetActiveNav,
        // which dereferences _sidebarNavigation.
        UpdateSidebarForService(BackupServiceType.None);
        // _activeTag is already "Home", so neither back target changes on this first navigation.
        NavigateTo("Home");
        // License loading is deferred until the window is loaded instead of being done in the
        // constructor.
        Loaded += OnMainWindowLoaded;
    }

    private void ApplyStableSidebarIcons()
    {
        // Replaces the glyph in the first TextBlock inside each button's content panel.
        SetFirstTextBlockText(BtnContactSelectItems, "☑");
        SetFirstTextBlockText(BtnCalendarSelectItems, "☑");
        SetFirstTextBlockText(BtnContactBackupRun, "☁");
        SetFirstTextBlockText(BtnCalendarBackupRun, "☁");
    }

    private static void SetFirstTextBlockText(Button? button, string text)
    {
        // Returns silently when the button is null or its content is not a Panel. Only direct
        // children are searched, so a TextBlock nested deeper is not found.
        if (button?.Content is not Panel panel)
            return;

        foreach (var child in panel.Children)
        {
            if (child is TextBlock textBlock)
            {
                textBlock.Text = text;
                return;
            }
        }
    }

    private async void OnMainWindowLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first means the license setup runs at most once for this window.
        Loaded -= OnMainWindowLoaded;
        var licenseService = new LicenseService();
        // ConfigureAwait(true) makes the rest of the handler resume on the captured WPF dispatcher
        // context.
        await licenseService.LoadLocalLicenseAsync().ConfigureAwait(true);
        licenseService.IsTrialAllowed(); // the trial counts from the first start (writes trial.dat once)
        // Commercial mode is configured with true when either the testing switch in settings is on
        // or the loaded license is activated.
        CommercialModePolicy.Configure(
            AppSettingsService.Instance.Current.DisableLicenseModeForTesting || licenseService.IsActivated);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // The running-backup warning appears only while the progress view is the displayed page. A
        // backup left running behind another page gets just the ordinary exit dialog below.
        if (_backupProgressView != null && MainContentHost.Content == _backupProgressView &&
            _backupProgressView.IsBackupInProgress)
        {
            // Answering Yes does not close the window straight away; it falls through to the exit
            // confirmation dialog, so the user confirms twice.
            if (MessageBox.Show(
                    "A backup is still running. Exit anyway?",
                    "Backup In Progress",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        // The dialog is shown modally with this window as owner, and closing is cancelled unless
        // it reports ShouldExit.
        var dialog = new ExitConfirmDialog { Owner = this };
        dialog.ShowDialog();
        if (!dialog.ShouldExit)
            e.Cancel = true;
    }

    /// <summary>
    /// Replaces the content directly instead of going through NavigateTo, so _activeTag, the
    /// sidebar highlight and the back button stay as they were for the previous page. Completing or
    /// skipping activation both return to Home.
    /// </summary>
    public void ShowActivation(LicenseService licenseService)
    {
        var activationView = new ActivationView();
        activationView.ActivationCompleted += (_, _) => NavigateTo("Home");
        activationView.ActivationSkipped += (_, _) => NavigateTo("Home");
        MainContentHost.Content = activationView;
        TbPageTitle.Text = "Activate Gmail Backup Tool";
        TbPageSubtitle.Text = "Enter your license key to unlock the full version.";
    }

    /// <summary>
    /// Public entry point so other views can trigger tag navigation.
    /// </summary>
    public void NavigateViaTag(string tag) => NavigateTo(tag);

    /// <summary>Navigates to the Backup view and starts a backup.</summary>
    public void NavigateToBackup(BackupParams parameters)
    {
        // Reuses the existing progress view if there is one, so starting a backup keeps the same
        // view instance.
        _backupProgressView ??= new BackupProgressView();
        // Sets the Email context before SetActiveNav, so the Backup item is highlighted within the
        // Email items.
        UpdateSidebarForService(BackupServiceType.Email);
        // The backup is started before the view is displayed. Because this path bypasses
        // NavigateTo, the back targets are not updated and the Backup case's sync/refresh step
        // does not run.
        _backupProgressView.StartBackup(parameters);
        _activeTag = "Backup";
        SetActiveNav("Backup");
        UpdatePageHeader("Backup");
        UpdateBackButtonVisibility();
        MainContentHost.Content = _backupProgressView;
    }

    /// <summary>Navigates to the Backup view and runs the backup for multiple accounts using the configured mode.</summary>
    public void NavigateToMultipleBackup(List<BackupParams> parameters)
    {
        // A null or empty list is ignored and the window stays on its current page.
        if (parameters == null || parameters.Count == 0)
            return;

        _backupProgressView ??= new BackupProgressView();
        UpdateSidebarForService(BackupServiceType.Email);
        // The multi-account mode is read from the settings at call time, so a change takes effect
        // on the next run.
        MultiBackupMode mode = AppSettingsService.Instance.Current.MultiAccountBackupMode;
        _backupProgressView.StartMultipleBackup(parameters, mode);
        _activeTag = "Backup";
        SetActiveNav("Backup");
        UpdatePageHeader("Backup");
        UpdateBackButtonVisibility();
        MainContentHost.Content = _backupProgressView;
    }

    /// <summary>Returns the HomeView, creating it on first use.</summary>
    public HomeView GetHomeView() => GetOrCreateHomeView();

    /// <summary>
    /// The button's Tag string is the navigation key. Senders that are not Buttons, or whose Tag is
    /// not a string, are ignored.
    /// </summary>
    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tag)
            NavigateTo(tag);
    }

    /// <summary>
    /// Records the back targets first, then updates tag, highlight, header and back button, and
    /// only then swaps the content. For an unknown tag the active tag still changes and the back
    /// button hides, but the header and content stay as they were.
    /// </summary>
    private void NavigateTo(string tag)
    {
        // Example: going from "DriveSelectItems" to Settings stores "DriveSelectItems". Navigating
        // to Settings again while already there keeps the earlier target.
        if (tag == "Settings" && _activeTag != "Settings")
        {
            _settingsBackTargetTag = string.IsNullOrWhiteSpace(_activeTag) ? "Home" : _activeTag;
        }
        // Example: on "Help", opening About stores "Help", so Back from About returns to Help
        // rather than to the page before it.
        if ((tag == "Help" || tag == "About") && _activeTag != tag)
        {
            _infoBackTargetTag = string.IsNullOrWhiteSpace(_activeTag) ? "Home" : _activeTag;
        }

        _activeTag = tag;
        // This highlight uses the service context from before the switch. Cases that call
        // UpdateSidebarForService apply it again with the new service.
        SetActiveNav(tag);
        UpdatePageHeader(tag);
        UpdateBackButtonVisibility();

        switch (tag)
        {
            case "Home":
                _homeView = GetOrCreateHomeView();
                // Home always resets the home view to its welcome state, while other cases keep
                // the position the home view was in.
                _homeView.ResetToWelcome();
                MainContentHost.Content = _homeView;
                break;

            case "Services":
                // Clears the service context, so a following Reports or Settings click redirects
                // to Home.
                UpdateSidebarForService(BackupServiceType.None);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowServicesPage();
                break;

            case "EmailAccounts":
                UpdateSidebarForService(BackupServiceType.Email);
                _emailAccountsView ??= new EmailAccountsView();
                MainContentHost.Content = _emailAccountsView;
                break;

            case "SelectFolders":
                UpdateSidebarForService(BackupServiceType.Email);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ScrollToFolders();
                break;

            case "BackupOptions":
                UpdateSidebarForService(BackupServiceType.Email);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ScrollToBackupOptions();
                break;

            case "Backup":
                UpdateSidebarForService(BackupServiceType.Email);
                _backupProgressView ??= new BackupProgressView();
                // While a backup runs the view is left untouched. Otherwise the home view pushes
                // its configuration into the progress view, but only when the home view exists and
                // the progress view already has a configuration; in every other case the progress
                // view just refreshes its display.
                if (!_backupProgressView.IsBackupInProgress)
                {
                    if (_homeView != null && _backupProgressView.HasConfiguration)
                        _homeView.SyncBackupConfiguration(_backupProgressView);
                    else
                        _backupProgressView.RefreshDisplay();
                }
                MainContentHost.Content = _backupProgressView;
                break;

            case "ContactBackup":
                UpdateSidebarForService(BackupServiceType.Contacts);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowContactBackupService();
                break;

            case "ContactSelectItems":
                UpdateSidebarForService(BackupServiceType.Contacts);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowContactSelectItems();
                break;

            case "ContactBackupRun":
                UpdateSidebarForService(BackupServiceType.Contacts);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowContactBackupPage();
                break;

            case "DriveBackup":
                UpdateSidebarForService(BackupServiceType.Drive);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowDriveBackupService();
                break;

            case "DriveSelectItems":
                UpdateSidebarForService(BackupServiceType.Drive);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowDriveSelectItems();
                break;

            case "DriveBackupRun":
                UpdateSidebarForService(BackupServiceType.Drive);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowDriveBackupPage();
                break;

            case "CalendarBackup":
                UpdateSidebarForService(BackupServiceType.Calendar);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowCalendarBackupService();
                break;

            case "CalendarSelectItems":
                UpdateSidebarForService(BackupServiceType.Calendar);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowCalendarSelectItems();
                break;

            case "CalendarBackupRun":
                UpdateSidebarForService(BackupServiceType.Calendar);
                _homeView = GetOrCreateHomeView();
                MainContentHost.Content = _homeView;
                _homeView.ShowCalendarBackupPage();
                break;

            case "Reports":
                // With no service context this calls NavigateTo("Home"), which overwrites the tag,
                // header and highlight already set for Reports. Example: Services, then Reports,
                // ends on Home.
                if (!TryGetActiveServiceContext(out var reportsService))
                {
                    NavigateTo("Home");
                    break;
                }

                // A new ReportsView is built for the current service on every visit, so it
                // reflects a changed service context.
                MainContentHost.Content = new ReportsView(reportsService);
                break;

            case "Settings":
                // The Settings back target has already been recorded before this check, even when
                // the redirect to Home is taken.
                if (!TryGetActiveServiceContext(out var settingsService))
                {
                    NavigateTo("Home");
                    break;
                }

                MainContentHost.Content = new SettingsView(settingsService);
                break;

            case "Help":
                // Help and About are cached like the other views and do not depend on the service
                // context.
                _helpView ??= new HelpView();
                MainContentHost.Content = _helpView;
                break;

            case "About":
                _aboutView ??= new AboutView();
                MainContentHost.Content = _aboutView;
                break;
        }
    }

    /// <summary>
    /// The BackupServiceChanged subscription is made only when the view is created, so the handler
    /// is attached once.
    /// </summary>
    private HomeView GetOrCreateHomeView()
    {
        if (_homeView == null)
        {
            _homeView = new HomeView();
            _homeView.BackupServiceChanged += HomeView_BackupServiceChanged;
        }
        return _homeView;
    }

    /// <summary>
    /// Lets the home view change the service context itself; only the sidebar is updated, and the
    /// active tag and content stay as they are.
    /// </summary>
    private void HomeView_BackupServiceChanged(object? sender, BackupServiceChangedEventArgs e)
    {
        UpdateSidebarForService(e.Service);
    }

    /// <summary>
    /// Stores the service first, because both the label update and the highlight read
    /// _currentBackupService.
    /// </summary>
    private void UpdateSidebarForService(BackupServiceType service)
    {
        _currentBackupService = service;
        UpdateServiceContextButtonText();
        SetActiveNav(_activeTag);
    }

    private bool TryGetActiveServiceContext(out BackupServiceType service)
    {
        service = _currentBackupService;
        // Returns false only for None, and the out value is always the current service.
        return service != BackupServiceType.None;
    }

    private void UpdateServiceContextButtonText()
    {
        // With a service set, the labels take that service's name as a prefix; a name N gives "N
        // Reports" and "N Settings". Without one, plain labels are used.
        var serviceName = BackupServiceLabels.GetServiceName(_currentBackupService);
        if (_currentBackupService == BackupServiceType.None)
        {
            TbReportsNavText.Text = "Reports";
            TbSettingsNavText.Text = "Settings";
            BtnReports.ToolTip = "Reports";
            BtnSettings.ToolTip = "Settings";
            return;
        }
        TbReportsNavText.Text = $"{serviceName} Reports";
        TbSettingsNavText.Text = $"{serviceName} Settings";
        BtnReports.ToolTip = $"{serviceName} Reports - view history and results for this service.";
        BtnSettings.ToolTip = $"{serviceName} Settings - configure defaults for this service.";
    }

    private void SetActiveNav(string activeTag)
    {
        // The lambda lets the navigation state resolve styles from this window's resources.
        // FindResource throws when a key is not found.
        _sidebarNavigation.Apply(_currentBackupService, activeTag, key => (Style)FindResource(key));
    }

    /// <summary>
    /// Tags with no case leave the previous title and subtitle in place.
    /// </summary>
    private void UpdatePageHeader(string tag)
    {
        switch (tag)
        {
            case "Home":
                TbPageTitle.Text = "Welcome to Gmail Backup Tool";
                TbPageSubtitle.Text = "Manage and monitor your Gmail backups from one place.";
                break;
            case "EmailAccounts":
                TbPageTitle.Text = "Email Accounts";
                TbPageSubtitle.Text = "Manage your saved Gmail email accounts.";
                break;
            case "Services":
                TbPageTitle.Text = "Services";
                TbPageSubtitle.Text = "Choose which Google service you want to back up.";
                break;
            case "SelectFolders":
                TbPageTitle.Text = "Select Folders";
                TbPageSubtitle.Text = "Choose which mailbox folders to include in your backup.";
                break;
            case "BackupOptions":
                TbPageTitle.Text = "Backup Options";
                TbPageSubtitle.Text = "Configure output format, destination path, and filters.";
                break;
            case "Backup":
                TbPageTitle.Text = "Backup";
                TbPageSubtitle.Text = "Run and monitor your email backup job.";
                break;
            case "ContactBackup":
                TbPageTitle.Text = "Contact Backup";
                TbPageSubtitle.Text = "Export Google Contacts for the selected Gmail account.";
                break;
            case "ContactSelectItems":
                TbPageTitle.Text = "Select Items";
                TbPageSubtitle.Text = "Choose Google Contacts categories and labels to include.";
                break;
            case "ContactBackupRun":
                TbPageTitle.Text = "Backup";
                TbPageSubtitle.Text = "Choose contact export format and destination.";
                break;
            case "DriveBackup":
                TbPageTitle.Text = "Drive Backup";
                TbPageSubtitle.Text = "Download Drive files and export Google-native documents.";
                break;
            case "DriveSelectItems":
                TbPageTitle.Text = "Select Items";
                TbPageSubtitle.Text = "Choose Drive areas and file types to include in your backup.";
                break;
            case "DriveBackupRun":
                TbPageTitle.Text = "Backup";
                TbPageSubtitle.Text = "Choose destination path and run the Drive backup.";
                break;
            case "CalendarBackup":
                TbPageTitle.Text = "Calendar Backup";
                TbPageSubtitle.Text = "Export Google Calendar events for the selected account.";
                break;
            case "CalendarSelectItems":
                TbPageTitle.Text = "Select Items";
                TbPageSubtitle.Text = "Choose which calendars to include in your backup.";
                break;
            case "CalendarBackupRun":
                TbPageTitle.Text = "Backup";
                TbPageSubtitle.Text = "Choose export format, date range, and destination.";
                break;
            case "Reports":
                // Runs before NavigateTo's Reports redirect check. When that redirect happens, the
                // Home header overwrites this title.
                TbPageTitle.Text = $"{BackupServiceLabels.GetServiceName(_currentBackupService)} Reports";
                TbPageSubtitle.Text = "View backup history, statistics, and job results for the selected service.";
                break;
            case "Settings":
                TbPageTitle.Text = $"{BackupServiceLabels.GetServiceName(_currentBackupService)} Settings";
                TbPageSubtitle.Text = "Configure defaults for the selected Google backup service.";
                break;
            case "Help":
                TbPageTitle.Text = "Help";
                TbPageSubtitle.Text = "Documentation, FAQs, and Gmail setup guides.";
                break;
            case "About":
                TbPageTitle.Text = "About Us";
                TbPageSubtitle.Text = "Version information, credits, and license.";
                break;
        }
    }

    private void UpdateBackButtonVisibility()
    {
        // Guards against a missing named element; the constructor calls this only after
        // InitializeComponent.
        if (BtnTitleBack == null)
            return;
        // Only Backup, Settings, Help and About show the back button; every other page collapses
        // it.
        bool visible = _activeTag == "Backup" || _activeTag == "Settings" || _activeTag == "Help" || _activeTag == "About";
        BtnTitleBack.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BtnTitleBack_Click(object sender, RoutedEventArgs e)
    {
        if (_activeTag == "Backup")
        {
            // Back from Backup always goes to BackupOptions, whatever page led to Backup.
            NavigateTo("BackupOptions");
            return;
        }

        if (_activeTag == "Settings")
        {
            // A blank stored target falls back to Home.
            NavigateTo(string.IsNullOrWhiteSpace(_settingsBackTargetTag) ? "Home" : _settingsBackTargetTag);
            return;
        }

        if (_activeTag == "Help" || _activeTag == "About")
        {
            // Any other active tag makes the back button do nothing, which matches it being hidden
            // on those pages.
            NavigateTo(string.IsNullOrWhiteSpace(_infoBackTargetTag) ? "Home" : _infoBackTargetTag);
        }
    }

    private void BtnBuyNow_Click(object sender, RoutedEventArgs e)
    {
        PurchaseLinks.OpenPurchaseWebsite();
    }

    private void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        // A fresh LicenseService is created for each click and handed to ShowActivation.
        var licService = new LicenseService();
        ShowActivation(licService);
    }

    private void BtnHelpTop_Click(object sender, RoutedEventArgs e)
    {
        NavigateTo("Help");
    }
}
