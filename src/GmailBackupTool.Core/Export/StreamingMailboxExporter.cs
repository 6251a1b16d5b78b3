/*
 * Streams saved .eml files into mailbox containers while messages are still being saved: one
 * Mailbox.pst, or one MBOX file per folder. Producers call TryEnqueue as each file is saved. Paths
 * are deduplicated ignoring case and queued to a single background consumer that starts in the
 * constructor; it reads, watermarks and writes each message through a session chosen by the export
 * format. CompleteAsync is called at the end: it scans the account's email folder for files never
 * reported, queues them, closes the queue and waits for the consumer. Progress totals only grow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Export.Pst;
using GmailBackupTool.Core.Licensing;
using GmailBackupTool.Storage;
using MimeKit;

namespace GmailBackupTool.Core.Export;

public sealed class StreamingMailboxExporter : IDisposable
{
    private readonly StorageService _storage;
    private readonly DatabaseService _db;
    private readonly ExportFormat _format;
    private readonly ExportOptions _exportOptions;
    private readonly IProgress<ExportProgressInfo>? _progress;
    private readonly CancellationToken _token;
    private readonly CommercialModePolicy _commercialPolicy;
    /// <summary>
    /// Unbounded FIFO hand-off from any producer thread to the one consumer thread; only that
    /// consumer touches the session.
    /// </summary>
    private readonly BlockingCollection<SavedEmlEvent> _queue = new();
    /// <summary>
    /// Every full path ever accepted, live or from the catch-up scan, so a file reported twice, or
    /// reported and also found on disk, is exported once.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seenPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly Task _consumerTask;
    private readonly string _exportRoot;
    /// <summary>
    /// Incremented with Interlocked by the consumer, only after a session write succeeds.
    /// </summary>
    private int _exportedCount;
    /// <summary>
    /// Progress denominator. Every assignment takes a maximum with its old value, so it only rises.
    /// </summary>
    private int _totalTarget;
    private readonly int _expectedEmailTotal;
    /// <summary>
    /// Set once CompleteAsync has drained the consumer; after that, TryEnqueue ignores items and
    /// CompleteAsync returns the stored outcome.
    /// </summary>
    private volatile bool _completed;
    /// <summary>
    /// Set by the consumer when anything other than cancellation aborts it; _failureMessage then
    /// holds the exception text.
    /// </summary>
    private volatile bool _failed;
    private string? _failureMessage;

    public string ExportRoot => _exportRoot;

    public StreamingMailboxExporter(
        StorageService storage,
        DatabaseService db,
        ExportFormat format,
        ExportOptions exportOptions,
        IProgress<ExportProgressInfo>? progress,
        CancellationToken token,
        int expectedEmailTotal = 0,
        CommercialModePolicy? commercialPolicy = null)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _format = format;
        _exportOptions = exportOptions ?? new ExportOptions();
        _progress = progress;
        _token = token;
        _expectedEmailTotal = Math.Max(0, expectedEmailTotal);
        _commercialPolicy = commercialPolicy ?? CommercialModePolicy.Instance;
        _totalTarget = _expectedEmailTotal;

        // The caller's options object is changed in place when it has no session folder name.
        if (string.IsNullOrWhiteSpace(_exportOptions.ExportSessionFolder))
            _exportOptions.ExportSessionFolder = ExportMailboxLayout.CreateExportSessionFolderName();

        var accountFolder = AccountFolderNaming.ResolveAccountFolderSegment(
            _exportOptions.OutputFolder,
            _exportOptions.AccountEmail);

        // The export root is output folder, then account segment, then sanitised session folder. A
        // null output folder gives a path relative to the working directory.
        _exportRoot = Path.Combine(
            _exportOptions.OutputFolder ?? string.Empty,
            accountFolder,
            ExportMailboxLayout.SanitisePathSegment(_exportOptions.ExportSessionFolder));

        Directory.CreateDirectory(_exportRoot);

        // The consumer starts here, so for PST the writer for Mailbox.pst is opened during
        // construction. An unsupported format is recorded as a failed export by the consumer
        // rather than thrown from this constructor.
        _consumerTask = ConsumeAsync();
    }

    /// <summary>
    /// Callable from any thread. Items are dropped after completion or failure, when the path is
    /// blank, or when the same absolute path (compared ignoring case) was already accepted.
    /// </summary>
    public void TryEnqueue(SavedEmlEvent item)
    {
        if (item == null || _completed || _failed)
            return;

        if (string.IsNullOrWhiteSpace(item.EmlPath))
            return;

        var fullPath = Path.GetFullPath(item.EmlPath);
        if (!_seenPaths.TryAdd(fullPath, 0))
            return;

        // A race with CompleteAdding can still make Add throw InvalidOperationException, which the
        // empty catch below absorbs.
        if (_queue.IsAddingCompleted)
            return;

        try
        {
            _queue.Add(new SavedEmlEvent
            {
                FolderFullPath = item.FolderFullPath,
                // The export's own folder names (as the catch-up path below uses them), else the IMAP folder's name.
                FolderDisplayName = GetExportFolderName(item.FolderFullPath, _exportOptions.FolderDisplayNames) ?? item.FolderDisplayName,
                EmlPath = fullPath,
                Subject = item.Subject
            });
            UpdateTotalTarget();
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Meant for the end of the export; expectedEmailCount can only raise the progress total.
    /// Returns a failure on cancellation, on a consumer failure, or when no message was written.
    /// </summary>
    public async Task<Result> CompleteAsync(string? accountId, int expectedEmailCount = 0)
    {
        if (_completed)
            return _failed ? Result.Fail(_failureMessage ?? "Export failed.") : Result.Ok();

        try
        {
            // The catch-up scan runs before CompleteAdding so its items enter the same queue as
            // the live ones.
            await EnqueueMissedDiskFilesAsync(accountId).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Result.Fail("Export was cancelled.");
        }
        catch (Exception ex)
        {
            return Result.Fail("Export failed: " + ex.Message);
        }

        // Example: _totalTarget 100, 120 paths seen and expectedEmailCount 150 give 150.
        _totalTarget = Math.Max(_totalTarget, Math.Max(_seenPaths.Count, expectedEmailCount));
        UpdateTotalTarget();
        _queue.CompleteAdding();

        try
        {
            await _consumerTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Result.Fail("Export was cancelled.");
        }

        // Not reached on the cancellation paths above, so Dispose still closes the queue and waits
        // in those cases.
        _completed = true;

        if (_failed)
            return Result.Fail(_failureMessage ?? "Export failed.");

        // Zero means no item arrived, or every item was skipped and only logged.
        if (_exportedCount == 0)
            return Result.Fail("No exportable emails were found in the selected folders.");

        ReportProgress(_exportedCount, Math.Max(_exportedCount, _totalTarget), "Export completed.");
        return Result.Ok();
    }

    /// <summary>
    /// For an unfinished export, closing the queue lets the consumer drain what is already queued
    /// and then end. Dispose waits up to 30 seconds for this. A cancelled or faulted consumer
    /// surfaces from Wait as an exception, which is only logged.
    /// </summary>
    public void Dispose()
    {
        if (!_completed)
        {
            try
            {
                _queue.CompleteAdding();
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Streaming export queue close failed during dispose.", ex);
            }

            try
            {
                _consumerTask.Wait(TimeSpan.FromSeconds(30));
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Streaming export consumer did not finish cleanly during dispose.", ex);
            }
        }

        _queue.Dispose();
    }

    /// <summary>
    /// Queues files under the account's email root that no TryEnqueue call reported, keeping only
    /// those in selected folders. A file must sit in a folder below the root. The first path
    /// segment is the on-disk folder name, which is mapped back to an IMAP path through the
    /// sanitised FolderDisplayNames keys.
    /// </summary>
    private async Task EnqueueMissedDiskFilesAsync(string? accountId)
    {
        var emlRoot = _storage.GetEmailsRoot(accountId);
        if (!Directory.Exists(emlRoot))
            return;

        var allFiles = GetAllEmlFiles(emlRoot);
        if (allFiles.Count == 0)
            return;

        var missing = new List<string>();
        foreach (var filePath in allFiles)
        {
            var full = Path.GetFullPath(filePath);
            if (!_seenPaths.ContainsKey(full))
                missing.Add(filePath);
        }

        if (missing.Count == 0)
            return;

        // Only the unreported files go through the commercial-mode limit; live items are already
        // queued.
        allFiles = _commercialPolicy.LimitEmailFiles(missing);
        // Raises the progress total before any catch-up item is queued.
        _totalTarget = Math.Max(_totalTarget, _seenPaths.Count + allFiles.Count);

        var subjectIndex = await _db.GetMessageFileSubjectIndexAsync(accountId, 2000).ConfigureAwait(false);
        var sanitisedToFull = BuildSanitisedFolderMap(_exportOptions.FolderDisplayNames);
        var selectedFolders = BuildSelectedFolderSet(_exportOptions);

        foreach (var filePath in allFiles)
        {
            _token.ThrowIfCancellationRequested();
            var full = Path.GetFullPath(filePath);
            // Checked again because a live TryEnqueue may have accepted this path since the list
            // was built.
            if (_seenPaths.ContainsKey(full))
                continue;

            var rel = GetRelativePath(emlRoot, filePath);
            if (string.IsNullOrEmpty(rel))
                continue;

            var parts = rel.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A file directly in the root has a single segment and is skipped.
            if (parts.Length < 2)
                continue;

            var folder = parts[0];
            var sanitisedFolder = folder;
            // A folder whose name matches the sanitised form of a FolderDisplayNames key maps back
            // to that key. An unmapped folder uses its on-disk name as its path.
            var fullImapPath = sanitisedToFull.TryGetValue(sanitisedFolder, out var mapped) ? mapped : sanitisedFolder;

            // An empty selection means every folder is exported.
            if (selectedFolders.Count > 0 && !IsSelectedFolder(fullImapPath, sanitisedFolder, selectedFolders))
                continue;

            var displayName = ResolveDisplayName(fullImapPath, sanitisedFolder, _exportOptions.FolderDisplayNames);
            // Subjects come from the database index keyed by absolute path; files missing from it
            // get "(No subject)".
            string? subject = null;
            if (subjectIndex != null && subjectIndex.TryGetValue(full, out var subj))
                subject = subj;

            TryEnqueue(new SavedEmlEvent
            {
                FolderFullPath = fullImapPath,
                FolderDisplayName = displayName,
                EmlPath = full,
                Subject = string.IsNullOrWhiteSpace(subject) ? "(No subject)" : subject.Trim()
            });
        }
    }

    /// <summary>
    /// Task.Run puts the blocking consumer loop on a thread-pool thread, so the constructor returns
    /// at once.
    /// </summary>
    private Task ConsumeAsync()
    {
        return Task.Run(() => ConsumeCore());
    }

    /// <summary>
    /// Processes queued items one at a time, in queue order, until the queue is completed and
    /// empty. Cancellation propagates to whoever awaits the task. Any other exception stops
    /// consumption and marks the export failed, after which TryEnqueue drops new items. The session
    /// is disposed in every case, closing its container files.
    /// </summary>
    private void ConsumeCore()
    {
        ContainerExportSession? session = null;
        try
        {
            session = CreateSession();

            foreach (var item in _queue.GetConsumingEnumerable(_token))
            {
                _token.ThrowIfCancellationRequested();
                ProcessOne(session, item);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _failed = true;
            _failureMessage = ex.Message;
            AppLogger.Error("Streaming mailbox export failed.", ex);
        }
        finally
        {
            session?.Dispose();
        }
    }

    /// <summary>
    /// Only PST and MBOX are handled; any other format throws, and ConsumeCore records that as a
    /// failed export.
    /// </summary>
    private ContainerExportSession CreateSession()
    {
        return _format switch
        {
            ExportFormat.PST => new PstContainerSession(_exportRoot, _exportOptions),
            ExportFormat.MBOX => new MboxContainerSession(_exportRoot),
            _ => throw new NotSupportedException($"Streaming export is not supported for {_format}.")
        };
    }

    /// <summary>
    /// A failed read, empty content, failed write or exception skips only that message. Only
    /// successful writes count toward progress.
    /// </summary>
    private void ProcessOne(ContainerExportSession session, SavedEmlEvent item)
    {
        try
        {
            // Blocks on the async read; this runs on the consumer thread, not the producer's.
            var readResult = _storage.ReadEmlAsync(item.EmlPath, _token).ConfigureAwait(false).GetAwaiter().GetResult();
            if (readResult.IsFailure || readResult.Value == null || readResult.Value.Length == 0)
                return;

            var emlBytes = readResult.Value;
            emlBytes = ExportWatermark.ApplyToEmlBytes(emlBytes);

            var subject = string.IsNullOrWhiteSpace(item.Subject) ? "(No subject)" : item.Subject!;
            // The sanitised subject (limit 80 passed to the helper) feeds the progress message;
            // neither session uses it to name output.
            var baseName = ExportMailboxLayout.SanitiseFileName(subject, 80);

            if (!session.WriteEmail(item.FolderDisplayName, baseName, emlBytes))
                return;

            var done = Interlocked.Increment(ref _exportedCount);
            var total = CurrentProgressTotal();

            // No progress is reported while no total is known yet.
            if (total <= 0)
                return;

            ReportProgress(
                done,
                total,
                _format + ": " + item.FolderDisplayName + " — " + baseName);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Warning("Streaming export skipped " + Path.GetFileName(item.EmlPath) + ".", ex);
        }
    }

    /// <summary>
    /// Called after each queue add. Takes the largest of the current total, paths seen and the
    /// expected total, so the value never drops.
    /// </summary>
    private void UpdateTotalTarget()
    {
        _totalTarget = Math.Max(_totalTarget, Math.Max(_seenPaths.Count, _expectedEmailTotal));
    }

    private int CurrentProgressTotal()
    {
        return Math.Max(_totalTarget, _expectedEmailTotal);
    }

    /// <summary>
    /// Example: 3 done of 8 gives 100.0 * 3 / 8 = 37.5, truncated to 37. Done above total is capped
    /// at 100.
    /// </summary>
    private void ReportProgress(int done, int total, string message)
    {
        if (_progress == null || total <= 0)
            return;

        _progress.Report(new ExportProgressInfo
        {
            PercentComplete = Math.Min(100, (int)(100.0 * done / total)),
            FilesDone = done,
            TotalFiles = total,
            StatusMessage = message
        });
    }

    /// <summary>
    /// Collects every file in any subfolder that matches one of the four stored email name
    /// patterns.
    /// </summary>
    private static List<string> GetAllEmlFiles(string root)
    {
        var result = new List<string>();
        if (!Directory.Exists(root))
            return result;

        foreach (var pattern in new[] { "*.eml", "*.eml.gz", "*.eml.enc", "*.eml.gz.enc" })
        {
            foreach (var f in Directory.GetFiles(root, pattern, SearchOption.AllDirectories))
                result.Add(f);
        }

        return result;
    }

    /// <summary>
    /// Trimmed, non-blank selected paths, compared ignoring case; an empty set means no filter.
    /// </summary>
    internal static HashSet<string> BuildSelectedFolderSet(ExportOptions options)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (options?.SelectedFolderPaths == null)
            return set;

        foreach (var p in options.SelectedFolderPaths)
        {
            if (!string.IsNullOrWhiteSpace(p))
                set.Add(p.Trim());
        }

        return set;
    }

    /// <summary>
    /// Keys are the sanitised IMAP paths and values the original paths. If two paths sanitise to
    /// the same key, the one enumerated later wins.
    /// </summary>
    internal static Dictionary<string, string> BuildSanitisedFolderMap(
        Dictionary<string, string>? folderDisplayNames)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (folderDisplayNames == null)
            return map;

        foreach (var kvp in folderDisplayNames)
        {
            if (string.IsNullOrWhiteSpace(kvp.Key))
                continue;

            var full = kvp.Key;
            map[ExportMailboxLayout.SanitisePathSegment(full)] = full;
        }

        return map;
    }

    /// <summary>
    /// Matches the IMAP path, the on-disk folder name, or any selected path whose sanitised form
    /// equals the on-disk name, all ignoring case.
    /// </summary>
    internal static bool IsSelectedFolder(string fullImapPath, string sanitisedFolder, HashSet<string> selectedFolders)
    {
        if (selectedFolders.Contains(fullImapPath))
            return true;

        if (selectedFolders.Contains(sanitisedFolder))
            return true;

        foreach (var selected in selectedFolders)
        {
            if (ExportMailboxLayout.SanitisePathSegment(selected).Equals(sanitisedFolder, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    internal static string ResolveDisplayName(
        string fullImapPath,
        string sanitisedFolder,
        Dictionary<string, string>? folderDisplayNames)
    {
        // Falls back to the on-disk folder name with underscores turned into spaces.
        return GetExportFolderName(fullImapPath, folderDisplayNames) ?? sanitisedFolder.Replace('_', ' ');
    }

    /// <summary>The name the export options give the IMAP folder, or null where they give none.</summary>
    private static string? GetExportFolderName(string? fullImapPath, Dictionary<string, string>? folderDisplayNames)
    {
        if (fullImapPath != null && folderDisplayNames != null &&
            folderDisplayNames.TryGetValue(fullImapPath, out var named) &&
            !string.IsNullOrWhiteSpace(named))
            return named.Trim();

        return null;
    }

    /// <summary>
    /// Returns null when the file is not under root. Trailing separators are trimmed from root, and
    /// the prefix test ignores case.
    /// </summary>
    internal static string? GetRelativePath(string root, string fullPath)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedFull = Path.GetFullPath(fullPath);

        if (!normalizedFull.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            return null;

        return normalizedFull.Substring(normalizedRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Uses the first From address when it is a plain mailbox; a group address or empty From gives
    /// the fixed placeholder.
    /// </summary>
    private static string GetSender(MimeMessage message)
    {
        if (message.From?.Count > 0 && message.From[0] is MailboxAddress mb)
            return mb.Address;

        return "unknown@unknown.com";
    }

    /// <summary>
    /// A message with no date (MinValue) uses the current time. The result is local time formatted
    /// with invariant culture in the layout an mbox separator line expects.
    /// </summary>
    private static string FormatMboxFromDate(MimeMessage message)
    {
        var date = message.Date;
        if (date == DateTimeOffset.MinValue)
            date = DateTimeOffset.UtcNow;

        var local = date.ToLocalTime();
        return local.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes the message line by line and prefixes '&gt;' to any line starting "From ", so readers
    /// do not mistake it for a separator. The loop runs to i == Length to flush a last line that
    /// has no newline. Example: "a\nFrom b" becomes "a\n&gt;From b" plus a closing '\n'. Content
    /// already ending in '\n' gets no extra one.
    /// </summary>
    private static void WriteMboxMessageBody(Stream stream, byte[]? emlBytes)
    {
        if (emlBytes == null || emlBytes.Length == 0)
        {
            stream.WriteByte((byte)'\n');
            return;
        }

        var lineStart = 0;
        for (var i = 0; i <= emlBytes.Length; i++)
        {
            if (i < emlBytes.Length && emlBytes[i] != (byte)'\n')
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
    /// Needs at least five bytes before the line end; only an exact, case-sensitive "From " counts.
    /// </summary>
    private static bool LineStartsWithFromSpace(byte[]? bytes, int lineStart, int lineEndExclusive)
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
    /// No BOM, so no byte-order mark appears before the first separator line.
    /// </summary>
    private static readonly Encoding MboxFileEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// One open container per export. WriteEmail returns false when the message was not written,
    /// and Dispose closes everything the session opened.
    /// </summary>
    private abstract class ContainerExportSession : IDisposable
    {
        public abstract bool WriteEmail(string folderDisplayName, string fileBaseName, byte[] emlBytes);

        public abstract void Dispose();
    }

    /// <summary>
    /// Writes every folder into one Mailbox.pst in the export root. Folder entry IDs are cached per
    /// display name, ignoring case, so each folder is looked up or created once.
    /// </summary>
    private sealed class PstContainerSession : ContainerExportSession
    {
        private readonly PstExportWriter _singleWriter;
        private readonly Dictionary<string, string> _pstFolders = new(StringComparer.OrdinalIgnoreCase);

        public PstContainerSession(string exportRoot, ExportOptions options)
        {
            var outputPath = Path.Combine(exportRoot, "Mailbox.pst");
            _singleWriter = PstExportWriter.Open(outputPath);
        }

        public override bool WriteEmail(string folderDisplayName, string fileBaseName, byte[] emlBytes)
        {
            if (!_pstFolders.TryGetValue(folderDisplayName, out var entryId))
            {
                entryId = _singleWriter.GetOrCreateFolder(folderDisplayName);
                _pstFolders[folderDisplayName] = entryId;
            }

            _singleWriter.AddEml(entryId, emlBytes);
            return true;
        }

        public override void Dispose()
        {
            _singleWriter?.Dispose();
        }
    }

    /// <summary>
    /// One MBOX writer per display name, ignoring case, each writing &lt;export
    /// root&gt;/&lt;sanitised name&gt;/&lt;sanitised name&gt;.mbox. Writers stay open until the
    /// session is disposed.
    /// </summary>
    private sealed class MboxContainerSession : ContainerExportSession
    {
        private readonly string _exportRoot;
        private readonly Dictionary<string, MboxFolderWriter> _folders = new(StringComparer.OrdinalIgnoreCase);

        public MboxContainerSession(string exportRoot)
        {
            _exportRoot = exportRoot;
        }

        public override bool WriteEmail(string folderDisplayName, string fileBaseName, byte[] emlBytes)
        {
            if (!_folders.TryGetValue(folderDisplayName, out var writer))
            {
                var safeFolder = ExportMailboxLayout.SanitisePathSegment(folderDisplayName);
                var folderPath = Path.Combine(_exportRoot, safeFolder);
                Directory.CreateDirectory(folderPath);
                var destPath = Path.Combine(folderPath, ExportMailboxLayout.SanitiseFileName(folderDisplayName, 80) + ".mbox");
                writer = new MboxFolderWriter(destPath);
                _folders[folderDisplayName] = writer;
            }

            return writer.AppendEml(emlBytes);
        }

        public override void Dispose()
        {
            foreach (var writer in _folders.Values)
                writer.Dispose();
        }
    }

    private sealed class MboxFolderWriter : IDisposable
    {
        private readonly string _destPath;
        private readonly FileStream _fileStream;
        private readonly StreamWriter _lineWriter;
        /// <summary>
        /// Counts completed appends; a zero count at Dispose deletes the file.
        /// </summary>
        private int _messagesWritten;

        public MboxFolderWriter(string destPath)
        {
            _destPath = destPath;
            _fileStream = new FileStream(
                destPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                useAsync: false);
            // leaveOpen lets the text writer and the raw stream share one file; the stream is
            // closed separately in Dispose.
            _lineWriter = new StreamWriter(_fileStream, MboxFileEncoding, 4096, leaveOpen: true);
        }

        public bool AppendEml(byte[] emlBytes)
        {
            try
            {
                // The message is parsed only for sender and date. A parse failure returns false
                // before anything is written to the file.
                MimeMessage message;
                using (var ms = new MemoryStream(emlBytes))
                    message = MimeMessage.Load(ms);

                var fromLine = "From " + StreamingMailboxExporter.GetSender(message) + " "
                               + StreamingMailboxExporter.FormatMboxFromDate(message);

                _lineWriter.WriteLine(fromLine);
                // The flush must come before the raw byte writes, or the separator line could land
                // after the body in the file.
                _lineWriter.Flush();

                StreamingMailboxExporter.WriteMboxMessageBody(_fileStream, emlBytes);
                // A blank line after each message keeps it apart from the next separator line.
                _fileStream.WriteByte((byte)'\n');

                _messagesWritten++;
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warning("MBOX streaming append failed for " + _destPath + ".", ex);
                return false;
            }
        }

        /// <summary>
        /// An MBOX file that received no message is deleted, though its folder stays.
        /// </summary>
        public void Dispose()
        {
            _lineWriter.Dispose();
            _fileStream.Dispose();

            if (_messagesWritten == 0 && File.Exists(_destPath))
            {
                try
                {
                    File.Delete(_destPath);
                }
                catch (Exception ex)
                {
                    AppLogger.Warning($"Could not delete empty MBOX file: {_destPath}.", ex);
                }
            }
        }
    }
}
