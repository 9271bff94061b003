/*
 * Decides whether the program may be used. Evaluate reads the stored token first and turns the
 * verifier, paid-time and trial results into one EntitlementDecision; it falls back to the trial
 * only when the store reports none of Unavailable, Corrupt or Loaded. Install verifies a token
 * before saving it, and RemoveStoredLicense deletes it. Both finish with a fresh Evaluate, so
 * their answer reflects the store as now written. Only Licensed and TrialActive decisions allow
 * entry, and any device code is computed on the spot by DeviceCode.
 */
namespace RetailManager.Desktop.Licensing;

public sealed class LicenseManager : ILicenseWorkflow
{
    private readonly ILicenseTokenStore tokenStore;
    private readonly LicenseVerifier verifier;
    private readonly ITrialEvaluator trialEvaluator;
    private readonly IPaidLicenseTimeEvaluator paidLicenseTimeEvaluator;
    /// <summary>
    /// Passed into every verification and used by DeviceCode, so licence checks and device codes
    /// read the same machine identity.
    /// </summary>
    private readonly IDeviceIdentityProvider identityProvider;

    public LicenseManager(
        ILicenseTokenStore tokenStore,
        LicenseVerifier verifier,
        ITrialEvaluator trialEvaluator,
        IPaidLicenseTimeEvaluator paidLicenseTimeEvaluator,
        IDeviceIdentityProvider identityProvider)
    {
        this.tokenStore = tokenStore;
        this.verifier = verifier;
        this.trialEvaluator = trialEvaluator;
        this.paidLicenseTimeEvaluator = paidLicenseTimeEvaluator;
        this.identityProvider = identityProvider;
    }

    public EntitlementDecision Evaluate()
    {
        // Nothing is cached; each Evaluate reloads the store and reflects its current state.
        var stored = tokenStore.Load();
        if (stored.Status == LicenseTokenStorageStatus.Unavailable)
        {
            // A storage failure stops evaluation before any token or trial is looked at, and no
            // device code is attached.
            return new EntitlementDecision(EntitlementState.StorageUnavailable, false);
        }

        if (stored.Status == LicenseTokenStorageStatus.Corrupt)
        {
            // A previously installed license failed integrity validation. The
            // trial must not be consulted or reset in this recovery state.
            return new EntitlementDecision(
                EntitlementState.LicenseInvalid,
                false,
                DeviceCode: DeviceCode());
        }

        if (stored.Status == LicenseTokenStorageStatus.Loaded)
        {
            // The null-forgiving token relies on the store supplying a token whenever it reports
            // Loaded.
            var license = verifier.VerifyForCurrentDevice(stored.Token!, identityProvider);
            // The paid-time check runs only for a payload whose failure, if any, is expiry. For
            // example, an Expired token with a ClockProblem paid-time status yields ClockProblem
            // rather than LicenseExpired, while a WrongDevice token skips this check.
            if (license.Payload is not null &&
                (license.Failure == LicenseVerificationFailure.None ||
                 license.Failure == LicenseVerificationFailure.Expired))
            {
                var paidTime = paidLicenseTimeEvaluator.Evaluate(license.Payload);
                if (paidTime.Status != PaidLicenseTimeStatus.Valid)
                {
                    return FromPaidLicenseTime(paidTime, license.Payload);
                }
            }

            // Reached when the paid-time status is Valid or the check was skipped; the verifier's
            // failure alone then picks the state.
            return FromLicenseResult(license);
        }

        // The trial is reached only when the store reports a status other than Unavailable,
        // Corrupt or Loaded.
        return FromTrial(trialEvaluator.Evaluate());
    }

    public ActivationInstallResult Install(string token)
    {
        // Verification comes before any store write, so an invalid token never replaces the stored
        // one.
        var verification = verifier.VerifyForCurrentDevice(token, identityProvider);
        if (!verification.IsValid)
        {
            return new ActivationInstallResult(false, FromLicenseResult(verification));
        }

        if (!tokenStore.TrySave(token))
        {
            return new ActivationInstallResult(
                false,
                new EntitlementDecision(EntitlementState.StorageUnavailable, false));
        }

        // The true flag only means the token was verified and saved. The decision comes from a
        // fresh Evaluate that also runs the paid-time check, so it can still be a state that does
        // not allow entry.
        return new ActivationInstallResult(true, Evaluate());
    }

