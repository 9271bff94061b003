/*
 * Verifies signed licence tokens for this device. LicenseTokenParser splits the dot-separated
 * token and decodes each part with a strict base64url round trip. LicenseVerifier then reads the
 * payload JSON, picks the public key by keyId and checks the ECDSA signature over the raw payload
 * bytes. Only after that does it rebuild a LicensePayload and check canonical form, product, plan,
 * dates, the clock and the device binding. Each step returns at its first failure, so one failure
 * code is reported.
 */
using System;
using System.Globalization;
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
/// Expired and later failures still carry the payload, which LicenseManager needs for its paid-time
/// check.
/// </summary>
public sealed record LicenseVerificationResult(
    LicenseVerificationFailure Failure,
    LicensePayload? Payload = null)
{
    public bool IsValid => Failure == LicenseVerificationFailure.None;

    public static LicenseVerificationResult Valid(LicensePayload payload) =>
        new(LicenseVerificationFailure.None, payload);

    public static LicenseVerificationResult Failed(
        LicenseVerificationFailure failure,
        LicensePayload? payload = null) => new(failure, payload);
}

/// <summary>
/// A token is "v1.&lt;payload&gt;.&lt;signature&gt;": the version marker, the canonical payload
/// bytes and the ECDSA P-256 SHA-256 signature over them (64 bytes, r then s), both in unpadded
/// base64url.
/// </summary>
public static class LicenseTokenParser
{
    public const string TokenVersion = "v1";

    public static bool TryParse(string? token, out string version, out byte[] payload, out byte[] signature)
    {
        // Outputs are reset first so a false return leaves an empty version and empty arrays; the
        // version text is checked later by LicenseVerifier.
        version = "";
        payload = signature = Array.Empty<byte>();
        var parts = token?.Split('.');
        // A null token, or any count of dots other than two such as "a.b" or "a.b.c.d", fails
        // here.
        if (parts is not { Length: 3 }) return false;
        version = parts[0];
        return TryDecodeBase64Url(parts[1], out payload) && TryDecodeBase64Url(parts[2], 64, out signature);
    }

    public static bool TryDecodeBase64Url(string value, int expectedLength, out byte[] bytes) =>
        TryDecodeBase64Url(value, out bytes) && bytes.Length == expectedLength;

    /// <summary>
    /// Only the exact text DeviceCodeService.Base64Url writes is accepted, so padding, whitespace,
    /// '+', '/' and stray trailing bits are all refused.
    /// </summary>
    private static bool TryDecodeBase64Url(string? value, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // A length leaving remainder 1 after division by 4 can never be base64, so it is refused
        // before decoding.
        if (value is null || value.Length % 4 == 1) return false;
        // Padding restores a multiple of four: 22 characters get two '=', 23 get one, 24 none; a
        // 64-byte signature is 86 characters and gets two.
        var padded = value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4);
        // Three bytes per four characters is an upper bound; written gives the real length.
        var buffer = new byte[padded.Length / 4 * 3];
        // The decoded bytes are re-encoded and must reproduce the input exactly; this round trip
        // is what enforces the refusals listed above.
        if (!Convert.TryFromBase64String(padded, buffer, out var written)
            || DeviceCodeService.Base64Url(buffer.AsSpan(0, written)) != value) return false;
        bytes = buffer[..written];
        return true;
    }
}

