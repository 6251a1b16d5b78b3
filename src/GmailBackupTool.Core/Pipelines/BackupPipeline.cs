using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Licensing;
using GmailBackupTool.Core.Services;
using GmailBackupTool.Core.Export;
using GmailBackupTool.IMAP;
using GmailBackupTool.Storage;
using MailKit;
using MimeKit;

namespace GmailBackupTool.Core.Pipelines
{
    /// <summary>
    /// Main backup pipeline: connect → list folders → download → hash → verify → store.
    /// </summary>
    public class BackupPipeline
    {
        /// <summary>
        /// Each batch costs one envelope fetch and one DB lookup for duplicates.
        /// </summary>
        private const int BatchSize = 50;
        private const int ProgressEvery = 25;          // report every N messages
        private const int MaxParallelSaves = 4;        // concurrently saved messages
        private const int LargeMessageBytesThreshold = 5 * 1024 * 1024; // 5 MB
        private const int SpeedWindowMs = 30_000;      // rolling speed window : 30 seconds
        private const int MaxEtaSeconds = 99 * 3600;

        private readonly DatabaseService _db;
        private readonly StorageService _storage;
        private readonly BackupOptions _options;
        private readonly string? _credential;   // password OR OAuth access token
        private readonly string _jobId;
        private readonly CommercialModePolicy _commercialPolicy;
        private readonly FreeTierEmailLimiter _freeTierLimiter;
        private readonly Action<SavedEmlEvent>? _onEmailSaved;
        private readonly Func<CancellationToken, Task>? _waitIfPausedAsync;

        // Live per-folder progress: written by the folder loop, read by ReportLiveProgress().
        private IProgress<BackupProgressInfo>? _liveProgress;
        private int _liveFolderIndex;
        private string _liveFolderName;
        private int _liveFolderTotal;
        private int _liveFolderSavedCount;

        // Counters are updated from multiple threads → use Interlocked / atomic primitives.
        private int _emailsProcessed;
        private int _emailsSkipped;
        private int _errorCount;
        /// <summary>
        /// This is set by saver tasks and read by the folder and batch loops, so it is volatile.
        /// </summary>
        private volatile bool _freeTierLimitReached;
        private int _knownUidTotal;     // sum of folder.EmailCount for progress %
        private int _totalEmails;       // best estimate: uses IMAP SEARCH-based count
        private int _emailsDone;        // total messages attempted (skipped+fetched)
        private long _totalBytesProcessed; // running sum of saved .eml bytes

        public int EmailsProcessed => _emailsProcessed;
        public int EmailsSkipped => _emailsSkipped;
        public int ErrorCount => _errorCount;

        // ---------------------------------------------------------------- Speed window
        // The clock starts right after the first Report() call.
        // The window trims samples older than SpeedWindowMs so the displayed
        // speed only reflects the last 30 s — it ramps up within seconds of
        // the backup starting and decays when the user's bandwidth is idle.
        private readonly Stopwatch _globalSw = new();
        private readonly Queue<(long ms, int done, long bytes)> _speedWindow = new();

        // ---------------------------------------------------------------- Constructor
        public BackupPipeline(
            DatabaseService db,
            StorageService storage,
            BackupOptions options,
            string? credential,
            string jobId,
            CommercialModePolicy? commercialPolicy = null,
            FreeTierEmailLimiter? sharedFreeTierLimiter = null,
            Action<SavedEmlEvent>? onEmailSaved = null,
            Func<CancellationToken, Task>? waitIfPausedAsync = null)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _credential = credential;
            _jobId = jobId;
            // Passing one limiter to several pipelines makes them count against the same object.
            // Without one, each pipeline gets its own limiter.
            _commercialPolicy = commercialPolicy ?? CommercialModePolicy.Instance;
            _freeTierLimiter = sharedFreeTierLimiter ?? new FreeTierEmailLimiter(_commercialPolicy);
            _onEmailSaved = onEmailSaved;
            _waitIfPausedAsync = waitIfPausedAsync;
        }

        // ------------------------------------------------------------------ Run

