// Stand-in for the Civil 3D host program: it does the host's part and no more. It opens a
// stand-in drawing (a small JSON file, laid out through the API stand-in's Create members),
// loads the plug-in the way the host does (the [assembly: ExtensionApplication] class, then
// Initialize), runs each typed command whose [CommandMethod] name matches, lets the command's
// prompts read the lines that follow, and calls Terminate at the end of input.
//
// Usage: dotnet run --project stubs/Civil3DHost -- <drawing.json> [plug-in .dll]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Civil3DHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Civil3DHost <drawing.json> [plug-in .dll]");
                return 2;
            }

            var db = new Database();
            var doc = new Document(db);
            // Piped answers are echoed after their prompts, so the transcript reads like a typed session.
            TextReader input = Console.IsInputRedirected ? new EchoingReader(Console.In, Console.Out) : Console.In;
            doc.Editor.Input = input;
            Application.DocumentManager.MdiActiveDocument = doc;
            OpenDrawing(db, args[0]);

            string pluginPath = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppContext.BaseDirectory, "BatchAlignmentProfileTools.dll");
            Assembly plugin = Assembly.LoadFrom(pluginPath);
            // An assembly without [assembly: ExtensionApplication] makes this line throw, because
            // GetCustomAttribute gives null; in AutoCAD the attribute is optional, and such an
            // assembly still loads and registers its commands.
            var app = (IExtensionApplication)Activator.CreateInstance(plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type);
            app.Initialize();
            Dictionary<string, MethodInfo> commands = FindCommands(plugin);

            while (true)
            {
                doc.Editor.WriteMessage("\nCommand: ");
                string line = input.ReadLine();
                if (line == null)
                    break;
                string name = line.Trim();
                // An empty line is skipped here, whereas at AutoCAD's Command prompt an empty
                // Enter repeats the previous command.
                if (name.Length == 0)
                    continue;
                // The whole trimmed line is matched, ignoring case. An underscore prefix, as in
                // _NAME, is not stripped the way AutoCAD strips it, so such input is reported as
                // an unknown command.
                if (!commands.TryGetValue(name, out MethodInfo method))
                {
                    doc.Editor.WriteMessage("\nUnknown command \"" + name.ToUpperInvariant() + "\".");
                    continue;
                }
                try
                {
                    // An instance command gets a fresh object on every call, so its fields do not
                    // carry over from one run to the next; AutoCAD instead creates one instance of
                    // the class per document and reuses it.
                    method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
                }
                catch (TargetInvocationException ex)
                {
                    doc.Editor.WriteMessage("\n[Host] " + name + " failed: " + ex.InnerException?.GetType().Name + ": " + ex.InnerException?.Message);
                }
            }

            app.Terminate();
            Console.WriteLine();
            return 0;
        }

        /// <summary>Every [CommandMethod] of the plug-in by its name, ignoring case.</summary>
        private static Dictionary<string, MethodInfo> FindCommands(Assembly plugin)
        {
            Type[] types;
            try
            {
                types = plugin.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types built on WPF cannot load without it; commands live in plain classes.
                types = ex.Types.Where(t => t != null).ToArray();
            }
            var commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (MethodInfo method in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)))
            {
                foreach (CommandMethodAttribute attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                    commands[attribute.GlobalName] = method;
            }
            return commands;
        }

        /// <summary>Lays out the drawing file's objects and lists them with their handles.</summary>
        private static void OpenDrawing(Database db, string path)
        {
            var drawing = JsonSerializer.Deserialize<DrawingFile>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            Console.WriteLine("Drawing " + Path.GetFileName(path) + ":");
            var alignments = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in drawing.Alignments)
            {
                ObjectId id = Alignment.Create(db, a.Name, a.Points.Select(p => new Point2d(p[0], p[1])).ToList(), a.StartStation);
                alignments[a.Name] = id;
                List(id, "alignment", a.Name);
            }
            foreach (var s in drawing.Surfaces)
            {
                ObjectId id = TinSurface.Create(db, s.Name);
                var points = new Point3dCollection();
                points.AddRange(s.Points.Select(p => new Point3d(p[0], p[1], p[2])));
                ((TinSurface)db.TransactionManager.StartTransaction().GetObject(id, OpenMode.ForWrite)).AddVertices(points);
                List(id, "surface", s.Name);
            }
            foreach (var g in drawing.SampleLineGroups)
            {
                ObjectId groupId = SampleLineGroup.Create(g.Name, alignments[g.Alignment]);
                List(groupId, "sample line group", g.Name);
                foreach (var sl in g.SampleLines)
                {
                    ObjectId lineId = SampleLine.Create(sl.Name, groupId, sl.Station, sl.Left, sl.Right);
                    List(lineId, "sample line", sl.Name, " at station " + sl.Station);
                    ObjectId viewId = SectionView.Create(sl.Name + " section", lineId, new Point3d(sl.SectionView.Origin[0], sl.SectionView.Origin[1], 0));
                    SetElevations(db, viewId, sl.SectionView.Elevations);
                    List(viewId, "section view", sl.Name + " section");
                }
            }
            foreach (var v in drawing.ProfileViews)
            {
                var styles = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db).Styles;
                ObjectId viewId = ProfileView.Create(alignments[v.Alignment], new Point3d(v.Origin[0], v.Origin[1], 0), v.Name,
                    styles.ProfileViewBandSetStyles["Standard"], styles.ProfileViewStyles["Standard"]);
                SetElevations(db, viewId, v.Elevations);
                if (v.Stations != null)
                {
                    var view = (ProfileView)db.TransactionManager.StartTransaction().GetObject(viewId, OpenMode.ForWrite);
                    view.StationStart = v.Stations[0];
                    view.StationEnd = v.Stations[1];
                }
                List(viewId, "profile view", v.Name);
            }
        }

        private static void SetElevations(Database db, ObjectId viewId, double[] elevations)
        {
            var view = db.TransactionManager.StartTransaction().GetObject(viewId, OpenMode.ForWrite);
            if (view is SectionView sectionView)
            {
                sectionView.ElevationMin = elevations[0];
                sectionView.ElevationMax = elevations[1];
            }
            else if (view is ProfileView profileView)
            {
                profileView.ElevationMin = elevations[0];
                profileView.ElevationMax = elevations[1];
            }
        }

        private static void List(ObjectId id, string kind, string name, string detail = "") =>
            Console.WriteLine("  " + id.Handle.ToString().PadRight(6) + kind + " '" + name + "'" + detail);

        private sealed class EchoingReader : TextReader
        {
            private readonly TextReader _input;
            private readonly TextWriter _echo;

            public EchoingReader(TextReader input, TextWriter echo)
            {
                _input = input;
                _echo = echo;
            }

            public override string ReadLine()
            {
                string line = _input.ReadLine();
                if (line != null)
                    _echo.Write(line.Trim());
                return line;
            }
        }

        private sealed class DrawingFile
        {
            public List<AlignmentEntry> Alignments { get; set; } = new List<AlignmentEntry>();
            public List<SurfaceEntry> Surfaces { get; set; } = new List<SurfaceEntry>();
            public List<GroupEntry> SampleLineGroups { get; set; } = new List<GroupEntry>();
            public List<ProfileViewEntry> ProfileViews { get; set; } = new List<ProfileViewEntry>();
        }

        private sealed class AlignmentEntry
        {
            public string Name { get; set; }
            public double StartStation { get; set; }
            public List<double[]> Points { get; set; }
        }

        private sealed class SurfaceEntry
        {
            public string Name { get; set; }
            public List<double[]> Points { get; set; }
        }

        private sealed class GroupEntry
        {
            public string Name { get; set; }
            public string Alignment { get; set; }
            public List<SampleLineEntry> SampleLines { get; set; }
        }

        private sealed class SampleLineEntry
        {
            public string Name { get; set; }
            public double Station { get; set; }
            public double Left { get; set; }
            public double Right { get; set; }
            public ViewEntry SectionView { get; set; }
        }

        private sealed class ViewEntry
        {
            public double[] Origin { get; set; }
            public double[] Elevations { get; set; }
        }

        private sealed class ProfileViewEntry
        {
            public string Name { get; set; }
            public string Alignment { get; set; }
            public double[] Origin { get; set; }
            public double[] Stations { get; set; }
            public double[] Elevations { get; set; }
        }
    }
}
