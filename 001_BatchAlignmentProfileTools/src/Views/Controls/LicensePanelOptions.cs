namespace BatchAlignmentProfileTools.Views.Controls
{
    /// <summary>
    /// Plain configuration for the About-tab license panel. The host product's app fills this
    /// from its own constants and hands it to the panel before rendering — the panel itself
    /// knows nothing about any specific product.
    /// </summary>
    public sealed class LicensePanelOptions
    {
        /// <summary>Product display name, e.g. "Batch Alignment &amp; Profile Tools".</summary>
        public string ProductName { get; set; } = string.Empty;

        /// <summary>Public product code, displayed under the name.</summary>
        public string ProductCode { get; set; } = string.Empty;

        /// <summary>Licence server base URL, e.g. "https://licensing.example/api/v1".</summary>
        public string ApiBaseUrl { get; set; } = string.Empty;

        /// <summary>Page opened by the "Buy / Renew" link, if one is configured.</summary>
        public string RenewUrl { get; set; } = string.Empty;

        /// <summary>When false, the "Start free trial" button is never shown.</summary>
        public bool TrialEnabled { get; set; } = true;
    }
}
