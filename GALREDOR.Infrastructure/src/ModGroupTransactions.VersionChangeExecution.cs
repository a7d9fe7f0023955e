/*
 * Withdraws standalone overlays and moves an active mod group to a freshly bound candidate group,
 * with rollback for an unfinished move. Standalone bindings are checked in layers: the journal
 * shape and paths, then the signed staging proof, then equality with the live ownership journal,
 * and only then is a restore prepared under the caller's pins. Every public version entry point
 * funnels into ChangeVersionCore with a transition kind. That method validates and pins, archives
 * each previous child journal, saves a switch journal, deactivates the previous group, activates
 * the candidate and marks the switch Committed. RecoverVersionChange reads the same switch journal
 * and returns the previous group to its archived state.
 */
using System.IO.Compression;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>Coordinates one whole active group.</summary>
public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Returns the manifest described by the binding's overlay journal once the journal, both roots
    /// and every entry agree with it; any mismatch throws IOException.
    /// </summary>
    static ContentManifest ValidateStandalone(ModStandaloneBinding binding)
    {
        var j = binding.Overlay;
        var manifest = ModOverlayTransactions.JournalManifest(j);
        // The result is discarded, so this call matters only for any exception it raises on the
        // operation ID.
        AdministrationRules.Hash(j.Operation);
        // A standalone journal has an empty GroupId, is in one of four phases, carries all
        // identities, and has exactly one entry per manifest file. A recorded root identity, when
        // present, must equal the binding's target identity.
        if (j.GroupId != "" || !new[] { "Prepared", "Active", "Restoring", "Inactive" }.Contains(j.Phase) ||
            string.IsNullOrEmpty(binding.TargetIdentity) || string.IsNullOrEmpty(j.TargetIdentity) ||
            string.IsNullOrEmpty(j.StageIdentity) || string.IsNullOrEmpty(j.BackupIdentity) ||
            (!string.IsNullOrEmpty(j.TargetRootIdentity) && j.TargetRootIdentity != binding.TargetIdentity) ||
            j.Entries == null || j.Entries.Count != manifest.Files.Count)
            throw new IOException("Invalid standalone withdrawal binding");
        // Each root must be absolute and already in normalized form, so later string comparisons
        // of these roots are exact.
        foreach (var path in new[] { binding.WorkRoot, j.TargetRoot })
            if (!Path.IsPathRooted(path) || ModOverlayTransactions.NormalizeRoot(path) != path)
                throw new IOException("Invalid standalone path");
        // Backslashes become forward slashes on both sides, and the target side is the manifest
        // root resolved under the target root. The work area may not sit inside that content
        // directory, nor contain it.
        if (ContentClient.Overlaps(binding.WorkRoot.Replace('\\', '/'), SafePaths.Resolve(j.TargetRoot, manifest.Root).Replace('\\', '/')))
            throw new IOException("Standalone work overlaps target");
        // Entries are paired with manifest files by position, so the journal must keep the
        // manifest's file order.
        for (var i = 0; i < manifest.Files.Count; i++) ModOverlayTransactions.ValidateEntry(j.Entries[i], manifest.Files[i]);
        return manifest;
    }

    /// <summary>
    /// Rejects the binding unless its retained staging proof, stored under the operation ID plus
    /// ".stage", matches the validated manifest file by file.
    /// </summary>
    void RequireStandaloneStage(ModStandaloneBinding binding)
    {
        var manifest = ValidateStandalone(binding);
        var j = binding.Overlay;
        var proof = state.Read<PackageEvidence>(j.Operation + ".stage") ?? throw new IOException("Missing standalone staging proof");
        // Staging must have been installed at WorkRoot/<operation>/new with the stage identity
        // recorded in the journal, for the same package ID, version and file count.
        if (!proof.InstalledByOPS || proof.TargetPath != SafePaths.Resolve(binding.WorkRoot, j.Operation + "/new") ||
            proof.RootIdentity != j.StageIdentity || proof.PackageId != manifest.Id || proof.Version != manifest.Version ||
            proof.Files.Count != manifest.Files.Count)
            throw new IOException("Standalone staging differs from its retained binding");
        foreach (var file in manifest.Files)
        {
            // SingleOrDefault throws if two proof entries share a path. With the equal counts
            // checked above, each manifest file therefore maps to exactly one owned proof entry
            // with matching hash and size.
            var owned = proof.Files.SingleOrDefault(p => p.Path == file.Path);
            if (owned == null || !owned.InstalledByOPS || owned.Hash != file.Sha256 || owned.Size != file.Size)
                throw new IOException("Standalone staging lacks signed ownership proof");
        }
    }

    /// <summary>
    /// Confirms that the live journal differs from the confirmed binding in nothing except a
    /// forward phase move.
    /// </summary>
    static void RequireSameStandalone(ModOverlayJournal actual, ModStandaloneBinding binding)
    {
        ValidateStandalone(binding);
        // The live phase may still equal the confirmed phase or have moved on to Restoring or
        // Inactive. For example, a binding confirmed while Active still matches a journal that is
        // now Restoring.
        if (!new[] { binding.Overlay.Phase, "Restoring", "Inactive" }.Contains(actual.Phase))
            throw new IOException("Standalone phase changed since confirmation");
        // The encode/decode round trip yields a separate copy whose phase is overwritten with the
        // confirmed one. The hash comparison therefore ignores phase and catches every other
        // change.
        var refreshed = Wire.DecodeMetadata<ModOverlayJournal>(Wire.Encode(actual));
        refreshed.Phase = binding.Overlay.Phase;
        if (Wire.Hash(Wire.Encode(refreshed)) != Wire.Hash(Wire.Encode(binding.Overlay)))
            throw new IOException("Standalone ownership changed since confirmation");
    }

    /// <summary>
    /// Prepares a restoration for each standalone binding in the plan. Every pin and prepared item
    /// goes into the caller's held set, so it stays locked until the caller disposes that set.
    /// </summary>
    List<PreparedOverlay> PrepareStandaloneWithdrawal(ModWithdrawalPlan plan, OverlayPins held)
    {
        var prepared = new List<PreparedOverlay>();
        foreach (var binding in plan.Standalone)
        {
            var manifest = ValidateStandalone(binding);
            RequireStandaloneStage(binding);
            var target = binding.Overlay.TargetRoot;
            // Ancestors are pinned before the target directory. The directory pin's identity must
            // still be the one confirmed in the binding, or the target was swapped.
            held.Add(NativeFiles.PinAncestors(target, false));
            if (held.Add(new DirectoryPin(target, false, false)).Identity != binding.TargetIdentity)
                throw new IOException("Standalone target was replaced");
            // The live ownership journal is keyed by PackageStaging.Key(target, packageId) plus
            // ".overlay".
            var current = state.Read<ModOverlayJournal>(PackageStaging.Key(target, manifest.Id) + ".overlay") ??
                          throw new IOException("Missing standalone ownership journal");
            RequireSameStandalone(current, binding);
            // The engine gets an empty key dictionary. Its checkpoint names are prefixed with
            // "Standalone:<packageId>:" so they can be told apart from group checkpoints.
            var transaction = new ModOverlayTransactions(stateRoot, binding.WorkRoot,
                new Dictionary<string, PublicKey>(), game,
                p => checkpoint?.Invoke("Standalone:" + manifest.Id + ":" + p));
            // The empty group ID matches the standalone check above. A null result adds nothing; a
            // non-null item is pinned through held before it is returned.
            var item = transaction.PrepareRestore(target, manifest.Id, true, "", binding.Overlay.Operation);
            if (item != null) prepared.Add(held.Add(item));
        }
        return prepared;
    }

    /// <summary>
    /// Throws if retirement rules block the operation, or if any validated withdrawal journal lists
    /// this operation among its standalone bindings.
    /// </summary>
    internal static void RequireUnsealedOperation(ProtectedLocalState state, string operation)
    {
        RequireNoRetirement(state, null, operation);
        foreach (var journal in state.ReadAll<ModWithdrawalJournal>(".modwithdraw"))
        {
            ValidateWithdrawal(journal);
            if (journal.Plan.Standalone.Any(b => b.Overlay.Operation == operation))
                throw new IOException("Standalone installation operation was explicitly withdrawn");
        }
    }

    /// <summary>
    /// Used by Child. It copies the ordinary construction and stores the scope that redirects gate
    /// and game acquisition.
    /// </summary>
    ModGroupTransactions(string stateRoot, IReadOnlyDictionary<string, PublicKey> keys, IGameGuard game, Action<string>? checkpoint, VersionScope? scope)
        : this(stateRoot, keys, game, checkpoint)
    {
        switchScope = scope;
    }

    /// <summary>
    /// With a scope, the path gate is borrowed from the scope that the outer version change opened,
    /// instead of opening a new OverlayGate.
    /// </summary>
    IDisposable AcquireGate(string path)
    {
        if (switchScope != null) return switchScope.Borrow(path);
        return new OverlayGate(path, null, null);
    }

    IDisposable AcquireGame()
    {
        // The game guard is borrowed from the scope under the state root, so nested children share
        // the outer switch's hold.
        if (switchScope != null) return switchScope.Borrow(stateRoot);
        return game.Acquire();
    }

    /// <summary>
    /// Each public entry point fixes only the transition kind. Kinds that reuse the previous
    /// snapshot take no snapshot parameter and pass null.
    /// </summary>
    public void ChangeVersion(StateStore registry, string switchId, string previousId, string candidateId, SignedDocument snapshot, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, snapshot, bindings, ContentTransitionKind.Version);

    public void MigrateVersion(StateStore registry, string switchId, string previousId, string candidateId, SignedDocument snapshot, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, snapshot, bindings, ContentTransitionKind.Migration);

    public void Relocate(StateStore registry, string switchId, string previousId, string candidateId, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, null, bindings, ContentTransitionKind.Relocation);

    public void ChangeSelection(StateStore registry, string switchId, string previousId, string candidateId, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, null, bindings, ContentTransitionKind.Selection);

    public void RelocateInstances(StateStore registry, string switchId, string previousId, string candidateId, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, null, bindings, ContentTransitionKind.InstanceRelocation);

    public void ChangeInstanceVersion(StateStore registry, string switchId, string previousId, string candidateId, SignedDocument snapshot, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, snapshot, bindings, ContentTransitionKind.InstanceVersion);

    public void ChangeInstanceSelection(StateStore registry, string switchId, string previousId, string candidateId, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, null, bindings, ContentTransitionKind.InstanceSelection);

    public void ChangeContentVersion(StateStore registry, string switchId, string previousId, string candidateId, SignedDocument snapshot, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, snapshot, bindings, ContentTransitionKind.ContentVersion);

    public void ChangeContentSelection(StateStore registry, string switchId, string previousId, string candidateId, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, null, bindings, ContentTransitionKind.ContentSelection);

    public void RelocateContentInstances(StateStore registry, string switchId, string previousId, string candidateId, IReadOnlyCollection<ModGroupBinding> bindings) =>
        ChangeVersionCore(registry, switchId, previousId, candidateId, null, bindings, ContentTransitionKind.ContentRelocation);

    void ChangeVersionCore(StateStore registry, string switchId, string previousId, string candidateId, SignedDocument? snapshot, IReadOnlyCollection<ModGroupBinding> bindings, ContentTransitionKind transitionKind)
    {
        // The policy turns the kind into flags that select snapshot source, binding style, layout
        // checks and journal schemas below.
        var policy = new ContentTransitionPolicy(transitionKind);
        var migration = policy.Migration;
        var relocation = policy.Relocation;
        var selection = policy.Selection;
        var instances = policy.Instances;
        var shared = policy.SharedContent;
        AdministrationRules.Hash(switchId);
        AdministrationRules.Hash(previousId);
        AdministrationRules.Hash(candidateId);
        // The candidate must be a new group ID. Reusing the previous ID would make the switch
        // overwrite the group it must be able to restore.
        if (previousId == candidateId)
            throw new IOException("Version change needs a fresh candidate group");
        // Snapshot and bindings are decoded afresh from their encodings, so later edits, such as
        // setting TargetIdentity, work on new objects.
        if (snapshot != null) snapshot = Wire.DecodeMetadata<SignedDocument>(Wire.Encode(snapshot));
        if (bindings == null || bindings.Count > ContentDependencyPlan.MaximumPackages)
            throw new InvalidDataException("Invalid candidate bindings");
        var requested = Wire.DecodeMetadata<List<ModGroupBinding>>(Wire.Encode(bindings));

        // The gate and ancestor pin on the state root are held for the whole method, covering
        // every journal read and write below.
        using var gate = new OverlayGate(stateRoot, null, null);
        using var rootPin = NativeFiles.PinAncestors(stateRoot, false);
        RequireNoRetirement(state, null, switchId);
        // Both the switch ID and the candidate group ID must never have been used, so recovery can
        // find an unambiguous record of each.
        if (state.Read<ModVersionChangeJournal>(switchId + ".modswitch") != null ||
            state.Read<ModGroupJournal>(candidateId + ".modgroup") != null)
            throw new IOException("Version change ID was already used");
        RequireNoGroupVersionChange(state, candidateId, null, default);
        var previous = state.Read<ModGroupJournal>(previousId + ".modgroup") ?? throw new IOException("Missing previous group");
        if (previous.GroupId != previousId || previous.Phase != "Active")
            throw new IOException("Previous group is not active");
        var previousPlan = Validate(previous);
        // Schema 5 groups need the shared-content kinds and schema 4 groups need the instance
        // kinds; any other kind is refused for them.
        if (previous.Schema == 5 && !shared)
            throw new IOException("Shared content changes require the shared version coordinator");
        if (previous.Schema == 4 && !instances)
            throw new IOException("Multi-target instance changes require their own coordinated transition");
        RequireNoGroupVersionChange(state, previousId, null, default);
        // Relocation and selection keep the previous signed snapshot and plan, and any supplied
        // snapshot is replaced. The revision history outputs are discarded.
        if (relocation | selection)
        {
            ReadRevisionHistory(out _, out _);
            snapshot = Wire.DecodeMetadata<SignedDocument>(Wire.Encode(previous.Snapshot));
        }
        if (snapshot == null)
            throw new InvalidDataException("Missing candidate snapshot");
        var candidatePlan = relocation | selection ? previousPlan : VerifyIncoming(snapshot, null);
        // Content-changing kinds need a strictly newer revision. For example, previous revision 7
        // with candidate 7 throws, while candidate 8 passes.
        if (!relocation && !selection && candidatePlan.Revision <= previousPlan.Revision)
            throw new IOException("Version change requires a newer signed revision");
        // Shared content always binds per instance. Instance kinds bind per instance only when
        // bindings were supplied; everything else uses Bind, told whether this is a selection.
        var candidateBindings = shared ? BindInstances(candidatePlan, requested, true)
            : instances && requested.Count != 0 ? BindInstances(candidatePlan, requested, false)
            : Bind(candidatePlan, requested, selection);
        MatchLayout(previous, previousPlan, candidateBindings, candidatePlan, !relocation, migration, instances);
        if (relocation)
        {
            if (instances) RequireLocalInstanceMove(previous, candidateBindings);
            else RequireLocalMove(previous, candidateBindings);
        }
        if (selection) RequireSelectionChange(previous, candidateBindings);
        var allBindings = previous.Packages.Concat(candidateBindings).ToList();
        // Targets are deduplicated case-insensitively, and progress reports one step per distinct
        // target checked for pending version changes.
        var targets = allBindings.Select(b => b.TargetRoot).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        VersionTargetsChecked = 0;
        ReportApplication("ValidateTargets", 0, targets.Length);
        foreach (var target in targets)
        {
            RequireNoVersionChange(state, target, null, true, default);
            ReportApplication("ValidateTargets", ++VersionTargetsChecked, targets.Length);
        }

        // The scope spans every old and new target root. Children created through Child borrow its
        // gates instead of acquiring their own.
        using var scope = new VersionScope(stateRoot, switchId, allBindings.Select(b => b.TargetRoot), game);
        using var pins = new OverlayPins();
        foreach (var binding in previous.Packages)
        {
            var confirmed = pins.Add(new ConfirmedModTarget(registry, binding.TargetRoot));
            // A default confirmed kind means DcsInstallation and any other means SavedGames, which
            // must equal the manifest's declared Target.
            var kind = confirmed.Kind == default ? "DcsInstallation" : "SavedGames";
            if (confirmed.Identity != binding.TargetIdentity || kind != previousPlan.Packages.ReadManifest(binding.PackageId).Target)
                throw new IOException("Previous confirmed target identity or kind changed");
        }
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var binding in candidateBindings)
        {
            var confirmed = pins.Add(new ConfirmedModTarget(registry, binding.TargetRoot));
            if ((confirmed.Kind == default ? "DcsInstallation" : "SavedGames") != candidatePlan.Packages.ReadManifest(binding.PackageId).Target)
                throw new IOException("Candidate confirmed target kind changed");
            // Candidate identities come from the confirmed target now pinned, not from the caller.
            // Only roots the previous group did not use are checked for reservations, once each.
            binding.TargetIdentity = confirmed.Identity;
            if (!previous.Packages.Any(p => p.TargetRoot.Equals(binding.TargetRoot, StringComparison.OrdinalIgnoreCase)) &&
                added.Add(binding.TargetRoot))
                RequireUnreserved(state, binding.TargetRoot, null);
        }
        // Any non-inactive overlay that belongs to another group, or to no group, and overlaps any
        // old or new target blocks the switch.
        if (state.ReadAll<ModOverlayJournal>(".overlay").Any(j =>
                j.Phase != "Inactive" && j.GroupId != previousId &&
                allBindings.Any(b => ContentClient.Overlaps(j.TargetRoot.Replace('\\', '/'), b.TargetRoot.Replace('\\', '/')))))
            throw new IOException("Another active overlay occupies a version target");

        var candidate = new ModGroupJournal
        {
            Schema = policy.CandidateSchema(candidateBindings.Count),
            GroupId = candidateId,
            Snapshot = snapshot,
            Packages = candidateBindings
        };
        // Relocation and selection keep trusting the previous group's keys. Other kinds use this
        // instance's keys, copied with an ordinal comparer.
        IReadOnlyDictionary<string, PublicKey> trusted = relocation | selection ? previous.Keys : keys;
        candidate.Keys = trusted.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        var change = new ModVersionChangeJournal
        {
            Schema = policy.JournalSchema(previous.Packages.Count, candidateBindings.Count),
            SwitchId = switchId,
            Previous = previous,
            Candidate = candidate
        };
        if (migration) RequireSeparateMigrationLocations(previous, previousPlan, candidateBindings, candidatePlan, pins);
        VerifyCandidateStaging(candidate, candidatePlan);

        // Each previous child must be Active. Every reused file it borrowed must still match the
        // identity, hash and size recorded at install.
        var baselines = new List<ModOverlayJournal>();
        ReportApplication("VerifyPrevious", 0, previous.Packages.Count);
        foreach (var binding in previous.Packages)
        {
            var child = ReadBoundChild(previous, binding, previousPlan);
            if (child.Phase != "Active")
                throw new IOException("Previous child is not fully active");
            var manifest = previousPlan.Packages.ReadManifest(binding.PackageId);
            foreach (var entry in child.Entries.Where(e => e.Reused))
            {
                var path = SafePaths.Resolve(SafePaths.Resolve(binding.TargetRoot, manifest.Root), entry.Path);
                using var ancestors = NativeFiles.PinAncestors(Path.GetDirectoryName(path), false);
                using var file = new OverlayFilePin(path, entry.Path, false, null);
                if (file.Evidence.Identity != entry.Installed.Identity || file.Evidence.Hash != entry.Installed.Hash ||
                    file.Evidence.Size != entry.Installed.Size)
                    throw new IOException("Borrowed baseline changed before version change");
            }
            baselines.Add(child);
            ReportApplication("VerifyPrevious", baselines.Count, previous.Packages.Count);
        }

        var returned = 0;
        ReportApplication("PrepareReturn", 0, previous.Packages.Count);
        // Restorations are prepared only to prove that each previous overlay can be returned.
        // Their pins are released at the end of this block, before anything is written.
        using (var prepared = new OverlayPins())
        {
            foreach (var binding in previous.Packages)
            {
                prepared.Add(Engine(binding, previous.Keys).PrepareRestore(binding.TargetRoot, binding.PackageId, true, previousId, binding.Operation) ??
                             throw new IOException("Previous overlay has no restoration proof"));
                ReportApplication("PrepareReturn", ++returned, previous.Packages.Count);
            }
        }

        // Baselines follow previous.Packages order, so index i names package i. Each reference
        // stores the package ID and the hash of the encoded journal, which must fit the metadata
        // limit.
        ReportApplication("ArchivePrevious", 0, baselines.Count);
        for (var i = 0; i < baselines.Count; i++)
        {
            var name = BaselineName(switchId, i);
            if (state.Read<ModOverlayJournal>(name) != null)
                throw new IOException("Baseline archive already exists");
            var encoded = Wire.Encode(baselines[i]);
            if (encoded.Length > ContentCapacity.MetadataBytes)
                throw new IOException("Baseline exceeds recovery limit");
            state.Write(name, baselines[i]);
            change.Baselines.Add(new ModBaselineReference { PackageId = previous.Packages[i].PackageId, Hash = Wire.Hash(encoded) });
            ReportApplication("ArchivePrevious", i + 1, baselines.Count);
        }
        // The switch journal and its baselines are saved before deactivation, so a crash from here
        // on leaves a record that recovery can roll back.
        SaveSwitch(change);
        checkpoint?.Invoke("SwitchPrepared");
        // The archived baselines are read back before the first destructive step; the result is
        // not kept here.
        ReadBaselines(change);
        // The previous group is deactivated through a child sharing the scope, and
        // PreviousReturned is saved before the candidate is touched.
        Child(scope, previous.Keys, "Previous").Deactivate(previousId);
        change.Phase = "PreviousReturned";
        SaveSwitch(change);
        checkpoint?.Invoke("PreviousReturned");
        if (relocation | selection) scope.AuthorizeRelocation(candidateId, snapshot, selection);
        // The candidate's schema chooses the activation: 5 for shared content instances, 4 for
        // instances, otherwise a single-target activation.
        if (candidate.Schema == 5)
            Child(scope, candidate.Keys, "Candidate").ActivateContentInstances(registry, candidateId, snapshot, candidateBindings);
        else if (candidate.Schema == 4)
            Child(scope, candidate.Keys, "Candidate").ActivateInstances(registry, candidateId, snapshot, candidateBindings);
        else
            Child(scope, candidate.Keys, "Candidate").Activate(registry, candidateId, snapshot, candidateBindings);
        checkpoint?.Invoke("CandidateReady");
        // Committed is written only after the candidate is active. Any earlier stop leaves a phase
        // that RecoverVersionChange rolls back.
        change.Phase = "Committed";
        SaveSwitch(change);
        checkpoint?.Invoke("SwitchCommitted");
    }

    /// <summary>
    /// Returns without change if no switch journal exists or it is already Committed or RolledBack.
    /// Schemas 11 to 14 go to RecoverDeltaSelection.
    /// </summary>
    public void RecoverVersionChange(StateStore registry, string switchId)
    {
        AdministrationRules.Hash(switchId);
        using var gate = new OverlayGate(stateRoot, null, null);
        using var rootPin = NativeFiles.PinAncestors(stateRoot, false);
        RequireNoRetirement(state, null, null);
        var change = state.Read<ModVersionChangeJournal>(switchId + ".modswitch");
        if (change == null) return;
        if (change.SwitchId != switchId)
            throw new IOException("Version change identity mismatch");
        ValidateSwitch(change);
        if (change.Phase == "Committed" || change.Phase == "RolledBack") return;
        if (change.Schema is 11 or 12 or 13 or 14)
        {
            RecoverDeltaSelection(registry, change);
            return;
        }
        // Pending file writes or removals on any old or new target stop recovery before the phase
        // changes.
        foreach (var binding in change.Previous.Packages.Concat(change.Candidate.Packages))
        {
            ContentMutationSafety.RequireNoPendingFiles(state, binding.TargetRoot);
            ContentMutationSafety.RequireNoPendingRemoval(state, binding.TargetRoot);
        }

        using var scope = new VersionScope(stateRoot, switchId,
            change.Previous.Packages.Concat(change.Candidate.Packages).Select(p => p.TargetRoot), game);
        var baselines = ReadBaselines(change);
        // RollingBack is saved first, so a repeated recovery after a crash continues the rollback
        // instead of finishing the switch.
        change.Phase = "RollingBack";
        SaveSwitch(change);
        checkpoint?.Invoke("SwitchRollingBack");
        // The candidate is deactivated only if its group journal was written, and only after it
        // proves equal to the recorded candidate.
        var candidate = state.Read<ModGroupJournal>(change.Candidate.GroupId + ".modgroup");
        if (candidate != null)
        {
            RequireSameGroup(candidate, change.Candidate);
            Child(scope, change.Candidate.Keys, "Candidate").Deactivate(candidate.GroupId);
        }
        var previous = state.Read<ModGroupJournal>(change.Previous.GroupId + ".modgroup") ?? throw new IOException("Missing previous group");
        RequireSameGroup(previous, change.Previous);
        // If the previous group is still Active, the crash came before its deactivation. Only the
        // restore evidence is proven, and nothing is rewritten.
        if (previous.Phase == "Active")
        {
            var plan = Validate(previous);
            using var held = new OverlayPins();
            foreach (var binding in previous.Packages)
            {
                if (ReadBoundChild(previous, binding, plan).Phase != "Active")
                    throw new IOException("Previous group commit is inconsistent");
                held.Add(Engine(binding, previous.Keys).PrepareRestore(binding.TargetRoot, binding.PackageId, true, previous.GroupId, binding.Operation) ??
                         throw new IOException("Missing previous active evidence"));
            }
        }
        else
        {
            // Otherwise the previous group is first driven to completion of its own recovery, and
            // it must end fully Inactive.
            Child(scope, previous.Keys, "Previous").Recover(previous.GroupId);
            previous = state.Read<ModGroupJournal>(previous.GroupId + ".modgroup");
            if (previous.Phase != "Inactive")
                throw new IOException("Previous group has not returned completely");
            for (var index = 0; index < previous.Packages.Count; index++)
            {
                var binding = previous.Packages[index];
                var journal = state.Read<ModOverlayJournal>(PackageStaging.Key(binding.TargetRoot, binding.PackageId) + ".overlay") ??
                              throw new IOException("Missing version ownership evidence");
                var successor = change.Candidate.Packages.SingleOrDefault(p =>
                    p.PackageId == binding.PackageId &&
                    PackageStaging.Key(p.TargetRoot, p.PackageId) == PackageStaging.Key(binding.TargetRoot, binding.PackageId));
                // Each ownership journal must be Inactive and owned either by the previous group
                // with the same operation, or by the candidate through a successor at the same
                // staging key and operation.
                if (journal.Phase != "Inactive" ||
                    (journal.GroupId != previous.GroupId || journal.Operation != binding.Operation) &&
                    (successor == null ||
                     PackageStaging.Key(successor.TargetRoot, successor.PackageId) != PackageStaging.Key(binding.TargetRoot, binding.PackageId) ||
                     journal.GroupId != change.Candidate.GroupId || journal.Operation != successor.Operation))
                    throw new IOException("Unexpected version ownership record");
            }
            // The archived baselines are written back as Inactive at their staging keys, in
            // archive order. The previous group is then reactivated from them.
            for (var index = 0; index < previous.Packages.Count; index++)
            {
                var binding = previous.Packages[index];
                var baseline = baselines[index];
                baseline.Phase = "Inactive";
                state.Write(PackageStaging.Key(binding.TargetRoot, binding.PackageId) + ".overlay", baseline);
                checkpoint?.Invoke("BaselineRestored:" + binding.PackageId);
            }
            Child(scope, previous.Keys, "Previous").Reactivate(registry, previous.GroupId);
        }
        change.Phase = "RolledBack";
        SaveSwitch(change);
        checkpoint?.Invoke("SwitchRolledBack");
    }

    /// <summary>
    /// Children share this instance's state root, game guard, scope and progress sink. Their
    /// checkpoint names are prefixed with the label and a colon.
    /// </summary>
    ModGroupTransactions Child(VersionScope scope, IReadOnlyDictionary<string, PublicKey> trusted, string label) =>
        new(stateRoot, trusted, game, p => checkpoint?.Invoke(label + ":" + p), scope)
        {
            ApplicationProgress = ApplicationProgress
        };
}
