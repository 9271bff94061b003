/*
 * Stores licensing data (trial state, trial initialization evidence, the license token and
 * paid-license time state) by passing bytes through IProtectedDataService and saving the result
 * either to files through AtomicFile or as Base64 string values under a current-user registry key.
 * Reads report Missing when nothing is stored, Unavailable when the store itself throws, Corrupt
 * when the bytes cannot be unprotected or parsed, and Valid or Loaded with the decoded value
 * otherwise. Writes report failure as false instead of throwing. The registry-backed stores share
 * one default key path and differ only in value name, so they sit side by side under one key.
 */
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RetailManager.Desktop.Licensing;

public sealed record TrialInitializationEvidence(
    int StateVersion,
    string DeviceBinding);

/// <summary>
/// Unavailable means the storage could not be read at all, while Corrupt means stored bytes were
/// found but could not be unprotected or parsed.
/// </summary>
public enum TrialInitializationReadKind
{
    Valid,
    Missing,
    Unavailable,
    Corrupt,
}

public sealed record TrialInitializationReadResult(
    TrialInitializationReadKind Kind,
    TrialInitializationEvidence? Evidence);

public sealed record PaidLicenseTimeReadResult(
    StateReadKind Kind,
    PaidLicenseTimeState? State = null);

public sealed record LicenseTokenStorageResult(
    LicenseTokenStorageStatus Status,
    string? Token = null);

public sealed record PaidLicenseTimeState(
    int StateVersion,
    string DeviceBinding,
    DateTimeOffset LastSeenUtc,
    long Generation);

public sealed record PaidLicenseTimeInitializationEvidence(
    int StateVersion,
    string DeviceBinding);

public sealed record PaidLicenseTimeInitializationReadResult(
    PaidLicenseTimeInitializationReadKind Kind,
    PaidLicenseTimeInitializationEvidence? Evidence = null);

/// <summary>
/// Reads and writes a trial state file as serialized bytes wrapped by the protector.
/// </summary>
internal static class ProtectedTrialStateCodec
{
    public static StateReadResult ReadFile(string path, IProtectedDataService protector)
    {
        try
        {
            // If the file disappears between the existence check and the read, the read throws and
            // the result is Unavailable rather than Missing.
            return File.Exists(path)
                ? Decode(File.ReadAllBytes(path), protector)
                : new StateReadResult(StateReadKind.Missing, null);
        }
        catch (Exception)
        {
            // Any exception that escapes Decode also lands here, so it reports Unavailable rather
            // than Corrupt.
            return new StateReadResult(StateReadKind.Unavailable, null);
        }
    }

    public static StateReadResult Decode(
        byte[] protectedBytes,
        IProtectedDataService protector)
    {
        // Short-circuit evaluation means deserialization runs only on bytes the protector
        // accepted; either failure gives Corrupt.
        return protector.TryUnprotect(protectedBytes, out byte[] plaintext)
            && TrialStateCodec.TryDeserialize(plaintext, out TrialState state)
                ? new StateReadResult(StateReadKind.Valid, state)
                : new StateReadResult(StateReadKind.Corrupt, null);
    }

    public static bool TryWriteFile(string path, TrialState state, IProtectedDataService protector)
    {
        try
        {
            // Serialize, then protect, then replace the file; a false from AtomicFile passes
            // straight through, and exceptions from protecting become false.
            return AtomicFile.TryWrite(path, protector.Protect(TrialStateCodec.Serialize(state)));
        }
        catch (Exception)
        {
            return false;
        }
    }
}

internal static class TrialInitializationEvidenceCodec
{
    /// <summary>
    /// Builds the JSON by hand: the version goes in as an integer literal and the binding goes
    /// through JsonSerializer so it arrives quoted and escaped, e.g. version 1 with binding abc
    /// gives {"stateVersion":1,"deviceBinding":"abc"}.
    /// </summary>
    public static byte[] Serialize(TrialInitializationEvidence evidence) =>
        Encoding.UTF8.GetBytes(
            $"{{\"stateVersion\":{evidence.StateVersion},\"deviceBinding\":{JsonSerializer.Serialize(evidence.DeviceBinding)}}}");

