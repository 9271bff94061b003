/*
 * Immutable results of an entitlement check, one of which also records whether activation
 * installed a licence.
 */
namespace RetailManager.Desktop.Licensing;

public sealed record EntitlementDecision(
    EntitlementState State,
    bool MayEnterMainApplication,
    TrialState? TrialState = null,
    LicensePayload? License = null,
    LicenseVerificationFailure? LicenseFailure = null,
    string? DeviceCode = null);

public sealed record ActivationInstallResult(bool Installed, EntitlementDecision Decision);
