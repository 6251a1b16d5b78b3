/*
 * Turns an email's attachment list into an HTML block for that email's PDF rendering, and selects
 * the PDF attachments to be merged after it. Inline parts with a Content-ID and empty attachments
 * are left out of both. Every other attachment gets a card whose body depends on its kind, tested
 * in order: image as a data URI, PDF as a note, text as an escaped pre block, Word text via
 * OfficeAttachmentTextExtractor, else a note. PDF detection rests on TryNormalizePdfBytes, which
 * looks for the %PDF- signature in the first 8 KB and strips any bytes before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using GmailBackupTool.Core.Export;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// Builds HTML preview sections for email attachments embedded in exported PDFs.
    /// </summary>
    internal static class PdfAttachmentEmbedder
    {
        private const int MaxTextPreviewChars = 120000;

        /// <summary>
        /// Returns an empty string rather than an empty box when nothing is written: for a null or
        /// empty list, or when every item is skipped.
        /// </summary>
        public static string BuildEmbeddedAttachmentSection(IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            if (attachments == null || attachments.Count == 0)
                return string.Empty;

            var sb = new StringBuilder();
            sb.Append("<div class='attachments' style='margin-top:16px;padding:12px 16px;background:#f8fafc;border:1px solid #e0e6ed;border-radius:6px;max-width:640px;margin-left:auto;margin-right:auto;'>");
            sb.Append("<div style='font-weight:bold;color:#1a2e45;margin-bottom:12px;'>Attachments</div>");

            int written = 0;
            foreach (var att in attachments)
            {
                if (att.IsInline && !string.IsNullOrEmpty(att.ContentId))
                    continue;
                if (att.Data == null || att.Data.Length == 0)
                    continue;

                AppendAttachmentBlock(sb, att);
                written++;
            }

            sb.Append("</div>");
            return written > 0 ? sb.ToString() : string.Empty;
        }

        /// <summary>
        /// Returns PDF byte arrays for attachments that are genuine PDFs and qualify for merged-append export.
        /// </summary>
        public static List<byte[]> CollectPdfAttachmentParts(IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            var parts = new List<byte[]>();
            if (attachments == null)
                return parts;

            foreach (var att in attachments)
            {
                if (att?.Data == null || att.Data.Length == 0)
                    continue;
                if (att.IsInline && !string.IsNullOrEmpty(att.ContentId))
                    continue;

                // IsPdfAttachment also accepts a PDF MIME type or a .pdf name, but such data is
                // dropped below unless the signature is found, so only bytes containing %PDF- are
                // returned.
                if (!IsPdfAttachment(att))
                    continue;

                var normalized = TryNormalizePdfBytes(att.Data);
                if (normalized != null && normalized.Length > 0)
                    parts.Add(normalized);
            }

            return parts;
        }

        /// <summary>
        /// Returns <c>%PDF</c> payload bytes, including payloads preceded by a short prefix.
        /// </summary>
        public static byte[] TryNormalizePdfBytes(byte[] data)
        {
            if (data == null || data.Length < 5)
                return null;

            if (HasPdfHeader(data))
                return data;

            // A match must start at index 8187 or earlier so all five signature bytes fit inside
            // the scanned window.
            int scanLen = Math.Min(data.Length, 8192);
            for (int i = 0; i <= scanLen - 5; i++)
            {
                if (data[i] != (byte)'%' || data[i + 1] != (byte)'P' || data[i + 2] != (byte)'D' || data[i + 3] != (byte)'F' || data[i + 4] != (byte)'-')
                    continue;

                if (i == 0)
                    return data;

                var trimmed = new byte[data.Length - i];
                Buffer.BlockCopy(data, i, trimmed, 0, trimmed.Length);
                return trimmed;
            }

            return null;
        }

        /// <summary>
        /// True if the signature is found, failing that if the MIME type is application/pdf or the
        /// name ends in .pdf; data under five bytes is never treated as PDF.
        /// </summary>
        public static bool IsPdfAttachment(EmbeddedEmailAttachment att)
        {
            if (att == null || att.Data == null || att.Data.Length < 5)
                return false;

            if (TryNormalizePdfBytes(att.Data) != null)
                return true;

            if (IsPdfMimeType(att.MimeType))
                return true;

            var ext = System.IO.Path.GetExtension(att.FileName ?? string.Empty);
            return ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasPdfHeader(byte[] data)
        {
            return data.Length >= 5
                && data[0] == (byte)'%'
                && data[1] == (byte)'P'
                && data[2] == (byte)'D'
                && data[3] == (byte)'F'
                && data[4] == (byte)'-';
        }

        /// <summary>
        /// Writes the HTML-encoded file name, which is reused as the image alt text, and adds a
        /// size label when SizeBytes is positive; the body comes from the first test that matches.
        /// The image test runs before the PDF test, so an attachment labelled as an image is shown
        /// as an image even when its bytes are PDF.
        /// </summary>
        private static void AppendAttachmentBlock(StringBuilder sb, EmbeddedEmailAttachment att)
        {
            string fileName = WebUtility.HtmlEncode(att.FileName ?? "attachment");
            string sizeLabel = att.SizeBytes > 0 ? " (" + FormatSize(att.SizeBytes) + ")" : string.Empty;

            sb.Append("<div class='attachment-item' style='margin-bottom:16px;padding:12px;background:white;border:1px solid #e0e6ed;border-radius:6px;'>");
            sb.Append("<div style='font-weight:600;color:#1a2e45;margin-bottom:8px;'>").Append(fileName).Append(sizeLabel).Append("</div>");

            if (IsImageAttachment(att))
            {
                // When ToDataUri yields null or empty, a text note stands in for the image.
                var dataUri = EmailAttachmentHelper.ToDataUri(att.Data, att.MimeType);
                if (!string.IsNullOrEmpty(dataUri))
                    sb.Append("<img src=\"").Append(dataUri).Append("\" alt=\"").Append(fileName).Append("\" style=\"max-width:100%;height:auto;display:block;\"/>");
                else
                    sb.Append("<div style='color:#5f7a99;font-size:12px;'>Image too large to embed in this PDF.</div>");
            }
            else if (TryNormalizePdfBytes(att.Data) != null)
            {
                sb.Append("<div style='color:#5f7a99;font-size:12px;'>PDF attachment pages are merged into this file after the email. The original PDF is also attached in the PDF attachments panel.</div>");
            }
            else if (IsTextAttachment(att))
            {
                string preview = GetTextPreview(att);
                sb.Append("<pre style='white-space:pre-wrap;word-wrap:break-word;font-family:Consolas,monospace;font-size:11px;background:#f4f6f9;padding:10px;border-radius:4px;margin:0;'>")
                    .Append(WebUtility.HtmlEncode(preview))
                    .Append("</pre>");
            }
            else
            {
                string officePreview;
                // The extractor handles only Word files; for anything else that fails,
                // IsOfficeAttachment decides which of the two notes to show.
                if (OfficeAttachmentTextExtractor.TryGetPreviewText(att, out officePreview))
                {
                    sb.Append("<pre style='white-space:pre-wrap;word-wrap:break-word;font-family:Consolas,monospace;font-size:11px;background:#f4f6f9;padding:10px;border-radius:4px;margin:0;'>")
                        .Append(WebUtility.HtmlEncode(officePreview))
                        .Append("</pre>");
                }
                else if (OfficeAttachmentTextExtractor.IsOfficeAttachment(att))
                {
                    sb.Append("<div style='color:#5f7a99;font-size:12px;'>Office attachment content could not be previewed. The original file is attached to this PDF and can be extracted from the PDF attachments panel.</div>");
                }
                else
                {
                    sb.Append("<div style='color:#5f7a99;font-size:12px;'>The original file is attached to this PDF and can be extracted from the PDF attachments panel.</div>");
                }
            }

            sb.Append("</div>");
        }

        private static bool IsImageAttachment(EmbeddedEmailAttachment att)
        {
            var mime = att.MimeType ?? string.Empty;
            if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                return true;

            var ext = System.IO.Path.GetExtension(att.FileName ?? string.Empty);
            return ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".gif", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".webp", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".bmp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches any text/ MIME type plus JSON and XML; unlike the image test, there is no
        /// extension fallback.
        /// </summary>
        private static bool IsTextAttachment(EmbeddedEmailAttachment att)
        {
            var mime = att.MimeType ?? string.Empty;
            if (mime.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                return true;

            return mime.Equals("application/json", StringComparison.OrdinalIgnoreCase)
                || mime.Equals("application/xml", StringComparison.OrdinalIgnoreCase)
                || mime.Equals("text/xml", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPdfMimeType(string mimeType)
        {
            return string.Equals(mimeType, "application/pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decodes as UTF-8, falling back to the default encoding and then to a fixed message if
        /// decoding throws; text over 120000 characters is cut and a note appended.
        /// </summary>
        private static string GetTextPreview(EmbeddedEmailAttachment att)
        {
            if (att?.Data == null || att.Data.Length == 0)
                return string.Empty;

            string text;
            try
            {
                text = Encoding.UTF8.GetString(att.Data);
            }
            catch
            {
                try
                {
                    text = Encoding.Default.GetString(att.Data);
                }
                catch
                {
                    return "(Could not decode attachment text.)";
                }
            }

            if (text.Length <= MaxTextPreviewChars)
                return text;

            return text.Substring(0, MaxTextPreviewChars) + Environment.NewLine + Environment.NewLine + "… (preview truncated)";
        }

        /// <summary>
        /// Uses 1024-based units with at most one decimal: 512 gives 512 B, 1536 gives 1.5 KB and
        /// 3145728 gives 3 MB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024L)
                return bytes + " B";
            if (bytes < 1048576L)
                return (bytes / 1024.0).ToString("0.#") + " KB";
            return (bytes / 1048576.0).ToString("0.#") + " MB";
        }
    }
}
