/*
 * Code-behind for the modal About window. The constructor adds a License tab after the markup tabs
 * load: it holds either the licence panel, optionally headed by a line naming the entitlement
 * source, or a note that no key is needed. ShowLicenseTab selects that tab for the licence
 * commands. The other handlers open web pages, copy the support address with a timed confirmation
 * on the button, drag the window by its header, and close it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BatchAlignmentProfileTools.Views
{
    public partial class AboutWindow : Window
    {
        // The licence tab; preselected by ShowLicenseTab().
        private TabItem? _licenseTab;

        public AboutWindow()
        {
            // BuildLicenseTab must run after InitializeComponent, because it adds to the Tabs
            // control that the markup creates.
            InitializeComponent();
            BuildLicenseTab();
        }

        /// <summary>
        /// Licence tab: when a licence manager is wired the licence panel
        /// is embedded; otherwise the tab shows a short note instead.
        /// The tab is always added so the License commands have a stable
        /// target.
        /// </summary>
        private void BuildLicenseTab()
        {
            UIElement content;
            // A null licence manager selects the plain note branch below instead of the
            // interactive panel.
            if (BatchAlignmentProfileTools.Licensing.LicenseServices.LicenseManager != null)
            {
                var panel = new BatchAlignmentProfileTools.Views.Controls.LicensePanelControl
                {
                    Options = new BatchAlignmentProfileTools.Views.Controls.LicensePanelOptions
                    {
                        ProductName = "CivilBatch Suite",
                        ProductCode = "CBSL-PRO-ANNUAL",
                        ApiBaseUrl = "https://plugin-vendor.example/license/v1/",
                        RenewUrl = "https://plugin-vendor.example/en/plugins/civilbatch-suite",
                        TrialEnabled = true,
                    }
                };

                // When the entitlement source is reported, show it above the panel.
                var granted = (BatchAlignmentProfileTools.Licensing.LicenseServices.License
                               as BatchAlignmentProfileTools.Licensing.IEntitlementSourceReporter)
                               ?.DescribeGrantingSource();
                // The result is null either when the license object does not implement the
                // reporter interface or when it reports nothing. In both cases the panel is shown
                // alone.
                if (granted != null)
                {
                    content = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                // A period is appended to the reported text, and the theme brush
                                // falls back to the system text brush if the resource is missing.
                                Text = granted + ".",
                                FontWeight = FontWeights.SemiBold,
                                TextWrapping = TextWrapping.Wrap,
                                Margin = new Thickness(4, 6, 4, 8),
                                Foreground = TryFindResource("Brush.Success") as Brush ?? SystemColors.ControlTextBrush
                            },
                            panel
                        }
                    };
                }
                else
                {
                    content = panel;
                }
            }
            else
            {
                content = new TextBlock
                {
                    Text = "This edition is licensed through the Autodesk App Store.\nNo licence key is required.",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 10, 4, 0),
                    Foreground = TryFindResource("Brush.TextSecondary") as Brush ?? SystemColors.ControlTextBrush
                };
            }

            // Both branches wrap their content in a scroll viewer that shows a vertical bar only
            // when the content overflows.
            _licenseTab = new TabItem
            {
                Header = "License",
                Content = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(12, 8, 12, 8),
                    Content = content
                }
            };

            // The tab is appended after the tabs from markup, so it is the last tab.
            Tabs.Items.Add(_licenseTab);
        }

        /// <summary>Opens the window with the License tab selected.</summary>
        public void ShowLicenseTab()
        {
            if (_licenseTab != null) Tabs.SelectedItem = _licenseTab;
        }

        /// <summary>
        /// Any failure to launch the browser is swallowed, and the click does nothing.
        /// </summary>
        private void ProductPageLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://plugin-vendor.example/en/plugins/civilbatch-suite") { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        private async void CopyEmailBtn_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText("support@plugin-vendor.example");
            
            // The button's content, background and foreground are saved first, so they can be
            // restored exactly once the delay ends.
            string originalText = CopyEmailBtn.Content.ToString()!;
            Brush originalBg = CopyEmailBtn.Background;
            Brush originalFg = CopyEmailBtn.Foreground;

            // Hit testing is turned off so the button cannot be clicked again until it is
            // restored.
            CopyEmailBtn.IsHitTestVisible = false;
            CopyEmailBtn.Content = "Email Copied! ✔️";
            CopyEmailBtn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4AF626"));
            CopyEmailBtn.Foreground = Brushes.Black;

            // Awaiting keeps the UI responsive; the button takes no clicks during the delay, so
            // the confirmation is never saved as the original.
            await System.Threading.Tasks.Task.Delay(2000);

            CopyEmailBtn.Content = originalText;
            CopyEmailBtn.Background = originalBg;
            CopyEmailBtn.Foreground = originalFg;
            CopyEmailBtn.IsHitTestVisible = true;
        }


        private void LinkedInBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // As with the product link, a failure to launch is ignored.
                Process.Start(new ProcessStartInfo("https://www.linkedin.com/in/example-author/") { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove is called only while the left button is down, since WPF throws if it is
                // called without a pressed button.
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
