using System.Collections.Generic;

namespace Civil3DSlicer.Engine.Dto
{
    /// <summary>
    /// A slice request sent to the geometry engine: which IFC files to cut, along which plan
    /// lines, and which IFC classes to include.
    /// </summary>
    public class SliceRequestDto
    {
        /// <summary>Full paths of the IFC files to slice.</summary>
        public List<string> IfcFilePaths { get; set; } = new List<string>();

        /// <summary>The plan lines to cut along, one result per segment.</summary>
        public List<ExtractionSegmentDto> Segments { get; set; } = new List<ExtractionSegmentDto>();

        /// <summary>IFC classes to include (for example IFCWALL); an empty list means all classes.</summary>
        public List<string> AllowedClasses { get; set; } = new List<string>();
    }

    /// <summary>
    /// The geometry engine's answer to a slice request.
    /// </summary>
    public class SliceResponseDto
    {
        /// <summary>False when the request as a whole failed; the reason is in ErrorMessage.</summary>
        public bool Success { get; set; }

        /// <summary>Why the request failed, or null on success.</summary>
        public string ErrorMessage { get; set; }

        /// <summary>One result per requested segment, in the order of the request.</summary>
        public List<StationSliceResult> StationResults { get; set; }
    }

    /// <summary>
    /// The cut of all requested IFC elements along one segment.
    /// </summary>
    public class StationSliceResult
    {
        /// <summary>The id of the segment this result belongs to.</summary>
        public string SegmentId { get; set; }

        /// <summary>The station of the segment.</summary>
        public double Station { get; set; }

        /// <summary>True when the segment was cut without error.</summary>
        public bool Success { get; set; }

        /// <summary>The closed loops of the cut, in view terms; empty when nothing was hit.</summary>
        public List<ContourLoopDto> ContourLoops { get; set; } = new List<ContourLoopDto>();
    }

    /// <summary>
    /// A straight plan line to cut along: from (StartX, StartY) to (EndX, EndY) in drawing
    /// coordinates.
    /// </summary>
    public class ExtractionSegmentDto
    {
        /// <summary>The id of the segment, copied into its result.</summary>
        public string SegmentId { get; set; }

        /// <summary>The station of the segment, copied into its result.</summary>
        public double Station { get; set; }

        /// <summary>The view x value at the start of the line: the offset (section) or the station (profile).</summary>
        public double StartValue { get; set; }

        /// <summary>Plan X of the start point.</summary>
        public double StartX { get; set; }

        /// <summary>Plan Y of the start point.</summary>
        public double StartY { get; set; }

        /// <summary>Plan X of the end point.</summary>
        public double EndX { get; set; }

        /// <summary>Plan Y of the end point.</summary>
        public double EndY { get; set; }
    }

    /// <summary>
    /// A closed loop of [x, y] points in view terms: x = segment StartValue + distance along the
    /// segment, y = elevation. The last point joins the first; the first point is not repeated.
    /// </summary>
    public class ContourLoopDto
    {
        /// <summary>The loop's points, each an array [x, y].</summary>
        public List<double[]> Points { get; set; } = new List<double[]>();
    }
}
