/*
 * Stores an OAuth access and refresh token pair for one account and treats the access token as
 * expired five minutes early, e.g. a token ending at 12:00 UTC counts as expired from 11:55 UTC.
 */
using System;

namespace GmailBackupTool.Common.Models
{
    public class OAuthToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        public string Email { get; set; }
        public string Provider { get; set; } = "Google";

        public bool IsExpired => DateTime.UtcNow >= ExpiresAtUtc.AddMinutes(-5);
        public bool CanRefresh => !string.IsNullOrEmpty(RefreshToken);
        public bool IsValid => !string.IsNullOrEmpty(AccessToken) && !IsExpired;
    }
}
