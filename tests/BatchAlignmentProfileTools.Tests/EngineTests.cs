/*
 * Runs the IFC slicing jobs against a real geometry engine process. EngineProcess starts the
 * engine once for the test class through xUnit's class fixture, and each test talks to it over a
 * named pipe through IpcClientService. The reader service turns drawing objects into request
 * segments, and the drafting service turns the engine's contour loops back into polylines.
 * Requests name the one sample IFC file and allow a single IFC class, so the class filter decides
 * what is drawn.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Civil3DSlicer.Client.Services;
using Civil3DSlicer.Engine.Dto;
using Xunit;
using static BatchAlignmentProfileTools.Tests.TestDrawing;

namespace BatchAlignmentProfileTools.Tests
{
    /// <summary>The geometry-engine stand-in, started as its own process on a pipe of this test run.</summary>
    public sealed class EngineProcess : IDisposable
    {
        private readonly Process _process;

        public EngineProcess()
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps the pipe name unique, so
            // separate runs cannot collide.
            PipeName = "cbs-tests-" + Guid.NewGuid().ToString("N");
            _process = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(AppContext.BaseDirectory, "GeometryEngine.dll"), PipeName },
                RedirectStandardOutput = true
            });
            // Blocks until the engine prints its first line, so no test connects before the pipe
            // is listening; any other first line fails the fixture setup.
            string ready = _process.StandardOutput.ReadLine();
            Assert.Contains("listening on pipe", ready);
        }

        public string PipeName { get; }

        public void Dispose()
        {
            // Kill is followed by WaitForExit, so the process has ended before disposal returns.
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>The IFC jobs, joined the way the palettes' view models join them.</summary>
    public class EngineTests : IClassFixture<EngineProcess>
    {
        private static readonly string SampleIfc = Path.Combine(AppContext.BaseDirectory, "Data", "sample.ifc");
        private readonly IpcClientService _client;

        public EngineTests(EngineProcess engine)
        {
            _client = new IpcClientService(engine.PipeName);
        }

        /// <summary>
        /// The `= { ... }` initializers call Add on lists the DTO already holds, so SliceRequestDto
        /// must create IfcFilePaths and AllowedClasses itself; Segments is replaced with a copy of
        /// the given list.
        /// </summary>
        private static SliceRequestDto Request(IReadOnlyList<ExtractionSegmentDto> segments, string allowedClass) => new SliceRequestDto
        {
            IfcFilePaths = { SampleIfc },
            Segments = segments.ToList(),
            AllowedClasses = { allowedClass }
        };

        [Fact]
        public async Task ClassScan_CountsEachClass_AndFailsPlainlyWithNoEngine()
        {
            // Dictionary equality compares keys and counts regardless of order: two walls, one
            // slab and one column.
            Dictionary<string, int> classes = await _client.GetIfcClassesAsync(SampleIfc);
            Assert.Equal(new Dictionary<string, int> { ["IFCWALL"] = 2, ["IFCSLAB"] = 1, ["IFCCOLUMN"] = 1 }, classes);

            // No server listens on this pipe name; the client must turn the failed connection into
            // an InvalidOperationException with a readable message.
            var nobody = new IpcClientService("cbs-tests-nobody-" + Guid.NewGuid().ToString("N"));
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => nobody.GetIfcClassesAsync(SampleIfc));
            Assert.Contains("geometry engine is not running", ex.Message);
        }

        [Fact]
        public async Task SectionProjection_DrawsTheCrossedElementsOfTheAllowedClassIntoEachSampleLinesView()
        {
            var d = new TestDrawing();
            var reader = new Civil3DReaderService();
            var drafting = new Civil3DDraftingService();
            string group = HandleOf(d.GroupId);

            SliceResponseDto response = await _client.SendRequestAsync(Request(reader.ExtractSampleLineSegments(group), "IFCWALL"));

            Assert.True(response.Success, response.ErrorMessage);
            var sampleLines = reader.GetSampleLines(group).ToDictionary(s => s.SampleLineHandle);
            foreach (StationSliceResult result in response.StationResults)
            {
                // Segment ids have the form SL_<handle>_<n>, and the substring from 3 up to the
                // last underscore recovers the handle; for "SL_ABC_0" the last '_' is at 6, giving
                // Substring(3, 3) = "ABC".
                string sampleLine = result.SegmentId.Substring(3, result.SegmentId.LastIndexOf('_') - 3);
                // Each result is drawn into every section view of its sample line, on layer IFC
                // with color 1 and lineweight −1.
                foreach (string view in sampleLines[sampleLine].SectionViewHandles)
                    drafting.DrawIfcSection(result, view, SampleIfc, "IFC", 1, -1);
            }

            // Only Wall A (offsets -5..5, elevations 100..103) crosses a sample line; the slab is not allowed.
            Polyline wall = Assert.Single(d.InModelSpace<Polyline>());
            // Offsets −5..5 map to X 5..15 (offset + 10), and elevations 100..103 map to Y
            // −95..−92 (−100 + elevation − 95).
            Assert.Equal(new[] { (5.0, -95.0), (15.0, -95.0), (15.0, -92.0), (5.0, -92.0) },
                Enumerable.Range(0, 4).Select(i => (wall.GetPoint2dAt(i).X, wall.GetPoint2dAt(i).Y)));
            // Only SL-11's view received a drawing, so only that view is listed as projected for
            // the file.
            Assert.Equal(new[] { HandleOf(d.SectionViewOf(d.SampleLine11)) }, drafting.GetProjectedViewHandles(SampleIfc));
        }

        [Fact]
        public async Task ProfileProjection_DrawsTheCrossedElementsOfTheAllowedClassIntoTheProfileView()
        {
            var d = new TestDrawing();
            var reader = new Civil3DReaderService();
            var drafting = new Civil3DDraftingService();
            var view = reader.GetProfileViews().Single();

            SliceResponseDto response = await _client.SendRequestAsync(Request(reader.ExtractAlignmentSegments(view.AlignmentHandle, 5), "IFCWALL"));

            // The per-station loops are merged into one result keyed by the view handle, so the
            // whole profile is drawn by a single DrawIfcProfile call.
            var combined = new StationSliceResult { SegmentId = view.ObjectIdHandle, Success = true };
            foreach (ContourLoopDto loop in response.StationResults.SelectMany(r => r.ContourLoops))
                combined.ContourLoops.Add(loop);
            drafting.DrawIfcProfile(combined, view.ObjectIdHandle, view.AlignmentHandle, SampleIfc, "IFC", 1, -1);

            // Wall A at stations 10..12 and Wall B at 30..31 in a view at (0, 200) from elevation 95.
            var drawn = d.InModelSpace<Polyline>().Select(p => (p.GetPoint2dAt(0).X, p.GetPoint2dAt(2).X, p.GetPoint2dAt(2).Y)).OrderBy(p => p.Item1);
            // Points 0 and 2 are opposite rectangle corners, so each tuple holds the start
            // station, the end station and the mapped top: 200 + (103 − 95) = 208 for Wall A and
            // 200 + (104 − 95) = 209 for Wall B.
            Assert.Equal(new[] { (10.0, 12.0, 208.0), (30.0, 31.0, 209.0) }, drawn);
        }
    }
}
