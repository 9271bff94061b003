/*
 * Keeps trial state in two places: a protected file and a per-user registry value holding the
 * protected, serialized state as Base64. Both stores use the injected protector, and the file
 * store passes all work to the codec. Reads return a kind instead of throwing, so callers can tell
 * missing, corrupt and unavailable state apart.
 */
namespace RetailManager.Desktop.Licensing;

public sealed record StateReadResult(StateReadKind Kind, TrialState? State = null);

public sealed class ProtectedTrialFileStore(ILicensingPathProvider paths, IProtectedDataService protector) : ITrialStateStore
{
    public StateReadResult Read() => ProtectedTrialStateCodec.ReadFile(paths.TrialStatePath, protector);
    public bool TryWrite(TrialState state) => ProtectedTrialStateCodec.TryWriteFile(paths.TrialStatePath, state, protector);
}

public sealed class WindowsTrialAnchorStore(IProtectedDataService protector, string keyPath = WindowsTrialAnchorStore.ProductionKeyPath) : ITrialAnchorStore
{
    public const string ProductionKeyPath = @"Software\SYVATIA\Sellora\Licensing";
    public const string QaKeyPath = @"Software\SYVATIA\Sellora\Licensing-QA";
    private const string ValueName = "TrialAnchor";
    public StateReadResult Read()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, writable: false);
            // A missing key and a value that is not a string both count as Missing.
            if (key?.GetValue(ValueName) is not string encoded) return new(StateReadKind.Missing);
            byte[] data;
            // Bad Base64 is Corrupt; any other exception reaches the outer catch and becomes
            // Unavailable.
            try { data = Convert.FromBase64String(encoded); }
            catch (FormatException) { return new(StateReadKind.Corrupt); }
            return ProtectedTrialStateCodec.Decode(data, protector);
        }
        catch (Exception) { return new(StateReadKind.Unavailable); }
    }
    public bool TryWrite(TrialState state)
    {
        try
        {
            // CreateSubKey opens the key or creates it, so the first write also builds the key
            // path; any exception makes the write return false.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath, writable: true)!;
            key.SetValue(ValueName, Convert.ToBase64String(protector.Protect(TrialStateCodec.Serialize(state))), Microsoft.Win32.RegistryValueKind.String);
            return true;
        }
        catch (Exception) { return false; }
    }
}
