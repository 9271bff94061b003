/*
 * Decides whether the stored time state for a paid license still holds. It reads a state file, an
 * anchor copy and initialization evidence, and rejects unreachable storage, corrupt data and a
 * device binding that differs from the license. On a first run it creates a state. Otherwise it
 * merges the two copies by taking the latest LastSeenUtc and the highest Generation. EvaluateTime
 * then checks the clock against the merged time. Every write goes through PersistAndReturn, which
 * increments Generation and writes the file before the anchor.
 */
namespace RetailManager.Desktop.Licensing;

public static class LicensingTimePolicy
{
    /// <summary>
    /// How far the clock may sit behind the last recorded time. With last seen at 12:00 UTC, a
    /// clock reading 07:00 still passes, while 05:59 falls below the 06:00 limit and is reported as
    /// a clock problem.
    /// </summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(6);
}

/// <summary>
/// State stays null on the early failure paths in Evaluate. Valid, ClockProblem and a failed write
/// in PersistAndReturn carry a state.
/// </summary>
public sealed record PaidLicenseTimeEvaluationResult(
    PaidLicenseTimeStatus Status, PaidLicenseTimeState? State = null);

public sealed class PaidLicenseTimeService : IPaidLicenseTimeEvaluator
{
    private IPaidLicenseTimeStore fileStore;
    private IPaidLicenseTimeStore anchorStore;
    private IPaidLicenseTimeInitializationStore initializationStore;
    private IClock clock;

    public PaidLicenseTimeService(
        IPaidLicenseTimeStore fileStore,
        IPaidLicenseTimeStore anchorStore,
        IPaidLicenseTimeInitializationStore initializationStore,
        IClock clock)
    {
        this.fileStore = fileStore;
        this.anchorStore = anchorStore;
        this.initializationStore = initializationStore;
        this.clock = clock;
    }

    public PaidLicenseTimeEvaluationResult Evaluate(LicensePayload license)
    {
        // All three stores are read up front, and any Unavailable read takes precedence over
        // corruption or binding checks.
        var file = fileStore.Read();
        var anchor = anchorStore.Read();
        var initialization = initializationStore.Read();
        if (file.Kind == StateReadKind.Unavailable || anchor.Kind == StateReadKind.Unavailable
            || initialization.Kind == PaidLicenseTimeInitializationReadKind.Unavailable)
            return new(PaidLicenseTimeStatus.StorageUnavailable);
        if (initialization.Kind == PaidLicenseTimeInitializationReadKind.Corrupt)
            return new(PaidLicenseTimeStatus.StateCorrupt);
        // Evidence is compared only when present. Missing evidence does not block here and is
        // written further down, once the state copies pass their checks.
        if (initialization.Evidence is not null && !FixedBindingEquals(initialization.Evidence.DeviceBinding, license.DeviceBinding))
            return new(PaidLicenseTimeStatus.WrongDevice);
        // With both copies absent, valid evidence is treated as corruption rather than as a first
        // run. Missing evidence leads to creating a fresh state.
        if (file.Kind == StateReadKind.Missing && anchor.Kind == StateReadKind.Missing)
        {
            return initialization.Kind == PaidLicenseTimeInitializationReadKind.Valid
                ? new(PaidLicenseTimeStatus.StateCorrupt): Create(license.DeviceBinding);
        }
        if (file.Kind == StateReadKind.Corrupt && anchor.Kind == StateReadKind.Corrupt)
            return new(PaidLicenseTimeStatus.StateCorrupt);
        // A corrupt copy is tolerated only when the other copy is valid. File Corrupt with anchor
        // Missing returns StateCorrupt. File Corrupt with anchor Valid continues, and needsRepair
        // later rewrites both.
        if (file.Kind == StateReadKind.Corrupt && anchor.Kind != StateReadKind.Valid
            || anchor.Kind == StateReadKind.Corrupt && file.Kind != StateReadKind.Valid)
            return new(PaidLicenseTimeStatus.StateCorrupt);

        // Null states are dropped, and each remaining copy must pass the codec check and carry the
        // license's device binding.
        var states = new[] { file.State, anchor.State }.Where(state => state is not null).Cast<PaidLicenseTimeState>().ToArray();
        if (states.Any(state => !PaidLicenseTimeStateCodec.IsValid(state))
            || states.Any(state => !FixedBindingEquals(state.DeviceBinding, license.DeviceBinding)))
            return new(PaidLicenseTimeStatus.StateCorrupt);
        // Missing evidence is recorded only after the existing copies are accepted. A failed write
        // stops evaluation as StorageUnavailable.
        if (initialization.Kind == PaidLicenseTimeInitializationReadKind.Missing
            && !initializationStore.TryWrite(new(1, license.DeviceBinding)))
            return new(PaidLicenseTimeStatus.StorageUnavailable);
        var reconciled = Reconcile(states);
        if (reconciled is null) return new(PaidLicenseTimeStatus.StateCorrupt);
        // Record equality compares every field. For example, a file at generation 5 and an anchor
        // at 4 reconcile to generation 5, which differs from the anchor, so both are rewritten (as
        // generation 6).
        var needsRepair = file.Kind != StateReadKind.Valid || anchor.Kind != StateReadKind.Valid
            || states.Any(state => state != reconciled);
        return EvaluateTime(reconciled, needsRepair);
    }