    public static TrialInitializationReadResult Decode(
        byte[] protectedBytes,
        IProtectedDataService protector)
    {
        // This call sits outside the try, so an exception from the protector is not turned into
        // Corrupt here.
        if (!protector.TryUnprotect(protectedBytes, out byte[] plaintext))
            return new TrialInitializationReadResult(TrialInitializationReadKind.Corrupt, null);

        try
        {
            // The strict decoder throws on invalid UTF-8, which the catch below maps to Corrupt;
            // the decoded string itself is discarded.
            _ = new UTF8Encoding(false, true).GetString(plaintext);
            using JsonDocument document = JsonDocument.Parse(plaintext, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 2,
            });
            // Only a top-level object can carry the two fields. A MaxDepth of 2 makes deeper
            // nesting throw during parsing.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return new TrialInitializationReadResult(TrialInitializationReadKind.Corrupt, null);
            // ToDictionary throws on a repeated property name, so duplicate keys end as Corrupt;
            // the ordinal comparer also makes names case-sensitive.
            Dictionary<string, JsonElement> properties = document.RootElement
                .EnumerateObject()
                .ToDictionary(item => item.Name, item => item.Value, StringComparer.Ordinal);
            // Exactly the two expected properties must be present, so any extra property rejects
            // the data. TryGetInt32 throws when stateVersion is not a number, which the catch also
            // maps to Corrupt.
            if (properties.Count != 2
                || !properties.TryGetValue("stateVersion", out JsonElement versionElement)
                || !properties.TryGetValue("deviceBinding", out JsonElement deviceElement)
                || !versionElement.TryGetInt32(out int version)
                || deviceElement.ValueKind != JsonValueKind.String)
            {
                return new TrialInitializationReadResult(TrialInitializationReadKind.Corrupt, null);
            }
            TrialInitializationEvidence evidence = new(
                version,
                deviceElement.GetString() ?? "");
            return IsValid(evidence)
                ? new TrialInitializationReadResult(TrialInitializationReadKind.Valid, evidence)
                : new TrialInitializationReadResult(TrialInitializationReadKind.Corrupt, null);
        }
        catch (Exception)
        {
            return new TrialInitializationReadResult(TrialInitializationReadKind.Corrupt, null);
        }
    }

    /// <summary>
    /// Accepts only version 1 with a binding of 43 characters that decodes to exactly 32 bytes; 32
    /// bytes are 256 bits, and unpadded Base64url needs ceil(256 / 6) = 43 characters for them.
    /// </summary>
    public static bool IsValid(TrialInitializationEvidence evidence)
    {
        return evidence.StateVersion == 1
            && evidence.DeviceBinding.Length == 43
            && LicenseTokenParser.TryDecodeBase64Url(
                evidence.DeviceBinding,
                32,
                out byte[] bytes)
            && bytes.Length == 32;
    }
}

/// <summary>
/// Keeps the trial initialization evidence as a protected, Base64-encoded string value under the
/// current user's registry key.
/// </summary>
public sealed class WindowsTrialInitializationStore(
    IProtectedDataService protector,
    string keyPath = @"Software\SYVATIA\Sellora\Licensing") : ITrialInitializationStore
{
    private const string ValueName = "TrialInitialization";

    public TrialInitializationReadResult Read()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath, writable: false);
            // A missing key, a missing value, and a value of a non-string registry type all read
            // as Missing.
            if (key?.GetValue(ValueName) is not string encoded)
                return new TrialInitializationReadResult(TrialInitializationReadKind.Missing, null);
            try
            {
                // Only a malformed Base64 string is caught as Corrupt here; registry failures and
                // anything else reach the outer catch as Unavailable.
                return TrialInitializationEvidenceCodec.Decode(
                    Convert.FromBase64String(encoded),
                    protector);
            }
            catch (FormatException)
            {
                return new TrialInitializationReadResult(TrialInitializationReadKind.Corrupt, null);
            }
        }
        catch (Exception)
        {
            return new TrialInitializationReadResult(TrialInitializationReadKind.Unavailable, null);
        }
    }

    public bool TryWrite(TrialInitializationEvidence evidence)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true);
            // Base64 lets the binary protected bytes fit in a string value, and each write
            // replaces any earlier evidence; CreateSubKey above creates the key path if it is
            // absent.
            key.SetValue(
                ValueName,
                Convert.ToBase64String(protector.Protect(
                    TrialInitializationEvidenceCodec.Serialize(evidence))),
                RegistryValueKind.String);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Holds the license token as protected UTF-8 text in the file at the provider's token path.
