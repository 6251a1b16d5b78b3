/*
 * Builds MimeKit messages for the tests and seeds a Dovecot mailbox with them. It also supplies
 * the BackupOptions used for backup runs and a reader for the stored backup. Text is the base
 * builder: every other builder starts from it, keeps its sender, recipients, date and Message-ID,
 * and puts in a body made by BodyBuilder. SeedStandard appends a fixed set of messages to each
 * folder and returns them, so tests can compare what comes back with what went in. ReadCache reads
 * every stored message back through StorageService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Services;
using GmailBackupTool.Storage;
using MimeKit;

namespace GmailBackupTool.Tests
{
    /// <summary>Test messages and the backup run as BackupProgressView builds it.</summary>
    public static class TestMail
    {
        /// <summary>
        /// Given to both copies of the shared note, so the two folders hold the same message by
        /// Message-ID.
        /// </summary>
        public const string SharedMessageId = "shared-note@example.test";

        public static MimeMessage Text(string subject, string body, string messageId = null, DateTime? date = null)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("Alice Sender", "alice@example.test"));
            message.To.Add(new MailboxAddress("Bob Receiver", "bob@example.test"));
            message.Cc.Add(new MailboxAddress("Carol Copy", "carol@example.test"));
            message.Subject = subject;
            // A fixed default date keeps the messages identical across runs unless a test passes
            // its own date.
            message.Date = date ?? new DateTimeOffset(2024, 3, 1, 10, 0, 0, TimeSpan.Zero);
            // A new ID is made for each call unless one is given, so by default no two messages
            // share an ID.
            message.MessageId = messageId ?? MimeKit.Utils.MimeUtils.GenerateMessageId("example.test");
            message.Body = new TextPart("plain") { Text = body };
            return message;
        }

        public static MimeMessage Html(string subject, string html, byte[] inlinePng)
        {
            // The empty body from Text is replaced; only its headers are kept.
            var message = Text(subject, string.Empty);
            var builder = new BodyBuilder { TextBody = "Plain alternative" };
            var image = builder.LinkedResources.Add("logo.png", inlinePng, ContentType.Parse("image/png"));
            image.ContentId = "logo@example.test";
            // The {cid} placeholder becomes a cid: URL that names the linked image, so the HTML
            // refers to the inline part.
            builder.HtmlBody = html.Replace("{cid}", "cid:" + image.ContentId);
            message.Body = builder.ToMessageBody();
            return message;
        }

        public static MimeMessage WithAttachment(string subject, string body, string fileName, byte[] data, string mimeType)
        {
            var message = Text(subject, string.Empty);
            var builder = new BodyBuilder { TextBody = body };
            // The MIME type is parsed from the caller's string, so it must be a valid
            // type/subtype.
            builder.Attachments.Add(fileName, data, ContentType.Parse(mimeType));
            message.Body = builder.ToMessageBody();
            return message;
        }

        /// <summary>A message that carries another email as an attachment (message/rfc822), as clients forward "as attachment".</summary>
        public static MimeMessage Forward(string subject, string body, byte[] eml)
        {
            var message = Text(subject, string.Empty);
            var builder = new BodyBuilder { TextBody = body };
            // A MessagePart carries the parsed email as message/rfc822 and is marked as an
            // attachment, not inline.
            builder.Attachments.Add(new MessagePart
            {
                Message = MimeMessage.Load(new MemoryStream(eml)),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment)
            });
            message.Body = builder.ToMessageBody();
            return message;
        }

        /// <summary>The bytes of the email that the seeded mailbox forwards; its attachment name comes from the subject.</summary>
        public static readonly byte[] ForwardedEml = System.Text.Encoding.ASCII.GetBytes(
            "From: Dana Forwarder <dana@example.test>\r\nTo: alice@example.test\r\nSubject: Minutes week 9\r\n" +
            "Message-ID: <minutes-9@example.test>\r\nDate: Mon, 26 Feb 2024 09:00:00 +0000\r\nMIME-Version: 1.0\r\n" +
            "Content-Type: text/plain; charset=us-ascii\r\n\r\nThe minutes of week 9.\r\n");

        /// <summary>A 1x1 PNG.</summary>
        public static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

        /// <summary>
        /// Seeds the standard mailbox: INBOX with plain-text, HTML (inline image), attachment and
        /// no-Message-ID and forwarded messages; a nested folder; one message standing in two folders.
        /// Returns every seeded message by folder.
        /// </summary>
        public static Dictionary<string, MimeMessage[]> SeedStandard(DovecotFixture imap, string user, byte[] attachment = null)
        {
            var noId = Text("No message id", "This one has no Message-ID header.");
            // Text always sets a Message-ID, so it is removed here to get a message without one.
            noId.Headers.Remove(HeaderId.MessageId);
            // The shared note goes into both INBOX and Projects/Alpha with the same ID. When no
            // attachment bytes are passed, a short ASCII string is used for report.pdf.
            var seeded = new Dictionary<string, MimeMessage[]>
            {
                ["INBOX"] = new[]
                {
                    Text("Plain hello", "Hello in plain text.\nFrom the start of a line."),
                    Html("HTML news", "<html><body><p>Rich <b>news</b> body</p><img src=\"{cid}\"></body></html>", Png),
                    WithAttachment("With attachment", "See the attached file.", "report.pdf",
                        attachment ?? System.Text.Encoding.ASCII.GetBytes("not really a pdf"), "application/pdf"),
                    noId,
                    Forward("Forwarded minutes", "Minutes attached.", ForwardedEml),
                    Text("Shared note", "Filed in two folders.", SharedMessageId)
                },
                ["Projects/Alpha"] = new[]
                {
                    Text("Alpha report", "Alpha status body."),
                    Text("Shared note", "Filed in two folders.", SharedMessageId)
                }
            };
            // Each folder's messages are appended in array order.
            foreach (var folder in seeded)
                imap.Append(user, folder.Key, folder.Value);
            return seeded;
        }

        /// <summary>
        /// Sets up a plain connection with a password login to the local Dovecot port. Duplicates
        /// are skipped, the whole mailbox is exported and integrity is verified; EML is the default
        /// format.
        /// </summary>
        public static BackupOptions Options(string user, string destination, DovecotFixture imap, ExportFormat format = ExportFormat.EML) => new BackupOptions
        {
            AccountId = user,
            Email = user,
            ImapHost = "127.0.0.1",
            Port = imap.Port,
            UseSsl = false,
            AuthMode = ImapAuthMode.Password,
            SaveFormat = format,
            DestinationPath = destination,
            SkipDuplicates = true,
            FullMailboxExport = true,
            VerifyIntegrity = true
        };

        public static List<MimeMessage> ReadCache(StorageService storage, string accountId)
        {
            // The "*.eml*" pattern also matches names that carry a suffix after .eml. Each file is
            // read through ReadEmlAsync, not opened directly, and the call blocks on its result.
            return Directory.GetFiles(storage.GetEmailsRoot(accountId), "*.eml*", SearchOption.AllDirectories)
                .Select(path => MimeMessage.Load(new MemoryStream(storage.ReadEmlAsync(path, default).Result.Value)))
                .ToList();
        }
    }
}
