using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GmailBackupTool.Core.GoogleApis;
using Xunit;

namespace GmailBackupTool.Tests
{
    [Collection("Google")]
    public class GoogleApiBackupTests
    {
        private readonly GoogleStandInFixture _google;

        public GoogleApiBackupTests(GoogleStandInFixture google) => _google = google;

        /// <summary>An access token as the wizards get it: signed in, then GetValidTokenAsync.</summary>
        private async Task<string> TokenAsync()
        {
            var oauth = _google.SignIn(out _);
            var token = await oauth.GetValidTokenAsync(_google.Email);
            Assert.True(token.IsSuccess, token.ErrorMessage);
            return token.Value.AccessToken;
        }

        /// <summary>
        /// Maps each file's path relative to root, with forward slashes, to its full path, so
        /// assertions read the same on every OS.
        /// </summary>
        private static Dictionary<string, string> Tree(string root) =>
            Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .ToDictionary(f => Path.GetRelativePath(root, f).Replace('\\', '/'), f => f);

        [Fact]
        public async Task Drive_ListsTheTree_BacksUpMyDrive_AndTheNextRunSkipsWhatIsUnchanged()
        {
            string token = await TokenAsync();
            var service = new GoogleDriveBackupService();

            var items = await service.GetBackupItemsAsync(token);
            Assert.True(items.IsSuccess, items.ErrorMessage);
            // The tree is keyed by stable IDs; under My Drive, the Projects folder must list both
            // of its documents.
            var myDrive = items.Value.Single(i => i.Id == "my_drive");
            var projects = myDrive.Children.Single(c => c.DisplayName == "Projects");
            Assert.Equal(new[] { "Budget", "Plan" }, projects.Children.Select(c => c.DisplayName).OrderBy(n => n));
            Assert.Contains(myDrive.Children, c => c.DisplayName == "shared-by-me.txt");
            // Shared-with-me is left out of the list, while the shared drive and trash appear with
            // their item counts.
            Assert.DoesNotContain(items.Value, i => i.Id == "shared_with_me");
            Assert.Contains(items.Value, i => i.Id == "shared_drive:sd1" && i.DisplayName == "Team Drive" && i.Count == 1);
            Assert.Contains(items.Value, i => i.Id == "trash" && i.Count == 2);

            string destination = TempDir.Create("drive");
            var result = await service.RunAsync(token, new DriveBackupOptions { AccountEmail = _google.Email, DestinationPath = destination });

            Assert.True(result.IsSuccess, result.ErrorMessage);
            var run = Assert.Single(Directory.GetDirectories(Path.Combine(destination, _google.Email, "Drive")));
            var tree = Tree(run);
            // Matched by suffix because the run folder's inner layout is not fixed here; Single
            // also rules out duplicates.
            string Find(string suffix) => Assert.Single(tree.Keys, k => k.EndsWith(suffix));
            Assert.Equal("Plan document body", File.ReadAllText(tree[Find("Projects/Plan.docx")]));
            Assert.Equal("item,amount\ncoffee,3", File.ReadAllText(tree[Find("Projects/Budget.xlsx")]));
            Find("Deck.pptx");
            Assert.Equal("%PDF-1.4 stand-in manual", File.ReadAllText(tree[Find("manual.pdf")]));
            Assert.Equal(TestMail.Png, File.ReadAllBytes(tree[Find("photo.png")]));
            // Two files with the same name are both kept, the second as "notes (2).txt"; sorting
            // the contents avoids depending on which one got the suffix.
            var notes = new[] { File.ReadAllText(tree[Find("notes.txt")]), File.ReadAllText(tree[Find("notes (2).txt")]) };
            Assert.Equal(new[] { "first notes", "second notes" }, notes.OrderBy(n => n));
            // A shortcut is saved as a text file recording its target ID, not as a copy of the
            // target.
            Assert.Contains("Target ID: doc1", File.ReadAllText(tree[Find("Plan link.shortcut.txt")]));
            // Neither the trashed file nor, with shared drives left off, the team drive file is
            // downloaded.
            Assert.DoesNotContain(tree.Keys, k => k.Contains("old.txt") || k.Contains("team.txt"));

            // A later run skips what the earlier one saved unchanged; the shared drive's trash stays out.
            await Task.Delay(1100);
            var again = await service.RunAsync(token, new DriveBackupOptions
            {
                AccountEmail = _google.Email, DestinationPath = destination, IncludeSharedDrives = true, CreateManifest = true
            });
            Assert.True(again.IsSuccess, again.ErrorMessage);
            string rerun = Directory.GetDirectories(Path.Combine(destination, _google.Email, "Drive")).Single(d => d != run);
            // Only the shortcut file, the newly included shared drive file and the manifest are
            // written; files saved unchanged by the first run are skipped.
            Assert.Equal(new[] { "Plan link.shortcut.txt", "Team Drive/team.txt", "manifest.json" }, Tree(rerun).Keys.OrderBy(k => k, StringComparer.Ordinal));
            // The returned count is two, matching the manifest's two entries.
            Assert.Equal(2, again.Value);
            var manifest = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(Path.Combine(rerun, "manifest.json")));
            Assert.Equal(new[] { "Plan link", "team.txt" }, manifest.Select(m => (string)m["name"]).OrderBy(n => n));
        }

