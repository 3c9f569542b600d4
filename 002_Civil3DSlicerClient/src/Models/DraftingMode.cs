namespace Civil3DSlicer.Client.Models
{
    /// <summary>
    /// What the projection panel draws into: section views or profile views.
    /// </summary>
    public enum DraftingMode
    {
        CrossSections,
        ProfileViews
    }
}
