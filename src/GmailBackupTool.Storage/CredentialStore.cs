/*
 * Persists one password per account as a file under the tokens folder, encrypted with DPAPI for
 * the current Windows user. Save validates input, makes sure the folder exists, encrypts the UTF-8
 * bytes with a fixed entropy value and writes the file. Load reverses those steps, Delete
 * zero-fills and then removes the file, and HasPassword only tests whether the file exists. Every
 * operation builds its path through GetCredPath, so one account ID always maps to the same
 * sanitised file name, and errors come back as Result values instead of exceptions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;

namespace GmailBackupTool.Storage
{
    /// <summary>
    /// Encrypts and stores account passwords as {accountId}.cred files in the tokens folder
    /// using Windows DPAPI (ProtectedData with DataProtectionScope.CurrentUser).
    /// Pure Windows BCL — no external dependencies, no account needed.
    /// Encrypted credentials are tied to the Windows user account that created them.
    /// </summary>
    public static class CredentialStore
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; the two must match, so changing
        /// these bytes makes every existing .cred file fail to decrypt with a
        /// CryptographicException.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("GmailBackupTool_v3_DPAPI_Salt_2026");

        // ── Save ─────────────────────────────────────────────────────────────

        public static Result SavePassword(string accountId, string password)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return Result.Fail("Account ID is required.");

            // Only null or empty is rejected here; a whitespace-only password is encrypted and
            // stored like any other.
            if (string.IsNullOrEmpty(password))
                return Result.Fail("Password cannot be empty.");

            try
            {
                // WriteAllBytes does not create missing directories, so the folder has to exist
                // before the write.
                EnsureTokensFolder();

                byte[] plainBytes  = Encoding.UTF8.GetBytes(password);
                byte[] cipherBytes = ProtectedData.Protect(plainBytes, _entropy, DataProtectionScope.CurrentUser);
                // WriteAllBytes replaces any existing file, so saving again for the same account
                // overwrites the previous credential.
                File.WriteAllBytes(GetCredPath(accountId), cipherBytes);

                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail($"Failed to save credential: {ex.Message}");
            }
        }

        // ── Load ─────────────────────────────────────────────────────────────

        public static Result<string> LoadPassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return Result<string>.Fail("Account ID is required.");

            string credPath = GetCredPath(accountId);
            // A missing file is reported as a failure rather than as an empty success; HasPassword
            // lets callers test for it first.
            if (!File.Exists(credPath))
                return Result<string>.Fail($"No saved credential found for account: {accountId}");

            try
            {
                byte[] cipherBytes = File.ReadAllBytes(credPath);
                // Throws CryptographicException when the blob was made under another user, was
                // altered, or used different entropy; that case is caught separately below to give
                // a clearer message.
                byte[] plainBytes  = ProtectedData.Unprotect(cipherBytes, _entropy, DataProtectionScope.CurrentUser);
                string password    = Encoding.UTF8.GetString(plainBytes);

                // Zero out the byte array for extra security
                Array.Clear(plainBytes, 0, plainBytes.Length);

                return Result<string>.Ok(password);
            }
            catch (CryptographicException ex)
            {
                return Result<string>.Fail(
                    "Could not decrypt credential. This may happen if the credential was " +
                    "saved under a different Windows user. Details: " + ex.Message);
            }
            catch (Exception ex)
            {
                return Result<string>.Fail($"Failed to load credential: {ex.Message}");
            }
        }

        // ── Delete ───────────────────────────────────────────────────────────

        public static Result DeletePassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
                return Result.Fail("Account ID is required.");

            string credPath = GetCredPath(accountId);
            // Deleting an account that has no file succeeds, so repeated deletes give the same
            // result.
            if (!File.Exists(credPath))
                return Result.Ok(); // Already gone — not an error

            try
            {
                // Overwrite the file with zeros before deletion (best-effort secure erase)
                long fileSize = new FileInfo(credPath).Length;
                // A zero-length file has nothing to overwrite, but it is still deleted below.
                if (fileSize > 0)
                {
                    // The buffer matches the file length, so the whole ciphertext is overwritten
                    // in place before removal; if the delete then fails, a zero-filled file
                    // remains and Load will fail to decrypt it.
                    byte[] zeros = new byte[fileSize];
                    File.WriteAllBytes(credPath, zeros);
                }
                File.Delete(credPath);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail($"Failed to delete credential: {ex.Message}");
            }
        }

        // ── Check exists ─────────────────────────────────────────────────────

        public static bool HasPassword(string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) return false;
            // Shows only that a file exists, not that it can be decrypted by the current user.
            return File.Exists(GetCredPath(accountId));
        }

        // ── Private helpers ───────────────────────────────────────────────────

        private static string GetCredPath(string accountId)
            => Path.Combine(AppSettings.TokensFolder, SanitiseId(accountId) + ".cred");

        private static void EnsureTokensFolder()
        {
            string tokensFolder = AppSettings.TokensFolder;
            if (!Directory.Exists(tokensFolder))
                Directory.CreateDirectory(tokensFolder);
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with an underscore, so an ID
        /// such as "me/work" becomes the file "me_work.cred".
        /// </summary>
        private static string SanitiseId(string id)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                id = id.Replace(c, '_');
            return id;
        }
    }
}
