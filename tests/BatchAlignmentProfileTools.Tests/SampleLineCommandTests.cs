/*
 * Runs the sample-line move command end to end on a fresh TestDrawing for each test. Answer queues
 * the prompt replies in the order the command asks for them, then the command runs. The assertions
 * read stations back with Open and search the captured Output for the summary lines. The tests
 * cover a typed or default distance in both directions, lines that cannot move, a distance
 * measured between two alignment stations, and a refused move when no licence is active.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using BatchAlignmentProfileTools.Licensing;
using BatchAlignmentProfileTools.Services;
using Xunit;
using static BatchAlignmentProfileTools.Tests.TestDrawing;

namespace BatchAlignmentProfileTools.Tests
{
    public class SampleLineCommandTests
    {
        [Fact]
        public void TypedOrDefaultDistance_MovesForwardOrBackward_AndSkipsLinesOffTheAlignmentOrOnALockedLayer()
        {
            var d = new TestDrawing();
            ObjectId nearEnd = d.AddSampleLine("SL-48", 48, new Point3d(60, -100, 0));
            string selection = $"{HandleOf(d.SampleLine11)} {HandleOf(d.SampleLine20)} {HandleOf(nearEnd)}";

            // Distance 5 forward: 11 becomes 16 and 20.25 becomes 25.25. SL-48 would reach 53, so
            // it stays at 48 and is reported as skipped.
            d.Answer("5", selection, "Forward");
            SampleForwardService.MoveSampleLinesForward();

            Assert.Equal(16, d.Open<SampleLine>(d.SampleLine11).Station, 6);
            Assert.Equal(25.25, d.Open<SampleLine>(d.SampleLine20).Station, 6);
            Assert.Equal(48, d.Open<SampleLine>(nearEnd).Station, 6);
            Assert.Contains("Skipped 'SL-48'", d.Output);
            Assert.Contains("Successfully moved 2 Sample Line(s). Skipped 1 item(s).", d.Output);

            // Backward subtracts: 16 - 7.5 = 8.5.
            d.Answer("7.5", HandleOf(d.SampleLine11), "Backward");
            SampleForwardService.MoveSampleLinesForward();

            Assert.Equal(8.5, d.Open<SampleLine>(d.SampleLine11).Station, 6);

            // Enter takes the last distance, 7.5, as the default.
            d.Answer("", HandleOf(d.SampleLine11), "Forward");
            SampleForwardService.MoveSampleLinesForward();

            // 8.5 + 7.5 = 16.
            Assert.Equal(16, d.Open<SampleLine>(d.SampleLine11).Station, 6);

            // A line on a locked layer is skipped; the others still move.
            d.Open<LayerTable>(d.Db.LayerTableId).Add(new LayerTableRecord { Name = "Locked", IsLocked = true });
            d.Open<SampleLine>(d.SampleLine20).Layer = "Locked";
            d.Answer("1", $"{HandleOf(d.SampleLine11)} {HandleOf(d.SampleLine20)}", "Forward");
            SampleForwardService.MoveSampleLinesForward();

            Assert.Equal(17, d.Open<SampleLine>(d.SampleLine11).Station, 6);
            Assert.Equal(25.25, d.Open<SampleLine>(d.SampleLine20).Station, 6);
            Assert.Contains("Successfully moved 1 Sample Line(s). Skipped 1 item(s).", d.Output);
        }

        [Fact]
        public void Measure_TakesTheStationDistanceBetweenTwoPointsOnTheAlignment_PickedOrTyped()
        {
            var d = new TestDrawing();

            // Points off the alignment project onto it: stations 10 and 14.
            d.Answer("Measure", HandleOf(d.AlignmentId), "10,3", "14,-2", HandleOf(d.SampleLine11), "Forward");
            // The answers follow the prompt order: the Measure keyword, the alignment, the two
            // points, the line to move, then the direction. The result is 11 + 4 = 15.
            SampleForwardService.MoveSampleLinesForward();

            Assert.Contains("[Measured Distance]: 4.000", d.Output);
            Assert.Equal(15, d.Open<SampleLine>(d.SampleLine11).Station, 6);

            // A typed start station of 20 and an end point at station 17: the magnitude, 3, moves.
            d.Answer("M", HandleOf(d.AlignmentId), "Station", "20", "17,5", HandleOf(d.SampleLine11), "Backward");
            SampleForwardService.MoveSampleLinesForward();

            Assert.Equal(12, d.Open<SampleLine>(d.SampleLine11).Station, 6);
        }

        [Fact]
        public void PluginLoad_InitializesLicensing_AndTheLicensedMoveIsRefusedWithoutALicence()
        {
            var d = new TestDrawing();
            var plugin = new PluginApp();

            // With no licence active, the command only prints the activation message, and
            // SampleLine11 stays at 11.
            plugin.Initialize();
            d.Answer("5", HandleOf(d.SampleLine11), "Forward");
            new Commands().MoveSampleLinesForwardCmd();
            plugin.Terminate();

            Assert.Contains("CivilBatch Suite loaded successfully.", d.Output);
            Assert.True(LicenseServices.IsInitialized);
            Assert.Contains("CivilBatch Suite: not activated — run GR_CBSL_License to activate or start a free trial.", d.Output);
            Assert.Equal(11, d.Open<SampleLine>(d.SampleLine11).Station, 6);
        }
    }
}
