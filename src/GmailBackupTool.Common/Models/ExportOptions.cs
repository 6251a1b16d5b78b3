using System.Collections.Generic;

namespace GmailBackupTool.Common.Models
{
    /// <summary>
    /// Folders are identified by FolderPath strings. The keys of FolderDisplayNames and the entries
    /// of SelectedFolderPaths use that same form.
    /// </summary>
    public class ExportOptions
    {
        public ExportLayoutMode LayoutMode { get; set; }
        public string AccountEmail { get; set; }

        /// <summary>Root output folder.</summary>
        public string OutputFolder { get; set; }

        /// <summary>Session folder path for the exported account.</summary>
        public string ExportSessionFolder { get; set; }

        /// <summary>Dictionary mapping FolderPath → display name for PST building.</summary>
        public Dictionary<string, string> FolderDisplayNames { get; set; } = new Dictionary<string, string>();

        /// <summary>FolderPath strings of folders to export.</summary>
        public List<string> SelectedFolderPaths { get; set; } = new List<string>();
    }
}
