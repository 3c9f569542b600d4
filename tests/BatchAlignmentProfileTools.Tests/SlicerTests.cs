/*
 * Tests the slicer client pieces that touch the drawing. Civil3DReaderService turns sample lines
 * into segments, and Civil3DDraftingService draws contour loops into section and profile views and
 * erases them by file and view. SlicerSession saves its settings to JSON and reads them back, and
 * the section group header follows the ticks of its rows. The drafting input is hand-made
 * StationSliceResult rectangles, mapped from offset or station and elevation into each view's
 * drawing coordinates.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Civil3DSlicer.Client.Models;
using Civil3DSlicer.Client.Services;
using Civil3DSlicer.Client.State;
using Civil3DSlicer.Engine.Dto;
using Xunit;
using static BatchAlignmentProfileTools.Tests.TestDrawing;

namespace BatchAlignmentProfileTools.Tests
{
    /// <summary>The slicer client's drawing reader, drafting service and session on a stand-in drawing.</summary>
    public class SlicerTests
    {
        /// <summary>
        /// A successful result holding one loop with corners (x0,y0), (x1,y0), (x1,y1) and (x0,y1),
        /// so point 0 is the low corner and point 2 the opposite one.
        /// </summary>
        private static StationSliceResult Rectangle(double x0, double x1, double y0, double y1)
        {
            var result = new StationSliceResult { Success = true };
            result.ContourLoops.Add(new ContourLoopDto { Points = { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } } });
            return result;
        }

        [Fact]
        public void Reader_ListsTheSectionViewTree_AndCutsEachSampleLineIntoASegmentFromItsLeftOffset()
        {
            var d = new TestDrawing();
            var reader = new Civil3DReaderService();

            // The drawing has one sample line group, SLG on Main Road, with SL-11 at station 11
            // and SL-20 at station 20.25.
            SectionViewTreeNode group = Assert.Single(reader.GetSectionViewTree());
            Assert.Equal(("SLG", "Main Road", HandleOf(d.GroupId)), (group.Name, group.AlignmentName, group.GroupHandle));
            Assert.Equal(new[] { ("SL-11", 11.0), ("SL-20", 20.25) }, group.Children.Select(c => (c.Name, c.Station)));
            Assert.Equal(HandleOf(d.SectionViewOf(d.SampleLine20)), Assert.Single(group.Children[1].Children).SectionViewHandle);

            var segments = reader.ExtractSampleLineSegments(group.GroupHandle);
            // Segment ids are SL_ plus the sample line's handle plus an index starting at 0.
            Assert.Equal(new[] { "SL_" + HandleOf(d.SampleLine11) + "_0", "SL_" + HandleOf(d.SampleLine20) + "_0" }, segments.Select(s => s.SegmentId));
            ExtractionSegmentDto second = segments[1];
            // The segment starts at its left offset, −10. With the alignment along +X, left is +Y,
            // so it runs from (20.25, 10) down to (20.25, −10), and StartValue carries the −10.
            Assert.Equal((20.25, -10.0, 20.25, 10.0, 20.25, -10.0), (second.Station, second.StartValue, second.StartX, second.StartY, second.EndX, second.EndY));
            // Each sample line lists only its own section views, and SL-11's comes first.
            Assert.Equal(new[] { HandleOf(d.SectionViewOf(d.SampleLine11)) }, reader.GetSampleLines(group.GroupHandle)[0].SectionViewHandles);
        }

        [Fact]
        public void SectionDrafting_DrawsInsideTheView_ReplacesOnRedraw_AndErasesWithACount()
        {
            var d = new TestDrawing();
            var drafting = new Civil3DDraftingService();
            string view = HandleOf(d.SectionViewOf(d.SampleLine11));

            drafting.DrawIfcSection(Rectangle(-5, 5, 100, 103), view, "a.ifc", "IFC_A", 3, 30);
            // Drawing the same file into the same view again replaces the earlier rectangle, while
            // a different file is kept alongside, so two polylines remain.
            drafting.DrawIfcSection(Rectangle(-4, 4, 100, 102), view, "a.ifc", "IFC_A", 3, 30);
            drafting.DrawIfcSection(Rectangle(-1, 1, 99, 100), view, "b.ifc", "IFC_B", 5, -1);

            var drawn = d.InModelSpace<Polyline>().ToList();
            Assert.Equal(2, drawn.Count);
            // X = −4 + 10 = 6 and Y = −100 + (100 − 95) = −95, taken from the second, replacing
            // rectangle.
            Polyline a = drawn.Single(p => p.Layer == "IFC_A");
            // Offset -4 and elevation 100 in a view at (0,-100) from offset -10 and elevation 95.
            Assert.Equal((6.0, -95.0), (a.GetPoint2dAt(0).X, a.GetPoint2dAt(0).Y));
            Assert.True(a.Closed);
            // A lineweight of 30 is drawn as LineWeight030, and the color index is kept as given.
            Assert.Equal((3, LineWeight.LineWeight030), (a.ColorIndex, a.LineWeight));
            Assert.Equal(new[] { view }, drafting.GetProjectedViewHandles("a.ifc"));

            // Erasing returns how many drawings it removed, here the one for a.ifc in this view.
            Assert.Equal(1, drafting.EraseIfcSections("a.ifc", view));
            Assert.Empty(drafting.GetProjectedViewHandles("a.ifc"));
            // A null file and view act as no filter: there are no profile drawings, so this gives
            // 0, and the remaining b.ifc section gives 1.
            Assert.Equal(0, drafting.EraseIfcProfiles(null, null));
            Assert.Equal(1, drafting.EraseIfcSections(null, null));
            Assert.Empty(drafting.GetProjectedViewHandles(null));
        }

        [Fact]
        public void ProfileDrafting_MapsStationAndElevation_ReplacesOnRedraw_AndErasesWithACount()
        {
            var d = new TestDrawing();
            var drafting = new Civil3DDraftingService();
            string view = HandleOf(d.ProfileViewId), alignment = HandleOf(d.AlignmentId);

            // Both rectangles come from a.ifc in the same view, so the second replaces the first.
            drafting.DrawIfcProfile(Rectangle(10, 12, 100, 103), view, alignment, "a.ifc", "IFC_A", 3, -1);
            drafting.DrawIfcProfile(Rectangle(30, 31, 100, 104), view, alignment, "a.ifc", "IFC_A", 3, -1);

            Polyline drawn = Assert.Single(d.InModelSpace<Polyline>());
            // Station 30 maps to X = 30, and elevation 100 maps to Y = 200 + (100 − 95) = 205 in
            // the view at (0,200) from elevation 95.
            Assert.Equal((30.0, 205.0), (drawn.GetPoint2dAt(0).X, drawn.GetPoint2dAt(0).Y));
            Assert.Equal(new[] { view }, drafting.GetProjectedViewHandles(null));
            // Section erasing ignores profile drawings, even in the same view.
            Assert.Equal(0, drafting.EraseIfcSections(null, view));
            Assert.Equal(1, drafting.EraseIfcProfiles("a.ifc", view));
            Assert.Empty(drafting.GetProjectedViewHandles(null));
        }

        [Fact]
        public void Session_SavesItsSettingsAndIfcList_AndAnUnreadableFileGivesTheDefaults()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "slicer_settings.json");
            // The initializer runs before the handler is attached, so these assignments are not
            // counted.
            var session = new SlicerSession(path)
            {
                DraftingMode = DraftingMode.ProfileViews,
                TessellationStep = 2.5,
                OverlapCleanupLevel = OverlapCleanupLevel.High
            };
            var file = new IfcFileData { FileName = "bridge.ifc", FilePath = "/models/bridge.ifc", IsSelected = true };
            // One class of three is chosen, which the reloaded file reports as "1 of 3 classes".
            file.ApplyClassFilter(new[] { "IFCWALL" }, 3);
            session.IfcFiles.Add(file);
            var changed = new List<string>();
            session.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Setting the same value, 2.5, raises nothing, while each real DraftingMode change
            // raises once, hence two entries.
            session.TessellationStep = 2.5;
            session.DraftingMode = DraftingMode.CrossSections;
            session.DraftingMode = DraftingMode.ProfileViews;
            session.SaveSettings();

            var loaded = new SlicerSession(path);
            Assert.Equal(new[] { "DraftingMode", "DraftingMode" }, changed);
            Assert.Equal((DraftingMode.ProfileViews, 2.5, OverlapCleanupLevel.High), (loaded.DraftingMode, loaded.TessellationStep, loaded.OverlapCleanupLevel));
            IfcFileData back = Assert.Single(loaded.IfcFiles);
            Assert.Equal(("bridge.ifc", "/models/bridge.ifc", true), (back.FileName, back.FilePath, back.IsSelected));
            Assert.Equal(new[] { "IFCWALL" }, back.SelectedClasses);
            Assert.Equal("1 of 3 classes", back.ClassFilterSummary);

            // Broken JSON in the settings file does not fail the load; the session falls back to
            // CrossSections with no IFC files.
            File.WriteAllText(path, "{ not json");
            var defaults = new SlicerSession(path);
            Assert.Equal((DraftingMode.CrossSections, 0), (defaults.DraftingMode, defaults.IfcFiles.Count));
        }

        [Fact]
        public void GroupHeader_FollowsItsRowsTicks_AndToggleAllTicksAllUnlessAllAreTicked()
        {
            // The header and its rows carry the group name, alignment name and group handle.
            var header = new SectionGroupHeader("SLG", "Main Road", "108");
            var a = new SectionViewRow("SLG", "Main Road", "108", "SL-1", 10, "SV-1", "10A");
            var b = new SectionViewRow("SLG", "Main Road", "108", "SL-2", 20, "SV-2", "10C");
            header.Add(a);
            header.Add(b);
            int notified = 0;
            header.PropertyChanged += (s, e) => notified += e.PropertyName == nameof(SectionGroupHeader.IsChecked) ? 1 : 0;

            // With one of two rows ticked, the header is in the mixed state, null.
            a.IsChecked = true;
            Assert.Null(header.IsChecked);
            // ToggleAll ticks every row unless all rows are already ticked, in which case it
            // unticks them all.
            header.ToggleAll();
            Assert.True(header.IsChecked);
            header.ToggleAll();
            Assert.False(header.IsChecked);
            // Four IsChecked notifications are expected across the tick and the two toggles; this
            // counts raised events, not distinct values.
            Assert.Equal(4, notified);
            // Add links the row back to its header.
            Assert.Same(header, b.Group);
            Assert.Equal("SLG (Main Road)", header.ToString());
        }
    }
}
