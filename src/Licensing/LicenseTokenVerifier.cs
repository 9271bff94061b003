using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Unicode;

namespace RetailManager.Desktop.Licensing;

public sealed record LicensePayload(
    int LicenseVersion,
    string KeyId,
    Guid LicenseId,
    string Product,
    string DeviceBinding,
    string Plan,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    string Licensee);

/// <summary>
/// Payload may be present on failures such as Expired or WrongDevice so callers can still show
/// licence details.
/// </summary>
public sealed record LicenseVerificationResult(
    LicenseVerificationFailure Failure,
    LicensePayload? Payload = null)
{
    /// <summary>
    /// Only None counts as valid; Expired is a failure here.
    /// </summary>
    public bool IsValid => Failure == LicenseVerificationFailure.None;

    public static LicenseVerificationResult Valid(LicensePayload payload) =>
        new(LicenseVerificationFailure.None, payload);

    public static LicenseVerificationResult Failed(
        LicenseVerificationFailure failure,
        LicensePayload? payload = null) => new(failure, payload);
}
