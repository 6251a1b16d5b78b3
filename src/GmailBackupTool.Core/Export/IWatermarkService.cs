namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// Applies a watermark to PDF bytes.
    /// </summary>
    public interface IWatermarkService
    {
        /// <summary>
        /// Takes a complete PDF file as bytes and returns the resulting PDF bytes.
        /// </summary>
        byte[] ApplyWatermark(byte[] pdfBytes);
    }
}
