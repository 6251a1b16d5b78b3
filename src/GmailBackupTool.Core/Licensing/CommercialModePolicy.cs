/*
 * Caps email counts and file lists at FreeEmailLimit unless the flag passed at construction marks
 * a commercial licence. Instance starts in free mode, and Configure replaces it with a new object,
 * so any reference taken earlier keeps the old setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GmailBackupTool.Core.Licensing
{
    /// <summary>
    /// Runtime caps for free vs commercial builds.
    /// </summary>
    public sealed class CommercialModePolicy
    {
        /// <summary>Maximum emails per account on the free edition.</summary>
        public const int FreeEmailLimit = 100;

        public static CommercialModePolicy Instance { get; private set; } =
            new CommercialModePolicy(false);

        private readonly bool _isCommercialLicensed;

        public CommercialModePolicy(bool isCommercialLicensed)
        {
            _isCommercialLicensed = isCommercialLicensed;
        }

        public static void Configure(bool isCommercialLicensed)
        {
            Instance = new CommercialModePolicy(isCommercialLicensed);
        }

        public bool IsCommercialEdition => _isCommercialLicensed;

        public bool IsFreeEdition => !_isCommercialLicensed;

        public bool HasUnlimitedEmails => _isCommercialLicensed;

        public int GetEffectiveEmailTotal(int rawTotal)
        {
            // Zero or negative totals pass through uncapped. For example, 250 becomes 100 on the
            // free edition, while 40 stays 40.
            if (_isCommercialLicensed || rawTotal <= 0)
                return rawTotal;
            return Math.Min(rawTotal, FreeEmailLimit);
        }

        /// <summary>
        /// For export/import: free builds only include the first <see cref="FreeEmailLimit"/>
        /// .eml files per backup set.
        /// </summary>
        public List<string> LimitEmailFiles(IReadOnlyList<string>? files)
        {
            if (files == null || files.Count == 0)
                return new List<string>();

            // Blank entries are dropped and the rest are sorted case-insensitively, so the files
            // kept on the free edition don't depend on input order. Commercial callers also get
            // this filtered, sorted list.
            var ordered = files
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (_isCommercialLicensed || ordered.Count <= FreeEmailLimit)
                return ordered;

            return ordered.GetRange(0, FreeEmailLimit);
        }
    }
}
