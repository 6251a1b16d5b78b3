/*
 * Shared option enums for export format, file splitting, multi-account runs, conflicts, job
 * status, logging, output layout and scheduling.
 */
namespace GmailBackupTool.Common.Models
{
    // -- Enums -----------------------------------------------------------

    public enum ExportFormat      { PST, EML, MBOX, PDF, HTML, MSG }
    /// <summary>
    /// Each value equals its size in gigabytes, so casting FiveGb to int gives 5.
    /// </summary>
    public enum SplitSize         { OneGb = 1, TwoGb = 2, FiveGb = 5, TenGb = 10 }
    public enum MultiBackupMode   { Sequential, Parallel }
    public enum ConflictResolution{ Skip, Overwrite, KeepBoth }
    public enum BackupStatus      { Pending, Running, Completed, Failed, Cancelled, Interrupted }
    public enum LogLevel          { Info, Warning, Error, Debug }
    public enum ExportLayoutMode  { OneFilePerEmail, OneFilePerFolder, SingleMailboxFile }
    public enum ScheduleFrequency { Hourly, Daily, Weekly, OnStartup }
}
