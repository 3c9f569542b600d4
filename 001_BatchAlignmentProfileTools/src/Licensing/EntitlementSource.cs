namespace BatchAlignmentProfileTools.Licensing;

/// <summary>
/// Identifies which entitlement path granted (or supports) access to the app.
/// </summary>
public enum EntitlementSource
{
    /// <summary>No entitlement detected yet.</summary>
    None,

    /// <summary>The signed-in Autodesk account owns the app via the App Store.</summary>
    AutodeskAppStore,

    /// <summary>A purchase license key activated locally.</summary>
    LicenseKey
}
