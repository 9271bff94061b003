/*
 * Declares public-key lookup by key id and the outcomes of loading a stored license token.
 */
namespace RetailManager.Desktop.Licensing;

public interface ILicensePublicKeyProvider
{
    bool TryGetPublicKey(string keyId, out ReadOnlyMemory<byte> subjectPublicKeyInfo);
}

public enum LicenseTokenStorageStatus
{
    Loaded,
    Missing,
    Corrupt,
    Unavailable
}
