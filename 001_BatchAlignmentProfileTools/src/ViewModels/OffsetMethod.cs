namespace BatchAlignmentProfileTools.ViewModels;

/// <summary>
/// Strategy for locating the profile / section point on the offset cut plane.
/// </summary>
public enum OffsetMethod
{
    /// <summary>
    /// Construct a parallel cut line N metres perpendicular to the alignment
    /// (positive = right, negative = left).
    /// </summary>
    Standard,

    /// <summary>
    /// Translate the existing reference line N metres perpendicular to the
    /// alignment.
    /// </summary>
    VerticalTranslation,
}