        public async Task RunAsync(IProgress<BackupProgressInfo>? progress, CancellationToken token)
        {
            Report(progress, "Starting backup...", 0);
            // The first Report adds a sample before the clock runs, anchoring the window at 0 ms
            // and 0 bytes.
            _globalSw.Start();

            using (var client = new ImapClientWrapper(
                _options.ImapHost,
                _options.Port,
                _options.UseSsl,
                _options.Email,
                _credential,
                _options.AuthMode,
                GmailBackupTool.Common.Helpers.ImapClientSettings.AllowInvalidSslCertificates,
                GmailBackupTool.Common.Helpers.ImapClientSettings.TimeoutSeconds))
            {
                var connResult = await client.ConnectAsync(token).ConfigureAwait(false);
                if (connResult.IsFailure)
                    throw new InvalidOperationException(connResult.ErrorMessage);

                token.ThrowIfCancellationRequested();

                // Fetch folder list
                Report(progress, "Fetching folder list...", 0);
                var foldersResult = await client.GetFoldersAsync(token).ConfigureAwait(false);
                if (foldersResult.IsFailure)
                    throw new InvalidOperationException(foldersResult.ErrorMessage);

                var allFolders = FilterFolders(foldersResult.Value!);
                // A date range makes the folder message counts overstate the work, so the total
                // starts at 0 and is built from per-folder UID counts.
                int estimatedTotal = IsDateRangeEnabled()
                    ? 0
                    : allFolders.Sum(f => f.EmailCount);
                _totalEmails = _commercialPolicy.GetEffectiveEmailTotal(estimatedTotal);
                _knownUidTotal = 0; // will be updated after listing UIDs per folder

                for (int fi = 0; fi < allFolders.Count; fi++)
                {
                    token.ThrowIfCancellationRequested();
                    // The limit can be hit inside a folder's batch loop. Checking here stops any
                    // further folders from being opened.
                    if (_freeTierLimitReached)
                        break;
                    await ProcessFolderAsync(client, allFolders[fi], fi, progress, token).ConfigureAwait(false);
                }

                await client.DisconnectAsync().ConfigureAwait(false);
            }

            if (_freeTierLimitReached)
            {
                Report(progress,
                    $"Free version limit reached ({CommercialModePolicy.FreeEmailLimit} emails for this account). " +
                    "Purchase at https://shop.example/buy/gmail-backup to process unlimited emails.",
                    100);
            }
            else
            {
                // 100 % is reported unless there was never a known total and nothing was saved.
                int finalPct = _totalEmails > 0 || _emailsProcessed > 0 ? 100 : 0;
                Report(progress, "Backup completed successfully.", finalPct);
            }
        }

        // ------------------------------------------------------------------ Per-folder

