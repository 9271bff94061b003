/*
 * Holds the single production license key, stored as base64 SubjectPublicKeyInfo. CreateProvider
 * exposes it to verification under CurrentKeyId, and CurrentFingerprint gives the uppercase hex
 * SHA-256 of the decoded key bytes.
 */
using System.Security.Cryptography;

namespace RetailManager.Desktop.Licensing;

/// <summary>
/// The only production public-key roster.
/// </summary>
public static class ProductionLicensePublicKeys
{
    public const string CurrentKeyId = "selbetix-prod-2026-01";
    private const string CurrentSubjectPublicKeyInfo =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZY8b+fOTzbFeovX7KLDbivTagdirxxZeaOB2X9gn4aFmIBX7QJXFw9h6x4PBUZO+t0xsR+6zeNXBuUE05nZZgg==";

    /// <summary>
    /// Each call decodes a new byte array for the dictionary entry.
    /// </summary>
    public static ILicensePublicKeyProvider CreateProvider() =>
        new TrustedLicensePublicKeyProvider(new Dictionary<string, byte[]>
        {
            [CurrentKeyId] = Convert.FromBase64String(CurrentSubjectPublicKeyInfo)
        });

    public static string CurrentFingerprint =>
        Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(CurrentSubjectPublicKeyInfo)));
}
