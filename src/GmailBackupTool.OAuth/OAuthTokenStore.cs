/*
 * Persists one OAuth token per account email as a file in a tokens folder, encrypted with Windows
 * DPAPI for the current Windows user. Save serialises the token to JSON, encrypts it and writes
 * it, and Load reverses those steps. Delete overwrites the file with zeros before removing it, and
 * Exists only checks for the file. All four reach the file through GetTokenPath, so one email
 * always maps to the same path. Save, Load and Delete report failures as Result values carrying a
 * message.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using Newtonsoft.Json;

namespace GmailBackupTool.OAuth
{
    public class OAuthTokenStore
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect. Data protected with one value can
        /// only be unprotected with the same value, so changing it makes existing token files
        /// unreadable and Load then fails with a decryption error.
        /// </summary>
        private static readonly byte[] Entropy =
            Encoding.UTF8.GetBytes("DPAPI_ENTROPY_PLACEHOLDER");

        private readonly string _tokensFolder;

        public OAuthTokenStore(string tokensFolder = null)
        {
            // A null argument falls back to the application-wide tokens folder.
            _tokensFolder = tokensFolder ?? AppSettings.TokensFolder;
        }

        public Result Save(string accountEmail, OAuthToken token)
        {
            if (string.IsNullOrWhiteSpace(accountEmail))
                return Result.Fail("Account email is required.");

            if (token == null)
                return Result.Fail("Token cannot be null.");

            byte[] plainBytes = null;
            try
            {
                EnsureFolder();

                // The token is stored as UTF-8 JSON. The byte array is cleared in finally on
                // success and failure alike, so this copy of the plaintext does not stay in
                // memory.
                plainBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(token));
                byte[] cipherBytes = ProtectedData.Protect(
                    plainBytes, Entropy, DataProtectionScope.CurrentUser);

                // WriteAllBytes replaces any existing file, so saving again for the same account
                // overwrites the previous token.
                File.WriteAllBytes(GetTokenPath(accountEmail), cipherBytes);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                AppLogger.Error("OAuthTokenStore.Save failed.", ex);
                return Result.Fail("Could not save OAuth token: " + ex.Message);
            }
            finally
            {
                if (plainBytes != null)
                    Array.Clear(plainBytes, 0, plainBytes.Length);
            }
        }

        public Result<OAuthToken> Load(string accountEmail)
        {
            if (string.IsNullOrWhiteSpace(accountEmail))
                return Result<OAuthToken>.Fail("Account email is required.");

            string path = GetTokenPath(accountEmail);

            // A missing file is reported as a failure without touching DPAPI, asking the user to
            // sign in first.
            if (!File.Exists(path))
                return Result<OAuthToken>.Fail(
                    "No stored sign-in found for " + accountEmail +
                    ". Please sign in with Google first.");

            byte[] plainBytes = null;
            try
            {
                byte[] cipherBytes = File.ReadAllBytes(path);
                // CurrentUser scope means only the same Windows user who saved the file can
                // decrypt it.
                plainBytes = ProtectedData.Unprotect(
                    cipherBytes, Entropy, DataProtectionScope.CurrentUser);

                string json = Encoding.UTF8.GetString(plainBytes);
                var token = JsonConvert.DeserializeObject<OAuthToken>(json);

                // Deserialisation yields null for JSON such as "null", which is treated as
                // corruption rather than a valid token.
                if (token == null)
                    return Result<OAuthToken>.Fail(
                        "Stored token is empty or corrupted.");

                return Result<OAuthToken>.Ok(token);
            }
            catch (CryptographicException ex)
            {
                // Decryption failures are returned without logging, with a message pointing to a
                // different Windows user as a likely cause.
                return Result<OAuthToken>.Fail(
                    "Could not decrypt the stored sign-in token. " +
                    "This can happen if the token was saved under a different Windows " +
                    "user account. Please sign in again. (" + ex.Message + ")");
            }
            catch (Exception ex)
            {
                AppLogger.Error("OAuthTokenStore.Load failed.", ex);
                return Result<OAuthToken>.Fail(
                    "Could not load OAuth token: " + ex.Message);
            }
            finally
            {
                if (plainBytes != null)
                    Array.Clear(plainBytes, 0, plainBytes.Length);
            }
        }

        public Result Delete(string accountEmail)
        {
            if (string.IsNullOrWhiteSpace(accountEmail))
                return Result.Fail("Account email is required.");

            string path = GetTokenPath(accountEmail);
            // Deleting a token that does not exist counts as success, so repeat deletes are
            // harmless.
            if (!File.Exists(path))
                return Result.Ok();

            try
            {
                // The file is first overwritten with zeros of the same length, so the ciphertext
                // is not left on disk in place; an empty file skips this step.
                long len = new FileInfo(path).Length;
                if (len > 0)
                    File.WriteAllBytes(path, new byte[len]);
                File.Delete(path);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                AppLogger.Error("OAuthTokenStore.Delete failed.", ex);
                return Result.Fail("Could not delete OAuth token: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false for a blank email without touching the disk; it does not check that the
        /// file can be decrypted.
        /// </summary>
        public bool Exists(string accountEmail) =>
            !string.IsNullOrWhiteSpace(accountEmail) &&
            File.Exists(GetTokenPath(accountEmail));

        private string GetTokenPath(string accountEmail) =>
            Path.Combine(_tokensFolder, SanitiseFileName(accountEmail) + ".oauth");

        private void EnsureFolder()
        {
            if (!Directory.Exists(_tokensFolder))
                Directory.CreateDirectory(_tokensFolder);
        }

        /// <summary>
        /// Replaces each character invalid in file names with '_'; '@' and '.' are valid, so
        /// ordinary emails pass through unchanged. An empty name becomes "_".
        /// </summary>
        private static string SanitiseFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "_";
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }
}
