// Stand-in for the product's IFC geometry engine, which is not part of this project. It speaks
// the plug-in's pipe protocol (see IpcClientService) so the client can be run and tested end
// to end, but its geometry is deliberately plain:
//   - it reads the IFC file as STEP text; an "element" is any instance that references an
//     IFCPRODUCTDEFINITIONSHAPE directly, and its class is that instance's entity type;
//   - an element's shape is reduced to the axis-aligned box of every IFCCARTESIANPOINT
//     reachable from its IFCPRODUCTDEFINITIONSHAPE; placements, transformations, curves and
//     tessellated point lists are not evaluated, so it is right only for files whose points
//     are already in world coordinates;
//   - a slice cuts each box's plan rectangle with the segment's plan line and returns the
//     rectangle (cut length x box height) as the loop.
//
// Usage: dotnet run --project stubs/GeometryEngine [pipeName]   (default Civil3DSlicer.Engine)
// Prints one line "Geometry engine stand-in listening on pipe '<name>'." and then serves
// connections until it is killed. One request per connection: one line of JSON in, one line
// of JSON out.

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Civil3DSlicer.Engine.Dto;

namespace GeometryEngine
{
    internal static class Program
    {
        private const string DefaultPipeName = "Civil3DSlicer.Engine";

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private static async Task Main(string[] args)
        {
            string pipeName = args.Length > 0 ? args[0] : DefaultPipeName;

            // The first instance exists (and listens) before the ready line is printed.
            NamedPipeServerStream listening = CreateServer(pipeName);
            Console.Out.WriteLine($"Geometry engine stand-in listening on pipe '{pipeName}'.");
            Console.Out.Flush();

            while (true)
            {
                await listening.WaitForConnectionAsync();
                NamedPipeServerStream connected = listening;
                // A new instance takes over listening before the connection is served, so
                // connections can overlap.
                listening = CreateServer(pipeName);
                _ = Task.Run(() => ServeAsync(connected));
            }
        }

        private static NamedPipeServerStream CreateServer(string pipeName)
        {
            return new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);
        }

        // One connection: read one JSON line, write one JSON line, close.
        private static async Task ServeAsync(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    string requestLine;
                    using (var reader = new StreamReader(pipe, Utf8NoBom, false, 4096, leaveOpen: true))
                    {
                        requestLine = await reader.ReadLineAsync();
                    }
                    if (requestLine == null)
                        return;

                    string replyLine = Handle(requestLine);
                    using (var writer = new StreamWriter(pipe, Utf8NoBom, 4096, leaveOpen: true))
                    {
                        writer.NewLine = "\n";
                        await writer.WriteLineAsync(replyLine);
                        await writer.FlushAsync();
                    }

                    // On Windows, closing the server end before the client has read would drop the reply.
                    if (OperatingSystem.IsWindows())
                        pipe.WaitForPipeDrain();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Connection failed: " + ex.Message);
                }
            }
        }

        private static string Handle(string requestLine)
        {
            RequestEnvelope request = JsonSerializer.Deserialize<RequestEnvelope>(requestLine, ReadOptions);
            if (request.Command == "ScanClasses")
                return JsonSerializer.Serialize(ScanClasses(request.IfcFilePath));
            if (request.Command == "Slice")
                return JsonSerializer.Serialize(Slice(request.Slice));
            return JsonSerializer.Serialize(new ScanClassesReply { ErrorMessage = $"Unknown command '{request.Command}'." });
        }

        private static ScanClassesReply ScanClasses(string path)
        {
            try
            {
                return new ScanClassesReply { Success = true, Classes = StepFile.Load(path).CountClasses() };
            }
            // Any failure to read the file (missing, not STEP, bad numbers) is reported, not thrown.
            catch (Exception ex)
            {
                return new ScanClassesReply { Success = false, ErrorMessage = ex.Message };
            }
        }

        private static SliceResponseDto Slice(SliceRequestDto request)
        {
            var boxes = new List<ElementBox>();
            try
            {
                foreach (string path in request.IfcFilePaths)
                    boxes.AddRange(StepFile.Load(path).GetElementBoxes(request.AllowedClasses));
            }
            catch (Exception ex)
            {
                return new SliceResponseDto { Success = false, ErrorMessage = ex.Message };
            }

            var results = new List<StationSliceResult>();
            foreach (ExtractionSegmentDto segment in request.Segments)
            {
                var result = new StationSliceResult { SegmentId = segment.SegmentId, Station = segment.Station, Success = true };
                foreach (ElementBox box in boxes)
                {
                    ContourLoopDto loop = CutBox(segment, box);
                    if (loop != null)
                        result.ContourLoops.Add(loop);
                }
                results.Add(result);
            }
            return new SliceResponseDto { Success = true, StationResults = results };
        }

        // Clips the segment's plan line against the box's XY rectangle (Liang-Barsky). Where it
        // crosses with non-zero length, returns the rectangle x0..x1 by minZ..maxZ in view terms.
        private static ContourLoopDto CutBox(ExtractionSegmentDto segment, ElementBox box)
        {
            double dx = segment.EndX - segment.StartX;
            double dy = segment.EndY - segment.StartY;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length == 0.0)
                return null;

            double t0 = 0.0, t1 = 1.0;
            if (!ClipEdge(-dx, segment.StartX - box.MinX, ref t0, ref t1)
                || !ClipEdge(dx, box.MaxX - segment.StartX, ref t0, ref t1)
                || !ClipEdge(-dy, segment.StartY - box.MinY, ref t0, ref t1)
                || !ClipEdge(dy, box.MaxY - segment.StartY, ref t0, ref t1)
                || !(t0 < t1))
                return null;

            double x0 = segment.StartValue + t0 * length;
            double x1 = segment.StartValue + t1 * length;
            return new ContourLoopDto
            {
                Points = new List<double[]>
                {
                    new[] { x0, box.MinZ },
                    new[] { x1, box.MinZ },
                    new[] { x1, box.MaxZ },
                    new[] { x0, box.MaxZ }
                }
            };
        }

        // One Liang-Barsky boundary: p is the line's direction against the boundary, q the start
        // point's distance inside it. Returns false when the line is entirely outside.
        private static bool ClipEdge(double p, double q, ref double t0, ref double t1)
        {
            if (p == 0.0)
                return q >= 0.0;
            double r = q / p;
            if (p < 0.0)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        /// <summary>What the client sends (same shape as the client's envelope).</summary>
        private sealed class RequestEnvelope
        {
            public string Command { get; set; }
            public string IfcFilePath { get; set; }
            public SliceRequestDto Slice { get; set; }
        }

        /// <summary>The answer to ScanClasses: each class → its instance count.</summary>
        private sealed class ScanClassesReply
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public Dictionary<string, int> Classes { get; set; }
        }
    }
}
