/*
 * Drives LicenseManager end to end against fakes: a settable clock, a fixed machine GUID,
 * in-memory anchor and evidence stores, and a protector that only prefixes a marker byte, with
 * files under a per-test temp root. Tokens are signed here with a fresh P-256 key that the
 * verifier trusts under the id "test-key". This lets a test build a valid token or one with a
 * single chosen fault. Trial tests call Evaluate first so stored state and anchor exist, then move
 * the clock or damage the state before evaluating again.
 */
using System.IO;
using System.Security.Cryptography;
using RetailManager.Desktop.Licensing;
using Xunit;

namespace RetailManager.Desktop.Tests;

public sealed class LicensingTests : IDisposable
{
    private const string MachineGuid = "11111111-2222-3333-4444-555555555555";
    /// <summary>
    /// Every time in these tests is measured from Start: the trial ends seven days after it, and
    /// Token licenses from 30 days before it to 335 days after.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder, deleted in Dispose.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "licensing-" + Guid.NewGuid().ToString("N"));
    private readonly TestClock clock = new() { UtcNow = Start };
    private readonly TestDevice device = new(MachineGuid);
    /// <summary>
    /// One MemoryStores object serves as trial anchor, trial initialization store and both
    /// paid-time stores, which is why it is passed twice to each service.
    /// </summary>
    private readonly MemoryStores stores = new();
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly LicensingPaths paths;
    private readonly LicenseVerifier verifier;
    private readonly LicenseManager manager;

    public LicensingTests()
    {
        paths = new LicensingPaths(root);
        var protector = new TestProtector();
        // Only the public half of key is trusted, under "test-key"; a token naming any other key
        // id finds no key to check with.
        verifier = new LicenseVerifier(new TrustedLicensePublicKeyProvider(
            new Dictionary<string, byte[]> { ["test-key"] = key.ExportSubjectPublicKeyInfo() }), clock);
        // Token, trial and paid-time files share the same paths and protector, so tests can damage
        // the trial file through paths.
        manager = new LicenseManager(
            new ProtectedLicenseTokenStore(paths, protector),
            verifier,
            new TrialStateService(new ProtectedTrialFileStore(paths, protector), stores, stores, device, clock),
            new PaidLicenseTimeService(new ProtectedPaidLicenseTimeFileStore(paths, protector), stores, stores, clock),
            device);
    }

