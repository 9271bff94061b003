/*
 * Presents an entitlement decision from the license workflow to a WPF view. The constructor
 * evaluates once, and every text and flag is recomputed from the current decision and language on
 * each read. Activate, Refresh and RefreshPresentation replace or keep the decision and then raise
 * change notifications for every derived property in one batch, since those properties do not
 * notify on their own. Activation input opens at start for expired, invalid or wrong-device
 * states, and toggling it switches the trial-activation and renew actions.
 */
using System.Linq;
using System.Windows;

namespace RetailManager.Desktop.Licensing;

public sealed class LicensingViewModel : Bindable
{
    private readonly ILicenseWorkflow workflow;
    private EntitlementDecision decision;
    private LicensingFeedbackTone feedbackTone;
    private bool activationVisible;
    private string licenseKey = "";
    private string feedback = "";

    public LicensingViewModel(ILicenseWorkflow workflow, bool isQaMode = false)
    {
        this.workflow = workflow;
        decision = workflow.Evaluate();
        IsQaMode = isQaMode;
        // ClockProblem, StateCorrupt and StorageUnavailable leave activation closed, as do an
        // active trial and a licensed state.
        activationVisible = decision.State is EntitlementState.TrialExpired
            or EntitlementState.LicenseExpired or EntitlementState.LicenseInvalid or EntitlementState.WrongDevice;
    }

    public EntitlementDecision Decision => decision;
    public EntitlementState State => decision.State;
    /// <summary>
    /// Arabic gives right-to-left layout with Tahoma; every other language gets left-to-right with
    /// Segoe UI.
    /// </summary>
    public FlowDirection FlowDirection => Localization.CurrentLanguage == "ar"
        ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public string FontFamily => Localization.CurrentLanguage == "ar" ? "Tahoma" : "Segoe UI";
    /// <summary>
    /// Any state not listed, including StorageUnavailable, falls to the storage-unavailable text.
    /// </summary>
    public string Title => T(State switch
    {
        EntitlementState.TrialActive => "TrialActiveTitle",
        EntitlementState.TrialExpired => "TrialExpiredTitle",
        EntitlementState.Licensed => "LicensedTitle",
        EntitlementState.LicenseExpired => "LicenseExpiredTitle",
        EntitlementState.LicenseInvalid => "LicenseInvalidTitle",
        EntitlementState.WrongDevice => "WrongDeviceTitle",
        EntitlementState.ClockProblem => "ClockProblemTitle",
        EntitlementState.StateCorrupt => "StateCorruptTitle",
        _ => "StorageUnavailableTitle"
    });
    /// <summary>
    /// Only trial and licensed states get a separate status line; every other state reuses Title.
    /// </summary>
    public string StatusTitle => State == EntitlementState.TrialActive ? T("TrialActiveStatus")
        : State == EntitlementState.Licensed ? T("LicensedStatus") : Title;
    public string Message => T(State switch
    {
        EntitlementState.TrialActive => "TrialActiveMessage",
        EntitlementState.TrialExpired => "TrialExpiredMessage",
        EntitlementState.Licensed => "LicensedMessage",
        EntitlementState.LicenseExpired => "LicenseExpiredMessage",
        EntitlementState.LicenseInvalid => "LicenseInvalidMessage",
        EntitlementState.WrongDevice => "WrongDeviceMessage",
        EntitlementState.ClockProblem => "ClockProblemMessage",
        EntitlementState.StateCorrupt => "StateCorruptMessage",
        _ => "StorageUnavailableMessage"
    });
    public string DeviceCode => decision.DeviceCode ?? "—";
    /// <summary>
    /// Empty without a trial state. Otherwise the expiry is converted to local time and formatted
    /// as a long date for the current language.
    /// </summary>
    public string TrialEnds => decision.TrialState is null ? ""
        : T("TrialEnds") + ": " + Localization.FormatLongDateDisplay(decision.TrialState.TrialExpiresUtc.LocalDateTime, Localization.CurrentLanguage);
    public string PlanLabel => decision.License is null ? "" : Plan(decision.License.Plan);
    public string ExpiryText => decision.License is null ? ""
        : Localization.FormatLongDateDisplay(decision.License.ExpiresAtUtc.LocalDateTime, Localization.CurrentLanguage);
    public string LicenseeText => decision.License?.Licensee ?? "";
    public string LicenseIdText => decision.License?.LicenseId.ToString("D") ?? "";
    /// <summary>
    /// A blank licensee line is dropped, so the text has three or four newline-separated lines. It
    /// is empty when there is no license.
    /// </summary>
    public string LicenseMetadata => decision.License is null ? "" : string.Join('\n',
        new[]
            {
                T("Plan") + ": " + PlanLabel,
                string.IsNullOrWhiteSpace(LicenseeText) ? null : T("Licensee") + ": " + LicenseeText,
                T("Expires") + ": " + ExpiryText,
                T("LicenseId") + ": " + LicenseIdText
            }.Where(static value => value is not null).Cast<string>());
    /// <summary>
    /// Null is stored as an empty string, so the Trim in Activate always has a value.
    /// </summary>
    public string LicenseKey { get => licenseKey; set => Set(ref licenseKey, value ?? ""); }
    public string Feedback { get => feedback; private set => Set(ref feedback, value); }

    public LicensingFeedbackTone FeedbackTone
    {
        get => feedbackTone;
        private set => Set(ref feedbackTone, value);
    }

