/*
 * Shows the result of an update check passed in as an UpdateInfo and lets the user open the
 * download link. Render picks exactly one of five outcomes: no result, failed check, information
 * unavailable, up to date, or update available. It sets the headline and its theme colour, the
 * version rows, the notes and the visibility of the Download button. The download address is
 * stored at construction, so the button click does not depend on the info object later.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using BatchAlignmentProfileTools.Licensing;

namespace BatchAlignmentProfileTools.Views
{
    public partial class UpdateCheckWindow : Window
    {
        /// <summary>
        /// Resource keys for theme brushes, looked up by SetHeadline. They are not colour values.
        /// </summary>
        private const string HeadlineNeutral = "Brush.TextPrimary";
        private const string HeadlineUpToDate = "Brush.Success";
        private const string HeadlineUpdateAvailable = "Brush.Accent";

        /// <summary>
        /// Null when no info was supplied. The click handler returns early in that case.
        /// </summary>
        private readonly string _downloadUrl;

        public UpdateCheckWindow(UpdateInfo info)
        {
            InitializeComponent();
            _downloadUrl = info?.DownloadUrl;
            Render(info);
        }

        private void Render(UpdateInfo info)
        {
            // With no result at all, the current version comes from HttpUpdateChecker rather than
            // from the missing info.
            if (info == null)
            {
                SetHeadline("The update check could not be completed.", HeadlineNeutral);
                HideRow(LatestLabel, LatestValue);
                HideRow(ReleasedLabel, ReleasedValue);
                CurrentValue.Text = HttpUpdateChecker.GetCurrentVersionString();
                NotesText.Text = string.Empty;
                DownloadBtn.Visibility = Visibility.Collapsed;
                return;
            }

            CurrentValue.Text = info.CurrentVersion;

            // The order matters: a failed check is reported before the "unavailable" flag or the
            // update flag is considered, so those flags are read only after a successful check.
            if (!info.CheckSucceeded)
            {
                SetHeadline("Could not check for updates.", HeadlineNeutral);
                NotesText.Text = "Check your internet connection and try again later.";
                HideRow(LatestLabel, LatestValue);
                HideRow(ReleasedLabel, ReleasedValue);
                DownloadBtn.Visibility = Visibility.Collapsed;
            }
            else if (info.InfoUnavailable)
            {
                SetHeadline("Update information is not available right now.", HeadlineNeutral);
                NotesText.Text = "Please try again later, or visit the product page.";
                HideRow(LatestLabel, LatestValue);
                HideRow(ReleasedLabel, ReleasedValue);
                DownloadBtn.Visibility = Visibility.Collapsed;
            }
            else if (!info.IsUpdateAvailable)
            {
                SetHeadline("CivilBatch Suite is up to date.", HeadlineUpToDate);
                HideRow(LatestLabel, LatestValue);
                HideRow(ReleasedLabel, ReleasedValue);
                NotesText.Text = string.Empty;
                DownloadBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                SetHeadline("A new version of CivilBatch Suite is available.", HeadlineUpdateAvailable);
                LatestValue.Text = info.LatestVersion;

                // A blank release date hides only that row. The latest-version row stays visible.
                if (string.IsNullOrWhiteSpace(info.ReleasedDate))
                    HideRow(ReleasedLabel, ReleasedValue);
                else
                    ReleasedValue.Text = info.ReleasedDate;

                // When the new version needs a reinstall, a notice goes before the release notes.
                // Null notes become empty text in both cases.
                NotesText.Text = info.RequiresReinstall
                    ? "This version cannot be updated in place — download the installer and run it to replace the current installation.\n\n" +
                      (info.ReleaseNotes ?? string.Empty)
                    : (info.ReleaseNotes ?? string.Empty);

                // The button appears only when a download address exists, even though an update is
                // available.
                DownloadBtn.Visibility = string.IsNullOrWhiteSpace(info.DownloadUrl)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
        }

        private void SetHeadline(string text, string themeBrushKey)
        {
            HeadlineText.Text = text;
            // If the theme has no brush for the key, the headline keeps its current colour instead
            // of failing.
            if (TryFindResource(themeBrushKey) is System.Windows.Media.Brush brush)
                HeadlineText.Foreground = brush;
        }

        private static void HideRow(UIElement label, UIElement value)
        {
            label.Visibility = Visibility.Collapsed;
            value.Visibility = Visibility.Collapsed;
        }

        private void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            // Guards against the click when no address was given, even though the button is hidden
            // in that case.
            if (string.IsNullOrWhiteSpace(_downloadUrl))
                return;

            try
            {
                Process.Start(new ProcessStartInfo(_downloadUrl) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Opening the browser is a convenience — a failure is not worth surfacing.
            }
            // The window closes whether or not the browser could be opened.
            Close();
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
