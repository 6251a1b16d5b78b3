/*
 * Plain data holder for an export's percent complete, files done, total files and status message.
 */
namespace GmailBackupTool.Core.Export
{
    public class ExportProgressInfo
    {
        public int PercentComplete { get; set; }

        public int FilesDone { get; set; }

        public int TotalFiles { get; set; }

        public string StatusMessage { get; set; }
    }
}
