// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): the command line. Messages go
// to Output (standard output by default); every prompt takes the next line of Input:
//   a number, a keyword (or its start), a point "x,y[,z]", an entity "handle [x,y]",
//   a selection "handle handle ...", an empty line for the default, "ESC" (or the end of input) to cancel.
// Civil 3D is not on these machines; see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        OK = 5100,
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001
    }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 0x80,
        AnyBlankTerminatesInput = 0x200
    }

    public enum SamplerStatus
    {
        OK,
        NoChange,
        Cancel
    }

    public class KeywordCollection
    {
        private readonly List<string> _keywords = new List<string>();

        public string Default { get; set; }

        public void Add(string globalName) => _keywords.Add(globalName);

        /// <summary>The keyword the text names in full or by its start, ignoring case.</summary>
        internal string Match(string text) =>
            _keywords.FirstOrDefault(k => string.Equals(k, text, StringComparison.OrdinalIgnoreCase))
            ?? _keywords.FirstOrDefault(k => text.Length > 0 && k.StartsWith(text, StringComparison.OrdinalIgnoreCase));
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        /// <summary>
        /// Ignored in this stub, where the prompt is written exactly as given. AutoCAD appends the
        /// keyword list in brackets when this is set.
        /// </summary>
        public bool AppendKeywordsToMessage { get; set; }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message)
        {
        }

        /// <summary>The value an empty answer gives, when UseDefaultValue is set.</summary>
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message)
        {
        }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message)
        {
        }
    }

    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<(Type Type, bool ExactMatch)> _allowedClasses = new List<(Type, bool)>();
        private string _rejectMessage = string.Empty;

        public PromptEntityOptions(string message) : base(message)
        {
        }

        public void SetRejectMessage(string message) => _rejectMessage = message;

        /// <summary>
        /// No call order is checked here, whereas AutoCAD throws if AddAllowedClass comes before
        /// SetRejectMessage.
        /// </summary>
        public void AddAllowedClass(Type type, bool match) => _allowedClasses.Add((type, match));

        internal string RejectMessage => _rejectMessage;

        internal bool Allows(DBObject obj) =>
            _allowedClasses.Count == 0 ||
            _allowedClasses.Any(c => c.ExactMatch ? obj.GetType() == c.Type : c.Type.IsInstanceOfType(obj));
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "\nSelect objects: ";
        public string MessageForRemoval { get; set; } = "\nRemove objects: ";
        public bool AllowDuplicates { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = "")
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value = 0.0, string keyword = "") : base(status, keyword)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value = default, string keyword = "") : base(status, keyword)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId = default, Point3d pickedPoint = default) : base(status)
        {
            ObjectId = objectId;
            PickedPoint = pickedPoint;
        }

        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId objectId)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<ObjectId> _ids;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            _ids = ids.ToList();
        }

        public int Count => _ids.Count;

        public ObjectId[] GetObjectIds() => _ids.ToArray();

        public IEnumerator<SelectedObject> GetEnumerator() => _ids.Select(id => new SelectedObject(id)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    /// <summary>Keeps the objects whose DXF name is one of the filter's start (code 0) values.</summary>
    public class SelectionFilter
    {
        private readonly TypedValue[] _values;

        public SelectionFilter(TypedValue[] value)
        {
            _values = value;
        }

        internal bool Allows(DBObject obj)
        {
            var names = _values.Where(v => v.TypeCode == (int)DxfCode.Start).Select(v => (string)v.Value).ToList();
            return names.Count == 0 || names.Any(n => string.Equals(n, obj.DxfName, StringComparison.OrdinalIgnoreCase));
        }
    }

    public abstract class JigPromptOptions
    {
        protected JigPromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; }
        public UserInputControls UserInputControls { get; set; }
    }

    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions(string message) : base(message)
        {
        }

        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    /// <summary>The jig's input: one answer per drag; the last one is what the drag returns.</summary>
    public class JigPrompts
    {
        private readonly Editor _editor;

        internal JigPrompts(Editor editor)
        {
            _editor = editor;
        }

        internal PromptPointResult Last { get; private set; } = new PromptPointResult(PromptStatus.Cancel);

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            // UseBasePoint, BasePoint and UserInputControls are ignored, so no rubber-band line is
            // shown and the answer is read just as GetPoint reads it.
            Last = _editor.ReadPoint(options.Message, options.Keywords);
            return Last;
        }
    }

    public abstract class Jig
    {
    }

    public abstract class DrawJig : Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);

        protected abstract bool WorldDraw(WorldDraw draw);

        internal SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);

        internal bool RunWorldDraw(WorldDraw draw) => WorldDraw(draw);
    }

    /// <summary>The command line of one document.</summary>
    public class Editor
    {
        private readonly Database _database;

        internal Editor(Database database)
        {
            _database = database;
        }

        /// <summary>Where prompts read their answers; the host points it at standard input.</summary>
        public TextReader Input { get; set; } = TextReader.Null;

        /// <summary>Where messages and prompts are written.</summary>
        public TextWriter Output { get; set; } = Console.Out;

        public void WriteMessage(string message) => Output.Write(message);

        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (line == null)
                    return new PromptDoubleResult(PromptStatus.Cancel);
                if (line.Length == 0)
                    return options.UseDefaultValue
                        ? new PromptDoubleResult(PromptStatus.OK, options.DefaultValue)
                        : new PromptDoubleResult(PromptStatus.None);
                if (TryParseNumber(line, out double value))
                    return new PromptDoubleResult(PromptStatus.OK, value);
                string keyword = options.Keywords.Match(line);
                if (keyword != null)
                    return new PromptDoubleResult(PromptStatus.Keyword, 0.0, keyword);
                WriteMessage("\nRequires numeric value or option keyword.");
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (line == null)
                    return new PromptResult(PromptStatus.Cancel);
                if (line.Length == 0)
                    return options.Keywords.Default != null
                        ? new PromptResult(PromptStatus.OK, options.Keywords.Default)
                        : new PromptResult(PromptStatus.None);
                string keyword = options.Keywords.Match(line);
                if (keyword != null)
                    return new PromptResult(PromptStatus.OK, keyword);
                WriteMessage("\nInvalid option keyword.");
            }
        }

        public PromptPointResult GetPoint(PromptPointOptions options) => ReadPoint(options.Message, options.Keywords);

        /// <summary>
        /// Only a typed number is accepted here, whereas AutoCAD's GetDistance also lets the user
        /// pick two points and returns the distance between them.
        /// </summary>
        public PromptDoubleResult GetDistance(string message)
        {
            while (true)
            {
                string line = Ask(message);
                if (line == null)
                    return new PromptDoubleResult(PromptStatus.Cancel);
                if (line.Length == 0)
                    return new PromptDoubleResult(PromptStatus.None);
                if (TryParseNumber(line, out double value))
                    return new PromptDoubleResult(PromptStatus.OK, value);
                WriteMessage("\nRequires numeric distance.");
            }
        }

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                string line = Ask(options.Message);
                if (line == null)
                    return new PromptEntityResult(PromptStatus.Cancel);
                if (line.Length == 0)
                    return new PromptEntityResult(PromptStatus.None);
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                DBObject obj = FindByHandle(parts[0]);
                if (!(obj is Entity) || obj.IsErased)
                {
                    WriteMessage("\nNo object found.");
                    continue;
                }
                if (!options.Allows(obj))
                {
                    WriteMessage(options.RejectMessage);
                    continue;
                }
                Point3d picked = parts.Length > 1 && TryParsePoint(parts[1], out Point3d p) ? p : Point3d.Origin;
                return new PromptEntityResult(PromptStatus.OK, obj.ObjectId, picked);
            }
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string line = Ask(options.MessageForAdding);
            if (line == null)
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            var ids = new List<ObjectId>();
            foreach (string handle in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DBObject obj = FindByHandle(handle);
                if (obj is Entity && !obj.IsErased && (filter == null || filter.Allows(obj)) && !ids.Contains(obj.ObjectId))
                    ids.Add(obj.ObjectId);
            }
            WriteMessage($"\n{ids.Count} found");
            return ids.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        /// <summary>Runs the jig once on the next answer and returns that answer's status.</summary>
        public PromptResult Drag(Jig jig)
        {
            // Only a DrawJig works here, since an EntityJig fails the cast. The sampler runs once
            // on a single answer and WorldDraw at most once, whereas AutoCAD calls them again on
            // every cursor move until the user answers.
            var drawJig = (DrawJig)jig;
            var prompts = new JigPrompts(this);
            SamplerStatus status = drawJig.RunSampler(prompts);
            if (status != SamplerStatus.Cancel)
                drawJig.RunWorldDraw(new WorldDraw());
            return new PromptResult(prompts.Last.Status, prompts.Last.StringResult);
        }

        internal PromptPointResult ReadPoint(string message, KeywordCollection keywords)
        {
            while (true)
            {
                string line = Ask(message);
                if (line == null)
                    return new PromptPointResult(PromptStatus.Cancel);
                if (line.Length == 0)
                    return new PromptPointResult(PromptStatus.None);
                if (TryParsePoint(line, out Point3d point))
                    return new PromptPointResult(PromptStatus.OK, point);
                string keyword = keywords.Match(line);
                if (keyword != null)
                    return new PromptPointResult(PromptStatus.Keyword, default, keyword);
                WriteMessage("\nInvalid point.");
            }
        }

        /// <summary>Shows the prompt and reads the answer: null means cancelled.</summary>
        private string Ask(string message)
        {
            WriteMessage(message);
            string line = Input.ReadLine();
            if (line == null || string.Equals(line.Trim(), "ESC", StringComparison.OrdinalIgnoreCase))
            {
                WriteMessage("*Cancel*");
                return null;
            }
            return line.Trim();
        }

        private DBObject FindByHandle(string text)
        {
            if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value))
                return null;
            ObjectId id = _database.GetObjectId(false, new Handle(value), 0);
            return id.IsNull ? null : _database.Find(id);
        }

        private static bool TryParseNumber(string text, out double value) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            string[] parts = text.Split(',');
            if (parts.Length < 2 || parts.Length > 3)
                return false;
            var values = new double[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!TryParseNumber(parts[i].Trim(), out values[i]))
                    return false;
            }
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }
    }
}
