/*
 * Plans an export before anything is written. Every cached .eml under the cache root is sorted,
 * assigned to a folder group by its first path segment, filtered by the selected folders, and
 * given a file base name that is unique within its folder. The resulting ExportMailboxPlan holds
 * the export root, the folder groups in first-seen order, and the email count. The per-format
 * exporters, such as the PST service, walk this plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.Core.Export;

/// <summary>
/// Where an export goes: &lt;output&gt;/&lt;account&gt;/&lt;session&gt;/&lt;folder&gt;/..., and which cached
/// emails (one cache sub-folder per IMAP folder) land in which folder under which file name.
/// </summary>
public static class ExportMailboxLayout
{
    /// <summary>
    /// Uses local time to the second, so two exports started within the same second would get the
    /// same folder name.
    /// </summary>
    public static string CreateExportSessionFolderName() =>
        "Export_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);

    public static string SanitisePathSegment(string name) => AccountFolderNaming.SanitisePathSegment(name?.Trim());

    public static string SanitiseFileName(string name, int maxLength)
    {
        var sb = new StringBuilder((name ?? string.Empty).Trim());
        foreach (var c in Path.GetInvalidFileNameChars())
            sb.Replace(c, '_');
        // These three are replaced explicitly because GetInvalidFileNameChars lists fewer
        // characters on Linux and macOS than on Windows.
        sb.Replace('/', '_').Replace('\\', '_').Replace(':', '_');
        var safe = sb.ToString().Trim().TrimEnd('.');
        if (safe.Length > maxLength)
            safe = safe.Substring(0, maxLength).Trim();
        // Example: "Re: Q3/Q4..." becomes "Re_ Q3_Q4". A name that empties out, such as "...",
        // becomes "email".
        return safe.Length == 0 ? "email" : safe;
    }

    public static string GetPerEmailExtension(ExportFormat format) => format switch
    {
        ExportFormat.HTML => ".html",
        ExportFormat.PDF => ".pdf",
        ExportFormat.MSG => ".msg",
        ExportFormat.MBOX => ".mbox",
        ExportFormat.PST => ".pst",
        _ => ".eml"
    };

    public static ExportMailboxPlan Build(
        string emlRoot,
        IReadOnlyList<string> emlFiles,
        ExportOptions options,
        IReadOnlyDictionary<string, string>? subjectIndex)
    {
        options ??= new ExportOptions();
        // ExportRoot is the output folder, then the account segment, then the session folder. A
        // session name given in the options is reused; otherwise a new timestamped one is made.
        var plan = new ExportMailboxPlan
        {
            ExportRoot = Path.Combine(
                options.OutputFolder ?? string.Empty,
                AccountFolderNaming.ResolveAccountFolderSegment(options.OutputFolder, options.AccountEmail),
                SanitisePathSegment(options.ExportSessionFolder ?? CreateExportSessionFolderName()))
        };

        var sanitisedToFull = StreamingMailboxExporter.BuildSanitisedFolderMap(options.FolderDisplayNames);
        var selected = StreamingMailboxExporter.BuildSelectedFolderSet(options);
        var groups = new Dictionary<string, ExportFolderGroup>(StringComparer.OrdinalIgnoreCase);
        var usedNames = new Dictionary<ExportFolderGroup, HashSet<string>>();

        // Sorting case-insensitively first makes the folder order and the (2), (3) suffixes the
        // same on every run over the same files.
        foreach (var file in (emlFiles ?? Array.Empty<string>()).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var parts = StreamingMailboxExporter.GetRelativePath(emlRoot, file)?
                .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Files lying directly in the cache root, with no folder segment, are skipped.
            if (parts == null || parts.Length < 2)
                continue;

            var sanitisedFolder = parts[0];
            var fullImapPath = sanitisedToFull.TryGetValue(sanitisedFolder, out var mapped) ? mapped : sanitisedFolder;
            // An empty selection means every folder is exported.
            if (selected.Count > 0 && !StreamingMailboxExporter.IsSelectedFolder(fullImapPath, sanitisedFolder, selected))
                continue;

            if (!groups.TryGetValue(sanitisedFolder, out var group))
            {
                group = new ExportFolderGroup
                {
                    FullImapPath = fullImapPath,
                    DisplayName = StreamingMailboxExporter.ResolveDisplayName(fullImapPath, sanitisedFolder, options.FolderDisplayNames)
                };
                groups[sanitisedFolder] = group;
                usedNames[group] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                plan.Folders.Add(group);
            }

            string subject = null;
            // The index is keyed by full path; a missing or blank subject becomes "(No subject)".
            subjectIndex?.TryGetValue(Path.GetFullPath(file), out subject);
            subject = string.IsNullOrWhiteSpace(subject) ? "(No subject)" : subject.Trim();

            var baseName = SanitiseFileName(subject, 80);
            var unique = baseName;
            // Names are unique per folder, ignoring case: three emails titled Hello give Hello,
            // Hello (2) and Hello (3). The suffix may push a name past 80 characters.
            for (int n = 2; !usedNames[group].Add(unique); n++)
                unique = baseName + " (" + n + ")";

            group.Emails.Add(new ExportEmailItem { EmlPath = file, Subject = subject, FileBaseName = unique });
        }

        plan.TotalEmails = plan.Folders.Sum(f => f.Emails.Count);
        return plan;
    }
}
