/*
 * Carries every choice for one email backup run: account, IMAP connection, folders, optional date
 * range, output, and processing flags. The two validity properties check only the date range and
 * whether a destination was entered, not the connection or the folders.
 */
using System;
using System.Collections.Generic;

namespace GmailBackupTool.Common.Models
{
    public class BackupOptions
    {
        // Email account
        public string AccountId { get; set; }
        public string Email { get; set; }

        // Connection
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public ImapAuthMode AuthMode { get; set; }

        // Folders — FolderPath strings e.g. "INBOX", "Sent", "Folders/MyLabel"
        public List<string> SelectedFolders { get; set; } = new List<string>();

        // Date range
        public bool UseDateRange { get; set; } = false;
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }

        // Output
        public ExportFormat SaveFormat { get; set; }
        public string DestinationPath { get; set; }   // "storage/Account.pst"
        public bool SplitPst { get; set; } = false;
        public int SplitSizeGb { get; set; } = 2;

        // Options
        public bool SkipDuplicates { get; set; } = true;
        public bool UseCompression { get; set; } = false;
        public bool UseEncryption { get; set; } = false;
        public bool VerifyIntegrity { get; set; } = true;

        // Full Mailbox Export
        public bool FullMailboxExport { get; set; } = false;

        // Incremental Sync
        public bool IncrementalSync { get; set; } = true;

        /// <summary>
        /// Always valid when the range is off. When it is on, both ends must be set and From may
        /// equal To, so From later than To is invalid.
        /// </summary>
        public bool IsDateRangeValid =>
            !UseDateRange || (DateFrom.HasValue && DateTo.HasValue && DateFrom <= DateTo);

        public bool IsDestinationValid =>
            !string.IsNullOrWhiteSpace(DestinationPath);
    }
}
