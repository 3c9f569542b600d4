namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// How strongly overlapping projected geometry is cleaned up. The panel offers these levels
    /// and the session saves the chosen one.
    /// </summary>
    public enum OverlapCleanupLevel
    {
        None,
        Low,
        Medium,
        High
    }
}
