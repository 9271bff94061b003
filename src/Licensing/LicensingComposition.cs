namespace RetailManager.Desktop.Licensing;

/// <summary>
/// Wires the licensing classes together; Manager is the workflow the startup and licensing
/// screens use.
/// </summary>
public sealed class LicensingComposition
{
    private LicensingComposition(ILicenseWorkflow manager) => Manager = manager;

    public ILicenseWorkflow Manager { get; }

    /// <summary>
    /// Production storage, DPAPI, the registry machine identity, the wall clock and the production
    /// key roster.
    /// </summary>
    public static LicensingComposition CreateProduction()
    {
        var paths = LicensingPaths.CreateProduction();
        var protector = new WindowsDpapiDataService();
        var identity = new WindowsDeviceIdentityProvider();
        var clock = new SystemClock();
        return new LicensingComposition(new LicenseManager(
            new ProtectedLicenseTokenStore(paths, protector),
            new LicenseVerifier(ProductionLicensePublicKeys.CreateProvider(), clock),
            new TrialStateService(
                new ProtectedTrialFileStore(paths, protector),
                new WindowsTrialAnchorStore(protector),
                new WindowsTrialInitializationStore(protector),
                identity,
                clock),
            new PaidLicenseTimeService(
                new ProtectedPaidLicenseTimeFileStore(paths, protector),
                new WindowsPaidLicenseTimeAnchorStore(protector),
                new WindowsPaidLicenseTimeInitializationStore(protector),
                clock),
            identity));
    }
}
