namespace BatchAlignmentProfileTools.Licensing;

/// <summary>
/// Normalized license state surfaced to the UI.
/// </summary>
public enum LicenseStatus
{
    NotActivated,
    Valid,
    Invalid,
    Expired,
    /// <summary>
    /// Still usable while the license cannot be checked online.
    /// </summary>
    OfflineGrace,
    Error
}
