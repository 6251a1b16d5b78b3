using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using GmailBackupTool.Common.Helpers;

namespace GmailBackupTool.UI.Views
{
    /// <summary>
    /// Embedded WebView2 window for the Google OAuth sign-in flow.
    /// Intercepts the redirect to the local callback scheme and returns
    /// the authorization code without ever launching an external browser.
    /// </summary>
    public partial class OAuthWebViewWindow : Window
    {
        // ── State ──────────────────────────────────────────────────────────────

        private readonly string _authUrl;
        /// <summary>
        /// Compared case-insensitively as a prefix of each navigation URI, so any query string
        /// after the prefix still matches.
        /// </summary>
        private readonly string _redirectUriPrefix;
        private bool _resultSet;               // prevents double-close

        public string AuthorizationCode { get; private set; }
        public string RedirectUrl { get; private set; }
        /// <summary>
        /// True only when WebView2 failed to initialise. A denied or cancelled sign-in leaves it
        /// false, so the caller can tell the two cases apart when DialogResult is false.
        /// </summary>
        public bool FallbackToSystemBrowser { get; private set; }

        // ── Constructor ────────────────────────────────────────────────────────

        /// <param name="authUrl">Full Google OAuth URL.</param>
        /// <param name="redirectUriPrefix">Prefix of the redirect URI that carries the authorization code.</param>
        public OAuthWebViewWindow(string authUrl, string redirectUriPrefix)
        {
            InitializeComponent();
            _authUrl = authUrl    ?? throw new ArgumentNullException(nameof(authUrl));
            _redirectUriPrefix = redirectUriPrefix ?? throw new ArgumentNullException(nameof(redirectUriPrefix));

            // Only initialise WebView2 after the window is fully loaded
            // so DPI and ownership are settled before handle creation.
            Loaded += OAuthWebViewWindow_Loaded;
        }

        // ── Initialisation ─────────────────────────────────────────────────────

        private async void OAuthWebViewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("Initialising WebView2…");

                // Create the WebView2 environment with a user-data folder so
                // cookies, session and login state persist across sign-ins.
                var env = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null,
                    userDataFolder: GetUserDataFolder(),
                    options: null).ConfigureAwait(true);

                // ConfigureAwait(true) keeps the continuation on the UI thread. The settings,
                // overlay and Navigate calls below are dispatcher-bound and would throw from a
                // pool thread.
                await WebView.EnsureCoreWebView2Async(env).ConfigureAwait(true);

                // Disable context menu, dev tools, and status-bar URL previews.
                WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                WebView.CoreWebView2.Settings.AreDevToolsEnabled             = false;
                WebView.CoreWebView2.Settings.IsStatusBarEnabled             = false;
                WebView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled      = true;

                // Hide the loading overlay as soon as the WebView is ready.
                LoadingOverlay.Visibility = Visibility.Collapsed;

