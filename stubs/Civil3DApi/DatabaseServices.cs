// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): an in-memory object
// table keyed by handle, transactions that hand out the stored objects, XData kept on the object.
// Only the members the plug-in calls. Civil 3D is not on these machines; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    public enum DxfCode
    {
        Start = 0,
        ExtendedDataRegAppName = 1001,
        ExtendedDataAsciiString = 1000
    }

    public enum LineWeight
    {
        ByLayer = -1,
        LineWeight030 = 30
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override string ToString() => Value.ToString("X");
    }

    /// <summary>An object's key in its database's table: the database and the handle.</summary>
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = new Handle(handle);
        }

        public static ObjectId Null => default;

        public Database Database { get; }
        public Handle Handle { get; }
        public bool IsNull => Database == null;
        public bool IsErased => !IsNull && Database.Find(this) is DBObject obj && obj.IsErased;
        public RXClass ObjectClass => RXObject.GetClass(Database.Find(this)?.GetType() ?? typeof(DBObject));

        public bool Equals(ObjectId other) => ReferenceEquals(Database, other.Database) && Handle.Value == other.Handle.Value;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => Handle.Value.GetHashCode();
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + Handle + ")";
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection()
        {
        }

        public ObjectIdCollection(IEnumerable<ObjectId> ids) : base(ids)
        {
        }
    }

    /// <summary>
    /// A drawing held in memory: every object is stored under its handle. A new database holds a
    /// block table with model space, a layer table with layer "0" and a registered-application
    /// table.
    /// </summary>
    public class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 0x100;

        public Database()
        {
            TransactionManager = new TransactionManager(this);
            var blockTable = new BlockTable();
            BlockTableId = Add(blockTable);
            var modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            blockTable.Add(modelSpace);
            CurrentSpaceId = modelSpace.ObjectId;
            var layerTable = new LayerTable();
            LayerTableId = Add(layerTable);
            Clayer = layerTable.Add(new LayerTableRecord { Name = "0" });
            RegAppTableId = Add(new RegAppTable());
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId CurrentSpaceId { get; }
        public ObjectId Clayer { get; set; }

        /// <summary>Finds the id of the object with the given handle; Null when there is none.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            // The createIfNotFound flag and the identifier are ignored, and a handle with no
            // object gives ObjectId.Null here, whereas AutoCAD throws.
            return _objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
        }

        /// <summary>Stores a new object and gives it the next handle.</summary>
        internal ObjectId Add(DBObject obj)
        {
            var id = new ObjectId(this, _nextHandle++);
            obj.ObjectId = id;
            _objects[id.Handle.Value] = obj;
            return id;
        }

        internal DBObject Find(ObjectId id) =>
            ReferenceEquals(id.Database, this) && _objects.TryGetValue(id.Handle.Value, out var obj) ? obj : null;

        internal IEnumerable<T> ObjectsOf<T>() where T : DBObject => _objects.Values.OfType<T>().Where(o => !o.IsErased);

        internal ObjectId ModelSpaceId => CurrentSpaceId;

        internal BlockTableRecord ModelSpace => (BlockTableRecord)Find(CurrentSpaceId);
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
    }

    public class TransactionManager
    {
        private readonly Database _database;

        internal TransactionManager(Database database)
        {
            _database = database;
        }

        public Transaction StartTransaction() => new Transaction(_database);
    }

    /// <summary>
    /// Hands out the stored objects themselves; changes are made in place, so Commit and Dispose
    /// have nothing left to do.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Database _database;

        internal Transaction(Database database)
        {
            _database = database;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            // Erased objects are returned here too, whereas AutoCAD throws eWasErased unless
            // openErased is true. Failures here throw InvalidOperationException carrying the error
            // name, not AutoCAD's Runtime.Exception.
            DBObject obj = id.Database?.Find(id)
                ?? throw new InvalidOperationException("eInvalidObjectId: no object with handle " + id.Handle + ".");
            if (mode == OpenMode.ForWrite)
                obj.CheckWritable();
            return obj;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.ObjectId.IsNull && add)
                _database.Add(obj);
        }

        /// <summary>
        /// Nothing is recorded per transaction, so disposing without Commit keeps every change.
        /// AutoCAD aborts an uncommitted transaction and rolls its changes back.
        /// </summary>
        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public abstract class DBObject : Drawable, IDisposable
    {
        public ObjectId ObjectId { get; internal set; }
        public Handle Handle => ObjectId.Handle;
        public Database Database => ObjectId.Database;
        public bool IsErased { get; private set; }

        /// <summary>Extended entity data, kept on the object as it was set.</summary>
        public ResultBuffer XData { get; set; }

        /// <summary>The DXF name selection filters match on.</summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        /// <summary>
        /// No open state is kept, so an object opened for read can be erased here, whereas AutoCAD
        /// throws eNotOpenForWrite.
        /// </summary>
        public void Erase() => IsErased = true;

        /// <summary>Erases, or with false brings an erased object back.</summary>
        public void Erase(bool erasing) => IsErased = erasing;

        public void UpgradeOpen() => CheckWritable();

        /// <summary>Throws when the object may not be opened for write.</summary>
        internal virtual void CheckWritable()
        {
        }

        public void RecordGraphicsModified(bool setModified)
        {
        }

        /// <summary>
        /// The copy keeps the source's ObjectId, so it looks database-resident. AutoCAD's Clone
        /// gives a copy that is not in any database; here only Polyline clears the id.
        /// </summary>
        public virtual object Clone() => MemberwiseClone();

        public void Dispose()
        {
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public int ColorIndex { get; set; } = 256;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        /// <summary>
        /// Line, Circle and DBText keep this fixed empty box at the origin, unlike AutoCAD, which
        /// measures each entity's real extents.
        /// </summary>
        public virtual Extents3d GeometricExtents => new Extents3d(Point3d.Origin, Point3d.Origin);

        /// <summary>An entity on a locked layer cannot be opened for write.</summary>
        internal override void CheckWritable()
        {
            var layers = (LayerTable)Database.Find(Database.LayerTableId);
            if (layers.Has(Layer) && ((LayerTableRecord)Database.Find(layers[Layer])).IsLocked)
                throw new InvalidOperationException("eOnLockedLayer");
        }
    }

    public abstract class Curve : Entity
    {
    }

    public class Line : Curve
    {
        public Line(Point3d startPoint, Point3d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
    }

    public class Circle : Curve
    {
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; }
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; }
        public string TextString { get; set; } = string.Empty;

        internal override string DxfName => "TEXT";
    }

    /// <summary>A lightweight polyline: vertices with bulges, straight segments for length and offset.</summary>
    public class Polyline : Curve
    {
        private List<Point2d> _points = new List<Point2d>();
        private List<double> _bulges = new List<double>();

        internal override string DxfName => "LWPOLYLINE";

        public int NumberOfVertices => _points.Count;
        public bool Closed { get; set; }

        public double Length
        {
            get
            {
                // Segments are summed as straight lines with bulges ignored, whereas AutoCAD
                // counts arc length for bulged segments.
                double length = 0;
                for (int i = 1; i < _points.Count; i++)
                    length += _points[i - 1].GetDistanceTo(_points[i]);
                if (Closed && _points.Count > 2)
                    length += _points[_points.Count - 1].GetDistanceTo(_points[0]);
                return length;
            }
        }

        public override Extents3d GeometricExtents => new Extents3d(
            new Point3d(_points.Min(p => p.X), _points.Min(p => p.Y), 0),
            new Point3d(_points.Max(p => p.X), _points.Max(p => p.Y), 0));

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            // Start and end widths are dropped here, unlike AutoCAD, which stores them for each
            // vertex.
            _points.Insert(index, pt);
            _bulges.Insert(index, bulge);
        }

        public Point2d GetPoint2dAt(int index) => _points[index];

        public void SetBulgeAt(int index, double bulge) => _bulges[index] = bulge;

        public override object Clone()
        {
            var copy = (Polyline)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            copy._points = new List<Point2d>(_points);
            copy._bulges = new List<double>(_bulges);
            return copy;
        }

        /// <summary>
        /// One open polyline at the given distance, positive to the right of the direction of
        /// travel: each segment is moved along its normal and neighbouring segments are joined
        /// where their moved lines meet.
        /// </summary>
        public DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            // Bulges and Closed are ignored, and the result is always one open polyline of
            // straight segments. AutoCAD offsets bulged segments as arcs and keeps a closed
            // polyline closed.
            var result = new DBObjectCollection();
            if (_points.Count < 2)
                return result;
            var normals = new List<(double X, double Y)>();
            for (int i = 0; i + 1 < _points.Count; i++)
            {
                double dx = _points[i + 1].X - _points[i].X, dy = _points[i + 1].Y - _points[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                normals.Add(len < 1e-12 ? (0, 0) : (dy / len, -dx / len));
            }
            var offset = new Polyline { Layer = Layer, ColorIndex = ColorIndex };
            for (int i = 0; i < _points.Count; i++)
            {
                var before = normals[Math.Max(i - 1, 0)];
                var after = normals[Math.Min(i, normals.Count - 1)];
                double mx = before.X + after.X, my = before.Y + after.Y;
                double dot = mx * after.X + my * after.Y;
                double scale = Math.Abs(dot) < 1e-12 ? 0 : offsetDist / dot;
                offset.AddVertexAt(i, new Point2d(_points[i].X + mx * scale, _points[i].Y + my * scale), 0, 0, 0);
            }
            result.Add(offset);
            return result;
        }
    }

    public class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IDisposable
    {
        private readonly List<TypedValue> _values;

        public ResultBuffer(params TypedValue[] values)
        {
            _values = new List<TypedValue>(values);
        }

        public TypedValue[] AsArray() => _values.ToArray();

        public void Dispose()
        {
        }
    }

    /// <summary>Records of a symbol table, looked up by name ignoring case.</summary>
    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = string.Empty;
    }

    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _records = new List<ObjectId>();

        public bool Has(string name) => Records.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId this[string name] =>
            Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))?.ObjectId
            ?? throw new InvalidOperationException("eKeyNotFound: " + name);

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Has(record.Name))
                throw new InvalidOperationException("eDuplicateRecordName: " + record.Name);
            ObjectId id = Database.Add(record);
            _records.Add(id);
            return id;
        }

        private IEnumerable<SymbolTableRecord> Records => _records.Select(id => (SymbolTableRecord)Database.Find(id));

        public IEnumerator<ObjectId> GetEnumerator() => _records.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTable : SymbolTable
    {
    }

    public class LayerTable : SymbolTable
    {
    }

    public class RegAppTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public bool IsLocked { get; set; }
    }

    public class RegAppTableRecord : SymbolTableRecord
    {
    }

    /// <summary>A block's entities in the order they were appended; erased ones are skipped.</summary>
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            // An entity that already has an id is appended a second time here, whereas AutoCAD
            // throws eAlreadyInDb.
            ObjectId id = entity.ObjectId.IsNull ? Database.Add(entity) : entity.ObjectId;
            _entities.Add(id);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(id => !id.IsErased).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
