/*
 * Per-folder incremental sync record. A LastUid of 0 marks the folder as never synced, and
 * LastSyncDisplay shows the sync time in local time only once a nonzero UID is stored.
 */
using System;

namespace GmailBackupTool.Common.Models
{
    // Tracks incremental sync state — last UID per account/folder
    public class SyncState
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string AccountId { get; set; }
        public string FolderId { get; set; }          // IMAP folder path
        public string FolderPath { get; set; }
        public uint LastUid { get; set; } = 0;
        public DateTime LastSyncAt { get; set; } = DateTime.MinValue;
        public int TotalSynced { get; set; } = 0;
        public string Status { get; set; } = "Idle";

        public bool HasBeenSynced => LastUid != 0;

        public string LastSyncDisplay => HasBeenSynced
            ? $"{LastSyncAt.ToLocalTime():dd MMM yyyy HH:mm}"
            : "Never synced";
    }
}
