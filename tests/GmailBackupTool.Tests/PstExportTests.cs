/*
 * Runs a full backup from a Dovecot test user into a PST that is written while the messages
 * arrive. It then opens the PST with the readpst tool and checks the result. BackupService hands
 * each fetched message to StreamingMailboxExporter through its TryEnqueue callback. CompleteAsync
 * is called only after the backup finishes, with the processed count. The readpst output, one .eml
 * file per message in a directory per mailbox folder, is parsed with MimeKit. The test then
 * compares folders, counts, headers, bodies and attachment bytes with what was seeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Export;
using GmailBackupTool.Core.Services;
using GmailBackupTool.IMAP;
using GmailBackupTool.Storage;
using MimeKit;
using Xunit;

namespace GmailBackupTool.Tests
{
    [Collection("Imap")]
    public class PstExportTests
    {
        private readonly DovecotFixture _imap;

        public PstExportTests(DovecotFixture imap) => _imap = imap;

        [Fact]
        public async Task Pst_StreamedDuringBackup_IsReadByReadpstWithEveryFolderAndMessage()
        {
            string user = _imap.CreateUser();
            // A fixed seed gives the same 30000 attachment bytes on every run, and they are
            // compared byte for byte after decoding.
            var big = new byte[30000];
            new Random(7).NextBytes(big);
            TestMail.SeedStandard(_imap, user, big);
            // 85 messages go into one folder, and the exact count is checked after the round trip.
            _imap.Append(user, "Bulk", Enumerable.Range(1, 85).Select(i => TestMail.Text($"Bulk message {i:000}", "Bulk body " + i)).ToArray());
            // The 54-character sentence repeated 400 times gives a body of 21,600 characters.
            string longBody = string.Concat(Enumerable.Repeat("A long body line that fills more than one data block. ", 400));
            _imap.Append(user, "INBOX", TestMail.Text("Large message", longBody));
            // A second folder ending in Alpha that also holds an "Alpha report", next to the
            // seeded Projects/Alpha.
            _imap.Append(user, "Archive/Alpha", new[] { TestMail.Text("Alpha report", "Archived alpha status.") });
            var folders = (await ImapClientWrapper.GetFoldersWithCountsAsync("127.0.0.1", _imap.Port, false, user, DovecotFixture.Password)).Value;

            string destination = TempDir.Create("pst");
            var db = new DatabaseService(Path.Combine(destination, "test.db"));
            var storage = new StorageService(destination, false, false, null);
            // When two folders share a display name, both map to their full path, and every other
            // folder maps to its display name; the Alpha report assertion relies on this to keep
            // the two folders apart.
            var exportOptions = new ExportOptions
            {
                AccountEmail = user,
                OutputFolder = destination,
                ExportSessionFolder = ExportMailboxLayout.CreateExportSessionFolderName(),
                // As HomeView hands them: the folder's name, or its full path where two folders share a name.
                FolderDisplayNames = folders.ToDictionary(f => f.FullPath,
                    f => folders.Count(o => o.DisplayName == f.DisplayName) > 1 ? f.FullPath : f.DisplayName)
            };
            // This test feeds messages through the streaming path, so PST must be routed there.
            Assert.True(HybridExportPolicy.UsesStreamingPipeline(ExportFormat.PST));
            var streaming = new StreamingMailboxExporter(storage, db, ExportFormat.PST, exportOptions, null, default);
            var backup = await new BackupService(db, storage).RunAsync(
                TestMail.Options(user, destination, _imap, ExportFormat.PST), DovecotFixture.Password, null, default, null, streaming.TryEnqueue);
            Assert.True(backup.IsSuccess, backup.ErrorMessage);
            // The export is completed, and the exporter disposed, only after the backup has
            // returned.
            var export = await streaming.CompleteAsync(user, backup.Value.EmailsProcessed);
            streaming.Dispose();
            Assert.True(export.IsSuccess, export.ErrorMessage);

            // The PST is under the account's folder and the session folder named in exportOptions.
            string pst = Path.Combine(destination, user, exportOptions.ExportSessionFolder, "Mailbox.pst");
            string output = TempDir.Create("readpst");
            // No parallel jobs (-j 0): readpst's forked jobs share the file offset and skip items at random.
            using (var process = Process.Start(new ProcessStartInfo("readpst", $"-j 0 -e -o \"{output}\" \"{pst}\"")
                   { RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Both output streams are joined, so the assertion message shows readpst's output
                // when it exits with a non-zero code.
                string log = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, log);
            }

            // The folder is only the last directory name, so a nested folder shows up under its
            // final segment.
            var messages = Directory.GetFiles(output, "*.eml", SearchOption.AllDirectories)
                .Select(f => (Folder: Path.GetFileName(Path.GetDirectoryName(f)), Message: MimeMessage.Load(f)))
                .ToList();
            // Every message the backup processed must appear in the PST.
            Assert.Equal(backup.Value.EmailsProcessed, messages.Count);
            Assert.Equal(85, messages.Count(m => m.Folder == "Bulk"));
            Assert.Contains(messages, m => m.Folder == "INBOX");
            // The same subject in two folders must come out in two distinct folders, not merged
            // into one.
            Assert.Equal(2, messages.Where(m => m.Message.Subject == "Alpha report").Select(m => m.Folder).Distinct().Count());

            var withAttachment = messages.Single(m => m.Message.Subject == "With attachment").Message;
            Assert.Equal("alice@example.test", withAttachment.From.Mailboxes.Single().Address);
            Assert.Contains("See the attached file.", withAttachment.TextBody);
            var attachment = (MimePart)withAttachment.Attachments.Single();
            Assert.Equal("report.pdf", attachment.FileName);
            Assert.Equal(big, Decoded(attachment));
            // The forwarded email stays a message/rfc822 attachment; its name is its subject plus
            // .eml and its bytes match the source.
            var eml = (MimePart)Assert.Single(messages.Single(m => m.Message.Subject == "Forwarded minutes").Message.Attachments);
            Assert.Equal("Minutes week 9.eml", eml.FileName);
            Assert.Equal("message/rfc822", eml.ContentType.MimeType);
            Assert.Equal(TestMail.ForwardedEml, Decoded(eml));
            Assert.Contains("A long body line", messages.Single(m => m.Message.Subject == "Large message").Message.TextBody);
            Assert.Contains("<b>news</b>", messages.Single(m => m.Message.Subject == "HTML news").Message.HtmlBody);
        }

        /// <summary>
        /// Decodes the part's transfer encoding and returns the raw bytes that were attached.
        /// </summary>
        private static byte[] Decoded(MimePart part)
        {
            using var data = new MemoryStream();
            part.Content.DecodeTo(data);
            return data.ToArray();
        }
    }
}
