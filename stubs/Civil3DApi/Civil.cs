// Stand-in for the Civil 3D .NET API (Autodesk.Civil.*, Autodesk.Aec.DatabaseServices): plain
// in-memory objects, only the members the plug-in calls. An alignment is a polyline path
// (station = start station + distance along it, offset positive to the right); profile and
// section views map station-or-offset and elevation to X,Y linearly from their origin.
// The Create members that take plan points, stations and widths are how the stand-in host and
// the tests lay out a drawing. Civil 3D is not on these machines; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Autodesk.Aec.DatabaseServices
{
    /// <summary>Base of the Civil objects: an entity with a style.</summary>
    public abstract class Entity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        public ObjectId StyleId { get; set; }
    }
}

namespace Autodesk.Civil
{
    public enum CurveParamType
    {
        Radius
    }

    public enum CurveType
    {
        Arc
    }

    public enum FeatureLinePointType
    {
        AllPoints
    }
}

namespace Autodesk.Civil.ApplicationServices
{
    public static class CivilApplication
    {
        /// <summary>The Civil view of the active drawing.</summary>
        public static CivilDocument ActiveDocument =>
            CivilDocument.GetCivilDocument(
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database
                ?? throw new InvalidOperationException("No active document."));
    }

    /// <summary>
    /// The Civil objects and styles of one drawing. The styles a new drawing starts with are
    /// created the first time the drawing is seen, as a drawing template would hold them.
    /// </summary>
    public class CivilDocument
    {
        private static readonly ConditionalWeakTable<Database, CivilDocument> _documents =
            new ConditionalWeakTable<Database, CivilDocument>();

        private readonly Database _database;

        private CivilDocument(Database database)
        {
            _database = database;
            Styles = new StylesRoot(database);
        }

        public static CivilDocument GetCivilDocument(Database database) =>
            _documents.GetValue(database, db => new CivilDocument(db));

        public StylesRoot Styles { get; }

        public ObjectIdCollection GetAlignmentIds() => IdsOf<Alignment>();

        public ObjectIdCollection GetSiteIds() => IdsOf<Site>();

        public ObjectIdCollection GetSurfaceIds() => IdsOf<Surface>();

        private ObjectIdCollection IdsOf<T>() where T : DBObject =>
            new ObjectIdCollection(_database.ObjectsOf<T>().Select(o => o.ObjectId));
    }

    public class StylesRoot
    {
        internal StylesRoot(Database db)
        {
            LabelStyle label = Add(db, new LabelStyle { Name = "Standard" });
            AlignmentStyles.Add(Add(db, new AlignmentStyle { Name = "Standard" }));
            ProfileStyles.Add(Add(db, new ProfileStyle { Name = "Standard" }));
            ProfileViewStyles.Add(Add(db, new ProfileViewStyle { Name = "Standard" }));
            var elevations = Add(db, new ProfileDataBandStyle { Name = "Elevations and Stations" });
            var bandSet = new ProfileViewBandSetStyle { Name = "Standard" };
            bandSet.BottomItems.Add(new BandSetItem { BandStyleId = elevations.ObjectId });
            ProfileViewBandSetStyles.Add(Add(db, bandSet));

            var alignmentLabels = new AlignmentLabelSetStyle { Name = "Standard" };
            alignmentLabels.Items.Add(new AlignmentLabelSetItem { LabelStyleType = LabelStyleType.AlignmentMajorStation, LabelStyleId = label.ObjectId, Increment = 100 });
            alignmentLabels.Items.Add(new AlignmentLabelSetItem { LabelStyleType = LabelStyleType.AlignmentMinorStation, LabelStyleId = label.ObjectId, Increment = 20 });
            LabelSetStyles.AlignmentLabelSetStyles.Add(Add(db, alignmentLabels));
            LabelSetStyles.AlignmentLabelSetStyles.Add(Add(db, new AlignmentLabelSetStyle { Name = "_No Labels" }));

            var profileLabels = new ProfileLabelSetStyle { Name = "Standard" };
            profileLabels.Items.Add(new ProfileLabelSetItem { LabelStyleType = LabelStyleType.ProfileMajorStation, LabelStyleId = label.ObjectId, Increment = 100 });
            profileLabels.Items.Add(new ProfileLabelSetItem { LabelStyleType = LabelStyleType.ProfileGradeBreak, LabelStyleId = label.ObjectId });
            LabelSetStyles.ProfileLabelSetStyles.Add(Add(db, profileLabels));
            LabelSetStyles.ProfileLabelSetStyles.Add(Add(db, new ProfileLabelSetStyle { Name = "_No Labels" }));
        }

