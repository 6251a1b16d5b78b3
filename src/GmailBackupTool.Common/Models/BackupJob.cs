/*
 * Records one backup run for a history list: identity, account, status, timing and counts.
 * StartedAt is set in UTC at construction and DateDisplay converts it to local time. Duration
 * stays null until CompletedAt is assigned.
 */
using System;
using System.Collections.Generic;

namespace GmailBackupTool.Common.Models
{
    public class BackupJob
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string AccountId { get; set; }
        public string AccountEmail { get; set; }
        public string ServiceType { get; set; } = "Email";
        public BackupStatus Status { get; set; }
        public DateTime StartedAt { get; set; } = DateTime.UtcNow;
        public DateTime? CompletedAt { get; set; }

        // Computed properties
        public TimeSpan? Duration => CompletedAt.HasValue
            ? CompletedAt.Value - StartedAt : (TimeSpan?)null;

        /// <summary>
        /// An unfinished job shows a dash. Otherwise the unit follows the size and is truncated,
        /// e.g. 45.9 s gives "45s", 90 s gives "1m 30s" and 3725 s gives "1h 2m".
        /// </summary>
        public string DurationDisplay
        {
            get
            {
                if (!Duration.HasValue) return "—";
                var d = Duration.Value;
                if (d.TotalSeconds < 60) return $"{(int)d.TotalSeconds}s";
                if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes}m {d.Seconds}s";
                return $"{(int)d.TotalHours}h {d.Minutes}m";
            }
        }

        public string StatusDisplay => Status.ToString();
        public string DateDisplay => StartedAt.ToLocalTime().ToString("dd MMM yyyy  HH:mm");

        public int EmailsProcessed { get; set; } = 0;
        public int EmailsSkipped { get; set; } = 0;
        public int ErrorCount { get; set; } = 0;
        public string ErrorSummary { get; set; }
        /// <summary>
        /// Starts as an empty list so UIDs can be added without a null check.
        /// </summary>
        public List<string> FailedUids { get; set; } = new List<string>();

        // Related options
        public ExportFormat SaveFormat { get; set; }
        public string OutputFormat { get; set; }
        public string DestinationPath { get; set; }
    }
}
