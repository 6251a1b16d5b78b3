using System;
using System.Diagnostics;

namespace GmailBackupTool.Common.Helpers
{
    /// <summary>
    /// Opens the app's help pages in the user's browser.
    /// Centralised here so every entry point hits the same URL.
    /// </summary>
    public static class AppLinks
    {
        public const string WebsiteUrl = "https://selnoto.com";
        public const string HelpUrl = WebsiteUrl + "/help";

        public static bool OpenHelp() => OpenUrl(HelpUrl);
        public static bool OpenWebsite() => OpenUrl(WebsiteUrl);

        /// <summary>
        /// Shell execution lets the OS open the URL in the default handler. Any failure is logged
        /// and returned as false rather than thrown.
        /// </summary>
        public static bool OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Failed to open URL: {url}", ex);
                return false;
            }
        }
    }
}
