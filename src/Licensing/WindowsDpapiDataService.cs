/*
 * Encrypts and decrypts bytes with Windows DPAPI, scoped to the current user and salted with a
 * fixed entropy value that decryption must match.
 */
using System.Security.Cryptography;
using System.Text;

namespace RetailManager.Desktop.Licensing;

public sealed class WindowsDpapiDataService : IProtectedDataService
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("sellora-licensing-state-v1");
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    public bool TryUnprotect(byte[] protectedData, out byte[] data)
    {
        // A failed decryption returns false with an empty array instead of throwing.
        try { data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser); return true; }
        catch (CryptographicException) { data = Array.Empty<byte>(); return false; }
    }
}
