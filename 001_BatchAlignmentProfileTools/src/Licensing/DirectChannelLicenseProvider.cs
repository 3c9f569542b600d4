using System;
using BatchAlignmentProfileTools.Core;

namespace BatchAlignmentProfileTools.Licensing;

/// <summary>
/// Combined provider: grants access if either the Autodesk App Store entitlement
/// OR a valid license key grants access.
///
/// Records the most recent successful source in <see cref="LastGrantedBy"/>.
/// </summary>
public sealed class DirectChannelLicenseProvider : ILicenseProvider, IEntitlementSourceReporter
{
    private readonly ILicenseProvider _entitlement;
    private readonly ILicenseProvider _key;

    public EntitlementSource LastGrantedBy { get; private set; }

    public DirectChannelLicenseProvider(ILicenseProvider entitlement, ILicenseProvider key)
    {
        _entitlement = entitlement ?? throw new ArgumentNullException(nameof(entitlement));
        _key = key ?? throw new ArgumentNullException(nameof(key));
    }

    /// <summary>
    /// Store purchase is checked before the key, so a user with both is reported as store-licensed.
    /// </summary>
    public bool IsEntitled()
    {
        // Try App Store first.
        if (SafeCheck(_entitlement))
        {
            LastGrantedBy = EntitlementSource.AutodeskAppStore;
            return true;
        }

        if (SafeCheck(_key))
        {
            LastGrantedBy = EntitlementSource.LicenseKey;
            return true;
        }

        // Reset on every failed call so a grant from an earlier call is not reported after access
        // is lost.
        LastGrantedBy = EntitlementSource.None;
        return false;
    }

    /// <summary>
    /// Runs the full check again instead of trusting LastGrantedBy, so the text matches the current
    /// state.
    /// </summary>
    public string? DescribeGrantingSource()
    {
        try
        {
            if (!IsEntitled()) return null;
            return LastGrantedBy == EntitlementSource.AutodeskAppStore
                ? "Licensed via Autodesk App Store"
                : "Licensed by key";
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A throwing provider counts as not granting, so the other source still gets its turn.
    /// </summary>
    private static bool SafeCheck(ILicenseProvider p)
    {
        try { return p.IsEntitled(); }
        catch (Exception) { return false; }
    }
}
