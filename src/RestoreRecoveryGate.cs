/*
 * Declares the operations that need a guard, the choices for handling unsaved sales changes, and
 * the outcomes of restore recovery.
 */
namespace RetailManager.Desktop;

public enum SensitiveOperation
{
    Reset,
    Restore,
    Import,
    RecoveryBackup
}

public enum UnsavedSalesChangesChoice
{
    SaveAndContinue,
    DiscardChanges,
    Cancel
}

public enum RestoreRecoveryResultKind
{
    NoRecoveryNeeded,
    RecoveredOriginal,
    CommittedCandidateRecovered,
    RecoveryRequired
}

public sealed record RestoreRecoveryResult(RestoreRecoveryResultKind Kind);
