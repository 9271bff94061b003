/*
 * Declares evaluators for paid-license time and trial state, plus the tone of licensing feedback
 * messages.
 */
namespace RetailManager.Desktop.Licensing;

public interface IPaidLicenseTimeEvaluator
{
    PaidLicenseTimeEvaluationResult Evaluate(LicensePayload license);
}

public interface ITrialEvaluator
{
    TrialEvaluationResult Evaluate();
}

public enum LicensingFeedbackTone
{
    None,
    Success,
    Error
}
