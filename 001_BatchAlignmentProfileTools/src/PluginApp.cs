/*
 * Loading the plugin prints a message to the active drawing, builds the licensing services, starts
 * the automatic update check, creates the slicer session and attaches the ribbon. Unloading
 * detaches the ribbon and saves the session settings. Each step has its own try, so a failure in
 * one step does not stop the steps after it. Only a licensing failure is logged; the other
 * failures are ignored without any message.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: ExtensionApplication(typeof(BatchAlignmentProfileTools.PluginApp))]

namespace BatchAlignmentProfileTools
{
    public class PluginApp : IExtensionApplication
    {
        public void Initialize()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // No drawing may be open when the plugin loads, so the null-conditional skips the
            // message in that case.
            doc?.Editor.WriteMessage("\nCivilBatch Suite loaded successfully.");
            try
            {
                // The same provider instance is passed to the direct-channel provider and also as
                // the second Initialize argument, so both paths share one object.
                var licenseProvider = new BatchAlignmentProfileTools.Licensing.ObvaRiaLicenseProvider();
                BatchAlignmentProfileTools.Licensing.LicenseServices.Initialize(
                    new BatchAlignmentProfileTools.Licensing.DirectChannelLicenseProvider(
                        new BatchAlignmentProfileTools.Licensing.AutodeskEntitlementProvider(), licenseProvider),
                    licenseProvider);
            }
            catch (System.Exception ex)
            {
                BatchAlignmentProfileTools.Licensing.LicenseLog.Chain("[init] licensing composition root failed", ex);
            }
            try
            {
                BatchAlignmentProfileTools.Licensing.AutomaticUpdateCheck.Start();
            }
            catch (System.Exception) { }
            try
            {
                // Reading Instance and discarding the result forces the session singleton to be
                // created while the plugin loads.
                _ = Civil3DSlicer.Client.State.SlicerSession.Instance;
            }
            catch
            {
            }
            try
            {
                BatchAlignmentProfileTools.UI.SuiteRibbon.Attach();
            }
            catch
            {
            }
        }

        public void Terminate()
        {
            try
            {
                BatchAlignmentProfileTools.UI.SuiteRibbon.Detach();
            }
            catch
            {
            }
            try
            {
                Civil3DSlicer.Client.State.SlicerSession.Instance.SaveSettings();
            }
            catch
            {
            }
        }
    }
}