    public bool ActivationVisible
    {
        get => activationVisible;
        set
        {
            // The dependent action flags are re-raised only when Set reports an actual change.
            if (Set(ref activationVisible, value))
            {
                Raise(nameof(ShowTrialActivationAction));
                Raise(nameof(ShowRenewAction));
            }
        }
    }

    public bool CanContinue => decision.MayEnterMainApplication;
    public bool IsTrialActive => State == EntitlementState.TrialActive;
    public bool IsLicensed => State == EntitlementState.Licensed;
    public bool HasLicense => decision.License is not null;
    public bool HasLicensee => !string.IsNullOrWhiteSpace(LicenseeText);
    public bool ShowTrialActivationAction => IsTrialActive && !ActivationVisible;
    public bool ShowRenewAction => IsLicensed && !ActivationVisible;
    public bool IsBlocked => !CanContinue;
    /// <summary>
    /// CanActivate and CanRetry are exact complements: the three clock or storage states offer
    /// retry, and all others offer activation.
    /// </summary>
    public bool CanActivate => State is not (EntitlementState.ClockProblem or EntitlementState.StateCorrupt or EntitlementState.StorageUnavailable);
    public bool CanRetry => State is EntitlementState.ClockProblem or EntitlementState.StateCorrupt or EntitlementState.StorageUnavailable;
    public bool ShowBackup => IsBlocked;
    public bool IsQaMode { get; }

    public bool Activate()
    {
        var result = workflow.Install(LicenseKey.Trim());
        var installDecision = result.Decision;
        // A failed install re-evaluates the workflow for display, while the failure message below
        // still comes from the install attempt's own decision.
        decision = result.Installed ? result.Decision : workflow.Evaluate();
        // Success needs both an install and a resulting Licensed state.
        var ok = result.Installed && decision.State == EntitlementState.Licensed;
        Feedback = ok ? T("ActivationSucceeded") : Failure(installDecision);
        FeedbackTone = ok ? LicensingFeedbackTone.Success : LicensingFeedbackTone.Error;
        // Clearing the key and hiding activation input also re-raises the two action flags through
        // their setters.
        if (ok) { LicenseKey = ""; ActivationVisible = false; }
        UpdateAll();
        return ok;
    }
    /// <summary>
    /// Re-evaluates and clears feedback. RefreshPresentation only re-raises notifications for the
    /// existing decision.
    /// </summary>
    public void Refresh()
    {
        decision = workflow.Evaluate();
        Feedback = "";
        FeedbackTone = LicensingFeedbackTone.None;
        UpdateAll();
    }
    public void RefreshPresentation() => UpdateAll();
    /// <summary>
    /// Fills the key and opens activation input without installing; Activate must still be called.
    /// </summary>
    public void SetImportedToken(string token)
    {
        LicenseKey = token;
        ActivationVisible = true;
    }

    public void SetFeedback(string key)
    {
        Feedback = T(key);
        // Only these two keys show as success; any other key shows with the error tone.
        FeedbackTone = key is "DeviceCodeCopied" or "BackupSucceeded"
            ? LicensingFeedbackTone.Success : LicensingFeedbackTone.Error;
    }
    /// <summary>
    /// A new property derived from decision must be added to this list, or the view will not update
    /// after Activate or Refresh.
    /// </summary>
    private void UpdateAll()
    {
        foreach (var name in new[]{nameof(Decision),nameof(State),nameof(Title),nameof(StatusTitle),nameof(Message),
            nameof(DeviceCode),nameof(TrialEnds),nameof(PlanLabel),nameof(ExpiryText),nameof(LicenseeText),
            nameof(LicenseIdText),nameof(LicenseMetadata),nameof(Feedback),nameof(FeedbackTone),nameof(CanContinue),
            nameof(IsTrialActive),nameof(IsLicensed),nameof(HasLicense),nameof(HasLicensee),
            nameof(ShowTrialActivationAction),nameof(ShowRenewAction),nameof(IsBlocked),
            nameof(CanActivate),nameof(CanRetry),nameof(ShowBackup)})
            Raise(name);
    }
    /// <summary>
    /// Maps the install attempt's state to a message. An invalid license is refined by its
    /// verification failure, and unlisted cases fall back to the unverified text.
    /// </summary>
    private static string Failure(EntitlementDecision value) => value.State switch
    {
        EntitlementState.WrongDevice => T("LicenseWrongDevice"),
        EntitlementState.LicenseExpired => T("LicenseExpiredFailure"),
        EntitlementState.StorageUnavailable => T("LicenseSaveFailure"),
        EntitlementState.LicenseInvalid => value.LicenseFailure switch
        {
            LicenseVerificationFailure.MalformedToken => T("LicenseMalformed"),
            LicenseVerificationFailure.InvalidSignature => T("LicenseUnverified"),
            LicenseVerificationFailure.UnknownKey => T("LicenseUnknown"),
            _ => T("LicenseUnverified")
        },
        _ => T("LicenseUnverified")
    };
    /// <summary>
    /// Unknown plan codes are shown as the raw code.
    /// </summary>
    private static string Plan(string plan) => plan switch {
        "one_month" => T("PlanOneMonth"), "three_months" => T("PlanThreeMonths"),
        "six_months" => T("PlanSixMonths"), "one_year" => T("PlanOneYear"), _ => plan };
    private static string T(string key) => Localization.T(key);
}
