/*
 * Converts the Paid time-protection record to and from a fixed JSON form encoded as UTF-8.
 * Serialize writes the four fields in one fixed order, with the timestamp normalized to UTC and
 * written with seven fractional digits, so equal records give equal bytes. TryDeserialize accepts
 * only that closed schema and reads the timestamp back in the same exact format. It ends with
 * IsValid, which callers can also apply to records they build themselves.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RetailManager.Desktop.Licensing;

/// <summary>
/// Serializes the Paid time-protection record deterministically using only its
/// four public fields.
/// </summary>
public static class PaidLicenseTimeStateCodec
{
    public static byte[] Serialize(PaidLicenseTimeState state)
    {
        // The JSON is built by hand so that field order and spelling stay fixed.
        // JsonSerializer.Serialize supplies quoting and escaping for the string values, and the
        // integers are written directly.
        var json = $$"""
            {"stateVersion":{{state.StateVersion}},"deviceBinding":{{JsonSerializer.Serialize(state.DeviceBinding)}},"lastSeenUtc":{{JsonSerializer.Serialize(Format(state.LastSeenUtc))}},"generation":{{state.Generation}}}
            """;
        return Encoding.UTF8.GetBytes(json);
    }

    public static bool TryDeserialize(byte[] bytes, out PaidLicenseTimeState? state)
    {
        state = null;
        try
        {
            // The text is decoded only to reject malformed UTF-8: with throwOnInvalidBytes set,
            // bad bytes throw and the catch turns that into false.
            _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 3
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Property names are compared ordinally, so case variants don't match, and a repeated
            // name makes ToDictionary throw, which also ends in false.
            var properties = document.RootElement.EnumerateObject()
                .ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
            // There must be exactly four properties, each of the expected kind; an extra or
            // missing field, a non-integer version or a timestamp in any other format fails here.
            if (properties.Count != 4
                || !properties.TryGetValue("stateVersion", out var version)
                || !properties.TryGetValue("deviceBinding", out var binding)
                || !properties.TryGetValue("lastSeenUtc", out var lastSeen)
                || !properties.TryGetValue("generation", out var generation)
                || !version.TryGetInt32(out var parsedVersion)
                || binding.ValueKind != JsonValueKind.String
                || !TryTime(lastSeen, out var parsedLastSeen)
                || !generation.TryGetInt64(out var parsedGeneration))
            {
                return false;
            }

            state = new PaidLicenseTimeState(
                parsedVersion,
                binding.GetString() ?? "",
                parsedLastSeen,
                parsedGeneration);
            return IsValid(state);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A binding must be 43 characters, the unpadded base64url length of 32 bytes.
    /// </summary>
    public static bool IsValid(PaidLicenseTimeState state) =>
        state.StateVersion == 1
        && state.Generation >= 0
        && state.DeviceBinding.Length == 43;

    /// <summary>
    /// Seven fractional digits match the 100-nanosecond tick resolution, so a UTC value survives
    /// the round trip unchanged.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(
            "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
            CultureInfo.InvariantCulture);

    private static bool TryTime(JsonElement element, out DateTimeOffset value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParseExact(
                element.GetString(),
                "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out value);
    }
}
