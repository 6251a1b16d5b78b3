// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. Compiled only into non-Windows builds; Windows
// builds reference the real package. It really encrypts: AES-256-CBC with an HMAC-SHA256 tag,
// under a random key kept in a per-user key file (readable by that user only), mixed with the
// caller's entropy.
using System.IO;

namespace System.Security.Cryptography
{
    internal enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    internal static class ProtectedData
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// The scope argument is ignored, so LocalMachine uses the same per-user key as
        /// CurrentUser. Windows DPAPI, by contrast, lets any account on the machine unprotect
        /// LocalMachine data.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (userData == null) throw new ArgumentNullException(nameof(userData));
            DeriveKeys(optionalEntropy, out byte[] encKey, out byte[] macKey);
            using var aes = Aes.Create();
            aes.Key = encKey;
            aes.GenerateIV();
            byte[] cipher = aes.EncryptCbc(userData, aes.IV);
            byte[] body = new byte[aes.IV.Length + cipher.Length];
            Buffer.BlockCopy(aes.IV, 0, body, 0, aes.IV.Length);
            Buffer.BlockCopy(cipher, 0, body, aes.IV.Length, cipher.Length);
            byte[] tag = HMACSHA256.HashData(macKey, body);
            byte[] result = new byte[body.Length + tag.Length];
            Buffer.BlockCopy(body, 0, result, 0, body.Length);
            Buffer.BlockCopy(tag, 0, result, body.Length, tag.Length);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData == null) throw new ArgumentNullException(nameof(encryptedData));
            if (encryptedData.Length < 16 + 16 + 32)
                throw new CryptographicException("The data is not valid protected data.");
            DeriveKeys(optionalEntropy, out byte[] encKey, out byte[] macKey);
            int bodyLength = encryptedData.Length - 32;
            byte[] expected = HMACSHA256.HashData(macKey, encryptedData.AsSpan(0, bodyLength));
            if (!CryptographicOperations.FixedTimeEquals(expected, encryptedData.AsSpan(bodyLength)))
                throw new CryptographicException("The data is invalid or was protected for another user or entropy.");
            using var aes = Aes.Create();
            aes.Key = encKey;
            return aes.DecryptCbc(encryptedData.AsSpan(16, bodyLength - 16), encryptedData.AsSpan(0, 16));
        }

        private static void DeriveKeys(byte[] entropy, out byte[] encKey, out byte[] macKey)
        {
            byte[] master = LoadOrCreateUserKey();
            byte[] salt = entropy ?? Array.Empty<byte>();
            encKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, salt, Text.Encoding.ASCII.GetBytes("enc"));
            macKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, master, 32, salt, Text.Encoding.ASCII.GetBytes("mac"));
        }

        private static byte[] LoadOrCreateUserKey()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gmailbackuptool");
            string path = Path.Combine(folder, "dpapi.key");
            lock (Sync)
            {
                if (File.Exists(path))
                    return File.ReadAllBytes(path);
                Directory.CreateDirectory(folder);
                byte[] key = RandomNumberGenerator.GetBytes(32);
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temp, key);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                try { File.Move(temp, path); }
                catch (IOException) { File.Delete(temp); }
                return File.ReadAllBytes(path);
            }
        }
    }
}
