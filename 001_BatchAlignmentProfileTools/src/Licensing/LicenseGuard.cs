/*
 * Decides whether a licensed command may run by asking LicenseServices for entitlement. On denial
 * it prints a status-specific line to the active editor and, for some statuses, shows a modal
 * notice. Every exception path returns false. The only state kept is which statuses have already
 * had their modal notice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using BatchAlignmentProfileTools.Views;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcEditor = Autodesk.AutoCAD.EditorInput.Editor;

namespace BatchAlignmentProfileTools.Licensing
{
    /// <summary>
    /// Activation gate run at the top of each licensed command. Every failure path denies
    /// (fail-closed). Stays synchronous: it reads local license state only.
    /// </summary>
    public static class LicenseGuard
    {
        /// <summary>Command-line denial used when no license manager is available.</summary>
        private const string StoreDenialMessage =
            "\n[Error] License verification failed. Please log into Autodesk and ensure you have purchased the app.";

        /// <summary>
        /// Static, so it lives for the whole process and each status gets at most one modal notice
        /// per session.
        /// </summary>
        private static readonly HashSet<LicenseStatus> _signpostShownFor = new HashSet<LicenseStatus>();

        /// <summary>
        /// Detailed ("Edition: reason") command-line denial for the given license status.
        /// </summary>
        private static string BuildKeyEditionLine(LicenseStatus status)
        {
            // Any status without its own case, including Error from a failed snapshot, gets the
            // generic message that asks the user to re-enter the key.
            switch (status)
            {
                case LicenseStatus.Expired:
                    return "CivilBatch Suite: subscription expired — run GR_CBSL_License to renew (https://vendor.example/en/plugins/civilbatch-suite).";
                case LicenseStatus.NotActivated:
                    return "CivilBatch Suite: not activated — run GR_CBSL_License to activate or start a free trial.";
                case LicenseStatus.OfflineGrace:
                    return "CivilBatch Suite: your license could not be re-validated online for 14 days — connect to the internet and try again.";
                default:
                    return "CivilBatch Suite: license validation failed — run GR_CBSL_License to re-enter your license key, or contact support at support@vendor.example.";
            }
        }

        /// <summary>
        /// Best-effort modal notice after the command-line print, shown once per status per session.
        /// Never throws: a failure to show it is only logged.
        /// </summary>
        private static void TryShowSignpost(LicenseStatus status)
        {
            string message;
            // Only NotActivated and Expired get a window; the message is chosen before the dedupe
            // check, so other statuses are never recorded.
            switch (status)
            {
                case LicenseStatus.NotActivated:
                    message =
                        "CivilBatch Suite is not activated on this computer, so its tools are unavailable.\n\n" +
                        "Open the License tab to paste your licence key — or start a free trial if you have not tried the suite yet.";
                    break;
                case LicenseStatus.Expired:
                    message =
                        "Your CivilBatch Suite subscription has ended, so its tools are unavailable.\n\n" +
                        "Your drawings are untouched — nothing has been changed or locked. Open the License tab to renew, or to activate a different licence key.";
                    break;
                default:
                    return; // other statuses stay command-line only
            }

            // The status is marked as shown before the window is displayed, so a window that fails
            // to open is not retried later in the session.
            if (!_signpostShownFor.Add(status))
            {
                return;
            }
            try
            {
                AcApp.ShowModalWindow(new LicenseRequiredWindow(message));
            }
            catch (System.Exception ex)
            {
                LicenseLog.Chain("[guard] signpost could not be shown", ex);
            }
        }

        public static bool EnsureEntitled()
        {
            try
            {
                // When entitlement is granted the guard returns at once, without touching the
                // editor or the snapshot.
                if (LicenseServices.IsEntitled())
                {
                    return true;
                }
                AcEditor? editor = TryGetEditor();
                ILicenseManager? manager = LicenseServices.LicenseManager;
                // Without a manager there is no status to report, so the plain store message is
                // printed.
                if (manager == null)
                {
                    editor?.WriteMessage(StoreDenialMessage);
                    return false;
                }
                LicenseStatus snapshotStatus;
                // A snapshot failure is reported as Error, which falls to the generic message and
                // shows no window.
                try { snapshotStatus = manager.GetSnapshot().Status; }
                catch (System.Exception) { snapshotStatus = LicenseStatus.Error; }
                // The editor may be null when no document is active; the line is then skipped, but
                // access is still denied.
                editor?.WriteMessage("\n" + BuildKeyEditionLine(snapshotStatus));
                TryShowSignpost(snapshotStatus);
                return false; // fail-CLOSED: deny on any non-active snapshot
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from IsEntitled, is logged and denies access.
                LicenseLog.Chain("[guard] unexpected failure — denying access", ex);
                return false;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031", Justification = "Fail-closed: no editor simply means no message")]
        private static AcEditor? TryGetEditor()
        {
            try
            {
                // MdiActiveDocument is null when no drawing is open, which gives a null editor.
                return AcApp.DocumentManager.MdiActiveDocument?.Editor;
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
