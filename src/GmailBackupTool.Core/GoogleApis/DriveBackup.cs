/*
 * Describes a Drive backup in three parts: options with scope flags, file-type filters, selection
 * ID lists and per-type export format names; a tree of checkable summary items that raises change
 * notifications for a bound view; and a progress snapshot that turns processed and total counts
 * into a clamped percentage. The types do not reference one another, except that items nest their
 * own children.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace GmailBackupTool.Core.GoogleApis
{
    public class DriveBackupOptions
    {
        public string AccountEmail { get; set; }
        public string DestinationPath { get; set; }

        public bool IncludeMyDrive { get; set; } = true;
        public bool IncludeSharedWithMe { get; set; } = false;
        public bool IncludeSharedDrives { get; set; } = false;

        public bool IncludeDocuments { get; set; } = true;
        public bool IncludeSpreadsheets { get; set; } = true;
        public bool IncludePresentations { get; set; } = true;
        public bool IncludeDrawings { get; set; } = true;
        public bool IncludePdfs { get; set; } = true;
        public bool IncludeImages { get; set; } = true;
        public bool IncludeVideos { get; set; } = true;
        public bool IncludeAudio { get; set; } = true;
        public bool IncludeArchives { get; set; } = true;
        public bool IncludeOtherFiles { get; set; } = true;

        public List<string> SelectedDriveFileIds { get; set; } = new List<string>();
        public List<string> SelectedDriveFolderIds { get; set; } = new List<string>();
        public List<string> SelectedSharedDriveIds { get; set; } = new List<string>();

        public bool IncludeStarred { get; set; } = false;
        public bool IncludeTrash { get; set; } = false;

        public string FolderLayout { get; set; } = "Preserve";

        public string DocsExport { get; set; } = "DOCX";
        public string SheetsExport { get; set; } = "XLSX";
        public string SlidesExport { get; set; } = "PPTX";
        public string DrawingsExport { get; set; } = "PNG";
        public string FormsExport { get; set; } = "NONE";
        public string SitesExport { get; set; } = "PDF";

        public bool SkipUnchangedFiles { get; set; } = true;
        public bool KeepDuplicateNames { get; set; } = true;
        public bool CreateManifest { get; set; } = false;
        public bool ExportShortcutsAsText { get; set; } = true;
    }
    public class DriveBackupItemSummary : INotifyPropertyChanged
    {
        private bool _isChecked;
        private List<DriveBackupItemSummary> _children = new List<DriveBackupItemSummary>();

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string TypeLabel { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// Checking an item does not change its Children, so any cascade to the subtree has to be
        /// done by the caller.
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Returning early on an unchanged value means PropertyChanged fires only on a real
                // change, so a listener that writes the same value back does not loop.
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public List<DriveBackupItemSummary> Children
        {
            get => _children;
            // A null assignment is replaced by an empty list, so Children is never null and
            // callers can iterate it without a check.
            set => _children = value ?? new List<DriveBackupItemSummary>();
        }
    }

    public class DriveBackupProgressInfo
    {
        public int TotalFiles { get; set; }
        public int FilesProcessed { get; set; }
        public int FilesExported { get; set; }
        public string CurrentItem { get; set; }
        public string StatusMessage { get; set; }

        public int PercentComplete
        {
            get
            {
                // A zero or negative total yields 0 rather than dividing by zero.
                if (TotalFiles > 0)
                    return Math.Max(0, Math.Min(100, (int)Math.Round((FilesProcessed * 100.0) / TotalFiles)));
                return 0;
            }
        }
    }
}
