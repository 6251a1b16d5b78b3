/*
 * Records failed message UIDs with their reasons by appending one JSON object per line to a
 * per-job file, using a single background task that the constructor starts. Enqueue builds the
 * path and the text line on the caller's thread and puts them on a blocking queue.
 * ProcessQueueAsync drains the queue in order and writes each entry before taking the next. Errors
 * in both stages are swallowed, so callers never see a failure from this logging.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace GmailBackupTool.Storage
{
    internal sealed class FailedUidBackgroundWriter
    {
        /// <summary>
        /// Unbounded collection backed by a FIFO queue, so Add does not block and entries are
        /// written in the order they were enqueued.
        /// </summary>
        private readonly BlockingCollection<Entry> _queue = new BlockingCollection<Entry>(new ConcurrentQueue<Entry>());
        private readonly Task _worker;

        public FailedUidBackgroundWriter()
        {
            // One consumer task, which means appends to the same file never interleave.
            _worker = Task.Run(ProcessQueueAsync);
        }

        public void Enqueue(string backupRoot, string jobId, uint uid, string reason)
        {
            // Entries without a job ID are dropped silently. The line below also fixes the
            // timestamp at enqueue time, not at write time.
            if (string.IsNullOrWhiteSpace(jobId))
                return;

            try
            {
                // For example, root "D:\Backup" with job "job1" gives
                // "D:\Backup\FailedItems\job1\failed_uids.json".
                string directory = Path.Combine(backupRoot, "FailedItems", jobId);
                string filePath = Path.Combine(directory, "failed_uids.json");
                string line = BuildLine(uid, reason);

                _queue.Add(new Entry
                {
                    Directory = directory,
                    FilePath = filePath,
                    Line = line
                });
            }
            catch
            {
                // Logging must never affect the critical path.
            }
        }

        private async Task ProcessQueueAsync()
        {
            try
            {
                // Waits on a thread-pool thread for new items and ends only once adding to the
                // collection is completed.
                foreach (Entry entry in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        // Awaiting each append before taking the next entry keeps exactly one open
                        // stream per file at a time.
                        await AppendLineAsync(entry).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Keep the background writer alive.
                    }
                }
            }
            catch
            {
                // Background writer exits when the process shuts down.
            }
        }

        private static async Task AppendLineAsync(Entry entry)
        {
            // Runs for every entry because each job writes to its own folder; it does nothing if
            // the folder already exists.
            Directory.CreateDirectory(entry.Directory);

            // FileShare.Read avoids blocking external readers while preserving append-only behaviour.
            using (var fs = new FileStream(entry.FilePath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, true))
            using (var writer = new StreamWriter(fs, Encoding.UTF8))
            {
                await writer.WriteLineAsync(entry.Line).ConfigureAwait(false);
                // Each entry opens, appends to and closes the file, so the file holds complete
                // lines after every write.
                await writer.FlushAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// For example, uid 42 and reason "bad" give {"uid":42,"reason":"bad","time":"…"}, with the
        /// time in UTC round-trip format.
        /// </summary>
        private static string BuildLine(uint uid, string reason)
        {
            return "{\"uid\":" + uid + ",\"reason\":\"" + EscapeJson(reason ?? string.Empty) +
                   "\",\"time\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
        }

        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var sb = new StringBuilder(value.Length + 8);

            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Holds the precomputed folder, path and line, so the background task does no formatting.
        /// </summary>
        private sealed class Entry
        {
            public string Directory { get; set; }
            public string FilePath { get; set; }
            public string Line { get; set; }
        }
    }
}
