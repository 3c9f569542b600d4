// Stand-in for the AutoCAD .NET API: runtime attributes and classes, drawing traits for jigs,
// colours and the few host helpers the plug-in calls. Civil 3D is not on these machines; see README.
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Marks a method the host runs when its command name is typed.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    /// <summary>Names the class the host creates and initializes when it loads the assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Run-time class of a drawing object: its .NET type.</summary>
    public sealed class RXClass
    {
        internal RXClass(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        public bool IsDerivedFrom(RXClass other) => other.Type.IsAssignableFrom(Type);
    }

    public abstract class RXObject
    {
        public static RXClass GetClass(Type type) => new RXClass(type);
    }

    /// <summary>The host's progress bar; the stand-in host has none to fill.</summary>
    public class ProgressMeter : IDisposable
    {
        public void Start(string displayString)
        {
        }

        public void SetLimit(int max)
        {
        }

        public void MeterProgress()
        {
        }

        public void Stop()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>Gives keyboard focus to the drawing; the stand-in host has no drawing window.</summary>
        public static void SetFocusToDwgView()
        {
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>A true colour; jig graphics are not shown by the stand-in host, so it is only carried.</summary>
    public struct EntityColor
    {
        public EntityColor(byte red, byte green, byte blue)
        {
        }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Anything a jig can draw.</summary>
    public abstract class Drawable : Autodesk.AutoCAD.Runtime.RXObject
    {
    }

    public class SubEntityTraits
    {
        public EntityColor TrueColor { get; set; }
        public LineWeight LineWeight { get; set; }
    }

    /// <summary>Jig graphics; the stand-in host has no screen, so drawing shows nothing.</summary>
    public class WorldGeometry
    {
        public bool Draw(Drawable value) => true;
    }

    public class WorldDraw
    {
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The host's main window; only its handle is read.</summary>
    public class Window
    {
        public IntPtr Handle { get; set; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>A dockable palette window of the host, holding WPF controls by tab name.</summary>
    public class PaletteSet
    {
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Visual> _visuals =
            new System.Collections.Generic.Dictionary<string, System.Windows.Media.Visual>();

        public PaletteSet(string name)
        {
        }

        public bool Visible { get; set; }

        public void AddVisual(string name, System.Windows.Media.Visual control) => _visuals[name] = control;
    }
}
