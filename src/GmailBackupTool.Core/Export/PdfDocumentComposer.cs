/*
 * Builds one PDF for an email export by joining the rendered email body with any PDF attachments,
 * page by page, and optionally stamping a watermark on each page. BuildEmailExport collects the
 * parts and hands them to MergeParts. Only after that does it pass the merged bytes and the
 * attachment list to PdfBinaryFileEmbedder, so embedding acts on the final page set. MergeParts
 * logs and skips parts it cannot read instead of failing the whole export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GmailBackupTool.Common.Helpers;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GmailBackupTool.Core.Export
{
    internal static class PdfDocumentComposer
    {
        public static byte[] BuildEmailExport(
            byte[] htmlPdfBytes,
            IReadOnlyList<EmbeddedEmailAttachment>? attachments,
            bool embedPortableFilesInCatalog = true,
            bool watermarkEachPage = true)
        {
            var parts = new List<byte[]>();

            if (htmlPdfBytes != null && htmlPdfBytes.Length > 0)
                parts.Add(htmlPdfBytes);

            if (attachments != null && attachments.Count > 0)
                parts.AddRange(PdfAttachmentEmbedder.CollectPdfAttachmentParts(attachments));

            var merged = MergeParts(parts, watermarkEachPage);
            // An empty merge result returns at once, so nothing is embedded into a document that
            // has no pages.
            if (merged == null || merged.Length == 0)
                return merged ?? Array.Empty<byte>();

            if (embedPortableFilesInCatalog && attachments != null && attachments.Count > 0)
                merged = PdfBinaryFileEmbedder.EmbedAttachments(merged, attachments);

            return merged;
        }

        public static byte[] MergeParts(IReadOnlyList<byte[]>? parts, bool watermarkEachPage)
        {
            if (parts == null || parts.Count == 0)
                return Array.Empty<byte>();

            // With no watermark, a lone part is returned as given, without being opened or
            // checked. Every other case reopens each part through PdfSharp.
            if (!watermarkEachPage && parts.Count == 1)
            {
                var single = parts[0];
                return single != null && single.Length > 0 ? single : Array.Empty<byte>();
            }

            using var output = new MemoryStream();
            var merged = new PdfDocument();
            var pageCount = 0;

            foreach (var part in parts)
            {
                if (part == null || part.Length == 0)
                    continue;

                // A part that normalisation rejects is logged and skipped, as is one that PdfSharp
                // fails to open, so one bad attachment does not drop the others.
                var pdfBytes = PdfAttachmentEmbedder.TryNormalizePdfBytes(part);
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    AppLogger.Warning("PDF merge skipped one part (not a valid PDF stream).");
                    continue;
                }

                try
                {
                    using var src = new MemoryStream(pdfBytes);
                    using var doc = PdfReader.Open(src, PdfDocumentOpenMode.Import);

                    for (var i = 0; i < doc.PageCount; i++)
                    {
                        var page = merged.AddPage(doc.Pages[i]);
                        pageCount++;
                        if (watermarkEachPage)
                            ExportWatermark.ApplyToPage(page);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Warning("PDF merge skipped one part.", ex);
                }
            }

            // Returns empty rather than a zero-page document when every part was skipped.
            if (pageCount == 0)
                return Array.Empty<byte>();

            merged.Save(output, false);
            return output.ToArray();
        }
    }
}
