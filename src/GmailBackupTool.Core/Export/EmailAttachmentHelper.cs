/*
 * Pulls attachments and inline parts out of a MimeKit message for the exports. CollectParts picks
 * the parts and rewraps attached emails as message/rfc822 parts. CollectEmbedded decodes them into
 * EmbeddedEmailAttachment objects. RewriteInlineContentIds uses those objects to swap cid: links
 * for data URIs, and BuildHtmlAttachmentSection lists them as download links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using MimeKit;

namespace GmailBackupTool.Core.Export
{
    /// <summary>Attachments and inline parts of a message, for the exports that embed them.</summary>
    public static class EmailAttachmentHelper
    {
        /// <summary>The message's attachments and inline (Content-ID) parts, excluding its text bodies; attached emails as .eml parts.</summary>
        public static List<MimePart> CollectParts(MimeMessage message)
        {
            if (message == null)
                return new List<MimePart>();

            // A part stays if it has an attachment disposition, or if it has a Content-ID and is
            // not a TextPart. Cid-referenced images therefore stay, while text and HTML bodies
            // drop out even when they carry an id.
            return message.BodyParts
                .Select(p => p is MessagePart attached ? AsEmlPart(attached) : p as MimePart)
                .Where(p => p != null && (p.IsAttachment || (!string.IsNullOrEmpty(p.ContentId) && !(p is TextPart))))
                .ToList();
        }

        /// <summary>An attached email (message/rfc822) as an attachment whose bytes are the attached message.</summary>
        private static MimePart AsEmlPart(MessagePart attached)
        {
            // A null returned here is dropped by the Where in CollectParts.
            if (attached.Message == null)
                return null;

            var data = new MemoryStream();
            var options = FormatOptions.Default.Clone();
            // The .eml bytes get CRLF line endings.
            options.NewLineFormat = NewLineFormat.Dos;
            attached.Message.WriteTo(options, data);
            // Rewound so the new part's content is read from the first byte rather than from where
            // WriteTo stopped.
            data.Position = 0;
            return new MimePart("message", "rfc822")
            {
                Content = new MimeContent(data),
                ContentId = attached.ContentId,
                FileName = attached.ContentDisposition?.FileName ?? attached.ContentType.Name ?? attached.Message.Subject + ".eml"
            };
        }

        public static IReadOnlyList<EmbeddedEmailAttachment> CollectEmbedded(MimeMessage message)
        {
            var result = new List<EmbeddedEmailAttachment>();
            foreach (var part in CollectParts(message))
            {
                using var mem = new MemoryStream();
                // DecodeTo undoes the transfer encoding; a part with no content leaves Data as an
                // empty array.
                part.Content?.DecodeTo(mem);
                result.Add(new EmbeddedEmailAttachment
                {
                    FileName = part.FileName ?? part.ContentType?.Name ?? "attachment",
                    MimeType = part.ContentType?.MimeType ?? "application/octet-stream",
                    ContentId = part.ContentId,
                    IsInline = !part.IsAttachment,
                    Data = mem.ToArray()
                });
            }
            return result;
        }

        /// <summary>
        /// Example: bytes 01 02 03 with image/png give data:image/png;base64,AQID. Empty data gives
        /// an empty string, and a blank type becomes application/octet-stream.
        /// </summary>
        public static string ToDataUri(byte[] data, string mimeType)
        {
            if (data == null || data.Length == 0)
                return string.Empty;
            return "data:" + (string.IsNullOrWhiteSpace(mimeType) ? "application/octet-stream" : mimeType) +
                   ";base64," + Convert.ToBase64String(data);
        }

        /// <summary>Replaces cid: references in the HTML with data URIs of the matching parts.</summary>
        public static string RewriteInlineContentIds(string html, IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            if (string.IsNullOrEmpty(html) || attachments == null)
                return html ?? string.Empty;

            foreach (var att in attachments)
            {
                if (string.IsNullOrEmpty(att.ContentId) || att.Data == null || att.Data.Length == 0)
                    continue;
                // The match ignores case, so with ContentId img1 both cid:img1 and CID:IMG1 become
                // the part's data URI.
                html = html.Replace("cid:" + att.ContentId, ToDataUri(att.Data, att.MimeType), StringComparison.OrdinalIgnoreCase);
            }
            return html;
        }

        public static string BuildPdfAttachmentSection(IReadOnlyList<EmbeddedEmailAttachment> attachments) =>
            PdfAttachmentEmbedder.BuildEmbeddedAttachmentSection(attachments);

        /// <summary>A list of the non-inline attachments, each a download link carrying its data.</summary>
        public static string BuildHtmlAttachmentSection(IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            // Only parts that are both inline and carry a Content-ID are left out, as
            // RewriteInlineContentIds places those in the body. Parts without bytes are dropped
            // too.
            var files = attachments?.Where(a => !(a.IsInline && !string.IsNullOrEmpty(a.ContentId)) && a.Data?.Length > 0).ToList();
            if (files == null || files.Count == 0)
                return string.Empty;

            var sb = new StringBuilder("<div class='attachments' style='background:white;padding:12px 24px;'><b>Attachments</b><ul>");
            foreach (var att in files)
            {
                string name = WebUtility.HtmlEncode(att.FileName ?? "attachment");
                // N0 adds the current culture's group separators, so 12345 bytes shows as 12,345
                // under an English culture.
                sb.Append("<li><a download='").Append(name).Append("' href='").Append(ToDataUri(att.Data, att.MimeType))
                  .Append("'>").Append(name).Append("</a> (").Append(att.SizeBytes.ToString("N0")).Append(" bytes)</li>");
            }
            return sb.Append("</ul></div>").ToString();
        }
    }
}