        public StyleCollectionBase AlignmentStyles { get; } = new StyleCollectionBase();
        public StyleCollectionBase ProfileStyles { get; } = new StyleCollectionBase();
        public StyleCollectionBase ProfileViewStyles { get; } = new StyleCollectionBase();
        public StyleCollectionBase ProfileViewBandSetStyles { get; } = new StyleCollectionBase();
        public LabelSetStylesRoot LabelSetStyles { get; } = new LabelSetStylesRoot();

        private static T Add<T>(Database db, T style) where T : StyleBase
        {
            db.Add(style);
            return style;
        }
    }

    public class LabelSetStylesRoot
    {
        public StyleCollectionBase AlignmentLabelSetStyles { get; } = new StyleCollectionBase();
        public ProfileLabelSetStyleCollection ProfileLabelSetStyles { get; } = new ProfileLabelSetStyleCollection();
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public abstract class StyleBase : DBObject
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>The styles of one kind, looked up by name ignoring case.</summary>
    public class StyleCollectionBase : IEnumerable<ObjectId>
    {
        private readonly List<StyleBase> _styles = new List<StyleBase>();

        public bool Contains(string name) => _styles.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId this[string name] =>
            _styles.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
            ?? throw new ArgumentException("No style named '" + name + "'.");

        internal void Add(StyleBase style) => _styles.Add(style);

        public IEnumerator<ObjectId> GetEnumerator() => _styles.Select(s => s.ObjectId).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProfileLabelSetStyleCollection : StyleCollectionBase
    {
    }

    public class AlignmentStyle : StyleBase
    {
    }

    public class ProfileStyle : StyleBase
    {
    }

    public class LabelStyle : StyleBase
    {
    }

    public class GraphStyle
    {
        public double VerticalExaggeration { get; set; } = 1.0;
    }

    public class ProfileViewStyle : StyleBase
    {
        public GraphStyle GraphStyle { get; } = new GraphStyle();
    }

    public class BandStyle : StyleBase
    {
    }

    public class ProfileDataBandStyle : BandStyle
    {
    }

    public class BandSetItem
    {
        public ObjectId BandStyleId { get; set; }
    }

    public class ProfileViewBandSetStyle : StyleBase
    {
        internal List<BandSetItem> BottomItems { get; } = new List<BandSetItem>();

        public IList<BandSetItem> GetBottomBandSetItems() => BottomItems.ToList();
    }

    public class AlignmentLabelSetItem
    {
        public LabelStyleType LabelStyleType { get; set; }
        public ObjectId LabelStyleId { get; set; }
        public double Increment { get; set; }
    }

    public class AlignmentLabelSetStyle : StyleBase
    {
        internal List<AlignmentLabelSetItem> Items { get; } = new List<AlignmentLabelSetItem>();

        public int Count => Items.Count;

        public AlignmentLabelSetItem this[int index] => Items[index];
    }

    public class ProfileLabelSetItem
    {
        public LabelStyleType LabelStyleType { get; set; }
        public ObjectId LabelStyleId { get; set; }
        public double Increment { get; set; }
        public DimensionAnchorOptionType DimensionAnchorOption { get; set; }
        public double DimensionAnchorValue { get; set; }

        /// <summary>The alignment geometry points this item labels.</summary>
        public Dictionary<AlignmentPointType, bool> GetLabeledAlignmentGeometryPoints() =>
            Enum.GetValues<AlignmentPointType>().ToDictionary(t => t, t => true);
    }

    public class ProfileLabelSetStyle : StyleBase, IEnumerable<ProfileLabelSetItem>
    {
        internal List<ProfileLabelSetItem> Items { get; } = new List<ProfileLabelSetItem>();

        public int Count => Items.Count;

        public ProfileLabelSetItem this[int index] => Items[index];

        public IEnumerator<ProfileLabelSetItem> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    using AecEntity = Autodesk.Aec.DatabaseServices.Entity;

    public enum LabelStyleType
    {
        AlignmentMajorStation,
        AlignmentMinorStation,
        ProfileMajorStation,
        ProfileMinorStation,
        ProfileHorizontalGeometryPoint,
        ProfileLine,
        ProfileSagCurve,
        ProfileCrestCurve,
        ProfileGradeBreak
    }

    public enum ProfileType
    {
        EG
    }

    public enum DimensionAnchorOptionType
    {
        GraphTop
    }

    public enum AlignmentPointType
    {
        AlignmentBeginning,
        AlignmentEnd
    }

    public class Site : DBObject
    {
        public string Name { get; set; } = string.Empty;
    }

    public class PolylineOptions
    {
        public ObjectId PlineId { get; set; }
        public bool AddCurvesBetweenTangents { get; set; }
        public bool EraseExistingEntities { get; set; }
    }

    public class AlignmentSubEntity
    {
        internal AlignmentSubEntity(double startStation, double endStation)
        {
            StartStation = startStation;
            EndStation = endStation;
        }

