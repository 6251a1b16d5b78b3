using GmailBackupTool.Common.Models;

namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// Determines which per-file export strategy is used in hybrid PST folder mode.
    /// </summary>
    public static class HybridExportPolicy
    {
        /// <summary>
        /// PST and MBOX are written while downloading (StreamingMailboxExporter's container sessions).
        /// EML, HTML, PDF, and MSG are exported from the EML cache afterwards (ExportEngine).
        /// </summary>
        public static bool UsesStreamingPipeline(ExportFormat format)
        {
            // Every other format returns false and is exported from the EML cache afterwards.
            return format == ExportFormat.PST || format == ExportFormat.MBOX;
        }
    }
}
