/*
 * Signs in through the local Google server that GoogleStandInFixture starts, then checks where the
 * token is stored. A first sign-in stores a token under the account's email. An expired token is
 * refreshed and written back with the same refresh token, and revocation deletes it. A refused
 * consent returns a failure and stores nothing. Each test builds its own GoogleOAuthService over a
 * fresh token folder, so stored tokens never pass between tests; only the server is shared.
 */
using System;
using System.Threading.Tasks;
using GmailBackupTool.OAuth;
using Xunit;

namespace GmailBackupTool.Tests
{
    [Collection("Google")]
    public class GoogleSignInTests
    {
        private readonly GoogleStandInFixture _google;

        public GoogleSignInTests(GoogleStandInFixture google) => _google = google;

        [Fact]
        public async Task SignIn_StoresTokenForTheAccountsEmail()
        {
            // A new temp folder means no token exists yet, which the next assertion relies on.
            var service = new GoogleOAuthService(new OAuthTokenStore(TempDir.Create("tokens")));
            Assert.False(service.HasStoredToken(_google.Email));

            var result = await service.AuthorizeAsync(default);

            Assert.True(result.IsSuccess, result.ErrorMessage);
            Assert.Equal(_google.Email, result.Value.Email);
            Assert.True(service.HasStoredToken(_google.Email));
        }

        [Fact]
        public async Task ExpiredToken_IsRefreshed_KeepsRefreshToken_AndRevokeRemovesIt()
        {
            _google.SignIn(out string folder);
            var store = new OAuthTokenStore(folder);
            var stored = store.Load(_google.Email).Value;
            // Backdating the expiry by a minute makes GetValidTokenAsync refresh the token instead
            // of returning the stored one.
            stored.ExpiresAtUtc = DateTime.UtcNow.AddMinutes(-1);
            store.Save(_google.Email, stored);
            var service = new GoogleOAuthService(store);

            var refreshed = await service.GetValidTokenAsync(_google.Email);

            Assert.True(refreshed.IsSuccess, refreshed.ErrorMessage);
            Assert.NotEqual(stored.AccessToken, refreshed.Value.AccessToken);
            Assert.Equal(stored.RefreshToken, refreshed.Value.RefreshToken);
            Assert.True(refreshed.Value.IsValid);
            Assert.Equal(refreshed.Value.AccessToken, store.Load(_google.Email).Value.AccessToken);

            // After revocation there is nothing left to refresh, so a further token request fails.
            await service.RevokeAsync(_google.Email);
            Assert.False(service.HasStoredToken(_google.Email));
            Assert.True((await service.GetValidTokenAsync(_google.Email)).IsFailure);
        }

        [Fact]
        public async Task RefusedAuthorization_ReturnsFailure()
        {
            var service = new GoogleOAuthService(new OAuthTokenStore(TempDir.Create("tokens")));
            // Every test in the collection shares this server, so the flag is reset in finally
            // even when an assertion throws.
            _google.Server.RefuseAuthorization = true;
            try
            {
                var result = await service.AuthorizeAsync(default);
                Assert.True(result.IsFailure);
                Assert.Contains("refused", result.ErrorMessage);
                Assert.False(service.HasStoredToken(_google.Email));
            }
            finally
            {
                _google.Server.RefuseAuthorization = false;
            }
        }
    }
}
