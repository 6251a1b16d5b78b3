/*
 * Holds the settings for a contact export and a per-item summary row with a check state and a
 * formatted count; neither type contains any logic beyond that label.
 */
using System.Collections.Generic;

namespace GmailBackupTool.Core.GoogleApis
{
    public class ContactBackupOptions
    {
        public string AccountEmail { get; set; }
        public string DestinationPath { get; set; }
        public bool IncludeAllContacts { get; set; } = true;
        public List<string> SelectedContactItemIds { get; set; } = new List<string>();
        public bool IncludeOtherContacts { get; set; }
        public string PersonFields { get; set; }
        public string ExportFormat { get; set; } = "VCF";
    }

    public class ContactBackupItemSummary
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public int Count { get; set; }
        public bool IsChecked { get; set; }

        /// <summary>
        /// Zero and negative counts both read "0 contacts"; otherwise N0 adds group separators, so
        /// 1234 becomes "1,234 contacts" under an English culture.
        /// </summary>
        public string CountLabel => Count <= 0 ? "0 contacts" : $"{Count:N0} contacts";

        public string GroupResourceName { get; set; }

        public bool IsUserLabel { get; set; }
    }
}
