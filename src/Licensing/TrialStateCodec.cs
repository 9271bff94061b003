/*
 * Converts a TrialState to and from a fixed six-field JSON form encoded as UTF-8. Serialize writes
 * the fields in one order, with every timestamp normalized to UTC at tick precision, so equal
 * states give equal bytes. TryDeserialize rejects anything outside that closed schema and returns
 * the result of IsValid. TrialStateService also uses IsValid to check the states it reads and
 * reconciles.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RetailManager.Desktop.Licensing;

/// <summary>
/// A deterministic, closed-schema plaintext representation of TrialState.
/// </summary>
public static class TrialStateCodec
{
    public static byte[] Serialize(TrialState state)
    {
        // The strings go through JsonSerializer.Serialize for quoting and escaping, and the
        // integers are inserted directly.
        var json = $$"""
            {"stateVersion":{{state.StateVersion}},"deviceBinding":{{JsonSerializer.Serialize(state.DeviceBinding)}},"trialStartedUtc":{{JsonSerializer.Serialize(Format(state.TrialStartedUtc))}},"trialExpiresUtc":{{JsonSerializer.Serialize(Format(state.TrialExpiresUtc))}},"lastSeenUtc":{{JsonSerializer.Serialize(Format(state.LastSeenUtc))}},"generation":{{state.Generation}}}
            """;
        return Encoding.UTF8.GetBytes(json);
    }

    public static bool TryDeserialize(byte[] bytes, out TrialState? state)
    {
        state = null;
        try
        {
            // Invalid UTF-8 throws here, and the catch turns it into false instead of a lenient
            // parse.
            _ = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            // Names are matched ordinally, and a duplicate name throws inside ToDictionary, which
            // is caught as a rejection.
            var properties = document.RootElement.EnumerateObject().ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
            // Exactly these six names must be present, with nothing extra.
            if (properties.Count != 6 || !properties.ContainsKey("stateVersion") || !properties.ContainsKey("deviceBinding") || !properties.ContainsKey("trialStartedUtc") || !properties.ContainsKey("trialExpiresUtc") || !properties.ContainsKey("lastSeenUtc") || !properties.ContainsKey("generation")) return false;
            if (!properties["stateVersion"].TryGetInt32(out var version) || properties["deviceBinding"].ValueKind != JsonValueKind.String || !TryTime(properties["trialStartedUtc"], out var started) || !TryTime(properties["trialExpiresUtc"], out var expires) || !TryTime(properties["lastSeenUtc"], out var seen) || !properties["generation"].TryGetInt64(out var generation)) return false;
            state = new TrialState(version, properties["deviceBinding"].GetString() ?? "", started, expires, seen, generation);
            return IsValid(state);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Example: a trial started at time T must expire at exactly T plus 7 days, and its last-seen
    /// time may not precede T. The version must be 1, the generation zero or more, and the binding
    /// 43 characters, the unpadded base64url length of 32 bytes.
    /// </summary>
    public static bool IsValid(TrialState state) =>
        state.StateVersion == 1 && state.Generation >= 0 && state.TrialExpiresUtc == state.TrialStartedUtc + TimeSpan.FromDays(7) && state.LastSeenUtc >= state.TrialStartedUtc && state.DeviceBinding.Length == 43;

    /// <summary>
    /// Seven fractional digits match the 100-nanosecond tick resolution, so a UTC value round-trips
    /// unchanged.
    /// </summary>
    private static string Format(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
    private static bool TryTime(JsonElement element, out DateTimeOffset value)
    {
        value = default;
        return element.ValueKind == JsonValueKind.String && DateTimeOffset.TryParseExact(element.GetString(), "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
    }
}