        private async Task ProcessFolderAsync(
            ImapClientWrapper client,
            FolderItem folder,
            int folderIndex,
            IProgress<BackupProgressInfo>? progress,
            CancellationToken token)
        {
            Report(progress, "Scanning folder: " + folder.DisplayName + "...", CalcPercent(),
                   folderIndex: folderIndex, folderDone: 0, folderTotal: folder.EmailCount);

            // Load incremental sync state
            uint lastUid = 0;
            // A full export neither reads nor writes sync state. lastUid stays 0, so every UID is
            // listed.
            if (!_options.FullMailboxExport)
            {
                var syncState = await _db.GetSyncStateAsync(_options.AccountId, folder.FullPath).ConfigureAwait(false);
                if (_options.IncrementalSync && syncState != null)
                    lastUid = syncState.LastUid;
            }

            // List UIDs via cheap UID SEARCH + open folder (IMAP SEARCH-based count)
            List<UniqueId> uids;
            IMailFolder? imapFolder = null;
            try
            {
                (uids, imapFolder) = await client.GetFolderUidsAndOpenAsync(
                    folder.FullPath, lastUid,
                    IsDateRangeEnabled() ? _options.DateFrom : null,
                    IsDateRangeEnabled() ? _options.DateTo : null,
                    token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // User cancelled or app shutdown — must propagate up.
                throw;
            }
            catch (Exception ex)
            {
                // Probably a \Noselect / non-mail folder; skip without aborting the run.
                Interlocked.Increment(ref _errorCount);
                // A folder that cannot be listed counts as one error and the run goes on with the
                // next folder.
                Report(progress, $"Skipped non-selectable folder: {folder.DisplayName} ({ex.Message})",
                       CalcPercent(), folderIndex: folderIndex, folderDone: 0, folderTotal: folder.EmailCount);
                return;
            }

            // An empty folder closes and returns without saving a folder row or sync state.
            if (uids == null || uids.Count == 0)
            {
                if (imapFolder != null)
                {
                    try { await imapFolder.CloseAsync(false, token).ConfigureAwait(false); } catch { }
                }
                return;
            }

            // Accumulate known UID totals for progress denominator
            Interlocked.Add(ref _knownUidTotal, uids.Count);
            int effectiveTotal = _commercialPolicy.GetEffectiveEmailTotal(_knownUidTotal);
            // The total only grows, so the percentage never jumps backwards when UID counts come
            // in below the first estimate.
            if (effectiveTotal > _totalEmails)
                _totalEmails = effectiveTotal;

            // Pre-progress so the bar moves *before* the first message arrives
            Report(progress,
                $"Backing up {folder.DisplayName} ({uids.Count:N0} emails)…",
                CalcPercent(),
                folderIndex: folderIndex, folderDone: 0, folderTotal: uids.Count);

            // Upsert folder record
            await _db.SaveFolderAsync(_options.AccountId, folder).ConfigureAwait(false);

            // Reset the live-progress folder counter and arm the per-message reporter.
            // ReportLiveProgress() bumps the counter on every successful save and pushes
            // a UI update each time, so the bar moves continuously even when
            // many messages land in the same batch.
            _liveProgress = progress;
            // These are set before any saver task starts and are only read through
            // ReportLiveProgress while _liveProgress is non-null.
            _liveFolderIndex = folderIndex;
            _liveFolderName = folder.DisplayName;
            _liveFolderTotal = uids.Count;
            _liveFolderSavedCount = 0;

            var pendingRecords = new List<MessageRecord>(uids.Count);
            // The watermark starts at the stored LastUid, so a run that saves nothing never lowers
            // it. Only UIDs that produced a record raise it; skipped or failed UIDs do not.
            uint highestUid = lastUid;

            try
            {
                int totalUids = uids.Count;
                int batchStart = 0;

                while (batchStart < totalUids)
                {
                    token.ThrowIfCancellationRequested();
                    if (_freeTierLimiter.IsLimitReached)
                    {
                        _freeTierLimitReached = true;
                        break;
                    }

                    int batchCount = Math.Min(BatchSize, totalUids - batchStart);
                    var batch = uids.GetRange(batchStart, batchCount);

                    // ---- PRE-FILTER: skip UIDs already in the DB by Message-Id envelope
                    // before downloading bodies. Avoids re-fetching thousands of attachments
                    // on incremental re-runs / resume scenarios. One round-trip per batch
                    // instead of one per message.
                    var (uidsToFetch, envelopeDupFiltered) = await PreFilterDuplicatesCoreAsync(imapFolder!, batch, token).ConfigureAwait(false);
                    // Emit a "batch prep" tick so the UI shows movement even when 100 %
                    // of the batch turns out to be duplicates and we skip the network fetch.
                    if (uidsToFetch.Count == 0)
                    {
                        // The whole batch was dropped by the pre-filter, so all of it counts as
                        // done here. None of it reaches the per-message counters.
                        Interlocked.Add(ref _emailsDone, batch.Count);
                        if (ShouldReportProgress())
                            Report(progress,
                                $"Backing up {folder.DisplayName}… (all duplicates, skipped)",
                                CalcPercent(),
                                folderIndex: folderIndex,
                                folderDone: Math.Min(batchStart + batch.Count, totalUids),
                                folderTotal: totalUids);
                        // The final batch may be shorter than BatchSize. Stepping by BatchSize
                        // still ends the loop, because batchStart then reaches or passes
                        // totalUids.
                        batchStart += BatchSize;
                        continue;
                    }

                    // ---- PIPELINE: fetch + save in parallel under a SemaphoreSlim
                    var batchBag = new ConcurrentBag<MessageRecord>();
                    var batchTasks = new List<Task>(uidsToFetch.Count);
                    int degreeOfParallelism = MaxParallelSaves;
                    // The semaphore and its slot count belong to this batch only, so serial mode
                    // from a large message does not carry into the next batch.
                    using (var batchSem = new SemaphoreSlim(degreeOfParallelism))
                    {
                        for (int i = 0; i < uidsToFetch.Count; i++)
                        {
                            token.ThrowIfCancellationRequested();
                            if (_freeTierLimiter.IsLimitReached)
                            {
                                _freeTierLimitReached = true;
                                break;
                            }

                            // A pause takes effect between fetches. Saves already dispatched keep
                            // running.
                            if (_waitIfPausedAsync != null)
                                await _waitIfPausedAsync(token).ConfigureAwait(false);

                            var uid = uidsToFetch[i];

                            // Fetch message body (cheap, throttled by ImapClientWrapper)
                            MimeMessage? message;
                            try
                            {
                                message = await imapFolder.GetMessageAsync(uid, token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                throw;
                            }
                            catch
                            {
                                Interlocked.Increment(ref _errorCount);
                                _storage.RecordFailedUid(_jobId, uid.Id, "Could not fetch message from server.");
                                Interlocked.Increment(ref _emailsDone);
                                continue;
                            }

                            // A message whose MIME parts declare more than 5 MB switches the rest
                            // of this batch to one save at a time. The loop takes MaxParallelSaves
                            // - 1 slots (3 of 4) and never returns them, so only one slot stays
                            // free. Because degreeOfParallelism reaches 1, this happens at most
                            // once per batch. Each WaitAsync can block this fetch loop until an
                            // in-flight save frees a slot. The held slots are abandoned when the
                            // using block disposes the semaphore.
                            if (EstimateMessageSize(message!) > LargeMessageBytesThreshold &&
                                degreeOfParallelism > 1)
                            {
                                // Hold the other slots for the rest of the batch, so saves run one at a time.
                                for (; degreeOfParallelism > 1; degreeOfParallelism--)
                                    await batchSem.WaitAsync(token).ConfigureAwait(false);
                            }

                            batchTasks.Add(ProcessOneWithThrottleAsync(
                                batchSem, batchBag, folder, uid, message!, envelopeDupFiltered, token));
                        }

                        // All saves of this batch finish before the next batch's envelope fetch,
                        // which keeps at most one batch of bodies in memory.
                        await Task.WhenAll(batchTasks).ConfigureAwait(false);
                    }

                    // Merge results
                    foreach (var r in batchBag)
                    {
                        // ConcurrentBag gives no order, so the highest UID is taken as a maximum
                        // rather than as the last item.
                        pendingRecords.Add(r);
                        if (r.Uid > highestUid)
                            highestUid = r.Uid;
                    }

                    if (_freeTierLimiter.IsLimitReached)
                    {
                        _freeTierLimitReached = true;
                    }

                    // Fetched UIDs are counted in ProcessOneWithThrottleAsync or on the
                    // fetch-failure path. UIDs the pre-filter dropped are counted here, which
                    // keeps _emailsDone equal to the batch size. For example, with 50 in the batch
                    // and 12 kept, 38 are added.
                    int skippedByDelta = batch.Count - uidsToFetch.Count;
                    if (skippedByDelta > 0)
                        Interlocked.Add(ref _emailsDone, skippedByDelta);

                    if (_freeTierLimitReached)
                        break;

                    batchStart += BatchSize;
                }
            }
            finally
            {
                // Always disarm the per-message pump before we leave the folder
                // (covers cancel + exceptions so subsequent folders start clean).
                _liveProgress = null;
                // Close errors are swallowed so they cannot hide the exception that is already
                // leaving the loop.
                try { await imapFolder.CloseAsync(false, token).ConfigureAwait(false); } catch { }
            }

            // Bulk-insert all records for this folder
            if (pendingRecords.Count > 0)
                await _db.BulkInsertMessagesAsync(pendingRecords).ConfigureAwait(false);

            // Persist sync state
            if (!_options.FullMailboxExport)
                await UpdateSyncStateAsync(folder, highestUid, pendingRecords.Count).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches message bodies one at a time; messages that fail to download are left null.
        /// Returns null if the fetch fails unexpectedly.
        /// </summary>
        private static async Task<IList<MimeMessage>?> FetchBatchOneByOneAsync(
            IMailFolder folder,
            IList<UniqueId> uids,
            CancellationToken token)
        {
            try
            {
                var results = new MimeMessage[uids.Count];
                for (int i = 0; i < uids.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        results[i] = await folder.GetMessageAsync(uids[i], token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                        // One-by-one mode: skip messages that fail rather than aborting.
                        results[i] = null!;
                    }
                }
                return results;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }

        private async Task ProcessOneWithThrottleAsync(
            SemaphoreSlim sem,
            ConcurrentBag<MessageRecord> bag,
            FolderItem folder,
            UniqueId uid,
            MimeMessage message,
            bool skipDuplicateDbCheck,
            CancellationToken token)
        {
            if (message == null)
            {
                Interlocked.Increment(ref _errorCount);
                Interlocked.Increment(ref _emailsDone);
                _storage.RecordFailedUid(_jobId, uid.Id, "Server returned null for this UID.");
                return;
            }

            // Slots are taken inside the task. The caller keeps fetching bodies one after another
            // on the single folder, and only the save work runs up to MaxParallelSaves wide.
            await sem.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var record = await ProcessMessageAsync(folder, uid, message, skipDuplicateDbCheck, token).ConfigureAwait(false);
                if (record != null)
                    bag.Add(record);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _errorCount);
                _storage.RecordFailedUid(_jobId, uid.Id, ex.Message);
            }
            finally
            {
                // Every message that reaches the try counts as done exactly once, whether it was
                // saved, skipped or failed. A cancelled WaitAsync throws before the try, so no
                // slot is released that was never taken.
                Interlocked.Increment(ref _emailsDone);
                sem.Release();
            }
        }

        /// <summary>
        /// Fetches only the Message-Id envelope for each UID in the batch, then queries the
        /// DB in a single round trip to find the ones we already have. Returns only the UIDs
        /// that still need a full body fetch, preserving server order. On failure (server
        /// returned something weird, DB hiccup, etc.) falls through to the full batch list
        /// and relies on the per-message fallback inside ProcessMessageAsync.
        /// Skipped-duplicate counter is incremented per dropped UID so the final summary is
        /// still accurate.
        /// </summary>
        private async Task<List<UniqueId>> PreFilterDuplicatesAsync(
            IMailFolder folder,
            List<UniqueId> batch,
            CancellationToken token)
        {
            return (await PreFilterDuplicatesCoreAsync(folder, batch, token).ConfigureAwait(false)).Uids;
        }

        /// <summary>
        /// Like <see cref="PreFilterDuplicatesAsync"/> but also reports whether the
        /// Message-Id lookup actually ran successfully.  When it did, ProcessMessageAsync
        /// can skip its per-message DB duplicate check.
        /// </summary>
        private async Task<(List<UniqueId> Uids, bool EnvelopeDupFiltered)> PreFilterDuplicatesCoreAsync(
            IMailFolder folder,
            List<UniqueId> batch,
            CancellationToken token)
        {
            // With SkipDuplicates off, the false flag lets ProcessMessageAsync reach its own
            // check, but that check is gated on SkipDuplicates too, so no duplicate check runs at
            // all.
            if (!_options.SkipDuplicates || batch.Count == 0)
                return (batch, false);

            try
            {
                var summaries = await folder.FetchAsync(
                    batch,
                    MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId,
                    token).ConfigureAwait(false);

                // UIDs with no Message-Id cannot be matched and are always kept.
                var msgIds = new List<string>(summaries.Count);
                foreach (var s in summaries)
                    if (!string.IsNullOrEmpty(s.Envelope?.MessageId))
                        msgIds.Add(s.Envelope.MessageId!);

                var known = await _db.GetExistingMessageIdsAsync(msgIds).ConfigureAwait(false);

                var kept = new List<UniqueId>(batch.Count);
                foreach (var s in summaries)
                {
                    token.ThrowIfCancellationRequested();
                    var mid = s.Envelope?.MessageId;
                    if (!string.IsNullOrEmpty(mid) && known.Contains(mid))
                    {
                        Interlocked.Increment(ref _emailsSkipped);
                        continue;
                    }
                    // Kept UIDs follow the order of the returned summaries. A UID with no summary
                    // is dropped and is counted through skippedByDelta.
                    kept.Add(s.UniqueId);
                }
                // True means every kept UID's Message-Id was checked against the DB, so
                // ProcessMessageAsync skips its own lookup. Two UIDs in one batch with the same
                // Message-Id that is not yet stored are both kept.
                return (kept, true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Fall back to the full batch; ProcessMessageAsync will do its own per-message
                // dedup check (slightly wasteful but correct).
                return (batch, false);
            }
        }

        private async Task<MessageRecord?> ProcessMessageAsync(
            FolderItem folder,
            UniqueId uid,
            MimeMessage message,
            bool skipDuplicateDbCheck,
            CancellationToken token)
        {
            // ---- Date range filter ----
            bool hasDate = message.Date.DateTime != DateTime.MinValue;
            if (IsDateRangeEnabled() && hasDate && IsOutsideDateRange(message.Date.Date))
            {
                Interlocked.Increment(ref _emailsSkipped);
                return null;
            }

            // ---- Deduplication (Message-ID) ----
            // Fast path: PreFilterDuplicatesAsync already confirmed Message-Id not in DB,
            // so skipDuplicateDbCheck=true means this pair is known-unique.
            if (!skipDuplicateDbCheck && _options.SkipDuplicates && !string.IsNullOrEmpty(message.MessageId))
            {
                if (await _db.MessageExistsByMessageIdAsync(message.MessageId).ConfigureAwait(false))
                {
                    Interlocked.Increment(ref _emailsSkipped);
                    return null;
                }
            }

            // The free-edition slot is taken only after the date and duplicate checks, so skipped
            // messages never use up the allowance. Every path below that stores nothing calls
            // ReleaseSlot.
            if (!_freeTierLimiter.TryAcquireSlot())
            {
                _freeTierLimitReached = true;
                return null;
            }

            // Serialize message to EML bytes
            byte[] emlBytes;
            DateTime dateSent;
            GmailBackupTool.Common.Helpers.Result<(string FilePath, string FileHash)> saveResult;
            try
            {
            using (var mem = new MemoryStream())
            {
                await message.WriteToAsync(mem, token).ConfigureAwait(false);
                emlBytes = mem.ToArray();
            }

            // A missing Date becomes the save time in UTC. Otherwise this is the header's own
            // clock time, with its offset dropped.
            dateSent = message.Date.DateTime == DateTime.MinValue
                ? DateTime.UtcNow
                : message.Date.DateTime;

            saveResult = await _storage.SaveEmlAsync(
                _options.AccountId,
                folder.FullPath,
                uid.Id,
                dateSent,
                emlBytes,
                token).ConfigureAwait(false);
            }
            catch
            {
                // Nothing was stored: the free-edition slot goes back.
                _freeTierLimiter.ReleaseSlot();
                throw;
            }

            if (saveResult.IsFailure)
            {
                _freeTierLimiter.ReleaseSlot();
                Interlocked.Increment(ref _errorCount);
                _storage.RecordFailedUid(_jobId, uid.Id, saveResult.ErrorMessage!);
                return null;
            }

            var (filePath, fileHash) = saveResult.Value!;

            if (_options.VerifyIntegrity)
            {
                bool verified = await _storage.VerifyIntegrityAsync(filePath, fileHash, token).ConfigureAwait(false);
                if (!verified)
                {
                    _freeTierLimiter.ReleaseSlot();
                    Interlocked.Increment(ref _errorCount);
                    _storage.RecordFailedUid(_jobId, uid.Id, "SHA-256 integrity verification failed after save.");
                    return null;
                }
            }

            // Track bytes for live speed calc
            Interlocked.Add(ref _totalBytesProcessed, emlBytes.LongLength);
            Interlocked.Increment(ref _emailsProcessed);

            // This runs on a saver task, before the record is in the bag or the DB.
            _onEmailSaved?.Invoke(new SavedEmlEvent
            {
                FolderFullPath = folder.FullPath,
                FolderDisplayName = folder.DisplayName,
                EmlPath = filePath,
                Subject = message.Subject ?? string.Empty,
            });

            // Push a live progress tick after each save, so the UI bar
            // moves continuously instead of stuttering once per 50-message batch.
            ReportLiveProgress();

            return new MessageRecord
            {
                AccountId  = _options.AccountId,
                FolderId   = folder.FullPath,
                Uid        = uid.Id,
                MessageId  = message.MessageId ?? string.Empty,
                Subject    = message.Subject ?? string.Empty,
                FromAddress = message.From?.ToString() ?? string.Empty,
                DateSent   = dateSent,
                FilePath   = filePath,
                FileHash   = fileHash,
                SizeBytes  = emlBytes.LongLength
            };
        }

        private async Task UpdateSyncStateAsync(FolderItem folder, uint highestUid, int processedCount)
        {
            // The row is read again rather than reusing the one loaded at folder start.
            // TotalSynced accumulates across runs.
            var state = await _db.GetSyncStateAsync(_options.AccountId, folder.FullPath).ConfigureAwait(false)
                        ?? new SyncState
                        {
                            Id = Guid.NewGuid().ToString(),
                            AccountId = _options.AccountId,
                            FolderPath = folder.FullPath
                        };
            state.LastUid = highestUid;
            state.LastSyncAt = DateTime.UtcNow;
            state.TotalSynced += processedCount;
            state.Status = "Completed";
            await _db.UpdateSyncStateAsync(state).ConfigureAwait(false);
        }

        // ------------------------------------------------------------------ Helpers

        /// <summary>
        /// Estimates the total size of the MIME parts in a message from their
        /// Content-Disposition size or length header.
        /// </summary>
        private static long EstimateMessageSize(MimeMessage? message)
        {
            if (message == null) return 0;
            long total = 0;
            foreach (var entity in message.BodyParts)
            {
                if (entity is not MimePart part) continue;
                long size = part.ContentDisposition?.Size ?? 0;
                // A part counts by its Content-Disposition size, else by a positive Content-Length
                // header, else as 0. A message whose parts declare neither estimates 0 and never
                // triggers serial saving.
                if (size <= 0 && part.Headers?[HeaderId.ContentLength] is string raw &&
                    long.TryParse(raw, out var n) && n > 0)
                    size = n;
                if (size > 0) total += size;
            }
            return total;
        }

        private List<FolderItem> FilterFolders(List<FolderItem> all)
        {
            // The free edition ignores the folder selection and backs up every folder. The
            // unfiltered list is returned as the same instance.
            if (_options.SelectedFolders == null || _options.SelectedFolders.Count == 0
                || _commercialPolicy.IsFreeEdition)
                return all;

            var filtered = new List<FolderItem>(all.Count);
            foreach (var f in all)
                if (_options.SelectedFolders.Contains(f.FullPath))
                    filtered.Add(f);
            return filtered;
        }

        /// <summary>True only when a full date range is provided (both From and To).</summary>
        private bool IsDateRangeEnabled() =>
            !_commercialPolicy.IsFreeEdition && _options.UseDateRange &&
            _options.DateFrom.HasValue && _options.DateTo.HasValue;

        private bool IsOutsideDateRange(DateTime messageDate)
        {
            DateTime d = messageDate.Date;
            // Both ends are inclusive and compared by calendar day, so a message on the DateTo day
            // is kept. This is only called when IsDateRangeEnabled has ensured both values exist.
            return d < _options.DateFrom!.Value.Date || d > _options.DateTo!.Value.Date;
        }

        /// <summary>
        /// Number of emails the UI should count as "processed": saved messages,
        /// or the free-tier limiter's count on the free edition.
        /// </summary>
        private int ProgressDoneCount()
        {
            // The free edition shows the limiter's count, which is what the allowance is measured
            // against.
            if (_commercialPolicy.IsFreeEdition)
                return _freeTierLimiter.ProcessedCount;

            return _emailsProcessed;
        }

        private bool ShouldReportProgress()
        {
            int doneMessages = ProgressDoneCount();
            if (doneMessages <= 0)
                return false;

            // Always report first and last message; otherwise throttle to every N.
            return doneMessages == 1
                || doneMessages >= _totalEmails
                || doneMessages % ProgressEvery == 0;
        }

        /// <summary>
        /// Integer percentage 0-100 based on exact emails processed vs total.
        /// </summary>
        private int CalcPercent()
        {
            if (_totalEmails <= 0) return 0;
            int doneMessages = ProgressDoneCount();
            if (doneMessages <= 0) return 0;
            // The ratio is capped because the done count can pass an estimated total. Math.Round
            // rounds halves to even, so 37 of 200 (18.5) shows 18.
            return Math.Min(100, (int)Math.Round((double)doneMessages / _totalEmails * 100.0));
        }

        /// <summary>
        /// ETA sanity: floors at 0 and caps at 99 h since anything longer
        /// is not actionable UI info.
        /// </summary>
        private static int ClampEta(int seconds)
        {
            if (seconds <= 0) return 0;
            // MaxEtaSeconds is 99 × 3600 = 356 400 s.
            return Math.Min(seconds, MaxEtaSeconds);
        }

        /// <summary>
        /// Records one message-processed sample for the rolling speed window.
        /// Older than <see cref="SpeedWindowMs"/> samples are trimmed so the
        /// displayed speed actually reflects "now" — a 2-minute download at
        /// 1 MB/s followed by 15 minutes of large-attachment processing at
        /// 0.5 MB/s now reports 0.5 instead of being anchored to a 17-minute
        /// total-average that no longer describes the user's experience.
        /// </summary>
        private void UpdateSpeedWindow()
        {
            long nowMs = _globalSw.ElapsedMilliseconds;
            int doneNow = ProgressDoneCount();
            _speedWindow.Enqueue((nowMs, doneNow, _totalBytesProcessed));
            // At least one sample is always kept. For example, with samples at 0, 10 000 and 45
            // 000 ms, both older ones are over 30 s old at 45 000, only one sample remains, and
            // speed and ETA fall back to whole-run averages.
            while (_speedWindow.Count > 1 && (nowMs - _speedWindow.Peek().ms) > SpeedWindowMs)
                _speedWindow.Dequeue();
        }

        /// <summary>
        /// Calculate live speed (MB/s) using a 30-second rolling window of bytes
        /// saved vs wall-clock time. Falls back to whole-run average when the
        /// window is too small (startup) so the panel never flashes 0.
        /// </summary>
        private double CalcSpeedMbps()
        {
            // Prefer the rolling-window value: it transparently reflects whatever
            // the user just felt, not the run-long average that took minutes to
            // converge (or to decay after a throttle/lag).
            if (_speedWindow.Count >= 2)
            {
                var oldest = _speedWindow.Peek();
                long windowMs = _globalSw.ElapsedMilliseconds - oldest.ms;
                if (windowMs > 0)
                {
                    long windowBytes = _totalBytesProcessed - oldest.bytes;
                    // Megabytes here are 1 048 576 bytes. For example, 15 728 640 bytes over a 10
                    // 000 ms window gives 1.5.
                    return (windowBytes / 1048576.0) / (windowMs / 1000.0);
                }
            }

            // Fall back: whole-run average.
            double elapsedSec = _globalSw.Elapsed.TotalSeconds;
            return elapsedSec > 0 ? (_totalBytesProcessed / 1048576.0) / elapsedSec : 0;
        }

        /// <summary>
        /// ETA in seconds remaining. Picks the rolling-window (done rate) when
        /// it has at least 2 samples spanning ≥ 3 seconds, mirroring CalcSpeedMbps;
        /// otherwise falls back to the whole-run average. This is what makes the
        /// ETA truthful when a slow patch of mail (huge PDFs/images) just arrived
        /// and the user's bandwidth changed from 1.5 MB/s to 0.2 MB/s.
        /// </summary>
        private int CalcEta()
        {
            int done = ProgressDoneCount();
            if (done <= 0) { return 0; }
            int remaining = _totalEmails - done;
            if (remaining <= 0) { return 0; }

            if (_speedWindow.Count >= 2)
            {
                var oldest = _speedWindow.Peek();
                long windowMs = _globalSw.ElapsedMilliseconds - oldest.ms;
                int donePastOldest = done - oldest.done;
                // This needs at least 3 s of window and some progress. For example, 20 more done
                // over 10 s is 2 per second, so 600 remaining gives an ETA of 300 s.
                if (windowMs >= 3000 && donePastOldest > 0)
                {
                    double mailPerSec = donePastOldest / (windowMs / 1000.0);
                    if (mailPerSec > 1e-3)
                        return ClampEta((int)Math.Ceiling(remaining / mailPerSec));
                }
            }

            double elapsedSec = _globalSw.Elapsed.TotalSeconds;
            // No ETA is shown during the first 5 s, when a whole-run rate would swing widely.
            if (elapsedSec < 5 || done <= 0) { return 0; }
            double avg = done / elapsedSec;
            if (avg <= 1e-3) { return 0; }
            return ClampEta((int)Math.Ceiling(remaining / avg));
        }

        /// <summary>
        /// Pushes an intra-folder progress tick after a save. Called from the
        /// concurrent SemaphoreSlim saver tasks; the folder counter is bumped
        /// with Interlocked.
        /// </summary>
        private void ReportLiveProgress()
        {
            // This is a local copy because the folder's finally block can set _liveProgress to
            // null while saver tasks are still reporting.
            var p = _liveProgress;
            if (p == null) return;
            // The count covers successful saves only, so folderDone can stay below folderTotal
            // when messages are skipped or fail.
            int savedThisFolder = Interlocked.Increment(ref _liveFolderSavedCount);
            Report(p,
                $"Backing up {_liveFolderName}…",
                CalcPercent(),
                folderIndex: _liveFolderIndex,
                folderDone: savedThisFolder,
                folderTotal: _liveFolderTotal);
        }

        private void Report(
            IProgress<BackupProgressInfo>? progress,
            string message,
            int percent,
            int folderIndex = -1,
            int folderDone = 0,
            int folderTotal = 0)
        {
            // Saver tasks call Report concurrently, and Queue is not thread-safe. The lock also
            // serialises progress.Report, so all speed and ETA values come from one consistent
            // snapshot.
            lock (_speedWindow)
            {
                // Always update speed window BEFORE Report (even if progress sink is
                // null) so the cadence stays constant regardless of UI listeners.
                UpdateSpeedWindow();

                if (progress == null) return;

                progress.Report(new BackupProgressInfo
                {
                    PercentComplete = percent,
                    CurrentFolder = string.Empty,
                    EmailsDone = ProgressDoneCount(),
                    TotalEmails = _totalEmails,
                    SpeedMbps = Math.Round(CalcSpeedMbps(), 2),
                    EtaSeconds = CalcEta(),
                    StatusMessage = message,
                    // Intra-folder live progress: lights up the fine green bar in the
                    // bottom panel without waiting for the next folder to start.
                    FolderIndex  = folderIndex,
                    FolderDone   = folderDone,
                    FolderTotal  = folderTotal,
                    FreeLimitReached = _freeTierLimitReached
                });
            }
        }
    }
}
