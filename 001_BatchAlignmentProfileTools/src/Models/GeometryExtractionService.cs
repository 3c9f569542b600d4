/*
 * Converts Civil 3D alignment, profile and section geometry over a requested range into AutoCAD
 * polylines. The result is null when fewer than two vertices come out or an exception is caught.
 * The alignment and profile extractors clamp the range to the object's own stations and sort its
 * pieces by start station. They then add one vertex at the start of a tangent or line, one bulged
 * vertex at the start of an arc, stepped vertices for anything else, and a closing vertex at the
 * end station. The section extractor walks the section's points instead. Returned polylines are
 * not added to any database by this code.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Section = Autodesk.Civil.DatabaseServices.Section;

namespace BatchAlignmentProfileTools.Models
{
    /// <summary>
    /// Handles extraction of geometry from Civil 3D objects.
    /// Performs clipping directly on the object coordinates.
    /// </summary>
    public static class GeometryExtractionService
    {
        #region Helper Methods

        /// <summary>
        /// Puts pt at the requested offset, but takes the bearing (radians from +X, via Atan2) from
        /// two centreline points 0.01 apart.
        /// </summary>
        private static void GetAlignmentPointAndTangent(Alignment alignment, double station, double offset, out Point2d pt, out double bearing)
        {
            // Get Point
            double x = 0, y = 0;
            alignment.PointLocation(station, offset, ref x, ref y);
            pt = new Point2d(x, y);

            // Get Bearing (Direction at station)
            // Note: offset doesn't affect bearing for most methods, but for LOD computation 
            // we usually care about the station.
            double xc = 0, yc = 0;
            alignment.PointLocation(station, 0, ref xc, ref yc);

            double dstation = 0.01;
            // Near the end station there is no room to look ahead, so it samples 0.01 behind
            // instead; at station 99.995 on an alignment ending at 100 it samples 99.985.
            if (station + dstation > alignment.EndingStation) dstation = -0.01;

            double x2 = 0, y2 = 0;
            alignment.PointLocation(station + dstation, 0, ref x2, ref y2);

            // When sampling backwards the subtraction order is swapped, so the bearing still
            // points in the direction of increasing station.
            if (dstation > 0)
                bearing = Math.Atan2(y2 - yc, x2 - xc);
            else
                bearing = Math.Atan2(yc - y2, xc - x2);
        }

        /// <summary>
        /// Gives the bulge of the arc through three points as 2·h/c, where h is pMid's distance
        /// from the chord p1–p2 and c is the chord length. For p1 (0,0), pMid (5,2), p2 (10,0):
        /// cross 20, h 2, c 10, so the magnitude is 0.4, and the sign is negated to -0.4 because
        /// pMid is left of the chord.
        /// </summary>
        private static double CalculateBulge(Point2d p1, Point2d pMid, Point2d p2)
        {
            // Distance of midpoint p1-p2 to pMid
            double chordLen = p1.GetDistanceTo(p2);
            // A chord shorter than 0.001 would make the division blow up, so such a piece is drawn
            // straight.
            if (chordLen < 0.001) return 0.0;

            // Area of triangle = 0.5 * base * height
            // Area = 0.5 * chordLen * distance
            // dist = 2 * Area / chordLen

            double crossProd = (p2.X - p1.X) * (pMid.Y - p1.Y) - (p2.Y - p1.Y) * (pMid.X - p1.X);
            // The cross product's magnitude equals chord length times perpendicular distance, so
            // dividing by the chord leaves the distance.
            double distance = Math.Abs(crossProd) / chordLen;

            // Simple bulge calculation: 2 * distance / chordLen
            double bulge = 2.0 * distance / chordLen;

            // Determine sign (left or right)
            // If crossProd > 0, point is Left of the line P1->P2.
            // For AutoCAD Polylines, positive bulge = Left turn.
            if (crossProd > 0) bulge = -bulge;

            // The bulge is 2·h/c, the same as tan(θ/4) for a true arc.
            return bulge;
        }

        #endregion

        #region Profile Extraction

        /// <summary>
        /// Vertices are placed in the profile view's drawing coordinates, not in station and
        /// elevation. The transaction is used to read the view's style.
        /// </summary>
        public static Polyline ExtractFromProfile(Transaction tr, Profile prof, ProfileView pv, double startSta, double endSta, double step, double elevationOffset = 0.0)
        {
            Polyline poly = null;
            try
            {
                startSta = Math.Max(startSta, prof.StartingStation);
                endSta = Math.Min(endSta, prof.EndingStation);
                // A request entirely outside the profile gives null; asking for 500–600 on a
                // profile spanning 0–400 clamps to 500 and 400.
                if (startSta >= endSta) return null;

                Autodesk.Civil.DatabaseServices.Styles.ProfileViewStyle? pvStyle = tr.GetObject(((Autodesk.Aec.DatabaseServices.Entity)pv).StyleId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Styles.ProfileViewStyle;
                // A circular curve only stays a circle on screen when vertical exaggeration is 1,
                // within 0.001. Otherwise arcs fall through to stepping. A missing style counts as
                // exaggeration 1.
                bool isTrueScale = Math.Abs((pvStyle != null ? pvStyle.GraphStyle.VerticalExaggeration : 1.0) - 1.0) < 0.001;

                poly = new Polyline();
                int count = 0;

                void AddVertex(double sta, double extraBulge)
                {
                    double elev = prof.ElevationAt(sta) + elevationOffset;
                    double x = 0, y = 0;
                    pv.FindXYAtStationAndElevation(sta, elev, ref x, ref y);

                    Point2d p = new Point2d(x, y);
                    if (count > 0)
                    {
                        // A point within 0.001 of the last vertex is not added again. A nonzero
                        // bulge is moved onto that last vertex instead, so the arc still starts
                        // there.
                        if (poly.GetPoint2dAt(count - 1).GetDistanceTo(p) < 0.001)
                        {
                            if (Math.Abs(extraBulge) > 0.0001) poly.SetBulgeAt(count - 1, extraBulge);
                            return;
                        }
                    }
                    // In AutoCAD a vertex's bulge shapes the segment from it to the next vertex.
                    // The arc's bulge therefore bends the segment to the following entity's start
                    // or to endSta.
                    poly.AddVertexAt(count++, p, extraBulge, 0, 0);
                }

                // We build a list to iterate easier
                List<ProfileEntity> entities = new List<ProfileEntity>();
                // If enumeration throws, the list is left partial or empty; an empty list falls
                // back to uniform stepping.
                try { foreach (ProfileEntity pe in prof.Entities) entities.Add(pe); } catch { }
                // Vertices are appended in order, so sorting by start station keeps the polyline
                // running along increasing station.
                entities.Sort((a, b) => a.StartStation.CompareTo(b.StartStation));

                if (entities.Count == 0)
                {
                    // step must be positive for this loop to end. From 0 to 25 with step 10 it
                    // adds 0, 10 and 20, and the closing call adds 25.
                    for (double s = startSta; s < endSta; s += step) AddVertex(s, 0);
                }
                else
                {
                    foreach (var entity in entities)
                    {
                        double s1 = Math.Max(entity.StartStation, startSta);
                        double s2 = Math.Min(entity.EndStation, endSta);
                        // Clipping each entity to the range drops entities wholly outside it and
                        // trims those that straddle an end.
                        if (s1 >= s2) continue;

                        if (entity is ProfileTangent)
                        {
                            // Only the start vertex is needed; the straight segment runs to
                            // whichever vertex is added next.
                            AddVertex(s1, 0);
                        }
                        else if (entity is ProfileCircular && isTrueScale)
                        {
                            // Calculate Bulge for the arc
                            double sMid = (s1 + s2) / 2.0;

                            // Start
                            double z1 = prof.ElevationAt(s1) + elevationOffset;
                            double x1 = 0, y1 = 0;
                            pv.FindXYAtStationAndElevation(s1, z1, ref x1, ref y1);
                            Point2d p1 = new Point2d(x1, y1);

                            // Mid
                            double zM = prof.ElevationAt(sMid) + elevationOffset;
                            double xM = 0, yM = 0;
                            pv.FindXYAtStationAndElevation(sMid, zM, ref xM, ref yM);
                            Point2d pM = new Point2d(xM, yM);

                            // End
                            double z2 = prof.ElevationAt(s2) + elevationOffset;
                            double x2 = 0, y2 = 0;
                            pv.FindXYAtStationAndElevation(s2, z2, ref x2, ref y2);
                            Point2d p2 = new Point2d(x2, y2);

                            // The bulge is measured on view coordinates, so the start, middle and
                            // end points must all be mapped through the view first.
                            double bulge = CalculateBulge(p1, pM, p2);
                            AddVertex(s1, bulge);
                        }
                        else
                        {
                            // Linear approximation for Parabola or elevated/exaggerated views
                            for (double s = s1; s < s2; s += step) AddVertex(s, 0);
                        }
                    }
                }

                // The closing vertex is always requested; the dedup check drops it if the last
                // vertex already sits there.
                AddVertex(endSta, 0);

                // A single vertex is not a usable polyline, so it is disposed rather than
                // returned.
                if (poly.NumberOfVertices < 2) { poly.Dispose(); return null; }
                return poly;
            }
            catch (Exception ex)
            {
                // A partly built polyline is disposed on failure so no unowned entity is left
                // behind.
                poly?.Dispose();
                System.Console.WriteLine($"[GeometryExtractionService] ExtractFromProfile failed: {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Alignment Extraction

        /// <summary>
        /// Same structure as the profile extractor, but in plan coordinates at a constant offset.
        /// Arcs always get a bulge here, because plan view has no exaggeration.
        /// </summary>
        public static Polyline ExtractFromAlignment(Transaction tr, Alignment align, double startSta, double endSta, double step, double offset)
        {
            try
            {
                startSta = Math.Max(startSta, align.StartingStation);
                endSta = Math.Min(endSta, align.EndingStation);
                if (startSta >= endSta) return null;

                Polyline poly = new Polyline();
                int count = 0;

                void AddVertex(Point2d p, double extraBulge)
                {
                    if (count > 0)
                    {
                        if (poly.GetPoint2dAt(count - 1).GetDistanceTo(p) < 0.001)
                        {
                            if (Math.Abs(extraBulge) > 0.0001) poly.SetBulgeAt(count - 1, extraBulge);
                            return;
                        }
                    }
                    poly.AddVertexAt(count++, p, extraBulge, 0, 0);
                }

                void AddVertexAtStation(double sta, double extraBulge)
                {
                    AddVertex(GetAlignmentPoint(align, sta, offset), extraBulge);
                }

                List<AlignmentSubEntity> entities = new List<AlignmentSubEntity>();
                try
                {
                    foreach (AlignmentEntity ae in align.Entities)
                    {
                        // Each alignment entity is flattened into its sub-entities, so every line,
                        // arc or other piece is classified on its own.
                        for (int i = 0; i < ae.SubEntityCount; i++) entities.Add(ae[i]);
                    }
                }
                catch { }
                entities.Sort((a, b) => a.StartStation.CompareTo(b.StartStation));

                if (entities.Count == 0)
                {
                    for (double s = startSta; s < endSta; s += step) AddVertexAtStation(s, 0);
                }
                else
                {
                    foreach (var entity in entities)
                    {
                        double s1 = Math.Max(entity.StartStation, startSta);
                        double s2 = Math.Min(entity.EndStation, endSta);
                        if (s1 >= s2) continue;

                        if (entity is AlignmentSubEntityLine)
                        {
                            AddVertexAtStation(s1, 0);
                        }
                        else if (entity is AlignmentSubEntityArc)
                        {
                            // Arcs can bulge out beyond chord in plan view if offset
                            double sMid = (s1 + s2) / 2.0;

                            Point2d p1 = GetAlignmentPoint(align, s1, offset);
                            Point2d pM = GetAlignmentPoint(align, sMid, offset);
                            Point2d p2 = GetAlignmentPoint(align, s2, offset);

                            // A curve parallel to an arc is a concentric arc, so three offset
                            // points still define an exact bulge.
                            double bulge = CalculateBulge(p1, pM, p2);
                            AddVertexAtStation(s1, bulge);
                        }
                        else
                        {
                            // Any other sub-entity type has no exact polyline form and is
                            // approximated by chords every step.
                            for (double s = s1; s < s2; s += step) AddVertexAtStation(s, 0);
                        }
                    }
                }

                AddVertexAtStation(endSta, 0);

                if (poly.NumberOfVertices < 2) { poly.Dispose(); return null; }
                return poly;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[GeometryExtractionService] ExtractFromAlignment failed: {ex.Message}");
                return null;
            }
        }
        #endregion
        #region Section Extraction

        /// <summary>
        /// Walks the section points in their stored order and keeps those whose offset lies within
        /// [startOff, endOff]. It adds interpolated vertices where the ground line crosses either
        /// bound. The crossing tests only detect left-to-right crossings, so the points are
        /// expected in increasing offset.
        /// </summary>
        public static Polyline ExtractFromSection(Transaction tr, Section sec, SectionView secView, double startOff, double endOff, double step, double elevationOffset = 0.0)
        {
            Polyline poly = null;
            try
            {
                poly = new Polyline();
                int count = 0;

                void AddVertex(double off, double elev)
                {
                    double x = 0, y = 0;
                    secView.FindXYAtOffsetAndElevation(off, elev, ref x, ref y);
                    Point2d p = new Point2d(x, y);
                    if (count > 0)
                    {
                        // Near-duplicate points are simply dropped; section vertices never carry a
                        // bulge.
                        if (poly.GetPoint2dAt(count - 1).GetDistanceTo(p) < 0.001) return;
                    }
                    poly.AddVertexAt(count++, p, 0, 0, 0);
                }

                var points = sec.SectionPoints;
                bool hasPrevious = false;
                double pOff = 0, pElev = 0;

                foreach (SectionPoint sp in points)
                {
                    Point3d loc = sp.Location;
                    double off = loc.X; // X is offset
                    double elev = loc.Y; // Y is elevation

                    if (hasPrevious)
                    {
                        // Interpolate Start
                        if (pOff < startOff && off >= startOff)
                        {
                            // Inserts a vertex exactly at startOff between the previous point and
                            // the first point at or past it.
                            double iElev = InterpolateY(startOff, pOff, pElev, off, elev);
                            AddVertex(startOff, iElev + elevationOffset);
                        }

                        // Interpolate End
                        if (pOff <= endOff && off > endOff)
                        {
                            double iElev = InterpolateY(endOff, pOff, pElev, off, elev);
                            AddVertex(endOff, iElev + elevationOffset);
                            // Nothing beyond endOff is wanted, so the walk stops once the boundary
                            // vertex is added. The current point, being past endOff, is not added.
                            break;
                        }
                    }

                    // Bounds are inclusive; a point exactly at startOff duplicates the
                    // interpolated vertex and is dropped by AddVertex.
                    if (off >= startOff && off <= endOff)
                    {
                        AddVertex(off, elev + elevationOffset);
                    }

                    pOff = off;
                    pElev = elev;
                    hasPrevious = true;
                }

                if (poly.NumberOfVertices < 2) { poly.Dispose(); return null; }
                return poly;
            }
            catch (Exception ex)
            {
                poly?.Dispose();
                System.Console.WriteLine($"[GeometryExtractionService] ExtractFromSection failed: {ex.Message}");
                return null;
            }
        }
        #endregion

        internal static Point2d GetAlignmentPoint(Alignment alignment, double station, double offset)
        {
            double x = 0, y = 0;
            alignment.PointLocation(station, offset, ref x, ref y);
            return new Point2d(x, y);
        }

        #region Helper Methods

        /// <summary>
        /// Linear interpolation that also extrapolates when xt is outside x0–x1. With x0 -5, y0
        /// 100, x1 5, y1 102 and xt 0, t is 0.5 and the result is 101. Nearly equal x values return
        /// y0 rather than dividing by almost zero.
        /// </summary>
        internal static double InterpolateY(double xt, double x0, double y0, double x1, double y1)
        {
            double dx = x1 - x0;
            if (Math.Abs(dx) < 1e-10) return y0;
            double t = (xt - x0) / dx;
            return y0 + (t * (y1 - y0));
        }
        #endregion
    }
}
