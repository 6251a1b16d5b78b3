/*
 * Integration tests that seed a mailbox on the shared Dovecot fixture, run a backup, export it to
 * EML, MBOX, HTML, MSG or PDF, and open the result with MimeKit, MsgReader or the poppler
 * pdftotext and pdfdetach tools. BackupAndExportAsync runs the program's full account sequence,
 * from reset through download and export to clean-up, and returns the session folder that each
 * test inspects. The last test runs the export engine directly against output paths blocked by
 * directories, to check how write failures are reported. OnePagePdf, OfficeAttachments, Run and
 * PdfToText build inputs and read outputs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Export;
using GmailBackupTool.Core.Services;
using GmailBackupTool.Storage;
using MimeKit;
using Xunit;

namespace GmailBackupTool.Tests
{
    /// <summary>
    /// Shares the Dovecot server with the other classes in the "Imap" collection, so xUnit runs
    /// those classes one after another.
    /// </summary>
    [Collection("Imap")]
    public class EmailExportTests
    {
        /// <summary>
        /// Gives each call its own user through CreateUser, so tests that share the server never
        /// see each other's mail.
        /// </summary>
        private readonly DovecotFixture _imap;

        public EmailExportTests(DovecotFixture imap) => _imap = imap;

        /// <summary>
        /// The program's sequence for one account (BackupProgressView.ExecuteHybridBackupExportAsync):
        /// reset, download (streaming into the exporter where the policy says so), export, clean up.
        /// Returns the export session folder.
        /// </summary>
        private async Task<string> BackupAndExportAsync(ExportFormat format, ExportLayoutMode layout = ExportLayoutMode.OneFilePerEmail, MimeMessage extra = null)
        {
            string user = _imap.CreateUser();
            // Seeds the standard set, whose seven messages across two folders are what the count
            // assertions below expect, with a one-page PDF given as the attachment.
            TestMail.SeedStandard(_imap, user, OnePagePdf("Attached PDF page text"));
            if (extra != null)
                _imap.Append(user, "INBOX", extra);
            string destination = TempDir.Create("export");
            var db = new DatabaseService(Path.Combine(destination, "test.db"));
            // Storage and database both sit under a fresh temp folder, so the session folder and
            // the cache check below refer only to this run.
            var storage = new StorageService(destination, false, false, null);
            var options = TestMail.Options(user, destination, _imap, format);
            var exportOptions = new ExportOptions
            {
                LayoutMode = layout,
                AccountEmail = user,
                OutputFolder = destination,
                ExportSessionFolder = ExportMailboxLayout.CreateExportSessionFolderName()
            };

            // Must run before the download, so that the backup starts from a reset state for a
            // full export.
            await PostExportCleanup.PrepareForFullExportBackupAsync(storage, db, user);
            // Only formats that the policy marks for streaming get an exporter here; for the rest,
            // streaming stays null and the engine exports from storage after the download.
            StreamingMailboxExporter streaming = HybridExportPolicy.UsesStreamingPipeline(format)
                ? new StreamingMailboxExporter(storage, db, format, exportOptions, null, default)
                : null;
            // TryEnqueue is handed to the backup as a callback, so each message can reach the
            // exporter while it downloads; passing null disables that path.
            var backup = await new BackupService(db, storage).RunAsync(options, DovecotFixture.Password, null, default, null, streaming == null ? null : streaming.TryEnqueue);
            Assert.True(backup.IsSuccess, backup.ErrorMessage);

            // A streaming export is closed with the number of processed emails as its expected
            // total, while the batch engine reads everything back from storage and the database.
            var export = streaming != null
                ? await streaming.CompleteAsync(user, backup.Value.EmailsProcessed)
                : await new ExportEngine(storage, db).ExportAsync(user, format, destination, exportOptions);
            // The exporter is disposed only after CompleteAsync has returned, so that no queued
            // work is cut off.
            streaming?.Dispose();
            Assert.True(export.IsSuccess, export.ErrorMessage);

            // After a successful export the cleanup has to remove both the .backup cache folder
            // and every message row for the account, as the next two assertions check.
            Assert.True((await PostExportCleanup.CleanupAfterSuccessfulExportAsync(storage, db, user)).IsSuccess);
            Assert.False(Directory.Exists(Path.Combine(destination, user, ".backup")));
            Assert.Empty(await db.GetMessagesByAccountAsync(user));

            // Files are written under destination/user/session-folder, whose name
            // CreateExportSessionFolderName generated.
            return Path.Combine(destination, user, exportOptions.ExportSessionFolder);
        }

        [Fact]
        public async Task Eml_OneFilePerMessage_KeepsMessageIds_AndWatermark()
        {
            byte[] notes = Encoding.UTF8.GetBytes("Attached notes, kept as they were.");
            // The extra text attachment lets the test compare decoded attachment bytes with the
            // original bytes.
            string session = await BackupAndExportAsync(ExportFormat.EML,
                extra: TestMail.WithAttachment("Text attachment", "Notes attached.", "notes.txt", notes, "text/plain"));

            var files = Directory.GetFiles(session, "*.eml", SearchOption.AllDirectories);
            // Eight files, which are the seven standard messages plus the extra one, spread over
            // two folder directories.
            Assert.Equal(8, files.Length);
            Assert.Equal(2, Directory.GetDirectories(session).Length);
            var messages = files.Select(f => MimeMessage.Load(f)).ToList();
            Assert.Contains(messages, m => m.MessageId == TestMail.SharedMessageId);
            // Every exported message has to carry the watermark in its text body, or in its HTML
            // body when it has no text body.
            Assert.All(messages, m => Assert.Contains(ExportWatermark.Text, m.TextBody ?? m.HtmlBody));
            var attached = (MimePart)messages.Single(m => m.Subject == "Text attachment").Attachments.Single();
            using var content = new MemoryStream();
            // DecodeTo undoes the transfer encoding, so the comparison is with the raw bytes of
            // the attachment.
            attached.Content.DecodeTo(content);
            Assert.Equal(notes, content.ToArray());
        }

        [Fact]
        public async Task Mbox_OneFilePerFolder_ParsesBack_AndEscapesFromLines()
        {
            string session = await BackupAndExportAsync(ExportFormat.MBOX);

            var files = Directory.GetFiles(session, "*.mbox", SearchOption.AllDirectories);
            Assert.Equal(2, files.Length);
            // One mbox file per folder, named after the folder, so INBOX must show up exactly
            // once.
            string inbox = Assert.Single(files, f => Path.GetFileName(f) == "INBOX.mbox");
            var parsed = new List<MimeMessage>();
            foreach (string file in files)
            {
                using var stream = File.OpenRead(file);
                // MimeFormat.Mbox makes the parser split the file at its "From " separator lines,
                // so the loop yields one message per stored email, seven in all.
                var parser = new MimeParser(stream, MimeFormat.Mbox);
                while (!parser.IsEndOfStream)
                    parsed.Add(parser.ParseMessage());
            }
            Assert.Equal(7, parsed.Count);
            // A body line that begins with "From " must be written with a leading ">" in the raw
            // file, or readers would take it for the start of a new message.
            Assert.Contains(">From the start of a line.", File.ReadAllText(inbox));
            Assert.Contains("From the start of a line.", parsed.Single(m => m.Subject == "Plain hello").TextBody);
        }

        [Fact]
        public async Task Html_OneFilePerMessage_WithBodyAndInlineImage()
        {
            string session = await BackupAndExportAsync(ExportFormat.HTML);

            // HTML gets no extra message here, so there are only the seven standard messages, each
            // in a file named after its subject.
            Assert.Equal(7, Directory.GetFiles(session, "*.html", SearchOption.AllDirectories).Length);
            string html = File.ReadAllText(Path.Combine(session, "INBOX", "HTML news.html"));
            Assert.Contains("<b>news</b>", html);
            // The inline PNG must be embedded as a base64 data URI, with no cid: reference left
            // that would point to a part the standalone file doesn't have.
            Assert.Contains("data:image/png;base64," + Convert.ToBase64String(TestMail.Png), html);
            Assert.DoesNotContain("cid:", html);
            // An attached message/rfc822 becomes a download link that carries the forwarded EML
            // bytes as a data URI, under its original file name.
            Assert.Contains("download='Minutes week 9.eml' href='data:message/rfc822;base64," + Convert.ToBase64String(TestMail.ForwardedEml) + "'",
                File.ReadAllText(Path.Combine(session, "INBOX", "Forwarded minutes.html")));
        }

        [Fact]
        public async Task Msg_OneFilePerMessage_ReadsBackWithRecipientsAndAttachment()
        {
            string session = await BackupAndExportAsync(ExportFormat.MSG);

            Assert.Equal(7, Directory.GetFiles(session, "*.msg", SearchOption.AllDirectories).Length);
            // MsgReader opens the exported Outlook file, and the test checks the sender, both
            // recipients and the attachment name read back from it.
            using var msg = new MsgReader.Outlook.Storage.Message(Path.Combine(session, "INBOX", "With attachment.msg"));
            Assert.Equal("With attachment", msg.Subject);
            Assert.Equal("alice@example.test", msg.Sender.Email);
            Assert.Contains(msg.Recipients, r => r.Email == "bob@example.test");
            Assert.Contains(msg.Recipients, r => r.Email == "carol@example.test");
            var attachment = Assert.Single(msg.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>());
            Assert.Equal("report.pdf", attachment.FileName);

            using var forward = new MsgReader.Outlook.Storage.Message(Path.Combine(session, "INBOX", "Forwarded minutes.msg"));
            var eml = Assert.Single(forward.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>());
            Assert.Equal("Minutes week 9.eml", eml.FileName);
            // The forwarded EML has to come back byte for byte as an ordinary attachment.
            Assert.Equal(TestMail.ForwardedEml, eml.Data);
        }

        [Fact]
        public async Task Pdf_PerEmailAndPerFolder_AreRealPdfsWithTextAttachmentPagesAndWatermark()
        {
            string perEmail = await BackupAndExportAsync(ExportFormat.PDF, extra: OfficeAttachments());
            // The PDF export must not leave its HTML intermediates behind in the session folder.
            Assert.Empty(Directory.GetFiles(perEmail, "*.html", SearchOption.AllDirectories));
            Assert.Equal(8, Directory.GetFiles(perEmail, "*.pdf", SearchOption.AllDirectories).Length);
            string office = PdfToText(Path.Combine(perEmail, "INBOX", "Office files.pdf"));
            // The Word run has a w:br between its two w:t elements, and it must come out as a line
            // break between the two lines of text.
            Assert.Contains("Line one\nLine two", office);
            Assert.Contains("Legacy document text", office);
            // The legacy .doc bytes mix control characters with short fragments; only the long
            // text run may appear, so the test checks that a short fragment does not.
            Assert.DoesNotContain("Zq", office);
            Assert.DoesNotContain("merged", office);
            string withAttachment = Path.Combine(perEmail, "INBOX", "With attachment.pdf");
            string text = PdfToText(withAttachment);
            Assert.Contains("With attachment", text);
            Assert.Contains("See the attached file.", text);
            // Text from the attached one-page PDF has to appear in the email's PDF, so attachment
            // pages are part of the output.
            Assert.Contains("Attached PDF page text", text);
            // All whitespace is stripped from the extracted text before the search, so line breaks
            // and spaces that pdftotext adds can't split the match.
            Assert.Contains(ExportWatermark.Text, System.Text.RegularExpressions.Regex.Replace(text, @"\s", ""));
            Assert.Contains("Hello in plain text.", PdfToText(Path.Combine(perEmail, "INBOX", "Plain hello.pdf")));
            string detached = TempDir.Create("pdfdetach");
            // pdfdetach -saveall writes every embedded file to the given folder, which shows that
            // the forwarded EML rides inside the PDF as an attachment.
            Run("pdfdetach", $"-saveall -o \"{detached}\" \"{Path.Combine(perEmail, "INBOX", "Forwarded minutes.pdf")}\"");
            Assert.Equal(TestMail.ForwardedEml, File.ReadAllBytes(Path.Combine(detached, "Minutes week 9.eml")));

            // A second, separate run with the per-folder layout, which merges each folder's emails
            // into one PDF, two in all.
            string perFolder = await BackupAndExportAsync(ExportFormat.PDF, ExportLayoutMode.OneFilePerFolder);
            var merged = Directory.GetFiles(perFolder, "*.pdf", SearchOption.AllDirectories);
            Assert.Equal(2, merged.Length);
            string inbox = PdfToText(Assert.Single(merged, f => Path.GetFileName(f) == "INBOX.pdf"));
            Assert.Contains("Plain hello", inbox);
            Assert.Contains("Rich news body", inbox);
            Assert.Contains("Attached PDF page text", inbox);
        }

        [Fact]
        public async Task Exports_ThatCannotWriteTheirFiles_FailOrReportTheFailures()
        {
            string user = _imap.CreateUser();
            // Twelve plain messages, each with a distinct subject, so that every output file name
            // can be blocked in advance.
            var subjects = Enumerable.Range(1, 12).Select(i => "Note " + i).ToList();
            _imap.Append(user, "INBOX", subjects.Select(s => TestMail.Text(s, "Body of " + s)).ToArray());
            string destination = TempDir.Create("export-blocked");
            var db = new DatabaseService(Path.Combine(destination, "test.db"));
            var storage = new StorageService(destination, false, false, null);
            var backup = await new BackupService(db, storage).RunAsync(
                TestMail.Options(user, destination, _imap, ExportFormat.PDF), DovecotFixture.Password, null);
            Assert.True(backup.IsSuccess, backup.ErrorMessage);

            // A folder standing where each PDF and its HTML fallback would go makes both writes fail.
            foreach (string subject in subjects)
                foreach (string ext in new[] { ".pdf", ".html" })
                    Directory.CreateDirectory(Path.Combine(destination, user, "Blocked", "INBOX", subject + ext));
            // The 60-second token bounds the blocked export, so a failure that never ends fails
            // the test instead of hanging it.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
            var export = await new ExportEngine(storage, db).ExportAsync(user, ExportFormat.PDF, destination,
                new ExportOptions { AccountEmail = user, ExportSessionFolder = "Blocked" }, null, timeout.Token);

            Assert.False(export.IsSuccess);
            // With every PDF and every HTML fallback blocked, the export as a whole must fail, not
            // report partial success.
            Assert.StartsWith("Export failed", export.ErrorMessage);

            // One folder's merged PDF that cannot be written fails the export too.
            Directory.CreateDirectory(Path.Combine(destination, user, "BlockedFolder", "INBOX", "INBOX.pdf"));
            // Only INBOX.pdf is blocked here, the merged file for the folder, and that alone must
            // fail the export.
            var merged = await new ExportEngine(storage, db).ExportAsync(user, ExportFormat.PDF, destination,
                new ExportOptions { AccountEmail = user, ExportSessionFolder = "BlockedFolder", LayoutMode = ExportLayoutMode.OneFilePerFolder });
            Assert.StartsWith("Export failed", merged.ErrorMessage);

            // An HTML file that cannot be written is reported, not counted as exported.
            Directory.CreateDirectory(Path.Combine(destination, user, "BlockedHtml", "INBOX", "Note 1.html"));
            // SyncProgress passes each report straight to reports.Add, so the list holds every
            // report in the order it was sent.
            var reports = new List<ExportProgressInfo>();
            await new ExportEngine(storage, db).ExportAsync(user, ExportFormat.HTML, destination,
                new ExportOptions { AccountEmail = user, ExportSessionFolder = "BlockedHtml" }, new SyncProgress<ExportProgressInfo>(reports.Add));
            // Twelve messages with one blocked file give at most eleven files done, and the final
            // status names the one failure.
            Assert.Equal(11, reports.Max(r => r.FilesDone));
            Assert.Equal("1 email(s) could not be exported — see Logs folder.", reports.Last().StatusMessage);
        }

        /// <summary>A message with a Word document (text, break, text), a legacy .doc among binary bytes, and a "PDF" that is none.</summary>
        private static MimeMessage OfficeAttachments()
        {
            // The stream backs a minimal .docx that holds only word/document.xml.
            var docx = new MemoryStream();
            // leaveOpen is true so that disposing the archive, which writes the zip directory,
            // leaves docx readable for ToArray below.
            using (var zip = new System.IO.Compression.ZipArchive(docx, System.IO.Compression.ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r>" +
                             "<w:t>Line one</w:t><w:br/><w:t>Line two</w:t></w:r></w:p></w:body></w:document>");
            // The empty body is replaced a few lines on by the multipart body from the builder.
            var message = TestMail.Text("Office files", string.Empty);
            var builder = new BodyBuilder { TextBody = "Office files attached." };
            builder.Attachments.Add("letter.docx", docx.ToArray(), ContentType.Parse("application/vnd.openxmlformats-officedocument.wordprocessingml.document"));
            // Control bytes around two short fragments and one long run of text, with a NUL near
            // the end.
            builder.Attachments.Add("legacy.doc", Encoding.ASCII.GetBytes("\u0001Zq\u0002Xy\u0003Legacy document text\u0000\u0004"), ContentType.Parse("application/msword"));
            // Labelled application/pdf but not a PDF, so the export has to handle a PDF attachment
            // it cannot parse.
            builder.Attachments.Add("scan.pdf", Encoding.ASCII.GetBytes("not really a pdf"), ContentType.Parse("application/pdf"));
            message.Body = builder.ToMessageBody();
            return message;
        }

        /// <summary>
        /// -raw keeps text in content-stream order, and "-" sends it to stdout, which Run returns.
        /// </summary>
        private static string PdfToText(string path) => Run("pdftotext", $"-raw \"{path}\" -");

        private static string Run(string program, string arguments)
        {
            // Output is redirected so that Run can return it; the tool must be on PATH.
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true });
            // Stdout is read to the end before WaitForExit, which avoids a deadlock if the tool
            // fills the pipe buffer while the test is waiting for it to exit.
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit code fails the test, so a missing or broken output file is not read
            // as empty text.
            Assert.Equal(0, process.ExitCode);
            return text;
        }

        /// <summary>A one-page PDF (standard Helvetica font, nothing embedded) showing the given text.</summary>
        private static byte[] OnePagePdf(string text)
        {
            // Content stream that selects font F1 at 18 points, moves to (72, 720) and shows the
            // text; its length goes into the object's /Length.
            string stream = $"BT /F1 18 Tf 72 720 Td ({text}) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            // Every character appended is ASCII, and the result is encoded as ASCII, so
            // StringBuilder lengths are also byte offsets.
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // Records where object i+1 begins; the first one starts at 9, right after the
                // 9-character header.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            // startxref has to point at the byte where the xref keyword begins, which is the
            // current length.
            int xref = pdf.Length;
            // Entry 0 is the usual free-list head; the count is the object count plus one, six
            // here.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            // /Size matches the xref count, and /Root points at object 1, the catalog.
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