    public void Dispose()
    {
        key.Dispose();
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    [Fact]
    public void FirstStartGivesSevenDayTrialThatExpires()
    {
        // The first Evaluate with nothing stored starts the trial at the clock's current time.
        var first = manager.Evaluate();
        Assert.Equal(EntitlementState.TrialActive, first.State);
        Assert.True(first.MayEnterMainApplication);
        Assert.Equal(Start.AddDays(7), first.TrialState!.TrialExpiresUtc);

        // One second past the seven days already counts as expired.
        clock.UtcNow = Start.AddDays(7).AddSeconds(1);
        var later = manager.Evaluate();
        Assert.Equal(EntitlementState.TrialExpired, later.State);
        Assert.False(later.MayEnterMainApplication);
    }

    [Fact]
    public void ClockSetBackPastToleranceGivesClockProblem()
    {
        manager.Evaluate();
        // Setting the clock back further than RollbackTolerance before the time recorded by the
        // first Evaluate is reported as ClockProblem rather than handled as normal time.
        clock.UtcNow = Start - LicensingTimePolicy.RollbackTolerance - TimeSpan.FromMinutes(1);
        Assert.Equal(EntitlementState.ClockProblem, manager.Evaluate().State);
    }

    [Fact]
    public void DamagedStateFileGivesStateCorrupt()
    {
        manager.Evaluate();
        // With the file unreadable and the anchor cleared, the result is StateCorrupt.
        File.WriteAllBytes(paths.TrialStatePath, new byte[] { 1, 2, 3 });
        stores.Anchor = null;
        Assert.Equal(EntitlementState.StateCorrupt, manager.Evaluate().State);
    }

    [Fact]
    public void DeletedTrialWithRemainingEvidenceIsNotStartedAgain()
    {
        manager.Evaluate();
        // Deleting the file and clearing the anchor still leaves the initialization evidence in
        // MemoryStores, so the manager reports StateCorrupt instead of starting a new trial, and
        // writes no new file.
        File.Delete(paths.TrialStatePath);
        stores.Anchor = null;
        Assert.Equal(EntitlementState.StateCorrupt, manager.Evaluate().State);
        Assert.False(File.Exists(paths.TrialStatePath));
    }

    [Fact]
    public void TokenSignedWithTestKeyGivesLicensed()
    {
        var result = manager.Install(Token());
        Assert.True(result.Installed);
        Assert.Equal(EntitlementState.Licensed, result.Decision.State);
        Assert.Equal(LicenseVerifier.Product, result.Decision.License!.Product);
    }

    [Theory]
    [InlineData("device", LicenseVerificationFailure.WrongDevice)]
    [InlineData("expired", LicenseVerificationFailure.Expired)]
    [InlineData("signature", LicenseVerificationFailure.InvalidSignature)]
    [InlineData("key", LicenseVerificationFailure.UnknownKey)]
    [InlineData("malformed", LicenseVerificationFailure.MalformedToken)]
    public void FaultyTokenGivesItsFailure(string fault, LicenseVerificationFailure expected)
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each case changes one thing: a binding from a random GUID, expiry one second before
        // Start, a signature from another key, an unknown key id, or a token cut to version and
        // payload with no signature.
        var token = fault switch
        {
            "device" => Token(binding: DeviceCodeService.CreateFromNormalizedMachineGuid(Guid.NewGuid().ToString()).Binding),
            "expired" => Token(expires: Start.AddSeconds(-1)),
            "signature" => Token(signer: otherKey),
            "key" => Token(keyId: "other-key"),
            _ => "v1." + Token().Split('.')[1]
        };
        Assert.Equal(expected, verifier.VerifyForCurrentDevice(token, device).Failure);
    }

    [Fact]
    public void InstallRefusesInvalidTokenAndKeepsTrial()
    {
        manager.Evaluate();
        // Install verifies before writing: an unknown key leaves no token file and the trial
        // carries on.
        var result = manager.Install(Token(keyId: "other-key"));
        Assert.False(result.Installed);
        Assert.Equal(EntitlementState.LicenseInvalid, result.Decision.State);
        Assert.False(File.Exists(paths.LicenseTokenPath));
        Assert.Equal(EntitlementState.TrialActive, manager.Evaluate().State);
    }

    [Fact]
    public void StartupCoordinatorLetsTrialAndLicenceInAndKeepsExpiredTrialOut()
    {
        var coordinator = new LicensingStartupCoordinator(manager);
        // During the trial the licensing window is still required, and passing true lets startup
        // proceed; once the clock reaches day eight it does not.
        Assert.True(coordinator.EvaluateBeforeBusinessUi().RequiresLicensingWindow);
        Assert.True(coordinator.MayProceedAfterLicensing(true));

        clock.UtcNow = Start.AddDays(8);
        Assert.False(coordinator.MayProceedAfterLicensing(true));

        // After a valid token is installed the main window may be created straight away.
        Assert.True(manager.Install(Token()).Installed);
        Assert.True(coordinator.EvaluateBeforeBusinessUi().MayCreateMainWindow);
    }

    [Fact]
    public void DeviceCodeTurnsBackIntoItsBinding()
    {
        Assert.True(DeviceCodeService.TryCreate(device, out var code));
        Assert.True(DeviceCodeService.TryGetBindingFromDeviceCode(code.Value, out var binding));
        Assert.Equal(code.Binding, binding);
        // Changing only the last character, to '1' if it was '0' and to '0' otherwise, makes this
        // code fail to parse.
        var mistyped = code.Value[..^1] + (code.Value[^1] == '0' ? '1' : '0');
        Assert.False(DeviceCodeService.TryGetBindingFromDeviceCode(mistyped, out _));
    }

