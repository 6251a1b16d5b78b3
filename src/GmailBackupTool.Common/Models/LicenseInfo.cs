/*
 * Holds an activated license and derives its status text, alongside the request and response
 * shapes of the activation API. A license is valid while active and either without an expiry or
 * expiring in the future, compared in UTC. A null expiry means lifetime.
 */
using System;

namespace GmailBackupTool.Common.Models
{
    public class LicenseInfo
    {
        public string LicenseKey { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerName { get; set; }
        public string Plan { get; set; }                    // Personal / Business / Lifetime
        public DateTime? ExpiresAt { get; set; }
        public DateTime ActivatedAt { get; set; } = DateTime.UtcNow;
        public bool IsActive { get; set; } = true;
        public string MachineId { get; set; }
        public string AppVersion { get; set; }

        // ── Expiry ──────────────────────────────────────────────────────
        public bool IsValid =>
            IsActive && (ExpiresAt == null || ExpiresAt > DateTime.UtcNow);

        /// <summary>
        /// Expiring soon means within 30 days, and only while still valid.
        /// </summary>
        public bool IsExpiringSoon =>
            IsValid && ExpiresAt.HasValue &&
            (ExpiresAt.Value - DateTime.UtcNow).TotalDays <= 30;

        /// <summary>
        /// Truncated to whole days and floored at zero, e.g. 10.8 days left gives 10.
        /// </summary>
        public int DaysRemaining =>
            ExpiresAt.HasValue
                ? Math.Max(0, (int)(ExpiresAt.Value - DateTime.UtcNow).TotalDays)
                : -1;  // -1 = lifetime, never expires

        /// <summary>
        /// The checks run in order, so a null expiry reads "Lifetime License" even when IsActive is
        /// false, and an expired license never reaches the countdown.
        /// </summary>
        public string ExpiryDisplay =>
            ExpiresAt == null ? "Lifetime License" :
            !IsValid ? "Expired" :
            IsExpiringSoon ? $"Expires in {DaysRemaining} days" :
            $"Valid until {ExpiresAt:dd MMM yyyy}";

        // ── Plan display ─────────────────────────────────────────────────
        public string PlanDisplay =>
            !string.IsNullOrWhiteSpace(Plan) ? Plan : "Standard";

        // ── Masked key for display  ──────────────────────────────────────
        public string MaskedKey
        {
            get
            {
                if (string.IsNullOrWhiteSpace(LicenseKey)) return "—";
                // Keeps only the text after the last dash, e.g. "AAAA-BBBB-1234" shows as
                // "****-****-****-1234". A key without a dash is appended whole.
                var parts = LicenseKey.Split('-');
                if (parts.Length < 2) return "****-****-****-" + LicenseKey;
                return "****-****-****-" + parts[parts.Length - 1];
            }
        }
    }

    /// <summary>Server response from the activation API.</summary>
    public class ActivationResponse
    {
        public bool Valid { get; set; }
        public string Message { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerName { get; set; }
        public string Plan { get; set; }
        public string ExpiresAt { get; set; }   // ISO string or null for lifetime
    }

    /// <summary>Request payload sent to the activation API.</summary>
    public class ActivationRequest
    {
        public string Key { get; set; }
        public string MachineId { get; set; }
        public string AppVersion { get; set; } = "3.0";
    }
}
