namespace BatchAlignmentProfileTools.Licensing;

/// <summary>
/// Abstracts where the app's entitlement check comes from.
/// </summary>
public interface ILicenseProvider
{
    /// <summary>
    /// Returns true if the current license state authorizes use of the app right now.
    /// </summary>
    bool IsEntitled();
}
