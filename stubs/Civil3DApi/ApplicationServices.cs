// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices): the application, its
// documents and system variables, only the members the plug-in calls. Civil 3D is not on these
// machines; see README.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>An open drawing: its database and its command line.</summary>
    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(database);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>
        /// Queues a command line in the host; the stand-in host takes its commands from standard
        /// input only, so the string is shown on the command line and not run.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (echoCommand)
                Editor.WriteMessage("\n" + command);
        }
    }

    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>The host application as seen through the ApplicationServices namespace.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);

        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    /// <summary>
    /// The host application. System variables hold what a fresh session holds; ONLINEUSERID is
    /// empty because nobody is signed in to an Autodesk account here.
    /// </summary>
    public static class Application
    {
        private static readonly Dictionary<string, object> _systemVariables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["ONLINEUSERID"] = string.Empty,
                ["WSCURRENT"] = "Civil 3D"
            };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Version Version { get; } = new Version(25, 0);

        /// <summary>The stand-in host has no main window.</summary>
        public static Autodesk.AutoCAD.Windows.Window MainWindow => null;

        // The stand-in host never goes idle between commands or changes a system variable.
#pragma warning disable CS0067
        public static event EventHandler Idle;

        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;
#pragma warning restore CS0067

        public static object GetSystemVariable(string name) =>
            _systemVariables.TryGetValue(name, out object value) ? value : null;

        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();

        public static void ShowModelessWindow(System.Windows.Window window) => window.Show();
    }
}
