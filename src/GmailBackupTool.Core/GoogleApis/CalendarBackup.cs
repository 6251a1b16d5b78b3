/*
 * Carries the settings for one calendar export as mutable properties with defaults: which
 * calendars, which event fields, the output format and an optional date window; it holds no logic
 * of its own.
 */
using System;
using System.Collections.Generic;

namespace GmailBackupTool.Core.GoogleApis
{
    public class CalendarBackupOptions
    {
        public string AccountEmail { get; set; }
        public string DestinationPath { get; set; }
        public string ExportFormat { get; set; } = "ICS";
        public List<string> SelectedCalendarIds { get; set; } = new List<string>();
        public bool IncludePrimaryCalendar { get; set; } = true;
        public bool IncludeSubscribedCalendars { get; set; }
        public bool IncludeSharedCalendars { get; set; } = true;
        public bool IncludeTitleAndTime { get; set; } = true;
        public bool IncludeLocation { get; set; } = true;
        public bool IncludeDescription { get; set; } = true;
        public bool IncludeAttendees { get; set; } = true;
        public bool IncludeReminders { get; set; } = true;
        public bool IncludeConferenceLinks { get; set; } = true;
        /// <summary>
        /// The flag and the two nullable bounds are set independently here; nothing in this class
        /// checks that the bounds are present or that DateFrom comes before DateTo.
        /// </summary>
        public bool UseDateRange { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
