/*
 * Tells the user that the tools cannot run, using a body text supplied by the caller, usually one
 * of the two preset messages for a product that is not activated or has expired. From here the
 * user can open the About window on its license tab, open the product page in the browser, or
 * close the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using BatchAlignmentProfileTools.Licensing;

namespace BatchAlignmentProfileTools.Views
{
    public partial class LicenseRequiredWindow : Window
    {
        public const string NotActivatedBody =
            "CivilBatch Suite is not activated on this computer, so its tools are unavailable.\n\n" +
            "Open the License tab to paste your licence key — or start a free trial if you have not " +
            "tried the suite yet.";

        public const string ExpiredBody =
            "Your CivilBatch Suite subscription has ended, so its tools are unavailable.\n\n" +
            "Your drawings are untouched — nothing has been changed or locked. Open the License tab " +
            "to renew, or to activate a different licence key.";

        public LicenseRequiredWindow(string body)
        {
            InitializeComponent();
            BodyText.Text = body;
        }

        private void OpenLicenseBtn_Click(object sender, RoutedEventArgs e)
        {
            // This window is closed before the About window is shown modally, so the two are never
            // open together. A failure to open About is logged and not shown to the user.
            Close();
            try
            {
                var about = new AboutWindow();
                about.ShowLicenseTab();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(about);
            }
            catch (Exception ex)
            {
                LicenseLog.Chain("[signpost] could not open the About window", ex);
            }
        }

        private void ProductPageLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute is set so that the address is handed to the default browser
                // instead of being run as a program.
                Process.Start(new ProcessStartInfo("https://vendor.example/en/plugins/civilbatch-suite")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // Opening the browser is a convenience — a failure is not worth surfacing.
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
