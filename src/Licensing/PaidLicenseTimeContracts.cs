/*
 * Declares stores that read and write paid-license time state and its initialization evidence,
 * along with enums for read outcomes and the resulting time status.
 */
using System.Text.Json;

namespace RetailManager.Desktop.Licensing;

public interface IPaidLicenseTimeStore
{
    PaidLicenseTimeReadResult Read();

    bool TryWrite(PaidLicenseTimeState state);
}

public interface IPaidLicenseTimeInitializationStore
{
    PaidLicenseTimeInitializationReadResult Read();

    bool TryWrite(PaidLicenseTimeInitializationEvidence evidence);
}

/// <summary>
/// Separates a record that is absent (Missing) from one that is present but unreadable (Corrupt)
/// and from storage that cannot be reached (Unavailable).
/// </summary>
public enum PaidLicenseTimeInitializationReadKind
{
    Missing,
    Valid,
    Corrupt,
    Unavailable
}

public enum PaidLicenseTimeStatus
{
    Valid,
    ClockProblem,
    StateCorrupt,
    StorageUnavailable,
    WrongDevice
}

public enum StateReadKind
{
    Missing,
    Valid,
    Corrupt,
    Unavailable
}
