// Stand-in for the Drive v3, Calendar v3 and People v1 calls the program makes, served from the
// data folder: drive/files.json, drive/drives.json, calendar/calendarList.json,
// calendar/events.json (events by calendar id), people/connections.json,
// people/otherContacts.json, people/contactGroups.json. Lists come in small pages. Not Google's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GoogleStandIn
{
    public sealed partial class GoogleStandInServer
    {
        /// <summary>Items per page of every list, small so that clients cross page boundaries.</summary>
        public const int PageSize = 2;

        private int _peopleFailuresToServe;

        private bool ServeApi(HttpListenerContext ctx, string path)
        {
            var q = ctx.Request.QueryString;
            if (path.StartsWith("/drive/v3/") || path.StartsWith("/calendar/v3/") || path.StartsWith("/v1/"))
            {
                // The first _peopleFailuresToServe People calls get a 503 here whatever they ask,
                // which the real People API gives only when it is in fact unavailable.
                if (path.StartsWith("/v1/") && Interlocked.Decrement(ref _peopleFailuresToServe) >= 0)
                {
                    WriteJson(ctx, 503, Error(503, "The service is currently unavailable."));
                    return true;
                }
                if (RequireBearer(ctx) == null)
                    return true;
            }

            string[] seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            switch (seg)
            {
                case ["drive", "v3", "files"]:
                    var files = Load("drive/files.json").Where(f => MatchesDriveQuery(f, q["q"], q["driveId"])).ToList();
                    WritePage(ctx, "files", files.Select(f => Project(f, DriveFields(q["fields"]))).ToList());
                    return true;
                case ["drive", "v3", "files", var id]:
                    // Without alt=media the request falls through unanswered, whereas Drive then
                    // returns the file's metadata.
                    if (q["alt"] != "media") return false;
                    return WriteFileContent(ctx, id, null);
                case ["drive", "v3", "files", var id, "export"]:
                    return WriteFileContent(ctx, id, q["mimeType"]);
                case ["drive", "v3", "drives"]:
                    WritePage(ctx, "drives", Load("drive/drives.json"));
                    return true;
                case ["calendar", "v3", "users", "me", "calendarList"]:
                    WritePage(ctx, "items", Load("calendar/calendarList.json"));
                    return true;
                case ["calendar", "v3", "calendars", var calendarId, "events"]:
                    var all = ReadJson("calendar/events.json") as JObject;
                    if (all?[calendarId] is not JArray events)
                    {
                        WriteJson(ctx, 404, Error(404, "Not Found"));
                        return true;
                    }
                    DateTime? min = ParseTime(q["timeMin"]), max = ParseTime(q["timeMax"]);
                    WritePage(ctx, "items", events.OfType<JObject>()
                        .Where(e => (min == null || EventTime(e["end"]) > min) && (max == null || EventTime(e["start"]) < max))
                        .OrderBy(e => EventTime(e["start"])).ToList());
                    return true;
                case ["v1", "people", "me", "connections"]:
                    WritePage(ctx, "connections", Load("people/connections.json").Select(p => Project(p, Mask(q["personFields"]))).ToList());
                    return true;
                case ["v1", "otherContacts"]:
                    WritePage(ctx, "otherContacts", Load("people/otherContacts.json").Select(p => Project(p, Mask(q["readMask"]))).ToList());
                    return true;
                case ["v1", "contactGroups"]:
                    WritePage(ctx, "contactGroups", Load("people/contactGroups.json")
                        .Select(g => Project(g, Mask(q["groupFields"]).Append("resourceName"))).ToList());
                    return true;
            }
            return false;
        }

        /// <summary>One page of a list: PageSize items from the offset in pageToken, and the next token.</summary>
        private static void WritePage(HttpListenerContext ctx, string name, List<JObject> items)
        {
            // The page token is a plain item offset and any pageSize parameter is ignored, so
            // pages hold at most PageSize items; Google's page tokens are opaque strings and its
            // pageSize is honoured.
            int offset = int.TryParse(ctx.Request.QueryString["pageToken"], out int o) ? o : 0;
            var page = new JObject { [name] = new JArray(items.Skip(offset).Take(PageSize)) };
            if (offset + PageSize < items.Count)
                page["nextPageToken"] = (offset + PageSize).ToString(CultureInfo.InvariantCulture);
            if (name == "connections")
                page["totalItems"] = items.Count;
            WriteJson(ctx, 200, page);
        }

        /// <summary>The four filters the Drive service sends, on My Drive or on one shared drive's files.</summary>
        private static bool MatchesDriveQuery(JObject file, string query, string driveId)
        {
            if ((string)file["driveId"] != (string.IsNullOrEmpty(driveId) ? null : driveId))
                return false;
            // Only the five clauses below are understood and any other throws, whereas Drive
            // accepts a much wider query language.
            foreach (string clause in (query ?? string.Empty).Split(" and ", StringSplitOptions.RemoveEmptyEntries))
            {
                bool ok = clause.Trim() switch
                {
                    "'me' in owners" => (bool?)file["ownedByMe"] ?? false,
                    "sharedWithMe=true" => (bool?)file["sharedWithMe"] ?? false,
                    "starred=true" => (bool?)file["starred"] ?? false,
                    "trashed=true" => (bool?)file["trashed"] ?? false,
                    "trashed=false" => !((bool?)file["trashed"] ?? false),
                    _ => throw new ArgumentException("Unsupported Drive query: " + clause)
                };
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>A file's stored content (content or contentBase64), as the export type when one is asked.</summary>
        private bool WriteFileContent(HttpListenerContext ctx, string id, string exportMime)
        {
            var file = Load("drive/files.json").FirstOrDefault(f => (string)f["id"] == id);
            if (file == null)
            {
                WriteJson(ctx, 404, Error(404, "File not found: " + id));
                return true;
            }
            bool googleDoc = ((string)file["mimeType"]).StartsWith("application/vnd.google-apps.");
            if (googleDoc == (exportMime == null))
            {
                WriteJson(ctx, 403, Error(403, googleDoc
                    ? "Only files with binary content can be downloaded. Use Export with Docs Editors files."
                    : "Export only supports Docs Editors files."));
                return true;
            }
            byte[] bytes = file["contentBase64"] != null
                ? Convert.FromBase64String((string)file["contentBase64"])
                : Encoding.UTF8.GetBytes((string)file["content"] ?? string.Empty);
            WriteBytes(ctx, 200, exportMime ?? (string)file["mimeType"], bytes);
            return true;
        }

        private static IEnumerable<string> DriveFields(string fields)
        {
            int open = (fields ?? string.Empty).IndexOf("files(", StringComparison.Ordinal);
            // With no files(...) in fields each file is projected to an empty object, while Drive
            // then returns its default fields such as id, name and mimeType.
            return open < 0 ? Array.Empty<string>() : fields.Substring(open + 6).TrimEnd(')').Split(',');
        }

        private static IEnumerable<string> Mask(string fields) =>
            (fields ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Append("resourceName").Append("etag");

        private static JObject Project(JObject item, IEnumerable<string> fields)
        {
            var result = new JObject();
            foreach (string field in fields)
                if (item[field] != null)
                    result[field] = item[field];
            return result;
        }

        private static DateTime? ParseTime(string value) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t) ? t : null;

        private static DateTime EventTime(JToken time) =>
            ParseTime((string)time?["dateTime"] ?? (string)time?["date"]) ?? DateTime.MinValue;

        private JToken ReadJson(string relative)
        {
            string path = Path.Combine(_dataFolder, relative);
            return File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) : null;
        }

        private List<JObject> Load(string relative) =>
            (ReadJson(relative) as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
    }
}
