/*
 * The MOVESAMPLELINES command shifts the selected sample lines along their alignment by a
 * distance. The distance is either typed or measured by picking two points on an alignment. The
 * distance is reduced to its magnitude and kept as the next default, and the Forward/Backward
 * keyword then supplies the sign. All selected lines are edited in one transaction. For each line,
 * its parent alignment is found by scanning every alignment for the line's group, the target
 * station is bounds-checked, and then the station is written. Measuring runs a DrawJig that
 * projects the cursor onto the alignment and draws a guide line, a marker and a chainage label.
 * Its Station keyword lets the user type a chainage instead of picking a point.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchAlignmentProfileTools.Services
{
    public class SampleForwardService
    {
        /// <summary>
        /// This is static, so it keeps the last magnitude used across runs of the command in the
        /// same session and offers it as the default at the next prompt, starting at 100.
        /// </summary>
        private static double _defaultMeasureDistance = 100.0;

        [CommandMethod("MOVESAMPLELINES")]
        public static void MoveSampleLinesForward()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            Database db = doc.Database;
            CivilDocument civilDoc = CivilApplication.ActiveDocument;

            // 1. Prompt for the distance or 'Measure'
            PromptDoubleOptions pdo = new PromptDoubleOptions("\nEnter the distance to move the Sample Lines or [Measure]: ");
            // Typing Measure returns PromptStatus.Keyword rather than OK, so that case is handled
            // in its own branch below.
            pdo.Keywords.Add("Measure");
            pdo.AppendKeywordsToMessage = true;
            pdo.DefaultValue = _defaultMeasureDistance;
            // Pressing Enter accepts the stored default and returns OK with that value.
            pdo.UseDefaultValue = true;

            PromptDoubleResult pdr = ed.GetDouble(pdo);
            double distance = 0.0;
            bool hasDistance = false;

            if (pdr.Status == PromptStatus.Keyword && pdr.StringResult == "Measure")
            {
                // NaN marks a cancelled measurement, because a real measured value can be zero or
                // negative.
                distance = MeasureDistanceOnAlignment(ed, db);
                if (double.IsNaN(distance))
                {
                    ed.WriteMessage("\n[Canceled] Measurement aborted.");
                    return;
                }
                hasDistance = true;
                // For example, a start at chainage 1200 and an end at 1150 give -50, which is
                // shown here as 50.000.
                ed.WriteMessage($"\n[Measured Distance]: {Math.Abs(distance):F3}");
            }
            else if (pdr.Status == PromptStatus.OK)
            {
                distance = pdr.Value;
                hasDistance = true;
            }

            // This catches cancel, an empty reply and any other prompt status, and ends the
            // command without changing anything.
            if (!hasDistance)
            {
                return;
            }

            // Store absolute magnitude
            distance = Math.Abs(distance);
            _defaultMeasureDistance = distance;

            // 2. Select Sample Lines
            SelectionFilter filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "AECC_SAMPLE_LINE") });
            PromptSelectionOptions pso = new PromptSelectionOptions()
            {
                MessageForAdding = "\nSelect Sample Lines to move: "
            };

            PromptSelectionResult psr = ed.GetSelection(pso, filter);
            if (psr.Status != PromptStatus.OK)
            {
                return;
            }

            // 3. Prompt for direction (Forward/Backward)
            PromptKeywordOptions pko = new PromptKeywordOptions("\nSpecify move direction [Forward/Backward] <Forward>: ");
            pko.Keywords.Add("Forward");
            pko.Keywords.Add("Backward");
            // Pressing Enter chooses Forward.
            pko.Keywords.Default = "Forward";

            PromptResult pkr = ed.GetKeywords(pko);
            if (pkr.Status != PromptStatus.OK)
            {
                return;
            }

            // For example, distance 20 with Backward gives -20, so a line at station 540 moves to
            // 520.
            double signedDistance = (pkr.StringResult == "Backward") ? -distance : distance;

            // 4. Process selection
            int processed = 0;
            int skipped = 0;

            // Locking is needed because the command writes to the database; each line is opened
            // inside one transaction and upgraded to write within the per-line try.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in psr.Value.GetObjectIds())
                    {
                        // The as-cast returns null for any object that is not a SampleLine, and
                        // that object is skipped without being counted.
                        SampleLine sl = tr.GetObject(id, OpenMode.ForRead) as SampleLine;
                        if (sl == null) continue;

                        // An exception on one line is reported and counted as skipped, and the
                        // loop goes on. Changes already made to other lines still commit with the
                        // transaction.
                        try
                        {
                            // Find the parent alignment to check bounds
                            ObjectId parentAlignmentId = GetParentAlignment(tr, civilDoc, sl);
                            if (parentAlignmentId.IsNull)
                            {
                                ed.WriteMessage($"\n[Warning] Skipped '{sl.Name}': Could not find parent alignment.");
                                skipped++;
                                continue;
                            }

                            Alignment align = tr.GetObject(parentAlignmentId, OpenMode.ForRead) as Alignment;
                            if (align != null)
                            {
                                double currentStation = sl.Station;
                                double targetStation = currentStation + signedDistance;

                                // Checking if the target station is within alignment bounds
                                if (targetStation < align.StartingStation || targetStation > align.EndingStation)
                                {
                                    ed.WriteMessage($"\n[Warning] Skipped '{sl.Name}': Target station ({targetStation:F2}) is outside bounds.");
                                    skipped++;
                                    continue;
                                }

                                // Update the sample line station
                                sl.UpgradeOpen();
                                sl.Station = targetStation;
                                processed++;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            ed.WriteMessage($"\n[Error] Failed to move Sample Line '{sl.Name}': {ex.Message}");
                            skipped++;
                        }
                    }
                    // One commit saves the new stations of every moved line together.
                    tr.Commit();
                }
            }

            // The skipped count is added to the message only when it is above zero.
            ed.WriteMessage($"\n[Completed] Successfully moved {processed} Sample Line(s). " +
                            (skipped > 0 ? $"Skipped {skipped} item(s)." : ""));
        }

        /// <summary>
        /// Returns the end chainage minus the start chainage, so the result is negative when the
        /// end point lies before the start. It returns NaN if the alignment pick or either point
        /// pick is cancelled.
        /// </summary>
        private static double MeasureDistanceOnAlignment(Editor ed, Database db)
        {
            PromptEntityOptions peo = new PromptEntityOptions("\nSelect an Alignment to measure along: ");
            peo.SetRejectMessage("\nSelected object must be an Alignment.");
            // Passing true for exact match accepts only the Alignment class itself.
            peo.AddAllowedClass(typeof(Alignment), true);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return double.NaN;

            ObjectId alignId = per.ObjectId;
            double startChainage = 0.0;
            double endChainage = 0.0;
            Point3d startPt = Point3d.Origin;
            Point3d endPt = Point3d.Origin;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Alignment align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                // Returning here disposes the transaction without a commit, which is harmless
                // because the alignment is only read.
                if (align == null) return double.NaN;

                // Get start point
                if (!SelectPointOnAlignment(ed, align, "Specify start point on Alignment", out startPt, out startChainage))
                {
                    return double.NaN;
                }

                // Get end point with jig from start point
                if (!SelectPointOnAlignment(ed, align, "Specify end point on Alignment", out endPt, out endChainage, true, startPt))
                {
                    return double.NaN;
                }

                tr.Commit();
            }

            // Example: 1150 - 1200 = -50.
            return endChainage - startChainage;
        }

        /// <summary>
        /// Repeats until the user makes a valid pick, types a valid station, or cancels. The
        /// chainage comes straight from a typed station, or from StationOffset on the projected
        /// pick point.
        /// </summary>
        private static bool SelectPointOnAlignment(Editor ed, Alignment align, string prompt, out Point3d projectedPoint, out double chainage, bool useBasePoint = false, Point3d basePoint = default)
        {
            projectedPoint = Point3d.Origin;
            chainage = 0.0;

            while (true)
            {
                // A new jig is made on each pass so that the keyword and point from a previous
                // drag are not carried over.
                LocationPointJig jig = new LocationPointJig(align, prompt, useBasePoint, basePoint);
                PromptResult res = ed.Drag(jig);

                if (res.Status == PromptStatus.Keyword && jig.Keyword == "Station")
                {
                    PromptDoubleOptions pdo = new PromptDoubleOptions("\nEnter chainage (e.g. 15650.688): ");
                    PromptDoubleResult pdr = ed.GetDouble(pdo);
                    // Any status other than OK or Cancel, such as an empty reply, falls through to
                    // the continue below and restarts the drag.
                    if (pdr.Status == PromptStatus.OK)
                    {
                        double reqStation = pdr.Value;
                        // Validate bounds
                        if (reqStation < align.StartingStation || reqStation > align.EndingStation)
                        {
                            ed.WriteMessage($"\n[Error] Station {reqStation:F3} is outside alignment bounds ({align.StartingStation:F3} to {align.EndingStation:F3}). Try again.");
                            continue;
                        }
                        chainage = reqStation;
                        double px = 0.0, py = 0.0;
                        try
                        {
                            // An offset of 0 places the point on the alignment at the requested
                            // station.
                            align.PointLocation(chainage, 0.0, ref px, ref py);
                            projectedPoint = new Point3d(px, py, 0.0);
                            return true;
                        }
                        catch (System.Exception ex)
                        {
                            ed.WriteMessage($"\n[Error] Could not locate station geometry: {ex.Message}");
                            continue;
                        }
                    }
                    else if (pdr.Status == PromptStatus.Cancel)
                    {
                        return false;
                    }
                    continue;
                }
                else if (res.Status == PromptStatus.OK)
                {
                    // This is the jig's last projection: the closest point on the alignment, or
                    // the raw cursor point if that projection threw an exception.
                    projectedPoint = jig.ProjectedPoint;
                    double offset = 0.0;
                    // Converts the picked point back to a station. The offset is not used.
                    align.StationOffset(projectedPoint.X, projectedPoint.Y, ref chainage, ref offset);
                    return true;
                }

                // Cancel and any other status end the pick with false, which the caller turns into
                // NaN.
                return false;
            }
        }

        /// <summary>
        /// Scans every alignment in the document and returns the first one whose sample line groups
        /// include the line's group. It returns ObjectId.Null when none does. The scan runs once
        /// for each selected line.
        /// </summary>
        private static ObjectId GetParentAlignment(Transaction tr, CivilDocument civilDoc, SampleLine sl)
        {
            ObjectId sampleLineGroupId = sl.GroupId;
            var alignmentIds = civilDoc.GetAlignmentIds();
            foreach (ObjectId alignId in alignmentIds)
            {
                Alignment align = tr.GetObject(alignId, OpenMode.ForRead) as Alignment;
                if (align != null && align.GetSampleLineGroupIds().Contains(sampleLineGroupId))
                {
                    return alignId;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Shows the cursor, its projection onto the alignment, a marker and a chainage label while
        /// a point is being chosen. It exposes the projected point and any typed keyword for the
        /// caller.
        /// </summary>
        private class LocationPointJig : DrawJig
        {
            private Point3d _currentPoint;
            private Point3d _projectedPoint;
            private Alignment _align;
            private string _prompt;
            private bool _useBasePoint;
            private Point3d _basePoint;

            public Point3d ProjectedPoint
            {
                get { return _projectedPoint; }
            }

            /// <summary>
            /// Set only when the user types a keyword during the drag, and read by the caller once
            /// Drag returns.
            /// </summary>
            public string Keyword { get; private set; } = string.Empty;

            public LocationPointJig(Alignment align, string prompt, bool useBasePoint = false, Point3d basePoint = default)
            {
                _align = align;
                _prompt = prompt;
                _useBasePoint = useBasePoint;
                _basePoint = basePoint;
            }

            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                JigPromptPointOptions jigOptions = new JigPromptPointOptions("\n" + _prompt + " or [Station]: ");
                jigOptions.Keywords.Add("Station");
                jigOptions.AppendKeywordsToMessage = false;
                // Typed 3D coordinates are accepted, and a blank reply (Enter or space) ends the
                // input.
                jigOptions.UserInputControls = UserInputControls.Accept3dCoordinates | UserInputControls.AnyBlankTerminatesInput;

                if (_useBasePoint)
                {
                    jigOptions.UseBasePoint = true;
                    jigOptions.BasePoint = _basePoint;
                }

                var result = prompts.AcquirePoint(jigOptions);
                if (result.Status == PromptStatus.Keyword)
                {
                    Keyword = result.StringResult;
                    return SamplerStatus.OK;
                }

                if (result.Status != PromptStatus.OK)
                {
                    return SamplerStatus.Cancel;
                }

                // Cursor moves under 0.001 return NoChange, which skips the projection and the
                // redraw. Because _currentPoint starts at the origin, a first sample at the origin
                // also counts as no change.
                if (_currentPoint.DistanceTo(result.Value) < 1e-3)
                {
                    return SamplerStatus.NoChange;
                }

                _currentPoint = result.Value;

                // Project point onto the alignment curve
                try
                {
                    // Passing false means the closest point is taken on the alignment itself, not
                    // on an extension past its ends.
                    _projectedPoint = _align.GetClosestPointTo(_currentPoint, false);
                }
                catch
                {
                    _projectedPoint = _currentPoint;
                }

                return SamplerStatus.OK;
            }

            protected override bool WorldDraw(WorldDraw draw)
            {
                // Draw visual line from cursor point to projected point
                draw.SubEntityTraits.TrueColor = new Autodesk.AutoCAD.Colors.EntityColor(255, 0, 0); // Red guide line
                draw.SubEntityTraits.LineWeight = LineWeight.LineWeight030; // Thicker line

                // The guide line is drawn only when the cursor lies off the alignment by more than
                // the tolerance.
                if (_currentPoint.DistanceTo(_projectedPoint) > 1e-3)
                {
                    using (Line guideLine = new Line(_currentPoint, _projectedPoint))
                    {
                        guideLine.ColorIndex = 1; // Red line
                        draw.Geometry.Draw(guideLine);
                    }
                }

                // Draw a circle marker at the projected position
                double markerRadius = _currentPoint.DistanceTo(_projectedPoint) * 0.05 + 1.0;
                if (markerRadius < 0.5) markerRadius = 0.5;

                using (Circle circle = new Circle())
                {
                    circle.Center = _projectedPoint;
                    circle.Radius = markerRadius;
                    circle.Normal = Vector3d.ZAxis;
                    circle.ColorIndex = 1; // Red circle
                    draw.Geometry.Draw(circle);
                }

                // Draw the chainage label
                try
                {
                    double chainage = 0.0;
                    double offset = 0.0;
                    _align.StationOffset(_projectedPoint.X, _projectedPoint.Y, ref chainage, ref offset);

                    using (DBText text = new DBText())
                    {
                        text.Position = _projectedPoint + new Vector3d(markerRadius * 1.5, markerRadius * 1.5, 0);
                        // With radius 3 the text is 4.5 high and sits 4.5 units up and right of
                        // the marker. The height never falls below 1.0.
                        text.Height = markerRadius * 1.5 > 1.0 ? markerRadius * 1.5 : 1.0;
                        text.TextString = $"CH: {chainage:F2}";
                        text.ColorIndex = 2; // Yellow label
                        draw.Geometry.Draw(text);
                    }
                }
                catch
                {
                }

                // Returning true tells the jig that all drawing was done here.
                return true;
            }
        }
    }
}
