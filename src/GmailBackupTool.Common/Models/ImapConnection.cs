/*
 * Enumerations for IMAP transport security, login method and connection-test progress.
 */
namespace GmailBackupTool.Common.Models
{
    public enum SslMode { SslOnConnect, StartTls, None }
    public enum ImapAuthMode { Password, OAuth2 }
    public enum ConnectionStatus { NotTested, Testing, Connected, Failed }
}
