/*
 * Backs up a Google account's contacts through the People API into one VCF or CSV file, placed in
 * a new folder for each run. RunAsync checks the options and works out which sources to include:
 * all contacts, other contacts and chosen labels. It fetches each source through
 * FetchAllPagesAsync and GetJsonObjectAsync, using bearer-token GET requests with retries. It
 * merges the results into one de-duplicated JArray, then renders the export and writes it through
 * a temporary file. GetBackupItemsAsync builds the selectable item list, whose ids ("contacts",
 * "other", "group:" plus a label resource name) RunAsync later parses back. Google errors come
 * back as failed results, while cancellation at pause points and file-system errors surface as
 * exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;

namespace GmailBackupTool.Core.GoogleApis
{
    public class GoogleContactsBackupService
    {
        /// <summary>
        /// Expression-bodied, so ServiceEndpoints.Google runs again on each read; the fetch helpers
        /// append their query strings to these values.
        /// </summary>
        private static string ConnectionsEndpoint => ServiceEndpoints.Google("https://people.googleapis.com/v1/people/me/connections");
        private static string OtherContactsEndpoint => ServiceEndpoints.Google("https://people.googleapis.com/v1/otherContacts");
        private static string ContactGroupsEndpoint => ServiceEndpoints.Google("https://people.googleapis.com/v1/contactGroups");
        /// <summary>
        /// Used when options.PersonFields is blank or reduces to nothing in NormalizePersonFields;
        /// BuildCsv and BuildVcf read exactly these arrays, so dropping one empties the matching
        /// column or vCard lines.
        /// </summary>
        private const string DefaultPersonFields = "names,emailAddresses,phoneNumbers,addresses,organizations,birthdays,biographies";
        /// <summary>
        /// Field mask for the count-only fallback fetch in GetBackupItemsAsync, which needs just
        /// the number of connections returned.
        /// </summary>
        private const string ContactItemFields = "names,emailAddresses,phoneNumbers,metadata,memberships";
        /// <summary>
        /// One client is shared by every request of every instance. A request running past 60
        /// seconds ends in a TaskCanceledException, which GetJsonObjectAsync retries unless the
        /// caller's token was cancelled.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Returns the number of contacts written. Validation problems and Google errors come back
        /// as failed results. A token cancelled at a pause point throws OperationCanceledException,
        /// and errors from CreateDirectory or WriteUtf8File propagate, so callers must handle both.
        /// </summary>
        public async Task<Result<int>> RunAsync(
            string accessToken,
            ContactBackupOptions options,
            CancellationToken token = default(CancellationToken),
            Func<CancellationToken, Task> waitIfPausedAsync = null,
            IProgress<ContactBackupProgressInfo> progress = null)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
                return Result<int>.Fail("Google access token is required.");

            if (options == null)
                return Result<int>.Fail("Contact backup options are required.");

            if (string.IsNullOrWhiteSpace(options.DestinationPath))
                return Result<int>.Fail("Destination path is required.");

            // A non-empty selection overrides IncludeAllContacts and IncludeOtherContacts
            // entirely. For ["other", "group:contactGroups/abc"], selectedGroups is
            // ["contactGroups/abc"], includeAllContacts is false and includeOtherContacts is true,
            // whatever the flags say.
            List<string> selectedItemIds = GetSelectedItemIds(options);
            List<string> selectedGroups = selectedItemIds
                .Where(id => id.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                .Select(id => id.Substring("group:".Length))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
            // Contains is an exact, case-sensitive match on "contacts" and "other", the ids
            // GetBackupItemsAsync hands out, even though GetSelectedItemIds removes duplicates
            // ignoring case.
            bool includeAllContacts = selectedItemIds.Count > 0 ? selectedItemIds.Contains("contacts") : options.IncludeAllContacts;
            bool includeOtherContacts = selectedItemIds.Count > 0 ? selectedItemIds.Contains("other") : options.IncludeOtherContacts;

            // A selection holding only unrecognised ids, or only "group:" with nothing after it,
            // leaves all three sources empty and fails here.
            if (!includeAllContacts && !includeOtherContacts && selectedGroups.Count == 0)
                return Result<int>.Fail("Select at least one contact source.");

            // A null format defaults to VCF, and " csv " becomes "CSV". This runs before any
            // network call, so an unsupported format fails without fetching.
            string selectedFormat = (options.ExportFormat ?? "VCF").Trim().ToUpperInvariant();
            if (selectedFormat != "VCF" && selectedFormat != "CSV")
                return Result<int>.Fail("Unsupported contact export format: " + options.ExportFormat);

            // Creating the destination first makes a bad path throw before the slower fetches
            // start.
            Directory.CreateDirectory(options.DestinationPath);

            // The percentages 0, 20, 50, 80 and 100 mark stages rather than measured progress, and
            // the counts stay 0 until the sources are merged.
            progress?.Report(new ContactBackupProgressInfo
            {
                CurrentItem = "Contacts",
                StatusMessage = "Preparing contacts backup...",
                TotalContacts = 0,
                ContactsExported = 0,
                PercentComplete = 0
            });

            // Each stage calls this before its work, giving the caller a point to pause or cancel
            // between fetches and before writing.
            await WaitIfPausedAsync(waitIfPausedAsync, token).ConfigureAwait(false);

            string personFields = string.IsNullOrWhiteSpace(options.PersonFields)
                ? DefaultPersonFields
                : NormalizePersonFields(options.PersonFields);

            // seen is shared by every AddUniqueContacts call, so a contact found among connections
            // is kept and a later duplicate from other contacts is dropped.
            JArray all = new JArray();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (includeAllContacts || selectedGroups.Count > 0)
            {
                progress?.Report(new ContactBackupProgressInfo
                {
                    CurrentItem = includeAllContacts ? "Contacts" : "Labels",
                    StatusMessage = "Fetching contacts from Google Contacts...",
                    TotalContacts = 0,
                    ContactsExported = 0,
                    PercentComplete = 20
                });

                await WaitIfPausedAsync(waitIfPausedAsync, token).ConfigureAwait(false);

                // Label filtering reads each contact's memberships array. The field is appended
                // only when labels are chosen and not already requested: "names" becomes
                // "names,memberships", while "names,Memberships" is left unchanged.
                string connectionFields = selectedGroups.Count > 0 &&
                                          !personFields.Split(',').Any(f =>
                                              string.Equals(f.Trim(), "memberships", StringComparison.OrdinalIgnoreCase))
                    ? personFields + ",memberships"
                    : personFields;

                Result<JArray> connectionsResult = await FetchConnectionsAsync(accessToken, connectionFields, token).ConfigureAwait(false);
                if (connectionsResult.IsFailure)
                    return Result<int>.Fail(connectionsResult.ErrorMessage);
                // When all contacts are selected, every label member is already included, so label
                // filtering is skipped; otherwise only connections in a chosen label are kept.
                if (includeAllContacts)
                    AddUniqueContacts(all, connectionsResult.Value, seen);
                else
                    AddUniqueContacts(all, FilterContactsByGroups(connectionsResult.Value, selectedGroups), seen);
            }

            if (includeOtherContacts)
            {
                progress?.Report(new ContactBackupProgressInfo
                {
                    CurrentItem = "Other contacts",
                    StatusMessage = "Fetching other contacts...",
                    TotalContacts = all.Count,
                    ContactsExported = 0,
                    PercentComplete = 50
                });

                await WaitIfPausedAsync(waitIfPausedAsync, token).ConfigureAwait(false);

                // Passes the same personFields, which FetchOtherContactsAsync narrows to the
                // fields that endpoint accepts.
                Result<JArray> otherContactsResult = await FetchOtherContactsAsync(accessToken, personFields, token).ConfigureAwait(false);
                if (otherContactsResult.IsFailure)
                    return Result<int>.Fail(otherContactsResult.ErrorMessage);
                AddUniqueContacts(all, otherContactsResult.Value, seen);
            }

            // Each run gets a fresh folder that did not exist yet, so earlier exports are not
            // overwritten.
            string exportRoot = BuildExportRoot(options.DestinationPath, options.AccountEmail);
            Directory.CreateDirectory(exportRoot);

            progress?.Report(new ContactBackupProgressInfo
            {
                CurrentItem = selectedFormat,
                StatusMessage = "Exporting " + all.Count.ToString("N0") + " contacts as " + selectedFormat + "...",
                TotalContacts = all.Count,
                ContactsExported = 0,
                PercentComplete = 80
            });

            await WaitIfPausedAsync(waitIfPausedAsync, token).ConfigureAwait(false);

            // Both builders read only the merged array; the file name is fixed per format inside
            // the new folder.
            if (selectedFormat == "CSV")
                WriteUtf8File(Path.Combine(exportRoot, "contacts.csv"), BuildCsv(all));
            else
                WriteUtf8File(Path.Combine(exportRoot, "contacts.vcf"), BuildVcf(all));

            progress?.Report(new ContactBackupProgressInfo
            {
                CurrentItem = "Contacts backup finished.",
                StatusMessage = "Completed. " + all.Count.ToString("N0") + " contacts exported.",
                TotalContacts = all.Count,
                ContactsExported = all.Count,
                PercentComplete = 100
            });

            return Result<int>.Ok(all.Count);
        }

        /// <summary>
        /// The token is checked before and after the pause callback, so a cancel issued while
        /// paused stops the run as soon as the callback returns instead of starting the next stage.
        /// </summary>
        private static async Task WaitIfPausedAsync(Func<CancellationToken, Task> waitIfPausedAsync, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            if (waitIfPausedAsync != null)
                await waitIfPausedAsync(token).ConfigureAwait(false);

            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Builds one "contacts" item, one "other" item, then one "group:"-prefixed item per user
        /// label; RunAsync parses these same ids back. Any failed fetch fails the whole list.
        /// </summary>
        public async Task<Result<List<ContactBackupItemSummary>>> GetBackupItemsAsync(string accessToken, CancellationToken token = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(accessToken))
                return Result<List<ContactBackupItemSummary>>.Fail("Google access token is required.");

            Result<JArray> groupsResult = await FetchContactGroupsAsync(accessToken, token).ConfigureAwait(false);
            if (groupsResult.IsFailure)
                return Result<List<ContactBackupItemSummary>>.Fail(groupsResult.ErrorMessage);

            JArray groups = groupsResult.Value;
            List<ContactBackupItemSummary> items = new List<ContactBackupItemSummary>();

            // Takes memberCount of the myContacts group; a missing group or a missing count yields
            // 0.
            int myContactsCount = groups
                .Where(g => string.Equals(g["resourceName"]?.Value<string>(), "contactGroups/myContacts", StringComparison.OrdinalIgnoreCase))
                .Select(g => g["memberCount"]?.Value<int?>() ?? 0)
                .FirstOrDefault();
            // A count of 0 is treated as unknown and replaced by fetching every connection with a
            // small mask and counting them, so an empty account costs extra requests.
            if (myContactsCount == 0)
            {
                Result<JArray> connections = await FetchConnectionsAsync(accessToken, ContactItemFields, token).ConfigureAwait(false);
                if (connections.IsFailure)
                    return Result<List<ContactBackupItemSummary>>.Fail(connections.ErrorMessage);
                myContactsCount = connections.Value.Count;
            }

            items.Add(new ContactBackupItemSummary
            {
                Id = "contacts",
                DisplayName = "Contacts",
                Count = myContactsCount
            });

            // This count comes from listing every other contact with a minimal mask.
            Result<JArray> otherContacts = await FetchOtherContactsAsync(accessToken, "names,emailAddresses,phoneNumbers,metadata", token).ConfigureAwait(false);
            if (otherContacts.IsFailure)
                return Result<List<ContactBackupItemSummary>>.Fail(otherContacts.ErrorMessage);

            items.Add(new ContactBackupItemSummary
            {
                Id = "other",
                DisplayName = "Other contacts",
                Count = otherContacts.Value.Count,
                IsChecked = false
            });

            // Only USER_CONTACT_GROUP entries become items; other group types, myContacts among
            // them, are skipped because the "contacts" item already covers their members.
            foreach (JObject group in groups.OfType<JObject>())
            {
                string groupType = group["groupType"]?.Value<string>();
                if (!string.Equals(groupType, "USER_CONTACT_GROUP", StringComparison.OrdinalIgnoreCase))
                    continue;

                string resourceName = group["resourceName"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(resourceName))
                    continue;

                items.Add(new ContactBackupItemSummary
                {
                    Id = "group:" + resourceName,
                    DisplayName = group["name"]?.Value<string>() ?? "Label",
                    Count = group["memberCount"]?.Value<int?>() ?? 0,
                    IsChecked = false,
                    GroupResourceName = resourceName,
                    IsUserLabel = true
                });
            }

            return Result<List<ContactBackupItemSummary>>.Ok(items);
        }

        private static Task<Result<JArray>> FetchConnectionsAsync(string accessToken, string personFields, CancellationToken token)
        {
            // The field list is escaped because it contains commas; pageSize=1000 keeps the number
            // of pages low.
            string url = ConnectionsEndpoint + "?pageSize=1000&personFields=" + Uri.EscapeDataString(personFields);
            return FetchAllPagesAsync(url, "connections", accessToken, "contacts", token);
        }

        private static Task<Result<JArray>> FetchOtherContactsAsync(string accessToken, string personFields, CancellationToken token)
        {
            // This endpoint takes a readMask instead of personFields, limited by
            // BuildOtherContactsReadMask, and both source types are requested.
            string readMask = BuildOtherContactsReadMask(personFields);
            string url = OtherContactsEndpoint +
                         "?pageSize=1000" +
                         "&readMask=" + Uri.EscapeDataString(readMask) +
                         "&sources=READ_SOURCE_TYPE_CONTACT&sources=READ_SOURCE_TYPE_PROFILE";
            return FetchAllPagesAsync(url, "otherContacts", accessToken, "other contacts", token);
        }

        private static Task<Result<JArray>> FetchContactGroupsAsync(string accessToken, CancellationToken token)
        {
            const string fields = "name,memberCount,groupType";
            string url = ContactGroupsEndpoint + "?pageSize=1000&groupFields=" + Uri.EscapeDataString(fields);
            return FetchAllPagesAsync(url, "contactGroups", accessToken, "contact labels", token);
        }

        /// <summary>Every item of a paged People API list: the named array of each page, following nextPageToken.</summary>
        private static async Task<Result<JArray>> FetchAllPagesAsync(string firstPageUrl, string arrayName, string accessToken, string serviceName, CancellationToken token)
        {
            // A failing page discards everything collected and returns that page's error. The page
            // token is appended with "&" because the first-page URL already carries a query.
            JArray all = new JArray();
            string pageToken = null;

            do
            {
                string url = firstPageUrl;
                if (!string.IsNullOrEmpty(pageToken))
                    url += "&pageToken=" + Uri.EscapeDataString(pageToken);

                Result<JObject> pageResult = await GetJsonObjectAsync(url, accessToken, serviceName, token).ConfigureAwait(false);
                if (pageResult.IsFailure)
                    return Result<JArray>.Fail(pageResult.ErrorMessage);
                JObject page = pageResult.Value;

                // A page without the named array, or with a non-array value there, adds nothing,
                // but paging still follows its nextPageToken.
                JArray items = page[arrayName] as JArray;
                if (items != null)
                    foreach (JToken item in items) all.Add(item);

                pageToken = page["nextPageToken"]?.Value<string>();
            } while (!string.IsNullOrEmpty(pageToken));

            return Result<JArray>.Ok(all);
        }

        /// <summary>
        /// Makes up to three attempts. Statuses 408, 429, 500, 502, 503 and 504 on attempts 1 and 2
        /// wait 500 ms, then 1000 ms, and retry. Any other failure, or a transient one on attempt
        /// 3, returns Google's message or "HTTP n", passed through NormalizeScopeError.
        /// </summary>
        private static async Task<Result<JObject>> GetJsonObjectAsync(string url, string accessToken, string serviceName, CancellationToken token)
        {
            const int maxAttempts = 3;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                        using (HttpResponseMessage response = await Http.SendAsync(request, token).ConfigureAwait(false))
                        {
                            // The body is read before the status check so that an error response's
                            // JSON message is available to TryGetGoogleError.
                            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (!response.IsSuccessStatusCode)
                            {
                                if (attempt < maxAttempts && IsTransient(response.StatusCode))
                                {
                                    // This wait is inside the try, so a cancellation during it
                                    // reaches the cancellation handler below and returns the
                                    // cancelled result.
                                    await DelayBeforeRetryAsync(attempt, token).ConfigureAwait(false);
                                    continue;
                                }

                                string googleError = TryGetGoogleError(body) ?? ("HTTP " + (int)response.StatusCode);
                                return Result<JObject>.Fail(NormalizeScopeError(serviceName, googleError));
                            }

                            try
                            {
                                return Result<JObject>.Ok(JObject.Parse(body));
                            }
                            catch (JsonException)
                            {
                                return Result<JObject>.Fail("Could not fetch Google " + serviceName + ": Google returned invalid JSON.");
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // The filter tells a caller cancel apart from an HttpClient timeout. A timeout
                    // also throws TaskCanceledException but leaves token uncancelled, so the next
                    // handler retries it.
                    return Result<JObject>.Fail("Contact backup was cancelled.");
                }
                catch (Exception ex) when (attempt < maxAttempts && IsRetryableException(ex))
                {
                    // Connection failures and timeouts on attempts 1 and 2 are retried. This wait
                    // is outside the try, so a cancellation during it escapes as
                    // OperationCanceledException rather than a failed result.
                    await DelayBeforeRetryAsync(attempt, token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Reached for non-retryable exceptions, and for retryable ones on the last
                    // attempt.
                    return Result<JObject>.Fail("Could not fetch Google " + serviceName + ": " + ex.Message);
                }
            }

            return Result<JObject>.Fail("Could not fetch Google " + serviceName + ": request failed after retries.");
        }

        private static bool IsTransient(HttpStatusCode statusCode)
        {
            // 429 is cast from its number.
            return statusCode == HttpStatusCode.RequestTimeout ||
                   statusCode == (HttpStatusCode)429 ||
                   statusCode == HttpStatusCode.InternalServerError ||
                   statusCode == HttpStatusCode.BadGateway ||
                   statusCode == HttpStatusCode.ServiceUnavailable ||
                   statusCode == HttpStatusCode.GatewayTimeout;
        }

        private static bool IsRetryableException(Exception ex)
        {
            return ex is HttpRequestException || ex is TaskCanceledException;
        }

        private static Task DelayBeforeRetryAsync(int attempt, CancellationToken token)
        {
            // Linear backoff of 500 ms after attempt 1 and 1000 ms after attempt 2; the token cuts
            // the wait short.
            return Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), token);
        }

        /// <summary>
        /// Trims, drops blanks and removes duplicates ignoring case, keeping the first spelling: "
        /// names, ,Names,emailAddresses" gives "names,emailAddresses". Input of only commas falls
        /// back to DefaultPersonFields.
        /// </summary>
        private static string NormalizePersonFields(string personFields)
        {
            List<string> fields = personFields.Split(',')
                .Select(f => f.Trim())
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return fields.Count == 0 ? DefaultPersonFields : string.Join(",", fields);
        }

        /// <summary>
        /// Keeps only fields in the supported set, then adds metadata if absent. With
        /// DefaultPersonFields all seven pass and metadata is appended, giving eight; "memberships"
        /// alone reduces to just "metadata".
        /// </summary>
        private static string BuildOtherContactsReadMask(string personFields)
        {
            HashSet<string> supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "addresses",
                "biographies",
                "birthdays",
                "emailAddresses",
                "metadata",
                "names",
                "organizations",
                "phoneNumbers",
                "photos"
            };

            List<string> fields = NormalizePersonFields(personFields).Split(',')
                .Select(f => f.Trim())
                .Where(f => supported.Contains(f))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!fields.Contains("metadata", StringComparer.OrdinalIgnoreCase))
                fields.Add("metadata");

            return fields.Count == 0
                ? "names,emailAddresses,phoneNumbers,metadata"
                : string.Join(",", fields);
        }

        /// <summary>
        /// Clones each contact so target holds its own copies, independent of the source arrays.
        /// Non-object tokens are ignored, and the first contact with a given key wins.
        /// </summary>
        private static void AddUniqueContacts(JArray target, JArray source, HashSet<string> seen)
        {
            foreach (JObject c in source.OfType<JObject>())
            {
                JObject clone = (JObject)c.DeepClone();
                string key = BuildContactKey(clone);
                if (seen.Add(key))
                    target.Add(clone);
            }
        }

        private static List<string> GetSelectedItemIds(ContactBackupOptions options)
        {
            // A null list counts as no selection. Ids are trimmed, and duplicates that differ only
            // in case are removed, keeping the first.
            return (options.SelectedContactItemIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Keeps a contact if any membership names a selected group, compared ignoring case;
        /// contacts without a memberships array are dropped.
        /// </summary>
        private static JArray FilterContactsByGroups(JArray contacts, List<string> groupResourceNames)
        {
            HashSet<string> selected = new HashSet<string>(groupResourceNames, StringComparer.OrdinalIgnoreCase);
            JArray filtered = new JArray();

            foreach (JObject contact in contacts.OfType<JObject>())
            {
                JArray memberships = contact["memberships"] as JArray;
                if (memberships == null)
                    continue;

                bool isInSelectedGroup = memberships.OfType<JObject>()
                    .Select(m => m["contactGroupMembership"]?["contactGroupResourceName"]?.Value<string>())
                    .Any(name => !string.IsNullOrWhiteSpace(name) && selected.Contains(name));

                if (isInSelectedGroup)
                    filtered.Add(contact);
            }

            return filtered;
        }

        /// <summary>
        /// Key precedence is resourceName, then the first non-blank email lowercased, then the
        /// first phone canonicalForm, falling back to its value, then the whole JSON. Two records
        /// with the same email but different resourceNames stay separate, because resourceName is
        /// checked first.
        /// </summary>
        private static string BuildContactKey(JObject contact)
        {
            string resourceName = contact["resourceName"]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(resourceName))
                return "resource:" + resourceName.Trim();

            string email = GetFirst(contact, "emailAddresses", "value");
            if (!string.IsNullOrWhiteSpace(email))
                return "email:" + email.Trim().ToLowerInvariant();

            string phone = GetFirst(contact, "phoneNumbers", "canonicalForm");
            if (string.IsNullOrWhiteSpace(phone))
                phone = GetFirst(contact, "phoneNumbers", "value");
            if (!string.IsNullOrWhiteSpace(phone))
                return "phone:" + phone.Trim();

            // As a last resort, only identical compact JSON counts as a duplicate.
            return "raw:" + contact.ToString(Formatting.None);
        }

        /// <summary>
        /// Csv quotes every field and doubles embedded quotes; multi-valued fields are joined with
        /// "; " into one cell. The column order must match the header line.
        /// </summary>
        private static string BuildCsv(JArray contacts)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Name,Emails,Phones,Addresses,Organizations,Birthdays,Notes,ResourceName");

            foreach (JObject c in contacts.OfType<JObject>())
            {
                sb.AppendLine(string.Join(",",
                    Csv(GetDisplayName(c)),
                    Csv(string.Join("; ", Values(c, "emailAddresses", "value"))),
                    CsvExcelText(string.Join("; ", PhoneValues(c))),
                    Csv(string.Join("; ", AddressValues(c))),
                    Csv(string.Join("; ", OrganizationValues(c))),
                    Csv(string.Join("; ", BirthdayValues(c))),
                    Csv(string.Join("; ", Values(c, "biographies", "value"))),
                    Csv(c["resourceName"]?.Value<string>())));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes one vCard 3.0 block per contact object. Lines pass through AppendFoldedLine and
        /// values through VcfEscape. A blank value produces no line, except N, which every card
        /// gets.
        /// </summary>
        private static string BuildVcf(JArray contacts)
        {
            StringBuilder sb = new StringBuilder();

            foreach (JObject c in contacts.OfType<JObject>())
            {
                sb.AppendLine("BEGIN:VCARD");
                sb.AppendLine("VERSION:3.0");
                AppendVcfStructuredName(sb, c);
                // FN always has text, since GetDisplayName falls back to email, phone or "(No
                // name)".
                AppendVcfText(sb, "FN", GetBestContactLabel(c));

                foreach (JObject e in ArrayObjects(c, "emailAddresses"))
                    AppendVcfText(sb, VcfKeyWithType("EMAIL", e), e["value"]?.Value<string>());

                foreach (JObject p in ArrayObjects(c, "phoneNumbers"))
                    AppendVcfText(sb, VcfKeyWithType("TEL", p), p["value"]?.Value<string>());

                foreach (JObject a in ArrayObjects(c, "addresses"))
                    AppendVcfAddress(sb, a);

                foreach (JObject o in ArrayObjects(c, "organizations"))
                {
                    // ORG takes name;department. An empty organization gives ";", which the check
                    // below strips to nothing, so no bare ORG line is written.
                    string org = JoinVcfComponents(o["name"]?.Value<string>(), o["department"]?.Value<string>());
                    if (!string.IsNullOrWhiteSpace(org.Replace(";", string.Empty)))
                        AppendFoldedLine(sb, "ORG:" + org);
                    AppendVcfText(sb, "TITLE", o["title"]?.Value<string>());
                }

                foreach (string birthday in BirthdayValues(c))
                    AppendVcfText(sb, "BDAY", birthday);

                // Several biographies become one NOTE, and their line breaks are turned into \n by
                // VcfEscape.
                string notes = string.Join(Environment.NewLine, Values(c, "biographies", "value"));
                AppendVcfText(sb, "NOTE", notes);
                sb.AppendLine("END:VCARD");
            }

            return sb.ToString();
        }

        private static IEnumerable<JObject> ArrayObjects(JObject contact, string arrayName)
        {
            // A missing or non-array property yields an empty sequence, so callers need no null
            // checks.
            return (contact[arrayName] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
        }

        /// <summary>
        /// Fallback chain for the CSV Name column and the vCard FN line; the result is never blank.
        /// </summary>
        private static string GetDisplayName(JObject contact)
        {
            string displayName = GetFirst(contact, "names", "displayName");
            if (!string.IsNullOrWhiteSpace(displayName))
                return displayName;

            string email = GetFirst(contact, "emailAddresses", "value");
            if (!string.IsNullOrWhiteSpace(email))
                return email;

            string phone = GetFirst(contact, "phoneNumbers", "value");
            if (!string.IsNullOrWhiteSpace(phone))
                return phone;

            return "(No name)";
        }

        private static string GetBestContactLabel(JObject contact)
        {
            string displayName = GetDisplayName(contact);
            if (!string.IsNullOrWhiteSpace(displayName))
                return displayName;

            return "Unnamed Contact";
        }

        private static string GetFirst(JObject contact, string arrayName, string property)
        {
            // Returns the first non-blank value of property across the array's objects, or an
            // empty string, never null.
            return ArrayObjects(contact, arrayName)
                .Select(item => item[property]?.Value<string>())
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        private static IEnumerable<string> Values(JObject contact, string arrayName, string property)
        {
            return ArrayObjects(contact, arrayName)
                .Select(item => item[property]?.Value<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value));
        }

        private static IEnumerable<string> PhoneValues(JObject contact)
        {
            // Prefers value and uses canonicalForm only when value is absent; BuildContactKey
            // checks them in the opposite order.
            return ArrayObjects(contact, "phoneNumbers")
                .Select(item => item["value"]?.Value<string>() ?? item["canonicalForm"]?.Value<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value));
        }

        private static IEnumerable<string> AddressValues(JObject contact)
        {
            return ArrayObjects(contact, "addresses")
                .Select(FormatAddress)
                .Where(value => !string.IsNullOrWhiteSpace(value));
        }

        private static string FormatAddress(JObject address)
        {
            // Prefers formattedValue. Otherwise the non-blank street, city, region, postal code
            // and country are joined with ", ", giving "1 Main St, Springfield" when only the
            // first two are set.
            string formatted = address["formattedValue"]?.Value<string>();
            if (!string.IsNullOrWhiteSpace(formatted))
                return formatted;

            return string.Join(", ", new[]
            {
                address["streetAddress"]?.Value<string>(),
                address["city"]?.Value<string>(),
                address["region"]?.Value<string>(),
                address["postalCode"]?.Value<string>(),
                address["country"]?.Value<string>()
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        private static IEnumerable<string> OrganizationValues(JObject contact)
        {
            // Joins name and title with " - ", so name Acme and title Engineer give "Acme -
            // Engineer", and a title alone gives just the title; empty results are dropped.
            return ArrayObjects(contact, "organizations")
                .Select(item => string.Join(" - ", new[]
                {
                    item["name"]?.Value<string>(),
                    item["title"]?.Value<string>()
                }.Where(value => !string.IsNullOrWhiteSpace(value))))
                .Where(value => !string.IsNullOrWhiteSpace(value));
        }

        private static IEnumerable<string> BirthdayValues(JObject contact)
        {
            return ArrayObjects(contact, "birthdays")
                .Select(FormatBirthday)
                .Where(value => !string.IsNullOrWhiteSpace(value));
        }

        private static string FormatBirthday(JObject birthday)
        {
            // Needs month and day: year 1990, month 3, day 7 gives "1990-03-07", and with no year
            // it gives "--03-07". A birthday with no date object yields an empty string and is
            // skipped.
            JObject date = birthday["date"] as JObject;
            if (date == null)
                return string.Empty;

            int? year = date["year"]?.Value<int?>();
            int? month = date["month"]?.Value<int?>();
            int? day = date["day"]?.Value<int?>();
            if (!month.HasValue || !day.HasValue)
                return string.Empty;

            if (year.HasValue)
                return string.Format(CultureInfo.InvariantCulture, "{0:0000}-{1:00}-{2:00}", year.Value, month.Value, day.Value);

            return string.Format(CultureInfo.InvariantCulture, "--{0:00}-{1:00}", month.Value, day.Value);
        }

        private static void AppendVcfStructuredName(StringBuilder sb, JObject contact)
        {
            // Uses only the first names entry, with family;given;middle;prefix;suffix escaped in
            // that order. Without a name an empty N line keeps the field present.
            JObject name = ArrayObjects(contact, "names").FirstOrDefault();
            if (name == null)
            {
                AppendFoldedLine(sb, "N:;;;;");
                return;
            }

            string structuredName = "N:" + string.Join(";", new[]
            {
                VcfEscape(name["familyName"]?.Value<string>()),
                VcfEscape(name["givenName"]?.Value<string>()),
                VcfEscape(name["middleName"]?.Value<string>()),
                VcfEscape(name["honorificPrefix"]?.Value<string>()),
                VcfEscape(name["honorificSuffix"]?.Value<string>())
            });

            AppendFoldedLine(sb, structuredName);
        }

        private static void AppendVcfAddress(StringBuilder sb, JObject address)
        {
            // When streetAddress is blank, formattedValue stands in as the street. The post-office
            // box and extended parts stay empty, and the line is skipped when every part is empty.
            string street = address["streetAddress"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(street))
                street = address["formattedValue"]?.Value<string>();

            string value = string.Join(";", new[]
            {
                string.Empty,
                string.Empty,
                VcfEscape(street),
                VcfEscape(address["city"]?.Value<string>()),
                VcfEscape(address["region"]?.Value<string>()),
                VcfEscape(address["postalCode"]?.Value<string>()),
                VcfEscape(address["country"]?.Value<string>())
            });

            if (!string.IsNullOrWhiteSpace(value.Replace(";", string.Empty)))
                AppendFoldedLine(sb, VcfKeyWithType("ADR", address) + ":" + value);
        }

        private static void AppendVcfText(StringBuilder sb, string key, string value)
        {
            // Blank values write nothing. Only the value is escaped, so keys must already be valid
            // vCard text.
            if (!string.IsNullOrWhiteSpace(value))
                AppendFoldedLine(sb, key + ":" + VcfEscape(value));
        }

        private static string JoinVcfComponents(params string[] values)
        {
            return string.Join(";", values.Select(VcfEscape));
        }

        private static string VcfKeyWithType(string key, JObject item)
        {
            // A phone of type "mobile" gives "TEL;TYPE=MOBILE"; with no type the bare key is used.
            string type = item["type"]?.Value<string>();
            if (string.IsNullOrWhiteSpace(type))
                return key;

            return key + ";TYPE=" + SanitizeVcfParameter(type);
        }

        private static string SanitizeVcfParameter(string value)
        {
            // Upper-cases the type and maps every character other than a letter, digit, '-' or '_'
            // to '-', then trims dashes: "Home Fax" gives "HOME-FAX", and "!!" empties out and
            // becomes "OTHER".
            string normalized = new string(value.Trim().ToUpperInvariant().Select(c =>
                char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '-').ToArray()).Trim('-');

            return string.IsNullOrWhiteSpace(normalized) ? "OTHER" : normalized;
        }

        private static string VcfEscape(string value)
        {
            // Backslash is escaped first so the backslashes added for ';', ',' and newlines are
            // not doubled: "a;b" becomes "a\;b". CRLF is replaced before a lone CR or LF, so it
            // yields one \n, not two.
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace(";", "\\;")
                .Replace(",", "\\,")
                .Replace("\r\n", "\\n")
                .Replace("\r", "\\n")
                .Replace("\n", "\\n");
        }

        private static void AppendFoldedLine(StringBuilder sb, string line)
        {
            // Lines longer than 75 characters are split, and each continuation starts with a
            // space; an 80-character line becomes 75 characters plus a 6-character line holding a
            // space and the last 5.
            const int maxLength = 75;
            while (line.Length > maxLength)
            {
                sb.AppendLine(line.Substring(0, maxLength));
                line = " " + line.Substring(maxLength);
            }
            sb.AppendLine(line);
        }

        private static string Csv(string value)
        {
            // Always quoted, so commas, line breaks and semicolons inside a value stay in one
            // cell; null becomes "".
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        private static string CsvExcelText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Csv(string.Empty);

            // Produces ="value", which spreadsheet apps display as literal text; blank input falls
            // back to an empty quoted cell.
            return "=\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string GetResourceType(string resourceName)
        {
            if (string.IsNullOrWhiteSpace(resourceName))
                return string.Empty;

            int slashIndex = resourceName.IndexOf('/');
            return slashIndex > 0 ? resourceName.Substring(0, slashIndex) : resourceName.Trim();
        }

        private static string TryGetGoogleError(string body)
        {
            // Reads error.message from a Google JSON error body. A parse failure or a missing
            // member returns null, and the caller then reports the HTTP status code.
            try
            {
                return JObject.Parse(body)["error"]?["message"]?.Value<string>();
            }
            catch
            {
                return null;
            }
        }

        private static string BuildExportRoot(string destinationPath, string accountEmail)
        {
            // The folder is named from local time down to milliseconds under accountRoot/Contacts.
            // If it exists, suffixes -2 through -999 are tried, then a GUID suffix.
            string accountRoot = AccountFolderNaming.ResolveAccountRoot(destinationPath, accountEmail);
            string folderName = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            string exportRoot = Path.Combine(accountRoot, "Contacts", folderName);

            if (!Directory.Exists(exportRoot))
                return exportRoot;

            for (int i = 2; i < 1000; i++)
            {
                string candidate = exportRoot + "-" + i.ToString(CultureInfo.InvariantCulture);
                if (!Directory.Exists(candidate))
                    return candidate;
            }

            return exportRoot + "-" + Guid.NewGuid().ToString("N");
        }

        private static void WriteUtf8File(string path, string content)
        {
            // Writes a uniquely named temp file beside the target, then replaces the target, so a
            // failed write leaves no half-written file under the final name. Encoding.UTF8 writes
            // a byte order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

            try
            {
                File.WriteAllText(tempPath, content ?? string.Empty, Encoding.UTF8);

                if (File.Exists(path))
                    File.Delete(path);

                File.Move(tempPath, path);
            }
            catch
            {
                // Removing the temp file is best-effort; any error here is swallowed so that the
                // original exception is the one rethrown.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                }

                throw;
            }
        }

        private static string NormalizeScopeError(string serviceName, string message)
        {
            // Turns Google's insufficient-scope message into a re-sign-in instruction naming the
            // service; any other message is prefixed with the service name.
            if (!string.IsNullOrWhiteSpace(message) &&
                message.IndexOf("insufficient authentication scopes", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Your saved Google sign-in does not include " + serviceName + " permission. Sign in with Google again once so the new backup permissions are granted.";
            }

            return "Could not fetch Google " + serviceName + ": " + message;
        }
    }
}
