using GmailBackupTool.Common.Models;

namespace GmailBackupTool.UI.Views;

/// <summary>Row for multi-account selection dialog (account + selected checkbox).</summary>
public class MultiAccountRow
{
    /// <summary>
    /// Not initialized here, so it stays null until a caller assigns it.
    /// </summary>
    public EmailAccount Account { get; set; }
    public bool IsSelected { get; set; }
    public string DisplayText { get; set; }
    public bool HasCredential { get; set; }
}
