/*
 * Derives a stable, user-facing device code from the Windows MachineGuid, together with a binding
 * hash that licences are tied to. The provider reads the GUID from the registry,
 * MachineGuidNormalizer canonicalises it, and DeviceCodeService hashes it into a checksummed code.
 * The service can also recover the binding from a typed code alone, without the GUID.
 * LicenseCanonicalSerializer writes a licence payload as compact JSON with a fixed field order, so
 * equal payloads give equal bytes.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;

namespace RetailManager.Desktop.Licensing;

public static class MachineGuidNormalizer
{
    public static bool TryNormalize(string? value, out string normalized)
    {
        normalized = "";
        // Braces, hyphens and case are all accepted by Guid.TryParse, and every accepted form ends
        // up as the 36-character hyphenated uppercase form.
        if (!Guid.TryParse(value?.Trim(), out var guid)) return false;

        normalized = guid.ToString("D").ToUpperInvariant();
        return true;
    }
}


public sealed class WindowsDeviceIdentityProvider : IDeviceIdentityProvider
{
    public DeviceIdentityResult GetNormalizedMachineGuid()
    {
        try
        {
            // The 64-bit view is tried first and the first parsable GUID wins; an exception in
            // either view ends the search as unavailable.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                if (MachineGuidNormalizer.TryNormalize(key?.GetValue("MachineGuid") as string, out var value))
                    return DeviceIdentityResult.Available(value);
            }
            return DeviceIdentityResult.Unavailable();
        }
        catch (Exception) { return DeviceIdentityResult.Unavailable(); }
    }
}

/// <summary>
/// Value is the code shown to the user; Binding is the base64url SHA-256 that licences and stored
/// state carry.
/// </summary>
public sealed record DeviceCode(string Value, string Binding);

public static class DeviceCodeService
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static bool TryCreate(IDeviceIdentityProvider provider, out DeviceCode code)
    {
        var identity = provider.GetNormalizedMachineGuid();
        // The GUID is normalised again here, so a provider that returns lowercase or padded text
        // still yields the same code.
        if (!identity.IsAvailable ||
            !MachineGuidNormalizer.TryNormalize(identity.NormalizedMachineGuid, out var normalized))
        {
            code = null!;
            return false;
        }

        code = CreateFromNormalizedMachineGuid(normalized);
        return true;
    }

    public static DeviceCode CreateFromNormalizedMachineGuid(string normalizedMachineGuid)
    {
        if (!MachineGuidNormalizer.TryNormalize(normalizedMachineGuid, out var normalized))
            throw new ArgumentException("A normalized MachineGuid is required.", nameof(normalizedMachineGuid));

        // Each hash input starts with its own label and a NUL separator, keeping the device, check
        // and binding hashes distinct even for related inputs.
        var deviceDomain = System.Text.Encoding.UTF8.GetBytes("selbetix-device-v1\0" + normalized);
        var deviceHash = System.Security.Cryptography.SHA256.HashData(deviceDomain);
        // Twenty bytes are exactly 160 bits, which is 32 base-32 characters with no partial group.
        var compact = Base32(deviceHash.AsSpan(0, 20)); // 160 bits, no padding bits

        var checkInput = System.Text.Encoding.UTF8.GetBytes("selbetix-device-check-v1\0" + compact);
        // Three bytes give 24 bits, which is five characters; only the first four full 5-bit
        // characters are kept as the checksum.
        var check = Base32(System.Security.Cryptography.SHA256.HashData(checkInput).AsSpan(0, 3))[..4];

        var fullCompact = compact + check;
        // The 36 characters split into nine groups of four after the prefix, giving the ten
        // dash-separated parts that TryGetBindingFromDeviceCode expects.
        var deviceCode = "SLR1-" + string.Join('-',
            Enumerable.Range(0, fullCompact.Length / 4).Select(index => fullCompact.Substring(index * 4, 4)));

        // The binding hashes the displayed code, prefix and dashes included, so any change to the
        // code format changes every binding.
        var bindingInput = System.Text.Encoding.UTF8.GetBytes("selbetix-device-binding-v1\0" + deviceCode);
        var binding = Base64Url(System.Security.Cryptography.SHA256.HashData(bindingInput));

        return new DeviceCode(deviceCode, binding);
    }

    public static bool TryGetBindingFromDeviceCode(string? value, out string binding)
    {
        binding = "";
        // Surrounding whitespace is rejected rather than trimmed, because the binding hashes the
        // exact string; a trimmed copy would hash differently from what the user entered.
        if (string.IsNullOrWhiteSpace(value) || value != value.Trim()) return false;

        var parts = value.Split('-');
        if (parts.Length != 10 || !string.Equals(parts[0], "SLR1", StringComparison.Ordinal)) return false;
        // Only uppercase alphabet characters pass, so a lowercase code is rejected.
        if (parts.Skip(1).Any(part => part.Length != 4 || part.Any(character => !Alphabet.Contains(character))))
            return false;

        var compact = string.Concat(parts.Skip(1));
        // The first 32 characters are the device hash and the last four are the checksum
        // recomputed below.
        var deviceCompact = compact[..32];
        var expected = Base32(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("selbetix-device-check-v1\0" + deviceCompact)).AsSpan(0, 3))[..4];
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(compact[32..]),
                System.Text.Encoding.ASCII.GetBytes(expected)))
            return false;

        binding = Base64Url(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("selbetix-device-binding-v1\0" + value)));
        return true;
    }

    private static string Base32(ReadOnlySpan<byte> bytes)
    {
        // Capacity is the rounded-up character count, for example 32 for 20 bytes and 5 for 3
        // bytes.
        var output = new StringBuilder((bytes.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            // Only the low `bits` bits of the buffer are ever read, so older bits pushed out of
            // the int do no harm.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                output.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // A leftover group is padded with zero bits on the right.
        if (bits > 0) output.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return output.ToString();
    }

    /// <summary>
    /// A 32-byte hash gives 43 characters once the single '=' is removed.
    /// </summary>
    internal static string Base64Url(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

public static class LicenseCanonicalSerializer
{
    public const int SupportedLicenseVersion = 1;

    /// <summary>
    /// The field order, the compact layout and the encoder all shape the bytes, so changing any of
    /// them changes the output for the same payload.
    /// </summary>
    public static byte[] Serialize(LicensePayload payload)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = false,
            Encoder = JavaScriptEncoder.Default
        }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("licenseVersion", payload.LicenseVersion);
            writer.WriteString("keyId", payload.KeyId);
            writer.WriteString("licenseId", payload.LicenseId.ToString("D", CultureInfo.InvariantCulture));
            writer.WriteString("product", payload.Product);
            writer.WriteString("deviceBinding", payload.DeviceBinding);
            writer.WriteString("plan", payload.Plan);
            writer.WriteString("issuedAtUtc", FormatUtc(payload.IssuedAtUtc));
            writer.WriteString("expiresAtUtc", FormatUtc(payload.ExpiresAtUtc));
            // A missing licensee is written as an explicit JSON null rather than being omitted.
            if (payload.Licensee is null) writer.WriteNull("licensee");
            else writer.WriteString("licensee", payload.Licensee);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The value is converted to UTC first, then written with seven fractional digits and a literal
    /// Z.
    /// </summary>
    internal static string FormatUtc(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
}