        public double StartStation { get; }
        public double EndStation { get; }
    }

    public class AlignmentSubEntityLine : AlignmentSubEntity
    {
        internal AlignmentSubEntityLine(double startStation, double endStation) : base(startStation, endStation)
        {
        }
    }

    public class AlignmentSubEntityArc : AlignmentSubEntity
    {
        internal AlignmentSubEntityArc(double startStation, double endStation) : base(startStation, endStation)
        {
        }
    }

    /// <summary>One tangent or curve of an alignment; it has a single sub-entity.</summary>
    public class AlignmentEntity
    {
        private readonly AlignmentSubEntity _subEntity;

        internal AlignmentEntity(int entityId, AlignmentSubEntity subEntity)
        {
            EntityId = entityId;
            _subEntity = subEntity;
        }

        public int EntityId { get; }
        /// <summary>
        /// Always one in this stub; in Civil 3D an entity such as a spiral-curve-spiral group has
        /// several sub-entities, so a loop up to SubEntityCount sees only one per entity here.
        /// </summary>
        public int SubEntityCount => 1;
        public AlignmentSubEntity this[int index] => index == 0 ? _subEntity : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public class AlignmentEntityCollection : IEnumerable<AlignmentEntity>
    {
        private readonly Alignment _alignment;

        internal AlignmentEntityCollection(Alignment alignment)
        {
            _alignment = alignment;
        }

        /// <summary>Fits a curve of the given radius between two adjacent tangents.</summary>
        public void AddFreeCurve(int previousEntityId, int nextEntityId, double parameter, CurveParamType parameterType,
            bool isGreaterThan180, CurveType curveType) =>
            _alignment.FitCurve(previousEntityId, nextEntityId, parameter);

        public IEnumerator<AlignmentEntity> GetEnumerator() => _alignment.BuildEntities().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Alignment : AecEntity
    {
        /// <summary>The path: tangents of two points and curves as short chords, end to end.</summary>
        private sealed class Piece
        {
            public int Id;
            public bool IsArc;
            public List<Point2d> Points;
        }

        private readonly List<Piece> _pieces = new List<Piece>();
        private int _nextEntityId = 1;

        internal override string DxfName => "AECC_ALIGNMENT";

        public string Name { get; set; } = string.Empty;
        public double StartingStation { get; set; }
        public double EndingStation => StartingStation + Length;
        public double Length => Segments().Sum(s => s.Length);
        public AlignmentEntityCollection Entities => new AlignmentEntityCollection(this);

        /// <summary>Creates an alignment along the vertices of a polyline, in model space.</summary>
        public static ObjectId Create(CivilDocument civilDocument, PolylineOptions polylineOptions, string alignmentName,
            ObjectId siteId, ObjectId layerId, ObjectId styleId, ObjectId labelSetId)
        {
            // The stub ignores siteId and AddCurvesBetweenTangents and reads only the polyline's
            // vertices, so bulged polyline segments become straight tangents; Civil 3D keeps
            // polyline arcs as curves, adds curves between tangents when asked and places the
            // alignment in the given site.
            Database db = polylineOptions.PlineId.Database;
            if (db.ObjectsOf<Alignment>().Any(a => string.Equals(a.Name, alignmentName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Duplicate alignment name: " + alignmentName);
            var polyline = (Polyline)db.Find(polylineOptions.PlineId);
            var points = Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint2dAt).ToList();
            if (polyline.Closed)
                points.Add(points[0]);
            ObjectId id = Create(db, alignmentName, points, 0.0);
            var alignment = (Alignment)db.Find(id);
            alignment.StyleId = styleId;
            alignment.Layer = layerId.IsNull ? "0" : ((SymbolTableRecord)db.Find(layerId)).Name;
            if (!labelSetId.IsNull)
                alignment.ImportLabelSet(labelSetId);
            if (polylineOptions.EraseExistingEntities)
                polyline.Erase();
            return id;
        }

        /// <summary>Creates an alignment through plan points, starting at the given station.</summary>
        public static ObjectId Create(Database db, string name, IList<Point2d> points, double startingStation)
        {
            var alignment = new Alignment { Name = name, StartingStation = startingStation };
            for (int i = 0; i + 1 < points.Count; i++)
            {
                if (points[i].GetDistanceTo(points[i + 1]) > 1e-9)
                    alignment._pieces.Add(new Piece { Id = alignment._nextEntityId++, Points = new List<Point2d> { points[i], points[i + 1] } });
            }
            return db.ModelSpace.AppendEntity(alignment);
        }

        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            double distance = station - StartingStation;
            if (distance < -1e-6 || distance > Length + 1e-6)
                throw new ArgumentOutOfRangeException(nameof(station), "Station " + station + " is outside the alignment.");
            foreach (var s in Segments())
            {
                if (distance <= s.Length || s.Last)
                {
                    double t = s.Length < 1e-12 ? 0 : Math.Clamp(distance / s.Length, 0, 1);
                    easting = s.A.X + t * (s.B.X - s.A.X) + offset * (s.B.Y - s.A.Y) / s.Length;
                    northing = s.A.Y + t * (s.B.Y - s.A.Y) - offset * (s.B.X - s.A.X) / s.Length;
                    return;
                }
                distance -= s.Length;
            }
            throw new InvalidOperationException("The alignment has no geometry.");
        }

        /// <summary>
        /// Through Nearest, a point beyond either end of the alignment projects onto that end and
        /// gets its station here, while Civil 3D throws for a point outside the alignment's station
        /// range.
        /// </summary>
        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            var nearest = Nearest(easting, northing);
            station = nearest.Station;
            offset = nearest.Offset;
        }

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            var nearest = Nearest(givenPoint.X, givenPoint.Y);
            return new Point3d(nearest.X, nearest.Y, 0);
        }

        public ObjectIdCollection GetSampleLineGroupIds() =>
            new ObjectIdCollection(Database.ObjectsOf<SampleLineGroup>().Where(g => g.ParentAlignmentId == ObjectId).Select(g => g.ObjectId));

        public ObjectIdCollection GetProfileIds() =>
            new ObjectIdCollection(Database.ObjectsOf<Profile>().Where(p => p.AlignmentId == ObjectId).Select(p => p.ObjectId));

        public ObjectIdCollection GetAlignmentLabelGroupIds() =>
            new ObjectIdCollection(Database.ObjectsOf<AlignmentLabelGroup>().Where(g => g.AlignmentId == ObjectId).Select(g => g.ObjectId));

        /// <summary>Adds one label group per item of the label set.</summary>
        public void ImportLabelSet(ObjectId labelSetId)
        {
            var labelSet = (AlignmentLabelSetStyle)Database.Find(labelSetId);
            for (int i = 0; i < labelSet.Count; i++)
                Database.Add(new AlignmentLabelGroup { AlignmentId = ObjectId });
        }

        internal List<AlignmentEntity> BuildEntities()
        {
            var entities = new List<AlignmentEntity>();
            double station = StartingStation;
            foreach (Piece piece in _pieces)
            {
                double length = 0;
                for (int i = 1; i < piece.Points.Count; i++)
                    length += piece.Points[i - 1].GetDistanceTo(piece.Points[i]);
                AlignmentSubEntity sub = piece.IsArc
                    ? new AlignmentSubEntityArc(station, station + length)
                    : new AlignmentSubEntityLine(station, station + length);
                entities.Add(new AlignmentEntity(piece.Id, sub));
                station += length;
            }
            return entities;
        }

        /// <summary>
        /// Replaces the corner between two adjacent tangents by a circular curve of the given
        /// radius, drawn as chords of at most 5 degrees.
        /// </summary>
        internal void FitCurve(int previousEntityId, int nextEntityId, double radius)
        {
            int index = _pieces.FindIndex(p => p.Id == previousEntityId);
            if (index < 0 || index + 1 >= _pieces.Count || _pieces[index + 1].Id != nextEntityId ||
                _pieces[index].IsArc || _pieces[index + 1].IsArc)
                throw new ArgumentException("The entities are not adjacent tangents.");
            Piece before = _pieces[index], after = _pieces[index + 1];
            Point2d pi = before.Points[1];
            double l1 = before.Points[0].GetDistanceTo(pi), l2 = pi.GetDistanceTo(after.Points[1]);
            double u1x = (pi.X - before.Points[0].X) / l1, u1y = (pi.Y - before.Points[0].Y) / l1;
            double u2x = (after.Points[1].X - pi.X) / l2, u2y = (after.Points[1].Y - pi.Y) / l2;
            double deflection = Math.Atan2(u1x * u2y - u1y * u2x, u1x * u2x + u1y * u2y);
            if (radius <= 0 || Math.Abs(deflection) < 1e-9)
                throw new ArgumentException("No curve fits: the radius must be positive and the tangents must meet at an angle.");
            double tangent = radius * Math.Tan(Math.Abs(deflection) / 2);
            if (tangent >= l1 || tangent >= l2)
                throw new ArgumentException("The radius is too large for the tangents.");
            var pc = new Point2d(pi.X - tangent * u1x, pi.Y - tangent * u1y);
            double side = Math.Sign(deflection);
            var center = new Point2d(pc.X - side * radius * u1y, pc.Y + side * radius * u1x);
            double startAngle = Math.Atan2(pc.Y - center.Y, pc.X - center.X);
            // Curves are chords here, at least 2 and at most 5 degrees each, unlike the true arcs
            // Civil 3D computes. A 47-degree curve of radius 100 becomes 10 chords of 4.7 degrees
            // totalling about 82.007, against a true arc length of about 82.031, so Length,
            // stations and PointLocation on curves differ slightly from Civil 3D.
            int chords = Math.Max(2, (int)Math.Ceiling(Math.Abs(deflection) / (Math.PI / 36)));
            var arc = new List<Point2d>();
            for (int i = 0; i <= chords; i++)
            {
                double angle = startAngle + deflection * i / chords;
                arc.Add(new Point2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
            }
            before.Points[1] = arc[0];
            after.Points[0] = arc[arc.Count - 1];
            _pieces.Insert(index + 1, new Piece { Id = _nextEntityId++, IsArc = true, Points = arc });
        }

        private IEnumerable<(Point2d A, Point2d B, double Length, bool Last)> Segments()
        {
            var points = new List<Point2d>();
            foreach (Piece piece in _pieces)
                points.AddRange(points.Count == 0 ? piece.Points : piece.Points.Skip(1));
            for (int i = 0; i + 1 < points.Count; i++)
                yield return (points[i], points[i + 1], points[i].GetDistanceTo(points[i + 1]), i + 2 == points.Count);
        }

        private (double X, double Y, double Station, double Offset) Nearest(double x, double y)
        {
            var best = (X: 0.0, Y: 0.0, Station: StartingStation, Offset: 0.0);
            double bestDistance = double.MaxValue, walked = 0;
            foreach (var s in Segments())
            {
                double dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y;
                double t = s.Length < 1e-12 ? 0 : Math.Clamp(((x - s.A.X) * dx + (y - s.A.Y) * dy) / (s.Length * s.Length), 0, 1);
                double px = s.A.X + t * dx, py = s.A.Y + t * dy;
                double distance = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
                if (distance < bestDistance - 1e-12)
                {
                    bestDistance = distance;
                    double cross = s.Length < 1e-12 ? 0 : (dx * (y - s.A.Y) - dy * (x - s.A.X)) / s.Length;
                    best = (px, py, StartingStation + walked + t * s.Length, -cross);
                }
                walked += s.Length;
            }
            return best;
        }
    }

    public class AlignmentLabelGroup : AecEntity
    {
        public ObjectId AlignmentId { get; set; }
    }

    public class FeatureLine : AecEntity
    {
        internal override string DxfName => "AECC_FEATURE_LINE";

        public Point3dCollection Points { get; } = new Point3dCollection();

        public Point3dCollection GetPoints(Autodesk.Civil.FeatureLinePointType type)
        {
            var copy = new Point3dCollection();
            copy.AddRange(Points);
            return copy;
        }
    }

    /// <summary>A surface through scattered points; elevations are weighted by inverse distance.</summary>
    public abstract class Surface : AecEntity
    {
        private readonly List<Point3d> _points = new List<Point3d>();

        public string Name { get; set; } = string.Empty;

        public void AddVertices(Point3dCollection points) => _points.AddRange(points);

        /// <summary>
        /// The stub weights every point by inverse squared distance and never throws outside the
        /// points' extent. Civil 3D interpolates linearly on TIN triangles and throws outside the
        /// surface. Example: points at x 0 (Z 10) and x 3 (Z 20), queried at x 1: weights 1 and
        /// 0.25 give (10 + 5) / 1.25 = 12, where a linear TIN gives about 13.33.
        /// </summary>
        public double FindElevationAtXY(double x, double y)
        {
            if (_points.Count == 0)
                throw new InvalidOperationException("The surface has no points.");
            double weights = 0, sum = 0;
            foreach (Point3d p in _points)
            {
                double d2 = (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y);
                if (d2 < 1e-12)
                    return p.Z;
                weights += 1 / d2;
                sum += p.Z / d2;
            }
            return sum / weights;
        }
    }

    public class TinSurface : Surface
    {
        public static ObjectId Create(Database database, string surfaceName) =>
            database.ModelSpace.AppendEntity(new TinSurface { Name = surfaceName });
    }

    public class GridSurface : Surface
    {
    }

    public class ProfileEntity
    {
        public double StartStation { get; set; }
        public double EndStation { get; set; }
    }

    public class ProfileTangent : ProfileEntity
    {
    }

    public class ProfileCircular : ProfileEntity
    {
    }

    public class ProfileEntityCollection : List<ProfileEntity>
    {
    }

    /// <summary>A surface profile: elevations sampled from the surface along the alignment at an offset.</summary>
    public class Profile : AecEntity
    {
        private Surface _surface;
        private Alignment _alignment;
        private double _offset;

        internal override string DxfName => "AECC_PROFILE";

        public string Name { get; set; } = string.Empty;
        public ObjectId AlignmentId { get; set; }
        public ProfileType ProfileType { get; set; }
        public double StartingStation { get; set; }
        public double EndingStation { get; set; }
        public ProfileEntityCollection Entities { get; } = new ProfileEntityCollection();

        public double ElevationAt(double station)
        {
            if (station < StartingStation - 1e-6 || station > EndingStation + 1e-6)
                throw new ArgumentOutOfRangeException(nameof(station), "Station " + station + " is outside the profile.");
            double x = 0, y = 0;
            _alignment.PointLocation(station, _offset, ref x, ref y);
            return _surface.FindElevationAtXY(x, y);
        }

        public static ObjectId CreateFromSurface(string profileName, ObjectId alignmentId, ObjectId surfaceId, ObjectId layerId,
            ObjectId styleId, ObjectId labelSetId)
        {
            var alignment = (Alignment)alignmentId.Database.Find(alignmentId);
            return CreateFromSurface(profileName, alignmentId, surfaceId, layerId, styleId, labelSetId, 0.0,
                alignment.StartingStation, alignment.EndingStation);
        }

        public static ObjectId CreateFromSurface(string profileName, ObjectId alignmentId, ObjectId surfaceId, ObjectId layerId,
            ObjectId styleId, ObjectId labelSetId, double offset, double startStation, double endStation)
        {
            Database db = alignmentId.Database;
            var alignment = (Alignment)db.Find(alignmentId);
            if (alignment.GetProfileIds().Any(id => string.Equals(((Profile)db.Find(id)).Name, profileName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("A profile named '" + profileName + "' already exists.");
            var profile = new Profile
            {
                Name = profileName,
                AlignmentId = alignmentId,
                ProfileType = ProfileType.EG,
                StartingStation = Math.Max(startStation, alignment.StartingStation),
                EndingStation = Math.Min(endStation, alignment.EndingStation),
                StyleId = styleId,
                Layer = layerId.IsNull ? "0" : ((SymbolTableRecord)db.Find(layerId)).Name,
                _surface = (Surface)db.Find(surfaceId),
                _alignment = alignment,
                _offset = offset
            };
            return db.Add(profile);
        }
    }

    public class BandItem
    {
        public ObjectId BandStyleId { get; set; }
        public ObjectId Profile1Id { get; set; }
        public ObjectId Profile2Id { get; set; }
    }

    public class BandItemCollection : List<BandItem>
    {
    }

    public class ProfileViewBandSet
    {
        private BandItemCollection _bottomItems = new BandItemCollection();

        /// <summary>A copy of the bottom bands; changes take effect through SetBottomBandItems.</summary>
        public BandItemCollection GetBottomBandItems()
        {
            var copy = new BandItemCollection();
            copy.AddRange(_bottomItems.Select(b => new BandItem { BandStyleId = b.BandStyleId, Profile1Id = b.Profile1Id, Profile2Id = b.Profile2Id }));
            return copy;
        }

        public void SetBottomBandItems(BandItemCollection items) => _bottomItems = items;
    }

    public class ProfileView : AecEntity
    {
        internal override string DxfName => "AECC_PROFILE_VIEW";

        public string Name { get; set; } = string.Empty;
        public ObjectId AlignmentId { get; set; }
        public Point3d Location { get; set; }
        public double StationStart { get; set; }
        public double StationEnd { get; set; }
        public double ElevationMin { get; set; }
        public double ElevationMax { get; set; } = 100.0;
        public ProfileViewBandSet Bands { get; } = new ProfileViewBandSet();

        public override Extents3d GeometricExtents => new Extents3d(Location,
            new Point3d(Location.X + StationEnd - StationStart, Location.Y + ElevationMax - ElevationMin, 0));

        /// <summary>
        /// Elevation maps to Y one to one here, ignoring the style's VerticalExaggeration; Civil 3D
        /// scales it, so with exaggeration 10 an elevation 5 above ElevationMin lands 50 units up
        /// there but 5 here.
        /// </summary>
        public void FindXYAtStationAndElevation(double station, double elevation, ref double x, ref double y)
        {
            x = Location.X + station - StationStart;
            y = Location.Y + elevation - ElevationMin;
        }

        /// <summary>Creates a profile view of the whole alignment with its origin at the insertion point.</summary>
        public static ObjectId Create(ObjectId alignmentId, Point3d insertPosition, string profileViewName, ObjectId bandSetId, ObjectId styleId)
        {
            Database db = alignmentId.Database;
            if (db.ObjectsOf<ProfileView>().Any(v => string.Equals(v.Name, profileViewName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("Duplicate profile view name: " + profileViewName);
            var alignment = (Alignment)db.Find(alignmentId);
            // The elevation range stays at the fixed 0 to 100 of ElevationMin and ElevationMax,
            // while Civil 3D by default fits a new profile view's elevation range to the profiles
            // it shows.
            var view = new ProfileView
            {
                Name = profileViewName,
                AlignmentId = alignmentId,
                Location = insertPosition,
                StationStart = alignment.StartingStation,
                StationEnd = alignment.EndingStation,
                StyleId = styleId
            };
            if (!bandSetId.IsNull && db.Find(bandSetId) is ProfileViewBandSetStyle bandSet)
            {
                var items = new BandItemCollection();
                items.AddRange(bandSet.GetBottomBandSetItems().Select(b => new BandItem { BandStyleId = b.BandStyleId }));
                view.Bands.SetBottomBandItems(items);
            }
            return db.ModelSpace.AppendEntity(view);
        }
    }

    public class SampleLineGroup : DBObject
    {
        public string Name { get; set; } = string.Empty;
        public ObjectId ParentAlignmentId { get; set; }

        public ObjectIdCollection GetSampleLineIds() =>
            new ObjectIdCollection(Database.ObjectsOf<SampleLine>().Where(s => s.GroupId == ObjectId).Select(s => s.ObjectId));

        public static ObjectId Create(string groupName, ObjectId alignmentId) =>
            alignmentId.Database.Add(new SampleLineGroup { Name = groupName, ParentAlignmentId = alignmentId });
    }

    public class SampleLineVertex
    {
        internal SampleLineVertex(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; }
    }

    /// <summary>A straight sample line across the alignment at its station, from the left to the right swath width.</summary>
    public class SampleLine : AecEntity
    {
        private double _leftWidth;
        private double _rightWidth;

        internal override string DxfName => "AECC_SAMPLE_LINE";

        public string Name { get; set; } = string.Empty;
        public double Station { get; set; }
        public ObjectId GroupId { get; private set; }

        /// <summary>Left end, then right end, in plan.</summary>
        public IList<SampleLineVertex> Vertices
        {
            get
            {
                var group = (SampleLineGroup)Database.Find(GroupId);
                var alignment = (Alignment)Database.Find(group.ParentAlignmentId);
                double lx = 0, ly = 0, rx = 0, ry = 0;
                alignment.PointLocation(Station, -_leftWidth, ref lx, ref ly);
                alignment.PointLocation(Station, _rightWidth, ref rx, ref ry);
                return new List<SampleLineVertex> { new SampleLineVertex(new Point3d(lx, ly, 0)), new SampleLineVertex(new Point3d(rx, ry, 0)) };
            }
        }

        public ObjectIdCollection GetSectionViewIds() =>
            new ObjectIdCollection(Database.ObjectsOf<SectionView>().Where(v => v.SampleLineId == ObjectId).Select(v => v.ObjectId));

        public static ObjectId Create(string name, ObjectId groupId, double station, double leftWidth, double rightWidth) =>
            groupId.Database.ModelSpace.AppendEntity(new SampleLine
            {
                Name = name,
                GroupId = groupId,
                Station = station,
                _leftWidth = leftWidth,
                _rightWidth = rightWidth
            });

        internal double LeftWidth => _leftWidth;
        internal double RightWidth => _rightWidth;
    }

    public class SectionView : AecEntity
    {
        internal override string DxfName => "AECC_SECTION_VIEW";

        public string Name { get; set; } = string.Empty;
        public ObjectId SampleLineId { get; set; }
        public Point3d Location { get; set; }
        public double OffsetLeft { get; set; }
        public double OffsetRight { get; set; }
        public double ElevationMin { get; set; }
        public double ElevationMax { get; set; } = 100.0;
        public bool IsElevationRangeAutomatic { get; set; } = true;

        public override Extents3d GeometricExtents => new Extents3d(Location,
            new Point3d(Location.X + OffsetRight - OffsetLeft, Location.Y + ElevationMax - ElevationMin, 0));

        /// <summary>
        /// As with profile views, elevation maps one to one without vertical exaggeration, and the
        /// 0 to 100 range is never adjusted even though IsElevationRangeAutomatic is true, unlike
        /// Civil 3D, which fits an automatic range to the section data.
        /// </summary>
        public void FindXYAtOffsetAndElevation(double offset, double elevation, ref double x, ref double y)
        {
            x = Location.X + offset - OffsetLeft;
            y = Location.Y + elevation - ElevationMin;
        }

        /// <summary>Creates the section view of a sample line, spanning its swath, with its origin at the location.</summary>
        public static ObjectId Create(string sectionViewName, ObjectId sampleLineId, Point3d location)
        {
            var sampleLine = (SampleLine)sampleLineId.Database.Find(sampleLineId);
            return sampleLineId.Database.ModelSpace.AppendEntity(new SectionView
            {
                Name = sectionViewName,
                SampleLineId = sampleLineId,
                Location = location,
                OffsetLeft = -sampleLine.LeftWidth,
                OffsetRight = sampleLine.RightWidth
            });
        }
    }

    public class SectionPoint
    {
        public Point3d Location { get; set; }
    }

    /// <summary>A section cut at a sample line; its points hold (offset, elevation) as (X, Y).</summary>
    public class Section : AecEntity
    {
        public ObjectId SampleLineId { get; set; }
        public List<SectionPoint> SectionPoints { get; } = new List<SectionPoint>();
    }

    public abstract class ProfileLabelGroup : AecEntity
    {
        public ObjectId ProfileId { get; private set; }
        public ObjectId ProfileViewId { get; private set; }
        public DimensionAnchorOptionType DefaultDimensionAnchorOption { get; set; }
        public double DefaultDimensionAnchorValue { get; set; }

        /// <summary>The label groups of the class on the profile in the profile view.</summary>
        public static ObjectIdCollection GetAvailableLabelGroupIds(RXClass labelGroupClass, ObjectId profileId, ObjectId profileViewId, bool unused) =>
            new ObjectIdCollection(profileId.Database.ObjectsOf<ProfileLabelGroup>()
                .Where(g => g.ProfileId == profileId && g.ProfileViewId == profileViewId && RXObject.GetClass(g.GetType()).IsDerivedFrom(labelGroupClass))
                .Select(g => g.ObjectId));

        /// <summary>
        /// styleId is ignored, so label groups here carry no style, unlike Civil 3D, which applies
        /// the given label style.
        /// </summary>
        internal static ObjectId Add(ProfileLabelGroup group, ObjectId profileViewId, ObjectId profileId, ObjectId styleId)
        {
            group.ProfileViewId = profileViewId;
            group.ProfileId = profileId;
            return profileViewId.Database.Add(group);
        }
    }

    public class ProfileStationLabelGroup : ProfileLabelGroup
    {
        public static ObjectId Create(ObjectId profileViewId, ObjectId profileId, ObjectId styleId, double increment) =>
            Add(new ProfileMinorStationLabelGroup(), profileViewId, profileId, styleId);

        public static ObjectId CreateMajor(ObjectId profileViewId, ObjectId profileId, ObjectId styleId, double increment) =>
            Add(new ProfileStationLabelGroup(), profileViewId, profileId, styleId);
    }

    public class ProfileMinorStationLabelGroup : ProfileStationLabelGroup
    {
    }

    public class GeometryPointOption
    {
        public bool Selected { get; set; }
    }

    public class GeometryPointOptionCollection
    {
        private readonly Dictionary<AlignmentPointType, GeometryPointOption> _options =
            Enum.GetValues<AlignmentPointType>().ToDictionary(t => t, t => new GeometryPointOption { Selected = true });

        public GeometryPointOption this[AlignmentPointType type] => _options[type];

        public void UnSelectAll()
        {
            foreach (var option in _options.Values)
                option.Selected = false;
        }
    }

    public class ProfileHorizontalGeometryPointLabelGroup : ProfileLabelGroup
    {
        private GeometryPointOptionCollection _points = new GeometryPointOptionCollection();

        public GeometryPointOptionCollection GetGeometryPointsOptions() => _points;

        public void SetGeometryPointsOptions(GeometryPointOptionCollection options) => _points = options;

        public static ObjectId Create(ObjectId profileViewId, ObjectId profileId, ObjectId styleId) =>
            Add(new ProfileHorizontalGeometryPointLabelGroup(), profileViewId, profileId, styleId);
    }

    public class ProfileLineLabelGroup : ProfileLabelGroup
    {
        public static ObjectId Create(ObjectId profileViewId, ObjectId profileId, ObjectId styleId) =>
            Add(new ProfileLineLabelGroup(), profileViewId, profileId, styleId);
    }

    public class ProfileSagCurveLabelGroup : ProfileLabelGroup
    {
        public static ObjectId Create(ObjectId profileViewId, ObjectId profileId, ObjectId styleId) =>
            Add(new ProfileSagCurveLabelGroup(), profileViewId, profileId, styleId);
    }

    public class ProfileCrestCurveLabelGroup : ProfileLabelGroup
    {
        public static ObjectId Create(ObjectId profileViewId, ObjectId profileId, ObjectId styleId) =>
            Add(new ProfileCrestCurveLabelGroup(), profileViewId, profileId, styleId);
    }

    public class ProfilePVILabelGroup : ProfileLabelGroup
    {
        public static ObjectId Create(ObjectId profileViewId, ObjectId profileId, ObjectId styleId) =>
            Add(new ProfilePVILabelGroup(), profileViewId, profileId, styleId);
    }
}
