/*
 * Stores email accounts, mail folders, per-folder sync state, backed-up message records and backup
 * job history in one SQLite file through Dapper. The constructor resolves the file path, creates
 * its directory, builds the connection string and runs InitialiseSchema before any query can run.
 * Each public method opens its own short-lived connection through OpenConnection, runs one or a
 * few statements, and disposes it. Apart from the connection string, nothing is kept between
 * calls. Dates are written as round-trip "o" strings and booleans and enums as integers, and the
 * read methods convert them back. Dispose only sets a flag, and flushing the connection pools is
 * left to ClearConnectionPoolsOnExit at shutdown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.Storage
{
    /// <summary>
    /// Core database service — manages the SQLite database connection,
    /// schema creation, and all CRUD operations.
    /// Uses Dapper for lightweight ORM-style data access.
    /// </summary>
    public class DatabaseService : IDisposable
    {
        /// <summary>
        /// Built once in the constructor and reused by every OpenConnection call. Pooling with Max
        /// Pool Size=10 lets disposed connections go back to a pool instead of closing the file
        /// each time.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Set by Dispose so that repeated Dispose calls return at once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// A null dbPath falls back to AppSettings.DatabasePath. The constructor opens the database
        /// and builds the schema synchronously, so it blocks on file I/O and throws if the file
        /// can't be opened or created.
        /// </summary>
        public DatabaseService(string dbPath = null)
        {
            var path = dbPath ?? AppSettings.DatabasePath;

            // Ensure the directory exists
            var dir = Path.GetDirectoryName(path);
            // GetDirectoryName gives an empty string for a bare file name such as "backup.db",
            // which means the current directory, so no directory is created in that case.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            _connectionString = $"Data Source={path};Version=3;Pooling=True;Max Pool Size=10;Busy Timeout=5000;";
            // Must run before any other method touches the tables. Every statement in it uses IF
            // NOT EXISTS or checks first, so it is safe to run again on an existing database.
            InitialiseSchema();
        }

        // ------------------------------------------------------------------ //
        //   Schema
        // ------------------------------------------------------------------ //

        private void InitialiseSchema()
        {
            using (var conn = OpenConnection())
            {
                // WAL mode lets reader threads proceed without blocking on
                // the writer thread's mutex (CanGetWalLock error).
                conn.Execute("PRAGMA journal_mode = WAL;");
                // With journal_mode WAL, synchronous NORMAL syncs the file at checkpoints rather
                // than on every commit.
                conn.Execute("PRAGMA synchronous   = NORMAL;");
                // A negative cache_size is read by SQLite as a size in KiB, so -16000 asks for
                // about 16,000 KiB of page cache rather than 16,000 pages.
                conn.Execute("PRAGMA cache_size     = -16000;");
                conn.Execute("PRAGMA foreign_keys   = ON;");
                // Keeps temporary tables and indices used by sorts and joins in memory instead of
                // temp files.
                conn.Execute("PRAGMA temp_store      = MEMORY;");

                // Id is a text key supplied by the caller. UseSsl and IsActive hold 0 or 1, and
                // the two date columns hold round-trip "o" strings. IsActive = 0 marks a
                // soft-deleted account.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Accounts (
                        Id           TEXT PRIMARY KEY,
                        Email        TEXT NOT NULL,
                        ProviderId   TEXT,
                        ImapHost     TEXT,
                        Port         INTEGER DEFAULT 993,
                        UseSsl       INTEGER DEFAULT 1,
                        StoragePath  TEXT,
                        IsActive     INTEGER DEFAULT 1,
                        CreatedAt    TEXT,
                        LastBackupAt TEXT,
                        TotalBacked  INTEGER DEFAULT 0
                    );");

                // SaveFolderAsync builds Id as "{accountId}_{FullPath}", so each account has at
                // most one row per folder path. IsIncluded is read back under the name IsSelected.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Folders (
                        Id           TEXT PRIMARY KEY,
                        AccountId    TEXT NOT NULL,
                        FullPath     TEXT NOT NULL,
                        DisplayName  TEXT,
                        EmailCount   INTEGER DEFAULT 0,
                        IsIncluded   INTEGER DEFAULT 1,
                        LastSyncedAt TEXT,
                        FOREIGN KEY (AccountId) REFERENCES Accounts(Id)
                    );");

                // Id is a fresh GUID on every insert and no other column is unique. The same
                // message can therefore be stored twice unless the caller checks first with the
                // hash or Message-ID lookup methods below.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS Messages (
                        Id          TEXT PRIMARY KEY,
                        AccountId   TEXT NOT NULL,
                        FolderId    TEXT,
                        UID         INTEGER,
                        MessageId   TEXT,
                        Subject     TEXT,
                        FromAddress TEXT,
                        DateSent    TEXT,
                        FilePath    TEXT,
                        FileHash    TEXT,
                        SizeBytes   INTEGER DEFAULT 0,
                        FOREIGN KEY (AccountId) REFERENCES Accounts(Id)
                    );");

                // Rows are written by Id in UpdateSyncStateAsync but looked up by AccountId plus
                // FolderPath in GetSyncStateAsync.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS SyncStates (
                        Id          TEXT PRIMARY KEY,
                        AccountId   TEXT NOT NULL,
                        FolderId    TEXT,
                        FolderPath  TEXT,
                        LastUid     INTEGER DEFAULT 0,
                        LastSyncAt  TEXT,
                        TotalSynced INTEGER DEFAULT 0,
                        Status      TEXT DEFAULT 'Idle',
                        FOREIGN KEY (AccountId) REFERENCES Accounts(Id)
                    );");

                // Status and SaveFormat store the integer values of BackupStatus and ExportFormat.
                // StartedAt and CompletedAt are "o" strings, so ordering by StartedAt as text
                // follows time order as long as the values share the same offset form.
                conn.Execute(@"
                    CREATE TABLE IF NOT EXISTS BackupJobs (
                        Id               TEXT PRIMARY KEY,
                        AccountId        TEXT,
                        AccountEmail     TEXT,
                        ServiceType      TEXT DEFAULT 'Email',
                        Status           INTEGER DEFAULT 0,
                        StartedAt        TEXT,
                        CompletedAt      TEXT,
                        EmailsProcessed  INTEGER DEFAULT 0,
                        EmailsSkipped    INTEGER DEFAULT 0,
                        ErrorCount       INTEGER DEFAULT 0,
                        SaveFormat       INTEGER DEFAULT 0,
                        OutputFormat     TEXT,
                        DestinationPath  TEXT,
                        ErrorSummary     TEXT
                    );");

                // IX_Messages_AccountId serves the per-account count, delete and listing queries.
                // The MessageId index serves the Message-ID existence checks.
                conn.Execute("CREATE INDEX IF NOT EXISTS IX_Messages_AccountId   ON Messages(AccountId);");
                conn.Execute("CREATE INDEX IF NOT EXISTS IX_Messages_MessageId   ON Messages(MessageId);");
                conn.Execute("CREATE INDEX IF NOT EXISTS IX_Messages_AccountUID  ON Messages(AccountId, FolderId, UID);");
                conn.Execute("CREATE INDEX IF NOT EXISTS IX_SyncStates_AccountId ON SyncStates(AccountId);");
                conn.Execute("CREATE INDEX IF NOT EXISTS IX_BackupJobs_AccountId ON BackupJobs(AccountId);");

                // CREATE TABLE IF NOT EXISTS leaves an existing BackupJobs table unchanged, so
                // these calls add ServiceType and OutputFormat to a table that lacks them. They
                // must run after the CREATE statements so the table is sure to exist.
                EnsureColumn(conn, "BackupJobs", "ServiceType", "TEXT DEFAULT 'Email'");
                EnsureColumn(conn, "BackupJobs", "OutputFormat", "TEXT");
            }
        }

        private static void EnsureColumn(IDbConnection conn,
                                          string tableName,
                                          string columnName,
                                          string definition)
        {
            int count = conn.ExecuteScalar<int>(
                $@"SELECT COUNT(1)
                   FROM pragma_table_info('{tableName}')
                   WHERE name = @ColumnName",
                new { ColumnName = columnName });

            if (count == 0)
            {
                // ADD COLUMN with a DEFAULT clause gives every existing row that default. For
                // example, existing jobs get ServiceType 'Email'.
                conn.Execute($"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};");
            }
        }

        // ------------------------------------------------------------------ //
        //   Accounts
        // ------------------------------------------------------------------ //

        public async Task<IEnumerable<EmailAccount>> GetAllAccountsAsync()
        {
            // Soft-deleted accounts (IsActive = 0) are left out, and the newest CreatedAt comes
            // first. The await sits inside the using block so the connection stays open until
            // Dapper has read all rows.
            using (var conn = OpenConnection())
                return await conn.QueryAsync<EmailAccount>(
                    "SELECT * FROM Accounts WHERE IsActive = 1 ORDER BY CreatedAt DESC")
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Does not filter on IsActive, so it also returns soft-deleted accounts. It returns null
        /// when no row has that Id.
        /// </summary>
        public async Task<EmailAccount> GetAccountByIdAsync(string id)
        {
            using (var conn = OpenConnection())
                return await conn.QueryFirstOrDefaultAsync<EmailAccount>(
                    "SELECT * FROM Accounts WHERE Id = @Id", new { Id = id })
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// An upsert in two steps: look up the Id, then INSERT if it is missing or UPDATE if it
        /// exists. Returns true when one or more rows were written.
        /// </summary>
        public async Task<bool> SaveAccountAsync(EmailAccount account)
        {
            using (var conn = OpenConnection())
            {
                // Only Id is selected; the mapped object is used just to test for null.
                var existing = await conn.QueryFirstOrDefaultAsync<EmailAccount>(
                    "SELECT Id FROM Accounts WHERE Id = @Id", new { account.Id })
                    .ConfigureAwait(false);

                if (existing == null)
                {
                    // Booleans become 0/1 and dates become "o" strings. A null LastBackupAt is
                    // written as NULL.
                    return await conn.ExecuteAsync(@"
                        INSERT INTO Accounts
                            (Id, Email, ProviderId, ImapHost, Port, UseSsl,
                             StoragePath, IsActive, CreatedAt, LastBackupAt, TotalBacked)
                        VALUES
                            (@Id, @Email, @ProviderId, @ImapHost, @Port, @UseSsl,
                             @StoragePath, @IsActive, @CreatedAt, @LastBackupAt, @TotalBacked)",
                        new
                        {
                            account.Id,
                            account.Email,
                            account.ProviderId,
                            account.ImapHost,
                            account.Port,
                            UseSsl = account.UseSsl ? 1 : 0,
                            account.StoragePath,
                            IsActive = account.IsActive ? 1 : 0,
                            CreatedAt = account.CreatedAt.ToString("o"),
                            LastBackupAt = account.LastBackupAt?.ToString("o"),
                            account.TotalBacked
                        }).ConfigureAwait(false) > 0;
                }

                // CreatedAt is not in the SET list, so the creation time from the first insert is
                // kept. Passing IsActive = true here re-activates a soft-deleted account.
                return await conn.ExecuteAsync(@"
                    UPDATE Accounts SET
                        Email        = @Email,
                        ProviderId   = @ProviderId,
                        ImapHost     = @ImapHost,
                        Port         = @Port,
                        UseSsl       = @UseSsl,
                        StoragePath  = @StoragePath,
                        IsActive     = @IsActive,
                        LastBackupAt = @LastBackupAt,
                        TotalBacked  = @TotalBacked
                    WHERE Id = @Id",
                    new
                    {
                        account.Id,
                        account.Email,
                        account.ProviderId,
                        account.ImapHost,
                        account.Port,
                        UseSsl = account.UseSsl ? 1 : 0,
                        account.StoragePath,
                        IsActive = account.IsActive ? 1 : 0,
                        LastBackupAt = account.LastBackupAt?.ToString("o"),
                        account.TotalBacked
                    }).ConfigureAwait(false) > 0;
            }
        }

        /// <summary>
        /// A soft delete: only IsActive is cleared, and the account's folders, messages, sync
        /// states and jobs stay. Message rows are removed only through
        /// DeleteMessagesForAccountAsync. Returns false if no account has that Id.
        /// </summary>
        public async Task<bool> DeleteAccountAsync(string id)
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteAsync(
                    "UPDATE Accounts SET IsActive = 0 WHERE Id = @Id", new { Id = id })
                    .ConfigureAwait(false) > 0;
        }

        // ------------------------------------------------------------------ //
        //   Folders
        // ------------------------------------------------------------------ //

        public async Task<IEnumerable<FolderItem>> GetFoldersForAccountAsync(string accountId)
        {
            // IsIncluded is aliased to IsSelected so Dapper maps it onto FolderItem's property. Id
            // and AccountId are not read back.
            using (var conn = OpenConnection())
                return await conn.QueryAsync<FolderItem>(@"
                    SELECT FullPath, DisplayName, EmailCount,
                           IsIncluded AS IsSelected, LastSyncedAt
                    FROM   Folders
                    WHERE  AccountId = @AccountId
                    ORDER  BY FullPath", new { AccountId = accountId })
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Id is built from the account and path, e.g. "a1" and "INBOX/Work" give "a1_INBOX/Work".
        /// Saving the same folder again therefore replaces its row. REPLACE deletes the old row and
        /// inserts a new one, so LastSyncedAt, which is missing from the column list, is NULL after
        /// the save.
        /// </summary>
        public async Task<bool> SaveFolderAsync(string accountId, FolderItem folder)
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteAsync(@"
                    INSERT OR REPLACE INTO Folders
                        (Id, AccountId, FullPath, DisplayName, EmailCount, IsIncluded)
                    VALUES
                        (@Id, @AccountId, @FullPath, @DisplayName, @EmailCount, @IsSelected)",
                    new
                    {
                        Id = $"{accountId}_{folder.FullPath}",
                        AccountId = accountId,
                        folder.FullPath,
                        folder.DisplayName,
                        folder.EmailCount,
                        folder.IsSelected
                    }).ConfigureAwait(false) > 0;
        }

        // ------------------------------------------------------------------ //
        //   Sync States
        // ------------------------------------------------------------------ //

        public async Task<SyncState> GetSyncStateAsync(string accountId, string folderPath)
        {
            // Returns null when the folder has no saved state yet, for example before its first
            // sync.
            using (var conn = OpenConnection())
                return await conn.QueryFirstOrDefaultAsync<SyncState>(@"
                    SELECT * FROM SyncStates
                    WHERE AccountId = @AccountId AND FolderPath = @FolderPath",
                    new { AccountId = accountId, FolderPath = folderPath })
                    .ConfigureAwait(false);
        }

        /// <summary>
        /// Dapper binds the SyncState object's properties to the parameters by name. REPLACE
        /// matches on Id, so the caller must reuse the same Id for a folder to overwrite its row
        /// rather than add another.
        /// </summary>
        public async Task<bool> UpdateSyncStateAsync(SyncState state)
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteAsync(@"
                    INSERT OR REPLACE INTO SyncStates
                        (Id, AccountId, FolderId, FolderPath,
                         LastUid, LastSyncAt, TotalSynced, Status)
                    VALUES
                        (@Id, @AccountId, @FolderId, @FolderPath,
                         @LastUid, @LastSyncAt, @TotalSynced, @Status)",
                    state).ConfigureAwait(false) > 0;
        }

        // ------------------------------------------------------------------ //
        //   Messages
        // ------------------------------------------------------------------ //

        public async Task<bool> MessageExistsByHashAsync(string fileHash)
        {
            // True when at least one stored message has exactly this file hash.
            using (var conn = OpenConnection())
                return await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM Messages WHERE FileHash = @FileHash",
                    new { FileHash = fileHash }).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Returns the subset of the given Message-IDs that already exist in Messages. The SQL IN
        /// match uses the stored text as is; the returned set then compares case-insensitively for
        /// the caller's lookups.
        /// </summary>
        public async Task<HashSet<string>> GetExistingMessageIdsAsync(
            IEnumerable<string> messageIds)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null input gives an empty set instead of an exception.
            if (messageIds == null) return result;

            // Build a list to avoid multiple enumeration issues
            var ids = new List<string>();
            // Blank or null ids are dropped so they are never sent as parameters.
            foreach (var id in messageIds)
                if (!string.IsNullOrWhiteSpace(id)) ids.Add(id);

            // With nothing left to look up, no connection is opened.
            if (ids.Count == 0) return result;

            using (var conn = OpenConnection())
            {
                // SQLite limits the number of bound parameters (default 999).
                // Query in batches of 200 to stay well inside that limit.
                const int batchSize = 200;
                // Dapper turns "IN @Ids" into one bound parameter per element. For 450 ids the
                // loop runs with i = 0, 200 and 400, giving batches of 200, 200 and Min(200, 50) =
                // 50.
                for (int i = 0; i < ids.Count; i += batchSize)
                {
                    var batch = ids.GetRange(i, Math.Min(batchSize, ids.Count - i));
                    var matches = await conn.QueryAsync<string>(
                        "SELECT MessageId FROM Messages WHERE MessageId IN @Ids",
                        new { Ids = batch }).ConfigureAwait(false);

                    // Blank stored values are skipped, and ids found in more than one row collapse
                    // into one set entry.
                    foreach (var m in matches)
                        if (!string.IsNullOrWhiteSpace(m))
                            result.Add(m);
                }
            }

            return result;
        }

        /// <summary>
        /// Single-id version of GetExistingMessageIdsAsync, with an exact, case-sensitive match in
        /// SQL.
        /// </summary>
        public async Task<bool> MessageExistsByMessageIdAsync(string messageId)
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM Messages WHERE MessageId = @MessageId",
                    new { MessageId = messageId }).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Inserts one message row with a new GUID Id and DateSent as an "o" string. Returns false
        /// when SQLite ignored the row, which OR IGNORE does for a NOT NULL violation such as a
        /// null accountId instead of throwing.
        /// </summary>
        public async Task<bool> InsertMessageAsync(
            string accountId, string folderId, uint uid,
            string messageId, string subject, string fromAddress,
            DateTime dateSent, string filePath, string fileHash, long sizeBytes)
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteAsync(@"
                    INSERT OR IGNORE INTO Messages
                        (Id, AccountId, FolderId, UID, MessageId,
                         Subject, FromAddress, DateSent, FilePath, FileHash, SizeBytes)
                    VALUES
                        (@Id, @AccountId, @FolderId, @UID, @MessageId,
                         @Subject, @FromAddress, @DateSent, @FilePath, @FileHash, @SizeBytes)",
                    new
                    {
                        Id = Guid.NewGuid().ToString(),
                        AccountId = accountId,
                        FolderId = folderId,
                        UID = uid,
                        MessageId = messageId,
                        Subject = subject,
                        FromAddress = fromAddress,
                        DateSent = dateSent.ToString("o"),
                        FilePath = filePath,
                        FileHash = fileHash,
                        SizeBytes = sizeBytes
                    }).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Bulk-insert message records inside a single transaction on a background
        /// thread, so a whole batch touches SQLite once instead of once per email.
        /// </summary>
        public Task BulkInsertMessagesAsync(IReadOnlyList<MessageRecord> records)
        {
            // Null or empty input completes at once without opening a connection.
            if (records == null || records.Count == 0)
                return Task.CompletedTask;

            // The work runs on a pool thread with synchronous Dapper calls. One transaction covers
            // the whole batch: if any insert throws, the transaction is disposed without Commit
            // and none of the batch's rows are kept.
            return Task.Run(() =>
            {
                using (var conn = OpenConnection())
                using (var tran = conn.BeginTransaction())
                {
                    foreach (var r in records)
                    {
                        // Passing tran enlists each insert in the batch transaction opened on this
                        // same connection.
                        conn.Execute(@"
                            INSERT OR IGNORE INTO Messages
                                (Id, AccountId, FolderId, UID, MessageId,
                                 Subject, FromAddress, DateSent, FilePath, FileHash, SizeBytes)
                            VALUES
                                (@Id, @AccountId, @FolderId, @UID, @MessageId,
                                 @Subject, @FromAddress, @DateSent, @FilePath, @FileHash, @SizeBytes)",
                            new
                            {
                                Id          = Guid.NewGuid().ToString(),
                                r.AccountId,
                                r.FolderId,
                                UID         = r.Uid,
                                r.MessageId,
                                r.Subject,
                                r.FromAddress,
                                DateSent    = r.DateSent.ToString("o"),
                                r.FilePath,
                                r.FileHash,
                                r.SizeBytes
                            }, tran);
                    }
                    // Disposing the transaction without reaching this Commit rolls back every
                    // insert in the loop.
                    tran.Commit();
                }
            });
        }

        /// <summary>
        /// Counts all of the account's message rows across every folder.
        /// </summary>
        public async Task<int> GetMessageCountAsync(string accountId)
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM Messages WHERE AccountId = @AccountId",
                    new { AccountId = accountId }).ConfigureAwait(false);
        }

        public async Task DeleteMessagesForAccountAsync(string accountId)
        {
            // A blank account id returns without running any query.
            if (string.IsNullOrWhiteSpace(accountId))
                return;

            using (var conn = OpenConnection())
            {
                await conn.ExecuteAsync(
                    "DELETE FROM Messages WHERE AccountId = @AccountId",
                    new { AccountId = accountId }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Loads every message row for the account into memory. Columns come back as dynamic
        /// values, so each one is cast or converted explicitly.
        /// </summary>
        public async Task<List<MessageRecord>> GetMessagesByAccountAsync(string accountId)
        {
            using (var conn = OpenConnection())
            {
                var rows = await conn.QueryAsync(@"
                    SELECT AccountId, FolderId, UID, MessageId, Subject, FromAddress,
                           DateSent, FilePath, FileHash, SizeBytes
                    FROM Messages
                    WHERE AccountId = @AccountId",
                    new { AccountId = accountId }).ConfigureAwait(false);

                var results = new List<MessageRecord>();
                foreach (var row in rows)
                {
                    // SQLite INTEGER columns arrive as 64-bit values. Convert.ToUInt32 narrows UID
                    // and throws OverflowException if a stored value is outside the uint range.
                    // DateSent is parsed back from the "o" string written at insert.
                    results.Add(new MessageRecord
                    {
                        AccountId = (string)row.AccountId,
                        FolderId = (string)row.FolderId,
                        Uid = Convert.ToUInt32(row.UID),
                        MessageId = (string)row.MessageId,
                        Subject = (string)row.Subject,
                        FromAddress = (string)row.FromAddress,
                        DateSent = DateTime.Parse((string)row.DateSent),
                        FilePath = (string)row.FilePath,
                        FileHash = (string)row.FileHash,
                        SizeBytes = Convert.ToInt64(row.SizeBytes)
                    });
                }

                return results;
            }
        }

        // ------------------------------------------------------------------ //
        //   Backup Jobs
        // ------------------------------------------------------------------ //

        public async Task<bool> InsertJobAsync(BackupJob job)
        {
            // A plain INSERT, so reusing an existing job Id throws a primary-key error rather than
            // overwriting. A blank ServiceType is stored as "Email", and a blank OutputFormat as
            // the SaveFormat enum name. Status and SaveFormat are stored as integers.
            using (var conn = OpenConnection())
                return await conn.ExecuteAsync(@"
                    INSERT INTO BackupJobs
                        (Id, AccountId, AccountEmail, ServiceType, Status, StartedAt,
                         CompletedAt, EmailsProcessed, EmailsSkipped,
                         ErrorCount, SaveFormat, OutputFormat, DestinationPath, ErrorSummary)
                    VALUES
                        (@Id, @AccountId, @AccountEmail, @ServiceType, @Status, @StartedAt,
                         @CompletedAt, @EmailsProcessed, @EmailsSkipped,
                         @ErrorCount, @SaveFormat, @OutputFormat, @DestinationPath, @ErrorSummary)",
                    new
                    {
                        job.Id,
                        job.AccountId,
                        job.AccountEmail,
                        ServiceType = string.IsNullOrWhiteSpace(job.ServiceType) ? "Email" : job.ServiceType,
                        Status = (int)job.Status,
                        StartedAt = job.StartedAt.ToString("o"),
                        CompletedAt = job.CompletedAt?.ToString("o"),
                        job.EmailsProcessed,
                        job.EmailsSkipped,
                        job.ErrorCount,
                        SaveFormat = (int)job.SaveFormat,
                        OutputFormat = string.IsNullOrWhiteSpace(job.OutputFormat) ? job.SaveFormat.ToString() : job.OutputFormat,
                        job.DestinationPath,
                        job.ErrorSummary
                    }).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Updates only the fields that change while a job runs. AccountId, AccountEmail,
        /// StartedAt, SaveFormat and DestinationPath keep their inserted values. InsertJobAsync
        /// must have run first, or no row matches and the result is false. The same defaults as the
        /// insert keep both paths consistent.
        /// </summary>
        public async Task<bool> UpdateJobAsync(BackupJob job)
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteAsync(@"
                    UPDATE BackupJobs SET
                        ServiceType      = @ServiceType,
                        Status          = @Status,
                        CompletedAt     = @CompletedAt,
                        EmailsProcessed = @EmailsProcessed,
                        EmailsSkipped   = @EmailsSkipped,
                        ErrorCount      = @ErrorCount,
                        OutputFormat    = @OutputFormat,
                        ErrorSummary    = @ErrorSummary
                    WHERE Id = @Id",
                    new
                    {
                        ServiceType = string.IsNullOrWhiteSpace(job.ServiceType) ? "Email" : job.ServiceType,
                        Status = (int)job.Status,
                        CompletedAt = job.CompletedAt?.ToString("o"),
                        job.EmailsProcessed,
                        job.EmailsSkipped,
                        job.ErrorCount,
                        OutputFormat = string.IsNullOrWhiteSpace(job.OutputFormat) ? job.SaveFormat.ToString() : job.OutputFormat,
                        job.ErrorSummary,
                        job.Id
                    }).ConfigureAwait(false) > 0;
        }

        public async Task<IEnumerable<BackupJob>> GetRecentJobsAsync(int count = 50, string serviceType = null)
        {
            using (var conn = OpenConnection())
            {
                // NULLIF and COALESCE treat a NULL or empty ServiceType as 'Email' in both the
                // output and the filter. For example, serviceType "Email" also matches rows with
                // an empty ServiceType. A null serviceType disables the filter, and in SQLite a
                // negative LIMIT means no limit.
                const string sql = @"
                    SELECT Id, AccountId, AccountEmail,
                           COALESCE(NULLIF(ServiceType, ''), 'Email') AS ServiceType,
                           Status, StartedAt, CompletedAt,
                           EmailsProcessed, EmailsSkipped,
                           ErrorCount, SaveFormat, OutputFormat, DestinationPath, ErrorSummary
                    FROM   BackupJobs
                    WHERE  @ServiceType IS NULL
                       OR  COALESCE(NULLIF(ServiceType, ''), 'Email') = @ServiceType
                    ORDER  BY StartedAt DESC
                    LIMIT  @Count";

                var rows = await conn.QueryAsync(sql, new { Count = count, ServiceType = serviceType }).ConfigureAwait(false);

                var results = new List<BackupJob>();
                foreach (var row in rows)
                {
                    // The integer columns arrive as 64-bit values and are narrowed with explicit
                    // casts. Status and SaveFormat go through int to their enums, the reverse of
                    // the casts used when writing. A NULL CompletedAt stays null; otherwise it is
                    // parsed from its "o" string.
                    results.Add(new BackupJob
                    {
                        Id              = row.Id,
                        AccountId       = row.AccountId,
                        AccountEmail    = row.AccountEmail,
                        ServiceType     = row.ServiceType,
                        Status          = (BackupStatus)(int)row.Status,
                        StartedAt       = DateTime.Parse(row.StartedAt),
                        CompletedAt     = row.CompletedAt != null ? (DateTime?)DateTime.Parse(row.CompletedAt) : null,
                        EmailsProcessed = (int)row.EmailsProcessed,
                        EmailsSkipped   = (int)row.EmailsSkipped,
                        ErrorCount      = (int)row.ErrorCount,
                        SaveFormat      = (ExportFormat)(int)row.SaveFormat,
                        OutputFormat    = row.OutputFormat,
                        DestinationPath = row.DestinationPath,
                        ErrorSummary    = row.ErrorSummary,
                    });
                }
                return results;
            }
        }

        /// <summary>
        /// Counts every job, whatever its status.
        /// </summary>
        public async Task<int> GetTotalJobCountAsync()
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM BackupJobs").ConfigureAwait(false);
        }

        /// <summary>
        /// Only jobs whose Status equals BackupStatus.Completed are counted. Jobs in any other
        /// status appear in neither this count nor the failed count.
        /// </summary>
        public async Task<int> GetSuccessfulJobCountAsync()
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM BackupJobs WHERE Status = @Status",
                    new { Status = (int)BackupStatus.Completed }).ConfigureAwait(false);
        }

        /// <summary>
        /// Only jobs whose Status equals BackupStatus.Failed are counted.
        /// </summary>
        public async Task<int> GetFailedJobCountAsync()
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM BackupJobs WHERE Status = @Status",
                    new { Status = (int)BackupStatus.Failed }).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds up EmailsProcessed over completed jobs only. COALESCE turns the NULL that SUM gives
        /// when no row matches into 0.
        /// </summary>
        public async Task<int> GetTotalEmailsBackedUpAsync()
        {
            using (var conn = OpenConnection())
                return await conn.ExecuteScalarAsync<int>(
                    "SELECT COALESCE(SUM(EmailsProcessed), 0) FROM BackupJobs WHERE Status = @Status",
                    new { Status = (int)BackupStatus.Completed }).ConfigureAwait(false);
        }

        // ------------------------------------------------------------------ //
        //   Connection helpers
        // ------------------------------------------------------------------ //

        private IDbConnection OpenConnection()
        {
            // Each call creates and opens a new connection, which pooling may back with a reused
            // handle. The caller owns it and must dispose it, which every method here does with
            // using.
            var conn = new SQLiteConnection(_connectionString);
            conn.Open();

            // Busy timeout: retry for up to 5 s when the file is locked by
            // another connection rather than immediately returning SQLITE_BUSY.
            using (var cmd = conn.CreateCommand())
            {
                // Makes SQLite retry for up to 5000 ms on a locked file before failing with
                // SQLITE_BUSY.
                cmd.CommandText = "PRAGMA busy_timeout = 5000;";
                cmd.ExecuteNonQuery();
            }

            return conn;
        }

        /// <summary>
        /// Pages through the account's rows in the Messages table using LIMIT/OFFSET
        /// and builds a normalised file-path → subject dictionary, so duplicate checks
        /// can be answered from memory instead of a DB round-trip per email.
        /// </summary>
        public async Task<Dictionary<string, string>> GetMessageFileSubjectIndexAsync(
            string accountId, int pageSize = 2000)
        {
            // Keys compare case-insensitively. A blank accountId returns an empty index without
            // querying.
            var index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(accountId)) return index;

            // Each page uses its own connection, and ORDER BY FilePath keeps the order stable
            // between pages. With pageSize 2000 and 4500 rows, the pages return 2000, 2000 and
            // 500, and 500 < 2000 ends the loop. With exactly 4000 rows, a third page returns 0
            // rows and ends it.
            int offset = 0;
            while (true)
            {
                using (var conn = OpenConnection())
                {
                    var rows = await conn.QueryAsync(@"
                        SELECT FilePath, Subject
                        FROM Messages
                        WHERE AccountId = @AccountId
                        ORDER BY FilePath
                        LIMIT @Limit OFFSET @Offset",
                        new { AccountId = accountId, Limit = pageSize, Offset = offset })
                        .ConfigureAwait(false);

                    int fetched = 0;
                    foreach (var row in rows)
                    {
                        // Every row counts toward the page size, including rows skipped for a
                        // blank path, so the last-page test is not thrown off.
                        fetched++;
                        string filePath = (string)row.FilePath;
                        if (!string.IsNullOrWhiteSpace(filePath))
                        {
                            // GetFullPath resolves relative paths against the process's current
                            // directory and normalises separators, so keys match paths that
                            // callers normalise the same way. A stored path with invalid
                            // characters makes it throw, which ends the whole call.
                            string normalized = Path.GetFullPath(filePath);
                            // When two rows normalise to the same path, the later row's subject
                            // wins. A blank subject is stored as null, and any other subject is
                            // trimmed.
                            index[normalized] = (row.Subject is string s && !string.IsNullOrWhiteSpace(s))
                                ? s.Trim() : null;
                        }
                    }

                    if (fetched < pageSize) break; // last page
                    offset += pageSize;
                }
            }
            return index;
        }

        /// <summary>
        /// Every connection is opened and disposed within its own method call, so Dispose has no
        /// connection to release and only records that it ran.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Do NOT call ClearAllPools() here.
            // ClearAllPools() is a static GLOBAL flush — it closes and disposes
            // every pooled connection across the entire process, including
            // connections still in use by other in-flight operations.
            _disposed = true;
        }

        /// <summary>
        /// Call this ONLY when the entire application is shutting down.
        /// </summary>
        public static void ClearConnectionPoolsOnExit()
        {
            // Flushes every SQLite connection pool in the process, so it should only run after all
            // database work has finished.
            SQLiteConnection.ClearAllPools();
        }
    }
}
