using System.Threading.Tasks;

namespace BatchAlignmentProfileTools.Licensing;

/// <summary>
/// Abstraction over the "is a newer version available?" lookup.
/// </summary>
public interface IUpdateChecker
{
    /// <summary>
    /// Checks for a newer version.
    /// </summary>
    Task<UpdateInfo> CheckAsync();
}
