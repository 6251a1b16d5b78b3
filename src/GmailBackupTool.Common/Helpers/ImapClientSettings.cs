/*
 * Holds process-wide IMAP client options that anyone can read or set, starting with invalid
 * certificates rejected and a 120-second timeout.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace GmailBackupTool.Common.Helpers
{
    public static class ImapClientSettings
    {
        public static bool AllowInvalidSslCertificates { get; set; } = false;
        public static int TimeoutSeconds { get; set; } = 120;
    }
}