/// <summary>
/// Checks a token against the trusted keys, the clock and this device. The failure returned is the
/// first that applies in the order of LicenseVerificationFailure; the payload is handed back once
/// its signature and form are proven.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>
    /// A licence names this program's assembly as its product.
    /// </summary>
    public static readonly string Product = typeof(LicenseVerifier).Assembly.GetName().Name!;
    /// <summary>
    /// A plan must match one of these exactly, case included.
    /// </summary>
    private static readonly string[] Plans = { "one_month", "three_months", "six_months", "one_year" };
    private readonly ILicensePublicKeyProvider keys;
    private readonly IClock clock;

    public LicenseVerifier(ILicensePublicKeyProvider keys, IClock clock)
    {
        this.keys = keys;
        this.clock = clock;
    }

    public LicenseVerificationResult VerifyForCurrentDevice(string token, IDeviceIdentityProvider identity)
    {
        if (!LicenseTokenParser.TryParse(token, out var version, out var bytes, out var signature)
            || !TryReadFields(bytes, out var fields))
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.MalformedToken);
        if (version != LicenseTokenParser.TokenVersion)
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.UnsupportedTokenVersion);
        // The format version is checked before the key and signature, so a different format
        // reports UnsupportedLicenseVersion rather than a key or signature failure.
        if (!fields.TryGetValue("licenseVersion", out var licenseVersion) || !licenseVersion.TryGetInt32(out var number)
            || number != LicenseCanonicalSerializer.SupportedLicenseVersion)
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.UnsupportedLicenseVersion);
        // keyId is read from the still unverified JSON because the key must be chosen before the
        // signature can be checked.
        if (!fields.TryGetValue("keyId", out var keyId) || keyId.ValueKind != JsonValueKind.String
            || !keys.TryGetPublicKey(keyId.GetString()!, out var publicKey))
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.UnknownKey);
        if (!SignatureMatches(publicKey, bytes, signature))
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.InvalidSignature);

        var payload = ReadPayload(fields);
        if (payload is null)
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.InvalidPayload);
        // The signature covers the raw bytes, so re-serialising the parsed payload must give
        // exactly those bytes; signed text that spells the same values differently is refused.
        if (!LicenseCanonicalSerializer.Serialize(payload).AsSpan().SequenceEqual(bytes))
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.NonCanonicalPayload);
        if (payload.LicenseId == Guid.Empty || !LicenseTokenParser.TryDecodeBase64Url(payload.DeviceBinding, 32, out var binding))
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.InvalidPayload);
        if (!string.Equals(payload.Product, Product, StringComparison.Ordinal))
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.WrongProduct, payload);
        if (!Plans.Contains(payload.Plan))
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.UnsupportedPlan, payload);
        // A zero-length or reversed validity window is refused before the clock is read.
        if (payload.ExpiresAtUtc <= payload.IssuedAtUtc)
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.InvalidDates, payload);
        // The clock is read once so both bounds use the same instant; the window is half-open, so
        // now equal to IssuedAtUtc passes and now equal to ExpiresAtUtc is Expired.
        var now = clock.UtcNow;
        if (now < payload.IssuedAtUtc)
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.NotYetValid, payload);
        if (now >= payload.ExpiresAtUtc)
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.Expired, payload);
        // The device is checked last, so an expired licence from another device reports Expired,
        // not WrongDevice.
        if (!DeviceCodeService.TryCreate(identity, out var device)
            || !LicenseTokenParser.TryDecodeBase64Url(device.Binding, 32, out var deviceBinding))
            return LicenseVerificationResult.Failed(LicenseVerificationFailure.DeviceIdentityUnavailable, payload);
        return CryptographicOperations.FixedTimeEquals(binding, deviceBinding)
            ? LicenseVerificationResult.Valid(payload)
            : LicenseVerificationResult.Failed(LicenseVerificationFailure.WrongDevice, payload);
    }

    private static bool TryReadFields(byte[] bytes, out Dictionary<string, JsonElement> fields)
    {
        fields = new();
        try
        {
            // Clone copies values out of the document, which is disposed when this block ends; a
            // parse failure or non-object root gives MalformedToken.
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            // A repeated name makes ToDictionary throw, which reads as malformed.
            fields = document.RootElement.EnumerateObject()
                .ToDictionary(field => field.Name, field => field.Value.Clone(), StringComparer.Ordinal);
            return true;
        }
        catch (Exception) { return false; }
    }

    private static bool SignatureMatches(ReadOnlyMemory<byte> publicKey, byte[] payload, byte[] signature)
    {
        try
        {
            // A key that is not valid SubjectPublicKeyInfo throws CryptographicException and
            // counts as a bad signature.
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey.Span, out _);
            return key.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Reads the nine fields LicenseCanonicalSerializer writes; a missing, extra or mistyped field
    /// gives null.
    /// </summary>
    private static LicensePayload? ReadPayload(Dictionary<string, JsonElement> fields)
    {
        try
        {
            // Requiring nine entries and looking up each of the nine names rules out missing and
            // extra fields; a missing name throws and is caught.
            if (fields.Count != 9) return null;
            return new LicensePayload(
                fields["licenseVersion"].GetInt32(),
                fields["keyId"].GetString()!,
                Guid.ParseExact(fields["licenseId"].GetString()!, "D"),
                fields["product"].GetString()!,
                fields["deviceBinding"].GetString()!,
                fields["plan"].GetString()!,
                Time(fields["issuedAtUtc"]),
                Time(fields["expiresAtUtc"]),
                fields["licensee"].GetString()!);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Accepts only UTC text with seven fractional digits and a literal Z, returned with a zero
    /// offset.
    /// </summary>
    private static DateTimeOffset Time(JsonElement element) =>
        DateTimeOffset.ParseExact(element.GetString()!, "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
