using System;
using System.Threading;

namespace GmailBackupTool.Core.Licensing
{
    /// <summary>
    /// Thread-safe 100-email quota for the free edition.
    /// </summary>
    public sealed class FreeTierEmailLimiter
    {
        private readonly CommercialModePolicy _policy;
        private int _acquired;

        public FreeTierEmailLimiter(CommercialModePolicy policy)
        {
            _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public bool IsEnabled => _policy.IsFreeEdition;

        public int ProcessedCount => Volatile.Read(ref _acquired);

        /// <summary>
        /// A failed acquire briefly pushes the count past 100 before rolling back, hence the clamp
        /// to zero.
        /// </summary>
        public int Remaining =>
            _policy.IsFreeEdition
                ? Math.Max(0, 100 - ProcessedCount)
                : int.MaxValue;

        public bool IsLimitReached =>
            _policy.IsFreeEdition && ProcessedCount >= 100;

        /// <summary>
        /// Attempts to reserve one protected email slot. Unlimited commercial mode always succeeds.
        /// </summary>
        public bool TryAcquireSlot()
        {
            if (!_policy.IsFreeEdition)
                return true;

            // Increment first and roll back on overflow, so concurrent callers can never both take
            // the 100th slot.
            if (Interlocked.Increment(ref _acquired) <= 100)
                return true;

            Interlocked.Decrement(ref _acquired);
            return false;
        }

        /// <summary>
        /// Returns a previously reserved slot.
        /// </summary>
        public void ReleaseSlot()
        {
            if (!_policy.IsFreeEdition)
                return;

            // Decrements unconditionally, so call only once per successful TryAcquireSlot.
            Interlocked.Decrement(ref _acquired);
        }
    }
}