        [Fact]
        public async Task Contacts_WritesVcfAndCsv_AndOnlyTheSelectedGroup()
        {
            string token = await TokenAsync();
            var service = new GoogleContactsBackupService();

            var items = await service.GetBackupItemsAsync(token);
            Assert.True(items.IsSuccess, items.ErrorMessage);
            // Three contacts in the main list and one in "other" contacts; the three user labels
            // come back as selectable items.
            Assert.Equal(3, items.Value.Single(i => i.Id == "contacts").Count);
            Assert.Equal(1, items.Value.Single(i => i.Id == "other").Count);
            Assert.Equal(new[] { "Family", "Friends", "Work" }, items.Value.Where(i => i.IsUserLabel).Select(i => i.DisplayName).OrderBy(n => n));

            string vcfDest = TempDir.Create("vcf");
            var vcf = await service.RunAsync(token, new ContactBackupOptions
            {
                AccountEmail = _google.Email, DestinationPath = vcfDest, ExportFormat = "VCF", IncludeOtherContacts = true
            });
            Assert.True(vcf.IsSuccess, vcf.ErrorMessage);
            // With other contacts included, the VCF holds four cards, and the count of BEGIN:VCARD
            // markers has to match.
            Assert.Equal(4, vcf.Value);
            string card = File.ReadAllText(Assert.Single(Directory.GetFiles(vcfDest, "contacts.vcf", SearchOption.AllDirectories)));
            Assert.Equal(4, card.Split("BEGIN:VCARD").Length - 1);
            foreach (string expected in new[] { "Ada Lovelace", "ada@example.test", "+44 20 7946 0001", "Grace Hopper", "katherine@example.test" })
                Assert.Single(card.Split('\n'), l => l.Contains(expected) && (l.StartsWith("FN") || l.StartsWith("EMAIL") || l.StartsWith("TEL")));
            // Commas and semicolons inside an ORG component are escaped with a backslash, while
            // the unescaped semicolon separates the organisation from the unit.
            Assert.Equal("ORG:Navy\\; Reserve\\, Bureau;Computing", Assert.Single(card.Split('\n').Select(l => l.TrimEnd('\r')), l => l.StartsWith("ORG")));

            string csvDest = TempDir.Create("csv");
            var csv = await service.RunAsync(token, new ContactBackupOptions { AccountEmail = _google.Email, DestinationPath = csvDest, ExportFormat = "CSV" });
            Assert.True(csv.IsSuccess, csv.ErrorMessage);
            var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(csvDest, "contacts.csv", SearchOption.AllDirectories)))
                .Where(l => l.Length > 0).ToList();
            Assert.Equal(4, lines.Count);
            Assert.Contains("Name", lines[0]);
            Assert.Contains(lines, l => l.Contains("alan@example.test"));
            // The last column holds the quoted resource name of the contact.
            Assert.Contains(lines, l => l.EndsWith(",\"people/c1\""));

            string groupDest = TempDir.Create("group");
            var group = await service.RunAsync(token, new ContactBackupOptions
            {
                AccountEmail = _google.Email, DestinationPath = groupDest,
                SelectedContactItemIds = new List<string> { "group:contactGroups/work3" }
            });
            Assert.Equal(1, group.Value);
            Assert.Contains("Grace Hopper", File.ReadAllText(Directory.GetFiles(groupDest, "contacts.vcf", SearchOption.AllDirectories).Single()));
        }

        [Fact]
        public async Task Calendar_WritesIcsAndCsvPerCalendar_AndHonoursTheDateRange()
        {
            string token = await TokenAsync();
            var service = new GoogleCalendarBackupService();

            var items = await service.GetBackupItemsAsync(token);
            Assert.True(items.IsSuccess, items.ErrorMessage);
            var ids = items.Value.Select(i => i.Id).ToList();
            // Three calendars are listed, and all three IDs are passed to the runs below.
            Assert.Equal(3, ids.Count);

            // Under a day-first culture too, event times keep their day, month and UTC.
            string icsDest = TempDir.Create("ics");
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The culture is switched to a day-first format, so an output that used
            // culture-dependent date formatting would show up in the ICS check below.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-GB");
            var ics = await service.RunAsync(token, new CalendarBackupOptions
            {
                AccountEmail = _google.Email, DestinationPath = icsDest, ExportFormat = "ICS", SelectedCalendarIds = ids
            });
            System.Globalization.CultureInfo.CurrentCulture = culture;
            Assert.True(ics.IsSuccess, ics.ErrorMessage);
            // Six events across three calendars, one ICS file for each.
            Assert.Equal(6, ics.Value);
            var icsFiles = Directory.GetFiles(icsDest, "*.ics", SearchOption.AllDirectories);
            Assert.Equal(3, icsFiles.Length);
            string owner = File.ReadAllText(icsFiles.Single(f => File.ReadAllText(f).Contains("Design review")));
            // Timed events are written as UTC with a Z suffix, while all-day events use VALUE=DATE
            // with no time.
            Assert.Contains("DTSTART:20240305T090000Z", owner);
            Assert.Contains("DTSTART;VALUE=DATE:20240610", owner);
            // The attendee name holds a comma, so CN is quoted, as iCalendar requires.
            Assert.Contains("ATTENDEE;CN=\"Lovelace, Ada\";PARTSTAT=ACCEPTED:MAILTO:ada@example.test", owner);
            Assert.Contains("TRIGGER:-PT15M", owner);
            Assert.Contains("https://meet.example.test/abc-defg-hij", owner);

            // A second calendar named "Team" gets a file of its own.
            string csvDest = TempDir.Create("ics-csv");
            var csv = await service.RunAsync(token, new CalendarBackupOptions
            {
                AccountEmail = _google.Email, DestinationPath = csvDest, ExportFormat = "CSV",
                SelectedCalendarIds = ids.Append("team-archive@group.calendar.google.com").ToList()
            });
            Assert.Equal(7, csv.Value);
            string allCsv = string.Concat(Directory.GetFiles(csvDest, "*.csv", SearchOption.AllDirectories).Select(File.ReadAllText));
            foreach (string summary in new[] { "Design review", "Offsite", "Retro", "Standup", "Independence Day", "Archive sync" })
                Assert.Contains(summary, allCsv);

            string rangeDest = TempDir.Create("range");
            var range = await service.RunAsync(token, new CalendarBackupOptions
            {
                AccountEmail = _google.Email, DestinationPath = rangeDest, ExportFormat = "ICS", SelectedCalendarIds = ids,
                UseDateRange = true, DateFrom = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc), DateTo = new DateTime(2024, 3, 31, 0, 0, 0, DateTimeKind.Utc)
            });
            Assert.Equal(3, range.Value);
            string rangeIcs = string.Concat(Directory.GetFiles(rangeDest, "*.ics", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains("Design review", rangeIcs);
            Assert.Contains("Month close", rangeIcs);
            Assert.DoesNotContain("Retro", rangeIcs);
        }

        [Fact]
        public async Task UnknownToken_Fails_AndTransientPeopleErrorsAreRetried()
        {
            var drive = await new GoogleDriveBackupService().GetBackupItemsAsync("not-a-token");
            Assert.True(drive.IsFailure);
            // A rejected token turns into a failed result carrying the server's message, not an
            // exception.
            Assert.Contains("invalid authentication credentials", drive.ErrorMessage, StringComparison.OrdinalIgnoreCase);
            Assert.True((await new GoogleCalendarBackupService().GetBackupItemsAsync("not-a-token")).IsFailure);

            string token = await TokenAsync();
            _google.Server.PeopleFailuresToServe = 2;
            try
            {
                var items = await new GoogleContactsBackupService().GetBackupItemsAsync(token);
                Assert.True(items.IsSuccess, items.ErrorMessage);
                Assert.Equal(0, _google.Server.PeopleFailuresToServe);
            }
            finally
            {
                // Reset in finally, so a failed assertion does not leave failures queued for other
                // tests that use the shared server.
                _google.Server.PeopleFailuresToServe = 0;
            }
        }
    }
}
