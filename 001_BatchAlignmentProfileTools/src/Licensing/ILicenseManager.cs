namespace BatchAlignmentProfileTools.Licensing;

/// <summary>
/// Top-level license service exposing activation commands to the UI.
/// </summary>
public interface ILicenseManager
{
    /// <summary>
    /// Returns the resulting status after trying to activate with the key.
    /// </summary>
    LicenseStatus Activate(string key);

    LicenseStatus StartTrial();

    /// <summary>
    /// A short, user-facing message describing the outcome of the most recent
    /// <see cref="StartTrial"/>, <see cref="Activate"/>, or <see cref="Deactivate"/> call.
    /// </summary>
    string? LastActionMessage { get; }
    /// <summary>
    /// Returns whether deactivation succeeded.
    /// </summary>
    bool Deactivate();

    /// <summary>
    /// Returns the current license status after checking it.
    /// </summary>
    LicenseStatus Validate();

    /// <summary>
    /// Returns a snapshot of the current license state.
    /// </summary>
    LicenseSnapshot GetSnapshot();
}
