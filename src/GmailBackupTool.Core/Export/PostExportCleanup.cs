/*
 * Clears an account's stored database messages and internal backup cache around a full export. The
 * pre-export step throws on missing services and only logs a failed cache reset. The post-export
 * step reports every problem as a Result and catches exceptions from both deletes.
 */
using System;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Storage;

namespace GmailBackupTool.Core.Export
{
    public static class PostExportCleanup
    {
        public static async Task PrepareForFullExportBackupAsync(
            StorageService storage,
            DatabaseService db,
            string accountId)
        {
            if (storage == null)
                throw new ArgumentNullException(nameof(storage));
            if (db == null)
                throw new ArgumentNullException(nameof(db));
            // A blank account ID does nothing here, whereas the post-export step returns a failure
            // for it.
            if (string.IsNullOrWhiteSpace(accountId))
                return;

            // This step deletes database rows before the cache; the post-export step does the
            // reverse.
            await db.DeleteMessagesForAccountAsync(accountId).ConfigureAwait(false);

            var cacheResult = storage.DeleteInternalBackupCache(accountId);
            if (cacheResult.IsFailure)
                AppLogger.Warning($"Pre-export cache reset failed for {accountId}: {cacheResult.ErrorMessage}");
        }

        public static async Task<Result> CleanupAfterSuccessfulExportAsync(
            StorageService storage,
            DatabaseService db,
            string accountId)
        {
            if (storage == null)
                return Result.Fail("Storage service is required.");
            if (db == null)
                return Result.Fail("Database service is required.");
            if (string.IsNullOrWhiteSpace(accountId))
                return Result.Fail("Account ID is required.");

            Result? lastFailure = null;

            try
            {
                var cacheResult = storage.DeleteInternalBackupCache(accountId);
                if (cacheResult.IsFailure)
                {
                    AppLogger.Warning($"Post-export cache cleanup failed for {accountId}: {cacheResult.ErrorMessage}");
                    // A cache failure does not stop the database delete that follows. It becomes
                    // the returned result if that delete succeeds.
                    lastFailure = cacheResult;
                }

                await db.DeleteMessagesForAccountAsync(accountId).ConfigureAwait(false);
                return lastFailure ?? Result.Ok();
            }
            catch (Exception ex)
            {
                AppLogger.Warning($"Post-export cleanup failed for {accountId}.", ex);
                return Result.Fail($"Post-export cleanup failed: {ex.Message}");
            }
        }
    }
}
