/*
 * Reads alignments, sample line groups, sample lines, section views and profile views from the
 * active drawing and turns them into client models and engine segments. Each public method opens
 * its own transaction and commits it only after reading. SampleLinesOf gives every caller its
 * sample lines in station order, and IdOf and ActiveDocument are shared with the drafting service
 * for handle lookup and for the no-drawing check. The segment extractors feed SliceRequestDto:
 * sample-line segments carry offsets as StartValue for section views, and alignment segments carry
 * stations for profile views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Civil3DSlicer.Client.Models;
using Civil3DSlicer.Engine.Dto;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Civil3DSlicer.Client.Services
{
    /// <summary>
    /// <see cref="ICivil3DReaderService"/> over the active Civil 3D document. Every read runs in
    /// its own transaction and nothing is written.
    /// </summary>
    public class Civil3DReaderService : ICivil3DReaderService
    {
        /// <summary>
        /// Builds a three-level tree: one node per sample line group of every alignment, holding
        /// its sample lines in station order, each holding its section views; a group without
        /// sample lines still appears, with no children.
        /// </summary>
        public IReadOnlyList<SectionViewTreeNode> GetSectionViewTree()
        {
            var tree = new List<SectionViewTreeNode>();
            Document doc = ActiveDocument();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId alignmentId in CivilDocument.GetCivilDocument(doc.Database).GetAlignmentIds())
                {
                    var alignment = (Alignment)tr.GetObject(alignmentId, OpenMode.ForRead);
                    foreach (ObjectId groupId in alignment.GetSampleLineGroupIds())
                    {
                        var group = (SampleLineGroup)tr.GetObject(groupId, OpenMode.ForRead);
                        var groupNode = new SectionViewTreeNode
                        {
                            Name = group.Name,
                            AlignmentName = alignment.Name,
                            GroupHandle = group.Handle.ToString()
                        };
                        foreach (SampleLine sampleLine in SampleLinesOf(tr, group))
                        {
                            // Sample-line nodes carry only a name and a station; the sample line's
                            // handle is not kept in the tree.
                            var lineNode = new SectionViewTreeNode { Name = sampleLine.Name, Station = sampleLine.Station };
                            foreach (ObjectId viewId in sampleLine.GetSectionViewIds())
                            {
                                var view = (SectionView)tr.GetObject(viewId, OpenMode.ForRead);
                                lineNode.Children.Add(new SectionViewTreeNode { Name = view.Name, SectionViewHandle = view.Handle.ToString() });
                            }
                            groupNode.Children.Add(lineNode);
                        }
                        tree.Add(groupNode);
                    }
                }
                tr.Commit();
            }
            return tree;
        }

        /// <summary>
        /// Finds profile views by scanning model space rather than by going through alignments, so
        /// a view whose alignment is missing is still listed.
        /// </summary>
        public IReadOnlyList<AlignmentProfileData> GetProfileViews()
        {
            var views = new List<AlignmentProfileData>();
            Document doc = ActiveDocument();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                foreach (ObjectId id in modelSpace)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is ProfileView view))
                        continue;
                    // A view whose alignment is gone keeps an empty alignment handle; the panel reports it.
                    var alignment = view.AlignmentId.IsNull || view.AlignmentId.IsErased
                        ? null
                        : tr.GetObject(view.AlignmentId, OpenMode.ForRead) as Alignment;
                    views.Add(new AlignmentProfileData
                    {
                        ProfileViewName = view.Name,
                        AlignmentName = alignment?.Name ?? string.Empty,
                        AlignmentHandle = alignment?.Handle.ToString() ?? string.Empty,
                        ObjectIdHandle = view.Handle.ToString()
                    });
                }
                tr.Commit();
            }
            return views;
        }

        public IReadOnlyList<string> PickSectionViewHandles() =>
            PickHandles("AECC_SECTION_VIEW", "\nSelect section views: ");

        public IReadOnlyList<string> PickProfileViewHandles() =>
            PickHandles("AECC_PROFILE_VIEW", "\nSelect profile views: ");

        /// <summary>
        /// Unlike the tree, each sample line here keeps its own handle, and the section view
        /// handles are read from the ids without opening the views.
        /// </summary>
        public IReadOnlyList<SampleLineData> GetSampleLines(string groupHandle)
        {
            var lines = new List<SampleLineData>();
            Document doc = ActiveDocument();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // IdOf throws for an unknown or erased group handle before any sample line is
                // read.
                var group = (SampleLineGroup)tr.GetObject(IdOf(doc.Database, groupHandle), OpenMode.ForRead);
                foreach (SampleLine sampleLine in SampleLinesOf(tr, group))
                {
                    var data = new SampleLineData
                    {
                        Name = sampleLine.Name,
                        Station = sampleLine.Station,
                        SampleLineHandle = sampleLine.Handle.ToString()
                    };
                    foreach (ObjectId viewId in sampleLine.GetSectionViewIds())
                        data.SectionViewHandles.Add(viewId.Handle.ToString());
                    lines.Add(data);
                }
                tr.Commit();
            }
            return lines;
        }

        public IReadOnlyList<ExtractionSegmentDto> ExtractSampleLineSegments(string groupHandle)
        {
            var segments = new List<ExtractionSegmentDto>();
            Document doc = ActiveDocument();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var group = (SampleLineGroup)tr.GetObject(IdOf(doc.Database, groupHandle), OpenMode.ForRead);
                // The parent alignment supplies the station and offset of each vertex.
                var alignment = (Alignment)tr.GetObject(group.ParentAlignmentId, OpenMode.ForRead);
                foreach (SampleLine sampleLine in SampleLinesOf(tr, group))
                {
                    // A sample line with k vertices gives k - 1 segments, one per consecutive
                    // pair, and none when it has fewer than two; with three vertices the ids end
                    // in _0 and _1.
                    var vertices = sampleLine.Vertices.Select(v => v.Location).ToList();
                    for (int n = 0; n + 1 < vertices.Count; n++)
                    {
                        // The segment starts at the offset of its first vertex, so the engine's
                        // distances along it become section-view offsets.
                        double station = 0.0, offset = 0.0;
                        // Example: a first vertex at offset -15 gives StartValue -15, and an
                        // engine point 4 along the segment then gets x = -11.
                        alignment.StationOffset(vertices[n].X, vertices[n].Y, ref station, ref offset);
                        segments.Add(new ExtractionSegmentDto
                        {
                            SegmentId = "SL_" + sampleLine.Handle + "_" + n.ToString(CultureInfo.InvariantCulture),
                            Station = sampleLine.Station,
                            StartValue = offset,
                            StartX = vertices[n].X,
                            StartY = vertices[n].Y,
                            EndX = vertices[n + 1].X,
                            EndY = vertices[n + 1].Y
                        });
                    }
                }
                tr.Commit();
            }
            return segments;
        }

        public IReadOnlyList<ExtractionSegmentDto> ExtractAlignmentSegments(string alignmentHandle, double step)
        {
            // The negated test also rejects NaN, not only zero and negative steps.
            if (!(step > 0.0))
                throw new ArgumentOutOfRangeException(nameof(step), "The tessellation step must be greater than zero.");
            var segments = new List<ExtractionSegmentDto>();
            Document doc = ActiveDocument();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var alignment = (Alignment)tr.GetObject(IdOf(doc.Database, alignmentHandle), OpenMode.ForRead);
                double start = alignment.StartingStation;
                double end = alignment.EndingStation;
                int n = 0;
                // The last segment ends exactly at the ending station, so it may be shorter than the step.
                for (double station = start; station < end - 1e-9; station += step, n++)
                {
                    // Example: stations 0 to 25 with step 10 give chords 0-10, 10-20 and 20-25,
                    // with ids ending _0, _1 and _2; the 1e-9 margin in the loop test keeps
                    // floating-point drift from adding a sliver segment at the end.
                    double next = Math.Min(station + step, end);
                    double x0 = 0.0, y0 = 0.0, x1 = 0.0, y1 = 0.0;
                    // Offset 0 puts both points on the alignment itself; each segment is a
                    // straight chord between them, so on curves a smaller step follows the
                    // alignment more closely.
                    alignment.PointLocation(station, 0.0, ref x0, ref y0);
                    alignment.PointLocation(next, 0.0, ref x1, ref y1);
                    // Station and StartValue both hold the chord's start station, which the
                    // profile drawing uses as x.
                    segments.Add(new ExtractionSegmentDto
                    {
                        SegmentId = "AL_" + alignment.Handle + "_" + n.ToString(CultureInfo.InvariantCulture),
                        Station = station,
                        StartValue = station,
                        StartX = x0,
                        StartY = y0,
                        EndX = x1,
                        EndY = y1
                    });
                }
                tr.Commit();
            }
            return segments;
        }

        /// <summary>
        /// ToList opens every sample line while the caller's transaction is live and sorts them by
        /// station, so callers get station order whatever order the group stores them in.
        /// </summary>
        private static IEnumerable<SampleLine> SampleLinesOf(Transaction tr, SampleLineGroup group) =>
            group.GetSampleLineIds()
                .Select(id => (SampleLine)tr.GetObject(id, OpenMode.ForRead))
                .OrderBy(sl => sl.Station)
                .ToList();

        /// <summary>
        /// Limits the pick to one DXF object name; a cancelled or failed selection returns an empty
        /// list instead of throwing.
        /// </summary>
        private static IReadOnlyList<string> PickHandles(string dxfName, string message)
        {
            Editor ed = ActiveDocument().Editor;
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, dxfName) });
            PromptSelectionResult result = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = message }, filter);
            if (result.Status != PromptStatus.OK)
                return new List<string>();
            return result.Value.GetObjectIds().Select(id => id.Handle.ToString()).ToList();
        }

        /// <summary>
        /// Throws when no drawing is active, so every read and write stops early with a clear
        /// message.
        /// </summary>
        internal static Document ActiveDocument() =>
            Application.DocumentManager.MdiActiveDocument
            ?? throw new InvalidOperationException("No drawing is open.");

        internal static ObjectId IdOf(Database db, string handle)
        {
            // Handles are hexadecimal strings, as Handle.ToString produces them; a string that is
            // not hexadecimal makes long.Parse throw a FormatException.
            ObjectId id = db.GetObjectId(false, new Handle(long.Parse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture)), 0);
            // A null or erased id is reported with the handle in the message.
            if (id.IsNull || id.IsErased)
                throw new InvalidOperationException("No object with handle " + handle + " in the drawing.");
            return id;
        }
    }
}
