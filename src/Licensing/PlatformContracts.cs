/*
 * Declares platform services used by licensing: data protection, a clock giving the current UTC
 * time, and the file paths of licensing state.
 */
namespace RetailManager.Desktop.Licensing;

public interface IProtectedDataService
{
    byte[] Protect(byte[] data);

    bool TryUnprotect(byte[] protectedData, out byte[] data);
}

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

public interface ILicensingPathProvider
{
    string Root { get; }

    string TrialStatePath { get; }

    string PaidLicenseTimeStatePath { get; }

    string LicenseTokenPath { get; }
}
