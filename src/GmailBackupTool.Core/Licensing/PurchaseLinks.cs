/*
 * Holds the fixed purchase address and the prompt texts used for upgrade messages, and opens that
 * address in the system's default browser on request.
 */
using System.Diagnostics;

namespace GmailBackupTool.Core.Licensing
{
    /// <summary>
    /// Purchase URLs for upgrade prompts.
    /// </summary>
    public static class PurchaseLinks
    {
        public const string WebsiteUrl = "https://selnoto.com/buy/gmail-backup";

        public const string PurchasePrompt = "Purchase full version at selnoto.com";

        public const string PurchasePromptWithUrl =
            "Purchase full version: https://selnoto.com/buy/gmail-backup";

        public const string SubscribeMessage = "Subscribe to get full access";

        public static void OpenPurchaseWebsite()
        {
            try
            {
                // Setting UseShellExecute to true lets the operating system hand the address to
                // its registered handler; without it, .NET Core would try to run the URL as an
                // executable and throw.
                Process.Start(new ProcessStartInfo(WebsiteUrl) { UseShellExecute = true });
            }
            catch
            {
                // Browser launch is best-effort only.
            }
        }
    }
}
