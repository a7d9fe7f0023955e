/*
 * Moves a pending per-livery queue into the shared content engine. EnsureSharedAsync verifies the
 * signed plan, finishes interrupted handoffs, and reads both queue files under the synchronization
 * and overlay gates. It then checks that every pending livery matches one livery instance the plan
 * expects. LiverySynchronization applies pending work and prepares each expected instance, and
 * only after a final apply is the result handed to ModGroupTransactions. Authorization is checked
 * at the start, before each preparation and before the handoff.
 */
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
/// <summary>Hands a pending legacy livery queue over to shared content transactions.</summary>
public sealed class LegacyContentBridge {
    private readonly string root; private readonly string database; private readonly OPSConfiguration config;
    private readonly Func<bool> authorized; private readonly IGameGuard game;
    public Action<ContentManifest>? PreparationRequired { get; set; }

    public LegacyContentBridge(string root, string database, OPSConfiguration config, Func<bool> authorized, IGameGuard game) {
        this.root = ModOverlayTransactions.NormalizeRoot(root); this.database = Path.GetFullPath(database);
        // The configuration is round-tripped through Wire and validated here, so an invalid one
        // fails at construction.
        this.config = Wire.Decode<OPSConfiguration>(Wire.Encode(config)); this.config.Validate();
        this.authorized = authorized; this.game = game; }

    /// <summary>Returns false when the legacy queue still needs an apply that the caller did not allow.</summary>
    public async Task<bool> EnsureSharedAsync(SignedDocument document, ContentClient content, bool mayApply, CancellationToken ct) {
        ct.ThrowIfCancellationRequested(); Authorize();
        VerifiedContentPlan plan = VerifiedContentPlan.Verify(document, config.TrustedKeys, 0, null);
        ModGroupTransactions engine = new(root, config.TrustedKeys, game, null);
        // Handoffs left pending by an earlier run are recovered before the queues are read.
        foreach (string handoff in engine.PendingLegacyLiveryHandoffs()) engine.RecoverLegacyLiveryHandoff(handoff);
        SynchronizationState? state; bool contentQueue;
        using (new SynchronizationGate(root, null))
        using (new OverlayGate(root, null, null))
        using (OverlayPins pins = new()) {
            state = ReadOnlyFilePin.ReadOwned<SynchronizationState>(root, "sync.state", pins);
            contentQueue = ReadOnlyFilePin.ReadOwned<ModSyncState>(root, "content-sync.state", pins) is not null; }
        // A missing state or an empty item list means nothing to hand over. A null Items makes the
        // ?. comparison false and reaches the throw below, as does a shared queue existing next to
        // the legacy one.
        if (state is null || state.Items?.Count == 0) return true;
        if (state.Items is null || contentQueue) throw new IOException("Conflicting legacy and shared content queues");
        DcsCandidate[] targets;
        using (StateStore targetStore = new(database)) targets = targetStore.GetTargets(true).ToArray();
        ContentTargetPlan expected = ContentTargetPlan.Create(plan, targets,
            plan.Packages.ActivationOrder.Where(p => p.Type == "Livery").Select(p => p.Id));
        // Expected instances are keyed by target root and package id. ToDictionary throws if the
        // plan produces the same key twice.
        Dictionary<string, PlannedContentInstance> expectedByKey = expected.ActivationOrder
            .ToDictionary(p => PackageStaging.Key(p.TargetRoot, p.Package.Id), StringComparer.Ordinal);
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (PendingLivery item in state.Items) {
            if (item is null || item.TargetRoot != ModOverlayTransactions.NormalizeRoot(item.TargetRoot) ||
                item.WorkRoot != SafePaths.Resolve(item.TargetRoot, ".GALREDOR/staging"))
                throw new IOException("Invalid legacy target context");
            ContentManifest manifest = ContentClient.ValidateLivery(item.Manifest, config);
            string key = PackageStaging.Key(item.TargetRoot, manifest.Id);
            // Each pending item must be unique, expected by the plan with the same package root,
            // and in neither the Unmanaged nor the RemovalRequested state.
            if (!seen.Add(key) || !expectedByKey.TryGetValue(key, out PlannedContentInstance? planned) ||
                planned.Package.Root != manifest.Root || item.State == "Unmanaged" || item.State == "RemovalRequested")
                throw new IOException("Legacy catalog or target migration needs a separate verified transition");
        }
        LiverySynchronization previous = new(root, config, authorized, game) { PreparationRequired = PreparationRequired };
        // Before each apply the target is confirmed again against a freshly opened store, and it
        // must still be a Saved Games profile.
        previous.ValidateTargetBeforeApply = target => {
            using StateStore confirmStore = new(database);
            using ConfirmedModTarget confirmed = new(confirmStore, target);
            if (confirmed.Kind != DcsPathKind.SavedGames)
                throw new IOException("Legacy target is no longer a managed Saved Games profile"); };
        if (previous.PendingCount > 0) {
            // Work already queued is applied before any new preparation. With mayApply false the
            // method stops here and returns false.
            if (!mayApply) return false;
            await previous.ApplyPendingAsync(ct).ConfigureAwait(false); }
        foreach (PlannedContentInstance instance in expected.ActivationOrder) {
            ct.ThrowIfCancellationRequested(); Authorize();
            await previous.PrepareAsync(instance.TargetRoot, plan.ReadPackageDocument(instance.Package.Id), content, ct).ConfigureAwait(false); }
        // Preparation runs even when mayApply is false. The method then returns false before the
        // final apply and the handoff.
        if (!mayApply) return false;
        await previous.ApplyPendingAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested(); Authorize();
        using (StateStore handoffStore = new(database))
            engine.HandoffLegacyLiveries(handoffStore, Wire.RandomId(), plan.ReadDocument());
        return true;
    }

    private void Authorize() {
        if (!authorized()) throw new UnauthorizedAccessException("Membership authorization required");
    }
}
