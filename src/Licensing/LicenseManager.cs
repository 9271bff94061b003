namespace RetailManager.Desktop.Licensing;

public sealed class LicenseManager : ILicenseWorkflow
{
    private readonly ILicenseTokenStore tokenStore;
    private readonly LicenseVerifier verifier;
    private readonly ITrialEvaluator trialEvaluator;
    private readonly IPaidLicenseTimeEvaluator paidLicenseTimeEvaluator;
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

    /// <summary>
    /// Storage status is checked before anything else: an unreadable store yields
    /// StorageUnavailable and a corrupt one yields LicenseInvalid, so neither case ever falls back
    /// to the trial.
    /// </summary>
    public EntitlementDecision Evaluate()
    {
        var stored = tokenStore.Load();
        if (stored.Status == LicenseTokenStorageStatus.Unavailable)
        {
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

        if (stored.Status == LicenseTokenStorageStatus.Present)
        {
            // The null-forgiving token relies on the store supplying a token whenever it reports
            // Present.
            var license = verifier.VerifyForCurrentDevice(stored.Token!, identityProvider);
            // Paid-time checks run only for a payload that verified or merely expired; any other
            // failure goes straight to FromLicenseResult.
            if (license.Payload is not null &&
                (license.Failure == LicenseVerificationFailure.None ||
                 license.Failure == LicenseVerificationFailure.Expired))
            {
                var paidTime = paidLicenseTimeEvaluator.Evaluate(license.Payload);
                // A non-accepted time status takes precedence over the verification result, so
                // clock or state problems are reported even for an expired licence.
                if (paidTime.Status != PaidLicenseTimeStatus.Accepted)
                {
                    return FromPaidLicenseTime(paidTime, license.Payload);
                }
            }

            return FromLicenseResult(license);
        }

        // The trial is reached only when the store reports a status other than Unavailable,
        // Corrupt or Present.
        return FromTrial(trialEvaluator.Evaluate());
    }

    /// <summary>
    /// The token is verified before it is saved, so a token that fails verification never replaces
    /// the stored one.
    /// </summary>
    public ActivationInstallResult Install(string token)
    {
        var verification = verifier.VerifyForCurrentDevice(token, identityProvider);
        // IsValid is false for Expired too, so an expired token is rejected here even though
        // Evaluate accepts a stored one as far as the time checks.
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

        // After a successful save the decision is recomputed from storage rather than taken from
        // the verification result.
        return new ActivationInstallResult(true, Evaluate());
    }

    public EntitlementDecision RemoveStoredLicense()
    {
        if (!tokenStore.TryRemove())
        {
            return new EntitlementDecision(EntitlementState.StorageUnavailable, false);
        }

        // Once the licence is removed, Evaluate normally falls back to the trial.
        return Evaluate();
    }

    /// <summary>
    /// DeviceIdentityUnavailable maps to StorageUnavailable with no device code, since no identity
    /// is available to build one from.
    /// </summary>
    private EntitlementDecision FromLicenseResult(LicenseVerificationResult result) =>
        result.Failure switch
        {
            LicenseVerificationFailure.None => new EntitlementDecision(
                EntitlementState.Licensed,
                true,
                Payload: result.Payload,
                DeviceCode: DeviceCode()),
            LicenseVerificationFailure.Expired => new EntitlementDecision(
                EntitlementState.LicenseExpired,
                false,
                Payload: result.Payload,
                Failure: result.Failure,
                DeviceCode: DeviceCode()),
            LicenseVerificationFailure.WrongDevice => new EntitlementDecision(
                EntitlementState.WrongDevice,
                false,
                Payload: result.Payload,
                Failure: result.Failure,
                DeviceCode: DeviceCode()),
            LicenseVerificationFailure.DeviceIdentityUnavailable => new EntitlementDecision(
                EntitlementState.StorageUnavailable,
                false,
                Failure: result.Failure),
            _ => new EntitlementDecision(
                EntitlementState.LicenseInvalid,
                false,
                Payload: result.Payload,
                Failure: result.Failure,
                DeviceCode: DeviceCode())
        };

    /// <summary>
    /// StateCorrupt and any unlisted status carry no trial state or device code.
    /// </summary>
    private EntitlementDecision FromTrial(TrialEvaluationResult result) =>
        result.Status switch
        {
            TrialStatus.TrialActive => new EntitlementDecision(
                EntitlementState.TrialActive,
                true,
                State: result.State,
                DeviceCode: DeviceCode()),
            TrialStatus.TrialExpired => new EntitlementDecision(
                EntitlementState.TrialExpired,
                false,
                State: result.State,
                DeviceCode: DeviceCode()),
            TrialStatus.StateCorrupt => new EntitlementDecision(
                EntitlementState.StateCorrupt,
                false),
            TrialStatus.WrongDevice => new EntitlementDecision(
                EntitlementState.WrongDevice,
                false,
                State: result.State,
                DeviceCode: DeviceCode()),
            TrialStatus.ClockProblem => new EntitlementDecision(
                EntitlementState.ClockProblem,
                false,
                State: result.State,
                DeviceCode: DeviceCode()),
            _ => new EntitlementDecision(EntitlementState.StorageUnavailable, false)
        };

    /// <summary>
    /// Any status other than ClockProblem, StateCorrupt or WrongDevice is reported as
    /// StorageUnavailable.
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
                Payload: license,
                DeviceCode: DeviceCode()),
            PaidLicenseTimeStatus.StateCorrupt => new EntitlementDecision(
                EntitlementState.StateCorrupt,
                false,
                Payload: license,
                DeviceCode: DeviceCode()),
            PaidLicenseTimeStatus.WrongDevice => new EntitlementDecision(
                EntitlementState.WrongDevice,
                false,
                Payload: license,
                DeviceCode: DeviceCode()),
            _ => new EntitlementDecision(
                EntitlementState.StorageUnavailable,
                false,
                Payload: license,
                DeviceCode: DeviceCode())
        };
    }

    /// <summary>
    /// Returns null when no code can be created, so decisions may carry a null device code.
    /// </summary>
    private string? DeviceCode()
    {
        return DeviceCodeService.TryCreate(identityProvider, out var deviceCode)
            ? deviceCode.Value
            : null;
    }
}
