/*
 * Integration tests that run BackupService against the shared Dovecot fixture and check what it
 * stores. Each test makes its own mailbox user, seeds it through the fixture, and calls NewRun for
 * a fresh destination folder with its own database, storage and service, so runs do not see each
 * other's files or records. After RunAsync the tests compare the returned result with the cache
 * read back from storage and with the jobs, messages and account recorded in the database. One
 * test switches the process-wide commercial mode on and restores it in a finally block, so every
 * other test runs as the free edition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Licensing;
using GmailBackupTool.Core.Services;
using GmailBackupTool.IMAP;
using GmailBackupTool.Storage;
using MimeKit;
using Xunit;

namespace GmailBackupTool.Tests
{
    [Collection("Imap")]
    public class EmailBackupTests
    {
        /// <summary>
        /// Injected by xUnit from the Imap collection and shared with the other test classes in it.
        /// </summary>
        private readonly DovecotFixture _imap;

        public EmailBackupTests(DovecotFixture imap) => _imap = imap;

        /// <summary>
        /// Database file and key folder live inside the new destination; the third BackupService
        /// argument is passed as null in every run.
        /// </summary>
        private (DatabaseService Db, StorageService Storage, BackupService Service, string Destination) NewRun(
            bool compression = false, bool encryption = false)
        {
            string destination = TempDir.Create("dest");
            var db = new DatabaseService(Path.Combine(destination, "test.db"));
            var storage = new StorageService(destination, compression, encryption, Path.Combine(destination, "keys"));
            return (db, storage, new BackupService(db, storage, null), destination);
        }

        [Fact]
        public async Task Backup_DownloadsEveryMessageOnce_AndRecordsJobAndAccount()
        {
            string user = _imap.CreateUser();
            var seeded = TestMail.SeedStandard(_imap, user);
            var run = NewRun();

            var result = await run.Service.RunAsync(TestMail.Options(user, run.Destination, _imap), DovecotFixture.Password, null);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(BackupStatus.Completed, result.Value.Status);
            var cached = TestMail.ReadCache(run.Storage, user);
            // The same message may be seeded into several folders, so the expected set keeps one
            // per Message-Id, or per Subject where there is none; the test expects each distinct
            // message once in the cache.
            var expected = seeded.Values.SelectMany(m => m).GroupBy(m => m.MessageId ?? m.Subject).Select(g => g.First()).ToList();
            Assert.Equal(expected.Count, cached.Count);
            foreach (var message in expected)
            {
                // Subjects are looked up one to one, which works because the seeded subjects are
                // distinct.
                var copy = Assert.Single(cached, c => c.Subject == message.Subject);
                if (message.MessageId != null)
                    Assert.Equal(message.MessageId, copy.MessageId);
                Assert.Equal(message.TextBody?.Trim() ?? "", copy.TextBody?.Trim() ?? "");
                Assert.Equal(message.Attachments.Count(), copy.Attachments.Count());
            }
            Assert.Equal("report.pdf", cached.Single(c => c.Subject == "With attachment").Attachments.Single().ContentDisposition.FileName);
            // Accepts either layout: a Projects_Alpha folder for the nested Projects/Alpha, or
            // exactly two folder directories under the account's email root.
            Assert.True(Directory.Exists(Path.Combine(run.Storage.GetEmailsRoot(user), "Projects_Alpha")) ||
                        Directory.GetDirectories(run.Storage.GetEmailsRoot(user)).Length == 2);

            Assert.Equal(expected.Count, (await run.Db.GetMessagesByAccountAsync(user)).Count);
            // The database is new for this run, so exactly one Email job must exist.
            var job = Assert.Single(await run.Db.GetRecentJobsAsync(50, "Email"));
            Assert.Equal(BackupStatus.Completed, job.Status);
            Assert.Equal(expected.Count, job.EmailsProcessed);
            var account = await run.Db.GetAccountByIdAsync(user);
            Assert.NotNull(account.LastBackupAt);
        }

        [Fact]
        public async Task Backup_RefusesBadInput_AndReportsServerReasonForWrongPassword()
        {
            string user = _imap.CreateUser();
            var run = NewRun();

            // A wrong password must fail with the server's authentication reason and still leave
            // one job recorded as Failed.
            var wrong = await run.Service.RunAsync(TestMail.Options(user, run.Destination, _imap), "not-the-password", null);
            Assert.True(wrong.IsFailure);
            Assert.Contains("Authentication failed", wrong.ErrorMessage, StringComparison.OrdinalIgnoreCase);
            Assert.Equal(BackupStatus.Failed, Assert.Single(await run.Db.GetRecentJobsAsync(50, "Email")).Status);

            var options = TestMail.Options(user, run.Destination, _imap);
            // An empty address is refused with this exact message.
            options.Email = "";
            var empty = await run.Service.RunAsync(options, DovecotFixture.Password, null);
            Assert.Equal("Email address is required.", empty.ErrorMessage);
        }

        [Fact]
        public async Task IncrementalRun_DownloadsOnlyNewMail()
        {
            string user = _imap.CreateUser();
            _imap.Append(user, "INBOX", TestMail.Text("First", "one"), TestMail.Text("Second", "two"));
            var run = NewRun();
            var options = TestMail.Options(user, run.Destination, _imap);
            // With FullMailboxExport off the runs are incremental: the first gets 2, a repeat gets
            // 0 and, after one more append, the third gets only that 1, leaving 3 in the cache.
            options.FullMailboxExport = false;
            Assert.Equal(2, (await run.Service.RunAsync(options, DovecotFixture.Password, null)).Value.EmailsProcessed);

            options = TestMail.Options(user, run.Destination, _imap);
            options.FullMailboxExport = false;
            Assert.Equal(0, (await run.Service.RunAsync(options, DovecotFixture.Password, null)).Value.EmailsProcessed);

            _imap.Append(user, "INBOX", TestMail.Text("Third", "three"));
            options = TestMail.Options(user, run.Destination, _imap);
            options.FullMailboxExport = false;
            var reports = new List<BackupProgressInfo>();
            // SyncProgress records reports before RunAsync returns, unlike Progress<T>, which
            // posts them through the captured context or the thread pool and could leave
            // reports.Last() stale.
            var third = await run.Service.RunAsync(options, DovecotFixture.Password, new SyncProgress<BackupProgressInfo>(reports.Add));
            Assert.Equal(1, third.Value.EmailsProcessed);
            Assert.Equal(100, reports.Last().PercentComplete);
            Assert.Equal(3, TestMail.ReadCache(run.Storage, user).Count);
        }

        [Fact]
        public async Task Pause_HoldsTheDownloadUntilResumed()
        {
            string user = _imap.CreateUser();
            _imap.Append(user, "INBOX", Enumerable.Range(1, 5).Select(i => TestMail.Text("Held " + i, "body " + i)).ToArray());
            var run = NewRun();
            var reached = new TaskCompletionSource();
            var resume = new TaskCompletionSource();

            // The last argument is the pause hook: it signals reached and returns a task that
            // waits for resume. The test waits up to 30 s to reach it, then 500 ms more, and
            // checks the run is still pending with no message recorded.
            var backup = run.Service.RunAsync(TestMail.Options(user, run.Destination, _imap), DovecotFixture.Password, null,
                default, null, null, token => { reached.TrySetResult(); return resume.Task.WaitAsync(token); });
            await reached.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await Task.Delay(500);
            Assert.False(backup.IsCompleted);
            Assert.Empty(await run.Db.GetMessagesByAccountAsync(user));

            resume.SetResult();
            var result = await backup;
            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(5, result.Value.EmailsProcessed);
        }

        [Fact]
        public async Task FreeEdition_StopsAtOneHundredEmails()
        {
            string user = _imap.CreateUser();
            // 105 messages against the free edition: the cache must stop at 100 and some progress
            // report must flag FreeLimitReached.
            _imap.Append(user, "INBOX", Enumerable.Range(1, 105).Select(i => TestMail.Text("Bulk " + i, "body " + i)).ToArray());
            var run = NewRun();
            var reports = new List<BackupProgressInfo>();

            var result = await run.Service.RunAsync(TestMail.Options(user, run.Destination, _imap), DovecotFixture.Password,
                new SyncProgress<BackupProgressInfo>(reports.Add));

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(100, TestMail.ReadCache(run.Storage, user).Count);
            Assert.Contains(reports, r => r.FreeLimitReached);
        }

        [Fact]
        public async Task CompressedAndEncryptedCache_RoundTrips_AndDetectsChangedFile()
        {
            var run = NewRun(compression: true, encryption: true);
            byte[] eml = System.Text.Encoding.UTF8.GetBytes("Subject: hi\r\n\r\nbody\r\n");

            // Compression and encryption are both on, so the saved name ends in .eml.gz.enc and
            // reading it back must give the original bytes.
            var saved = await run.Storage.SaveEmlAsync("acct@example.test", "INBOX", 7, DateTime.UtcNow, eml, default);

            Assert.EndsWith(".eml.gz.enc", saved.Value.FilePath);
            Assert.Equal(eml, (await run.Storage.ReadEmlAsync(saved.Value.FilePath, default)).Value);
            Assert.True(await run.Storage.VerifyIntegrityAsync(saved.Value.FilePath, saved.Value.FileHash, default));
            // Appending one byte must make the stored hash check fail.
            File.AppendAllText(saved.Value.FilePath, "x");
            Assert.False(await run.Storage.VerifyIntegrityAsync(saved.Value.FilePath, saved.Value.FileHash, default));
        }

        [Fact]
        public async Task LicensedEdition_HonoursFoldersAndDateRange()
        {
            string user = _imap.CreateUser();
            _imap.Append(user, "INBOX",
                TestMail.Text("Old", "old", date: new DateTime(2020, 1, 1)),
                TestMail.Text("In range", "in", date: new DateTime(2024, 6, 1)));
            _imap.Append(user, "Archive", TestMail.Text("Archived in range", "a", date: new DateTime(2024, 6, 2)));
            var run = NewRun();
            var options = TestMail.Options(user, run.Destination, _imap);
            options.SelectedFolders = new List<string> { "INBOX" };
            options.UseDateRange = true;
            options.DateFrom = new DateTime(2024, 1, 1);
            options.DateTo = new DateTime(2024, 12, 31);

            // Commercial mode is process-wide; the finally block puts it back, and the
            // assembly-wide CollectionBehavior keeps tests from running in parallel while it is
            // on.
            CommercialModePolicy.Configure(true);
            try
            {
                var result = await run.Service.RunAsync(options, DovecotFixture.Password, null);
                Assert.True(result.IsSuccess, result.ErrorMessage);
            }
            finally
            {
                CommercialModePolicy.Configure(false);
            }

            // Only "In range" survives: "Old" falls before DateFrom and the Archive message is
            // outside the selected folders.
            Assert.Equal(new[] { "In range" }, TestMail.ReadCache(run.Storage, user).Select(m => m.Subject));
        }

        [Fact]
        public async Task SeveralAccounts_ShareTheFreeLimit()
        {
            string first = _imap.CreateUser(), second = _imap.CreateUser();
            _imap.Append(first, "INBOX", Enumerable.Range(1, 60).Select(i => TestMail.Text("A" + i, "a")).ToArray());
            _imap.Append(second, "INBOX", Enumerable.Range(1, 60).Select(i => TestMail.Text("B" + i, "b")).ToArray());
            var run = NewRun();
            // Both concurrent runs share one limiter, so 60 + 60 = 120 available messages yield
            // 100 in total, and both runs still end as Completed.
            var limiter = new FreeTierEmailLimiter(CommercialModePolicy.Instance);

            var results = await Task.WhenAll(
                run.Service.RunAsync(TestMail.Options(first, run.Destination, _imap), DovecotFixture.Password, null, default, limiter),
                run.Service.RunAsync(TestMail.Options(second, run.Destination, _imap), DovecotFixture.Password, null, default, limiter));

            Assert.All(results, r => Assert.Equal(BackupStatus.Completed, r.Value.Status));
            Assert.Equal(100, TestMail.ReadCache(run.Storage, first).Count + TestMail.ReadCache(run.Storage, second).Count);
        }

        [Fact]
        public async Task FolderList_ShowsSeededFoldersWithCounts()
        {
            string user = _imap.CreateUser();
            TestMail.SeedStandard(_imap, user);

            // Reads the folder list straight from the server on the plain port; the seeded data
            // puts 6 messages in INBOX and 2 in the folder whose name ends in Alpha.
            var folders = await ImapClientWrapper.GetFoldersWithCountsAsync("127.0.0.1", _imap.Port, false, user, DovecotFixture.Password);

            Assert.True(folders.IsSuccess, folders.ErrorMessage);
            Assert.Equal(6, folders.Value.Single(f => f.FullPath == "INBOX").EmailCount);
            Assert.Equal(2, folders.Value.Single(f => f.DisplayName.EndsWith("Alpha")).EmailCount);
        }
    }

    /// <summary>IProgress that reports on the calling thread.</summary>
    public sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        public SyncProgress(Action<T> report) => _report = report;
        /// <summary>
        /// The lock serialises reports, since concurrent runs may report from several threads into
        /// a List that is not thread-safe.
        /// </summary>
        public void Report(T value) { lock (this) _report(value); }
    }
}
