/*
 * Encodes initialization evidence as a two-field UTF-8 JSON object and decodes protected bytes
 * back into evidence. Decoding unprotects first, then accepts only an object with exactly
 * stateVersion and deviceBinding, version 1 and a valid 43-character binding. Every failure,
 * including exceptions, reads as Corrupt.
 */
using System.IO;

namespace RetailManager.Desktop.Licensing;

internal static class PaidLicenseTimeInitializationCodec
{
    public static byte[] Serialize(PaidLicenseTimeInitializationEvidence evidence)
    {
        // The binding passes through the JSON serializer, so it is quoted and escaped.
        return System.Text.Encoding.UTF8.GetBytes(
            $"{{\"stateVersion\":{evidence.StateVersion},\"deviceBinding\":{System.Text.Json.JsonSerializer.Serialize(evidence.DeviceBinding)}}}");
    }

    public static PaidLicenseTimeInitializationReadResult Decode(
        byte[] protectedBytes,
        IProtectedDataService protector)
    {
        if (!protector.TryUnprotect(protectedBytes, out var decrypted))
        {
            return new(PaidLicenseTimeInitializationReadKind.Corrupt);
        }
        try
        {
            // The strict decoder throws on invalid UTF-8, which the catch turns into Corrupt; the
            // string itself is discarded.
            _ = new System.Text.UTF8Encoding(false, true).GetString(decrypted);
            using var document = System.Text.Json.JsonDocument.Parse(decrypted, new System.Text.Json.JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = System.Text.Json.JsonCommentHandling.Disallow,
                MaxDepth = 2
            });
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return new(PaidLicenseTimeInitializationReadKind.Corrupt);
            // ToDictionary throws on a repeated property name, so duplicates also end as Corrupt
            // through the catch.
            var members = document.RootElement.EnumerateObject().ToDictionary(item => item.Name, item => item.Value, StringComparer.Ordinal);
            // A version that is not a JSON Int32, such as 1.5 or a string, ends as Corrupt here or
            // through the catch.
            if (members.Count != 2 || !members.TryGetValue("stateVersion", out var version)
                || !members.TryGetValue("deviceBinding", out var binding) || !version.TryGetInt32(out var stateVersion)
                || binding.ValueKind != System.Text.Json.JsonValueKind.String) return new(PaidLicenseTimeInitializationReadKind.Corrupt);
            var evidence = new PaidLicenseTimeInitializationEvidence(stateVersion, binding.GetString() ?? "");
            return IsValid(evidence) ? new(PaidLicenseTimeInitializationReadKind.Valid, evidence) : new(PaidLicenseTimeInitializationReadKind.Corrupt);
        }
        catch (Exception)
        {
            return new(PaidLicenseTimeInitializationReadKind.Corrupt);
        }
    }

    private static bool IsValid(PaidLicenseTimeInitializationEvidence evidence)
    {
        // 43 characters is the unpadded base64url length of 32 bytes: 32×4/3 ≈ 42.7, rounded up to
        // 43.
        return evidence.StateVersion == 1
            && evidence.DeviceBinding.Length == 43
            && LicenseTokenParser.TryDecodeBase64Url(evidence.DeviceBinding, 32, out var bytes)
            && bytes.Length == 32;
    }
}
