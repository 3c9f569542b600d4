/*
 * Shows the current license state and lets the user activate a key, start a trial, deactivate or
 * open a renewal page. Refresh reads a snapshot from the shared license manager and uses its
 * status to choose the status text, which fact rows appear, whether key entry shows and which
 * buttons are visible. Each button handler runs the manager's blocking call on a worker thread.
 * Afterwards it checks that the panel is still loaded, shows a result message, calls Refresh and
 * raises LicenseStateChanged. Product identity fields are dependency properties; changing
 * ProductName or ProductCode after load re-renders only the name and code lines.
 */
namespace BatchAlignmentProfileTools.Views.Controls
{
    using System;
    using System.Diagnostics;
    using System.Windows;

    using AppServices = BatchAlignmentProfileTools.Licensing.LicenseServices;

    /// <summary>
    /// The About-tab license panel: a small, product-generic view of the active license.
    ///
    /// It exposes the operations Activate license key, Start free trial, Deactivate license and
    /// Buy / Renew. The host product's app sets the dependency properties before the panel
    /// renders, and every licensing call runs off the UI thread.
    /// </summary>
    public partial class LicensePanelControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Only ProductName and ProductCode have a change callback, so changes to the other
        /// properties after load appear only when Refresh next runs.
        /// </summary>
        public static readonly DependencyProperty ProductNameProperty =
            DependencyProperty.Register(nameof(ProductName), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata(string.Empty, OnOptionChanged));

        public static readonly DependencyProperty ProductCodeProperty =
            DependencyProperty.Register(nameof(ProductCode), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata(string.Empty, OnOptionChanged));

