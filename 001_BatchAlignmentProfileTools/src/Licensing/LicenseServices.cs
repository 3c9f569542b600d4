/*
 * Holds the process-wide license provider and the optional UI manager that Initialize stores.
 * IsEntitled answers entitlement through the provider and fails closed when the provider is absent
 * or throws.
 */
using System.Diagnostics.CodeAnalysis;

namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Process-wide license entry point. The single <see cref="ILicenseProvider"/> is injected at
    /// module Initialize; <see cref="LicenseGuard.EnsureEntitled"/> calls <see cref="IsEntitled"/>.
    /// </summary>
    public static class LicenseServices
    {
        /// <summary>
        /// Null until Initialize runs. Each Initialize call overwrites both fields, so a later call
        /// replaces the earlier provider and manager.
        /// </summary>
        private static ILicenseProvider? _license;
        private static ILicenseManager? _licenseManager;

        /// <summary>Injected provider, or null when injection never ran.
        /// Prefer <see cref="IsEntitled"/> at the command gate.</summary>
        public static ILicenseProvider? License => _license;

        /// <summary>UI-facing license surface; null when the provider handles its own UI.</summary>
        public static ILicenseManager? LicenseManager => _licenseManager;

        /// <summary>
        /// True once Initialize has stored a non-null provider; the manager plays no part.
        /// </summary>
        public static bool IsInitialized => _license != null;

        /// <summary>
        /// Command-gate convenience with a guaranteed-safe answer: missing injection or any fault
        /// means NOT entitled.
        /// </summary>
        [SuppressMessage("Design", "CA1031", Justification = "fail-closed: any fault denies")]
        public static bool IsEntitled()
        {
            try
            {
                // Short-circuiting keeps a null provider from being called. Any exception from the
                // provider's own check becomes false below.
                return _license != null && _license.IsEntitled();
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The injection point. <paramref name="license"/> is the entitlement source;
        /// <paramref name="licenseManager"/> is the optional UI-facing manager.
        /// </summary>
        public static void Initialize(ILicenseProvider license, ILicenseManager? licenseManager = null)
        {
            // There is no null check, so passing null leaves IsInitialized false and IsEntitled
            // false.
            _license = license;
            _licenseManager = licenseManager;
        }
    }
}
