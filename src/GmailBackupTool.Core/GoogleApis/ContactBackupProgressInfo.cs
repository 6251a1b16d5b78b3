namespace GmailBackupTool.Core.GoogleApis
{
    /// <summary>
    /// Contact backup progress.
    /// </summary>
    public class ContactBackupProgressInfo
    {
        /// <summary>
        /// Total number of contacts
        /// </summary>
        public int TotalContacts { get; set; }
        
        /// <summary>
        /// Number of contacts exported
        /// </summary>
        public int ContactsExported { get; set; }
        
        /// <summary>
        /// Percent complete (0-100)
        /// </summary>
        public int PercentComplete { get; set; }
        
        /// <summary>
        /// The contact being exported (display name or email)
        /// </summary>
        public string CurrentItem { get; set; }
        
        /// <summary>
        /// Status message
        /// </summary>
        public string StatusMessage { get; set; }
    }
}