    /// <summary>
    /// Evidence is written before the first state, which is stamped with the current UTC time at
    /// generation 0. PersistAndReturn then stores it as generation 1.
    /// </summary>
    private PaidLicenseTimeEvaluationResult Create(string binding)
    {
        var now = clock.UtcNow.ToUniversalTime();
        var state = new PaidLicenseTimeState(1, binding, now, 0);
        if (!initializationStore.TryWrite(new(1, binding)))
            return new(PaidLicenseTimeStatus.StorageUnavailable);
        return PersistAndReturn(state);
    }

    private PaidLicenseTimeEvaluationResult EvaluateTime(PaidLicenseTimeState state, bool needsRepair)
    {
        var now = clock.UtcNow.ToUniversalTime();
        if (now < state.LastSeenUtc - LicensingTimePolicy.RollbackTolerance)
            return new(PaidLicenseTimeStatus.ClockProblem, state);
        // LastSeenUtc never moves backwards. A stored 12:00 with a clock at 10:00 keeps 12:00,
        // while a clock at 13:00 advances it to 13:00.
        var forward = now < state.LastSeenUtc ? state.LastSeenUtc : now;
        var scheduled = forward > state.LastSeenUtc ? state with { LastSeenUtc = forward } : state;
        // Nothing is written when no repair is pending and time did not advance. Otherwise the
        // advanced or repaired state is persisted.
        return !needsRepair && scheduled == state
            ? new(PaidLicenseTimeStatus.Valid, state) : PersistAndReturn(scheduled);
    }

    private PaidLicenseTimeEvaluationResult PersistAndReturn(PaidLicenseTimeState state)
    {
        // Generation is clamped at zero before incrementing, so 4 becomes 5 and a negative value
        // becomes 1.
        var advanced = state with { Generation = Math.Max(0, state.Generation) + 1 };
        // The anchor is written only if the file write succeeds. On failure the result carries the
        // state as it was before the increment.
        return fileStore.TryWrite(advanced) && anchorStore.TryWrite(advanced)
            ? new(PaidLicenseTimeStatus.Valid, advanced)
            : new(PaidLicenseTimeStatus.StorageUnavailable, state);
    }

    /// <summary>
    /// Keeps the first copy's other fields and takes the maximum LastSeenUtc and Generation across
    /// copies. The merged value is rechecked with the codec, and null signals that it failed.
    /// </summary>
    private static PaidLicenseTimeState? Reconcile(IReadOnlyList<PaidLicenseTimeState> states)
    {
        var reconciled = states[0] with
        {
            LastSeenUtc = states.Max(state => state.LastSeenUtc),
            Generation = states.Max(state => state.Generation)
        };
        return PaidLicenseTimeStateCodec.IsValid(reconciled) ? reconciled : null;
    }

    /// <summary>
    /// Any decode failure counts as a mismatch. Otherwise the decoded bytes are compared in
    /// constant time.
    /// </summary>
    private static bool FixedBindingEquals(string left, string right)
    {
        return LicenseTokenParser.TryDecodeBase64Url(left, 32, out var leftBytes)
            && LicenseTokenParser.TryDecodeBase64Url(right, 32, out var rightBytes)
            && leftBytes.Length == rightBytes.Length && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}
