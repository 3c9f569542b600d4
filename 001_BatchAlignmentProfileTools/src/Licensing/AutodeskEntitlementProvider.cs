using BatchAlignmentProfileTools.Core;

namespace BatchAlignmentProfileTools.Licensing;

/// <summary>
/// <see cref="ILicenseProvider"/> backed by the Autodesk App Store entitlement API.
/// </summary>
public sealed class AutodeskEntitlementProvider : ILicenseProvider
{
    /// <summary>
    /// Asks the store entitlement check directly; any exception it throws reaches the caller.
    /// </summary>
    public bool IsEntitled() => BatchAlignmentProfileTools.Core.EntitlementApi.ValidateSession();
}
