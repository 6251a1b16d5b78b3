/*
 * Produces a plain-text preview of Word attachments for PDF exports. TryGetPreviewText chooses a
 * reader by MIME type or file extension. A .docx file is opened as a ZIP, and its
 * word/document.xml is walked for text runs, tabs and breaks. A legacy .doc file is scanned byte
 * by byte for printable ASCII runs. IsOfficeAttachment also accepts spreadsheet, presentation and
 * OpenDocument types, so callers can tell an Office file with no preview from a non-Office file.
 * Both readers return null on any exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// Best-effort text preview for Office and OpenDocument attachments embedded in email PDFs.
    /// </summary>
    internal static class OfficeAttachmentTextExtractor
    {
        private const int MaxPreviewChars = 120000;

        /// <summary>
        /// True only when a reader produced non-whitespace text; files matching only the
        /// spreadsheet, presentation or OpenDocument extensions get false here.
        /// </summary>
        public static bool TryGetPreviewText(EmbeddedEmailAttachment att, out string text)
        {
            text = null;
            if (att?.Data == null || att.Data.Length == 0)
                return false;

            if (IsDocx(att))
            {
                text = ExtractDocxText(att.Data);
                return !string.IsNullOrWhiteSpace(text);
            }

            if (IsLegacyWord(att))
            {
                text = ExtractLegacyWordText(att.Data);
                return !string.IsNullOrWhiteSpace(text);
            }

            return false;
        }

        public static bool IsOfficeAttachment(EmbeddedEmailAttachment att)
        {
            if (att == null)
                return false;

            return IsDocx(att)
                || IsLegacyWord(att)
                || IsExtension(att, ".xlsx", ".xls", ".pptx", ".ppt", ".odt", ".ods", ".odp");
        }

        private static bool IsDocx(EmbeddedEmailAttachment att)
        {
            // The MIME type is compared first, ignoring case; the extension is the fallback, so a
            // file named .docx still qualifies under a generic MIME type.
            if ((att.MimeType ?? string.Empty).Equals(
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return IsExtension(att, ".docx");
        }

        private static bool IsLegacyWord(EmbeddedEmailAttachment att)
        {
            if ((att.MimeType ?? string.Empty).Equals("application/msword", StringComparison.OrdinalIgnoreCase))
                return true;

            return IsExtension(att, ".doc");
        }

        /// <summary>
        /// Compares the file name's extension, dot included and ignoring case; a missing name or
        /// extension matches nothing.
        /// </summary>
        private static bool IsExtension(EmbeddedEmailAttachment att, params string[] extensions)
        {
            var ext = Path.GetExtension(att.FileName ?? string.Empty);
            if (string.IsNullOrEmpty(ext))
                return false;

            foreach (var candidate in extensions)
            {
                if (ext.Equals(candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static string ExtractDocxText(byte[] data)
        {
            try
            {
                using (var ms = new MemoryStream(data))
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false))
                {
                    var entry = archive.GetEntry("word/document.xml");
                    if (entry == null)
                        return null;

                    // DTDs are prohibited, so a document that declares one throws and the catch
                    // returns null.
                    using (var stream = entry.Open())
                    using (var reader = XmlReader.Create(stream, new XmlReaderSettings
                           {
                               IgnoreComments = true,
                               IgnoreWhitespace = true,
                               DtdProcessing = DtdProcessing.Prohibit
                           }))
                    {
                        var sb = new StringBuilder();
                        // Set once a newline is written and cleared by text or a tab, so
                        // consecutive breaks and paragraph starts collapse into a single newline.
                        bool inParagraph = false;
                        // ReadElementContentAsString already leaves the reader on the node after
                        // the end tag. This flag makes the next pass examine that node instead of
                        // calling Read, which would skip it.
                        bool onNextNode = false;

                        while (onNextNode || reader.Read())
                        {
                            onNextNode = false;
                            if (reader.NodeType != XmlNodeType.Element)
                                continue;

                            // Only the local name is compared, so the namespace prefix plays no
                            // part.
                            string local = reader.LocalName;
                            if (local == "t")
                            {
                                string chunk = reader.ReadElementContentAsString();
                                onNextNode = true;
                                if (!string.IsNullOrEmpty(chunk))
                                {
                                    sb.Append(chunk);
                                    inParagraph = false;
                                }
                            }
                            else if (local == "tab")
                            {
                                sb.Append('\t');
                                inParagraph = false;
                            }
                            else if (local == "br" || local == "cr")
                            {
                                if (!inParagraph)
                                {
                                    sb.AppendLine();
                                    inParagraph = true;
                                }
                            }
                            else if (local == "p" && sb.Length > 0 && !inParagraph)
                            {
                                sb.AppendLine();
                                inParagraph = true;
                            }

                            // The cap is checked after each element, so one long chunk can push
                            // past it; TrimPreview then cuts the text back and adds the note.
                            if (sb.Length >= MaxPreviewChars)
                                break;
                        }

                        return TrimPreview(sb.ToString());
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps runs of printable ASCII bytes (32–126) and drops a run shorter than four when a
        /// non-printable byte ends it. A longer run ended by CR or LF gains a newline, by tab a
        /// tab, and by a zero byte a newline. Any other byte ends the run with no separator.
        /// Example: 'ab' then 0x01 leaves nothing, while 'Hello' then 0x0D gives Hello and a
        /// newline.
        /// </summary>
        private static string ExtractLegacyWordText(byte[] data)
        {
            try
            {
                var sb = new StringBuilder();
                int runLength = 0;
                for (int i = 0; i < data.Length - 1 && sb.Length < MaxPreviewChars; i++)
                {
                    byte b = data[i];
                    if (b >= 32 && b <= 126)
                    {
                        sb.Append((char)b);
                        runLength++;
                        continue;
                    }

                    if (runLength >= 4 && (b == 13 || b == 10 || b == 9))
                    {
                        sb.Append(b == 9 ? '\t' : '\n');
                        runLength = 0;
                        continue;
                    }

                    if (runLength >= 4 && b == 0)
                    {
                        sb.Append('\n');
                        runLength = 0;
                        continue;
                    }

                    if (runLength < 4)
                        sb.Length -= runLength;
                    runLength = 0;
                }

                return TrimPreview(sb.ToString());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for blank input; otherwise trims the text and, beyond 120000 characters,
        /// cuts it and appends the truncation note.
        /// </summary>
        private static string TrimPreview(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            text = text.Trim();
            if (text.Length <= MaxPreviewChars)
                return text;

            return text.Substring(0, MaxPreviewChars) + Environment.NewLine + Environment.NewLine + "… (preview truncated)";
        }
    }
}
