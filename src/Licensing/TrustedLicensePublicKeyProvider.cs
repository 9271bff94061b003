/*
 * Holds the public keys licence signatures are checked against, looked up by key id with ordinal
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Unicode;

namespace RetailManager.Desktop.Licensing;

public sealed class TrustedLicensePublicKeyProvider : ILicensePublicKeyProvider
{
    private readonly IReadOnlyDictionary<string, byte[]> keys;

    public TrustedLicensePublicKeyProvider(IReadOnlyDictionary<string, byte[]> publicKeys)
    {
        // Each key array is copied, so later changes to the caller's arrays leave the stored keys
        // unchanged.
        keys = publicKeys.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.ToArray(),
            StringComparer.Ordinal);
    }

    public bool TryGetPublicKey(string keyId, out ReadOnlyMemory<byte> subjectPublicKeyInfo)
    {
        if (keys.TryGetValue(keyId, out var key))
        {
            subjectPublicKeyInfo = key;
            return true;
        }

        subjectPublicKeyInfo = default;
        return false;
    }
}
