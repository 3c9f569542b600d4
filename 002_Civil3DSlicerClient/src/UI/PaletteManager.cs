using Autodesk.AutoCAD.Windows;
using Civil3DSlicer.Client.Services;
using Civil3DSlicer.Client.ViewModels;
using Civil3DSlicer.Client.Views;

namespace Civil3DSlicer.Client.UI
{
    /// <summary>
    /// Owns the two IFC palettes. Each palette set is built on first use and kept, so later calls
    /// only show it again with its state intact.
    /// </summary>
    public static class PaletteManager
    {
        private static PaletteSet _managerPalette;
        private static PaletteSet _projectionPalette;

        public static void ShowManager()
        {
            if (_managerPalette == null)
            {
                _managerPalette = new PaletteSet("IFC Manager");
                _managerPalette.AddVisual("IFC Files", new IfcManagerView(new IfcManagerViewModel()));
            }
            _managerPalette.Visible = true;
        }

        public static void ShowProjection()
        {
            if (_projectionPalette == null)
            {
                _projectionPalette = new PaletteSet("IFC Projection");
                _projectionPalette.AddVisual("Projection", new IfcProjectionView(new IfcProjectionViewModel(
                    new Civil3DReaderService(), new Civil3DDraftingService(), new IpcClientService())));
            }
            _projectionPalette.Visible = true;
        }

        public static void ShowBoth()
        {
            ShowManager();
            ShowProjection();
        }
    }
}
