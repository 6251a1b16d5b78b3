/*
 * Describes an IMAP provider preset: host, a port of 993 with SSL by default, whether an app
 * password is needed, and hint text for the user.
 */
namespace GmailBackupTool.Common.Helpers
{
    public class ImapProviderConfig
    {
        public string ProviderId { get; set; }
        public string DisplayName { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public bool RequiresAppPassword { get; set; }
        public string AppPasswordHint { get; set; }
        public string EnableImapHint { get; set; }
    }
}
