/*
 * Declares storage for the license token and a workflow that evaluates entitlement and installs a
 * new token.
 */
using System.Text.Json;

namespace RetailManager.Desktop.Licensing;

public interface ILicenseTokenStore
{
    LicenseTokenStorageResult Load();

    bool TrySave(string token);

    bool TryRemove();
}

public interface ILicenseWorkflow
{
    EntitlementDecision Evaluate();

    ActivationInstallResult Install(string token);
}
