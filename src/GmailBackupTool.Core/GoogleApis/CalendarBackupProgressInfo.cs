/*
 * Holds plain data for a calendar backup: a summary row for each calendar, and a progress snapshot
 * whose percentage is derived from processed versus total calendar counts.
 */
using System;
using System.Linq;

namespace GmailBackupTool.Core.GoogleApis
{
    public class CalendarBackupItemSummary
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public int Count { get; set; }
        public string CountLabel { get; set; }
        public bool IsChecked { get; set; }
        public string AccessRole { get; set; }
    }

    public class CalendarBackupProgressInfo
    {
        public int TotalCalendars { get; set; }
        public int CalendarsProcessed { get; set; }
        public int EventsExported { get; set; }
        public string CurrentItem { get; set; }
        public string StatusMessage { get; set; }

        public int PercentComplete
        {
            get
            {
                // A total of zero or less yields 0, so there is no division by zero. For example,
                // 1 of 3 processed gives 33.3, which rounds to 33. A processed count above the
                // total is clamped to 100.
                if (TotalCalendars > 0)
                    return Math.Max(0, Math.Min(100, (int)Math.Round((CalendarsProcessed * 100.0) / TotalCalendars)));
                return 0;
            }
        }
    }
}
