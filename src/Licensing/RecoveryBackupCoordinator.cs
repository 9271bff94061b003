namespace RetailManager.Desktop.Licensing;

/// <summary>
/// Checks whether the password authorization flow is needed before creating a
/// manual backup. The UI supplies the actual authorization action, keeping this
/// service independent of any dialog implementation.
/// </summary>
public sealed class RecoveryBackupCoordinator
{
    private readonly Func<bool> _passwordConfigured;
    private readonly Func<bool> _requestPasswordAuthorization;
    private readonly Func<string> _createExistingManualBackup;

    public RecoveryBackupCoordinator(
        Func<bool> passwordConfigured,
        Func<bool> requestPasswordAuthorization,
        Func<string> createExistingManualBackup)
    {
        _passwordConfigured = passwordConfigured;
        _requestPasswordAuthorization = requestPasswordAuthorization;
        _createExistingManualBackup = createExistingManualBackup;
    }

    /// <summary>
    /// Returns true only when authorization passes or is not needed and the backup call returns a
    /// non-blank path.
    /// </summary>
    public bool TryCreateBackup()
    {
        // The authorization prompt is only invoked when a password is configured; declining it
        // stops before any backup work.
        if (_passwordConfigured() && !_requestPasswordAuthorization())
        {
            return false;
        }

        try
        {
            // A blank result counts as failure, the same as a thrown exception.
            return !string.IsNullOrWhiteSpace(_createExistingManualBackup());
        }
        catch (Exception)
        {
            return false;
        }
    }
}
