namespace GmailBackupTool.Core.Export
{
    /// <summary>An attachment or inline part of an email, decoded, for the PDF and HTML exports.</summary>
    public class EmbeddedEmailAttachment
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public string ContentId { get; set; }
        public bool IsInline { get; set; }
        public byte[] Data { get; set; }
        /// <summary>
        /// Derived from Data, so it always agrees with the bytes. It is 0 when Data is null.
        /// </summary>
        public long SizeBytes => Data?.LongLength ?? 0;
    }
}
