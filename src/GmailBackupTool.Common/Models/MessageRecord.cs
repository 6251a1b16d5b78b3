using System;

namespace GmailBackupTool.Common.Models
{
    // Tracks emails already backed up — core of duplicate-skip feature
    public class MessageRecord
    {
        public string AccountId { get; set; }
        public string FolderId { get; set; }
        /// <summary>
        /// A UID only identifies a message together with AccountId and FolderId, because IMAP UIDs
        /// are unique per mailbox.
        /// </summary>
        public uint Uid { get; set; }
        public string MessageId { get; set; }    // RFC 2822 Message-ID header
        public string Subject { get; set; }
        public string FromAddress { get; set; }
        public DateTime DateSent { get; set; }
        public string FilePath { get; set; }     // .eml on disk
        public string FileHash { get; set; }     // SHA256 — for integrity verification
        public long SizeBytes { get; set; }
    }
}
