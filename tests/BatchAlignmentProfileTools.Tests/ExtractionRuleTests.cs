/*
 * Checks GeometryExtractionService's clipping directly on TestDrawing objects. A section is cut to
 * an offset range and placed in its section view, and a profile is cut to a station range, sampled
 * by a step and placed in its profile view.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using BatchAlignmentProfileTools.Models;
using Xunit;

namespace BatchAlignmentProfileTools.Tests
{
    /// <summary>The clipping rules of the polyline extraction the Extract tool rests on.</summary>
    public class ExtractionRuleTests
    {
        [Fact]
        public void Section_IsCutAtTheRangeEndsByInterpolation_AndMappedIntoTheView()
        {
            var d = new TestDrawing();
            var view = d.Open<SectionView>(d.SectionViewOf(d.SampleLine11));
            var section = new Section { SampleLineId = d.SampleLine11 };
            // Five points from offset −12 to 12, so the range −10..10 cuts through the two outer
            // segments.
            foreach (var (offset, elevation) in new[] { (-12.0, 100.0), (-8.0, 101.0), (0.0, 102.0), (8.0, 101.0), (12.0, 100.0) })
                section.SectionPoints.Add(new SectionPoint { Location = new Point3d(offset, elevation, 0) });

            // Vertices fall at −10, −8, 0, 8 and 10: two interpolated ends plus three inner
            // points. At −10 the segment (−12,100)–(−8,101) gives 100.5, and adding 1 gives 101.5,
            // so Y = −100 + 101.5 − 95 = −93.5 at X = 0. The peak (0,102) becomes 103, which is Y
            // = −92 at X = 10.
            Polyline cut = GeometryExtractionService.ExtractFromSection(d.Db.TransactionManager.StartTransaction(), section, view, -10, 10, 0.5, 1.0);

            // View origin (0,-100) at offset -10, elevation 95; ends interpolated to 100.5, then raised by 1.
            Assert.Equal(5, cut.NumberOfVertices);
            Assert.Equal((0.0, -93.5), (cut.GetPoint2dAt(0).X, cut.GetPoint2dAt(0).Y));
            Assert.Equal((10.0, -92.0), (cut.GetPoint2dAt(2).X, cut.GetPoint2dAt(2).Y));
            Assert.Equal((20.0, -93.5), (cut.GetPoint2dAt(4).X, cut.GetPoint2dAt(4).Y));
        }

        [Fact]
        public void Profile_IsClampedToTheProfilesStations_SampledByStep_AndAnEmptyRangeGivesNothing()
        {
            var d = new TestDrawing();
            var surface = d.Open<TinSurface>(TinSurface.Create(d.Db, "EG"));
            var points = new Point3dCollection();
            points.AddRange(new[] { new Point3d(0, 0, 100), new Point3d(50, 0, 100) });
            surface.AddVertices(points);
            // The profile covers only stations 10 to 40 of the alignment.
            var profile = d.Open<Profile>(Profile.CreateFromSurface("EG", d.AlignmentId, surface.ObjectId, d.Db.Clayer,
                ObjectId.Null, ObjectId.Null, 0.0, 10, 40));
            var tr = d.Db.TransactionManager.StartTransaction();
            var view = d.Open<ProfileView>(d.ProfileViewId);

            // The range 0..50 is clamped to 10..40 and sampled every 10, giving stations 10, 20,
            // 30 and 40; elevation 100 maps to 200 + 5 = 205 in the view at (0,200) from elevation
            // 95.
            Polyline line = GeometryExtractionService.ExtractFromProfile(tr, profile, view, 0, 50, 10);

            Assert.Equal(4, line.NumberOfVertices);
            Assert.Equal((10.0, 205.0), (line.GetPoint2dAt(0).X, line.GetPoint2dAt(0).Y));
            Assert.Equal((40.0, 205.0), (line.GetPoint2dAt(3).X, line.GetPoint2dAt(3).Y));
            // A start of 41 lies past the profile's last station, 40, so nothing is left to
            // extract and null comes back.
            Assert.Null(GeometryExtractionService.ExtractFromProfile(tr, profile, view, 41, 50, 10));
        }
    }
}