    public EntitlementDecision RemoveStoredLicense()
    {
        // If removal fails, StorageUnavailable is returned without re-evaluating; otherwise
        // Evaluate re-reads the store.
        if (!tokenStore.TryRemove())
        {
            return new EntitlementDecision(EntitlementState.StorageUnavailable, false);
        }

        return Evaluate();
    }

    /// <summary>
    /// Only None allows entry. DeviceIdentityUnavailable becomes StorageUnavailable with no device
    /// code, and every unlisted failure, such as MalformedToken or InvalidSignature, becomes
    /// LicenseInvalid.
    /// </summary>
    private EntitlementDecision FromLicenseResult(LicenseVerificationResult result) =>
        result.Failure switch
        {
            LicenseVerificationFailure.None => new EntitlementDecision(
                EntitlementState.Licensed,
                true,
                License: result.Payload,
                DeviceCode: DeviceCode()),
            LicenseVerificationFailure.Expired => new EntitlementDecision(
                EntitlementState.LicenseExpired,
                false,
                License: result.Payload,
                LicenseFailure: result.Failure,
                DeviceCode: DeviceCode()),
            LicenseVerificationFailure.WrongDevice => new EntitlementDecision(
                EntitlementState.WrongDevice,
                false,
                License: result.Payload,
                LicenseFailure: result.Failure,
                DeviceCode: DeviceCode()),
            LicenseVerificationFailure.DeviceIdentityUnavailable => new EntitlementDecision(
                EntitlementState.StorageUnavailable,
                false,
                LicenseFailure: result.Failure),
            _ => new EntitlementDecision(
                EntitlementState.LicenseInvalid,
                false,
                License: result.Payload,
                LicenseFailure: result.Failure,
                DeviceCode: DeviceCode())
        };

    /// <summary>
    /// StateCorrupt carries no trial state or device code, and any status not listed is treated as
    /// StorageUnavailable.
    /// </summary>
    private EntitlementDecision FromTrial(TrialEvaluationResult result) =>
        result.Status switch
        {
            TrialStatus.TrialActive => new EntitlementDecision(
                EntitlementState.TrialActive,
                true,
                TrialState: result.State,
                DeviceCode: DeviceCode()),
            TrialStatus.TrialExpired => new EntitlementDecision(
                EntitlementState.TrialExpired,
                false,
                TrialState: result.State,
                DeviceCode: DeviceCode()),
            TrialStatus.StateCorrupt => new EntitlementDecision(
                EntitlementState.StateCorrupt,
                false),
            TrialStatus.WrongDevice => new EntitlementDecision(
                EntitlementState.WrongDevice,
                false,
                TrialState: result.State,
                DeviceCode: DeviceCode()),
            TrialStatus.ClockProblem => new EntitlementDecision(
                EntitlementState.ClockProblem,
                false,
                TrialState: result.State,
                DeviceCode: DeviceCode()),
            _ => new EntitlementDecision(EntitlementState.StorageUnavailable, false)
        };

    /// <summary>
    /// Called only with a non-Valid status; the licence payload is kept on every branch, and any
    /// other status becomes StorageUnavailable.
    /// </summary>
    private EntitlementDecision FromPaidLicenseTime(
        PaidLicenseTimeEvaluationResult result,
        LicensePayload license)
    {
        return result.Status switch
        {
            PaidLicenseTimeStatus.ClockProblem => new EntitlementDecision(
                EntitlementState.ClockProblem,
                false,
                License: license,
                DeviceCode: DeviceCode()),
            PaidLicenseTimeStatus.StateCorrupt => new EntitlementDecision(
                EntitlementState.StateCorrupt,
                false,
                License: license,
                DeviceCode: DeviceCode()),
            PaidLicenseTimeStatus.WrongDevice => new EntitlementDecision(
                EntitlementState.WrongDevice,
                false,
                License: license,
                DeviceCode: DeviceCode()),
            _ => new EntitlementDecision(
                EntitlementState.StorageUnavailable,
                false,
                License: license,
                DeviceCode: DeviceCode())
        };
    }

    /// <summary>
    /// Returns null when DeviceCodeService.TryCreate fails, so callers must accept a missing code.
    /// </summary>
    private string? DeviceCode()
    {
        return DeviceCodeService.TryCreate(identityProvider, out var deviceCode)
            ? deviceCode.Value
            : null;
    }
}
