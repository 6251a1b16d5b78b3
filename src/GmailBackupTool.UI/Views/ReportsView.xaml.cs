/*
 * Shows the backup history for one service type. Up to 50 recent jobs for the service's key are
 * loaded from DatabaseService and mapped to display-ready ReportItem rows. Those rows feed the
 * summary counters and either the list or an empty-state panel. Header texts are set in the
 * constructor from the service name and item label. The first Loaded event triggers a load and the
 * Refresh button triggers more, and the database service is disposed when the control unloads.
 * Status colours come from frozen brushes shared by every row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Storage;
using GmailBackupTool.UI.Navigation;

namespace GmailBackupTool.UI.Views
{
    /// <summary>
    /// Row for binding with preformatted strings; RawItemCount keeps the numeric count so ApplyToUI
    /// can sum it without parsing the "N0" text.
    /// </summary>
    public class ReportItem
    {
        public string Account        { get; set; }
        public string Date           { get; set; }
        public string Format         { get; set; }
        public string ItemCount      { get; set; }
        public string Duration       { get; set; }
        public string Status         { get; set; }
        public Brush  StatusBackground { get; set; }
        public Brush  StatusForeground { get; set; }
        internal int  RawItemCount   { get; set; }
    }

    public partial class ReportsView : UserControl
    {
        private readonly DatabaseService _db;
        private readonly BackupServiceType _service;

        public ReportsView() : this(BackupServiceType.Email)
        {
        }

        public ReportsView(BackupServiceType service)
        {
            // The enum's default value is treated as Email, the same rule GetServiceTypeKey
            // applies.
            _service = service == default ? BackupServiceType.Email : service;
            InitializeComponent();
            ApplyServiceText();
            _db = new DatabaseService();
            Loaded += OnLoaded;
            // _db is created once per instance and disposed here; because OnLoaded detaches
            // itself, a control that is unloaded and shown again does not reload on its own.
            Unloaded += (s, e) => _db?.Dispose();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Detaching makes the automatic load happen only for the first Loaded event.
            Loaded -= OnLoaded;
            await LoadReportsAsync();
        }

        private async void BtnRefreshReports_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button stops overlapping loads, and finally re-enables it however the
            // load ends.
            BtnRefreshReports.IsEnabled = false;
            try   { await LoadReportsAsync(); }
            finally { BtnRefreshReports.IsEnabled = true; }
        }

        private async Task LoadReportsAsync()
        {
            List<ReportItem> items;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which ApplyToUI needs because it
                // writes to controls.
                var jobs = await _db.GetRecentJobsAsync(50, GetServiceTypeKey(_service))
                                    .ConfigureAwait(true);
                // Account falls back from email to id to a dash, and Format prefers the
                // OutputFormat text over the SaveFormat enum name.
                items = jobs.Select(j => new ReportItem
                {
                    Account      = j.AccountEmail ?? j.AccountId ?? "—",
                    Date         = j.StartedAt.ToLocalTime().ToString("dd MMM yyyy  HH:mm"),
                    Format       = string.IsNullOrWhiteSpace(j.OutputFormat)
                                       ? j.SaveFormat.ToString()
                                       : j.OutputFormat,
                    RawItemCount = j.EmailsProcessed,
                    ItemCount    = j.EmailsProcessed.ToString("N0"),
                    Duration     = FormatDuration(j.StartedAt, j.CompletedAt),
                    Status       = FormatStatus(j.Status),
                    StatusBackground = GetStatusBackground(j.Status),
                    StatusForeground = GetStatusForeground(j.Status),
                }).ToList();
            }
            catch (Exception ex)
            {
                // On failure an empty list is applied, so the counters show zero and the
                // empty-state panel appears.
                items = new List<ReportItem>();
                MessageBox.Show($"Could not load backup history:\n{ex.Message}",
                                "Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            ApplyToUI(items);
        }

        private void ApplyServiceText()
        {
            var service = BackupServiceLabels.GetServiceName(_service);
            var itemLabel = GetItemLabel(_service);
            TbReportsTitle.Text = $"{service} Backup History";
            TbItemsTotalLabel.Text = $"{itemLabel} Backed Up";
            TbItemsColumnHeader.Text = itemLabel;
            TbEmptyStateTitle.Text = $"No {service.ToLowerInvariant()} backup history yet.";
        }

        private void ApplyToUI(List<ReportItem> items)
        {
            // These counts compare the strings produced by FormatStatus, so the two must stay in
            // sync; Cancelled counts as failed, while Running, Interrupted and Pending count as
            // neither.
            int completed = items.Count(r => r.Status == "Completed");
            int failed    = items.Count(r => r.Status == "Failed" || r.Status == "Cancelled");
            int totalEm   = 0;
            foreach (var r in items) totalEm += r.RawItemCount;

            TbTotalBackups.Text = items.Count.ToString();
            TbSuccessful.Text   = completed.ToString();
            TbFailed.Text       = failed.ToString();
            TbItemsTotal.Text   = totalEm.ToString("N0");

            // On an empty result the list is only hidden, and its previous ItemsSource stays
            // assigned out of view.
            if (items.Count == 0)
            {
                ReportsEmptyState.Visibility = Visibility.Visible;
                ReportsList.Visibility       = Visibility.Collapsed;
                return;
            }

            ReportsEmptyState.Visibility = Visibility.Collapsed;
            ReportsList.Visibility       = Visibility.Visible;
            ReportsList.ItemsSource      = items;
        }

        /// <summary>
        /// Any status not listed here is shown as "Pending".
        /// </summary>
        private static string FormatStatus(BackupStatus status) => status switch
        {
            BackupStatus.Completed   => "Completed",
            BackupStatus.Failed      => "Failed",
            BackupStatus.Cancelled   => "Cancelled",
            BackupStatus.Running     => "Running",
            BackupStatus.Interrupted => "Interrupted",
            _                        => "Pending"
        };

        private static string GetItemLabel(BackupServiceType service) => service switch
        {
            BackupServiceType.Contacts => "Contacts",
            BackupServiceType.Drive => "Files",
            BackupServiceType.Calendar => "Events",
            _ => "Emails"
        };

        /// <summary>
        /// The key is the enum name as text, e.g. Drive gives "Drive".
        /// </summary>
        private static string GetServiceTypeKey(BackupServiceType service)
            => service == default ? BackupServiceType.Email.ToString() : service.ToString();

        /// <summary>
        /// Truncates rather than rounds, e.g. 45.9 s gives "45s", 125 s gives "2m 5s" and 3725 s
        /// gives "1h 2m", so seconds are dropped from the hour onward; an unfinished job shows a
        /// dash.
        /// </summary>
        private static string FormatDuration(DateTime started, DateTime? completed)
        {
            if (completed == null) return "—";
            var span = completed.Value - started;
            if (span.TotalSeconds < 60)  return $"{(int)span.TotalSeconds}s";
            if (span.TotalMinutes < 60)  return $"{(int)span.TotalMinutes}m {span.Seconds}s";
            return $"{(int)span.TotalHours}h {span.Minutes}m";
        }

        /// <summary>
        /// Interrupted and Pending share the default colours; only the four listed statuses get
        /// their own.
        /// </summary>
        private static Brush GetStatusBackground(BackupStatus status) => status switch
        {
            BackupStatus.Completed => BrushCache.CompletedBg,
            BackupStatus.Failed    => BrushCache.FailedBg,
            BackupStatus.Cancelled => BrushCache.CancelledBg,
            BackupStatus.Running   => BrushCache.RunningBg,
            _                      => BrushCache.DefaultBg
        };

        private static Brush GetStatusForeground(BackupStatus status) => status switch
        {
            BackupStatus.Completed => BrushCache.CompletedFg,
            BackupStatus.Failed    => BrushCache.FailedFg,
            BackupStatus.Cancelled => BrushCache.CancelledFg,
            BackupStatus.Running   => BrushCache.RunningFg,
            _                      => BrushCache.DefaultFg
        };

        /// <summary>
        /// Each brush is created and frozen once, on first use of this class; frozen brushes cannot
        /// be changed, so one instance can be shared by every row.
        /// </summary>
        private static class BrushCache
        {
            private static Brush Frozen(byte r, byte g, byte b)
            {
                var b2 = new SolidColorBrush(Color.FromRgb(r, g, b));
                b2.Freeze();
                return b2;
            }

            public static readonly Brush CompletedBg = Frozen(0xD4, 0xED, 0xDA);
            public static readonly Brush FailedBg    = Frozen(0xF8, 0xD7, 0xDA);
            public static readonly Brush CancelledBg = Frozen(0xFF, 0xF3, 0xCD);
            public static readonly Brush RunningBg   = Frozen(0xD1, 0xEC, 0xF1);
            public static readonly Brush DefaultBg   = Frozen(0xE2, 0xE3, 0xE5);

            public static readonly Brush CompletedFg = Frozen(0x15, 0x55, 0x24);
            public static readonly Brush FailedFg    = Frozen(0x72, 0x1C, 0x24);
            public static readonly Brush CancelledFg = Frozen(0x85, 0x60, 0x04);
            public static readonly Brush RunningFg   = Frozen(0x0C, 0x52, 0x60);
            public static readonly Brush DefaultFg   = Frozen(0x38, 0x38, 0x3C);
        }
    }
}
