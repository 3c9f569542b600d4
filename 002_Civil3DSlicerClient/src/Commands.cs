/*
 * Three palette-opening entry points each hand off to PaletteManager to show the manager, the
 * projection palette or both. Any exception is caught and its message is written to the active
 * document's command line, so it does not escape the command.
 */
using Civil3DSlicer.Client.Services;
using Civil3DSlicer.Client.UI;
using System;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Civil3DSlicer.Client
{
    public class Commands
    {
        public void ShowIfcManager()
        {
            try
            {
                PaletteManager.ShowManager();
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }

        public void ShowIfcProjection()
        {
            try
            {
                PaletteManager.ShowProjection();
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }

        public void ShowIfcSlicer()
        {
            try
            {
                PaletteManager.ShowBoth();
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }

        private static void WriteError(Exception ex)
        {
            // The null-conditional skips the message when no document is open, and the error is
            // then dropped silently.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                "\n[Civil 3D IFC Slicer] Failed to open palette: " + ex.Message);
        }
    }
}
