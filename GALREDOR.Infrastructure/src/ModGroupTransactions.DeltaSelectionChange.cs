/*
 * Switches an active mod group to a new selection incrementally. Only packages that differ are
 * removed or installed; instances present in both selections stay in place and are handed to the
 * new group. ChangeContentSelectionDelta builds a ModVersionChangeJournal and checks it with
 * ValidateDeltaSelection. It prepares every restore and activation, archives the old overlay
 * records as baselines, and then saves the journal before each phase, so RecoverDeltaSelection can
 * reverse an interrupted switch from those archives. The checkpoint callback fires after each
 * saved step, and after commit RebindSelectionVerification moves the content verification cache
 * onto the new group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// The whole switch runs under one overlay gate and one version scope. Validation and
    /// preparation finish before the journal is first saved at the DeltaPrepared checkpoint. File
    /// changes then happen in this order: removals, retained reassignment, additions. Each phase is
    /// recorded so recovery can tell how far the switch got.
    /// </summary>
    internal void ChangeContentSelectionDelta(StateStore registry, string switchId, string previousId, string candidateId, IReadOnlyCollection<ModGroupBinding> bindings, SignedDocument? snapshot = null)
    {
        // Each of the three ids goes through AdministrationRules.Hash before any of them is used
        // to form a state key.
        AdministrationRules.Hash(switchId); AdministrationRules.Hash(previousId); AdministrationRules.Hash(candidateId);
        using var irreversibleGate = new OverlayGate(stateRoot);
        using var localPath = NativeFiles.PinAncestors(stateRoot);
        RequireNoRetirement(state, null, switchId);
        // A switch id or candidate group id that already has a journal is rejected, so a repeated
        // call cannot overwrite a journal that recovery may still need.
        if (state.Read<ModVersionChangeJournal>(switchId + ".modswitch") is not null || state.Read<ModGroupJournal>(candidateId + ".modgroup") is not null) throw new IOException("Selection change identity already used");
        RequireNoGroupVersionChange(state, previousId);
        RequireNoGroupVersionChange(state, candidateId);
        ReadRevisionHistory(out var historyCheckpoint, out _);
        var previous = state.Read<ModGroupJournal>(previousId + ".modgroup") ?? throw new IOException("Missing selection baseline");
        var oldPlan = Validate(previous);
        // Without a new snapshot the candidate reuses the previous plan, so plan and oldPlan are
        // the same and snapshotChanged below is false.
        var plan = snapshot is null ? oldPlan : VerifyIncoming(snapshot, candidateId);
        if (previous.GroupId != previousId || previous.Phase != "Active") throw new IOException("Selection baseline is not active");
        // The caller's bindings are round-tripped through the wire encoding, so BindInstances
        // works on decoded values in the form the journal stores.
        var requested = Wire.DecodeMetadata<List<ModGroupBinding>>(Wire.Encode(bindings));
        var packages = BindInstances(plan, requested, true);
        var snapshotChanged = plan.SnapshotHash != oldPlan.SnapshotHash;
        // Keys are taken from the current key set only when the snapshot changes.
        // ValidateDeltaSelection still requires both key sets to encode identically.
        var candidate = new ModGroupJournal { Schema = 5, GroupId = candidateId, Snapshot = snapshot ?? previous.Snapshot, Keys = snapshotChanged
            ? keys.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) : previous.Keys, Packages = packages };
        var missionSetChange = IsMissionSetChange(previous, oldPlan, plan, packages);
        // The schema records the kind of change: 13 for a new snapshot that only extends missions,
        // 14 for a mission set change, otherwise 11. For example, a plain mod swap under the same
        // snapshot gives 11, which becomes 12 below if any added instance is a replay.
        var journal = new ModVersionChangeJournal { Schema = snapshotChanged && IsMissionExtension(previous, oldPlan, plan, packages) ? 13
            : missionSetChange ? 14 : 11, SwitchId = switchId, Previous = previous, Candidate = candidate };
        // An added instance whose overlay record is Inactive with the same operation was held by
        // this group before. It is reactivated from that record instead of installed fresh,
        // provided its signed binding encodes exactly as the retained selection does.
        foreach (var binding in DeltaAdded(journal))
        {
            var proof = state.Read<ModOverlayJournal>(InstanceKey(binding) + ".overlay");
            if (proof is null || proof.Phase != "Inactive" || proof.Operation != binding.Operation) continue;
            var selected = FindRetainedSelection(plan, binding.TargetRoot, binding.PackageId, true);
            if (selected is null || Wire.Hash(Wire.Encode(selected)) != Wire.Hash(Wire.Encode(binding))) throw new IOException("Returned selection provenance changed");
            (journal.Replays ??= new()).Add(new ModRetainedReplay { Overlay = proof });
        }
        if (journal.Schema == 11 && journal.ReplayEntries.Count > 0) journal.Schema = 12;
        // One placeholder baseline per previous package, in the same order, is needed now because
        // validation checks both the count and the order. The real hashes are filled in once the
        // archives are written.
        journal.Baselines = previous.Packages.Select(b => new ModBaselineReference { PackageId = b.PackageId, Hash = new string('0', 64) }).ToList();
        ValidateDeltaSelection(journal);
        // Roots are compared case-insensitively, so paths that differ only in letter case count as
        // one owner root.
        var ownerRoots = previous.Packages.Concat(packages).Select(b => b.TargetRoot).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var root in ownerRoots) RequireNoVersionChange(state, root, null, true);
        using var version = new VersionScope(stateRoot, switchId, ownerRoots, game);
        using var pins = new OverlayPins();
        // Each instance is confirmed once even when it appears in both selections. A binding whose
        // operation existed before is checked against the old plan's manifest; otherwise it is
        // checked against the new plan's manifest.
        var allBindings = previous.Packages.Concat(packages).GroupBy(InstanceKey).Select(g => g.First());
        foreach (var binding in allBindings)
        {
            var live = pins.Add(new ConfirmedModTarget(registry, binding.TargetRoot));
            var p = previous.Packages.Any(old => old.Operation == binding.Operation) ? oldPlan : plan;
            if (live.Identity != binding.TargetIdentity || (live.Kind == DcsPathKind.Installation ? "DcsInstallation" : "SavedGames") != p.Packages.ReadManifest(binding.PackageId).Target) throw new IOException("Selection target changed");
        }
        // A non-inactive overlay on any of these roots that belongs to a group other than the
        // previous one blocks the switch.
        if (state.ReadAll<ModOverlayJournal>(".overlay").Any(o => o.Phase != "Inactive" && o.GroupId != previousId && ownerRoots.Contains(o.TargetRoot, StringComparer.OrdinalIgnoreCase))) throw new IOException("Unrelated overlay occupies selection target");
        var retained = DeltaRetained(journal);
        var removed = DeltaRemoved(journal);
        var added = DeltaAdded(journal);
        // Replayed instances are left out of staging verification because they reuse their
        // recorded overlay rather than a staged package.
        VerifyCandidateStaging(new ModGroupJournal { Packages = added
            .Where(b => !journal.ReplayEntries.Any(r => r.Overlay.Operation == b.Operation)).ToList() }, plan);
        // The previous group's current overlay records become the baselines that recovery restores
        // to, so every one of them must be Active.
        var baselines = previous.Packages.Select(b => ReadBoundChild(previous, b, oldPlan)).ToList();
        if (baselines.Any(c => c.Phase != "Active")) throw new IOException("Incomplete selection baseline");
        var rollbacks = new List<PreparedOverlay>();
        // Removals are prepared here, and later applied, in reverse of the previous package order.
        foreach (var binding in removed.AsEnumerable().Reverse())
            rollbacks.Add(pins.Add(Engine(binding, previous.Keys).PrepareRestore(binding.TargetRoot, binding.PackageId, true, previousId, binding.Operation)
                ?? throw new IOException("Missing mod return proof")));
        var applications = new List<PreparedOverlay>();
        var totalFiles = added.Sum(b => plan.Packages.ReadManifest(b.PackageId).Files.Count);
        var preparedFiles = 0;
        ReportApplication("DeltaPrepareFileChecks", 0, totalFiles);
        foreach (var binding in added)
        {
            // filesBeforeChild is captured per iteration so each callback reports progress across
            // the whole addition. For example, with added packages of 3 and 5 files, totalFiles is
            // 8, and the second package reporting done = 2 shows 5 of 8.
            var filesBeforeChild = preparedFiles;
            Action<int, int> reportChecks = (done, _) => ReportApplication("DeltaPrepareFileChecks", filesBeforeChild + done, totalFiles);
            Action<int, int> reportApplication = (done, _) => ReportApplication("InstallFileEntries", filesBeforeChild + done, totalFiles);
            var replay = journal.ReplayEntries.SingleOrDefault(r => r.Overlay.Operation == binding.Operation);
            applications.Add(pins.Add(replay is null ? Engine(binding, previous.Keys).PrepareActivation(binding.TargetRoot, binding.Operation,
                plan.ReadPackageDocument(binding.PackageId), plan.Packages.ReadManifest(binding.PackageId).Target, binding.TargetIdentity,
                candidateId, true, reportChecks, reportApplication)
                : Engine(binding, previous.Keys).PrepareReactivation(binding.TargetRoot, binding.PackageId, replay.Overlay.GroupId,
                    binding.Operation, candidateId, reportChecks, reportApplication, false)));
            preparedFiles += plan.Packages.ReadManifest(binding.PackageId).Files.Count;
        }
        // Archive names come from the switch id and index, so archive order matches
        // journal.Baselines. An archive that already exists means the switch id is being reused.
        for (var i = 0; i < baselines.Count; i++)
        {
            var name = BaselineName(switchId, i);
            if (state.Read<ModOverlayJournal>(name) is not null) throw new IOException("Selection baseline archive already exists");
            state.Write(name, baselines[i]); journal.Baselines[i].Hash = Wire.Hash(Wire.Encode(baselines[i]));
        }
        // From here on the journal and its baseline archives are stored, so a later failure leaves
        // enough for RecoverDeltaSelection to roll back.
        SaveSwitch(journal); checkpoint?.Invoke("DeltaPrepared");
        ReadBaselines(journal);
        var previousInactive = Wire.DecodeMetadata<ModGroupJournal>(Wire.Encode(previous));
        // The previous group is marked Restoring before any file is removed. This is done on a
        // decoded copy, so previous keeps its Active encoding, which RebindSelectionVerification
        // later compares with the cache.
        previousInactive.Phase = "Restoring"; Save(previousInactive);
        ReportApplication("ReturnPrevious", 0, rollbacks.Count);
        for (var i = 0; i < rollbacks.Count; i++)
        {
            rollbacks[i].Apply(); ReportApplication("ReturnPrevious", i + 1, rollbacks.Count);
            checkpoint?.Invoke("DeltaRemoved:" + i);
        }
        journal.Phase = "PreviousReturned"; SaveSwitch(journal);
        checkpoint?.Invoke("DeltaReturned");
        // The candidate is saved only after all removals, still in the Activating phase that
        // validation required.
        Save(candidate);
        for (var i = 0; i < retained.Count; i++)
        {
            var binding = retained[i];
            var child = ReadBoundChild(previous, binding, oldPlan);
            // Retained overlays are not touched on disk. Only their owning group changes to the
            // candidate.
            child.GroupId = candidateId; state.Write(InstanceKey(binding) + ".overlay", child);
            checkpoint?.Invoke("DeltaRetained:" + i);
        }
        ReportApplication("InstallFileEntries", 0, totalFiles);
        for (var i = 0; i < applications.Count; i++)
        {
            applications[i].Apply(); checkpoint?.Invoke("DeltaAdded:" + i);
        }
        // The previous group becomes Inactive and the candidate Active only after every addition
        // has applied. The journal is marked Committed after both.
        previousInactive.Phase = "Inactive"; Save(previousInactive);
        var activeCandidate = Wire.DecodeMetadata<ModGroupJournal>(Wire.Encode(candidate));
        activeCandidate.Phase = "Active"; activeCandidate.ActivationCompleted = true; Save(activeCandidate);
        checkpoint?.Invoke("DeltaActive");
        journal.Phase = "Committed"; SaveSwitch(journal);
        RebindSelectionVerification(previous, activeCandidate);
        checkpoint?.Invoke("DeltaCommitted");
    }

    /// <summary>
    /// Checks that a change journal is consistent. It requires an allowed schema and phase, an
    /// Active previous group, an Activating candidate with a different id, and one baseline per
    /// previous package. Schemas 11 and 12 must keep the snapshot identical. Schemas 13 and 14 may
    /// change it but must pass the mission extension or mission set rule.
    /// </summary>
    private static void ValidateDeltaSelection(ModVersionChangeJournal j)
    {
        AdministrationRules.Hash(j.SwitchId);
        var oldPlan = Validate(j.Previous); var candidatePlan = Validate(j.Candidate);
        if ((j.Schema != 11 && j.Schema != 12 && j.Schema != 13 && j.Schema != 14)
            || j.Previous.Schema != 5 || j.Candidate.Schema != 5
            || j.Previous.Phase != "Active" || j.Candidate.Phase != "Activating"
            || j.Previous.GroupId == j.Candidate.GroupId
            || !new[] { "Prepared", "PreviousReturned", "RollingBack", "Committed", "RolledBack" }.Contains(j.Phase)
            || (j.Schema != 13 && j.Schema != 14
                && Wire.Hash(Wire.Encode(j.Previous.Snapshot)) != Wire.Hash(Wire.Encode(j.Candidate.Snapshot)))
            || Wire.Hash(Wire.Encode(j.Previous.Keys)) != Wire.Hash(Wire.Encode(j.Candidate.Keys))
            || j.Baselines is null || j.Baselines.Count != j.Previous.Packages.Count) throw new IOException("Invalid incremental selection evidence");
        ValidateReplays(j, oldPlan);
        if (j.Schema != 14) RequireSelectionChange(j.Previous, j.Candidate.Packages);
        if (j.Schema == 14 && !IsMissionSetChange(j.Previous, oldPlan, candidatePlan, j.Candidate.Packages))
            throw new IOException("Incremental mission removal must retain every remaining signed definition and target");
        if (j.Schema == 13 && !IsMissionExtension(j.Previous, oldPlan, candidatePlan, j.Candidate.Packages))
            throw new IOException("Incremental catalog update must only add new missions and retain existing definitions and instances");
        MatchInstanceLayout(j.Previous, oldPlan, j.Candidate.Packages, candidatePlan, false, true);
        // For schemas 11 and 12 the snapshot is identical, so the old plan's manifests also
        // describe added packages. Each removed or added package must be of type Mod.
        foreach (var binding in j.Schema == 13 || j.Schema == 14
            ? Enumerable.Empty<ModGroupBinding>() : DeltaRemoved(j).Concat(DeltaAdded(j)))
            if (oldPlan.Packages.ReadManifest(binding.PackageId).Type != "Mod")
                throw new IOException("Incremental selection only changes mods");
        // An instance key present in both selections must encode identically, so a retained
        // instance cannot change its settings during a delta switch.
        foreach (var binding in j.Candidate.Packages)
        {
            var old = j.Previous.Packages.SingleOrDefault(p => InstanceKey(p) == InstanceKey(binding));
            if (old is not null && Wire.Hash(Wire.Encode(old)) != Wire.Hash(Wire.Encode(binding))) throw new IOException("Retained selection instance must stay exact");
        }
        for (var i = 0; i < j.Baselines.Count; i++)
        {
            AdministrationRules.Hash(j.Baselines[i].Hash);
            if (j.Baselines[i].PackageId != j.Previous.Packages[i].PackageId) throw new IOException("Selection baseline order differs");
        }
    }

    /// <summary>
    /// Reverses an interrupted delta switch and returns to the previous group. After the checks,
    /// the journal moves to RollingBack and added instances are reversed in reverse order. Removed
    /// instances are then reinstated and retained overlays rewritten from the baseline archives.
    /// Last, the previous group is made Active again.
    /// </summary>
    private void RecoverDeltaSelection(StateStore registry, ModVersionChangeJournal j)
    {
        var roots = j.Previous.Packages.Concat(j.Candidate.Packages).Select(b => b.TargetRoot).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var root in roots) { ContentMutationSafety.RequireNoPendingFiles(state, root); ContentMutationSafety.RequireNoPendingRemoval(state, root); }
        using var version = new VersionScope(stateRoot, j.SwitchId, roots, game);
        using var pins = new OverlayPins();
        var baselines = ReadBaselines(j);
        var oldPlan = Validate(j.Previous); var candidatePlan = Validate(j.Candidate);
        var previous = state.Read<ModGroupJournal>(j.Previous.GroupId + ".modgroup") ?? throw new IOException("Missing selection return group");
        RequireSameGroup(previous, j.Previous);
        var candidate = state.Read<ModGroupJournal>(j.Candidate.GroupId + ".modgroup");
        if (candidate is not null) RequireSameGroup(candidate, j.Candidate);
        var retained = DeltaRetained(j);
        var removed = DeltaRemoved(j);
        var added = DeltaAdded(j);
        foreach (var binding in previous.Packages.Concat(added))
            if (pins.Add(new ConfirmedModTarget(registry, binding.TargetRoot)).Identity != binding.TargetIdentity)
                throw new IOException("Selection recovery target changed");
        foreach (var binding in retained)
        {
            // A retained overlay may already carry the candidate group id if the switch passed
            // that step. It is compared with its baseline after its owner is reset to the previous
            // group.
            var child = state.Read<ModOverlayJournal>(InstanceKey(binding) + ".overlay") ?? throw new IOException("Missing retained selection instance");
            if (child.GroupId != j.Previous.GroupId && child.GroupId != j.Candidate.GroupId) throw new IOException("Retained selection owner differs");
            child.GroupId = j.Previous.GroupId;
            var asset = baselines[j.Previous.Packages.FindIndex(p => p.Operation == binding.Operation)];
            if (Wire.Hash(Wire.Encode(child)) != Wire.Hash(Wire.Encode(asset))) throw new IOException("Retained selection proof changed");
        }
        j.Phase = "RollingBack"; SaveSwitch(j); checkpoint?.Invoke("DeltaRollingBack");
        foreach (var binding in added.AsEnumerable().Reverse())
        {
            var child = state.Read<ModOverlayJournal>(InstanceKey(binding) + ".overlay");
            var proof = j.ReplayEntries.SingleOrDefault(r => r.Overlay.Operation == binding.Operation);
            // A replayed instance whose record still equals its proof was either never reactivated
            // or already returned, so nothing is done for it.
            if (proof is not null && child is not null && Wire.Hash(Wire.Encode(child)) == Wire.Hash(Wire.Encode(proof.Overlay))) continue;
            // No record and no proof means the instance was never activated. A missing record for
            // a replay is an error, because its proof record existed before the switch.
            if (child is null)
            {
                if (proof is not null) throw new IOException("Missing returned replay evidence");
                continue;
            }
            ValidateBoundChild(child, j.Candidate, binding, candidatePlan);
            // Only records that are not Inactive have files to remove.
            if (child.Phase != "Inactive")
            {
                using var rollback = Engine(binding, j.Candidate.Keys).PrepareRestore(binding.TargetRoot, binding.PackageId, true, j.Candidate.GroupId, binding.Operation);
                if (rollback is not null) rollback.Apply();
            }
            // After removal, the record must match its proof apart from the group id. The proof
            // record is then written back, returning the instance to its state before the switch.
            if (proof is not null)
            {
                child = state.Read<ModOverlayJournal>(InstanceKey(binding) + ".overlay")!;
                child.GroupId = proof.Overlay.GroupId;
                if (Wire.Hash(Wire.Encode(child)) != Wire.Hash(Wire.Encode(proof.Overlay))) throw new IOException("Returned replay differs from baseline");
                state.Write(InstanceKey(binding) + ".overlay", proof.Overlay); checkpoint?.Invoke("DeltaReplayReturned:" + binding.PackageId);
            }
        }
        foreach (var binding in removed)
        {
            var child = ReadBoundChild(j.Previous, binding, oldPlan);
            var asset = baselines[j.Previous.Packages.FindIndex(p => p.Operation == binding.Operation)];
            // The current record, taken as Active, must match the archive, because the archives
            // were written while every previous instance was Active.
            var expected = Wire.DecodeMetadata<ModOverlayJournal>(Wire.Encode(child)); expected.Phase = "Active";
            if (Wire.Hash(Wire.Encode(expected)) != Wire.Hash(Wire.Encode(asset))) throw new IOException("Removed selection baseline changed");
            // A removed instance that is no longer Active is restored and then reactivated under
            // the previous group.
            if (child.Phase != "Active")
            {
                using (var rollback = Engine(binding, j.Previous.Keys).PrepareRestore(binding.TargetRoot, binding.PackageId, true, j.Previous.GroupId, binding.Operation))
                {
                    if (rollback is not null) rollback.Apply();
                }
                using (var rollforward = Engine(binding, j.Previous.Keys).PrepareReactivation(binding.TargetRoot, binding.PackageId, j.Previous.GroupId, binding.Operation, null, null, null,
                    j.Schema == 14))
                {
                    rollforward.Apply();
                }
                checkpoint?.Invoke("DeltaReplayed:" + binding.PackageId);
            }
        }
        // Retained overlays get their archived records back, which also resets their owner to the
        // previous group.
        foreach (var binding in retained) state.Write(InstanceKey(binding) + ".overlay", baselines[j.Previous.Packages.FindIndex(p => p.Operation == binding.Operation)]);
        if (candidate is not null) { candidate.Phase = "Inactive"; Save(candidate); }
        previous.Phase = "Active"; previous.ActivationCompleted = true; Save(previous);
        j.Phase = "RolledBack"; SaveSwitch(j); checkpoint?.Invoke("DeltaRolledBack");
    }

    /// <summary>
    /// Moves the content verification cache to the new group, but only if the cache was bound to
    /// exactly the previous group. IO, access and cryptographic errors are swallowed and leave the
    /// cache as it was, since the switch has already committed by then.
    /// </summary>
    private void RebindSelectionVerification(ModGroupJournal previous, ModGroupJournal current)
    {
        try
        {
            var cache = state.Read<ContentVerificationCache.Receipt>("content-verification.cache");
            if (cache is null || cache.Schema != 1 || cache.Context != Wire.Hash(Wire.Encode(previous))) return;
            cache.Context = Wire.Hash(Wire.Encode(current)); state.Write("content-verification.cache", cache);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { }
    }
}
