/*
 * Records one finished service backup as a BackupJob row, creating and disposing a DatabaseService
 * for each call. Any exception while building or inserting the row is swallowed, so recording
 * never fails or interrupts the caller's backup flow.
 */
using System;
using System.Threading.Tasks;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Storage;
using GmailBackupTool.UI.Navigation;

namespace GmailBackupTool.UI.Services
{
    public static class ServiceBackupReportRecorder
    {
        public static async Task RecordAsync(
            BackupServiceType service,
            string accountEmail,
            string destinationPath,
            string outputFormat,
            int itemCount,
            DateTime startedAtUtc,
            BackupStatus status,
            string errorSummary = null)
        {
            try
            {
                using (var db = new DatabaseService(null))
                {
                    // The account email fills both AccountId and AccountEmail. The item count goes
                    // into EmailsProcessed for every service, clamped so negatives become 0. Any
                    // status other than Completed records one error.
                    var job = new BackupJob
                    {
                        Id = Guid.NewGuid().ToString(),
                        AccountId = accountEmail,
                        AccountEmail = accountEmail,
                        ServiceType = GetServiceTypeKey(service),
                        Status = status,
                        StartedAt = startedAtUtc,
                        CompletedAt = DateTime.UtcNow,
                        EmailsProcessed = Math.Max(0, itemCount),
                        ErrorCount = status != BackupStatus.Completed ? 1 : 0,
                        SaveFormat = GetCompatibleFormat(outputFormat),
                        OutputFormat = outputFormat,
                        DestinationPath = destinationPath,
                        ErrorSummary = errorSummary
                    };

                    // ConfigureAwait(true) resumes on the captured context, normally the UI
                    // thread.
                    await db.InsertJobAsync(job).ConfigureAwait(true);
                }
            }
            catch
            {
            }
        }

        private static string GetServiceTypeKey(BackupServiceType service)
        {
            // None is recorded as "Email"; other values use their enum name, such as "Drive".
            return service == BackupServiceType.None ? BackupServiceType.Email.ToString() : service.ToString();
        }

        private static ExportFormat GetCompatibleFormat(string outputFormat)
        {
            ExportFormat format;
            // The parse ignores case. A string with no matching ExportFormat member, including
            // null, falls back to EML.
            if (Enum.TryParse(outputFormat, true, out format))
                return format;

            return ExportFormat.EML;
        }
    }
}
