/*
 * Stores eligible attachments' raw bytes inside a PDF as embedded files that viewers can list and
 * extract. EmbedAttachments opens the bytes for modification and passes the document to
 * EmbedIntoDocument. That method fetches or creates the catalog's /Names → /EmbeddedFiles → /Names
 * array and appends a name string plus file specification reference per attachment. Inline parts
 * with a Content-ID and empty attachments are skipped. A failure on one attachment is logged and
 * skipped; a failure of the whole operation returns the input bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using GmailBackupTool.Core.Export;

namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// Embeds original email attachments in a PDF file's embedded-files name tree.
    /// Viewers with portable attachment support can list and export them; generic viewers ignore the tree.
    /// </summary>
    internal static class PdfBinaryFileEmbedder
    {
        /// <summary>
        /// Returns the original bytes when inputs are empty, when nothing got embedded (so the file
        /// is not re-saved), or when opening or saving throws.
        /// </summary>
        public static byte[] EmbedAttachments(byte[] pdfBytes, IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            if (pdfBytes == null || pdfBytes.Length == 0 || attachments == null || attachments.Count == 0)
                return pdfBytes;

            try
            {
                using (var inputStream = new MemoryStream(pdfBytes))
                using (var outputStream = new MemoryStream())
                {
                    var document = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify);
                    int embedded = EmbedIntoDocument(document, attachments);
                    if (embedded == 0)
                        return pdfBytes;

                    document.Save(outputStream, false);
                    return outputStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                GmailBackupTool.Common.Helpers.AppLogger.Warning("PDF portable attachment embed failed; saving without embedded files.", ex);
                return pdfBytes;
            }
        }

        /// <summary>
        /// Returns the number of files added. Names are compared ignoring case and only against
        /// names added in this call; entries already in the tree are not checked.
        /// </summary>
        public static int EmbedIntoDocument(PdfDocument document, IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            if (document == null || attachments == null || attachments.Count == 0)
                return 0;

            var namesArray = GetOrCreateEmbeddedFileNamesArray(document);
            if (namesArray == null)
                return 0;

            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int count = 0;

            foreach (var att in attachments)
            {
                if (att == null || att.Data == null || att.Data.Length == 0)
                    continue;
                if (att.IsInline && !string.IsNullOrEmpty(att.ContentId))
                    continue;

                if (TryAddEmbeddedFile(document, namesArray, att, usedNames))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Builds the embedded file stream with its type, MIME subtype and byte size, then
        /// registers it as an indirect object so the file specification can point to it through /EF
        /// /F. The name array gains a key string followed by the reference. The name is reserved
        /// before the objects are built, so it stays taken if building throws.
        /// </summary>
        private static bool TryAddEmbeddedFile(PdfDocument document, PdfArray namesArray, EmbeddedEmailAttachment att, HashSet<string> usedNames)
        {
            try
            {
                string baseName = SanitiseFileName(att.FileName ?? "attachment");
                string name = MakeUniqueFileName(baseName, usedNames);
                usedNames.Add(name);

                string mimeType = string.IsNullOrWhiteSpace(att.MimeType) ? "application/octet-stream" : att.MimeType;

                var stream = new PdfDictionary(document);
                stream.Elements["/Type"] = new PdfName("/EmbeddedFile");
                stream.Elements["/Subtype"] = new PdfName("/" + EncodePdfMimeType(mimeType));

                var paramsDict = new PdfDictionary(document);
                paramsDict.Elements["/Size"] = new PdfInteger(att.Data.Length);
                stream.Elements["/Params"] = paramsDict;
                stream.CreateStream(att.Data);
                document.Internals.AddObject(stream);

                var fileSpec = new PdfDictionary(document);
                fileSpec.Elements["/Type"] = new PdfName("/Filespec");
                fileSpec.Elements["/F"] = new PdfString(name);
                fileSpec.Elements["/UF"] = new PdfString(name);
                fileSpec.Elements["/Desc"] = new PdfString(name);

                var efDict = new PdfDictionary(document);
                efDict.Elements["/F"] = stream.Reference;
                fileSpec.Elements["/EF"] = efDict;
                document.Internals.AddObject(fileSpec);

                namesArray.Elements.Add(new PdfString(name));
                namesArray.Elements.Add(fileSpec.Reference);
                return true;
            }
            catch (Exception ex)
            {
                GmailBackupTool.Common.Helpers.AppLogger.Warning("PDF portable attachment skipped: " + att.FileName + ".", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates each missing level of the chain and returns the array, so any embedded files
        /// already in the tree are kept and new ones are appended.
        /// </summary>
        private static PdfArray GetOrCreateEmbeddedFileNamesArray(PdfDocument document)
        {
            var catalog = document.Internals.Catalog;
            var names = catalog.Elements.GetDictionary("/Names");
            if (names == null)
            {
                names = new PdfDictionary(document);
                catalog.Elements["/Names"] = names;
            }

            var embeddedFiles = names.Elements.GetDictionary("/EmbeddedFiles");
            if (embeddedFiles == null)
            {
                embeddedFiles = new PdfDictionary(document);
                names.Elements["/EmbeddedFiles"] = embeddedFiles;
            }

            var namesArray = embeddedFiles.Elements.GetArray("/Names");
            if (namesArray == null)
            {
                namesArray = new PdfArray(document);
                embeddedFiles.Elements["/Names"] = namesArray;
            }

            return namesArray;
        }

        /// <summary>
        /// Escapes each slash as #2F so the MIME type forms one PDF name: application/pdf becomes
        /// application#2Fpdf.
        /// </summary>
        private static string EncodePdfMimeType(string mimeType)
        {
            return (mimeType ?? "application/octet-stream").Trim().Replace("/", "#2F");
        }

        /// <summary>
        /// Returns a free name unchanged; otherwise tries stem_2, stem_3 and so on up to 9999
        /// (report.pdf → report_2.pdf), then falls back to eight hex characters from a new GUID.
        /// </summary>
        private static string MakeUniqueFileName(string baseName, HashSet<string> used)
        {
            if (!used.Contains(baseName))
                return baseName;

            string ext = Path.GetExtension(baseName);
            string stem = Path.GetFileNameWithoutExtension(baseName);
            if (string.IsNullOrEmpty(stem))
                stem = "attachment";

            for (int i = 2; i < 10000; i++)
            {
                string candidate = stem + "_" + i + ext;
                if (!used.Contains(candidate))
                    return candidate;
            }

            return stem + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext;
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with an underscore, then
        /// trims spaces and trailing dots; a blank or fully trimmed result becomes attachment, so
        /// '...' gives attachment.
        /// </summary>
        private static string SanitiseFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "attachment";

            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            name = name.Trim().TrimEnd('.');
            return name.Length > 0 ? name : "attachment";
        }
    }
}
