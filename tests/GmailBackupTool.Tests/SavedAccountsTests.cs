/*
 * Checks three parts that need no server. DatabaseService saves, lists and deletes accounts in a
 * database file under a fresh temp path. ProviderAutoDetect maps email domains to IMAP hosts.
 * CredentialStore saves, loads and deletes a password by account ID and rejects a blank ID.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GmailBackupTool.Common.Models;
using GmailBackupTool.IMAP;
using GmailBackupTool.Storage;
using Xunit;

namespace GmailBackupTool.Tests
{
    public class SavedAccountsTests
    {
        [Fact]
        public async Task DatabaseService_SavesListsAndDeletesAccounts()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gbt-db-" + Guid.NewGuid().ToString("N"));
            var db = new DatabaseService(Path.Combine(dir, "test.db"));

            // Id and Email hold the same value, so the later delete by that string matches either
            // key.
            foreach (var email in new[] { "one@example.test", "two@example.test" })
                Assert.True(await db.SaveAccountAsync(new EmailAccount
                {
                    Id = email, Email = email, ImapHost = "127.0.0.1", Port = 143, UseSsl = false
                }));

            // Sorted before the comparison because the order of the listing is not asserted.
            var all = (await db.GetAllAccountsAsync()).Select(a => a.Email).OrderBy(e => e).ToList();
            Assert.Equal(new[] { "one@example.test", "two@example.test" }, all);

            Assert.True(await db.DeleteAccountAsync("one@example.test"));
            var left = (await db.GetAllAccountsAsync()).ToList();
            Assert.Equal("two@example.test", Assert.Single(left).Email);
            // The port is checked to show that the remaining row keeps its saved fields.
            Assert.Equal(143, left[0].Port);
        }

        [Fact]
        public void ProviderDetection_KnowsGmailYahooAndMicrosoft365Domains()
        {
            Assert.Equal("imap.gmail.com", ProviderAutoDetect.DetectFromEmail("someone@gmail.com").ImapHost);
            // A country domain of Yahoo and a tenant subdomain of onmicrosoft.com are both
            // recognised, not only the base domains; an unknown domain yields null.
            Assert.Equal("imap.mail.yahoo.com", ProviderAutoDetect.DetectFromEmail("someone@yahoo.co.uk").ImapHost);
            Assert.Equal("outlook.office365.com", ProviderAutoDetect.DetectFromEmail("someone@contoso.onmicrosoft.com").ImapHost);
            Assert.Null(ProviderAutoDetect.DetectFromEmail("someone@example.test"));
        }

        [Fact]
        public void CredentialStore_SavesLoadsDeletesAndRefusesEmptyId()
        {
            // A new ID per run keeps entries left from an earlier run from affecting the load and
            // delete checks.
            string id = "cred-" + Guid.NewGuid().ToString("N") + "@example.test";

            Assert.True(CredentialStore.SavePassword(id, "app-password 123").IsSuccess);
            var loaded = CredentialStore.LoadPassword(id);
            Assert.True(loaded.IsSuccess, loaded.ErrorMessage);
            Assert.Equal("app-password 123", loaded.Value);

            Assert.True(CredentialStore.DeletePassword(id).IsSuccess);
            // After deletion, loading reports a failure and does not return an empty password.
            Assert.True(CredentialStore.LoadPassword(id).IsFailure);

            // An ID that holds only whitespace is rejected with a fixed message.
            var refused = CredentialStore.SavePassword(" ", "x");
            Assert.True(refused.IsFailure);
            Assert.Equal("Account ID is required.", refused.ErrorMessage);
        }
    }
}
