using GmailBackupTool.Common.Models;

namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// Determines which per-file export strategy is used in hybrid PST folder mode.
    /// </summary>
    public static class HybridExportPolicy
    {
        /// <summary>
        /// EML and TXT are streamed directly from the PST (no temp files on the hybrid path).
        /// HTML, PDF, and MSG require a native PST reader.
        /// </summary>
        public static bool UsesStreamingPipeline(ExportFormat format)
        {
            return format == ExportFormat.EML || format == ExportFormat.TXT;
        }
    }
}
