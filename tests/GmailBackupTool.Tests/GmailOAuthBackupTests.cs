using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Services;
using GmailBackupTool.OAuth;
using GmailBackupTool.Storage;
using Xunit;

namespace GmailBackupTool.Tests
{
    [Collection("Imap")]
    public class GmailOAuthBackupTests
    {
        private readonly DovecotFixture _imap;

        public GmailOAuthBackupTests(DovecotFixture imap) => _imap = imap;

        [Fact]
        public async Task GmailSignIn_BacksUpOverXOAuth2_AndUnknownTokenFailsCleanly()
        {
            var google = new GoogleStandInFixture();
            _imap.CreateUser(google.Email);
            _imap.Append(google.Email, "INBOX", TestMail.Text("Over OAuth", "Sent through XOAUTH2."), TestMail.Text("Second", "two"));
            var oauth = google.SignIn(out string tokens);
            // Points the Gmail IMAP address at the fixture's TLS port on 127.0.0.2.
            Environment.SetEnvironmentVariable(ServiceEndpoints.GmailImapVariable, "127.0.0.2:" + _imap.TlsPort);
            // Static setting, needed for the fixture's certificate; it must be reset in finally or
            // later tests would keep it.
            ImapClientSettings.AllowInvalidSslCertificates = true;
            try
            {
                string destination = TempDir.Create("oauth");
                var db = new DatabaseService(Path.Combine(destination, "test.db"));
                var storage = new StorageService(destination, false, false, null);
                var options = new BackupOptions { AccountId = google.Email, Email = google.Email, DestinationPath = destination, FullMailboxExport = true };

                var result = await new BackupService(db, storage, oauth).RunWithOAuthAsync(options, null);

                Assert.True(result.IsSuccess, result.ErrorMessage);
                Assert.Equal(BackupStatus.Completed, result.Value.Status);
                // Subjects are sorted before the comparison, since nothing fixes the order in
                // which messages come back from the cache.
                Assert.Equal(new[] { "Over OAuth", "Second" }, TestMail.ReadCache(storage, google.Email).Select(m => m.Subject).OrderBy(s => s));

                var strangerStore = new OAuthTokenStore(TempDir.Create("tokens"));
                strangerStore.Save(google.Email, new OAuthToken { AccessToken = "not-issued", RefreshToken = "nope", ExpiresAtUtc = DateTime.UtcNow.AddHours(1), Email = google.Email });
                var refused = await new BackupService(db, storage, new GoogleOAuthService(strangerStore))
                    .RunWithOAuthAsync(new BackupOptions { Email = google.Email, DestinationPath = destination }, null);
                Assert.True(refused.IsFailure);
                Assert.Contains("Authentication failed", refused.ErrorMessage, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                ImapClientSettings.AllowInvalidSslCertificates = false;
                Environment.SetEnvironmentVariable(ServiceEndpoints.GmailImapVariable, null);
            }
        }
    }
}
