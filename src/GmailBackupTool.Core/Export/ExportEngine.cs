/*
 * Turns an account's stored EML backup into PST, MBOX, PDF, HTML, EML or MSG output under an
 * export root. ExportAsync validates input, collects the EML files, trims the list through the
 * commercial policy, asks ExportMailboxLayout for a per-folder plan and hands that plan to
 * RunMailboxExportAsync. RunMailboxExportAsync picks a strategy by format: a single PST mailbox,
 * one MBOX per folder, one merged PDF per folder, a producer/consumer PDF pipeline, or bounded
 * parallel per-email conversion. Every path reads through StorageService.ReadEmlAsync and parses
 * with MimeKit, and PDF output passes through BuildHtmlEmail and then a renderer serialised by
 * PdfRenderSync. Per-email failures are logged and then skipped or replaced by HTML or EML
 * fallbacks, while cancellation propagates and ends up as a failed Result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Storage;
using MimeKit;
using MsgKit;
using MsgKit.Enums;
using Task = System.Threading.Tasks.Task;

namespace GmailBackupTool.Core.Export
{
    /// <summary>
    /// Instance state is limited to the three read-only dependencies set in the constructor. PDF
    /// rendering, however, is serialised across all instances by the static PdfRenderSync lock.
    /// </summary>
    public class ExportEngine
    {
        /// <summary>
        /// Source of the backup root and of the EML bytes; every message read in this class goes
        /// through ReadEmlAsync on it.
        /// </summary>
        private readonly StorageService  _storage;
        /// <summary>
        /// Used only to fetch the message-file subject index that is handed to
        /// ExportMailboxLayout.Build.
        /// </summary>
        private readonly DatabaseService _db;
        /// <summary>
        /// Applied once per export through LimitEmailFiles, before any planning happens.
        /// </summary>
        private readonly GmailBackupTool.Core.Licensing.CommercialModePolicy _commercialPolicy;

        /// <summary>
        /// Processor count clamped to the range 4..12. For example, 2 cores give 4, 8 cores give 8
        /// and 32 cores give 12. This value bounds every semaphore and the PDF queue size in this
        /// class.
        /// </summary>
        private static readonly int MaxParallelExports =
            Math.Max(4, Math.Min(Environment.ProcessorCount, 12));

        /// <summary>
        /// Same clamp pattern applied to twice the processor count, bounded to 4..16. For example,
        /// 2 cores give 4, 4 cores give 8 and 12 cores give 16.
        /// </summary>
        private static readonly int MaxParallelMsgExports =
            Math.Max(4, Math.Min(Environment.ProcessorCount * 2, 16));

        /// <summary>UTF-8 without BOM for MBOX compatibility.</summary>
        private static readonly Encoding MboxFileEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// storage and db are required, and a null for either throws ArgumentNullException. A null
        /// policy falls back to the shared CommercialModePolicy.Instance.
        /// </summary>
        public ExportEngine(
            StorageService storage,
            DatabaseService db,
            GmailBackupTool.Core.Licensing.CommercialModePolicy commercialPolicy = null)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _db      = db      ?? throw new ArgumentNullException(nameof(db));
            _commercialPolicy = commercialPolicy ?? GmailBackupTool.Core.Licensing.CommercialModePolicy.Instance;
        }

        // ── PUBLIC: Export ────────────────────────────────────────────

        public async Task<Result> ExportAsync(
            string accountId,
            ExportFormat format,
            string outputFolder,
            ExportOptions exportOptions,
            IProgress<ExportProgressInfo> progress = null,
            CancellationToken token = default)
        {
            // Every expected problem returns a failed Result instead of throwing: a blank account
            // or folder, a missing backup, no files, or an empty plan. Exceptions from the export
            // itself are also caught below and turned into failures.
            if (string.IsNullOrWhiteSpace(accountId))
                return Result.Fail("Account ID is required.");

            if (string.IsNullOrWhiteSpace(outputFolder))
                return Result.Fail("Output folder is required.");

            // The options object is mutated in place. A caller's instance therefore comes back
            // with OutputFolder, SelectedFolderPaths and possibly AccountEmail and
            // ExportSessionFolder overwritten.
            exportOptions = exportOptions ?? new ExportOptions();
            exportOptions.OutputFolder = outputFolder;
            // When no separate email is given, the account id is used as AccountEmail. A session
            // folder name is generated only when none was supplied, so a caller can pass its own.
            if (string.IsNullOrWhiteSpace(exportOptions.AccountEmail))
                exportOptions.AccountEmail = accountId;
            if (string.IsNullOrWhiteSpace(exportOptions.ExportSessionFolder))
                exportOptions.ExportSessionFolder = ExportMailboxLayout.CreateExportSessionFolderName();
            // The folder selection is always reset to an empty list before planning, so Build
            // never sees a selection set by the caller.
            exportOptions.SelectedFolderPaths = new List<string>();
            // PST output is forced into the single-mailbox layout whatever mode was requested.
            if (format == ExportFormat.PST)
                exportOptions.LayoutMode = ExportLayoutMode.SingleMailboxFile;

            try
            {
                var emlRoot = _storage.GetEmailsRoot(accountId);

                if (!Directory.Exists(emlRoot))
                    return Result.Fail("No backup found for this account.");

                // Collects names ending in .eml, .eml.gz, .eml.enc and .eml.gz.enc. Each variant
                // is later read through the same ReadEmlAsync call.
                var emlFiles = GetAllEmlFiles(emlRoot);

                if (emlFiles.Count == 0)
                    return Result.Fail("No EML files found to export.");

                // The list returned by the policy replaces the full list for every step that
                // follows, including the plan's totals.
                emlFiles = _commercialPolicy.LimitEmailFiles(emlFiles);

                // Build receives this subject index together with the backup root, the file list
                // and the options.
                var subjectIndex = await _db.GetMessageFileSubjectIndexAsync(accountId, 2000).ConfigureAwait(false);
                var plan = ExportMailboxLayout.Build(emlRoot, emlFiles, exportOptions, subjectIndex);

                // A plan with no folders means nothing is left to write. This is reported as a
                // failure rather than as an empty export.
                if (plan.Folders.Count == 0)
                    return Result.Fail("No exportable emails were found in the selected folders.");

                // Only the export root is created here; each strategy creates its own per-folder
                // subdirectories.
                Directory.CreateDirectory(plan.ExportRoot);
                await RunMailboxExportAsync(plan, format, exportOptions, progress, token).ConfigureAwait(false);

                return Result.Ok();
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any strategy ends up here, so callers see a failed Result
                // rather than an OperationCanceledException. Files already written are not removed
                // by this method.
                return Result.Fail("Export was cancelled.");
            }
            catch (Exception ex)
            {
                // Only the exception message is kept in the Result; details survive only where
                // inner code logged the exception.
                return Result.Fail("Export failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Dispatches on format, and the order of the checks matters. PST and MBOX return first,
        /// then every other non-PDF format is forced to OneFilePerEmail. As a result, the
        /// OneFilePerFolder branch below can only run for PDF.
        /// </summary>
        private async Task RunMailboxExportAsync(
            ExportMailboxPlan plan,
            ExportFormat format,
            ExportOptions exportOptions,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            if (format == ExportFormat.PST)
            {
                await ExportPstMailboxAsync(plan, exportOptions, progress, token).ConfigureAwait(false);
                return;
            }

            if (format == ExportFormat.MBOX)
            {
                await ExportMboxMailboxAsync(plan, progress, token).ConfigureAwait(false);
                return;
            }

            if (format != ExportFormat.PDF)
                exportOptions.LayoutMode = ExportLayoutMode.OneFilePerEmail;

            // done is shared with the parallel tasks below and is changed there only through
            // Interlocked. total is the plan's count, not the number of files that succeed.
            int done = 0;
            int total = plan.TotalEmails;

            // Merged mode renders folders one after another. Inside each folder,
            // ExportMergedFolderAsync reports progress on that folder's own 1..n scale, and this
            // loop then reports the plan-wide count, so the percentage moves between the two
            // scales.
            if (exportOptions.LayoutMode == ExportLayoutMode.OneFilePerFolder)
            {
                foreach (var folder in plan.Folders)
                {
                    token.ThrowIfCancellationRequested();
                    // An empty folder produces neither a directory nor a file.
                    if (folder.Emails.Count == 0)
                        continue;

                    // Each folder gets a sanitised subdirectory. The merged PDF inside it is named
                    // from the folder name passed through SanitiseFileName with 80 as the length
                    // argument, plus .pdf.
                    var folderDir = Path.Combine(plan.ExportRoot, ExportMailboxLayout.SanitisePathSegment(folder.DisplayName));
                    Directory.CreateDirectory(folderDir);
                    const int maxNameLen = 80;
                    var mergedName = ExportMailboxLayout.SanitiseFileName(folder.DisplayName, maxNameLen) + ".pdf";
                    var destPath = Path.Combine(folderDir, mergedName);

                    // A folder whose emails all fail yields no PDF. An exception from the merge
                    // step itself propagates and ends the whole export.
                    await ExportMergedFolderAsync(folder.Emails, destPath, progress, token).ConfigureAwait(false);
                    done += folder.Emails.Count;
                    ReportProgress(progress, done, total, "Exported " + folder.DisplayName + " (" + folder.Emails.Count + " emails)");
                }

                return;
            }

            // Per-email PDF uses its own pipeline, so rendering stays on one consumer thread while
            // reading and HTML building run in parallel.
            if (format == ExportFormat.PDF)
            {
                await ExportPdfPerEmailAsync(plan, progress, token).ConfigureAwait(false);
                return;
            }

            // Every email gets a Task.Run immediately. The semaphore limits how many actually
            // convert at once to MaxParallelExports, so the task list grows with the plan but
            // parsed messages do not pile up.
            using var sem = new SemaphoreSlim(MaxParallelExports);
            var tasks     = new List<Task>();

            foreach (var folder in plan.Folders)
            {
                var folderDir = Path.Combine(plan.ExportRoot,
                    ExportMailboxLayout.SanitisePathSegment(folder.DisplayName));
                Directory.CreateDirectory(folderDir);

                var ext = ExportMailboxLayout.GetPerEmailExtension(format);

                foreach (var email in folder.Emails)
                {
                    token.ThrowIfCancellationRequested();

                    var dest = Path.Combine(folderDir, email.FileBaseName + ext);
                    // Per-iteration copies give each lambda its own email and destination.
                    var capturedEmail = email;
                    var capturedDest  = dest;

                    tasks.Add(Task.Run(async () =>
                    {
                        // The wait honours the token, so queued tasks give up before taking a slot
                        // once cancellation is requested. The release sits in finally, so a failed
                        // conversion never keeps a slot.
                        await sem.WaitAsync(token).ConfigureAwait(false);
                        try
                        {
                            await ExportSingleEmailAsync(capturedEmail.EmlPath, format, capturedDest, token).ConfigureAwait(false);
                            // Completions are counted in finish order, not plan order. finished is
                            // the value after this increment, so the third task to finish reports
                            // 3.
                            var finished = Interlocked.Increment(ref done);
                            ReportProgress(
                                progress,
                                finished,
                                total,
                                "Exported: " + capturedEmail.FileBaseName + ext);
                        }
                        finally
                        {
                            sem.Release();
                        }
                    }, token));
                }
            }

            // Failures are counted rather than thrown. ExportSingleEmailAsync logs and rethrows,
            // and each such fault is counted here. The export still ends as a success, with a
            // summary progress message when anything failed.
            int failures = await AwaitAllIgnoringFaultsAsync(tasks, token, throwIfAnyFailed: false).ConfigureAwait(false);
            if (failures > 0)
                ReportProgress(progress, done, total, $"{failures} email(s) could not be exported — see Logs folder.");
        }

        /// <summary>
        /// Awaits tasks strictly in list order and checks the token before each await. An
        /// OperationCanceledException from any task is rethrown at once, without awaiting the
        /// remaining tasks. Every other exception is logged and counted. With throwIfAnyFailed set,
        /// a non-zero count becomes a single InvalidOperationException after the loop; otherwise
        /// the count is returned.
        /// </summary>
        private static async Task<int> AwaitAllIgnoringFaultsAsync(
            IEnumerable<Task> tasks,
            CancellationToken token,
            bool throwIfAnyFailed = true)
        {
            var failures = 0;

            foreach (var task in tasks)
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    await task.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    failures++;
                    AppLogger.Warning("Parallel export task failed.", ex);
                }
            }

            if (failures > 0 && throwIfAnyFailed)
                throw new InvalidOperationException($"{failures} export task(s) failed. See the Logs folder for details.");

            return failures;
        }

        /// <summary>
        /// Runs the synchronous PST writer on a pool thread. PstMailboxExportService is given a
        /// callback that takes a path. The callback returns either the bytes after
        /// ExportWatermark.ApplyToEmlBytes, or null when the read fails, yields null, or throws.
        /// </summary>
        private async Task ExportPstMailboxAsync(
            ExportMailboxPlan plan,
            ExportOptions exportOptions,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            await Task.Run(() =>
            {
                try
                {
                    Pst.PstMailboxExportService.ExportMailbox(
                        plan,
                        exportOptions,
                        path =>
                        {
                            try
                            {
                                // The lambda must return its value synchronously, so the
                                // asynchronous read is blocked on with GetResult.
                                var read = _storage.ReadEmlAsync(path, token).ConfigureAwait(false).GetAwaiter().GetResult();
                                if (!read.IsSuccess || read.Value == null)
                                    return null;
                                return ExportWatermark.ApplyToEmlBytes(read.Value);
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Warning("PST export: failed to read " + path + ".", ex);
                                return null;
                            }
                        },
                        progress,
                        token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown without logging. Other errors are logged once here
                    // and rethrown, so ExportAsync reports them as a failed Result.
                    throw;
                }
                catch (Exception ex)
                {
                    AppLogger.Error("PST mailbox export failed.", ex);
                    throw;
                }
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes one .mbox file per folder, in plan order. A folder's messages are loaded in
        /// parallel but written one after another in their original order.
        /// </summary>
        private async Task ExportMboxMailboxAsync(
            ExportMailboxPlan plan,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            int done  = 0;
            int total = plan.TotalEmails;

            foreach (var folder in plan.Folders)
            {
                token.ThrowIfCancellationRequested();
                if (folder.Emails.Count == 0)
                    continue;

                var folderDir = Path.Combine(plan.ExportRoot,
                    ExportMailboxLayout.SanitisePathSegment(folder.DisplayName));
                Directory.CreateDirectory(folderDir);

                var fileLabel = ExportMailboxLayout.SanitiseFileName(folder.DisplayName, 80);
                var destPath  = Path.Combine(folderDir, fileLabel + ".mbox");

                // Unreadable or unparsable emails are dropped from messages. A folder left with no
                // messages is skipped without a file or a progress report.
                var messages = await LoadMessagesParallelAsync(folder.Emails, token).ConfigureAwait(false);
                if (messages.Count == 0)
                    continue;

                await WriteMboxFileAsync(messages, destPath, token).ConfigureAwait(false);
                // done advances by the folder's planned count, dropped emails included, while the
                // status text shows how many messages were actually written out.
                done += folder.Emails.Count;
                ReportProgress(progress, done, total,
                    "Exported " + folder.DisplayName + " (" + messages.Count + " emails)");
            }
        }

        /// <summary>
        /// Producer/consumer PDF export. All destinations are computed first, so the total is known
        /// up front. Prep tasks then read, parse and build HTML in parallel and push PdfExportJob
        /// items into a bounded BlockingCollection. A single consumer renders the jobs to files in
        /// the order they arrive.
        /// </summary>
        private async Task ExportPdfPerEmailAsync(
            ExportMailboxPlan plan,
            IProgress<ExportProgressInfo> progress,
            CancellationToken token)
        {
            // Folder directories are created here, before any work starts, even for folders whose
            // emails later fail.
            var work = new List<(ExportEmailItem Email, string DestPath)>();
            foreach (var folder in plan.Folders)
            {
                var folderDir = Path.Combine(plan.ExportRoot,
                    ExportMailboxLayout.SanitisePathSegment(folder.DisplayName));
                Directory.CreateDirectory(folderDir);

                foreach (var email in folder.Emails)
                    work.Add((email, Path.Combine(folderDir, email.FileBaseName + ".pdf")));
            }

            int totalEmails = work.Count;
            // With no work, no consumer is started and no progress is reported.
            if (totalEmails == 0)
                return;

            int completedPdfs = 0;
            // The bound limits how much prepared HTML waits for the renderer. MaxParallelExports
            // is 4..12, so capacity ends up 4..8: 12 gives min(12, 8) = 8, and 6 gives 6.
            int queueCapacity = Math.Max(4, Math.Min(MaxParallelExports, 8));
            var renderQueue = new BlockingCollection<PdfExportJob>(queueCapacity);

            var consumerTask = Task.Run(() =>
            {
                try
                {
                    // GetConsumingEnumerable blocks until a job arrives and ends once
                    // CompleteAdding has been called and the queue is drained. Passing the token
                    // makes it throw on cancellation instead of waiting forever.
                    foreach (var job in renderQueue.GetConsumingEnumerable(token))
                    {
                        token.ThrowIfCancellationRequested();
                        // A render failure for one job is not fatal. The already-built PDF-mode
                        // HTML is written as an .html file next to the intended PDF path instead.
                        try
                        {
                            WritePdfToFile(job.Html, job.Attachments, job.DestPath);
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Warning(
                                "PDF export failed; writing HTML fallback for " + job.DestPath + ".",
                                ex);
                            WritePdfHtmlFallback(job.Html, job.DestPath);
                        }

                        // The count includes fallbacks, so progress advances for every job taken
                        // from the queue. Emails whose prep failed are never queued or counted, so
                        // the last report can stay below totalEmails.
                        int imageIndex = Interlocked.Increment(ref completedPdfs);
                        ReportProgress(
                            progress,
                            imageIndex,
                            totalEmails,
                            "Exporting PDF " + imageIndex + "/" + totalEmails + ": " + job.FileLabel);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                finally
                {
                    // A consumer that stops early must not leave producers blocked on the full queue.
                    renderQueue.CompleteAdding();
                }
            }, token);

            try
            {
                // One prep task is created per email at once, and prepSem limits concurrent
                // reading and HTML building. A prep task keeps its slot while Add blocks on a full
                // queue, so a slow renderer throttles prep as well.
                using (var prepSem = new SemaphoreSlim(MaxParallelExports))
                {
                    var prepTasks = new Task[work.Count];

                    for (int i = 0; i < work.Count; i++)
                    {
                        var item = work[i];
                        prepTasks[i] = PreparePdfExportJobAsync(item.Email, item.DestPath, renderQueue, prepSem, token);
                    }

                    // Prep faults are already logged inside PreparePdfExportJobAsync, so this call
                    // only waits. Cancellation rethrows into the catch below.
                    await AwaitAllIgnoringFaultsAsync(prepTasks, token, throwIfAnyFailed: false).ConfigureAwait(false);
                }

                // Closing the queue after every prep task has finished lets the consumer drain the
                // remaining jobs and exit. Awaiting it then surfaces a consumer cancellation or
                // fault here.
                renderQueue.CompleteAdding();
                await consumerTask.ConfigureAwait(false);
            }
            catch
            {
                // On any failure, the queue is closed and the consumer is awaited with its result
                // swallowed, so no render is still running when the original exception is
                // rethrown.
                try { renderQueue.CompleteAdding(); } catch { /* best effort */ }
                try { await consumerTask.ConfigureAwait(false); } catch { /* best effort */ }
                throw;
            }
        }

        /// <summary>
        /// Builds one job, or silently skips the email when the read fails or the parse returns
        /// null. Any other error is logged and swallowed, including an InvalidOperationException
        /// from Add after the consumer has closed the queue. Only cancellation propagates, and the
        /// semaphore slot is released in every case.
        /// </summary>
        private async Task PreparePdfExportJobAsync(
            ExportEmailItem email,
            string destPath,
            BlockingCollection<PdfExportJob> renderQueue,
            SemaphoreSlim prepSem,
            CancellationToken token)
        {
            await prepSem.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var read = await _storage.ReadEmlAsync(email.EmlPath, token).ConfigureAwait(false);
                if (read.IsFailure)
                    return;

                var message = await LoadMimeMessageAsync(read.Value, token).ConfigureAwait(false);
                if (message == null)
                    return;

                var embedded = EmailAttachmentHelper.CollectEmbedded(message);
                // HTML is built in PDF mode, which wraps the body in the email-content div that
                // the structured render fallback later searches for.
                var html = BuildHtmlEmail(message, embedded, forPdfExport: true);

                renderQueue.Add(new PdfExportJob
                {
                    DestPath = destPath,
                    Html = html,
                    FileLabel = email.FileBaseName + ".pdf",
                    Attachments = embedded
                }, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    "PDF prep skipped for " + Path.GetFileName(email.EmlPath) + ".",
                    ex);
            }
            finally
            {
                prepSem.Release();
            }
        }

        /// <summary>
        /// Per-email PDF requests both catalog file embedding and per-page watermarking. Any
        /// exception from rendering or composing reaches the caller, which then writes an HTML
        /// fallback.
        /// </summary>
        private void WritePdfToFile(
            string html,
            IReadOnlyList<EmbeddedEmailAttachment> attachments,
            string destPath)
        {
            var pdfBytes = BuildEmailPdfBytes(html, attachments, embedPortableFiles: true, watermarkEachPage: true);
            File.WriteAllBytes(destPath, pdfBytes);
        }

        /// <summary>
        /// Builds one PDF per email: trial watermark (when applicable), embedded attachment catalog, and real file attachments.
        /// </summary>
        private byte[] BuildEmailPdfBytes(
            string html,
            IReadOnlyList<EmbeddedEmailAttachment> attachments,
            bool embedPortableFiles = true,
            bool watermarkEachPage = true)
        {
            // RenderHtmlToPdfBytes already retries with simpler HTML. An exception from this call
            // therefore means all three render attempts failed, or else the composer failed.
            var pdf = RenderHtmlToPdfBytes(html);
            return PdfDocumentComposer.BuildEmailExport(
                pdf,
                attachments,
                embedPortableFilesInCatalog: embedPortableFiles,
                watermarkEachPage: watermarkEachPage);
        }

        /// <summary>
        /// Replaces a trailing .pdf in any case with .html, and otherwise appends .html:
        /// out/Mail.PDF becomes out/Mail.html and out/Mail becomes out/Mail.html. The text is
        /// written as UTF-8 without BOM, and a null html writes an empty file.
        /// </summary>
        private static void WritePdfHtmlFallback(string html, string destPath)
        {
            string htmlPath = destPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? destPath.Substring(0, destPath.Length - 4) + ".html"
                : destPath + ".html";
            File.WriteAllText(htmlPath, html ?? string.Empty, new UTF8Encoding(false));
        }

        // ── PRIVATE: Single Email Export ──────────────────────────────

        private async Task ExportSingleEmailAsync(
            string                    emlPath,
            ExportFormat              format,
            string                    destPath,
            CancellationToken         token)
        {
            // Every failure is logged with the file name and format, then rethrown so the parallel
            // loop counts it. A failed read becomes an IOException and a failed parse an
            // InvalidDataException, so both are counted like conversion errors.
            try
            {

            var readResult = await _storage.ReadEmlAsync(
                emlPath, token).ConfigureAwait(false);

            if (readResult.IsFailure) throw new IOException(readResult.ErrorMessage);

            var message = await LoadMimeMessageAsync(
                readResult.Value, token).ConfigureAwait(false);

            if (message == null) throw new InvalidDataException("The message could not be parsed.");

            // Attachments are embedded in the output, not extracted to disk.
            var embedded = EmailAttachmentHelper.CollectEmbedded(message);

            // MBOX and PST never reach this switch, because RunMailboxExportAsync handles them
            // first. A format without a case writes nothing, yet the caller still counts it as
            // finished.
            switch (format)
            {
                case ExportFormat.PDF:
                    await ExportPdfSingleAsync(message, destPath, embedded, token).ConfigureAwait(false);
                    break;

                case ExportFormat.HTML:
                    var html = BuildHtmlEmail(message, embedded);
                    await WriteAllTextAsync(destPath, html, token).ConfigureAwait(false);
                    break;

                case ExportFormat.EML:
                    // EML output writes the stored bytes passed through
                    // ExportWatermark.ApplyToEmlBytes rather than re-serialising the parsed
                    // message. The stored MIME structure is therefore kept apart from whatever
                    // that call changes.
                    await WriteAllBytesAsync(
                        destPath,
                        ExportWatermark.ApplyToEmlBytes(readResult.Value),
                        token).ConfigureAwait(false);
                    break;

                case ExportFormat.MSG:
                    // The already-collected attachments are passed on, so WriteMsgFile does not
                    // collect them a second time.
                    await WriteMsgFileAsync(message, destPath, token, embedded).ConfigureAwait(false);
                    break;
            }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    "Export skipped for " + Path.GetFileName(emlPath) + " (" + format + ").",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// On any PDF failure, the HTML fallback is rebuilt in non-PDF mode, with the filtered
        /// body, overlay and screen styles. The queue consumer, in contrast, writes its PDF-mode
        /// HTML as is. The file name swaps .pdf for .html in the same way as WritePdfHtmlFallback.
        /// </summary>
        private async Task ExportPdfSingleAsync(
            MimeMessage message,
            string destPath,
            IReadOnlyList<EmbeddedEmailAttachment> embedded,
            CancellationToken token)
        {
            try
            {

            var html = BuildHtmlEmail(message, embedded, forPdfExport: true);

            WritePdfToFile(html, embedded, destPath);
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    "PDF export failed; writing HTML fallback for " + destPath + ".",
                    ex);

                var html = BuildHtmlEmail(message, embedded, forPdfExport: false);
                string htmlPath = destPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                    ? destPath.Substring(0, destPath.Length - 4) + ".html"
                    : destPath + ".html";

                await WriteAllTextAsync(htmlPath, html, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Gathers attachments for the merged PDF catalog. Entries with no data are skipped. Inline
        /// parts with a Content-ID are also skipped, since those are the ones
        /// RewriteInlineContentIds can reference from the body. An inline part without a Content-ID
        /// is still added.
        /// </summary>
        private static void CollectCatalogAttachments(
            List<EmbeddedEmailAttachment> target,
            IReadOnlyList<EmbeddedEmailAttachment> attachments)
        {
            if (target == null || attachments == null)
                return;

            foreach (var att in attachments)
            {
                if (att == null || att.Data == null || att.Data.Length == 0)
                    continue;

                if (att.IsInline && !string.IsNullOrEmpty(att.ContentId))
                    continue;

                target.Add(att);
            }
        }

        /// <summary>
        /// Renders each email in <paramref name="emails"/> as its own PDF, then merges the
        /// parts into one document. All file attachments across all emails are embedded once
        /// in the merged output.
        /// </summary>
        private async Task ExportMergedFolderAsync(
            IReadOnlyList<ExportEmailItem>  emails,
            string                          destPath,
            IProgress<ExportProgressInfo>   progress,
            CancellationToken               token)
        {
            // Emails are rendered one at a time. Each part is built without catalog files or
            // watermark, because both are applied once to the merged result.
            try
            {
                if (emails == null || emails.Count == 0)
                    return;

                var pdfParts            = new List<byte[]>(emails.Count);
                var catalogAttachments  = new List<EmbeddedEmailAttachment>();

                for (int i = 0; i < emails.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var email = emails[i];

                    // Per-email errors are logged and skipped here, including an
                    // OperationCanceledException thrown inside the read. Cancellation then
                    // surfaces at the next ThrowIfCancellationRequested or at the final write.
                    try
                    {
                        var read = await _storage.ReadEmlAsync(email.EmlPath, token).ConfigureAwait(false);
                        if (read.IsFailure)
                        {
                            AppLogger.Warning("Merged PDF: skipped unreadable EML: " + email.EmlPath);
                            continue;
                        }

                        var message = await LoadMimeMessageAsync(read.Value, token).ConfigureAwait(false);
                        if (message == null)
                        {
                            AppLogger.Warning("Merged PDF: skipped invalid MIME: " + email.EmlPath);
                            continue;
                        }

                        var embedded = EmailAttachmentHelper.CollectEmbedded(message);
                        CollectCatalogAttachments(catalogAttachments, embedded);

                        var html     = BuildHtmlEmail(message, embedded, forPdfExport: true);
                        var emailPdf = BuildEmailPdfBytes(html, embedded, embedPortableFiles: false, watermarkEachPage: false);

                        if (emailPdf != null && emailPdf.Length > 0)
                            pdfParts.Add(emailPdf);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warning("Merged PDF: skipped " + Path.GetFileName(email.EmlPath) + ".", ex);
                    }

                    // Progress is reported for every email, skipped or not, on this folder's own
                    // scale; the 3rd of 10 emails gives 30%.
                    ReportProgress(progress, i + 1, emails.Count,
                        "Rendering merged PDF " + (i + 1) + "/" + emails.Count + "…");
                }

                // If every email was skipped, no file is written and the method returns normally.
                if (pdfParts.Count == 0)
                {
                    AppLogger.Warning("Merged PDF export produced no pages for " + destPath + ".");
                    return;
                }

                // The parts are merged with per-page watermarking, and then every collected
                // catalog attachment is embedded into the merged bytes before the single write.
                var merged = PdfDocumentComposer.MergeParts(pdfParts, watermarkEachPage: true);
                merged = PdfBinaryFileEmbedder.EmbedAttachments(merged, catalogAttachments);
                await WriteAllBytesAsync(destPath, merged, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Merged PDF export failed for " + destPath + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Loads and parses a folder's emails with at most MaxParallelExports reads in flight. Each
        /// task writes only to its own slot of a preallocated array, so no locking is needed and
        /// the result keeps the input order. Unreadable or unparsable emails leave null slots,
        /// which are dropped. Parsed messages pass through ExportWatermark.ApplyToMimeMessage
        /// before they are kept.
        /// </summary>
        private async Task<List<MimeMessage>> LoadMessagesParallelAsync(
            IReadOnlyList<ExportEmailItem> emails,
            CancellationToken              token)
        {
            if (emails == null || emails.Count == 0)
                return new List<MimeMessage>();

            var slots = new MimeMessage[emails.Count];
            using var sem = new SemaphoreSlim(MaxParallelExports);
            var tasks = new Task[emails.Count];

            for (int i = 0; i < emails.Count; i++)
            {
                var index = i;
                var email = emails[i];

                tasks[i] = Task.Run(async () =>
                {
                    await sem.WaitAsync(token).ConfigureAwait(false);
                    try
                    {
                        var read = await _storage.ReadEmlAsync(email.EmlPath, token).ConfigureAwait(false);
                        if (read.IsFailure)
                            return;

                        var message = await LoadMimeMessageAsync(read.Value, token).ConfigureAwait(false);
                        if (message != null)
                            ExportWatermark.ApplyToMimeMessage(message);
                        slots[index] = message;
                    }
                    finally
                    {
                        sem.Release();
                    }
                }, token);
            }

            // Faults in individual tasks are logged and counted but otherwise ignored; only
            // cancellation propagates from here.
            await AwaitAllIgnoringFaultsAsync(tasks, token, throwIfAnyFailed: false).ConfigureAwait(false);

            var messages = new List<MimeMessage>(emails.Count);
            foreach (var msg in slots)
            {
                if (msg != null)
                    messages.Add(msg);
            }

            return messages;
        }

        /// <summary>
        /// Returns quietly when the read fails or the bytes do not parse. ExportSingleEmailAsync,
        /// by contrast, throws in both of these cases.
        /// </summary>
        private async Task ExportMsgFromEmlAsync(
            string            emlPath,
            string            destPath,
            CancellationToken token)
        {

            var readResult = await _storage.ReadEmlAsync(
                emlPath, token).ConfigureAwait(false);

            if (readResult.IsFailure) return;

            var message = await LoadMimeMessageAsync(
                readResult.Value, token).ConfigureAwait(false);

            if (message == null) return;

            await WriteMsgFileAsync(
                message, destPath, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the MSG file on a pool thread. Any exception, including cancellation of the
        /// Task.Run, triggers the EML fallback: a trailing .msg in any case becomes .eml, otherwise
        /// .eml is appended, and the parsed message is re-serialised there. An error during that
        /// fallback write propagates.
        /// </summary>
        private async Task WriteMsgFileAsync(
            MimeMessage                       message,
            string                            destPath,
            CancellationToken                 token,
            IReadOnlyList<EmbeddedEmailAttachment> embeddedAttachments = null)
        {
            try
            {
            await Task.Run(() =>
            {
                WriteMsgFile(message, destPath, embeddedAttachments);
            }, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    "MSG export failed; writing EML fallback for " + destPath + ".",
                    ex);

                string emlPath = destPath.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
                    ? destPath.Substring(0, destPath.Length - 4) + ".eml"
                    : destPath + ".eml";

                await WriteMimeBytesAsync(message, emlPath, token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns null for null or empty input and for any exception during parsing, cancellation
        /// included. Callers therefore treat null as skip or fail and never see a parse exception.
        /// </summary>
        private async Task<MimeMessage> LoadMimeMessageAsync(
            byte[]            emlBytes,
            CancellationToken token)
        {
            if (emlBytes == null || emlBytes.Length == 0)
                return null;

            try
            {
                using var mem = new MemoryStream(emlBytes);
                return await MimeMessage.LoadAsync(mem, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Failed to parse EML message.", ex);
                return null;
            }
        }

        /// <summary>
        /// Re-serialises the parsed message into memory, then writes it in one call. A null message
        /// writes nothing, and errors are logged and rethrown.
        /// </summary>
        private async Task WriteMimeBytesAsync(
            MimeMessage       message,
            string            destPath,
            CancellationToken token)
        {
            if (message == null)
                return;

            try
            {
                using var outMem = new MemoryStream();
                await message.WriteToAsync(outMem, token).ConfigureAwait(false);
                await WriteAllBytesAsync(destPath, outMem.ToArray(), token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Warning(
                    "Failed to write EML file: " + destPath + ".",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Each message gets a From line with sender and date, then its MIME bytes with lines
        /// starting "From " escaped by a leading &gt;, then a blank separator line. A failure on
        /// one message is logged and that message is skipped. If none were written, the file is
        /// deleted. If opening fails or the loop throws, for example on cancellation, the partial
        /// file is deleted and the error rethrown.
        /// </summary>
        private async Task WriteMboxFileAsync(
            IReadOnlyList<MimeMessage> messages,
            string                     destPath,
            CancellationToken          token)
        {
            int messagesWritten = 0;

            try
            {
                // The text writer wraps the same FileStream with leaveOpen set. The From line goes
                // through the writer, while the body bytes go straight to the stream.
                using (var fileStream = new FileStream(
                    destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(
                    fileStream, MboxFileEncoding, bufferSize: 4096, leaveOpen: true))
                {
                    for (int i = 0; i < messages.Count; i++)
                    {
                        token.ThrowIfCancellationRequested();

                        var message = messages[i];
                        if (message == null)
                            continue;

                        try
                        {
                            byte[] emlBytes;
                            using (var outMem = new MemoryStream())
                            {
                                await message.WriteToAsync(outMem, token).ConfigureAwait(false);
                                emlBytes = outMem.ToArray();
                            }

                            var fromLine = "From " + GetSender(message) + " " + FormatMboxFromDate(message);
                            await writer.WriteLineAsync(fromLine).ConfigureAwait(false);
                            // The flush must come before the raw writes; otherwise the buffered
                            // From line would land after the body bytes written directly to
                            // fileStream.
                            await writer.FlushAsync().ConfigureAwait(false);

                            WriteMboxMessageBody(fileStream, emlBytes);
                            // WriteMboxMessageBody always ends on a newline, so this extra byte
                            // leaves an empty line between messages.
                            await fileStream.WriteAsync(new[] { (byte)'\n' }, 0, 1, token).ConfigureAwait(false);
                            messagesWritten++;
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Warning(
                                "MBOX export skipped one message in " + Path.GetFileName(destPath) + ".",
                                ex);
                        }
                    }
                }

                // This check runs after both usings are disposed, so the file is already closed
                // when it is deleted.
                if (messagesWritten == 0 && File.Exists(destPath))
                    File.Delete(destPath);
            }
            catch (Exception ex)
            {
                if (File.Exists(destPath))
                {
                    try { File.Delete(destPath); }
                    catch { /* best effort */ }
                }

                AppLogger.Warning("MBOX file write failed: " + destPath + ".", ex);
                throw;
            }
        }

        /// <summary>
        /// Renders under the static PdfRenderSync lock, so only one render runs at a time across
        /// all instances. Three attempts are made in order: the page as given, the result of
        /// SimplifyExportPageForPdfRender, and BuildStructuredPdfFallbackHtml. The first two
        /// failures are logged, and a failure of the third propagates. Blank input renders an empty
        /// page.
        /// </summary>
        private byte[] RenderHtmlToPdfBytes(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                html = "<html><body></body></html>";

            lock (PdfRenderSync)
            {
                try
                {
                    return RenderHtmlToPdfBytesCore(html);
                }
                catch (Exception ex)
                {
                    AppLogger.Warning(
                        "PDF HTML render failed; retrying with simplified export layout.",
                        ex);
                }

                try
                {
                    var simplified = EmailHtmlSanitizer.SimplifyExportPageForPdfRender(html);
                    return RenderHtmlToPdfBytesCore(simplified);
                }
                catch (Exception ex)
                {
                    AppLogger.Warning(
                        "PDF simplified render failed; using structured text layout.",
                        ex);
                }

                return RenderHtmlToPdfBytesCore(BuildStructuredPdfFallbackHtml(html));
            }
        }

        /// <summary>
        /// Rebuilds a compact PDF body from the export page (subject/meta + text body only).
        /// </summary>
        private static string BuildStructuredPdfFallbackHtml(string exportPageHtml)
        {
            // The scraping relies on the exact markup BuildHtmlEmail writes: the h2 in the header,
            // <span>Label:</span> in the meta block, and the single-quoted email-content div. Any
            // piece that is missing falls back to a placeholder.
            string subject = ExtractExportPageField(exportPageHtml, "<h2>", "</h2>") ?? "(No subject)";
            string from = ExtractExportPageMetaValue(exportPageHtml, "From:") ?? "—";
            string to = ExtractExportPageMetaValue(exportPageHtml, "To:") ?? "—";
            string date = ExtractExportPageMetaValue(exportPageHtml, "Date:") ?? "—";
            // Body text runs only up to the first closing div after the email-content marker, so
            // text after a nested div inside the body is not included.
            string bodyText = ExtractExportPageBodyText(exportPageHtml);

            if (string.IsNullOrWhiteSpace(bodyText))
                bodyText = "(Email content could not be rendered as PDF.)";

            // Every value is HTML-encoded and the body goes into a pre block. The resulting page
            // carries no markup from the email itself, only these fixed styles.
            return "<!DOCTYPE html>\n" +
                   "<html>\n<head>\n" +
                   "<meta charset='utf-8'/>\n<style>\n" +
                   "  body      { font-family: Arial, sans-serif; font-size: 14px;\n" +
                   "               margin: 0; padding: 0; background: #f4f6f9; text-align: center; }\n" +
                   "  .header   { background: #1a2e45; color: white; padding: 16px 24px; page-break-inside: avoid; text-align: center; }\n" +
                   "  .header h2{ margin: 0; font-size: 16px; text-align: center; }\n" +
                   "  .meta     { background: white; border-bottom: 1px solid #e0e6ed;\n" +
                   "               padding: 12px 24px; font-size: 13px; color: #5f7a99; page-break-inside: avoid; text-align: center; }\n" +
                   "  .meta span{ font-weight: bold; color: #1a2e45; }\n" +
                   "  .meta div { text-align: center; }\n" +
                   "  .body     { background: white; padding: 16px 12px; text-align: center; max-width: 680px; margin: 0 auto; }\n" +
                   "  .email-content pre { white-space: pre-wrap; word-wrap: break-word; margin: 0; text-align: center; }\n" +
                   "</style>\n</head>\n<body>\n" +
                   "<div class='header'><h2>" + WebUtility.HtmlEncode(subject) + "</h2></div>\n" +
                   "<div class='meta'>\n" +
                   "  <div><span>From:</span> " + WebUtility.HtmlEncode(from) + "</div>\n" +
                   "  <div><span>To:</span> " + WebUtility.HtmlEncode(to) + "</div>\n" +
                   "  <div><span>Date:</span> " + WebUtility.HtmlEncode(date) + "</div>\n" +
                   "</div>\n" +
                   "<div class='body'><div class='email-content'><pre>" +
                   WebUtility.HtmlEncode(bodyText) +
                   "</pre></div></div>\n</body>\n</html>";
        }

        /// <summary>
        /// Takes the first openTag match and the first closeTag after it, ignoring case, then
        /// strips tags: &lt;h2&gt;Hi &lt;b&gt;there&lt;/b&gt;&lt;/h2&gt; yields "Hi there". Returns
        /// null when either tag is missing.
        /// </summary>
        private static string ExtractExportPageField(string html, string openTag, string closeTag)
        {
            int start = html.IndexOf(openTag, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return null;

            start += openTag.Length;
            int end = html.IndexOf(closeTag, start, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
                return null;

            return StripHtmlTags(html.Substring(start, end - start)).Trim();
        }

        private static string ExtractExportPageMetaValue(string html, string label)
        {
            string marker = "<span>" + label + "</span>";
            int start = html.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return null;

            start += marker.Length;
            int end = html.IndexOf("</div>", start, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
                return null;

            return StripHtmlTags(html.Substring(start, end - start)).Trim();
        }

        /// <summary>
        /// With no email-content marker, the whole page is stripped to text. With no closing div,
        /// everything after the marker is used.
        /// </summary>
        private static string ExtractExportPageBodyText(string html)
        {
            const string startTag = "<div class='email-content'>";
            int start = html.IndexOf(startTag, StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return StripHtmlTags(html).Trim();

            start += startTag.Length;
            int end = html.IndexOf("</div>", start, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
                return StripHtmlTags(html.Substring(start)).Trim();

            return StripHtmlTags(html.Substring(start, end - start)).Trim();
        }

        /// <summary>
        /// Ensures fonts are configured before each render, then renders A4 pages with a margin of
        /// 20 and routes every image through OnPdfImageLoad. The document is saved to memory and
        /// disposed. A null document becomes an exception, so the caller's retries still run.
        /// </summary>
        private static byte[] RenderHtmlToPdfBytesCore(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                html = "<html><body></body></html>";

            PdfFontSetup.EnsureConfigured();
            EventHandler<TheArtOfDev.HtmlRenderer.Core.Entities.HtmlImageLoadEventArgs> onImageLoad = OnPdfImageLoad;
            var document = TheArtOfDev.HtmlRenderer.PdfSharp.PdfGenerator.GeneratePdf(
                html,
                PdfSharp.PageSize.A4,
                20,
                null,
                null,
                onImageLoad);

            if (document == null)
                throw new InvalidOperationException("PDF generator returned null.");

            using (document)
            using (var mem = new MemoryStream())
            {
                document.Save(mem);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// Takes over every image load. Remote http, https and protocol-relative sources get an
        /// empty callback, so no network request is made; all other sources go to
        /// PdfImageLoader.TryLoad. A null result, a blank source or any exception also ends in an
        /// empty callback, which leaves the image out instead of failing the render.
        /// </summary>
        private static void OnPdfImageLoad(object sender, TheArtOfDev.HtmlRenderer.Core.Entities.HtmlImageLoadEventArgs e)
        {
            if (e == null)
                return;

            // Setting Handled tells the renderer that this handler supplies the result through
            // Callback.
            e.Handled = true;

            try
            {
                if (!string.IsNullOrWhiteSpace(e.Src))
                {
                    if (IsRemotePdfImageUrl(e.Src))
                    {
                        e.Callback();
                        return;
                    }

                    var loaded = PdfImageLoader.TryLoad(e.Src);
                    if (loaded != null)
                    {
                        e.Callback(loaded);
                        return;
                    }
                }
            }
            catch
            {
                /* skip broken image */
            }

            e.Callback();
        }

        /// <summary>
        /// Protocol-relative sources are treated as https, so //host/a.png counts as remote. cid:,
        /// data: and relative paths return false.
        /// </summary>
        private static bool IsRemotePdfImageUrl(string src)
        {
            if (string.IsNullOrWhiteSpace(src))
                return false;

            src = src.Trim();
            if (src.StartsWith("//", StringComparison.Ordinal))
                src = "https:" + src;

            return src.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops script and style elements with their content, replaces every other tag with a
        /// space and collapses whitespace: &lt;p&gt;A&lt;/p&gt;&lt;p&gt;B&lt;/p&gt; becomes "A B".
        /// Entities such as &amp;amp; are left as they are.
        /// </summary>
        private static string StripHtmlTags(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;

            var noScripts = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1>", string.Empty,
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var noTags = Regex.Replace(noScripts, "<[^>]+>", " ");
            return Regex.Replace(noTags, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Builds an MSG with MsgKit from the parsed message. The first From entry is used only
        /// when it is a MailboxAddress; otherwise fixed placeholder sender values are used. A
        /// recipient error is logged, and the message is still saved with the recipients added
        /// before the error.
        /// </summary>
        private static void WriteMsgFile(
            MimeMessage                         message,
            string                              outputPath,
            IReadOnlyList<EmbeddedEmailAttachment> embeddedAttachments = null)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            var attachments = embeddedAttachments ?? EmailAttachmentHelper.CollectEmbedded(message);

            var sender     = message.From?.Count > 0
                ? message.From[0] as MailboxAddress
                : null;
            var senderAddr = sender?.Address ?? "unknown@unknown.com";
            var senderName = sender?.Name    ?? "Unknown";

            using var msg = new Email(
                new Sender(senderAddr, senderName,
                    AddressType.Smtp, MessageFormat.TextAndHtml, false, true),
                message.Subject ?? string.Empty,
                false, false, false);

            try
            {
                // Only To and Cc are copied. Mailboxes enumerates mailbox addresses, including the
                // members of groups.
                if (message.To != null)
                {
                    foreach (var to in message.To.Mailboxes)
                        msg.Recipients.AddTo(to.Address, to.Name,
                            AddressType.Smtp, MapiObjectType.MAPI_MAILUSER,
                            RecipientRowDisplayType.MessagingUser);
                }

                if (message.Cc != null)
                {
                    foreach (var cc in message.Cc.Mailboxes)
                        msg.Recipients.AddCc(cc.Address, cc.Name,
                            AddressType.Smtp, MapiObjectType.MAPI_MAILUSER,
                            RecipientRowDisplayType.MessagingUser);
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warning("MSG recipients partially skipped for " + outputPath + ".", ex);
            }

            // HTML wins over text, and each body goes through the matching ExportWatermark
            // injection. A message with neither body still gets a text body built from an empty
            // string.
            if (!string.IsNullOrEmpty(message.HtmlBody))
                msg.BodyHtml = ExportWatermark.InjectIntoHtmlBody(message.HtmlBody);
            else if (!string.IsNullOrEmpty(message.TextBody))
                msg.BodyText = ExportWatermark.InjectIntoPlainText(message.TextBody);
            else
                msg.BodyText = ExportWatermark.InjectIntoPlainText(string.Empty);

            // Attachment streams wrap the attachment arrays without copying them. They are
            // disposed only after Save returns, so they stay open for the whole save.
            var streamsToDispose = new List<MemoryStream>();
            try
            {
                AddMsgAttachments(msg, attachments, streamsToDispose);
                msg.Save(outputPath);
            }
            finally
            {
                foreach (var stream in streamsToDispose)
                    stream.Dispose();
            }
        }

        /// <summary>
        /// Attachments with no data are skipped. An inline part with a Content-ID is added as
        /// inline with that id, so the HTML body can refer to it. Every other part becomes a
        /// regular attachment with an empty content id. Each stream is registered in
        /// streamsToDispose before MsgKit gets it.
        /// </summary>
        private static void AddMsgAttachments(
            Email                                  msg,
            IReadOnlyList<EmbeddedEmailAttachment> attachments,
            List<MemoryStream>                     streamsToDispose)
        {
            if (msg == null || attachments == null || attachments.Count == 0)
                return;

            foreach (var att in attachments)
            {
                if (att.Data == null || att.Data.Length == 0)
                    continue;

                var stream = new MemoryStream(att.Data, writable: false);
                streamsToDispose.Add(stream);

                if (att.IsInline && !string.IsNullOrEmpty(att.ContentId))
                {
                    msg.Attachments.Add(
                        stream,
                        att.FileName,
                        -1,
                        true,
                        att.ContentId);
                }
                else
                {
                    msg.Attachments.Add(
                        stream,
                        att.FileName,
                        -1,
                        false,
                        string.Empty);
                }
            }
        }

        /// <summary>
        /// Builds the standalone HTML page used as HTML output and, with forPdfExport, as renderer
        /// input. The PDF variant uses EmailHtmlSanitizer, centred print styles, an email-page
        /// wrapper and the PDF attachment section, and has no overlay. The screen variant filters
        /// the body through FilterHtmlBody and adds the watermark overlay and style. Plain-text
        /// bodies are encoded into a pre block.
        /// </summary>
        private static string BuildHtmlEmail(
            MimeMessage                        message,
            IReadOnlyList<EmbeddedEmailAttachment> attachments = null,
            bool                               forPdfExport    = false)
        {
            var from    = message.From?.ToString()    ?? "—";
            var to      = message.To?.ToString()      ?? "—";
            var subject = message.Subject             ?? "(No subject)";
            // The date uses local time and the current culture's month name, and it is inserted
            // into the page without HTML encoding.
            var date    = message.Date.LocalDateTime.ToString("dd MMM yyyy HH:mm");

            // Attachments are collected from the message only when the caller passed none.
            attachments = attachments ?? EmailAttachmentHelper.CollectEmbedded(message);

            string body;
            if (!string.IsNullOrEmpty(message.HtmlBody))
            {
                body = forPdfExport
                    ? EmailHtmlSanitizer.PrepareEmailHtmlForPdf(message.HtmlBody)
                    : FilterHtmlBody(message.HtmlBody);
                // Content-ID references in HTML bodies are rewritten against the attachment list
                // after sanitising or filtering.
                body = EmailAttachmentHelper.RewriteInlineContentIds(body, attachments);
            }
            else
            {
                body = "<pre>" + WebUtility.HtmlEncode(
                    message.TextBody ?? string.Empty) + "</pre>";
            }

            // This wrapper is what ExtractExportPageBodyText finds when the structured render
            // fallback runs.
            if (forPdfExport)
                body = "<div class='email-content'>" + body + "</div>";

            string attachSection = forPdfExport
                ? EmailAttachmentHelper.BuildPdfAttachmentSection(attachments)
                : EmailAttachmentHelper.BuildHtmlAttachmentSection(attachments);

            string pageOverlay = forPdfExport ? string.Empty : ExportWatermark.GetHtmlPageOverlayBlock();
            string pageStyle   = forPdfExport ? string.Empty : ExportWatermark.GetHtmlPageStyle();

            // The .email-page + .email-page rule only breaks pages between consecutive wrappers,
            // and each page built here contains a single wrapper.
            var bodyStyle = forPdfExport
                ? @"  body      { font-family: Arial, sans-serif; font-size: 14px;
               margin: 0; padding: 0; background: #f4f6f9; text-align: center; }
  .email-page { page-break-inside: avoid; max-width: 680px; margin: 0 auto; text-align: center; }
  .email-page + .email-page { page-break-before: always; }
  .header   { background: #1a2e45; color: white; padding: 16px 24px; page-break-inside: avoid; text-align: center; }
  .header h2{ margin: 0; font-size: 16px; text-align: center; }
  .meta     { background: white; border-bottom: 1px solid #e0e6ed;
               padding: 12px 24px; font-size: 13px; color: #5f7a99; page-break-inside: avoid; text-align: center; }
  .meta div { text-align: center; }
  .meta span{ font-weight: bold; color: #1a2e45; }
  .body     { background: white; padding: 16px 12px; text-align: center; }
  .email-content { max-width: 640px; margin: 0 auto; word-wrap: break-word; overflow-wrap: break-word; text-align: center; }
  .email-content pre { text-align: center; white-space: pre-wrap; }
  .email-content img { max-width: 100% !important; height: auto !important; display: block; margin: 0 auto; }
  .email-content table { max-width: 100% !important; margin-left: auto; margin-right: auto; }
  .email-content td, .email-content th { word-wrap: break-word; vertical-align: top; text-align: center; }
  .attachments { max-width: 640px; margin: 16px auto 0; page-break-inside: avoid; text-align: center; }
  .attachments a { color: #1565C0; text-decoration: underline; }
  .attachment-item { text-align: center; }
  .attachment-item img { max-width: 100% !important; height: auto !important; display: block; margin: 0 auto; }"
                : @"  body      { font-family: Arial, sans-serif; font-size: 14px;
               margin: 0; padding: 0; background: #f4f6f9; }
  .header   { background: #1a2e45; color: white; padding: 16px 24px; }
  .header h2{ margin: 0; font-size: 16px; }
  .meta     { background: white; border-bottom: 1px solid #e0e6ed;
               padding: 12px 24px; font-size: 13px; color: #5f7a99; }
  .meta span{ font-weight: bold; color: #1a2e45; }
  .body     { background: white; padding: 24px; }
  .body, .body * { font-family: Arial, Helvetica, sans-serif !important; }";

            var pageWrapperOpen = forPdfExport ? "<div class='email-page'>" : string.Empty;
            var pageWrapperClose = forPdfExport ? "</div>" : string.Empty;

            // Subject, From and To are HTML-encoded, while the body and the attachment section are
            // inserted exactly as produced above.
            return $@"<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'/>
<style>
{bodyStyle}
{pageStyle}
</style>
</head>
<body>
{pageOverlay}
{pageWrapperOpen}
<div class='header'><h2>{WebUtility.HtmlEncode(subject)}</h2></div>
<div class='meta'>
  <div><span>From:</span> {WebUtility.HtmlEncode(from)}</div>
  <div><span>To:</span> {WebUtility.HtmlEncode(to)}</div>
  <div><span>Date:</span> {date}</div>
</div>
<div class='body'>{body}</div>
{attachSection}
{pageWrapperClose}
</body>
</html>";
        }

        // ── HELPERS ───────────────────────────────────────────────────

        private static string FilterHtmlBody(string html)
        {
            // Null becomes an empty string; any other input is re-serialised by MimeKit's
            // HtmlToHtml converter with FilterHtml turned on.
            if (string.IsNullOrEmpty(html))
                return html ?? string.Empty;

            var converter = new MimeKit.Text.HtmlToHtml { FilterHtml = true };
            return converter.Convert(html);
        }

        /// <summary>
        /// Recursive search over four name patterns, run one pattern at a time, so results are
        /// grouped by pattern rather than by directory. A missing root gives an empty list.
        /// </summary>
        private static List<string> GetAllEmlFiles(string root)
        {
            var result = new List<string>();
            if (!Directory.Exists(root)) return result;

            foreach (var pattern in new[] { "*.eml", "*.eml.gz", "*.eml.enc", "*.eml.gz.enc" })
            {
                foreach (var f in Directory.GetFiles(root, pattern,
                    SearchOption.AllDirectories))
                    result.Add(f);
            }

            return result;
        }

        /// <summary>
        /// Uses the first From entry only when it is a MailboxAddress. A group, an empty list or a
        /// null list falls back to the placeholder.
        /// </summary>
        private static string GetSender(MimeMessage message)
        {
            if (message.From?.Count > 0 &&
                message.From[0] is MailboxAddress addr)
                return addr.Address;

            return "unknown@unknown.com";
        }

        /// <summary>
        /// A MinValue date is replaced by the current time. The result is local time in a fixed
        /// weekday, month, day, time, year pattern with the invariant culture, so names never
        /// follow the user's locale.
        /// </summary>
        private static string FormatMboxFromDate(MimeMessage message)
        {
            var date = message.Date;
            if (date == DateTimeOffset.MinValue)
                date = DateTimeOffset.UtcNow;

            return date.ToLocalTime().ToString(
                "ddd MMM dd HH:mm:ss yyyy",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies the message line by line, splitting only on LF, so any CR stays with its line. A
        /// line beginning with "From " gets a &gt; in front, so "From now on" becomes "&gt;From now
        /// on". A final line without LF gets one appended, so the output always ends with a
        /// newline. Empty input writes a single LF.
        /// </summary>
        private static void WriteMboxMessageBody(Stream stream, byte[] emlBytes)
        {
            if (emlBytes == null || emlBytes.Length == 0)
            {
                stream.WriteByte((byte)'\n');
                return;
            }

            int lineStart = 0;
            // Letting i reach Length treats the end of the array as one more line break, so a last
            // line without LF is still checked and written.
            for (int i = 0; i <= emlBytes.Length; i++)
            {
                bool isNewline = i >= emlBytes.Length || emlBytes[i] == (byte)'\n';
                if (!isNewline)
                    continue;

                if (LineStartsWithFromSpace(emlBytes, lineStart, i))
                    stream.WriteByte((byte)'>');

                if (i > lineStart)
                    stream.Write(emlBytes, lineStart, i - lineStart);

                if (i < emlBytes.Length)
                    stream.WriteByte((byte)'\n');

                lineStart = i + 1;
            }

            if (emlBytes[emlBytes.Length - 1] != (byte)'\n')
                stream.WriteByte((byte)'\n');
        }

        /// <summary>
        /// Needs at least five bytes and compares them case-sensitively, so "from " or "FROM " at
        /// the start of a line is not escaped.
        /// </summary>
        private static bool LineStartsWithFromSpace(byte[] bytes, int lineStart, int lineEndExclusive)
        {
            if (bytes == null || lineEndExclusive - lineStart < 5)
                return false;

            return bytes[lineStart] == (byte)'F'
                && bytes[lineStart + 1] == (byte)'r'
                && bytes[lineStart + 2] == (byte)'o'
                && bytes[lineStart + 3] == (byte)'m'
                && bytes[lineStart + 4] == (byte)' ';
        }

        /// <summary>
        /// The percentage is truncated, so 3 of 8 is 37.5 and is reported as 37. A zero total
        /// reports 0, and a null progress makes the call a no-op.
        /// </summary>
        private static void ReportProgress(
            IProgress<ExportProgressInfo> progress,
            int done, int total, string message)
        {
            if (progress == null) return;

            int pct = total > 0 ? (int)((double)done / total * 100) : 0;

            progress.Report(new ExportProgressInfo
            {
                PercentComplete = pct,
                FilesDone       = done,
                TotalFiles      = total,
                StatusMessage   = message
            });
        }

        /// <summary>
        /// Static, so every call to RenderHtmlToPdfBytes in the process takes the same lock,
        /// whichever instance makes it.
        /// </summary>
        private static readonly object PdfRenderSync = new object();

        /// <summary>
        /// FileMode.Create replaces any existing file, and FileShare.None blocks other opens while
        /// the write runs.
        /// </summary>
        private static async Task WriteAllBytesAsync(
            string path, byte[] data, CancellationToken token)
        {
            using (var fs = new FileStream(
                path, FileMode.Create,
                FileAccess.Write, FileShare.None,
                bufferSize: 81920, useAsync: true))
            {
                await fs.WriteAsync(
                    data, 0, data.Length, token)
                    .ConfigureAwait(false);
            }
        }

        private static async Task WriteAllTextAsync(
            string path, string text,
            CancellationToken token)
        {
            // Encoding.UTF8.GetBytes emits no BOM, so the written HTML starts directly with the
            // doctype.
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            await WriteAllBytesAsync(path, bytes, token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Carries one email's prepared output from PreparePdfExportJobAsync to the render
        /// consumer: the target path, the PDF-mode HTML, the label for progress text, and the
        /// attachments for the catalog.
        /// </summary>
        private sealed class PdfExportJob
        {
            public string DestPath { get; set; }

            public string Html { get; set; }

            public string FileLabel { get; set; }

            public IReadOnlyList<EmbeddedEmailAttachment> Attachments { get; set; }
        }
    }
}
