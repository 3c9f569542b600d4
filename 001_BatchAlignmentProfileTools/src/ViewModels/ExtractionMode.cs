/*
 * Lists the three object kinds geometry can be extracted from.
 */
namespace BatchAlignmentProfileTools.ViewModels;

public enum ExtractionMode
{
    Alignment,
    Profile,
    Section
}
