/*
 * Adapts StoreRepository to RecoveryBackupCoordinator: password protection counts as enabled
 * whenever the stored password metadata is not blank.
 */
namespace RetailManager.Desktop.Licensing;

/// <summary>
/// Creates an explicit manual backup while enforcing owner authorization when
/// password protection is configured.
/// </summary>
public sealed class RecoveryBackupService
{
    private readonly StoreRepository _repository;

    public RecoveryBackupService(StoreRepository repository)
    {
        _repository = repository;
    }

    public bool IsPasswordProtectionEnabled =>
        !string.IsNullOrWhiteSpace(_repository.PasswordMetadata());

    public bool VerifyPassword(string password) =>
        PasswordProtection.Verify(password, _repository.PasswordMetadata());

    /// <summary>
    /// The password check runs through a lambda, so protection is read at backup time. A denied
    /// authorization, an exception or a blank backup path all return false.
    /// </summary>
    public bool TryCreateBackup(Func<bool> requestPasswordAuthorization) =>
        new RecoveryBackupCoordinator(
            () => IsPasswordProtectionEnabled,
            requestPasswordAuthorization,
            () => _repository.CreateBackup(false, false))
            .TryCreateBackup();
}
