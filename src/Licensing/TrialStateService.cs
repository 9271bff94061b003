/*
 * Decides whether the seven-day trial on this device is active, expired or blocked. It reads two
 * copies of the trial state plus a separate initialization record. Evaluate checks device identity
 * and every read and rejects corrupt or foreign data, then either starts a new trial or merges the
 * copies into one state. EvaluateTime applies the clock, and PersistAndReturn writes both copies
 * with a bumped generation whenever the state changed or a copy needed repair.
 */
using System.Security.Cryptography;

namespace RetailManager.Desktop.Licensing;

/// <summary>
/// Generation counts persisted writes, and IsValid requires TrialExpiresUtc to be exactly seven
/// days after TrialStartedUtc.
/// </summary>
public sealed record TrialState(int StateVersion, string DeviceBinding, DateTimeOffset TrialStartedUtc, DateTimeOffset TrialExpiresUtc, DateTimeOffset LastSeenUtc, long Generation);

public sealed record TrialEvaluationResult(TrialStatus Status, TrialState? State = null)
{
    public bool IsActive => Status == TrialStatus.TrialActive;
}

public sealed class TrialStateService : ITrialEvaluator
{
    private ITrialStateStore _fileStore; private ITrialAnchorStore _anchorStore; private ITrialInitializationStore _initializationStore; private IDeviceIdentityProvider _identityProvider; private IClock _clock;
    public TrialStateService(ITrialStateStore fileStore, ITrialAnchorStore anchorStore, ITrialInitializationStore initializationStore, IDeviceIdentityProvider identityProvider, IClock clock)
    {
        _fileStore = fileStore; _anchorStore = anchorStore; _initializationStore = initializationStore; _identityProvider = identityProvider; _clock = clock;
    }

    public TrialEvaluationResult Evaluate()
    {
        if (!DeviceCodeService.TryCreate(_identityProvider, out var code)) return new(TrialStatus.DeviceIdentityUnavailable);
        var fileRead = _fileStore.Read(); var anchorRead = _anchorStore.Read(); var initializationRead = _initializationStore.Read();
        if (fileRead.Kind == StateReadKind.Unavailable || anchorRead.Kind == StateReadKind.Unavailable || initializationRead.Kind == TrialInitializationReadKind.Unavailable) return new(TrialStatus.StorageUnavailable);
        if (initializationRead.Kind == TrialInitializationReadKind.Corrupt) return new(TrialStatus.StateCorrupt);
        // Evidence bound to another device blocks the trial before the state copies are examined.
        if (initializationRead.Evidence is not null && !FixedBindingEquals(initializationRead.Evidence.DeviceBinding, code.Binding)) return new(TrialStatus.WrongDevice);
        if (fileRead.Kind == StateReadKind.Missing && anchorRead.Kind == StateReadKind.Missing)
        {
            // Initialization evidence with both state copies gone is reported as corruption, so no
            // new trial starts.
            if (initializationRead.Kind == TrialInitializationReadKind.Valid) return new(TrialStatus.StateCorrupt);
            return Create(code.Binding);
        }
        if (fileRead.Kind == StateReadKind.Corrupt && anchorRead.Kind == StateReadKind.Corrupt) return new(TrialStatus.StateCorrupt);
        // One corrupt copy is tolerated only when the other is valid; the repair write then
        // rebuilds it from the valid one.
        if ((fileRead.Kind == StateReadKind.Corrupt && anchorRead.Kind != StateReadKind.Valid) || (anchorRead.Kind == StateReadKind.Corrupt && fileRead.Kind != StateReadKind.Valid)) return new(TrialStatus.StateCorrupt);
        var states = new[] { fileRead.State, anchorRead.State }.Where(state => state != null).Cast<TrialState>().ToArray();
        if (states.Any(state => !TrialStateCodec.IsValid(state))) return new(TrialStatus.StateCorrupt);
        if (states.Any(state => !FixedBindingEquals(state.DeviceBinding, code.Binding))) return new(TrialStatus.WrongDevice);
        // Missing initialization evidence is backfilled for an existing trial, and a failed write
        // stops evaluation.
        if (initializationRead.Kind == TrialInitializationReadKind.Missing && !_initializationStore.TryWrite(new(1, code.Binding))) return new(TrialStatus.StorageUnavailable);
        var reconciled = Reconcile(states);
        if (reconciled == null) return new(TrialStatus.StateCorrupt);
        bool needsRepair = fileRead.Kind != StateReadKind.Valid || anchorRead.Kind != StateReadKind.Valid || states.Any(state => state != reconciled);
        return EvaluateTime(reconciled, needsRepair);
    }

    private TrialEvaluationResult Create(string binding)
    {
        var now = _clock.UtcNow.ToUniversalTime();
        var state = new TrialState(1, binding, now, now + TimeSpan.FromDays(7), now, 0);
        // The evidence is written before any state, so a later loss of both copies cannot pass as
        // a fresh install.
        if (!_initializationStore.TryWrite(new(1, binding))) return new(TrialStatus.StorageUnavailable);
        return PersistAndReturn(state, TrialStatus.TrialActive);
    }

    private TrialEvaluationResult EvaluateTime(TrialState state, bool needsRepair)
    {
        var now = _clock.UtcNow.ToUniversalTime();
        // A clock behind LastSeenUtc by more than the rollback tolerance is reported. Within the
        // tolerance, LastSeenUtc is kept, so the effective time never moves backward.
        if (now < state.LastSeenUtc - LicensingTimePolicy.RollbackTolerance) return new(TrialStatus.ClockProblem, state);
        var effective = now < state.LastSeenUtc ? state.LastSeenUtc : now;
        var next = effective <= state.LastSeenUtc ? state : state with { LastSeenUtc = effective };
        var status = effective <= state.TrialExpiresUtc ? TrialStatus.TrialActive : TrialStatus.TrialExpired;
        // Nothing is written when no repair is needed and the last-seen time did not advance.
        if (!needsRepair && next == state) return new(status, state);
        return PersistAndReturn(next, status);
    }

    private TrialEvaluationResult PersistAndReturn(TrialState state, TrialStatus status)
    {
        // Example: generation 4 is written as 5, and a new trial's 0 is written as 1.
        var persisted = state with { Generation = Math.Max(0, state.Generation) + 1 };
        // The file copy is written before the anchor. A failed write returns the unpersisted state
        // with StorageUnavailable, and a later Evaluate repairs any mismatch between the copies.
        if (!_fileStore.TryWrite(persisted) || !_anchorStore.TryWrite(persisted)) return new(TrialStatus.StorageUnavailable, state);
        return new(status, persisted);
    }

    private static TrialState? Reconcile(IReadOnlyList<TrialState> states)
    {
        // Merges the copies using the earliest start, the earliest expiry, the latest last-seen
        // time and the highest generation. A result that fails IsValid becomes null, which
        // Evaluate reports as corruption.
        var canonical = states.OrderBy(state => state.TrialStartedUtc).First() with { TrialExpiresUtc = states.Min(state => state.TrialExpiresUtc), LastSeenUtc = states.Max(state => state.LastSeenUtc), Generation = states.Max(state => state.Generation) };
        return TrialStateCodec.IsValid(canonical) ? canonical : null;
    }

    private static bool FixedBindingEquals(string left, string right)
    {
        byte[] a, b;
        // Both bindings must decode as base64url to 32 bytes, and the comparison then takes the
        // same time whichever bytes differ.
        if (!LicenseTokenParser.TryDecodeBase64Url(left, 32, out a) || !LicenseTokenParser.TryDecodeBase64Url(right, 32, out b) || a.Length != b.Length) return false;
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
