/*
 * Runs Google's authorization-code sign-in for an installed app and keeps each signed-in account's
 * tokens. AuthorizeAsync builds the consent URL with a random state and gets the redirect query in
 * one of two ways: from the embedded browser the UI supplies, or from a local callback server
 * after opening the system browser. It then checks the error and state values, exchanges the code
 * for tokens, reads the account's email and saves the token under that email. GetValidTokenAsync
 * reloads a stored token and trades its refresh token for a new access token once it is no longer
 * valid, while RevokeAsync asks Google to revoke it and deletes it locally. All HTTP goes through
 * one shared static HttpClient, and every endpoint is passed through ServiceEndpoints.Google
 * before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using Newtonsoft.Json.Linq;

namespace GmailBackupTool.OAuth
{
    /// <summary>
    /// Google sign-in (installed-app loopback flow) and the stored tokens of the signed-in accounts.
    /// </summary>
    public class GoogleOAuthService
    {
        // ── Client configuration (the maker's OAuth client; not in the source) ──
        private const string ClientId     = "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";
        private const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";

        private const string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string TokenEndpoint         = "https://oauth2.googleapis.com/token";
        private const string RevokeEndpoint        = "https://oauth2.googleapis.com/revoke";
        private const string UserInfoEndpoint      = "https://www.googleapis.com/oauth2/v3/userinfo";

        /// <summary>
        /// Joined with spaces into the single scope parameter of the consent URL; the openid and
        /// email scopes are what let the userinfo call in GetEmailAsync return the account's
        /// address.
        /// </summary>
        private static readonly string[] Scopes =
        {
            "https://mail.google.com/",
            "https://www.googleapis.com/auth/drive.readonly",
            "https://www.googleapis.com/auth/calendar.readonly",
            "https://www.googleapis.com/auth/contacts.readonly",
            "https://www.googleapis.com/auth/contacts.other.readonly",
            "openid",
            "email"
        };

        /// <summary>
        /// Set by the UI: shows the authorization URL in an embedded browser and returns what the
        /// redirect to the given prefix carried. Unset, the system browser is used.
        /// </summary>
        public static Func<string, string, IOAuthBrowserResult> EmbeddedBrowserFactory { get; set; }

        /// <summary>
        /// Shared by every instance and every call; the 60-second timeout bounds each request on
        /// top of any cancellation token, and it is the only bound on the revoke call, which passes
        /// no token.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly OAuthTokenStore _tokenStore;

        public GoogleOAuthService(OAuthTokenStore tokenStore = null)
        {
            // With no store supplied, each service gets its own default OAuthTokenStore.
            _tokenStore = tokenStore ?? new OAuthTokenStore();
        }

        public bool HasStoredToken(string email) => _tokenStore.Exists(email);

        /// <summary>
        /// Every outcome, cancellation included, comes back as a Result rather than an exception; a
        /// successful result has already been saved to the token store under the account's email.
        /// </summary>
        public async Task<Result<OAuthToken>> AuthorizeAsync(CancellationToken token = default)
        {
            try
            {
                // The same RedirectUri goes into the consent URL and into the code exchange,
                // because Google requires the two to match; the server is disposed on every exit
                // path.
                using (var callbackServer = new LocalCallbackServer())
                {
                    // 24 random bytes encode to a 32-character URL-safe state, which is checked
                    // again below so a redirect not produced by this request is rejected.
                    string state = Base64Url(RandomNumberGenerator.GetBytes(24));
                    string authUrl = BuildAuthorizationUrl(callbackServer.RedirectUri, state);
                    string query = null;

                    // Read once into a local so the factory tested for null is the one that gets
                    // called.
                    var factory = EmbeddedBrowserFactory;
                    if (factory != null)
                    {
                        IOAuthBrowserResult browser = factory(authUrl, callbackServer.RedirectUri);
                        // A null browser result or a request to fall back leaves query null, which
                        // sends control to the system-browser path below.
                        if (browser != null && !browser.FallbackToSystemBrowser)
                        {
                            query = QueryOf(browser.RedirectUrl);
                            // Not successful and no OAuth error in the redirect means the window
                            // was closed; a redirect that does carry an error is left to the
                            // shared check below, so access_denied gets its own message.
                            if (!browser.Success && string.IsNullOrEmpty(ReadQuery(query, "error")))
                                return Result<OAuthToken>.Fail(browser.ErrorMessage ?? "Sign-in was cancelled.");
                            // When the browser reports a code but the captured URL has none, a
                            // query is rebuilt with the expected state so the same checks apply;
                            // for example Code "4/x" becomes "?code=4%2Fx&state=" plus the state,
                            // and a null Code yields an empty code that fails further down.
                            if (browser.Success && string.IsNullOrEmpty(ReadQuery(query, "code")))
                                query = "?code=" + Uri.EscapeDataString(browser.Code ?? string.Empty) + "&state=" + state;
                        }
                    }

                    if (query == null)
                    {
                        // Waiting starts before the browser is opened so the callback is already
                        // being awaited when Google redirects.
                        Task<string> callback = callbackServer.WaitForCallbackAsync(300, token);
                        OpenSystemBrowser(authUrl);
                        query = await callback.ConfigureAwait(false);
                    }

                    // An error parameter wins over everything else in the query, whichever path
                    // produced it.
                    string error = ReadQuery(query, "error");
                    if (!string.IsNullOrEmpty(error))
                        return Result<OAuthToken>.Fail(error == "access_denied"
                            ? "Google sign-in was refused (access denied)."
                            : "Google sign-in failed: " + error);

                    // A missing state reads as null and fails this comparison as well.
                    if (ReadQuery(query, "state") != state)
                        return Result<OAuthToken>.Fail("Google sign-in failed: the response did not match the request.");

                    string code = ReadQuery(query, "code");
                    if (string.IsNullOrEmpty(code))
                        return Result<OAuthToken>.Fail("Google sign-in failed: no authorization code was returned.");

                    // RequestTokenAsync reports a refusal from Google as a failed Result, which is
                    // returned unchanged.
                    var exchange = await RequestTokenAsync(new Dictionary<string, string>
                    {
                        ["grant_type"]    = "authorization_code",
                        ["code"]          = code,
                        ["redirect_uri"]  = callbackServer.RedirectUri,
                        ["client_id"]     = ClientId,
                        ["client_secret"] = ClientSecret
                    }, token).ConfigureAwait(false);
                    if (exchange.IsFailure)
                        return exchange;

                    var oauthToken = exchange.Value;
                    // The token response carries no address, so it is fetched from userinfo with
                    // the new access token; a failed or unreadable response gives null and ends
                    // sign-in.
                    oauthToken.Email = await GetEmailAsync(oauthToken.AccessToken, token).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(oauthToken.Email))
                        return Result<OAuthToken>.Fail("Google sign-in failed: the account's email address could not be read.");

                    // The email is the store key, so signing in again with the same account
                    // replaces its stored token.
                    var save = _tokenStore.Save(oauthToken.Email, oauthToken);
                    if (save.IsFailure)
                        return Result<OAuthToken>.Fail(save.ErrorMessage);

                    return Result<OAuthToken>.Ok(oauthToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation gets the same message as a closed embedded browser.
                return Result<OAuthToken>.Fail("Sign-in was cancelled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Google sign-in failed.", ex);
                return Result<OAuthToken>.Fail("Google sign-in failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike AuthorizeAsync, this rethrows cancellation; other errors become a failed Result.
        /// </summary>
        public async Task<Result<OAuthToken>> GetValidTokenAsync(string email, CancellationToken token = default)
        {
            var stored = _tokenStore.Load(email);
            // A load failure is passed through unchanged, and a still-valid token is returned
            // without any network call.
            if (stored.IsFailure || stored.Value.IsValid)
                return stored;
            if (!stored.Value.CanRefresh)
                return Result<OAuthToken>.Fail("The Google sign-in for " + email + " has expired. Please sign in again.");

            try
            {
                var refreshed = await RequestTokenAsync(new Dictionary<string, string>
                {
                    ["grant_type"]    = "refresh_token",
                    ["refresh_token"] = stored.Value.RefreshToken,
                    ["client_id"]     = ClientId,
                    ["client_secret"] = ClientSecret
                }, token).ConfigureAwait(false);
                if (refreshed.IsFailure)
                    return refreshed;

                var newToken = refreshed.Value;
                // The token built by RequestTokenAsync has no Email, so the stored one is carried
                // over, with the argument as the fallback.
                newToken.Email = stored.Value.Email ?? email;
                // When the refresh response has no new refresh token, the old one is kept so the
                // next refresh can still succeed.
                if (string.IsNullOrEmpty(newToken.RefreshToken))
                    newToken.RefreshToken = stored.Value.RefreshToken;

                // Saved under the same email key it was loaded from.
                var save = _tokenStore.Save(email, newToken);
                return save.IsFailure ? Result<OAuthToken>.Fail(save.ErrorMessage) : Result<OAuthToken>.Ok(newToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Google token refresh failed.", ex);
                return Result<OAuthToken>.Fail("Could not refresh the Google sign-in: " + ex.Message);
            }
        }

        public async Task RevokeAsync(string email)
        {
            // A blank email does nothing, not even a local delete.
            if (string.IsNullOrWhiteSpace(email))
                return;

            var stored = _tokenStore.Load(email);
            if (stored.IsSuccess)
            {
                // The refresh token is sent when there is one, otherwise the access token.
                string revokeToken = stored.Value.RefreshToken ?? stored.Value.AccessToken;
                try
                {
                    // Only a thrown exception is logged; whatever Google answers, the local token
                    // is deleted below.
                    using (var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = revokeToken }))
                        await Http.PostAsync(ServiceEndpoints.Google(RevokeEndpoint), content).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    AppLogger.Warning("Google token revoke failed; removing the local token anyway.", ex);
                }
            }

            // Runs even when loading failed, so a stored entry that could not be read is removed
            // as well.
            _tokenStore.Delete(email);
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private static string BuildAuthorizationUrl(string redirectUri, string state)
        {
            // access_type=offline asks for a refresh token, and prompt=consent shows the consent
            // screen every time so Google returns a refresh token on each sign-in, not only the
            // first.
            return ServiceEndpoints.Google(AuthorizationEndpoint) +
                   "?response_type=code" +
                   "&client_id=" + Uri.EscapeDataString(ClientId) +
                   "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                   "&scope=" + Uri.EscapeDataString(string.Join(" ", Scopes)) +
                   "&state=" + Uri.EscapeDataString(state) +
                   "&access_type=offline&prompt=consent";
        }

        /// <summary>
        /// Success needs both a 2xx status and an access_token in the JSON body; anything else
        /// becomes a failed Result, while network errors and cancellation propagate to the caller.
        /// </summary>
        private static async Task<Result<OAuthToken>> RequestTokenAsync(
            Dictionary<string, string> form, CancellationToken token)
        {
            using (var content = new FormUrlEncodedContent(form))
            using (var response = await Http.PostAsync(ServiceEndpoints.Google(TokenEndpoint), content, token).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                JObject json = TryParse(body);
                if (!response.IsSuccessStatusCode || json?["access_token"] == null)
                {
                    // The reason is error_description, then error, then the HTTP status name; for
                    // example, a 400 reply with only {"error":"invalid_grant"} ends in ":
                    // invalid_grant".
                    string error = (string)json?["error_description"] ?? (string)json?["error"] ?? response.StatusCode.ToString();
                    return Result<OAuthToken>.Fail("Google refused the sign-in token request: " + error);
                }

                // Expiry is computed from the local clock when the reply arrives, using 3600
                // seconds when expires_in is absent.
                return Result<OAuthToken>.Ok(new OAuthToken
                {
                    AccessToken  = (string)json["access_token"],
                    RefreshToken = (string)json["refresh_token"],
                    ExpiresAtUtc = DateTime.UtcNow.AddSeconds((int?)json["expires_in"] ?? 3600)
                });
            }
        }

        /// <summary>
        /// Returns null on a non-success status, an unparsable body or a missing email field;
        /// network exceptions reach the caller.
        /// </summary>
        private static async Task<string> GetEmailAsync(string accessToken, CancellationToken token)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, ServiceEndpoints.Google(UserInfoEndpoint)))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using (var response = await Http.SendAsync(request, token).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    return (string)TryParse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false))?["email"];
                }
            }
        }

        private static void OpenSystemBrowser(string url)
        {
            // UseShellExecute lets the operating system open the URL in the default browser
            // instead of treating it as a program to run.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Any parse failure, including a null body or JSON that is not an object, gives null,
        /// which is why callers read fields with ?.
        /// </summary>
        private static JObject TryParse(string body)
        {
            try { return JObject.Parse(body); }
            catch { return null; }
        }

        private static string QueryOf(string url)
        {
            if (string.IsNullOrEmpty(url)) return string.Empty;
            int q = url.IndexOf('?');
            return q < 0 ? string.Empty : url.Substring(q);
        }

        /// <summary>
        /// Key matching is case-sensitive and the first match wins; pairs with no '=' or an empty
        /// key are skipped, and the value is URL-decoded, so "?code=4%2Fx" read for "code" gives
        /// "4/x".
        /// </summary>
        private static string ReadQuery(string query, string key)
        {
            foreach (string pair in (query ?? string.Empty).TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq) == key)
                    return WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return null;
        }

        /// <summary>
        /// Maps '+' to '-' and '/' to '_' and drops '=' padding, so the value can travel in a URL
        /// without escaping.
        /// </summary>
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
