/*
 * Reports whether a machine GUID could be read; Available carries the normalized value,
 * Unavailable leaves it null.
 */
namespace RetailManager.Desktop.Licensing;

public sealed record DeviceIdentityResult(
    bool IsAvailable,
    string? NormalizedMachineGuid = null)
{
    public static DeviceIdentityResult Unavailable() => new(false);

    public static DeviceIdentityResult Available(string normalizedMachineGuid) =>
        new(true, normalizedMachineGuid);
}
