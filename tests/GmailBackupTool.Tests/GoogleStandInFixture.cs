/*
 * Starts one local Google server per test process and points the application at it. Both the
 * Google URL and the licence server URL are set to the server's base URL. The embedded browser is
 * replaced by an HTTP client that reads the authorization redirect. The fixture constructor forces
 * this startup, so it is done before any test in the "Google" collection runs. The account email
 * comes from account.txt in the server's data folder, and TempDir gives each test its own folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.OAuth;
using GoogleStandIn;
using Xunit;

namespace GmailBackupTool.Tests
{
    /// <summary>One Google stand-in for the whole run; the tests run one at a time.</summary>
    [CollectionDefinition("Google")]
    public class GoogleCollection : ICollectionFixture<GoogleStandInFixture> { }

    public class GoogleStandInFixture
    {
        /// <summary>
        /// Static and lazy, so the server starts only once per process even when several fixture
        /// objects are built; the environment variables and the browser factory are set before the
        /// value is returned.
        /// </summary>
        private static readonly Lazy<GoogleStandInServer> Shared = new Lazy<GoogleStandInServer>(() =>
        {
            var server = new GoogleStandInServer(Path.Combine(AppContext.BaseDirectory, "GoogleData"));
            server.Start();
            Environment.SetEnvironmentVariable(ServiceEndpoints.GoogleBaseUrlVariable, server.BaseUrl);
            Environment.SetEnvironmentVariable(ServiceEndpoints.LicenseServerUrlVariable, server.BaseUrl);
            GoogleOAuthService.EmbeddedBrowserFactory = FollowWithoutBrowser;
            return server;
        });

        /// <summary>The one stand-in of the test run, started on first use.</summary>
        public static GoogleStandInServer SharedServer => Shared.Value;

        public GoogleStandInFixture() => _ = Shared.Value;

        public GoogleStandInServer Server => SharedServer;
        /// <summary>
        /// Read from disk on each access; Trim drops a trailing newline from the file.
        /// </summary>
        public string Email => File.ReadAllText(Path.Combine(Server.DataFolder, "account.txt")).Trim();

        /// <summary>Signs in through the stand-in and returns a service whose store holds the token.</summary>
        public GoogleOAuthService SignIn(out string tokensFolder)
        {
            tokensFolder = TempDir.Create("tokens");
            var service = new GoogleOAuthService(new OAuthTokenStore(tokensFolder));
            // Blocks on the async call because this method is synchronous; a failed sign-in fails
            // the calling test here.
            var result = service.AuthorizeAsync(default).GetAwaiter().GetResult();
            Assert.True(result.IsSuccess, result.ErrorMessage);
            return service;
        }

        /// <summary>An embedded-browser stand-in: follows the authorization URL to its redirect.</summary>
        private static IOAuthBrowserResult FollowWithoutBrowser(string authUrl, string redirectPrefix)
        {
            // Redirects are not followed, so the Location header, which carries the code, can be
            // read.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = http.GetAsync(authUrl).GetAwaiter().GetResult();
            string location = response.Headers.Location?.ToString() ?? string.Empty;
            // Takes the text after "code=" up to the next '&' and URL-decodes it, so
            // "...?code=a%2Fb&state=x" gives "a/b". A location outside the redirect prefix yields
            // null, which becomes a failed result.
            string code = location.StartsWith(redirectPrefix) && location.Contains("code=")
                ? WebUtility.UrlDecode(location.Split("code=")[1].Split('&')[0])
                : null;
            return new OAuthBrowserResult
            {
                Success = code != null,
                Code = code,
                RedirectUrl = location,
                ErrorMessage = code == null ? "Sign-in was cancelled." : null
            };
        }
    }

    public static class TempDir
    {
        public static string Create(string prefix)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a new folder
            // such as gbt-tokens-<hex>; nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "gbt-" + prefix + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
