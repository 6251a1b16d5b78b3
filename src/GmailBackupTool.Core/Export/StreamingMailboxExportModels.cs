/*
 * Plain data holders for streaming export: a saved .eml event queued to the exporter, and a plan
 * grouping email items by folder under an export root.
 */
using System.Collections.Generic;

namespace GmailBackupTool.Core.Export;

public sealed class SavedEmlEvent
{
    public string FolderFullPath { get; set; }
    public string FolderDisplayName { get; set; }
    /// <summary>
    /// The exporter drops events whose path is null or blank.
    /// </summary>
    public string? EmlPath { get; set; }
    public string? Subject { get; set; }
}

public sealed class ExportMailboxPlan
{
    public string ExportRoot { get; set; }
    public int TotalEmails { get; set; }
    public List<ExportFolderGroup> Folders { get; set; } = new();
}

public sealed class ExportFolderGroup
{
    public string DisplayName { get; set; }
    public string FullImapPath { get; set; }
    public List<ExportEmailItem> Emails { get; set; } = new();
}

public sealed class ExportEmailItem
{
    public string EmlPath { get; set; }
    public string Subject { get; set; }
    public string FileBaseName { get; set; }
}
