/*
 * Converts raw EML bytes or a parsed MimeMessage into an Outlook MSG file in a folder, reading
 * with MimeKit and building the output with MsgKit. The byte overload parses the data and passes
 * the result to the MimeMessage overload, which calls WriteCore. Each layer catches exceptions and
 * logs a warning, so a bad message is skipped rather than thrown to the caller. The shared
 * msgIndex counter is raised atomically to give each file a numeric prefix, so all messages
 * written to one folder should share the same counter variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GmailBackupTool.Common.Helpers;
using MimeKit;
using MsgKit;
using MsgKit.Enums;

namespace GmailBackupTool.Core.Export.Pst
{
    /// <summary>
    /// Writes one EML byte array to an MSG file under a folder path.
    /// </summary>
    internal static class PstMimeMessageMapper
    {
        public static void WriteToFolder(string folderPath, byte[] emlBytes, ref int msgIndex)
        {
            // Null or empty input returns without a log entry and without using an index number.
            if (emlBytes == null || emlBytes.Length == 0) return;
            try
            {
                MimeMessage mime;
                using (var ms = new MemoryStream(emlBytes))
                {
                    try
                    {
                        mime = MimeMessage.Load(ms);
                    }
                    catch (Exception parseEx)
                    {
                        // A parse failure is logged separately from later write failures, which
                        // are caught by the outer handler.
                        AppLogger.Warning("PST export: invalid EML skipped.", parseEx);
                        return;
                    }
                }
                WriteToFolder(folderPath, mime, ref msgIndex);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("PST export: message write failed.", ex);
            }
        }

        public static void WriteToFolder(string folderPath, MimeMessage mime, ref int msgIndex)
        {
            if (mime == null) return;
            try
            {
                WriteCore(folderPath, mime, ref msgIndex);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("PST export: message properties failed.", ex);
            }
        }

        private static void WriteCore(string folderPath, MimeMessage mime, ref int msgIndex)
        {
            Directory.CreateDirectory(folderPath);

            var subject = SanitiseFileName(mime.Subject ?? "no_subject");
            // Subjects longer than 60 characters are cut after sanitising, keeping the file name
            // short.
            if (subject.Length > 60) subject = subject.Substring(0, 60);
            // Interlocked.Increment returns the new value, so a counter starting at 0 names the
            // first file 000001. A subject "Re: Invoice" with index 42 gives "000042_Re_
            // Invoice.msg". The number is taken before saving, so a later failure leaves a gap in
            // the numbering.
            var idx = Interlocked.Increment(ref msgIndex);
            var fileName = $"{idx:D6}_{subject}.msg";
            var outputPath = Path.Combine(folderPath, fileName);

            // Only the first From mailbox is used, and placeholder address and name values fill in
            // when it is missing.
            var senderMailbox = mime.From?.Mailboxes?.FirstOrDefault();
            var senderEmail = senderMailbox?.Address ?? "unknown@unknown.com";
            var senderName = senderMailbox?.Name ?? "Unknown";

            var msg = new Email(new Sender(senderEmail, senderName, AddressType.Smtp, MessageFormat.TextAndHtml, false, true),
                mime.Subject ?? string.Empty, false, false, false);

            // If adding a recipient fails, the recipients already added are kept and the message
            // is still written.
            try
            {
                if (mime.To != null)
                {
                    foreach (var to in mime.To.Mailboxes)
                        msg.Recipients.AddTo(to.Address, to.Name, AddressType.Smtp, MapiObjectType.MAPI_MAILUSER, RecipientRowDisplayType.MessagingUser);
                }
                if (mime.Cc != null)
                {
                    foreach (var cc in mime.Cc.Mailboxes)
                        msg.Recipients.AddCc(cc.Address, cc.Name, AddressType.Smtp, MapiObjectType.MAPI_MAILUSER, RecipientRowDisplayType.MessagingUser);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"PST: recipients partially skipped for {fileName}.", ex);
            }

            // The HTML body takes precedence, and the text body is used only when there is no
            // HTML.
            if (!string.IsNullOrEmpty(mime.HtmlBody))
                msg.BodyHtml = mime.HtmlBody;
            else if (!string.IsNullOrEmpty(mime.TextBody))
                msg.BodyText = mime.TextBody;

            try
            {
                // Dates before 1980, such as a year-1 minimum value, leave SentOn unset, and
                // conversion errors are ignored.
                var date = mime.Date.UtcDateTime;
                if (date.Year >= 1980) msg.SentOn = date;
            }
            catch { }

            // Attachment streams stay open until Save has run, then are disposed in the finally
            // block whether or not the save succeeds.
            var openStreams = new List<MemoryStream>();
            try
            {
                foreach (var part in EmailAttachmentHelper.CollectParts(mime))
                {
                    try
                    {
                        var mem = new MemoryStream();
                        part.Content.DecodeTo(mem);
                        // Parts that decode to zero bytes are dropped rather than attached as
                        // empty files.
                        if (mem.Length == 0)
                        {
                            mem.Dispose();
                            continue;
                        }

                        mem.Position = 0;
                        openStreams.Add(mem);
                        // The name falls back from the part's file name to the content-type name,
                        // then to "attachment".
                        var fileNameAtt = part.FileName ?? part.ContentType?.Name ?? "attachment";
                        msg.Attachments.Add(mem, fileNameAtt, -1L, false, "");
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warning("PST: attachment skipped.", ex);
                    }
                }

                msg.Save(outputPath);
            }
            finally
            {
                foreach (var s in openStreams)
                    s.Dispose();
            }
        }

        private static string SanitiseFileName(string name)
        {
            // Blank names become "email". The '/', '\' and ':' characters are also replaced
            // explicitly, because some platforms do not list them as invalid.
            if (string.IsNullOrWhiteSpace(name)) return "email";
            var sb = new StringBuilder(name.Trim());
            foreach (var c in Path.GetInvalidFileNameChars())
                sb.Replace(c, '_');
            sb.Replace('/', '_').Replace('\\', '_').Replace(':', '_');
            return sb.ToString();
        }
    }
}
