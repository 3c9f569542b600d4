// Stand-in for the host's ribbon API (Autodesk.Windows): plain data classes, only the members the
// plug-in calls. The stand-in host has no ribbon, so ComponentManager.Ribbon stays null there.
// Civil 3D is not on these machines; see README.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize
    {
        Large
    }

    public class RibbonItemEventArgs : EventArgs
    {
    }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }

        // The stand-in host has no ribbon whose items could initialize.
#pragma warning disable CS0067
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
#pragma warning restore CS0067
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonButton> Items { get; } = new Collection<RibbonButton>();
    }

    public class RibbonButton
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public ICommand CommandHandler { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public object ExpandedContent { get; set; }
        public string Command { get; set; }
        public bool IsHelpEnabled { get; set; }
        public Uri HelpSource { get; set; }
    }
}
