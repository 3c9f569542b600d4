namespace BatchAlignmentProfileTools.Licensing;

/// <summary>
/// Optional capability that lets the UI ask "who is currently granting me access?".
/// </summary>
public interface IEntitlementSourceReporter
{
    /// <summary>
    /// Short label for the grant source (account email, license type, etc.).
    /// Returns null/empty if the user's license isn't currently active.
    /// </summary>
    string? DescribeGrantingSource();
}
