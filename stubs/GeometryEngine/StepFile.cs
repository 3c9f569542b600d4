// Plain reading of an IFC file as ISO-10303-21 (STEP) text: instances, their references, and the
// bounding boxes of the elements that have a product shape. See Program.cs for what is left out.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GeometryEngine
{
    /// <summary>One "#12=IFCWALL(...);" instance.</summary>
    internal sealed class StepInstance
    {
        public int Id { get; set; }

        /// <summary>The entity type as written, e.g. IFCWALL.</summary>
        public string Type { get; set; }

        /// <summary>The argument text without the outer parentheses, strings blanked to ''.</summary>
        public string Arguments { get; set; }

        /// <summary>Every #id written directly in the arguments, in order.</summary>
        public List<int> References { get; } = new List<int>();
    }

    /// <summary>The world-axis box of one element.</summary>
    internal sealed class ElementBox
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }
    }

    internal sealed class StepFile
    {
        private const string ShapeType = "IFCPRODUCTDEFINITIONSHAPE";
        private const string PointType = "IFCCARTESIANPOINT";

        // Reached from a shape but not part of it: the search for points stops here.
        private static readonly HashSet<string> NotFollowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "IFCLOCALPLACEMENT",
            "IFCAXIS2PLACEMENT2D",
            "IFCAXIS2PLACEMENT3D",
            "IFCGEOMETRICREPRESENTATIONCONTEXT",
            "IFCGEOMETRICREPRESENTATIONSUBCONTEXT"
        };

        private static readonly Regex InstancePattern =
            new Regex(@"^#(\d+)\s*=\s*([A-Za-z_][A-Za-z0-9_]*)\s*\((.*)\)$", RegexOptions.Singleline);

        private static readonly Regex ReferencePattern = new Regex(@"#(\d+)");

        // In file order.
        private readonly List<StepInstance> _instances = new List<StepInstance>();
        private readonly Dictionary<int, StepInstance> _byId = new Dictionary<int, StepInstance>();

        /// <summary>Reads the file. Throws IOException or InvalidDataException with a plain reason.</summary>
        public static StepFile Load(string path)
        {
            string text = File.ReadAllText(path);
            if (!text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("ISO-10303-21", StringComparison.Ordinal))
                throw new InvalidDataException($"'{path}' is not an IFC STEP file (no ISO-10303-21 header).");

            var file = new StepFile();
            foreach (string record in SplitRecords(text))
                file.AddRecord(record);
            return file;
        }

        /// <summary>Each element class (the type of an instance with a product shape) → its count.</summary>
        public Dictionary<string, int> CountClasses()
        {
            var counts = new Dictionary<string, int>();
            foreach (StepInstance instance in _instances)
            {
                if (FindShapes(instance).Count == 0)
                    continue;
                counts.TryGetValue(instance.Type, out int count);
                counts[instance.Type] = count + 1;
            }
            return counts;
        }

        /// <summary>
        /// The boxes of the elements whose class is allowed (case-insensitive; all when the list
        /// is empty). Elements with no reachable point are left out.
        /// </summary>
        public List<ElementBox> GetElementBoxes(IEnumerable<string> allowedClasses)
        {
            var allowed = new HashSet<string>(allowedClasses, StringComparer.OrdinalIgnoreCase);
            var boxes = new List<ElementBox>();
            foreach (StepInstance instance in _instances)
            {
                if (allowed.Count > 0 && !allowed.Contains(instance.Type))
                    continue;
                List<StepInstance> shapes = FindShapes(instance);
                if (shapes.Count == 0)
                    continue;
                ElementBox box = BoxOf(shapes);
                if (box != null)
                    boxes.Add(box);
            }
            return boxes;
        }

        private List<StepInstance> FindShapes(StepInstance instance)
        {
            var shapes = new List<StepInstance>();
            foreach (int id in instance.References)
            {
                if (_byId.TryGetValue(id, out StepInstance target)
                    && string.Equals(target.Type, ShapeType, StringComparison.OrdinalIgnoreCase))
                    shapes.Add(target);
            }
            return shapes;
        }

        // Follows # references from the shapes (not into placements or contexts) and takes the
        // box of every IFCCARTESIANPOINT met; 2D points get z = 0.
        private ElementBox BoxOf(List<StepInstance> shapes)
        {
            ElementBox box = null;
            var seen = new HashSet<int>();
            var pending = new Stack<StepInstance>(shapes);
            while (pending.Count > 0)
            {
                StepInstance current = pending.Pop();
                if (!seen.Add(current.Id) || NotFollowed.Contains(current.Type))
                    continue;

                if (string.Equals(current.Type, PointType, StringComparison.OrdinalIgnoreCase))
                {
                    double[] p = ReadCoordinates(current);
                    if (box == null)
                        box = new ElementBox { MinX = p[0], MinY = p[1], MinZ = p[2], MaxX = p[0], MaxY = p[1], MaxZ = p[2] };
                    box.MinX = Math.Min(box.MinX, p[0]);
                    box.MinY = Math.Min(box.MinY, p[1]);
                    box.MinZ = Math.Min(box.MinZ, p[2]);
                    box.MaxX = Math.Max(box.MaxX, p[0]);
                    box.MaxY = Math.Max(box.MaxY, p[1]);
                    box.MaxZ = Math.Max(box.MaxZ, p[2]);
                    continue;
                }

                foreach (int id in current.References)
                {
                    if (_byId.TryGetValue(id, out StepInstance next))
                        pending.Push(next);
                }
            }
            return box;
        }

        // "(10.,-5.,100.)" → { 10, -5, 100 }; missing coordinates are 0.
        private static double[] ReadCoordinates(StepInstance point)
        {
            var xyz = new double[3];
            string[] parts = point.Arguments.Replace("(", "").Replace(")", "").Split(',');
            for (int i = 0; i < parts.Length && i < 3; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i]))
                    throw new InvalidDataException($"#{point.Id}={point.Type} has an unreadable coordinate '{parts[i].Trim()}'.");
            }
            return xyz;
        }

        private void AddRecord(string record)
        {
            // Header records and complex instances "#1=(A()B());" do not match and are skipped.
            Match match = InstancePattern.Match(record);
            if (!match.Success)
                return;

            var instance = new StepInstance
            {
                Id = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
                Type = match.Groups[2].Value,
                Arguments = match.Groups[3].Value
            };
            foreach (Match reference in ReferencePattern.Matches(instance.Arguments))
                instance.References.Add(int.Parse(reference.Groups[1].Value, CultureInfo.InvariantCulture));

            _instances.Add(instance);
            _byId[instance.Id] = instance;
        }

        // Splits the text at each ';' that is outside a 'string' and a /* comment */. String
        // contents are replaced by '' so that nothing inside them is taken for a reference.
        private static IEnumerable<string> SplitRecords(string text)
        {
            var record = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '\'')
                {
                    // A quote inside a string is written twice ('').
                    i++;
                    while (i < text.Length)
                    {
                        if (text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'')
                            i += 2;
                        else if (text[i] == '\'')
                            break;
                        else
                            i++;
                    }
                    record.Append("''");
                    i++;
                }
                else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
                {
                    int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 2;
                }
                else if (c == ';')
                {
                    yield return record.ToString().Trim();
                    record.Clear();
                    i++;
                }
                else
                {
                    record.Append(c);
                    i++;
                }
            }
        }
    }
}
