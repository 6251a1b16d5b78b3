/*
 * Describes the outcome of a browser-based Google sign-in: success, the authorisation code,
 * redirect URL, error text and fallback flag.
 */
namespace GmailBackupTool.OAuth
{
    public interface IOAuthBrowserResult
    {
        bool   Success                { get; }
        string Code                   { get; }
        string RedirectUrl            { get; }
        string ErrorMessage           { get; }
        bool   FallbackToSystemBrowser { get; }
    }
}
