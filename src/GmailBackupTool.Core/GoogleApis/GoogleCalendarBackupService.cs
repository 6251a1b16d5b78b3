/*
 * Exports a Google Calendar account to local ICS or CSV files through the Calendar v3 REST API,
 * using a bearer access token. GetBackupItemsAsync builds picker rows by reading the calendar list
 * and counting each calendar's events. RunAsync takes the selected calendars, or the calendars
 * matched by the include toggles, pages through each calendar's events and writes one file per
 * calendar into a new timestamped folder. Both entry points share FetchCalendarListAsync and
 * FetchEventsAsync, which follow nextPageToken until it is empty and turn any non-success response
 * into a failed Result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GmailBackupTool.Common.Helpers;
using System.IO;

namespace GmailBackupTool.Core.GoogleApis
{
    /// <summary>
    /// Holds no per-instance state; every member apart from the two public entry points is static,
    /// and requests go through one shared HttpClient with a 60 second timeout.
    /// </summary>
    public class GoogleCalendarBackupService
    {
        // Reused across requests; exhausting sockets by creating a new HttpClient per call causes port exhaustion.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Routed through ServiceEndpoints.Google and read on every access, so each request builds
        /// its URL from whatever that helper returns at that moment.
        /// </summary>
        private static string CalendarListEndpoint =>
            ServiceEndpoints.Google("https://www.googleapis.com/calendar/v3/users/me/calendarList");

        /// <summary>
        /// The {0} slot takes the calendar id after Uri.EscapeDataString; unescaped ids with
        /// characters such as '#' or '@' would otherwise be cut off or misread as part of the URL.
        /// </summary>
        private static string EventsEndpoint =>
            ServiceEndpoints.Google("https://www.googleapis.com/calendar/v3/calendars/{0}/events");

        public async Task<Result<List<CalendarBackupItemSummary>>> GetBackupItemsAsync(
            string accessToken,
            CancellationToken token = default)
        {
            // Checked first so a blank token fails straight away, without a network call.
            if (string.IsNullOrWhiteSpace(accessToken))
                return Result<List<CalendarBackupItemSummary>>.Fail("Google access token is required.");

            var calResult = await FetchCalendarListAsync(accessToken, token).ConfigureAwait(false);
            // A calendar-list failure fails the whole call, while an event-count failure below
            // only zeroes that row's count.
            if (calResult.IsFailure) return Result<List<CalendarBackupItemSummary>>.Fail(calResult.ErrorMessage);

            var items = new List<CalendarBackupItemSummary>();
            // Case-insensitive, so ids that differ only in letter case collapse to the first one
            // seen.
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (JObject cal in calResult.Value.OfType<JObject>())
            {
                var calId = cal["id"]?.Value<string>();
                // A calendar without a summary falls back to its id as the display name.
                var name = cal["summary"]?.Value<string>() ?? calId;
                var primary = cal["primary"]?.Value<bool>() ?? false;
                var role = cal["accessRole"]?.Value<string>() ?? "";

                if (string.IsNullOrWhiteSpace(calId))
                    continue;

                // The trimmed id is used for duplicate checks, but the untrimmed id is what the
                // row stores and what is sent to the API.
                if (!seenIds.Add(calId.Trim()))
                    continue;

                string displayName = primary ? name + " (Primary)" : name;
                // Dedupes on the name with "(Primary)" stripped, so the first calendar seen keeps
                // a name: if the primary "Work" shows as "Work (Primary)", a later calendar also
                // called "Work" normalizes to the same key and is dropped from the list.
                if (!seenNames.Add(NormalizeCalendarDisplayName(displayName)))
                    continue;

                // Downloads every event page just to count them, using a fresh options object, so
                // any date range comes from the options type's defaults, not from the caller.
                var eventsResult = await FetchEventsAsync(accessToken, calId,
                    new CalendarBackupOptions(), token).ConfigureAwait(false);

                int count = eventsResult.IsSuccess ? eventsResult.Value.Count : 0;

                // The primary calendar always shows "Primary"; other rows show the API's
                // accessRole with its first letter upper-cased, e.g. "owner" becomes "Owner".
                string roleLabel = primary ? "Primary" : CapitaliseFirst(role);

                items.Add(new CalendarBackupItemSummary
                {
                    Id = calId,
                    DisplayName = displayName,
                    Count = count,
                    CountLabel = count > 0 ? $"{count:N0} events" : "",
                    IsChecked = false,
                    AccessRole = roleLabel,
                });
            }

            return Result<List<CalendarBackupItemSummary>>.Ok(items);
        }

        private static string CapitaliseFirst(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        private static string NormalizeCalendarDisplayName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            // Removes every "(Primary)" in the name, not only a trailing one, before trimming.
            return name.Replace("(Primary)", string.Empty).Trim();
        }

        public async Task<Result<int>> RunAsync(
            string accessToken,
            CalendarBackupOptions options,
            CancellationToken token = default,
            Func<CancellationToken, Task> waitIfPausedAsync = null,
            IProgress<CalendarBackupProgressInfo> progress = null)
        {
            // Validation stops at the first missing input, in this order: token, options,
            // destination path.
            if (string.IsNullOrWhiteSpace(accessToken))
                return Result<int>.Fail("Google access token is required.");
            if (options == null)
                return Result<int>.Fail("Calendar backup options are required.");
            if (string.IsNullOrWhiteSpace(options.DestinationPath))
                return Result<int>.Fail("Destination path is required.");

            // The destination folder is created before any network call.
            Directory.CreateDirectory(options.DestinationPath);

            // Fetch calendar list
            var calResult = await FetchCalendarListAsync(accessToken, token).ConfigureAwait(false);
            if (calResult.IsFailure) return Result<int>.Fail(calResult.ErrorMessage);

            // The matched calendars can be fewer than the list; an empty match is reported as a
            // failure, not as a run that exported nothing.
            var calendars = FilterCalendars(calResult.Value, options);
            if (calendars.Count == 0)
                return Result<int>.Fail("No calendars matched the selected options.");

            // Each run writes into a new folder named by the local time in seconds, beneath the
            // account root that AccountFolderNaming resolves.
            string exportRoot = BuildExportRoot(options.DestinationPath, options.AccountEmail);
            Directory.CreateDirectory(exportRoot);
            // A null format means ICS; the comparison is case-insensitive, so "csv" and "CSV" both
            // select CSV.
            string selectedFormat = (options.ExportFormat ?? "ICS").ToUpperInvariant();
            if (selectedFormat != "ICS" && selectedFormat != "CSV")
                return Result<int>.Fail("Unsupported calendar export format: " + options.ExportFormat);

            int totalEvents = 0;
            int processedCalendars = 0;
            int totalCalendars = calendars.Count;

            // Reports zero progress before the first request so the caller can show the calendar
            // total at once.
            progress?.Report(new CalendarBackupProgressInfo
            {
                TotalCalendars = totalCalendars,
                CalendarsProcessed = 0,
                EventsExported = 0,
                CurrentItem = "Calendars",
                StatusMessage = "Preparing calendar backup..."
            });

            foreach (var calendar in calendars)
            {
                // Checked before each calendar, so a pause or cancel takes effect between
                // calendars, not while one is downloading or being written.
                await WaitIfPausedAsync(waitIfPausedAsync, token).ConfigureAwait(false);
                var calId = calendar["id"]?.Value<string>();
                var calName = calendar["summary"]?.Value<string>() ?? calId;
                if (string.IsNullOrWhiteSpace(calId))
                    continue;

                progress?.Report(new CalendarBackupProgressInfo
                {
                    TotalCalendars = totalCalendars,
                    CalendarsProcessed = processedCalendars,
                    EventsExported = totalEvents,
                    CurrentItem = calName,
                    StatusMessage = $"Fetching events from {calName}..."
                });

                var evResult = await FetchEventsAsync(accessToken, calId, options, token).ConfigureAwait(false);
                if (evResult.IsFailure)
                {
                    // A failed event fetch still counts as processed so the progress bar reaches
                    // the total, but its events are not added and the run goes on to the next
                    // calendar.
                    processedCalendars++;
                    progress?.Report(new CalendarBackupProgressInfo
                    {
                        TotalCalendars = totalCalendars,
                        CalendarsProcessed = processedCalendars,
                        EventsExported = totalEvents,
                        CurrentItem = calName,
                        StatusMessage = $"Skipped {calName}: {evResult.ErrorMessage}"
                    });
                    // The error text only appears in the progress message; the final Result is
                    // still a success.
                    continue;
                }

                var events = evResult.Value;
                // Counted before the file is written, so the total includes events whose file
                // write throws afterwards.
                totalEvents += events.Count;

                // Tag each event with calendar name for CSV
                foreach (JObject ev in events.OfType<JObject>())
                    ev["_calendarName"] = calName;

                if (selectedFormat == "ICS")
                {
                    // Write per-calendar file
                    var safeName = SanitizeFileName(calName);
                    // Each calendar gets its own file named from its sanitized display name; two
                    // calendars with the same name both go through GetAvailablePath with the same
                    // base path.
                    File.WriteAllText(
                        GoogleDriveBackupService.GetAvailablePath(Path.Combine(exportRoot, safeName + ".ics"), true),
                        BuildIcs(events, calName, options),
                        System.Text.Encoding.UTF8);
                }
                else if (selectedFormat == "CSV")
                {
                    var safeName = SanitizeFileName(calName);
                    File.WriteAllText(
                        GoogleDriveBackupService.GetAvailablePath(Path.Combine(exportRoot, safeName + ".csv"), true),
                        BuildCsv(events, options),
                        System.Text.Encoding.UTF8);
                }

                processedCalendars++;
                progress?.Report(new CalendarBackupProgressInfo
                {
                    TotalCalendars = totalCalendars,
                    CalendarsProcessed = processedCalendars,
                    EventsExported = totalEvents,
                    CurrentItem = calName,
                    StatusMessage = $"Exported {events.Count:N0} events from {calName}."
                });
            }

            // The final report sets CalendarsProcessed to the total even if some calendars were
            // skipped for having no id.
            progress?.Report(new CalendarBackupProgressInfo
            {
                TotalCalendars = totalCalendars,
                CalendarsProcessed = totalCalendars,
                EventsExported = totalEvents,
                CurrentItem = "Calendar backup finished.",
                StatusMessage = $"Completed. {totalEvents:N0} events exported."
            });

            // The returned number is the count of events fetched across all exported calendars,
            // not a count of files.
            return Result<int>.Ok(totalEvents);
        }


        private static async Task WaitIfPausedAsync(Func<CancellationToken, Task> waitIfPausedAsync, CancellationToken token)
        {
            // Checking before and after the pause hook means a cancel requested while paused stops
            // the run as soon as the hook returns.
            token.ThrowIfCancellationRequested();
            if (waitIfPausedAsync != null)
            {
                await waitIfPausedAsync(token).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();
        }

        // -----------------------------------------------------------------
        // Calendar API fetching
        // -----------------------------------------------------------------

        private static async Task<Result<JArray>> FetchCalendarListAsync(string accessToken, CancellationToken token)
        {
            // Collects items from every page into one array; a failure on any page throws away the
            // pages already read and returns only the error.
            var all = new JArray();
            string pageToken = null;

            do
            {
                var url = $"{CalendarListEndpoint}?maxResults=250";
                // The page token is escaped because it is opaque text from Google and may hold
                // URL-reserved characters.
                if (!string.IsNullOrEmpty(pageToken)) url += $"&pageToken={Uri.EscapeDataString(pageToken)}";

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                // Network errors, timeouts and cancellation are not caught here, so they reach the
                // caller as exceptions, not as a failed Result.
                var response = await Http.SendAsync(request, token).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // Prefers Google's own error message from the JSON body and falls back to the
                    // status code, e.g. "HTTP 401".
                    var error = TryGetGoogleError(body) ?? $"HTTP {(int)response.StatusCode}";
                    return Result<JArray>.Fail("Could not fetch Google Calendar list: " + error);
                }

                JObject data;
                try { data = JObject.Parse(body); }
                catch (JsonException) { return Result<JArray>.Fail("Could not fetch Google Calendar list: Google returned invalid JSON."); }

                // A page with no "items" array adds nothing but still moves on if it carries a
                // nextPageToken.
                if (data["items"] is JArray items)
                    foreach (var it in items) all.Add(it);

                // An empty or missing nextPageToken ends the loop.
                pageToken = data["nextPageToken"]?.Value<string>();
            }
            while (!string.IsNullOrEmpty(pageToken));

            return Result<JArray>.Ok(all);
        }

        private static List<JObject> FilterCalendars(JArray calendars, CalendarBackupOptions options)
        {
            var filtered = new List<JObject>();
            // A non-empty list of selected ids overrides every include toggle.
            bool hasSelection = options.SelectedCalendarIds != null && options.SelectedCalendarIds.Count > 0;

            foreach (JObject cal in calendars.OfType<JObject>())
            {
                var id = cal["id"]?.Value<string>() ?? "";
                // If specific IDs were selected from the picker, use only those
                if (hasSelection)
                {
                    // Ids are matched case-insensitively; a selected id missing from the account's
                    // list is simply never matched.
                    if (options.SelectedCalendarIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                        filtered.Add(cal);
                    continue;
                }

                // Otherwise fall back to filter toggles
                var role = cal["accessRole"]?.Value<string>() ?? "";
                var primary = cal["primary"]?.Value<bool>() ?? false;
                // Treats a calendar as subscribed when its id contains "#" or "holiday"; this test
                // uses the id text alone, not any API flag.
                bool isSubscribed = id.Contains("#") || id.Contains("holiday");

                // Checked in order: primary first, then subscribed, then everything else. A
                // primary calendar with IncludePrimaryCalendar off is never picked up by the other
                // branches, and a calendar whose role is none of owner, writer or reader (e.g.
                // "freeBusyReader") is never exported by the toggles.
                if (primary && options.IncludePrimaryCalendar) filtered.Add(cal);
                else if (isSubscribed && options.IncludeSubscribedCalendars) filtered.Add(cal);
                else if (!primary && !isSubscribed)
                    if ((role == "owner" || role == "writer" || role == "reader") && options.IncludeSharedCalendars)
                        filtered.Add(cal);
            }
            return filtered;
        }

        private static async Task<Result<JArray>> FetchEventsAsync(
            string accessToken, string calendarId, CalendarBackupOptions options, CancellationToken token)
        {
            // Same paging scheme as FetchCalendarListAsync, with up to 2500 events per request.
            var all = new JArray();
            string pageToken = null;

            do
            {
                // singleEvents=true makes the API expand recurring series into their single
                // occurrences, which orderBy=startTime needs; the rebuilt URL keeps the same
                // filters on every page.
                var url = string.Format(EventsEndpoint, Uri.EscapeDataString(calendarId))
                          + "?maxResults=2500&singleEvents=true&orderBy=startTime";

                if (options.UseDateRange)
                {
                    // The start bound is sent as UTC in ISO form, e.g. a local 09:00 at UTC+2
                    // becomes 07:00:00Z.
                    if (options.DateFrom.HasValue)
                        url += "&timeMin=" + Uri.EscapeDataString(options.DateFrom.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                    // The end bound is midnight after DateTo's day, so events on that whole last
                    // day are kept: a DateTo of 15:30 still takes everything until the next
                    // midnight, then shifted to UTC.
                    if (options.DateTo.HasValue)
                        url += "&timeMax=" + Uri.EscapeDataString(options.DateTo.Value.Date.AddDays(1).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
                }

                if (!string.IsNullOrEmpty(pageToken))
                    url += "&pageToken=" + Uri.EscapeDataString(pageToken);

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                var response = await Http.SendAsync(request, token).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    var error = TryGetGoogleError(body) ?? $"HTTP {(int)response.StatusCode}";
                    return Result<JArray>.Fail("Could not fetch events: " + error);
                }

                JObject data;
                // DateParseHandling.None keeps "dateTime", "date" and "updated" as the raw strings
                // Google sent; default parsing would turn them into DateTime tokens, and
                // Value<string> would then give back culture-formatted text without the original
                // offset.
                try { data = JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }); }
                catch (JsonException) { return Result<JArray>.Fail("Could not fetch events: Google returned invalid JSON."); }

                if (data["items"] is JArray items)
                    foreach (var it in items) all.Add(it);

                pageToken = data["nextPageToken"]?.Value<string>();
            }
            while (!string.IsNullOrEmpty(pageToken));

            return Result<JArray>.Ok(all);
        }

        // -----------------------------------------------------------------
        // ICS builder
        // -----------------------------------------------------------------

        private static string BuildIcs(JArray events, string calName, CalendarBackupOptions options)
        {
            // Builds a whole VCALENDAR in memory; the calendar name goes into X-WR-CALNAME, and
            // each event becomes a VEVENT whose properties depend on the include flags in the
            // options.
            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("PRODID:-//GmailBackupTool//EN");
            sb.AppendLine("CALSCALE:GREGORIAN");
            sb.AppendLine("METHOD:PUBLISH");
            sb.Append("X-WR-CALNAME:").AppendLine(IcsEscape(calName));

            foreach (JObject ev in events.OfType<JObject>())
            {
                sb.AppendLine("BEGIN:VEVENT");
                // Events without an id get a random GUID, so that UID differs on every export.
                var uid = ev["id"]?.Value<string>() ?? Guid.NewGuid().ToString();
                sb.Append("UID:").AppendLine(uid);

                // DTSTAMP comes from the event's last-modified time, turned into UTC form by
                // ToIcsDateTime.
                var updated = ev["updated"]?.Value<string>();
                if (!string.IsNullOrEmpty(updated))
                    sb.Append("DTSTAMP:").AppendLine(ToIcsDateTime(updated));

                if (options.IncludeTitleAndTime)
                {
                    var summary = ev["summary"]?.Value<string>() ?? "(No title)";
                    sb.Append("SUMMARY:").AppendLine(IcsEscape(summary));

                    var startDt = GetEventDateTime(ev, "start");
                    var endDt = GetEventDateTime(ev, "end");
                    // All-day values come back as "VALUE=DATE:yyyyMMdd", so the separator becomes
                    // ';' and the line reads "DTSTART;VALUE=DATE:yyyyMMdd"; timed values use ':'
                    // as in "DTSTART:yyyyMMddTHHmmssZ".
                    if (!string.IsNullOrEmpty(startDt)) sb.Append(startDt.StartsWith("VALUE=") ? "DTSTART;" : "DTSTART:").AppendLine(startDt);
                    if (!string.IsNullOrEmpty(endDt)) sb.Append(endDt.StartsWith("VALUE=") ? "DTEND;" : "DTEND:").AppendLine(endDt);

                    var recurrence = ev["recurrence"] as JArray;
                    // Recurrence entries are written verbatim as lines, with no escaping.
                    if (recurrence != null)
                        foreach (var rule in recurrence)
                            sb.AppendLine(rule.Value<string>());
                }

                if (options.IncludeLocation)
                {
                    var loc = ev["location"]?.Value<string>();
                    if (!string.IsNullOrEmpty(loc)) sb.Append("LOCATION:").AppendLine(IcsEscape(loc));
                }

                if (options.IncludeDescription)
                {
                    var desc = ev["description"]?.Value<string>();
                    if (!string.IsNullOrEmpty(desc)) sb.Append("DESCRIPTION:").AppendLine(IcsEscape(desc));
                }

                if (options.IncludeAttendees)
                {
                    var attendees = ev["attendees"] as JArray;
                    if (attendees != null)
                        foreach (JObject a in attendees.OfType<JObject>())
                        {
                            var email = a["email"]?.Value<string>() ?? "";
                            var name2 = a["displayName"]?.Value<string>() ?? "";
                            // An attendee without a responseStatus is written as NEEDS-ACTION
                            // through MapPartStat.
                            var status = a["responseStatus"]?.Value<string>() ?? "needsAction";
                            var isOrg = a["organizer"]?.Value<bool>() ?? false;
                            // Attendees without an email are left out completely, even when they
                            // have a display name.
                            if (!string.IsNullOrEmpty(email))
                            {
                                var line = "ATTENDEE";
                                if (!string.IsNullOrEmpty(name2)) line += $";CN={IcsParam(name2)}";
                                line += $";PARTSTAT={MapPartStat(status)}";
                                // An attendee marked as organizer gets ROLE=CHAIR, and a separate
                                // ORGANIZER line is still written below from the event's organizer
                                // object.
                                if (isOrg) line += ";ROLE=CHAIR";
                                line += $":MAILTO:{email}";
                                sb.AppendLine(line);
                            }
                        }

                    var organizer = ev["organizer"] as JObject;
                    if (organizer != null)
                    {
                        var oEmail = organizer["email"]?.Value<string>() ?? "";
                        var oName = organizer["displayName"]?.Value<string>() ?? "";
                        if (!string.IsNullOrEmpty(oEmail))
                        {
                            sb.Append("ORGANIZER");
                            if (!string.IsNullOrEmpty(oName)) sb.Append($";CN={IcsParam(oName)}");
                            sb.AppendLine($":MAILTO:{oEmail}");
                        }
                    }
                }

                if (options.IncludeReminders)
                {
                    // Only explicit overrides become alarms; events that rely on the calendar's
                    // default reminders get no VALARM.
                    var reminders = ev["reminders"] as JObject;
                    if (reminders != null)
                    {
                        var overrides = reminders["overrides"] as JArray;
                        if (overrides != null)
                            foreach (JObject r in overrides.OfType<JObject>())
                            {
                                var method = r["method"]?.Value<string>() ?? "alert";
                                // A missing method is treated as a display alarm and a missing
                                // minutes value as 30, giving e.g. "TRIGGER:-PT30M".
                                var minutes = r["minutes"]?.Value<int>() ?? 30;
                                sb.AppendLine("BEGIN:VALARM");
                                // Only "email" maps to an EMAIL action; every other method becomes
                                // DISPLAY.
                                sb.AppendLine("ACTION:" + (method == "email" ? "EMAIL" : "DISPLAY"));
                                sb.AppendLine($"TRIGGER:-PT{minutes}M");
                                sb.AppendLine("DESCRIPTION:Reminder");
                                sb.AppendLine("END:VALARM");
                            }
                    }
                }

                if (options.IncludeConferenceLinks)
                {
                    var cd = ev["conferenceData"] as JObject;
                    if (cd != null)
                    {
                        var entryPoints = cd["entryPoints"] as JArray;
                        if (entryPoints != null)
                            foreach (JObject ep in entryPoints.OfType<JObject>())
                            {
                                var uri = ep["uri"]?.Value<string>();
                                // The label falls back to entryPointType, then to "Meeting"; entry
                                // points without a uri are skipped.
                                var label = ep["label"]?.Value<string>() ?? ep["entryPointType"]?.Value<string>();
                                if (!string.IsNullOrEmpty(uri))
                                    sb.Append("X-CONFERENCE-URL;LABEL=").Append(IcsEscape(label ?? "Meeting")).Append(":").AppendLine(uri);
                            }
                    }
                }

                sb.AppendLine("END:VEVENT");
            }

            sb.AppendLine("END:VCALENDAR");
            return sb.ToString();
        }

        // -----------------------------------------------------------------
        // CSV builder
        // -----------------------------------------------------------------

        private static string BuildCsv(JArray events, CalendarBackupOptions options)
        {
            // Headers and row cells are added under the same flags in the same order, so a change
            // to one list has to be matched in the other or columns will shift.
            var headers = new List<string>();
            if (options.IncludeTitleAndTime) headers.AddRange(new[] { "Title", "Start", "End", "All Day" });
            if (options.IncludeLocation) headers.Add("Location");
            if (options.IncludeDescription) headers.Add("Description");
            if (options.IncludeAttendees) headers.Add("Attendees");
            if (options.IncludeReminders) headers.Add("Reminders (minutes)");
            if (options.IncludeConferenceLinks) headers.Add("Conference Link");
            // The Calendar column is always last and always present, whatever the flags.
            headers.Add("Calendar");

            var sb = new StringBuilder();
            // Every header and cell goes through Csv, so every field is quoted.
            sb.AppendLine(string.Join(",", headers.Select(Csv)));

            foreach (JObject ev in events.OfType<JObject>())
            {
                var row = new List<string>();

                if (options.IncludeTitleAndTime)
                {
                    // Unlike the ICS output, CSV text is written unescaped apart from CSV quoting,
                    // so descriptions can keep real line breaks inside the quotes.
                    row.Add(ev["summary"]?.Value<string>() ?? "(No title)");
                    row.Add(GetDisplayDateTime(ev, "start"));
                    row.Add(GetDisplayDateTime(ev, "end"));
                    row.Add(IsAllDay(ev) ? "Yes" : "No");
                }

                if (options.IncludeLocation)
                    row.Add(ev["location"]?.Value<string>() ?? "");

                if (options.IncludeDescription)
                    row.Add(ev["description"]?.Value<string>() ?? "");

                if (options.IncludeAttendees)
                {
                    var attendees = ev["attendees"] as JArray;
                    // Attendee emails are joined with "; ", skipping attendees without an email; a
                    // missing attendees array gives an empty cell.
                    var names = attendees?.OfType<JObject>()
                        .Select(a => a["email"]?.Value<string>())
                        .Where(e => !string.IsNullOrEmpty(e)) ?? Enumerable.Empty<string>();
                    row.Add(string.Join("; ", names));
                }

                if (options.IncludeReminders)
                {
                    var reminders = (ev["reminders"] as JObject)?["overrides"] as JArray;
                    // Minutes come from the override objects only, e.g. overrides of 10 and 60
                    // give "10; 60".
                    var mins = reminders?.OfType<JObject>()
                        .Select(r => r["minutes"]?.Value<string>())
                        .Where(r => !string.IsNullOrEmpty(r)) ?? Enumerable.Empty<string>();
                    row.Add(string.Join("; ", mins));
                }

                if (options.IncludeConferenceLinks)
                {
                    var cd = (ev["conferenceData"] as JObject)?["entryPoints"] as JArray;
                    // Takes the uri of the first entry point whose type is "video"; events with
                    // only phone or other entry points get an empty cell.
                    var link = cd?.OfType<JObject>()
                        .FirstOrDefault(ep => ep["entryPointType"]?.Value<string>() == "video")
                        ?["uri"]?.Value<string>() ?? "";
                    row.Add(link);
                }

                // Reads the tag that RunAsync puts on every event before this builder runs.
                row.Add(ev["_calendarName"]?.Value<string>() ?? "");
                sb.AppendLine(string.Join(",", row.Select(Csv)));
            }

            return sb.ToString();
        }

        // -----------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------

        private static string GetEventDateTime(JObject ev, string key)
        {
            // Returns the text placed after DTSTART or DTEND: UTC date-time text for timed events,
            // a VALUE=DATE form for all-day events, or empty when neither field is there, and the
            // caller then leaves the line out.
            var dt = ev[key] as JObject;
            if (dt == null) return string.Empty;
            var dateTime = dt["dateTime"]?.Value<string>();
            if (!string.IsNullOrEmpty(dateTime)) return ToIcsDateTime(dateTime);
            var date = dt["date"]?.Value<string>();
            // Hyphens are removed so an API date written as yyyy-MM-dd becomes yyyyMMdd.
            if (!string.IsNullOrEmpty(date)) return "VALUE=DATE:" + date.Replace("-", "");
            return string.Empty;
        }

        private static string GetDisplayDateTime(JObject ev, string key)
        {
            // Builds the human-readable CSV form; unlike GetEventDateTime it keeps local time and
            // does not write UTC.
            var dt = ev[key] as JObject;
            if (dt == null) return string.Empty;
            var dateTime = dt["dateTime"]?.Value<string>();
            // Parsing uses the current culture and turns a string that carries an offset into the
            // machine's local time, so the same export can show different hours on machines in
            // different time zones.
            if (!string.IsNullOrEmpty(dateTime) && DateTime.TryParse(dateTime, out var parsed))
                return parsed.ToString("dd MMM yyyy HH:mm");
            var date = dt["date"]?.Value<string>();
            // All-day events keep the API's date text unchanged; a value that fails to parse with
            // no date field gives an empty cell.
            return date ?? string.Empty;
        }

        private static bool IsAllDay(JObject ev)
            => (ev["start"] as JObject)?["date"] != null;

        // YYYY-MM-DDTHH:MM:SSZ or +hh:mm → YYYYMMDDTHHMMSSZ
        private static string ToIcsDateTime(string iso)
        {
            // A string with an offset or Z is read as local time and then converted back, e.g.
            // 10:00 at +02:00 becomes "080000Z" on the same day; a string that does not parse is
            // returned unchanged.
            if (DateTime.TryParse(iso, out var dt))
                return dt.ToUniversalTime().ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            return iso;
        }

        /// <summary>
        /// Any status other than the three listed, including "needsAction" and null, maps to
        /// NEEDS-ACTION.
        /// </summary>
        private static string MapPartStat(string status) => status switch
        {
            "accepted" => "ACCEPTED",
            "declined" => "DECLINED",
            "tentative" => "TENTATIVE",
            _ => "NEEDS-ACTION",
        };

        /// <summary>
        /// Backslashes are escaped first so the backslashes added by later steps are not doubled,
        /// and "\r\n" is replaced before "\n" so a Windows line break becomes one "\n" rather than
        /// two; a lone "\r" passes through unchanged.
        /// </summary>
        private static string IcsEscape(string value) =>
            (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace(";", "\\;")
                .Replace(",", "\\,")
                .Replace("\r\n", "\\n")
                .Replace("\n", "\\n");

        /// <summary>
        /// Always quotes and doubles inner quotes, e.g. He said "hi" becomes "He said ""hi""", so
        /// commas and line breaks stay inside one field.
        /// </summary>
        private static string Csv(string value) =>
            "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Returns null for any body that is not JSON or has no error.message, and the callers then
        /// fall back to the HTTP status code.
        /// </summary>
        private static string TryGetGoogleError(string body)
        {
            // The catch-all also covers an "error" value that is a plain string and not an object.
            try { return JObject.Parse(body)["error"]?["message"]?.Value<string>(); }
            catch { return null; }
        }

        private static string BuildExportRoot(string destinationPath, string accountEmail)
            => Path.Combine(AccountFolderNaming.ResolveAccountRoot(destinationPath, accountEmail),
                            "Calendar",
                            DateTime.Now.ToString("yyyyMMdd-HHmmss"));

        private static string SanitizeFileName(string name)
        {
            // Swaps each character that is invalid in a file name for '_', e.g. "Work/Team"
            // becomes "Work_Team".
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            // Names are cut to their first 60 characters, so two long names sharing that start map
            // to the same base file name.
            return name.Length > 60 ? name.Substring(0, 60) : name;
        }

        /// <summary>An ICS parameter value (RFC 5545 3.2), quoted; a double quote cannot stand inside one.</summary>
        private static string IcsParam(string value) => "\"" + value.Replace("\"", "'") + "\"";
    }
}
