/*
 * Declares the overall entitlement states, stores for trial state, trial initialization evidence
 * and a trial anchor, and a lookup for the normalized machine identity.
 */
namespace RetailManager.Desktop.Licensing;

public enum EntitlementState
{
    TrialActive,
    TrialExpired,
    Licensed,
    LicenseExpired,
    LicenseInvalid,
    WrongDevice,
    ClockProblem,
    StateCorrupt,
    StorageUnavailable
}

public interface ITrialStateStore
{
    StateReadResult Read();

    bool TryWrite(TrialState state);
}

public interface ITrialInitializationStore
{
    TrialInitializationReadResult Read();

    bool TryWrite(TrialInitializationEvidence evidence);
}

/// <summary>
/// Has the same shape as ITrialStateStore, reading and writing TrialState through a separate store.
/// </summary>
public interface ITrialAnchorStore
{
    StateReadResult Read();

    bool TryWrite(TrialState state);
}

public interface IDeviceIdentityProvider
{
    DeviceIdentityResult GetNormalizedMachineGuid();
}
