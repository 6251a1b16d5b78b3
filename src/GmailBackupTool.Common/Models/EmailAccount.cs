/*
 * Describes a saved IMAP account with connection details, storage path, backup totals and display
 * text. The credential lookup key is the account's Id, a new GUID per instance unless it is
 * overwritten, so changing Id changes which stored credential is used.
 */
using System;

namespace GmailBackupTool.Common.Models
{
    public class EmailAccount
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Email { get; set; }
        public string ProviderId { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public string CredentialKey => Id;  // key into secure store

        // Computed display
        public string ServerDisplay => $"{ImapHost}:{Port}  |  {(UseSsl ? "SSL/TLS" : "STARTTLS")}";

        public string StoragePath { get; set; }
        public DateTime? LastBackupAt { get; set; }
        public int TotalBacked { get; set; }

        /// <summary>
        /// LastBackupAt is formatted as stored, without the local-time conversion used by
        /// BackupJob.
        /// </summary>
        public string LastBackupDisplay => LastBackupAt.HasValue
            ? $"Last backup: {LastBackupAt:dd MMM yyyy  HH:mm}"
            : "Never backed up";
    }
}
