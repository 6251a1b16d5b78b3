using System.Collections.Generic;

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
}
