using System.Collections.Generic;
using Civil3DSlicer.Client.Models;
using Civil3DSlicer.Engine.Dto;

namespace Civil3DSlicer.Client.Services
{
    /// <summary>
    /// Reads the projection targets from the active drawing: section views under their sample
    /// lines and groups, profile views, and the plan segments the geometry engine slices along.
    /// Objects are named by their handle (hexadecimal text).
    /// </summary>
    public interface ICivil3DReaderService
    {
        /// <summary>Sample line groups (with their alignment), their sample lines by station, and each line's section views.</summary>
        IReadOnlyList<SectionViewTreeNode> GetSectionViewTree();

        IReadOnlyList<AlignmentProfileData> GetProfileViews();

        /// <summary>Asks the user to pick section views in the drawing; empty when cancelled.</summary>
        IReadOnlyList<string> PickSectionViewHandles();

        /// <summary>Asks the user to pick profile views in the drawing; empty when cancelled.</summary>
        IReadOnlyList<string> PickProfileViewHandles();

        IReadOnlyList<SampleLineData> GetSampleLines(string groupHandle);

        /// <summary>One segment per leg of each sample line of the group, with ids "SL_&lt;sample line handle&gt;_&lt;n&gt;".</summary>
        IReadOnlyList<ExtractionSegmentDto> ExtractSampleLineSegments(string groupHandle);

        /// <summary>The alignment's centreline cut into segments of the given station step.</summary>
        IReadOnlyList<ExtractionSegmentDto> ExtractAlignmentSegments(string alignmentHandle, double step);
    }
}
