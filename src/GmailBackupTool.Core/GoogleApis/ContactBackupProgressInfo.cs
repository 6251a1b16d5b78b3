namespace GmailBackupTool.Core.GoogleApis
{
    /// <summary>
    /// 联系人备份进度信息
    /// </summary>
    public class ContactBackupProgressInfo
    {
        /// <summary>
        /// 总联系人数量
        /// </summary>
        public int TotalContacts { get; set; }
        
        /// <summary>
        /// 已导出的联系人数量
        /// </summary>
        public int ContactsExported { get; set; }
        
        /// <summary>
        /// 完成百分比 (0-100)
        /// </summary>
        public int PercentComplete { get; set; }
        
        /// <summary>
        /// 当前正在导出的联系人信息（显示名称或邮箱）
        /// </summary>
        public string CurrentItem { get; set; }
        
        /// <summary>
        /// 状态消息
        /// </summary>
        public string StatusMessage { get; set; }
    }
}
