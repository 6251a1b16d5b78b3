/*
 * A node in a mailbox folder tree that holds counts and child nodes, with selection and expansion
 * both on by default.
 */
using System.Collections.Generic;

namespace GmailBackupTool.Common.Models
{
    public class FolderItem
    {
        public string FullPath { get; set; }
        public string DisplayName { get; set; }
        public int EmailCount { get; set; } = 0;
        public int NewCount { get; set; } = 0;
        public bool IsSelected { get; set; } = true;
        public bool IsExpanded { get; set; } = true;
        /// <summary>
        /// Also handles a Children list set to null.
        /// </summary>
        public bool HasChildren => Children != null && Children.Count > 0;
        public List<FolderItem> Children { get; set; } = new List<FolderItem>();

        // For incremental sync — last UID we backed up from this folder
        public uint LastSyncedUid { get; set; } = 0;

        /// <summary>
        /// The count is shown only when positive, e.g. "Inbox (12)". A count of zero shows the bare
        /// name.
        /// </summary>
        public string DisplayWithCount =>
            EmailCount > 0 ? $"{DisplayName} ({EmailCount})" : DisplayName;
    }
}
