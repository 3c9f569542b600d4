/*
 * Registers the plug-in's AutoCAD commands. Most of them first pass a licence check and then open
 * or re-show a modeless palette window; the others run the sample line service, open the IFC
 * palettes, show the About window with or without its License tab, or run an update check. Each
 * palette window lives in a static field, so every call shares one instance per window type. The
 * first call creates and shows the window, and later calls refresh its view model (where this code
 * does so) and bring it forward. Three of the windows clear their field when closed, so the next
 * call builds a new window.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using BatchAlignmentProfileTools.Views;
using BatchAlignmentProfileTools.ViewModels;

namespace BatchAlignmentProfileTools
{
    public class Commands
    {
        /// <summary>
        /// Static, so the windows outlive any one command call. Only the label set and section view
        /// datum fields are set back to null, by Closed handlers below. Nothing here clears the
        /// other five, so once a window exists, every later call reuses it through the else branch.
        /// </summary>
        private static BatchAlignmentsView? _batchAlignmentsWindow = null;
        private static BatchProfileViewsView? _batchProfileViewsWindow = null;
        private static BatchAddSurfaceProfilesView? _batchAddSurfaceProfilesWindow = null;
        private static BatchExtractView? _batchExtractWindow = null;
        private static BatchAlignLabelSetView? _batchAddAlignLabelSetWindow = null;
        private static BatchProfileLabelSetView? _batchAddProfileLabelSetWindow = null;
        private static BatchSectionViewDatumView? _adjustSectionViewDatumWindow = null;

        [CommandMethod("BatchAlignments")]
        public void ShowBatchAlignments()
        {
            // Licence required: abort before any palette code runs.
            if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                return;

            // The first call creates the window and shows it modeless, so the drawing stays usable
            // while it is open. Later calls skip construction and reuse the same view model state.
            if (_batchAlignmentsWindow == null)
            {
                _batchAlignmentsWindow = new BatchAlignmentsView();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_batchAlignmentsWindow);
            }
            else
            {
                // The pattern match skips the refresh when DataContext is null or of another type;
                // the window is still shown.
                if (_batchAlignmentsWindow.DataContext is BatchAlignmentsViewModel viewModel)
                {
                    // The count is reset to 0 before styles and sites are reloaded, so a reopened
                    // window does not report a selection from its previous use.
                    viewModel.SelectedObjectCount = 0;
                    viewModel.LoadStylesAndSites(); 
                }

                // Show makes a hidden window visible again, and Activate brings it to the front if
                // it is already visible.
                _batchAlignmentsWindow.Show();
                _batchAlignmentsWindow.Activate();
            }
        }

        [CommandMethod("BatchProfileViews")]
        public void BatchProfileViews()
        {
            // Licence required: abort before any palette code runs.
            if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                return;

            if (_batchProfileViewsWindow == null)
            {
                _batchProfileViewsWindow = new BatchProfileViewsView();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_batchProfileViewsWindow);
            }
            else
            {
                // On reopen only the document data is reloaded; unlike the other refresh paths, no
                // count is reset first.
                if (_batchProfileViewsWindow.DataContext is BatchProfileViewsViewModel viewModel)
                {
                    viewModel.LoadDocumentData();
                }

                _batchProfileViewsWindow.Show();
                _batchProfileViewsWindow.Activate();
            }
        }

        [CommandMethod("BatchAddSurfaceProfiles")]
        public void BatchAddSurfaceProfiles()
        {
            // Licence required: abort before any palette code runs.
            if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                return;

            if (_batchAddSurfaceProfilesWindow == null)
            {
                _batchAddSurfaceProfilesWindow = new BatchAddSurfaceProfilesView();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_batchAddSurfaceProfilesWindow);
            }
            else
            {
                if (_batchAddSurfaceProfilesWindow.DataContext is BatchAddSurfaceProfilesViewModel viewModel)
                {
                    // The profile view count is cleared before the document data is reloaded, in
                    // the same order as the alignment window's refresh.
                    viewModel.SelectedProfileViewCount = 0;
                    viewModel.LoadDocumentData();
                }

                _batchAddSurfaceProfilesWindow.Show();
                _batchAddSurfaceProfilesWindow.Activate();
            }
        }

        [CommandMethod("BatchExtractPolyline")]
        public void ShowBatchExtractPolyline()
        {
            // Licence required: abort before any palette code runs.
            if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                return;

            if (_batchExtractWindow == null)
            {
                _batchExtractWindow = new BatchExtractView();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_batchExtractWindow);
            }
            else
            {
                if (_batchExtractWindow.DataContext is BatchExtractViewModel viewModel)
                {
                    // On reopen only the style configurations are refreshed; nothing else in the
                    // view model is touched here.
                    viewModel.UpdateStyleConfigurations();
                }
                _batchExtractWindow.Show();
                _batchExtractWindow.Activate();
            }
        }

        [CommandMethod("BatchAddAlignLabelSet")]
        public void RunBatchAlignLabelSet()
        {
            // Licence required: abort before any palette code runs.
            if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                return;

            if (_batchAddAlignLabelSetWindow == null)
            {
                _batchAddAlignLabelSetWindow = new BatchAlignLabelSetView();
                // Nulling the field on Closed stops a closed window from being reused, so the next
                // call constructs a new window and view model. Because of this, the else branch
                // needs no view model refresh.
                _batchAddAlignLabelSetWindow.Closed += (_, _) => _batchAddAlignLabelSetWindow = null;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_batchAddAlignLabelSetWindow);
            }
            else
            {
                _batchAddAlignLabelSetWindow.Show();
                _batchAddAlignLabelSetWindow.Activate();
            }
        }

        [CommandMethod("BatchAddProfileLabelSet")]
        public void RunBatchProfileLabelSet()
        {
            // Licence required: abort before any palette code runs.
            if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                return;

            if (_batchAddProfileLabelSetWindow == null)
            {
                _batchAddProfileLabelSetWindow = new BatchProfileLabelSetView();
                _batchAddProfileLabelSetWindow.Closed += (_, _) => _batchAddProfileLabelSetWindow = null;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_batchAddProfileLabelSetWindow);
            }
            else
            {
                _batchAddProfileLabelSetWindow.Show();
                _batchAddProfileLabelSetWindow.Activate();
            }
        }
        
        [CommandMethod("MoveSampleLinesForward")]
        public void MoveSampleLinesForwardCmd()
        {
            // Licence required: abort before any code runs.
            if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                return;

            // This command opens no window and runs the service directly once the licence check
            // passes.
            BatchAlignmentProfileTools.Services.SampleForwardService.MoveSampleLinesForward();
        }

        [CommandMethod("AdjustSectionViewDatum")]
        public void AdjustSectionViewDatumCmd()
        {
            // Licence required: abort before any palette code runs.
            if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                return;

            // Open the modeless window preserving VM if already opened
            if (_adjustSectionViewDatumWindow == null)
            {
                _adjustSectionViewDatumWindow = new BatchSectionViewDatumView();
                // Same reset on Closed as the label set windows: after the window closes, the
                // command builds a new window with a new view model.
                _adjustSectionViewDatumWindow.Closed += (_, _) => _adjustSectionViewDatumWindow = null;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_adjustSectionViewDatumWindow);
            }
            else
            {
                _adjustSectionViewDatumWindow.Show();
                _adjustSectionViewDatumWindow.Activate();
            }
        }

        // ---------------- IFC Manager Integration ----------------
        [CommandMethod("BatchIfcManager")]
        public void ShowBatchIfcManager()
        {
            // The document can be null when none is active. The editor is then null, and the error
            // message below is silently skipped.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                // Licence required: abort before any palette code runs.
                if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                    return;

                // Opens the manager palette; the projection and slicer commands below follow the
                // same pattern with their own PaletteManager calls.
                Civil3DSlicer.Client.UI.PaletteManager.ShowManager();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\n[Error] Failed to open the IFC Manager palette: " + ex.Message);
            }
        }

        [CommandMethod("BatchIfcProjection")]
        public void ShowBatchIfcProjection()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                // Licence required: abort before any palette code runs.
                if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                    return;

                Civil3DSlicer.Client.UI.PaletteManager.ShowProjection();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\n[Error] Failed to open the IFC Projection palette: " + ex.Message);
            }
        }

        [CommandMethod("BatchIfcSlicer")]
        public void ShowBatchIfcSlicer()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                // Licence required: abort before any palette code runs.
                if (!BatchAlignmentProfileTools.Licensing.LicenseGuard.EnsureEntitled())
                    return;

                // Shows the manager and projection palettes together.
                Civil3DSlicer.Client.UI.PaletteManager.ShowBoth();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\n[Error] Failed to open the IFC Slicer palettes: " + ex.Message);
            }
        }

        [CommandMethod("ShowBatchAbout")]
        public void ShowBatchAboutCmd()
        {
            // There is no licence check, so the About window opens even without an entitlement.
            // Each call builds a new window, and the modal call blocks until it is closed.
            var aboutWindow = new AboutWindow();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(aboutWindow);
        }

        /// <summary>
        /// Opens the About window with the License tab preselected.
        /// Three alias command names open the same window and tab.
        /// </summary>
        [CommandMethod("GR_CBSL_License")]
        public void ShowLicenseCmd() => OpenLicenseTab();

        /// <summary>Alias for <see cref="ShowLicenseCmd"/> (same window, same tab).</summary>
        [CommandMethod("GR_CBSL_Activate")]
        public void ActivateLicenseCmd() => OpenLicenseTab();

        /// <summary>Alias for <see cref="ShowLicenseCmd"/> (same window, same tab).</summary>
        [CommandMethod("GR_CBSL_Deactivate")]
        public void DeactivateLicenseCmd() => OpenLicenseTab();

        /// <summary>
        /// Shared by the three licence commands. ShowLicenseTab has to run before ShowModalWindow,
        /// because the modal call does not return until the window closes. The constructor has
        /// already added the tab, so the selection finds it.
        /// </summary>
        private static void OpenLicenseTab()
        {
            try
            {
                var win = new AboutWindow();
                win.ShowLicenseTab();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);
            }
            catch (Exception ex)
            {
                // The exception is written to the licence log, and the user only sees a short
                // message, shown when an editor is available.
                BatchAlignmentProfileTools.Licensing.LicenseLog.Chain("[command] could not open the License tab", ex);
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\n[Error] Could not open the License window. Please contact support at support@plugin-vendor.example.");
            }
        }

        /// <summary>
        /// Manual, on-demand release check; the result is shown in a
        /// modal window.
        /// </summary>
        [CommandMethod("GR_CBSL_CheckUpdates")]
        public void CheckUpdatesCmd()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                ed?.WriteMessage("\nCivilBatch Suite: checking for updates…");
                // The asynchronous check is blocked on synchronously, so the command waits for the
                // result. ConfigureAwait(false) lets the check's continuation run without
                // returning to the blocked calling context, and GetResult rethrows the original
                // exception rather than an AggregateException.
                var result = new BatchAlignmentProfileTools.Licensing.HttpUpdateChecker().CheckAsync()
                    .ConfigureAwait(false).GetAwaiter().GetResult();
                // The result goes straight to a modal window, which stays open until the user
                // closes it.
                var win = new BatchAlignmentProfileTools.Views.UpdateCheckWindow(result);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win);
            }
            catch (Exception ex)
            {
                // Any failure, including one from the window, is logged with its exception and
                // reported on the command line.
                BatchAlignmentProfileTools.Licensing.LicenseLog.Chain("[command] manual update check failed", ex);
                ed?.WriteMessage("\nCivilBatch Suite: the update check could not be completed.");
            }
        }

    }
}
