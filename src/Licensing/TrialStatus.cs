/*
 * Lists the outcomes a trial evaluation can report.
 */
namespace RetailManager.Desktop.Licensing;

public enum TrialStatus
{
    TrialActive,
    TrialExpired,
    ClockProblem,
    StateCorrupt,
    WrongDevice,
    StorageUnavailable,
    DeviceIdentityUnavailable
}
