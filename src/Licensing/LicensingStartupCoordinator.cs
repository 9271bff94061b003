/*
 * Decides, before any business window, whether the main window may open or the licensing window
 * must come first; after an accepted dialog, MayProceedAfterLicensing re-evaluates.
 */
namespace RetailManager.Desktop.Licensing;

public sealed record StartupEntitlementDecision(
    EntitlementDecision Entitlement,
    bool MayCreateMainWindow,
    bool RequiresLicensingWindow,
    bool PasswordLockAppliesAfterEntitlement);

public sealed class LicensingStartupCoordinator
{
    private readonly ILicenseWorkflow licenseManager;

    public LicensingStartupCoordinator(ILicenseWorkflow licenseManager)
    {
        this.licenseManager = licenseManager;
    }

    public StartupEntitlementDecision EvaluateBeforeBusinessUi()
    {
        var decision = licenseManager.Evaluate();
        // Startup needs state Licensed as well as the entry flag, so a TrialActive decision still
        // opens the licensing window.
        var canProceed = decision.State == EntitlementState.Licensed && decision.MayEnterMainApplication;
        return new StartupEntitlementDecision(
            decision,
            canProceed,
            !canProceed,
            canProceed);
    }

    public bool MayProceedAfterLicensing(bool dialogAccepted)
    {
        if (!dialogAccepted)
        {
            return false;
        }

        var current = licenseManager.Evaluate();
        return current.MayEnterMainApplication;
    }
}