    private string Token(string keyId = "test-key", string? binding = null, DateTimeOffset? expires = null, ECDsa? signer = null)
    {
        // The signature covers exactly the canonical payload bytes that are embedded, and the
        // token is "v1." plus base64url payload plus "." plus base64url signature.
        var payload = LicenseCanonicalSerializer.Serialize(new LicensePayload(
            1, keyId, Guid.NewGuid(), LicenseVerifier.Product,
            binding ?? DeviceCodeService.CreateFromNormalizedMachineGuid(MachineGuid).Binding,
            "one_year", Start.AddDays(-30), expires ?? Start.AddDays(335), "Test shop"));
        return "v1." + Base64Url(payload) + "." + Base64Url((signer ?? key).SignData(payload, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Base64url without padding: standard base64 with '=' trimmed, '+' as '-' and '/' as '_'.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private sealed class TestClock : IClock
    {
        public DateTimeOffset UtcNow { get; set; }
    }

    private sealed class TestDevice(string machineGuid) : IDeviceIdentityProvider
    {
        public DeviceIdentityResult GetNormalizedMachineGuid() => DeviceIdentityResult.Available(machineGuid);
    }

    /// <summary>
    /// Stands in for DPAPI: a marker byte in front of the data, so foreign bytes fail to unprotect.
    /// </summary>
    private sealed class TestProtector : IProtectedDataService
    {
        public byte[] Protect(byte[] data) => new byte[] { 0x5A }.Concat(data).ToArray();

        public bool TryUnprotect(byte[] protectedData, out byte[] data)
        {
            // Unprotect fails on empty input or any other first byte, so bytes written over the
            // file without the marker, like the 1, 2, 3 in the damage test, fail here.
            data = protectedData.Length > 0 && protectedData[0] == 0x5A ? protectedData[1..] : Array.Empty<byte>();
            return protectedData.Length > 0 && protectedData[0] == 0x5A;
        }
    }

    /// <summary>
    /// In-memory stand-ins for the registry-backed anchor and initialization stores.
    /// </summary>
    private sealed class MemoryStores : ITrialAnchorStore, ITrialInitializationStore, IPaidLicenseTimeStore, IPaidLicenseTimeInitializationStore
    {
        /// <summary>
        /// Anchor is public so tests can clear it; the other three stay private.
        /// </summary>
        public TrialState? Anchor;
        private TrialInitializationEvidence? evidence;
        private PaidLicenseTimeState? paidAnchor;
        private PaidLicenseTimeInitializationEvidence? paidEvidence;

        /// <summary>
        /// Each Read reports Missing while its field is null and Valid otherwise, and every
        /// TryWrite succeeds.
        /// </summary>
        StateReadResult ITrialAnchorStore.Read() => new(Anchor is null ? StateReadKind.Missing : StateReadKind.Valid, Anchor);
        bool ITrialAnchorStore.TryWrite(TrialState state) { Anchor = state; return true; }
        TrialInitializationReadResult ITrialInitializationStore.Read() =>
            new(evidence is null ? TrialInitializationReadKind.Missing : TrialInitializationReadKind.Valid, evidence);
        bool ITrialInitializationStore.TryWrite(TrialInitializationEvidence value) { evidence = value; return true; }
        PaidLicenseTimeReadResult IPaidLicenseTimeStore.Read() => new(paidAnchor is null ? StateReadKind.Missing : StateReadKind.Valid, paidAnchor);
        bool IPaidLicenseTimeStore.TryWrite(PaidLicenseTimeState state) { paidAnchor = state; return true; }
        PaidLicenseTimeInitializationReadResult IPaidLicenseTimeInitializationStore.Read() =>
            new(paidEvidence is null ? PaidLicenseTimeInitializationReadKind.Missing : PaidLicenseTimeInitializationReadKind.Valid, paidEvidence);
        bool IPaidLicenseTimeInitializationStore.TryWrite(PaidLicenseTimeInitializationEvidence value) { paidEvidence = value; return true; }
    }
}
