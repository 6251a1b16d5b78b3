/*
 * Plain settings bag for one account's backup, with defaults of port 993 over SSL, PST format,
 * duplicate skipping on, a split size of 2 and empty collections; HomeView.BuildParams fills it
 * from the email setup form.
 */
using System;
using System.Collections.Generic;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.UI.Views
{
    /// <summary>What the setup screens hand to BackupProgressView for one account's backup.</summary>
    public class BackupParams
    {
        public string Email { get; set; }
        /// <summary>
        /// Null for accounts that sign in with Google; BuildParams sets it only for password
        /// accounts.
        /// </summary>
        public string Password { get; set; }
        public string ImapHost { get; set; }
        public int Port { get; set; } = 993;
        public bool UseSsl { get; set; } = true;
        public ImapAuthMode AuthMode { get; set; }
        public string SaveFormat { get; set; } = "PST";
        public string DestinationPath { get; set; }
        public bool SkipDuplicates { get; set; } = true;
        /// <summary>
        /// Holds folder full paths, which are also the keys of the two dictionaries below.
        /// </summary>
        public List<string> SelectedFolderNames { get; set; } = new List<string>();
        /// <summary>
        /// Covers every loaded folder, not only the selected ones.
        /// </summary>
        public Dictionary<string, int> FolderEmailCounts { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, string> FolderDisplayNames { get; set; } = new Dictionary<string, string>();
        public ExportLayoutMode ExportLayoutMode { get; set; }
        public bool SplitPst { get; set; }
        public int SplitSizeGb { get; set; } = 2;
        public bool UseDateRange { get; set; }
        /// <summary>
        /// Taken straight from the date pickers, so either date can be null even when UseDateRange
        /// is true.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
