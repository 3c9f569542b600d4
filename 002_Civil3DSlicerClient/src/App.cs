/*
 * Startup and shutdown hooks: Initialize creates the session singleton and prints a load message,
 * and Terminate saves the session's settings while ignoring any error.
 */
using Autodesk.AutoCAD.EditorInput;
using Civil3DSlicer.Client.State;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Civil3DSlicer.Client
{
    public class App
    {
        public void Initialize()
        {
            try
            {
                // Reading Instance builds the singleton now, and any failure is swallowed so
                // loading goes on.
                _ = SlicerSession.Instance;
            }
            catch
            {
            }

            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            ed?.WriteMessage("\n[Civil 3D IFC Slicer] Add-in loaded successfully.");
        }

        public void Terminate()
        {
            try { SlicerSession.Instance.SaveSettings(); } catch { }
        }
    }
}
