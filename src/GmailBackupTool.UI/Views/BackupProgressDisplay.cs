/*
 * Bindable display models for backup progress. Per-folder rows carry preset text and bar width,
 * while per-account tiles derive their colours, percent text and bar width from settable status
 * fields.
 */
namespace GmailBackupTool.UI.Views
{
    /// <summary>
    /// Display model: one folder's backup progress.
    /// </summary>
    public class FolderProgressItem
    {
        public string FolderName { get; set; }
        public string ProgressText { get; set; }
        public double BarWidth { get; set; }
    }

    /// <summary>
    /// Display model: one Gmail account's backup progress tile.
    /// </summary>
    public class AccountProgressItem
    {
        private const double MaxBarWidth = 110.0;

        public string Email { get; set; }
        public string Status { get; set; } = "Pending";
        public string StatusColorHex { get; set; } = "#FF9E9E9E";
        public string StatusMessage { get; set; } = "Waiting...";
        public int PercentComplete { get; set; }

        public System.Windows.Media.Color StatusColorMedia
        {
            get
            {
                try
                {
                    // A null or unparsable hex string lands in the catch and shows gray.
                    return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StatusColorHex);
                }
                catch
                {
                    return System.Windows.Media.Colors.Gray;
                }
            }
        }

        public System.Windows.Media.Color ChipColorMedia
        {
            get
            {
                System.Windows.Media.Color baseColor = StatusColorMedia;
                // Keeps the status hue but sets alpha to 200 of 255, so the chip is slightly
                // translucent.
                return System.Windows.Media.Color.FromArgb(200, baseColor.R, baseColor.G, baseColor.B);
            }
        }

        /// <summary>
        /// While Pending, a dash shows whatever PercentComplete holds.
        /// </summary>
        public string PercentText => Status == "Pending" ? "—" : $"{PercentComplete}%";

        /// <summary>
        /// For example, 45% gives 110 × 45 / 100 = 49.5. There is no clamping, so values outside
        /// 0–100 give widths outside 0–110.
        /// </summary>
        public double BarWidth => MaxBarWidth * PercentComplete / 100.0;
    }
}
