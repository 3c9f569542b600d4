/*
 * Drives the three batch tools end to end on a fresh TestDrawing. Each test builds drawing objects
 * and supplies prompt answers with d.Answer before running the command that asks for them. It then
 * executes the view model's commands and reads the result back through d.Open and d.InModelSpace,
 * with the command-line text checked in d.Output. Each view model gets two callbacks at
 * construction, and only the alignment test counts calls to the first one.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using BatchAlignmentProfileTools.ViewModels;
using Xunit;
using static BatchAlignmentProfileTools.Tests.TestDrawing;

namespace BatchAlignmentProfileTools.Tests
{
    /// <summary>The window jobs, run through their view models as the windows run them.</summary>
    public class BatchToolTests
    {
        [Fact]
        public void BatchAlignments_ConvertsPolylinesAndLines_NumberingPastTakenNames_WithCurvesAndErase()
        {
            var d = new TestDrawing();
            // Road-1 is already taken, so the prefix numbering has to skip it and the two new
            // alignments become Road-2 and Road-3.
            Alignment.Create(d.Db, "Road-1", new List<Point2d> { new Point2d(0, -50), new Point2d(10, -50) }, 0);
            var modelSpace = d.Open<BlockTableRecord>(d.Db.CurrentSpaceId);
            // An L of two 30-unit legs meeting at a right angle at (30,50), so a curve can be
            // fitted at the corner.
            var corner = new Polyline();
            corner.AddVertexAt(0, new Point2d(0, 50), 0, 0, 0);
            corner.AddVertexAt(1, new Point2d(30, 50), 0, 0, 0);
            corner.AddVertexAt(2, new Point2d(30, 80), 0, 0, 0);
            ObjectId cornerId = modelSpace.AppendEntity(corner);
            ObjectId lineId = modelSpace.AppendEntity(new Line(new Point3d(100, 0, 0), new Point3d(150, 0, 0)));
            // Counts calls to the first constructor callback; the test expects two across reselect
            // and create.
            int hides = 0;
            var vm = new BatchAlignmentsViewModel(() => hides++, () => { })
            {
                AlignmentNamePrefix = "Road-",
                AddCurves = true,
                CurveRadius = "5",
                EraseExisting = true
            };

            // The corner's handle is answered first, and the test expects it to become Road-2 and
            // the line Road-3.
            d.Answer($"{HandleOf(cornerId)} {HandleOf(lineId)}");
            vm.ReselectCommand.Execute(null);
            Assert.Equal(2, vm.SelectedObjectCount);
            vm.CreateCommand.Execute(null);

            // ToDictionary throws on a duplicate key, so this also checks that each created
            // alignment got its own name.
            var created = CivilDocument.GetCivilDocument(d.Db).GetAlignmentIds().Select(id => d.Open<Alignment>(id)).ToDictionary(a => a.Name);
            Alignment fromCorner = created["Road-2"];
            // Tangent, arc, tangent: three entities, one of them the arc fitted at the corner.
            Assert.Equal(3, fromCorner.Entities.Count());
            Assert.Contains(fromCorner.Entities, e => e[0] is AlignmentSubEntityArc);
            // A radius-5 arc at the 90° corner trims 5·tan(45°) = 5 from each leg, so 60 − 10 = 50
            // of tangent plus an arc of 5π/2 ≈ 7.85, about 57.85 in all.
            Assert.Equal(60 - 10 + 5 * System.Math.PI / 2, fromCorner.Length, 1);
            Assert.Equal(50, created["Road-3"].Length, 6);
            Assert.Equal(2, fromCorner.GetAlignmentLabelGroupIds().Count);
            // EraseExisting removes both source objects, so no polyline is left in model space.
            Assert.True(cornerId.IsErased && lineId.IsErased);
            Assert.Empty(d.InModelSpace<Polyline>());
            Assert.Contains("Complete — 2 alignment(s) created, 0 skipped.", d.Output);
            // The selection count is cleared after a run, and by then the first callback has been
            // called twice.
            Assert.Equal(0, vm.SelectedObjectCount);
            Assert.Equal(2, hides);
        }

        [Fact]
        public void BatchProfileViews_PlacesAGridOfViews_SamplesTheSurface_AndMapsTheBands()
        {
            var d = new TestDrawing();
            // A flat surface at elevation 100 covering x −10..60 and y −10..10, so any station
            // sampled along Main Road reads 100.
            var surface = d.Open<TinSurface>(TinSurface.Create(d.Db, "EG"));
            var points = new Point3dCollection();
            points.AddRange(new[] { new Point3d(-10, -10, 100), new Point3d(60, -10, 100), new Point3d(60, 10, 100), new Point3d(-10, 10, 100) });
            surface.AddVertices(points);
            // The default selections already hold one alignment and one surface to sample, so only
            // grid placement and a spacing of 10 are set.
            var vm = new BatchProfileViewsViewModel(() => { }, () => { }) { IsGridPlacement = true, SpacingX = "10" };
            Assert.Equal(1, vm.SelectedAlignmentsCount);
            Assert.Equal(1, vm.SampledSurfacesCount);
            vm.Surfaces.Single().SelectedLabelSet = "Standard";

            // The insertion point; the first view of the grid is expected exactly there.
            d.Answer("0,500");
            vm.DrawProfilesCommand.Execute(null);

            var view = d.InModelSpace<ProfileView>().Single(v => v.Name == "Main Road-PV-1");
            Assert.Equal(new Point3d(0, 500, 0), view.Location);
            var profile = d.Open<Profile>(d.Open<Alignment>(d.AlignmentId).GetProfileIds().Single());
            // The surface profile is named after the surface first, then the alignment.
            Assert.Equal("EG - Main Road", profile.Name);
            Assert.Equal(100, profile.ElevationAt(25), 6);
            // The new profile is wired into the view's bottom band.
            Assert.Equal(profile.ObjectId, view.Bands.GetBottomBandItems().Single().Profile1Id);
            // Lists the profile label groups on this profile in this view; the chosen Standard set
            // is expected to give a PVI group and a station group, compared in type-name order.
            var labelGroups = ProfileLabelGroup.GetAvailableLabelGroupIds(RXObject.GetClass(typeof(ProfileLabelGroup)), profile.ObjectId, view.ObjectId, false)
                .Cast<ObjectId>().Select(id => d.Open<ProfileLabelGroup>(id).GetType());
            Assert.Equal(new[] { typeof(ProfilePVILabelGroup), typeof(ProfileStationLabelGroup) }, labelGroups.OrderBy(t => t.Name));
            Assert.Contains("1 Profile View(s) created, 0 skipped. 1 surface profile(s) added, 0 skipped.", d.Output);
        }

        [Fact]
        public void BatchExtract_WritesOneStyledPolylinePerOffsetOfThePickedAlignment()
        {
            var d = new TestDrawing();
            // Three offsets give three polylines, each on a layer named by its side.
            var vm = new BatchExtractViewModel(() => { }, () => { }) { OffsetsInput = "-2,0,3" };

            d.Answer(HandleOf(d.AlignmentId), "ESC");
            vm.ExecuteExtractCommand.Execute(null);

            // Keyed by layer, so two polylines on one layer would throw; each offset must land on
            // its own layer.
            var lines = d.InModelSpace<Polyline>().ToDictionary(p => p.Layer);
            Assert.Equal(new[] { "EXTRACT_CENTER", "EXTRACT_LEFT", "EXTRACT_RIGHT" }, lines.Keys.OrderBy(k => k));
            // A negative offset lies to the left, and with the alignment running along +X left is
            // +Y, so −2 puts the line at Y = 2 and 3 puts it at Y = −3.
            Assert.Equal(2, lines["EXTRACT_LEFT"].GetPoint2dAt(0).Y, 6);
            Assert.Equal(-3, lines["EXTRACT_RIGHT"].GetPoint2dAt(0).Y, 6);
            // The center line follows the whole 50-unit alignment.
            Assert.Equal(50, lines["EXTRACT_CENTER"].Length, 6);
            // The layers are created in the layer table, not only assigned to the polylines.
            Assert.True(d.Open<LayerTable>(d.Db.LayerTableId).Has("EXTRACT_LEFT"));
            Assert.Contains("Extracted 3 polyline(s).", d.Output);
        }
    }
}
