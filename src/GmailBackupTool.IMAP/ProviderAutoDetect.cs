using System;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using GmailBackupTool.Common.Helpers;

namespace GmailBackupTool.IMAP
{
    /// <summary>
    /// IMAP提供程序自动检测
    /// 根据邮箱域名自动匹配已知提供程序的IMAP/SMTP配置和所需的额外参数。
    /// 使用Common层的知识库作为数据源，本类暴露便捷方法供IMAP备份/恢复逻辑调用。
    /// </summary>
    public static class ProviderAutoDetect
    {
        /// <summary>
        /// 根据邮箱地址自动检测IMAP提供程序配置（委托给 ProviderConfig）
        /// </summary>
        /// <param name="email">用户邮箱地址</param>
        /// <returns>匹配的提供程序配置；未匹配返回null（表示提供程序未知，调用者应使用默认配置）</returns>
        public static ImapProviderConfig DetectFromEmail(string email)
            => ProviderConfig.DetectFromEmail(email);

        /// <summary>
        /// 根据提供程序Id获取IMAP配置（委托给 ProviderConfig）
        /// </summary>
        /// <param name="providerId">提供程序标识（gmail / outlook / qq / 163 / ...）</param>
        /// <returns>匹配的配置，不存在返回 null</returns>
        public static ImapProviderConfig GetById(string providerId)
            => ProviderConfig.GetById(providerId);

        /// <summary>
        /// 根据IMAP服务器地址自动获取文件夹操作延迟（毫秒）。
        /// 不同提供商对文件夹重命名/创建后的服务器索引刷新速度不同，
        /// 不设置足够延迟会导致后续操作（STATUS/FETCH）失败。
        /// </summary>
        /// <param name="imapHost">IMAP服务器地址（如 imap.gmail.com）</param>
        /// <returns>延迟毫秒数（默认1000ms，根据提供商调整）</returns>
        public static int GetAppendDelayMs(string imapHost)
        {
            if (string.IsNullOrWhiteSpace(imapHost))
                return 1000;

            var host = imapHost.ToLowerInvariant();

            if (host.Contains("gmail.com") || host.Contains("googlemail.com"))
                return 8000;
            if (host.Contains("outlook.office365.com") || host.Contains("outlook.com"))
                return 2000;
            if (host.Contains("yahoo.com") || host.Contains("yahoo."))
                return 40000;
            if (host.Contains("mail.me.com") || host.Contains("icloud.com"))
                return 5000;
            if (host.Contains("aol.com"))
                return 40000;
            if (host.Contains("zoho.com") || host.Contains("zoho.eu"))
                return 2000;
            if (host.Contains("fastmail.com"))
                return 1000;
            if (host.Contains("yandex.com") || host.Contains("yandex.ru"))
                return 1000;
            if (host.Contains("mail.ru"))
                return 2000;
            if (host == "127.0.0.1")
                return 500;

            // 无匹配时返回默认值
            return 1000;
        }

        /// <summary>
        /// 根据IMAP服务器地址自动获取操作超时时间（秒）。
        /// </summary>
        /// <param name="imapHost">IMAP服务器地址</param>
        /// <returns>操作超时秒数（默认30秒）</returns>
        public static int GetTimeoutSeconds(string imapHost)
        {
            if (string.IsNullOrWhiteSpace(imapHost))
                return 30;

            var host = imapHost.ToLowerInvariant();

            if (host == "127.0.0.1")
                return 10;
            if (host.Contains("qq.com") || host.Contains("163.com") || host.Contains("126.com"))
                return 45;

            return 30;
        }

        /// <summary>
        /// 判断是否需要应用专用密码（委托给 ProviderConfig）
        /// </summary>
        /// <param name="email">邮箱地址</param>
        /// <returns>true=该邮箱提供商需要应用专用密码而非主密码</returns>
        public static bool RequiresAppPassword(string email)
            => DetectFromEmail(email)?.RequiresAppPassword ?? false;

        /// <summary>
        /// 获取应用专用密码提示信息（委托给 ProviderConfig）
        /// </summary>
        public static string GetAppPasswordHint(string email)
            => DetectFromEmail(email)?.AppPasswordHint ?? "";

        /// <summary>
        /// 获取启用IMAP的提示信息（委托给 ProviderConfig）
        /// </summary>
        public static string GetEnableImapHint(string email)
            => DetectFromEmail(email)?.EnableImapHint ?? "";
    }

    /// <summary>
    /// Gmail IMAP 默认配置常量。
    /// </summary>
    internal static class GoogleOAuthConstants
    {
        /// <summary>Gmail IMAP 默认服务器地址</summary>
        public const string ImapHost = "imap.gmail.com";

        /// <summary>Gmail IMAP 默认端口（SSL/TLS）</summary>
        public const int ImapPort = 993;

        /// <summary>是否默认启用 SSL/TLS</summary>
        public const bool UseSsl = true;
    }
}