                // Navigate to the Google sign-in page.
                SetStatus("Opening Google Sign-in…");
                WebView.CoreWebView2.Navigate(_authUrl);
            }
            catch (Exception ex)
            {
                // WebView2 could not be initialised.  Signal back to the caller
                // so it can fall back to the system browser.
                AppLogger.Warning("WebView2 not available, falling back to system browser.", ex);
                // Set before closing so that navigation events arriving during shutdown neither
                // show the error panel nor handle a redirect.
                _resultSet = true;
                FallbackToSystemBrowser = true;
                DialogResult = false;   // caller checks FallbackToSystemBrowser when DialogResult is false
                Close();
            }
        }

        // ── Navigation ─────────────────────────────────────────────────────────

        private void WebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Google's login page spawns many navigations (analytics, redirects, etc.).
            // We intercept ONLY the redirect to our callback prefix.
            SetStatus("Loading…");

            var uri = e.Uri ?? string.Empty;

            // Intercept the redirect URI containing the authorization code.
            if (uri.StartsWith(_redirectUriPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Cancelling keeps the WebView from requesting the callback URI itself. The
                // cancelled navigation then completes with OperationCanceled, which
                // NavigationCompleted ignores.
                e.Cancel = true;
                HandleRedirect(uri);
                return;
            }
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                // OperationCanceled is normal when the redirect to our callback URI
                // is cancelled — the actual HTTP response is never fetched.  Not a real error.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                { return; }

                // Once a result is recorded, the window has already reported or is closing, so
                // later load failures stay silent.
                if (!_resultSet)
                {
                    ShowError($"Page failed to load (Error {e.WebErrorStatus}).\n\n" +
                              "Please check your internet connection and try again.");
                }
                return;
            }

            // Hide the loading spinner once content is visible.
            LoadingOverlay.Visibility = Visibility.Collapsed;
            SetStatus("Waiting for sign-in…");
        }

        // ── Redirect handling ──────────────────────────────────────────────────

        private void HandleRedirect(string redirectUrl)
        {
            if (_resultSet)
            { return; }
            // Set before parsing, so a repeated callback navigation returns at the check above.
            // Only BtnRetry_Click clears it again.
            _resultSet = true;
            RedirectUrl = redirectUrl;

            // Extract the authorization code from the query string.
            var uri = new Uri(redirectUrl);
            // The query is split on '&' and then on the first '=' only, with both sides unescaped.
            // For example, "?code=ab%2Fcd&scope=x" yields key "code" and value "ab/cd". A
            // parameter with no '=' is skipped.
            var query = uri.Query?.TrimStart('?') ?? string.Empty;
            var parameters = query.Split('&');
            foreach (var param in parameters)
            {
                var keyValue = param.IndexOf('=');
                if (keyValue < 0)
                { continue; }
                var key = Uri.UnescapeDataString(param.Substring(0, keyValue));
                var value = Uri.UnescapeDataString(param.Substring(keyValue + 1));
                // Whichever of "code" or "error" comes first wins. A code that precedes an error
                // parameter is kept, and the error is never read.
                if (key.Equals("code", StringComparison.OrdinalIgnoreCase))
                {
                    AuthorizationCode = value;
                    break;
                }
                if (key.Equals("error", StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus("Sign-in cancelled or denied.");
                    // A denied sign-in ends with DialogResult false while FallbackToSystemBrowser
                    // stays false.
                    DialogResult = false;
                    Close();
                    return;
                }
            }

            if (!string.IsNullOrEmpty(AuthorizationCode))
            {
                SetStatus("Sign-in successful — completing…");
                DialogResult = true;
                Close();
            }
            else
            {
                // _resultSet stays true here, so further redirects are ignored until Retry resets
                // it.
                ShowError("Google did not return an authorization code.\n" +
                          "Please try again.");
            }
        }

        // ── Error panel ────────────────────────────────────────────────────────

        private void ShowError(string message)
        {
            TbErrorMsg.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
            LoadingOverlay.Visibility = Visibility.Collapsed;
            SetStatus("Error.");
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
            LoadingOverlay.Visibility = Visibility.Visible;
            _resultSet = false;
            // CoreWebView2 is null when initialisation never completed. In that case Retry only
            // swaps the panels.
            WebView.CoreWebView2?.Navigate(_authUrl);
        }

        // ── Helpers ────────────────────────────────────────────────────────────

        private void SetStatus(string text) => TbStatus.Text = text;

        /// <summary>
        /// Whitelist of domains used by the OAuth sign-in flow.
        /// </summary>
        private static bool IsAllowedDomain(string url)
        {
            if (string.IsNullOrEmpty(url))
            { return true; }
            var allowedDomains = new[]
            {
                "accounts.google.com",
                "oauth2.googleapis.com",
                "apis.google.com",
                "ssl.gstatic.com",
                "www.gstatic.com",
                "fonts.gstatic.com",
                "fonts.googleapis.com",
                "127.0.0.1",
                "localhost"
            };
            try
            {
                var host = new Uri(url).Host.ToLowerInvariant();
                // Always allow Google domains.
                if (host.EndsWith(".google.com") || host.EndsWith(".googleapis.com")
                    || host.EndsWith(".gstatic.com") || host.EndsWith(".googleusercontent.com")
                    || host.EndsWith(".youtube.com") || host == "youtube.com")
                {
                    return true;
                }
                // Allow specific non-Google domains needed by the OAuth flow.
                foreach (var domain in allowedDomains)
                {
                    if (host == domain || host.EndsWith("." + domain))
                    { return true; }
                }
            }
            catch { return true; /* malformed URL — let it through */ }
            return false;
        }

        /// <summary>
        /// User-data folder for WebView2, located under the temp directory.
        /// </summary>
        private static string GetUserDataFolder()
        {
            // The folder name is fixed, so every instance of this window reuses the same WebView2
            // profile and its stored sign-in state.
            return Path.Combine(TempFileCleanup.SystemTempDirectory, "WebView2Cache");
        }
    }
}
