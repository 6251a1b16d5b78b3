/*
 * Runs one email backup for an account, either with a password against any IMAP host or with a
 * Google OAuth access token against Gmail's IMAP endpoint. Both public entry points check their
 * input and then hand off to a shared core. The core applies free-edition limits, inserts a job
 * row, registers or updates the account, runs a BackupPipeline, and writes the final status back
 * to the job. The caller's BackupOptions instance is changed in place (auth mode, host, port,
 * folder and date settings), so afterwards it shows what the run actually used. Exceptions from
 * the pipeline run, including cancellation, are recorded on the job and returned as a failed
 * Result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Export;
using GmailBackupTool.Core.Licensing;
using GmailBackupTool.Core.Pipelines;
using GmailBackupTool.OAuth;
using GmailBackupTool.Storage;
using GmailBackupTool.IMAP;

namespace GmailBackupTool.Core.Services
{
    public class BackupService
    {
        private readonly DatabaseService _db;
        private readonly StorageService  _storage;
        private readonly GoogleOAuthService _oauthService;

        public BackupService(DatabaseService db, StorageService storage,
            GoogleOAuthService oauthService = null)
        {
            _db           = db           ?? throw new ArgumentNullException(nameof(db));
            _storage      = storage      ?? throw new ArgumentNullException(nameof(storage));
            // When no OAuth service is injected, a fresh GoogleOAuthService is created, so
            // _oauthService is never null even on the password path, which does not use it.
            _oauthService = oauthService ?? new GoogleOAuthService();
        }

        // ── IMAP password/App-password backup ───────────────────────────────

        public async Task<Result<BackupJob>> RunAsync(
            BackupOptions              options,
            string                     password,
            IProgress<BackupProgressInfo> progress,
            CancellationToken          token                   = default,
            FreeTierEmailLimiter       sharedFreeTierLimiter   = null,
            Action<SavedEmlEvent>      onEmailSaved            = null,
            Func<CancellationToken, Task> waitIfPausedAsync    = null)
        {
            // ValidateOptions does not modify options, so a rejected call leaves the caller's
            // object exactly as it was passed in.
            var validation = ValidateOptions(options, password);
            if (validation.IsFailure)
                return Result<BackupJob>.Fail(validation.ErrorMessage);

            // Password mode is forced whatever the caller set. EnsureAccountRegisteredAsync later
            // relies on this mode to pick the provider by host name instead of assuming Gmail.
            options.AuthMode = ImapAuthMode.Password;
            return await ExecuteBackupAsync(options, password, progress, token,
                sharedFreeTierLimiter, onEmailSaved, waitIfPausedAsync).ConfigureAwait(false);
        }

        // ── OAuth backup (one-click sign-in) ─────────────────────────────────

        public async Task<Result<BackupJob>> RunWithOAuthAsync(
            BackupOptions              options,
            IProgress<BackupProgressInfo> progress,
            CancellationToken          token                   = default,
            FreeTierEmailLimiter       sharedFreeTierLimiter   = null,
            Action<SavedEmlEvent>      onEmailSaved            = null,
            Func<CancellationToken, Task> waitIfPausedAsync    = null)
        {
            // Only part of ValidateOptions is repeated here. Host, port and password are not
            // checked because the host and port are overwritten below and the credential comes
            // from the token. The destination is checked as a non-blank string, not through
            // IsDestinationValid.
            if (options == null)
                return Result<BackupJob>.Fail("Backup options are required.");
            if (string.IsNullOrWhiteSpace(options.Email))
                return Result<BackupJob>.Fail("Email address is required.");
            if (string.IsNullOrWhiteSpace(options.DestinationPath))
                return Result<BackupJob>.Fail("Destination path is required.");
            if (!options.IsDateRangeValid)
                return Result<BackupJob>.Fail("Date range is invalid. 'From' must be before 'To'.");

            // A failed token lookup gets a prefix on its message, so the caller can tell it apart
            // from a connection failure reported below.
            var tokenResult = await _oauthService
                .GetValidTokenAsync(options.Email, token).ConfigureAwait(false);
            if (tokenResult.IsFailure)
                return Result<BackupJob>.Fail(
                    "Could not get a valid Google access token: " + tokenResult.ErrorMessage);

            string accessToken = tokenResult.Value.AccessToken;

            // The token is tried against IMAP before anything is written, so a bad token or
            // refused login returns before any job row or account record exists.
            var testResult = await ImapClientWrapper
                .TestConnectionWithOAuthAsync(options.Email, accessToken, token).ConfigureAwait(false);
            if (testResult.IsFailure)
                return Result<BackupJob>.Fail(testResult.ErrorMessage);

            // Any host, port or SSL setting supplied by the caller is replaced, so every OAuth run
            // goes to the fixed Gmail endpoint over SSL.
            options.ImapHost     = ServiceEndpoints.GmailImapHost;
            options.Port         = ServiceEndpoints.GmailImapPort;
            options.UseSsl       = true;
            options.AuthMode     = ImapAuthMode.OAuth2;

            // The access token fills the same credential slot that the password path uses; the
            // AuthMode set just above records which kind of credential it is.
            return await ExecuteBackupAsync(options, accessToken, progress, token,
                sharedFreeTierLimiter, onEmailSaved, waitIfPausedAsync).ConfigureAwait(false);
        }

        // ── Shared execution core ─────────────────────────────────────────────

        private async Task<Result<BackupJob>> ExecuteBackupAsync(
            BackupOptions              options,
            string                     credential,   // password OR OAuth access token
            IProgress<BackupProgressInfo> progress,
            CancellationToken          token,
            FreeTierEmailLimiter       sharedFreeTierLimiter,
            Action<SavedEmlEvent>      onEmailSaved,
            Func<CancellationToken, Task> waitIfPausedAsync)
        {
            // Free-edition limits are applied first, so the job row, the stored account and the
            // pipeline all see the trimmed options.
            ApplyFreeTierRestrictions(options);

            // A blank AccountId falls back to the email address, so the job, the account record
            // and the last-backup update all share one key.
            if (string.IsNullOrWhiteSpace(options.AccountId))
                options.AccountId = options.Email;

            // Each run gets its own job row with a fresh GUID id, starting in the Running state
            // with the start time in UTC.
            var job = new BackupJob
            {
                Id              = Guid.NewGuid().ToString(),
                AccountId       = options.AccountId,
                AccountEmail    = options.Email,
                ServiceType     = "Email",
                Status          = BackupStatus.Running,
                StartedAt       = DateTime.UtcNow,
                SaveFormat      = options.SaveFormat,
                OutputFormat    = options.SaveFormat.ToString(),
                DestinationPath = options.DestinationPath
            };

            // These two awaits sit outside the try block. An exception here propagates to the
            // caller instead of becoming a failed Result, and the job stays in the Running state.
            await _db.InsertJobAsync(job).ConfigureAwait(false);
            await EnsureAccountRegisteredAsync(options).ConfigureAwait(false);

            try
            {
                // The pipeline receives the job id and the credential; the saved-email callback
                // and the pause hook are passed through unchanged.
                var pipeline = new BackupPipeline(
                    _db, _storage, options, credential, job.Id,
                    null, sharedFreeTierLimiter,
                    onEmailSaved, waitIfPausedAsync);

                await pipeline.RunAsync(progress, token).ConfigureAwait(false);

                // The pipeline counters are copied onto the job only on this success path; the
                // cancelled and failed branches below leave them at their initial values.
                job.Status          = BackupStatus.Completed;
                job.CompletedAt     = DateTime.UtcNow;
                job.EmailsProcessed = pipeline.EmailsProcessed;
                job.EmailsSkipped   = pipeline.EmailsSkipped;
                job.ErrorCount      = pipeline.ErrorCount;
                await _db.UpdateJobAsync(job).ConfigureAwait(false);
                // The account's last-backup time and total are refreshed only after a completed
                // run, never after a cancelled or failed one.
                await UpdateAccountLastBackupAsync(options.AccountId).ConfigureAwait(false);

                return Result<BackupJob>.Ok(job);
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown by the token lands here. The job stores a longer summary
                // than the short message returned to the caller.
                job.Status       = BackupStatus.Cancelled;
                job.CompletedAt  = DateTime.UtcNow;
                job.ErrorSummary = "Backup was cancelled by user.";
                await _db.UpdateJobAsync(job).ConfigureAwait(false);
                return Result<BackupJob>.Fail("Backup cancelled.");
            }
            catch (Exception ex)
            {
                // Any other exception marks the job Failed with the exception message. ErrorCount
                // rises by one from the job's initial value, because pipeline counts are not
                // copied on this path.
                job.Status       = BackupStatus.Failed;
                job.CompletedAt  = DateTime.UtcNow;
                job.ErrorSummary = ex.Message;
                job.ErrorCount++;
                await _db.UpdateJobAsync(job).ConfigureAwait(false);
                return Result<BackupJob>.Fail(ex.Message);
            }
        }

        private static void ApplyFreeTierRestrictions(BackupOptions options)
        {
            // Outside the free edition the options pass through untouched.
            if (!CommercialModePolicy.Instance.IsFreeEdition) return;
            // In the free edition any folder selection is replaced with an empty list, the date
            // filter is switched off and cleared, and duplicate skipping is forced on.
            options.SelectedFolders = new System.Collections.Generic.List<string>();
            options.UseDateRange    = false;
            options.DateFrom        = null;
            options.DateTo          = null;
            options.SkipDuplicates  = true;
        }

        private async Task EnsureAccountRegisteredAsync(BackupOptions options)
        {
            // An existing account keeps its CreatedAt and IsActive values; only a new account gets
            // the current time and IsActive set to true.
            var account = await _db.GetAccountByIdAsync(options.AccountId).ConfigureAwait(false);
            if (account == null)
                account = new EmailAccount
                {
                    Id        = options.AccountId,
                    Email     = options.Email,
                    CreatedAt = DateTime.UtcNow,
                    IsActive  = true
                };

            // The connection fields are overwritten on every run, so the stored account follows
            // the latest options. For OAuth runs these are the Gmail values set in
            // RunWithOAuthAsync.
            account.Email       = options.Email;
            account.ImapHost    = options.ImapHost;
            account.Port        = options.Port;
            account.UseSsl      = options.UseSsl;
            account.StoragePath = options.DestinationPath;
            // OAuth runs are always labelled Gmail; password runs are labelled from the host name.
            account.ProviderId  = options.AuthMode == ImapAuthMode.OAuth2
                ? "Gmail"
                : DetectProvider(options.ImapHost);
            await _db.SaveAccountAsync(account).ConfigureAwait(false);
        }

        private static string DetectProvider(string host)
        {
            // The host is lower-cased and matched by substring, and the first match in this order
            // wins. For example, "imap.gmail.com" also contains "mail.com" but returns "Gmail"
            // because that check comes first; a blank or unmatched host gives "Others".
            if (string.IsNullOrWhiteSpace(host)) return "Others";
            var h = host.ToLowerInvariant();
            if (h.Contains("gmail"))                                   return "Gmail";
            if (h.Contains("yahoo"))                                   return "Yahoo";
            if (h.Contains("outlook") || h.Contains("office365"))      return "Outlook";
            if (h.Contains("aol"))                                     return "AOL";
            if (h.Contains("icloud") || h.Contains("me.com"))         return "iCloud";
            if (h.Contains("zoho"))                                    return "Zoho";
            if (h.Contains("gmx"))                                     return "GMX";
            if (h.Contains("yandex"))                                  return "Yandex";
            if (h.Contains("mail.com"))                                return "Mailcom";
            return "Others";
        }

        private static Result ValidateOptions(BackupOptions options, string password)
        {
            // The checks run in order and return the first failure found; the port must be within
            // 1 to 65535, so 993 passes and 0 fails.
            if (options == null)
                return Result.Fail("Backup options are required.");
            if (string.IsNullOrWhiteSpace(options.Email))
                return Result.Fail("Email address is required.");
            if (string.IsNullOrWhiteSpace(password))
                return Result.Fail("Password is required.");
            if (string.IsNullOrWhiteSpace(options.ImapHost))
                return Result.Fail("IMAP server is required.");
            if (options.Port < 1 || options.Port > 65535)
                return Result.Fail("IMAP port must be between 1 and 65535.");
            if (!options.IsDestinationValid)
                return Result.Fail("Destination path is required.");
            if (!options.IsDateRangeValid)
                return Result.Fail("Date range is invalid. 'From' must be before 'To'.");
            return Result.Ok();
        }

        private async Task UpdateAccountLastBackupAsync(string accountId)
        {
            // Does nothing when the id is blank or no account is stored under it.
            if (string.IsNullOrWhiteSpace(accountId)) return;
            var account = await _db.GetAccountByIdAsync(accountId).ConfigureAwait(false);
            if (account == null) return;
            account.LastBackupAt = DateTime.UtcNow;
            // TotalBacked comes from _db.GetMessageCountAsync for the whole account, not from this
            // run's pipeline counters.
            account.TotalBacked  = await _db.GetMessageCountAsync(accountId).ConfigureAwait(false);
            await _db.SaveAccountAsync(account).ConfigureAwait(false);
        }
    }

    // ── Progress info ─────────────────────────────────────────────────────

    public class BackupProgressInfo
    {
        public int    PercentComplete { get; set; }
        public string CurrentFolder   { get; set; }
        public int    EmailsDone      { get; set; }
        public int    TotalEmails     { get; set; }
        public double SpeedMbps       { get; set; }
        public int    EtaSeconds      { get; set; }
        public string StatusMessage   { get; set; }
        public int    FolderDone      { get; set; }
        public int    FolderTotal     { get; set; }
        public bool   FreeLimitReached { get; set; }
        /// <summary>
        /// Defaults to -1 rather than 0, so an unset index is not confused with the first folder at
        /// index 0.
        /// </summary>
        public int    FolderIndex     { get; set; } = -1;
    }
}
