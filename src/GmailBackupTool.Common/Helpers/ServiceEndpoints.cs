using System;

namespace GmailBackupTool.Common.Helpers
{
    /// <summary>
    /// The one place where the hosts the program talks to can be pointed elsewhere (e.g. at a
    /// local stand-in) through environment variables. Unset, the real hosts are used.
    /// </summary>
    public static class ServiceEndpoints
    {
        public const string GoogleBaseUrlVariable = "GMAILBACKUP_GOOGLE_BASE_URL";
        public const string LicenseServerUrlVariable = "GMAILBACKUP_LICENSE_SERVER_URL";
        public const string GmailImapVariable = "GMAILBACKUP_GMAIL_IMAP";

        private const string GmailImapHostDefault = "imap.gmail.com";
        private const int GmailImapPortDefault = 993;

        /// <summary>A Google endpoint (accounts, oauth2, www, people hosts), rebased when configured.</summary>
        public static string Google(string url) => Rebase(url, GoogleBaseUrlVariable);

        /// <summary>A licence-server endpoint, rebased when configured.</summary>
        public static string LicenseServer(string url) => Rebase(url, LicenseServerUrlVariable);

        /// <summary>
        /// Reads GMAILBACKUP_GMAIL_IMAP as "host:port" or as "host", on every access. For example,
        /// "localhost:1143" gives "localhost".
        /// </summary>
        public static string GmailImapHost
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(GmailImapVariable);
                if (string.IsNullOrWhiteSpace(value)) return GmailImapHostDefault;
                int colon = value.LastIndexOf(':');
                // colon > 0 means a value starting with ':' is returned whole. When a colon is
                // present, the host part is not trimmed.
                return colon > 0 ? value.Substring(0, colon) : value.Trim();
            }
        }

        /// <summary>
        /// "localhost:1143" gives 1143. An unset variable, no colon, or a non-numeric port gives
        /// 993.
        /// </summary>
        public static int GmailImapPort
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(GmailImapVariable);
                int colon = value?.LastIndexOf(':') ?? -1;
                return colon > 0 && int.TryParse(value.Substring(colon + 1), out int port)
                    ? port
                    : GmailImapPortDefault;
            }
        }

        private static string Rebase(string url, string variable)
        {
            string baseUrl = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrWhiteSpace(baseUrl)) return url;
            int hostStart = url.IndexOf("://", StringComparison.Ordinal) + 3;
            int pathStart = url.IndexOf('/', hostStart);
            return baseUrl.TrimEnd('/') + (pathStart < 0 ? string.Empty : url.Substring(pathStart));
        }
    }
}
