using System;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using GmailBackupTool.Common.Helpers;

namespace GmailBackupTool.IMAP
{
    /// <summary>
    /// IMAP provider auto-detection.
    /// Matches an email domain to a known provider's IMAP/SMTP settings and the extra parameters it needs.
    /// Uses the Common layer's provider table as its source; this class exposes shortcuts for the IMAP backup/restore logic.
    /// </summary>
    public static class ProviderAutoDetect
    {
        /// <summary>
        /// Detects the IMAP provider settings from an email address (delegates to ProviderConfig).
        /// </summary>
        /// <param name="email">The user's email address</param>
        /// <returns>The matching provider settings; null when none matches (the provider is unknown and the caller should use defaults)</returns>
        public static ImapProviderConfig DetectFromEmail(string email)
            => ProviderConfig.DetectFromEmail(email);

        /// <summary>
        /// Gets the IMAP settings of a provider id (delegates to ProviderConfig).
        /// </summary>
        /// <param name="providerId">Provider id (gmail / outlook / qq / 163 / ...)</param>
        /// <returns>The matching settings, or null when there are none</returns>
        public static ImapProviderConfig GetById(string providerId)
            => ProviderConfig.GetById(providerId);

        /// <summary>
        /// Gets the delay (milliseconds) to wait after folder operations, by IMAP server address.
        /// Providers refresh their server index after a folder rename/create at different speeds;
        /// without enough delay, the following operations (STATUS/FETCH) fail.
        /// </summary>
        /// <param name="imapHost">IMAP server address (e.g. imap.gmail.com)</param>
        /// <returns>Delay in milliseconds (1000 ms by default, adjusted per provider)</returns>
        public static int GetAppendDelayMs(string imapHost)
        {
            // Blank or null hosts get the same 1000 ms as an unrecognised host.
            if (string.IsNullOrWhiteSpace(imapHost))
                return 1000;

            // Host names are case-insensitive. Lowercasing with the invariant culture lets the
            // literal checks below match any casing.
            var host = imapHost.ToLowerInvariant();

            // Substring checks are tried in order and the first match wins. Any host merely
            // containing the text also matches. Put a new, more specific entry above any broader
            // text that would also contain it.
            if (host.Contains("gmail.com") || host.Contains("googlemail.com"))
                return 8000;
            if (host.Contains("outlook.office365.com") || host.Contains("outlook.com"))
                return 2000;
            // "yahoo." already covers "yahoo.com" and any other Yahoo country domain.
            if (host.Contains("yahoo.com") || host.Contains("yahoo."))
                return 40000;
            if (host.Contains("mail.me.com") || host.Contains("icloud.com"))
                return 5000;
            if (host.Contains("aol.com"))
                return 40000;
            if (host.Contains("zoho.com") || host.Contains("zoho.eu"))
                return 2000;
            if (host.Contains("fastmail.com"))
                return 1000;
            if (host.Contains("yandex.com") || host.Contains("yandex.ru"))
                return 1000;
            if (host.Contains("mail.ru"))
                return 2000;
            // This is an exact comparison, so only the literal loopback address gets the short
            // delay; "localhost" falls through to the default.
            if (host == "127.0.0.1")
                return 500;

            // No match: the default
            return 1000;
        }

        /// <summary>
        /// Gets the operation timeout (seconds) by IMAP server address.
        /// </summary>
        /// <param name="imapHost">IMAP server address</param>
        /// <returns>Operation timeout in seconds (30 by default)</returns>
        public static int GetTimeoutSeconds(string imapHost)
        {
            // Blank or null hosts get the same 30 s as an unrecognised host.
            if (string.IsNullOrWhiteSpace(imapHost))
                return 30;

            var host = imapHost.ToLowerInvariant();

            // This is an exact match on the literal loopback address; it is checked first so a
            // local test server always gets the short timeout.
            if (host == "127.0.0.1")
                return 10;
            // This is a substring match, so subdomains such as imap.qq.com also get the longer
            // timeout.
            if (host.Contains("qq.com") || host.Contains("163.com") || host.Contains("126.com"))
                return 45;

            return 30;
        }

        /// <summary>
        /// Whether an app-specific password is needed (delegates to ProviderConfig).
        /// </summary>
        /// <param name="email">Email address</param>
        /// <returns>true when the provider needs an app-specific password instead of the main password</returns>
        public static bool RequiresAppPassword(string email)
            => DetectFromEmail(email)?.RequiresAppPassword ?? false;

        /// <summary>
        /// Gets the app-specific password hint (delegates to ProviderConfig).
        /// </summary>
        public static string GetAppPasswordHint(string email)
            => DetectFromEmail(email)?.AppPasswordHint ?? "";

        /// <summary>
        /// Gets the hint for enabling IMAP (delegates to ProviderConfig).
        /// </summary>
        public static string GetEnableImapHint(string email)
            => DetectFromEmail(email)?.EnableImapHint ?? "";
    }

    /// <summary>
    /// Gmail IMAP default settings.
    /// </summary>
    internal static class GoogleOAuthConstants
    {
        /// <summary>Gmail IMAP default server address</summary>
        public const string ImapHost = "imap.gmail.com";

        /// <summary>Gmail IMAP default port (SSL/TLS)</summary>
        public const int ImapPort = 993;

        /// <summary>Whether SSL/TLS is on by default</summary>
        public const bool UseSsl = true;
    }
}
