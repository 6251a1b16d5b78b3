/*
 * Manages the app's license. It activates a key against a license server, keeps the resulting
 * LicenseInfo in a DPAPI-encrypted file under the config folder, reloads that file at startup, and
 * on deactivation notifies the server and erases the file. One in-memory copy, _cachedLicense, is
 * shared by every member. It is filled only by LoadLocalLicenseAsync or ActivateAsync, so
 * IsActivated stays false until one of them has succeeded. The class also tracks a local 14-day
 * trial from a start time kept in trial.dat. A machine id, hashed from WMI hardware values, is
 * sent with both activation and deactivation requests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;
using GmailBackupTool.Common.Models;
using Newtonsoft.Json;

namespace GmailBackupTool.Core.Services
{
    public class LicenseService
    {
        // ── Server configuration ──────────────────────────────────────────────
        private const string ActivationEndpoint   = "https://yourserver.com/api/activate";
        /// <summary>
        /// Both endpoint constants go through ServiceEndpoints.LicenseServer before each request
        /// rather than being used directly.
        /// </summary>
        private const string DeactivationEndpoint = "https://yourserver.com/api/deactivate";

        // ── Local license file ────────────────────────────────────────────────
        private const string LicenseFileName = "license.dat";
        /// <summary>
        /// The same entropy bytes must be passed to Protect and Unprotect. Changing them makes
        /// existing license files undecryptable, and those files then load as unactivated.
        /// </summary>
        private static readonly byte[] _entropy =
            Encoding.UTF8.GetBytes("GmailBackupTool_License_DPAPI_2026");

        private LicenseInfo _cachedLicense;

        // ── Public API ────────────────────────────────────────────────────────

        /// <summary>
        /// Loads license from local file on app startup.
        /// Returns null if no valid license found locally.
        /// </summary>
        public async Task<LicenseInfo> LoadLocalLicenseAsync()
        {
            // Once a license is cached, later calls skip the disk, so file changes go unnoticed
            // until DeactivateAsync clears the cache. A null cache rereads the file on every call.
            if (_cachedLicense != null)
                return _cachedLicense;

            // File reading, DPAPI and JSON parsing are synchronous, so they run on the thread pool
            // to keep the caller's thread free.
            await Task.Run(() =>
            {
                try
                {
                    string path = GetLicensePath();
                    if (!File.Exists(path)) return;

                    byte[] encrypted = File.ReadAllBytes(path);
                    // CurrentUser scope means only the same Windows user can decrypt the file. A
                    // copied or altered file throws and is caught below as unactivated.
                    byte[] decrypted = ProtectedData.Unprotect(
                        encrypted, _entropy, DataProtectionScope.CurrentUser);

                    string json = Encoding.UTF8.GetString(decrypted);
                    // Only the decrypted byte array is cleared; the json string built from it
                    // stays in memory until collected.
                    Array.Clear(decrypted, 0, decrypted.Length); // Zero-out plaintext

                    var license = JsonConvert.DeserializeObject<LicenseInfo>(json);
                    // A license whose IsValid is false is ignored, so the method returns null just
                    // as it does for a missing file.
                    if (license != null && license.IsValid)
                        _cachedLicense = license;
                }
                catch
                {
                    // File missing, corrupt, or tampered — treat as unactivated
                }
            }).ConfigureAwait(false);

            return _cachedLicense;
        }

        /// <summary>
        /// Calls activation server. On success, saves license locally encrypted.
        /// </summary>
        public async Task<Result<LicenseInfo>> ActivateAsync(
            string licenseKey,
            CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return Result<LicenseInfo>.Fail("License key is required.");

            // Trimming removes pasted surrounding whitespace before the key is sent and stored.
            licenseKey = licenseKey.Trim();

            try
            {
                var request = new ActivationRequest
                {
                    Key       = licenseKey,
                    MachineId = GetMachineId(),
                    AppVersion = "3.0"
                };

                string requestJson = JsonConvert.SerializeObject(request);
                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                using (var client = CreateHttpClient())
                {
                    // The HTTP status code is not checked. The body is parsed whatever the status,
                    // and only its Valid flag decides success.
                    var response = await client
                        .PostAsync(ServiceEndpoints.LicenseServer(ActivationEndpoint), content, token)
                        .ConfigureAwait(false);

                    string body = await response.Content
                        .ReadAsStringAsync().ConfigureAwait(false);

                    ActivationResponse serverResponse;
                    try
                    {
                        serverResponse = JsonConvert.DeserializeObject<ActivationResponse>(body);
                    }
                    catch
                    {
                        // A body that is not valid JSON for ActivationResponse gives this fixed
                        // message instead of the parser's error.
                        return Result<LicenseInfo>.Fail(
                            "Invalid response from activation server.");
                    }

                    // The server's own Message is shown when there is one; otherwise a generic
                    // prompt to check the key is shown.
                    if (serverResponse == null || !serverResponse.Valid)
                        return Result<LicenseInfo>.Fail(
                            serverResponse?.Message ?? "Activation failed. Please check your license key.");

                    // The machine id is computed again rather than reused from the request. A
                    // missing Plan becomes "Standard", and a missing or unparseable expiry leaves
                    // ExpiresAt null.
                    var license = new LicenseInfo
                    {
                        LicenseKey    = licenseKey,
                        CustomerEmail = serverResponse.CustomerEmail,
                        CustomerName  = serverResponse.CustomerName,
                        Plan          = serverResponse.Plan ?? "Standard",
                        ActivatedAt   = DateTime.UtcNow,
                        MachineId     = GetMachineId(),
                        AppVersion    = "3.0",
                        IsActive      = true,
                        ExpiresAt     = ParseExpiry(serverResponse.ExpiresAt)
                    };

                    // If saving fails, activation fails and the cache stays unchanged, even though
                    // the server has already accepted the key.
                    var saveResult = SaveLocalLicense(license);
                    if (saveResult.IsFailure)
                        return Result<LicenseInfo>.Fail(saveResult.ErrorMessage);

                    _cachedLicense = license;
                    return Result<LicenseInfo>.Ok(license);
                }
            }
            catch (OperationCanceledException)
            {
                // HttpClient reports its 30-second timeout as a TaskCanceledException, which
                // derives from OperationCanceledException, so a timeout also produces this
                // "cancelled" message.
                return Result<LicenseInfo>.Fail("Activation was cancelled.");
            }
            catch (HttpRequestException ex)
            {
                return Result<LicenseInfo>.Fail(
                    "Could not reach activation server.\n" +
                    "Please check your internet connection.\n\n" +
                    "Details: " + ex.Message);
            }
            catch (Exception ex)
            {
                return Result<LicenseInfo>.Fail("Activation error: " + ex.Message);
            }
        }

        /// <summary>
        /// Deactivates license: notifies server (best-effort) then removes local file.
        /// Even if the server call fails, local license is always removed.
        /// </summary>
        public async Task<Result> DeactivateAsync(CancellationToken token = default)
        {
            // Loading from disk when nothing is cached lets deactivation work right after startup,
            // before anything else has loaded the license.
            var current = await LoadLocalLicenseAsync().ConfigureAwait(false);
            if (current == null)
                return Result.Fail("No active license found.");

            // Notify server (best-effort — do not fail if server is unreachable)
            try
            {
                // The server's response is neither read nor checked; only exceptions from the post
                // are swallowed.
                string requestJson = JsonConvert.SerializeObject(new
                {
                    key       = current.LicenseKey,
                    machineId = GetMachineId()
                });
                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");

                using (var client = CreateHttpClient())
                {
                    await client.PostAsync(ServiceEndpoints.LicenseServer(DeactivationEndpoint), content, token)
                        .ConfigureAwait(false);
                }
            }
            catch { /* Best-effort — continue with local removal */ }

            // The local file and the cache are cleared whether or not the server call succeeded.
            DeleteLocalLicense();
            _cachedLicense = null;
            return Result.Ok();
        }

        /// <summary>True if a valid activated license is loaded in memory.</summary>
        public bool IsActivated => _cachedLicense?.IsValid == true;

        /// <summary>The current in-memory license, or null if not activated.</summary>
        public LicenseInfo CurrentLicense => _cachedLicense;

        // ── Trial ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Returns true if user is still within their 14-day trial period.
        /// Does not check server — purely local.
        /// </summary>
        public bool IsTrialAllowed()
        {
            // An activated license counts as an allowed trial, so callers can use this single
            // check.
            if (IsActivated) return true;

            try
            {
                string path    = Path.Combine(AppSettings.ConfigFolder, "trial.dat");
                // The first call stores the current UTC time in the round-trip "o" format. Later
                // calls parse it with RoundtripKind, which keeps the stored UTC kind so the
                // subtraction below is UTC against UTC.
                DateTime start = File.Exists(path)
                    ? DateTime.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    : DateTime.UtcNow;

                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(AppSettings.ConfigFolder);
                    File.WriteAllText(path, start.ToString("o"));
                }

                // The comparison is inclusive and uses fractional days: 14.0 elapsed days is still
                // allowed, 14.2 is not.
                return (DateTime.UtcNow - start).TotalDays <= 14.0;
            }
            catch
            {
                // Any read, parse or write error counts as still within the trial.
                return true; // Fail open — never block user due to file read error
            }
        }

        /// <summary>Returns days remaining in trial, or 14 if file doesn't exist yet.</summary>
        public int TrialDaysRemaining()
        {
            try
            {
                string path = Path.Combine(AppSettings.ConfigFolder, "trial.dat");
                // Unlike IsTrialAllowed, this method never creates the trial file.
                if (!File.Exists(path)) return 14;
                DateTime start = DateTime.Parse(File.ReadAllText(path), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                double elapsed = (DateTime.UtcNow - start).TotalDays;
                // Elapsed days are truncated before subtracting, so 3.9 days gives 11 and 20 days
                // is clamped to 0.
                return Math.Max(0, 14 - (int)elapsed);
            }
            catch
            {
                return 14;
            }
        }

        // ── Local license file helpers ────────────────────────────────────────

        private static Result SaveLocalLicense(LicenseInfo license)
        {
            try
            {
                // The config folder is created first so the first save on a new install does not
                // fail on a missing directory.
                Directory.CreateDirectory(AppSettings.ConfigFolder);
                string json      = JsonConvert.SerializeObject(license);
                byte[] plain     = Encoding.UTF8.GetBytes(json);
                byte[] encrypted = ProtectedData.Protect(
                    plain, _entropy, DataProtectionScope.CurrentUser);

                // The plaintext bytes are cleared after encryption, and any existing license file
                // is then overwritten.
                Array.Clear(plain, 0, plain.Length);
                File.WriteAllBytes(GetLicensePath(), encrypted);
                return Result.Ok();
            }
            catch (Exception ex)
            {
                return Result.Fail("Failed to save license: " + ex.Message);
            }
        }

        /// <summary>
        /// Overwrite with zeros then delete.
        /// </summary>
        private static void DeleteLocalLicense()
        {
            try
            {
                string path = GetLicensePath();
                if (!File.Exists(path)) return;

                // The file is overwritten with as many zero bytes as it held before it is deleted.
                // Errors are swallowed because DeactivateAsync clears the cache regardless.
                long fileSize = new FileInfo(path).Length;
                File.WriteAllBytes(path, new byte[fileSize]);
                File.Delete(path);
            }
            catch
            {
                // Silent fail — user is already deactivated in-memory
            }
        }

        private static string GetLicensePath() =>
            Path.Combine(AppSettings.ConfigFolder, LicenseFileName);

        // ── Machine fingerprint ───────────────────────────────────────────────

        /// <summary>
        /// Generates a stable machine fingerprint.
        /// Uses CPU ID + Baseboard serial + OS InstallDate via WMI,
        /// hashed with SHA256 to produce a 32-char hex string.
        /// Same machine always produces the same ID.
        /// </summary>
        public static string GetMachineId()
        {
            try
            {
                // The three WMI values are joined with no separator, and any unavailable value
                // adds an empty string. A change in any of them changes the resulting id.
                var sb = new StringBuilder();
                sb.Append(GetWmiValue("Win32_Processor",      "ProcessorId"));
                sb.Append(GetWmiValue("Win32_BaseBoard",      "SerialNumber"));
                sb.Append(GetWmiValue("Win32_OperatingSystem","InstallDate"));

                // Only when all three lookups return nothing is the machine name used instead.
                if (sb.Length == 0)
                    sb.Append(Environment.MachineName); // Safe fallback

                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(
                        Encoding.UTF8.GetBytes(sb.ToString()));
                    var hex = new StringBuilder(32);
                    // Only the first 16 of SHA256's 32 bytes are used, giving 32 lowercase hex
                    // characters.
                    for (int i = 0; i < 16; i++)
                        hex.Append(hash[i].ToString("x2"));
                    return hex.ToString();
                }
            }
            catch
            {
                // Ultimate fallback — machine name only
                using (var sha = SHA256.Create())
                {
                    // If WMI or hashing throws, the id is the machine name hashed and truncated
                    // the same way, so both paths return 32 hex characters.
                    byte[] hash = sha.ComputeHash(
                        Encoding.UTF8.GetBytes(Environment.MachineName));
                    var hex = new StringBuilder(32);
                    for (int i = 0; i < 16; i++)
                        hex.Append(hash[i].ToString("x2"));
                    return hex.ToString();
                }
            }
        }

        private static string GetWmiValue(string wmiClass, string property)
        {
            try
            {
                // The class and property names are placed straight into a WQL query string; each
                // caller passes constant names.
                using (var searcher = new ManagementObjectSearcher(
                    $"SELECT {property} FROM {wmiClass}"))
                {
                    // The first instance with a non-blank value is returned. The two placeholder
                    // strings are skipped so they do not end up in the id.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string val = mo[property]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(val) &&
                            val != "To Be Filled By O.E.M." &&
                            val != "Default string")
                            return val;
                    }
                }
            }
            catch { }
            // An empty string is returned when the query fails or finds no usable value.
            return string.Empty;
        }

        private static DateTime? ParseExpiry(string expiresAt)
        {
            if (string.IsNullOrWhiteSpace(expiresAt)) return null;
            // TryParse uses the current culture. ToUniversalTime treats a value without an offset
            // as local time, while text that fails to parse returns null just like missing text.
            if (DateTime.TryParse(expiresAt, out var dt)) return dt.ToUniversalTime();
            return null;
        }

        /// <summary>
        /// Each call creates a new client with a 30-second timeout and a fixed User-Agent; the
        /// callers dispose it with using.
        /// </summary>
        private static HttpClient CreateHttpClient() =>
            new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30),
                DefaultRequestHeaders =
                {
                    { "User-Agent", "GmailBackupTool/3.0" }
                }
            };
    }

    internal class LicenseServerConfig
    {
        public LicenseServerConfig()
        {
        }
    }
}