        public static readonly DependencyProperty ApiBaseUrlProperty =
            DependencyProperty.Register(nameof(ApiBaseUrl), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty RenewUrlProperty =
            DependencyProperty.Register(nameof(RenewUrl), typeof(string), typeof(LicensePanelControl),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty TrialEnabledProperty =
            DependencyProperty.Register(nameof(TrialEnabled), typeof(bool), typeof(LicensePanelControl),
                new PropertyMetadata(true));

        public string ProductName
        {
            get { return (string)this.GetValue(ProductNameProperty); }
            set { this.SetValue(ProductNameProperty, value); }
        }

        public string ProductCode
        {
            get { return (string)this.GetValue(ProductCodeProperty); }
            set { this.SetValue(ProductCodeProperty, value); }
        }

        public string ApiBaseUrl
        {
            get { return (string)this.GetValue(ApiBaseUrlProperty); }
            set { this.SetValue(ApiBaseUrlProperty, value); }
        }

        public string RenewUrl
        {
            get { return (string)this.GetValue(RenewUrlProperty); }
            set { this.SetValue(RenewUrlProperty, value); }
        }

        public bool TrialEnabled
        {
            get { return (bool)this.GetValue(TrialEnabledProperty); }
            set { this.SetValue(TrialEnabledProperty, value); }
        }

        /// <summary>One-shot configuration, for hosts that prefer an options object to binding.</summary>
        public LicensePanelOptions Options
        {
            set
            {
                // A null options object is ignored, so every current value stays as it is.
                if (value == null)
                {
                    return;
                }

                // Null strings become empty, which the panel treats as "hide this line" or "hide
                // this button". If the panel is already loaded, each assignment re-renders the
                // product identity.
                this.ProductName = value.ProductName ?? string.Empty;
                this.ProductCode = value.ProductCode ?? string.Empty;
                this.ApiBaseUrl = value.ApiBaseUrl ?? string.Empty;
                this.RenewUrl = value.RenewUrl ?? string.Empty;
                this.TrialEnabled = value.TrialEnabled;
            }
        }

        /// <summary>
        /// Raised after the panel's own activate/trial/deactivate action completes, so the host can
        /// refresh its "active license" indicator without the panel knowing about any window.
        /// </summary>
        public event EventHandler LicenseStateChanged;

        public LicensePanelControl()
        {
            this.InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.Refresh();
        }

        private static void OnOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Before load the named text elements may not be ready to show values. Refresh renders
            // the identity on load anyway, so skipping it here loses nothing.
            var control = d as LicensePanelControl;
            if (control != null && control.IsLoaded)
            {
                control.RenderProductIdentity();
            }
        }

        private void RenderProductIdentity()
        {
            this.ProductNameText.Text = this.ProductName;
            // Blank or whitespace-only values collapse the line rather than leaving an empty gap.
            this.ProductNameText.Visibility = string.IsNullOrWhiteSpace(this.ProductName)
                ? Visibility.Collapsed
                : Visibility.Visible;

            this.ProductCodeText.Text = this.ProductCode;
            this.ProductCodeText.Visibility = string.IsNullOrWhiteSpace(this.ProductCode)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>Refreshes the license status and fact rows from the current state.</summary>
        public void Refresh()
        {
            this.RenderProductIdentity();

            // A null manager means this edition has no licensing service of its own. The panel
            // then shows a fixed explanatory message and hides every fact, the key entry and all
            // buttons.
            Licensing.ILicenseManager manager = AppServices.LicenseManager;
            if (manager == null)
            {
                this.SetStatus("Licensing is managed by the Autodesk App Store for this edition.",
                    "Brush.TextSecondary");
                this.HideAllFacts();
                this.KeyEntryPanel.Visibility = Visibility.Collapsed;
                this.ShowButtons(activate: false, trial: false, deactivate: false, buyRenew: false);
                return;
            }

            Licensing.LicenseSnapshot snap;
            try
            {
                snap = manager.GetSnapshot();
            }
            catch (Exception)
            {
                // A snapshot that throws is turned into an Error status with no key, expiry or
                // seats. It falls to the default case below, so the user can still enter a key.
                snap = new Licensing.LicenseSnapshot(Licensing.LicenseStatus.Error, null, null, null, null, null, false);
            }

            this.RenderFacts(snap);

            switch (snap.Status)
            {
                case Licensing.LicenseStatus.Valid:
                    // A valid trial keeps key entry and the Activate button visible so the trial
                    // can be upgraded. A full license hides both.
                    this.SetStatus(snap.IsTrial ? DescribeTrial(snap) : "Licensed",
                        "Brush.Success");
                    this.KeyEntryPanel.Visibility = snap.IsTrial ? Visibility.Visible : Visibility.Collapsed;
                    this.ShowButtons(activate: snap.IsTrial, trial: false, deactivate: true, buyRenew: true);
                    break;

                // Offline grace still counts as licensed. Deactivate and Buy / Renew stay
                // available, but key entry is hidden.
                case Licensing.LicenseStatus.OfflineGrace:
                    this.SetStatus("Licensed — offline grace (needs online validation)", "Brush.Warning");
                    this.KeyEntryPanel.Visibility = Visibility.Collapsed;
                    this.ShowButtons(activate: false, trial: false, deactivate: true, buyRenew: true);
                    break;

                case Licensing.LicenseStatus.Expired:
                    this.SetStatus(snap.IsTrial ? "Free trial ended" : "Expired", "Brush.Warning");
                    this.KeyEntryPanel.Visibility = Visibility.Visible;
                    this.ShowButtons(activate: true, trial: false, deactivate: false, buyRenew: true);
                    break;

                case Licensing.LicenseStatus.NotActivated:
                    this.SetStatus("Not activated", "Brush.TextSecondary");
                    this.KeyEntryPanel.Visibility = Visibility.Visible;
                    this.ShowButtons(activate: true, trial: true, deactivate: false, buyRenew: true);
                    break;

                // Covers Error and any other status: key entry and Activate are offered so the
                // user can recover with a key.
                default:
                    this.SetStatus("License needs attention", "Brush.Error");
                    this.KeyEntryPanel.Visibility = Visibility.Visible;
                    this.ShowButtons(activate: true, trial: false, deactivate: false, buyRenew: true);
                    break;
            }
        }

        private static string DescribeTrial(Licensing.LicenseSnapshot snap)
        {
            if (snap.ExpiresAtUtc == null)
            {
                return "Free trial active";
            }

            // Example: an expiry 1.2 days away rounds up to "2 days remaining". An expiry 0.3 days
            // away rounds to 1 and uses the singular wording. Anything at or past now reports the
            // trial as ended, even if the status is still Valid.
            double daysLeft = (snap.ExpiresAtUtc.Value - DateTime.UtcNow).TotalDays;
            if (daysLeft <= 0)
            {
                return "Free trial ended";
            }

            int days = (int)Math.Ceiling(daysLeft);
            return days == 1 ? "Free trial — 1 day remaining"
                : "Free trial — " + days.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " days remaining";
        }

        private void RenderFacts(Licensing.LicenseSnapshot snap)
        {
            // Each fact row is shown only when its data is present. For seats, both usage and
            // limit are needed; for example, 2 and 3 give "2 of 3 used".
            bool hasKey = !string.IsNullOrEmpty(snap.MaskedKey);
            this.KeyValue.Text = snap.MaskedKey ?? string.Empty;
            SetRowVisible(this.KeyLabel, this.KeyValue, hasKey);

            bool hasExpiry = snap.ExpiresAtUtc != null;
            this.ExpiryValue.Text = hasExpiry ? FormatDate(snap.ExpiresAtUtc.Value) : string.Empty;
            SetRowVisible(this.ExpiryLabel, this.ExpiryValue, hasExpiry);

            bool hasSeats = snap.ActivationUsage != null && snap.ActivationLimit != null;
            this.SeatsValue.Text = hasSeats
                ? snap.ActivationUsage + " of " + snap.ActivationLimit + " used"
                : string.Empty;
            SetRowVisible(this.SeatsLabel, this.SeatsValue, hasSeats);
        }

        private void HideAllFacts()
        {
            SetRowVisible(this.KeyLabel, this.KeyValue, false);
            SetRowVisible(this.ExpiryLabel, this.ExpiryValue, false);
            SetRowVisible(this.SeatsLabel, this.SeatsValue, false);
        }

        private void ShowButtons(bool activate, bool trial, bool deactivate, bool buyRenew)
        {
            this.ActivateBtn.Visibility = activate ? Visibility.Visible : Visibility.Collapsed;
            this.DeactivateBtn.Visibility = deactivate ? Visibility.Visible : Visibility.Collapsed;
            // Trial and Buy / Renew need both the status and the host configuration to allow them.
            // TrialEnabled false or a blank RenewUrl hides the button in every status.
            this.TrialBtn.Visibility = trial && this.TrialEnabled ? Visibility.Visible : Visibility.Collapsed;
            this.BuyRenewBtn.Visibility = buyRenew && !string.IsNullOrWhiteSpace(this.RenewUrl)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Confirmation text shown before a deactivation releases the machine's seat.</summary>
        private const string DeactivateConfirmText =
            "Release this machine's license activation?\n\nThe plugin will stop working here until a "
            + "key is activated again, and the freed seat can be used on another computer.";

        private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
        {
            Licensing.ILicenseManager manager = AppServices.LicenseManager;
            if (manager == null)
            {
                return;
            }

            // Surrounding whitespace from a pasted key is trimmed. An empty key gives a warning
            // before any busy state or network call.
            string key = (this.KeyBox.Text ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                this.ShowResult("Please paste your license key first.", "Brush.Warning");
                return;
            }

            // Disabling the action buttons and key box stops a second licensing call from starting
            // while this one is running.
            this.SetBusy(true);
            this.ShowResult("Activating…", "Brush.TextSecondary");

            Licensing.LicenseStatus status;
            try
            {
                // ILicenseManager.Activate is a synchronous network call — keep it off the UI thread.
                status = await System.Threading.Tasks.Task.Run(() => manager.Activate(key));
            }
            catch (Exception)
            {
                // Any exception from the activation is reported as an Error status, so the default
                // branch of PresentActivationResult shows the manager's last message.
                status = Licensing.LicenseStatus.Error;
            }

            // If the panel unloaded during the await, the handler stops before touching controls,
            // showing results or raising the event.
            if (!this.IsLoaded)
            {
                return; // The host tab closed while the call was in flight.
            }

            this.SetBusy(false);
            // The result message is shown before Refresh, and Refresh updates only the status line
            // and rows, so the message stays visible. The key box is cleared whatever the outcome.
            this.PresentActivationResult(manager, status);
            this.KeyBox.Clear();
            this.Refresh();
            // The event is raised after Refresh, so a host reading the license state sees the same
            // state the panel now shows.
            this.LicenseStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private async void TrialBtn_Click(object sender, RoutedEventArgs e)
        {
            Licensing.ILicenseManager manager = AppServices.LicenseManager;
            if (manager == null)
            {
                return;
            }

            this.SetBusy(true);
            this.ShowResult("Contacting the licence server…", "Brush.TextSecondary");

            Licensing.LicenseStatus status;
            try
            {
                // ILicenseManager.StartTrial is also synchronous — keep it off the UI thread.
                status = await System.Threading.Tasks.Task.Run(() => manager.StartTrial());
            }
            catch (Exception)
            {
                status = Licensing.LicenseStatus.Error;
            }

            if (!this.IsLoaded)
            {
                return;
            }

            this.SetBusy(false);

            if (status == Licensing.LicenseStatus.Valid)
            {
                // The expiry is read from a fresh snapshot after a successful trial start. This
                // runs on the UI thread, outside the try block.
                Licensing.LicenseSnapshot snap = manager.GetSnapshot();
                this.ShowResult(snap.ExpiresAtUtc != null
                    ? "Free trial started — full access until " + FormatDate(snap.ExpiresAtUtc.Value) + "."
                    : "Free trial started.", "Brush.Success");
            }
            else
            {
                // The manager's own explanation is preferred, with a generic message when it gives
                // none.
                this.ShowResult(manager.LastActionMessage ?? "The free trial could not be started.",
                    "Brush.Warning");
            }

            this.Refresh();
            this.LicenseStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void PresentActivationResult(Licensing.ILicenseManager manager, Licensing.LicenseStatus status)
        {
            switch (status)
            {
                case Licensing.LicenseStatus.Valid:
                    // On success the snapshot supplies an expiry for the message. With no expiry,
                    // the shorter confirmation is shown.
                    Licensing.LicenseSnapshot snap = manager.GetSnapshot();
                    this.ShowResult(snap.ExpiresAtUtc != null
                        ? "License activated. Subscription active until " + FormatDate(snap.ExpiresAtUtc.Value) + "."
                        : "License activated.", "Brush.Success");
                    break;

                case Licensing.LicenseStatus.Expired:
                    this.ShowResult("This subscription has expired. Use Buy / Renew to extend it.",
                        "Brush.Warning");
                    break;

                default:
                    this.ShowResult(manager.LastActionMessage ?? "The license key could not be activated.",
                        "Brush.Error");
                    break;
            }
        }

        private async void DeactivateBtn_Click(object sender, RoutedEventArgs e)
        {
            Licensing.ILicenseManager manager = AppServices.LicenseManager;
            if (manager == null)
            {
                return;
            }

            // The confirmation defaults to No, so pressing Enter does not release the seat. When
            // the panel has no host window, the box is shown without an owner.
            Window owner = Window.GetWindow(this);
            MessageBoxResult confirm = owner != null
                ? MessageBox.Show(owner, DeactivateConfirmText, "Deactivate License",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                : MessageBox.Show(DeactivateConfirmText, "Deactivate License", MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            this.SetBusy(true);
            this.ShowResult("Releasing this machine's activation…", "Brush.TextSecondary");

            bool ok;
            try
            {
                // Deactivate reports success as a boolean; a thrown exception counts the same as
                // false.
                ok = await System.Threading.Tasks.Task.Run(() => manager.Deactivate());
            }
            catch (Exception)
            {
                ok = false;
            }

            if (!this.IsLoaded)
            {
                return;
            }

            this.SetBusy(false);
            // On failure the warning shows the manager's message, or a fallback text when there is
            // none.
            this.ShowResult(ok ? "License deactivated — the activation is now free for another computer."
                : manager.LastActionMessage ?? "License deactivated on this computer.",
                ok ? "Brush.Success" : "Brush.Warning");

            this.Refresh();
            this.LicenseStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void BuyRenewBtn_Click(object sender, RoutedEventArgs e)
        {
            // RenewUrl is read again at click time, so the button does nothing if the URL became
            // blank after the buttons were laid out.
            string url = this.RenewUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                // UseShellExecute hands the URL to whatever the system has registered for it,
                // normally the default browser.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // No browser handler available — nothing useful to surface from a UI command.
            }
        }

        /// <summary>
        /// Buy / Renew is left enabled during a call because it only opens a page and does not
        /// touch the license manager.
        /// </summary>
        private void SetBusy(bool busy)
        {
            this.ActivateBtn.IsEnabled = !busy;
            this.TrialBtn.IsEnabled = !busy;
            this.DeactivateBtn.IsEnabled = !busy;
            this.KeyBox.IsEnabled = !busy;
        }

        private void SetStatus(string text, string brushKey)
        {
            this.StatusText.Text = text;
            this.StatusText.Foreground = this.GetBrush(brushKey);
        }

        private void ShowResult(string message, string brushKey)
        {
            this.ResultText.Text = message;
            this.ResultText.Foreground = this.GetBrush(brushKey);
        }

        private static void SetRowVisible(UIElement label, UIElement value, bool visible)
        {
            Visibility v = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = v;
            value.Visibility = v;
        }

        private System.Windows.Media.Brush GetBrush(string key)
        {
            // TryFindResource searches up through the element and application resources. A missing
            // key or a non-brush resource falls back to the system control text colour instead of
            // throwing.
            object resource = this.TryFindResource(key);
            return (resource as System.Windows.Media.Brush) ?? System.Windows.SystemColors.ControlTextBrush;
        }

        private static string FormatDate(DateTime utc)
        {
            // The date is converted to local time, then written as two-digit day, abbreviated
            // month and four-digit year. The invariant culture keeps month names in English
            // whatever the user's locale.
            return utc.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