/// </summary>
public sealed class ProtectedLicenseTokenStore(
    ILicensingPathProvider paths,
    IProtectedDataService protector) : ILicenseTokenStore
{
    public LicenseTokenStorageResult Load()
    {
        try
        {
            if (!File.Exists(paths.LicenseTokenPath))
                return new LicenseTokenStorageResult(LicenseTokenStorageStatus.Missing);

            byte[] protectedBytes = File.ReadAllBytes(paths.LicenseTokenPath);
            if (!protector.TryUnprotect(protectedBytes, out byte[] plain))
                return new LicenseTokenStorageResult(LicenseTokenStorageStatus.Corrupt);

            // Strict UTF-8 decoding throws DecoderFallbackException on bad bytes. That exception
            // is caught before the general catch, so it reports Corrupt and not Unavailable.
            string token = new UTF8Encoding(false, true).GetString(plain);
            // A blank token counts as Corrupt, which matches TrySave refusing to store one.
            return string.IsNullOrWhiteSpace(token)
                ? new LicenseTokenStorageResult(LicenseTokenStorageStatus.Corrupt)
                : new LicenseTokenStorageResult(LicenseTokenStorageStatus.Loaded, token);
        }
        catch (DecoderFallbackException)
        {
            return new LicenseTokenStorageResult(LicenseTokenStorageStatus.Corrupt);
        }
        catch (Exception)
        {
            return new LicenseTokenStorageResult(LicenseTokenStorageStatus.Unavailable);
        }
    }

    public bool TrySave(string token)
    {
        // Blank tokens are refused before any protection or file work happens.
        if (string.IsNullOrWhiteSpace(token)) return false;
        try
        {
            byte[] protectedBytes = protector.Protect(Encoding.UTF8.GetBytes(token));
            return AtomicFile.TryWrite(paths.LicenseTokenPath, protectedBytes);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool TryRemove()
    {
        try
        {
            // Removing an absent token still succeeds, so repeated calls return true.
            if (File.Exists(paths.LicenseTokenPath)) File.Delete(paths.LicenseTokenPath);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Reads and writes a paid-license time state file, with the same outcome mapping as the trial
/// state codec.
/// </summary>
internal static class ProtectedPaidLicenseTimeCodec
{
    /// <summary>
    /// A read failure or any exception escaping Decode maps to Unavailable, and an absent file maps
    /// to Missing.
    /// </summary>
    public static PaidLicenseTimeReadResult ReadFile(
        string path,
        IProtectedDataService protector)
    {
        try
        {
            return File.Exists(path)
                ? Decode(File.ReadAllBytes(path), protector)
                : new PaidLicenseTimeReadResult(StateReadKind.Missing);
        }
        catch (Exception)
        {
            return new PaidLicenseTimeReadResult(StateReadKind.Unavailable);
        }
    }

    public static PaidLicenseTimeReadResult Decode(
        byte[] protectedBytes,
        IProtectedDataService protector)
    {
        // Deserialization runs only after unprotection succeeds; a failure in either step gives
        // Corrupt with no state.
        return protector.TryUnprotect(protectedBytes, out byte[] plaintext)
            && PaidLicenseTimeStateCodec.TryDeserialize(plaintext, out PaidLicenseTimeState state)
                ? new PaidLicenseTimeReadResult(StateReadKind.Valid, state)
                : new PaidLicenseTimeReadResult(StateReadKind.Corrupt);
    }

    public static bool TryWriteFile(
        string path,
        PaidLicenseTimeState state,
        IProtectedDataService protector)
    {
        try
        {
            return AtomicFile.TryWrite(
                path,
                protector.Protect(PaidLicenseTimeStateCodec.Serialize(state)));
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Binds the paid-license time codec to the provider's state path.
/// </summary>
public sealed class ProtectedPaidLicenseTimeFileStore(
    ILicensingPathProvider paths,
    IProtectedDataService protector) : IPaidLicenseTimeStore
{
    public PaidLicenseTimeReadResult Read() =>
        ProtectedPaidLicenseTimeCodec.ReadFile(paths.PaidLicenseTimeStatePath, protector);

    public bool TryWrite(PaidLicenseTimeState state) =>
        ProtectedPaidLicenseTimeCodec.TryWriteFile(
            paths.PaidLicenseTimeStatePath,
            state,
            protector);
}

/// <summary>
/// Implements the same store interface as the file store, holding the same serialized and protected
/// state as a Base64 string in a registry value.
/// </summary>
public sealed class WindowsPaidLicenseTimeAnchorStore(
    IProtectedDataService protector,
    string keyPath = @"Software\SYVATIA\Sellora\Licensing") : IPaidLicenseTimeStore
{
    private const string ValueName = "PaidLicenseTimeAnchor";

    public PaidLicenseTimeReadResult Read()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath, writable: false);
            // A non-string value is treated as absent, just like a missing key.
            if (key?.GetValue(ValueName) is not string encoded)
                return new PaidLicenseTimeReadResult(StateReadKind.Missing);
            try
            {
                return ProtectedPaidLicenseTimeCodec.Decode(
                    Convert.FromBase64String(encoded),
                    protector);
            }
            catch (FormatException)
            {
                return new PaidLicenseTimeReadResult(StateReadKind.Corrupt);
            }
        }
        catch (Exception)
        {
            return new PaidLicenseTimeReadResult(StateReadKind.Unavailable);
        }
    }

    public bool TryWrite(PaidLicenseTimeState state)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true);
            // Serialization and encoding match the file codec, so both stores hold identically
            // protected bytes and differ only in the outer Base64 layer.
            key.SetValue(
                ValueName,
                Convert.ToBase64String(protector.Protect(
                    PaidLicenseTimeStateCodec.Serialize(state))),
                RegistryValueKind.String);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
/// Keeps paid-license time initialization evidence in its own registry value beside the other
/// licensing values.
/// </summary>
public sealed class WindowsPaidLicenseTimeInitializationStore(
    IProtectedDataService protector,
    string keyPath = @"Software\SYVATIA\Sellora\Licensing") :
    IPaidLicenseTimeInitializationStore
{
    private const string ValueName = "PaidLicenseTimeInitialization";

    public PaidLicenseTimeInitializationReadResult Read()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(keyPath, writable: false);
            if (key?.GetValue(ValueName) is not string encoded)
                return new PaidLicenseTimeInitializationReadResult(
                    PaidLicenseTimeInitializationReadKind.Missing,
                    null);
            try
            {
                // Malformed Base64 is mapped to Corrupt below, while registry exceptions fall
                // through to Unavailable.
                return PaidLicenseTimeInitializationCodec.Decode(
                    Convert.FromBase64String(encoded),
                    protector);
            }
            catch (FormatException)
            {
                return new PaidLicenseTimeInitializationReadResult(
                    PaidLicenseTimeInitializationReadKind.Corrupt,
                    null);
            }
        }
        catch (Exception)
        {
            return new PaidLicenseTimeInitializationReadResult(
                PaidLicenseTimeInitializationReadKind.Unavailable,
                null);
        }
    }

    public bool TryWrite(PaidLicenseTimeInitializationEvidence evidence)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true);
            // Each write overwrites the previous evidence under this value name.
            key.SetValue(
                ValueName,
                Convert.ToBase64String(protector.Protect(
                    PaidLicenseTimeInitializationCodec.Serialize(evidence))),
                RegistryValueKind.String);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
