/*
 * Writes and reads one account's cache of downloaded messages. SaveEmlAsync compresses, then
 * encrypts, writes the result to a temporary file and moves it into place, returning the path and
 * the SHA-256 of the bytes as stored on disk. ReadEmlAsync reverses those steps from the file's
 * extensions, decrypting before decompressing. VerifyIntegrityAsync hashes the stored bytes again,
 * so it checks against SaveEmlAsync's hash rather than the raw message. The AES key is created
 * once per key folder under a static lock shared by all instances, and failed UIDs go to one
 * static background writer.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;

namespace GmailBackupTool.Storage
{
    /// <summary>
    /// The account's cache of downloaded messages: one sub-folder per IMAP folder under
    /// &lt;destination&gt;/&lt;account&gt;/.backup/Emails, one file per message, optionally gzip-compressed
    /// (.gz) and AES-encrypted (.enc) with a key kept under the key storage path.
    /// </summary>
    public class StorageService
    {
        /// <summary>
        /// Extensions stack in processing order, so a message that is both compressed and encrypted
        /// ends in ".eml.gz.enc"; ReadEmlAsync relies on that order.
        /// </summary>
        private const string EmlExtension        = ".eml";
        private const string CompressedExtension = ".gz";
        private const string EncryptedExtension  = ".enc";
        private const string KeyFileName         = "eml_cache.key";

        /// <summary>
        /// DPAPI needs the same entropy bytes to unprotect the key file that it used to protect it.
        /// </summary>
        private static readonly byte[] KeyEntropy = System.Text.Encoding.UTF8.GetBytes("GmailBackupTool_EmlCacheKey");
        /// <summary>
        /// A single lock across all instances, so two saves cannot both find the key missing and
        /// write different keys.
        /// </summary>
        private static readonly object KeySync = new object();
        /// <summary>
        /// Static, so failed UIDs from every StorageService instance go into one queue.
        /// </summary>
        private static readonly FailedUidBackgroundWriter FailedUids = new FailedUidBackgroundWriter();

        private readonly string _destinationPath;
        private readonly bool _useCompression;
        private readonly bool _useEncryption;
        private readonly string _encryptionKeyStoragePath;

        public StorageService(string destinationPath, bool useCompression, bool useEncryption, string encryptionKeyStoragePath)
        {
            // A null destination becomes empty, so paths are built relative to the current
            // directory.
            _destinationPath          = destinationPath ?? string.Empty;
            _useCompression           = useCompression;
            _useEncryption            = useEncryption;
            _encryptionKeyStoragePath = encryptionKeyStoragePath;
        }

        public string GetEmailsRoot(string accountId) =>
            AccountFolderNaming.ResolveEmailsRoot(AccountFolderNaming.ResolveAccountRoot(_destinationPath, accountId));

        public async Task<Result<(string FilePath, string FileHash)>> SaveEmlAsync(
            string accountId, string folderFullPath, uint uid, DateTime dateSent, byte[] emlBytes, CancellationToken token)
        {
            // Null or empty messages are refused before anything touches the disk.
            if (emlBytes == null || emlBytes.Length == 0)
                return Result<(string, string)>.Fail($"Message UID {uid} is empty.");

            string tempPath = null;
            try
            {
                // The IMAP folder path is sanitised into a single directory name under the
                // account's Emails root.
                string folder = Path.Combine(GetEmailsRoot(accountId), AccountFolderNaming.SanitisePathSegment(folderFullPath));
                Directory.CreateDirectory(folder);

                byte[] content = emlBytes;
                string extension = EmlExtension;
                if (_useCompression)
                {
                    // Compression comes before encryption because ciphertext barely compresses.
                    content = Compress(content);
                    extension += CompressedExtension;
                }
                if (_useEncryption)
                {
                    content = Encrypt(content, LoadOrCreateKey());
                    extension += EncryptedExtension;
                }

                // Named from the sent time as given (yyyyMMdd_HHmmss) and the UID; for example,
                // UID 42 with compression only gives "<stamp>_42.eml.gz", and saving the same
                // message again overwrites that file.
                string filePath = Path.Combine(folder, $"{dateSent:yyyyMMdd_HHmmss}_{uid}{extension}");
                // Writing to a uniquely named temp file and then moving it means the final name
                // never holds a partly written file; a failed or cancelled write leaves only the
                // temp file, which the finally block removes.
                tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                await File.WriteAllBytesAsync(tempPath, content, token).ConfigureAwait(false);
                File.Move(tempPath, filePath, overwrite: true);
                // Cleared after the move so the finally block does not try to delete a file that
                // is already gone.
                tempPath = null;

                // The hash covers the stored bytes after compression and encryption, in 64
                // lowercase hex characters.
                return Result<(string, string)>.Ok((filePath, HashHex(content)));
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates; every other error is logged and returned as a failed
                // Result.
                throw;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Saving message UID {uid} failed.", ex);
                return Result<(string, string)>.Fail($"Could not save message UID {uid}: {ex.Message}");
            }
            finally
            {
                if (tempPath != null)
                    try { File.Delete(tempPath); } catch { }
            }
        }

        /// <summary>
        /// A plain ".eml" comes back as read; with ".enc" the file is decrypted, then the name
        /// without ".enc" decides whether to decompress.
        /// </summary>
        public async Task<Result<byte[]>> ReadEmlAsync(string path, CancellationToken token)
        {
            try
            {
                byte[] content = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
                string name = path;
                if (name.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase))
                {
                    content = Decrypt(content, LoadOrCreateKey());
                    name = name.Substring(0, name.Length - EncryptedExtension.Length);
                }
                if (name.EndsWith(CompressedExtension, StringComparison.OrdinalIgnoreCase))
                    content = Decompress(content);
                return Result<byte[]>.Ok(content);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Read, decryption and decompression errors all end up here as a failed Result
                // naming only the file.
                return Result<byte[]>.Fail($"Could not read {Path.GetFileName(path)}: {ex.Message}");
            }
        }

        /// <summary>
        /// Any read error returns false and only cancellation throws; the hex comparison ignores
        /// case.
        /// </summary>
        public async Task<bool> VerifyIntegrityAsync(string path, string expectedHash, CancellationToken token)
        {
            try
            {
                byte[] content = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
                return string.Equals(HashHex(content), expectedHash, StringComparison.OrdinalIgnoreCase);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Queued on the shared background writer, so the call returns before anything is written.
        /// </summary>
        public void RecordFailedUid(string jobId, uint uid, string reason) =>
            FailedUids.Enqueue(_destinationPath, jobId, uid, reason);

        /// <summary>
        /// Removes the account's whole backup cache folder recursively; a missing folder counts as
        /// success.
        /// </summary>
        public Result DeleteInternalBackupCache(string accountId)
        {
            string cacheRoot = Path.Combine(
                AccountFolderNaming.ResolveAccountRoot(_destinationPath, accountId),
                AccountFolderNaming.BackupCacheFolderName);
            try
            {
                if (Directory.Exists(cacheRoot))
                    Directory.Delete(cacheRoot, recursive: true);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail("Could not delete the backup cache: " + ex.Message);
            }
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private static string HashHex(byte[] content) => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

        private static byte[] Compress(byte[] data)
        {
            using var output = new MemoryStream();
            // The gzip stream is disposed before ToArray so its final block and footer are flushed
            // into the output.
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
                gzip.Write(data, 0, data.Length);
            return output.ToArray();
        }

        private static byte[] Decompress(byte[] data)
        {
            using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }

        /// <summary>
        /// Each call uses a fresh random IV, stored in front of the ciphertext as IV then CBC data
        /// with PKCS7 padding; for example, 100 input bytes produce 16 + 112 = 128 bytes.
        /// </summary>
        private static byte[] Encrypt(byte[] data, byte[] key)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            byte[] cipher = aes.EncryptCbc(data, aes.IV);
            byte[] result = new byte[aes.IV.Length + cipher.Length];
            Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
            Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
            return result;
        }

        private static byte[] Decrypt(byte[] data, byte[] key)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            // Takes the first 16 bytes as the IV and the rest as ciphertext, matching the layout
            // Encrypt writes.
            return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
        }

        /// <summary>The cache's AES key, kept DPAPI-protected under the key storage path.</summary>
        private byte[] LoadOrCreateKey()
        {
            // A blank key path falls back to the application's default key folder.
            string folder = string.IsNullOrWhiteSpace(_encryptionKeyStoragePath)
                ? Common.Models.AppSettings.DefaultEncryptionKeyStoragePath
                : _encryptionKeyStoragePath;
            string keyPath = Path.Combine(folder, KeyFileName);
            // The existence check and the creation sit inside one lock so they happen together.
            lock (KeySync)
            {
                if (!File.Exists(keyPath))
                {
                    Directory.CreateDirectory(folder);
                    // 32 random bytes give an AES-256 key.
                    byte[] key = RandomNumberGenerator.GetBytes(32);
                    // CurrentUser scope means only the same Windows user can unprotect the file;
                    // the new key is returned directly rather than read back.
                    File.WriteAllBytes(keyPath, ProtectedData.Protect(key, KeyEntropy, DataProtectionScope.CurrentUser));
                    return key;
                }
                return ProtectedData.Unprotect(File.ReadAllBytes(keyPath), KeyEntropy, DataProtectionScope.CurrentUser);
            }
        }
    }
}
