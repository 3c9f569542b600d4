using System;

namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Read-only snapshot of what the suite shows the operator: the validation result, a masked
    /// display form of the key, and the seat counters.
    /// </summary>
    public sealed class LicenseSnapshot
    {
        /// <summary>
        /// Values are stored as given, with no checks: nulls pass through, and ActivationUsage is
        /// not compared with ActivationLimit. isTrial defaults to false.
        /// </summary>
        public LicenseSnapshot(
            LicenseStatus status,
            string? maskedKey,
            DateTime? expiresAtUtc,
            int? activationUsage,
            int? activationLimit,
            DateTime? lastValidatedUtc,
            bool isTrial = false)
        {
            Status = status;
            MaskedKey = maskedKey;
            ExpiresAtUtc = expiresAtUtc;
            ActivationUsage = activationUsage;
            ActivationLimit = activationLimit;
            LastValidatedUtc = lastValidatedUtc;
            IsTrial = isTrial;
        }
        public LicenseStatus Status { get; }
        public string? MaskedKey { get; }
        public DateTime? ExpiresAtUtc { get; }
        public int? ActivationUsage { get; }
        public int? ActivationLimit { get; }
        public DateTime? LastValidatedUtc { get; }
        /// <summary>True while the cached grant is a trial grant rather than a paid one.</summary>
        public bool IsTrial { get; }
    }
}
