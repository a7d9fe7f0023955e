/*
 * Handles three jobs for mod groups: withdrawing abandoned content preparations, replaying a
 * retained group, and keeping missing-content repair receipts. InspectPreparations builds a
 * ContentPreparationReview from the sync queues' pending stages, and ValidatePreparations checks
 * its shape against the confirmed withdrawal targets. AddPreparationFinalization then puts its
 * records, stage directories and files into a finalization plan. ReconcilePreparationWithdrawal
 * rewrites queues that stay live, using QueueAfterWithdrawal. Reactivate locks every target,
 * prepares every package and only then applies them, saving the group phase and calling checkpoint
 * around the applies. The repair helpers read, validate, archive and derive post-repair records
 * from the `.modrepair` receipts kept under stateRoot.
 */
using GALREDOR.Core;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Returns null when there are no queues. Otherwise it collects each pending stage once and
    /// skips any stage still claimed by a group, version-change or overlay journal, or having no
    /// `.stage` evidence. The remaining evidence is checked against the signed manifest, and the
    /// stage directory, target and existing files are pinned while inspection runs.
    /// </summary>
    private ContentPreparationReview? InspectPreparations(
        List<ContentQueueReview> queues,
        List<ModGroupJournal> groups,
        List<ModVersionChangeJournal> versions,
        bool verifyFiles = true)
    {
        if (queues.Count == 0) return null;
        var review = new ContentPreparationReview { Queues = queues };
        // Operations named by group packages, by both the previous and candidate packages of
        // version changes, and by overlay journals belong to live records, so their stages are not
        // treated as abandoned.
        var pins = new HashSet<string>(groups.SelectMany(g => g.Packages).Select(b => b.Operation).Concat(versions.SelectMany(v => v.Previous.Packages.Concat(v.Candidate.Packages)).Select(b => b.Operation)).Concat(state.ReadAll<ModOverlayJournal>(".overlay").Select(o => o.Operation)), StringComparer.Ordinal);
        // Maps each operation to the hash of its encoded binding. The same operation in two queues
        // must carry an identical binding: the repeat is skipped, and a differing one throws.
        var seen = new Dictionary<string, string>(StringComparer.Ordinal);
        // Pins taken here are held until the method returns and are released by the using
        // declaration.
        using var claims = new OverlayPins();
        foreach (var q in queues)
        {
            if (q.Queue.Pending is null) continue;
            var content = VerifiedContentPlan.Verify(q.Queue.Accepted, q.Queue.Keys);
            foreach (var stageInSyncQueue in q.Queue.Pending.Stages)
            {
                var binding = stageInSyncQueue.Binding;
                var identity = Wire.Hash(Wire.Encode(binding));
                if (seen.TryGetValue(binding.Operation, out var old))
                {
                    if (old != identity) throw new IOException("Conflicting preparation identity");
                    continue;
                }
                seen.Add(binding.Operation, identity);
                if (pins.Contains(binding.Operation)) continue;
                var evidence = ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateRoot, binding.Operation + ".stage", claims);
                if (evidence is null) continue;
                var manifest = content.Packages.ReadManifest(binding.PackageId);
                // Evidence must name the bound package, carry the manifest's version and sit at
                // exactly WorkRoot/Operation/new. It may list no more files than the manifest,
                // with no duplicates ignoring case. For example, three manifest files against four
                // listed evidence files throws.
                if (!evidence.InstalledByOPS || evidence.PackageId != binding.PackageId ||
                    evidence.Version != manifest.Version ||
                    evidence.TargetPath != SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/new") ||
                    evidence.Files is null || evidence.Files.Count > manifest.Files.Count ||
                    evidence.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != evidence.Files.Count)
                    throw new IOException("Abandoned preparation does not match its signed intent");
                claims.Add(NativeFiles.PinAncestors(evidence.TargetPath, false));
                // The recorded target root and stage directory identities must still match what is
                // found on disk, so a swapped directory is rejected.
                if (claims.Add(new DirectoryPin(binding.TargetRoot, false, false)).Identity != binding.TargetIdentity ||
                    claims.Add(new DirectoryPin(evidence.TargetPath, false, false)).Identity != evidence.RootIdentity)
                    throw new IOException("Preparation target or stage was replaced");
                foreach (var file in evidence.Files)
                {
                    var entry = manifest.Files.SingleOrDefault(f => f.Path == file.Path);
                    // A prepared file may be smaller than its manifest entry, since staging can
                    // stop part way, but never larger. For example, entry size 100 allows 40 and
                    // rejects 120.
                    if (!file.InstalledByOPS || entry is null || file.Size < 0 || file.Size > entry.Size)
                        throw new IOException("Unowned or excessive preparation file");
                    var path = SafePaths.Resolve(evidence.TargetPath, file.Path);
                    // Files that no longer exist are accepted. Only existing ones are pinned, and
                    // only when verifyFiles is set.
                    if (verifyFiles && (File.Exists(path) || Directory.Exists(path))) claims.Add(new OwnedFilePin(path, file));
                }
                review.Stages.Add(new ContentStageReview { Binding = binding, Evidence = evidence });
            }
        }
        return review;
    }

    /// <summary>
    /// Checks the review shape: between one and MaximumPackages queues with unique names, and at
    /// most MaximumPackages stages. Every pending stage must target a confirmed root with the same
    /// identity. Every stage must match a pending binding by encoded hash.
    /// </summary>
    private static void ValidatePreparations(
        ContentPreparationReview p,
        List<ContentReviewTarget> targets)
    {
        if (p.Queues is null || p.Stages is null || p.Queues.Count == 0 ||
            p.Queues.Count > ContentDependencyPlan.MaximumPackages ||
            p.Stages.Count > ContentDependencyPlan.MaximumPackages ||
            p.Queues.Select(q => q.Name).Distinct(StringComparer.Ordinal).Count() != p.Queues.Count)
            throw new IOException("Invalid preparation review");
        foreach (var q in p.Queues)
        {
            ValidateQueueReview(q);
            if (q.Queue.Pending is not null && q.Queue.Pending.Stages.Any(s =>
                    !targets.Any(t => t.Path == s.Binding.TargetRoot &&
                        t.Identity == s.Binding.TargetIdentity)))
                throw new IOException("Preparation exceeds confirmed withdrawal targets");
        }
        foreach (var stage in p.Stages)
        {
            var binding = stage.Binding;
            if (binding is null || stage.Evidence is null ||
                !p.Queues.Any(q => q.Queue.Pending is not null &&
                    q.Queue.Pending.Stages.Any(s => Wire.Hash(Wire.Encode(s.Binding)) ==
                        Wire.Hash(Wire.Encode(binding)))))
                throw new IOException("Unbound preparation cleanup");
        }
    }

    /// <summary>
    /// Before anything is added, each queue and stage record is re-read and must equal the reviewed
    /// copy, so records changed after review abort the plan.
    /// </summary>
    private void AddPreparationFinalization(
        ContentFinalizationPlan plan, ContentWithdrawalPlan review)
    {
        if (review.Preparations is null) return;
        foreach (var q in review.Preparations.Queues)
        {
            using (var claims = new OverlayPins())
                RequireContentEqual(
                    ReadOnlyFilePin.ReadOwned<ModSyncState>(stateRoot, q.Name, claims), q.Queue);
            // Live queues are kept and rewritten by ReconcilePreparationWithdrawal, so only queues
            // that are not live are finalized as records.
            if (!LiveQueue(q.Name)) AddFinalizationRecord(plan, q.Name);
        }
        foreach (var s in review.Preparations.Stages)
        {
            var e = s.Evidence;
            using (var claims = new OverlayPins())
                RequireContentEqual(ReadOnlyFilePin.ReadOwned<PackageEvidence>(
                    stateRoot, s.Binding.Operation + ".stage", claims), e);
            // The stage directory, each file the evidence lists and the `.stage` record are queued
            // for removal under their recorded identities.
            AddFinalizationDirectory(plan, e.TargetPath, e.RootIdentity);
            foreach (var f in e.Files)
                AddFinalizationFile(plan, SafePaths.Resolve(e.TargetPath, f.Path), f);
            AddFinalizationRecord(plan, s.Binding.Operation + ".stage");
        }
    }

    /// <summary>
    /// Works on a copy made by encoding and decoding, so before.Queue stays as reviewed. The result
    /// always has Pending cleared. ActiveGroup is cleared only when that group is retired by this
    /// plan or by a completed retirement journal; otherwise this throws.
    /// </summary>
    private ModSyncState QueueAfterWithdrawal(
        ContentQueueReview before, ContentFinalizationPlan plan)
    {
        var next = Wire.DecodeMetadata<ModSyncState>(Wire.Encode(before.Queue));
        if (next.ActiveGroup != "")
        {
            if (!plan.ModRetirement.Groups.Contains(next.ActiveGroup) &&
                !state.ReadAll<ModRetirementJournal>(".modretire").Any(r =>
                    { ValidateRetirement(r); return r.Phase == "Completed" &&
                        r.Groups.Contains(next.ActiveGroup); }))
                throw new IOException("Live preparation queue still references an unretired group");
            next.ActiveGroup = "";
        }
        next.Pending = null;
        // Schema 2 is passed to ValidateState as a flag.
        ModSynchronization.ValidateState(next, next.Schema == 2);
        return next;
    }

    /// <summary>
    /// For each live queue it computes the withdrawn form. A queue already in that form is skipped,
    /// so rerunning after an interruption succeeds. Otherwise the stored queue must still equal the
    /// reviewed one. With apply false it only checks; requireCompleted turns any remaining rewrite
    /// into an error.
    /// </summary>
    private void ReconcilePreparationWithdrawal(
        ContentWithdrawalPlan review, ContentFinalizationPlan plan, bool apply,
        bool requireCompleted = false)
    {
        if (review.Preparations is null) return;
        foreach (var q in review.Preparations.Queues.Where(q => LiveQueue(q.Name)))
        {
            ModSyncState current;
            using (var claims = new OverlayPins())
                current = ReadOnlyFilePin.ReadOwned<ModSyncState>(stateRoot, q.Name, claims) ??
                    throw new IOException("Missing bound preparation queue");
            var next = QueueAfterWithdrawal(q, plan);
            if (Wire.Hash(Wire.Encode(current)) == Wire.Hash(Wire.Encode(next))) continue;
            if (requireCompleted || Wire.Hash(Wire.Encode(current)) !=
                Wire.Hash(Wire.Encode(q.Queue)))
                throw new IOException("Preparation queue changed during withdrawal");
            // Each queue write is followed by its own checkpoint, so progress is recorded per
            // queue.
            if (apply) { state.Write(q.Name, next); checkpoint?.Invoke("ContentPreparationQueue:" + q.Name); }
        }
    }
    public Action<string, int, int>? ApplicationProgress { get; set; }
    internal int VersionTargetsChecked { get; private set; }
    internal int RestoreTargetsChecked { get; private set; }
    /// <summary>
    /// Exceptions from the progress callback are swallowed, so a failing observer cannot stop an
    /// application in progress.
    /// </summary>
    private void ReportApplication(string stage, int done, int total)
    {
        try { ApplicationProgress?.Invoke(stage, done, total); } catch (Exception) { }
    }

    /// <summary>
    /// The group must be Inactive with a completed earlier activation, and its packages must still
    /// match the signed baseline. Locks are taken first: the state gate, then target roots in
    /// sorted case-insensitive order, then the game. Every package is prepared before the phase
    /// changes, so a failed check leaves the group Inactive.
    /// </summary>
    public void Reactivate(StateStore registry, string groupId)
    {
        // The returned hash is discarded.
        AdministrationRules.Hash(groupId);
        using var gate = AcquireGate(stateRoot);
        using var namespaces = NativeFiles.PinAncestors(stateRoot, false);
        using var locks = new OverlayPins();
        var group = state.Read<ModGroupJournal>(groupId + ".modgroup") ??
            throw new IOException("Missing retained group");
        if (group.GroupId != groupId) throw new IOException("Retained group identity differs");
        var content = Validate(group);
        RequireNoGroupVersionChange(state, groupId, switchScope?.SwitchId);
        if (group.Phase != "Inactive" || !group.ActivationCompleted)
            throw new IOException("Only a completely returned, previously committed group may be replayed");
        // Each distinct root is gated once, in a fixed order, and must not be occupied by any
        // other non-inactive overlay.
        foreach (var root in group.Packages.Select(p => p.TargetRoot).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            locks.Add(AcquireGate(root)); RequireUnreserved(state, root, switchScope?.SwitchId);
            if (state.ReadAll<ModOverlayJournal>(".overlay").Any(p => p.Phase != "Inactive" &&
                p.TargetRoot.Equals(root, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Another overlay occupies this retained group target");
        }
        locks.Add(AcquireGame());
        var prepared = new List<PreparedOverlay>();
        foreach (var binding in group.Packages)
        {
            var target = locks.Add(new ConfirmedModTarget(registry, binding.TargetRoot));
            var signedPackage = content.Packages.ActivationOrder.Single(p => p.Id == binding.PackageId);
            // Any target kind other than SavedGames is compared as a DcsInstallation target.
            var kind = target.Kind == DcsPathKind.SavedGames ? "SavedGames" : "DcsInstallation";
            if (target.Identity != binding.TargetIdentity || kind != signedPackage.Target)
                throw new IOException("Retained target is no longer the confirmed original target");
            var key = PackageStaging.Key(binding.TargetRoot, binding.PackageId) + ".overlay";
            var journal = state.Read<ModOverlayJournal>(key) ?? throw new IOException("Missing retained package evidence");
            var manifest = Wire.Verify<ContentManifest>(journal.Document, group.Keys);
            // The retained overlay's manifest must hash to the signed group entry, and its root
            // identity must match the binding.
            if (Wire.Hash(Wire.Encode(manifest)) != signedPackage.ManifestHash || journal.TargetRootIdentity != binding.TargetIdentity)
                throw new IOException("Retained package differs from the signed group baseline");
            prepared.Add(locks.Add(Engine(binding, group.Keys).PrepareReactivation(
                binding.TargetRoot, binding.PackageId, groupId, binding.Operation)));
        }
        // Reactivating is saved before any package is applied, so an interruption between applies
        // leaves a phase that shows the replay was under way.
        group.Phase = "Reactivating"; Save(group);
        checkpoint?.Invoke("GroupReplayPrepared");
        for (var i = 0; i < prepared.Count; i++)
        {
            prepared[i].Apply();
            checkpoint?.Invoke("PackageReactivated:" + group.Packages[i].PackageId);
        }
        group.Phase = "Active"; Save(group);
        checkpoint?.Invoke("GroupReactivated");
    }

    /// <summary>
    /// Climbs from the parent toward the root until an existing ancestor is found, and pins that
    /// chain. Returns whether the path itself is absent. For example, with `a` present and `a\b`
    /// absent, the path `a\b\c\f` pins `a` and returns true.
    /// </summary>
    private static bool PinRepairAbsence(string path, OverlayPins pins)
    {
        SafePaths.EnsureNoReparsePoints(path); var parent = Path.GetDirectoryName(path)!;
        while (true)
        {
            try
            {
                _ = File.GetAttributes(parent);
                pins.Add(NativeFiles.PinAncestors(parent, false)); break;
            }
            catch (FileNotFoundException) { parent = Path.GetDirectoryName(parent)!; }
            catch (DirectoryNotFoundException) { parent = Path.GetDirectoryName(parent)!; }
        }
        try { _ = File.GetAttributes(path); return false; }
        catch (FileNotFoundException) { return true; }
        catch (DirectoryNotFoundException) { return true; }
    }
    private static string RepairName(string groupId) => groupId + ".modrepair";

    /// <summary>
    /// The validated receipt is written to a `content-recovery-history` store beside stateRoot
    /// before the live `.modrepair` record is deleted. That order keeps a copy if the delete fails.
    /// The delete goes through an owned pin built from the ledger's evidence.
    /// </summary>
    internal void ArchiveRepairForRecovery(string groupId)
    {
        var journal = ReadRepair(groupId);
        if (journal is null) return;
        ValidateRepair(journal, groupId);
        var parent = Path.GetDirectoryName(stateRoot)!;
        var history = new ProtectedLocalState(Path.Combine(parent, "content-recovery-history"));
        history.Write(groupId + ".repair.json", journal);
        var name = RepairName(groupId);
        var evidence = new LocalFileLedger(stateRoot).EvidenceFor(name);
        using var claim = new OwnedFilePin(SafePaths.Resolve(stateRoot, name), evidence);
        claim.Delete();
    }
    private ContentRepairJournal? ReadRepair(string groupId)
    {
        using var claims = new OverlayPins();
        return ReadOnlyFilePin.ReadOwned<ContentRepairJournal>(stateRoot, RepairName(groupId), claims);
    }
    /// <summary>
    /// An unfinished repair receipt takes precedence and reports only its own package. Without one,
    /// the active group is inspected.
    /// </summary>
    internal IReadOnlyList<MissingContentPackage> MissingContent(
        StateStore registry, string groupId, CancellationToken ct = default)
    { ct.ThrowIfCancellationRequested(); using var gate = new OverlayGate(stateRoot);
        var repair = ReadRepair(groupId);
        if (repair is not null && repair.Phase != "Completed")
        {
            ValidateRepair(repair, groupId);
            return [repair.Package];
        }
        var items = new List<MissingContentPackage>();
        InspectActiveCore(registry, groupId, items, null, true, ct);
        return items;
    }

    /// <summary>
    /// Reports only packages the caller's filter accepts. Each package is inspected separately by
    /// operation, and I/O, access and Win32 errors for one package are dropped so the others are
    /// still reported.
    /// </summary>
    internal IReadOnlyList<MissingContentPackage> IndependentMissingContent(
        StateStore registry, string groupId, Func<ModGroupBinding, ContentManifest, bool> allowed,
        CancellationToken ct)
    {
        using var gate = new OverlayGate(stateRoot);
        var repair = ReadRepair(groupId);
        if (repair is not null && repair.Phase != "Completed")
        {
            ValidateRepair(repair, groupId);
            return allowed(repair.Package.Binding, repair.Package.Manifest)
                ? [repair.Package] : [];
        }
        var group = ReadRecoveryGroup(groupId);
        var content = Validate(group);
        var items = new List<MissingContentPackage>();
        foreach (var binding in group.Packages)
        {
            ct.ThrowIfCancellationRequested();
            if (!allowed(binding, content.Packages.ReadManifest(binding.PackageId))) continue;
            try
            {
                var part = new List<MissingContentPackage>();
                InspectActiveCore(registry, groupId, part, binding.Operation, true, ct);
                items.AddRange(part);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { }
        }
        return items;
    }
    /// <summary>
    /// Every repair journal is validated, completed ones included. Any unfinished repair blocks the
    /// caller, or, when target is given, only one whose target root matches ignoring case.
    /// </summary>
    internal static void RequireNoPendingRepair(ProtectedLocalState state, string? target = null)
    {
        foreach (var r in state.ReadAll<ContentRepairJournal>(".modrepair"))
        {
            ValidateRepair(r, r.Package.GroupId);
            if (r.Phase != "Completed" && (target is null ||
                string.Equals(target, r.Package.Binding.TargetRoot, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Missing content repair must complete first");
        }
    }
    /// <summary>
    /// Schema 1 repairs missing files: Missing is non-empty and there is no recreated root
    /// identity. Schema 2 records a recreated root: Missing is empty, the new identity is non-empty
    /// and differs from the old one, and TargetIdentity is empty or equal to it. In both, Files
    /// must list exactly the Missing indices in order; Missing [2,5] needs file indices 2 then 5.
    /// </summary>
    private static void ValidateRepair(ContentRepairJournal j, string groupId)
    {
        AdministrationRules.Hash(groupId);
        if ((j.Schema != 1 && j.Schema != 2) ||
            j.Phase != "Prepared" && j.Phase != "Completed" || j.Package is null || j.Before is null || j.StageBefore is null ||
            j.Files is null || j.Package.GroupId != groupId || j.Before.GroupId != groupId ||
            j.Before.Phase != "Active" || j.Package.Missing is null ||
            (j.Schema == 1 ? j.Package.Missing.Count == 0 || j.Package.RecreatedRootIdentity != ""
                           : j.Package.Missing.Count != 0 || j.Package.RootMissing ||
                             string.IsNullOrEmpty(j.Package.RecreatedRootIdentity) ||
                             j.Package.RecreatedRootIdentity == j.Before.TargetIdentity ||
                             (j.TargetIdentity != "" && j.TargetIdentity != j.Package.RecreatedRootIdentity)) ||
            j.Package.Missing.Distinct().Count() != j.Package.Missing.Count ||
            !j.Files.Select(f => f.Index).SequenceEqual(j.Package.Missing))
            throw new IOException("Invalid content repair receipt");
        // The receipt's manifest must equal the one recorded in the prior overlay journal.
        // Binding, entry count, stage identity and stage path are then tied to that journal.
        var manifest = ModOverlayTransactions.JournalManifest(j.Before);
        RequireContentEqual(manifest, j.Package.Manifest);
        if (j.Package.Binding.Operation != j.Before.Operation ||
            j.Package.Binding.TargetRoot != j.Before.TargetRoot ||
            j.Package.Binding.TargetIdentity != j.Before.TargetRootIdentity ||
            j.Package.Binding.PackageId != manifest.Id ||
            j.Before.Entries.Count != manifest.Files.Count ||
            j.StageBefore.Files.Count != manifest.Files.Count ||
            j.StageBefore.PackageId != manifest.Id ||
            j.StageBefore.Version != manifest.Version || !j.StageBefore.InstalledByOPS ||
            j.StageBefore.RootIdentity != j.Before.StageIdentity ||
            j.StageBefore.TargetPath != SafePaths.Resolve(
                j.Package.Binding.WorkRoot, j.Before.Operation + "/new"))
            throw new IOException("Repair binding differs from retained content");
        // With the equal count checked above, distinct stage paths mean the stage lists each
        // manifest file exactly once.
        if (j.StageBefore.Files.Select(f => f.Path).Distinct(StringComparer.Ordinal).Count() !=
            manifest.Files.Count) throw new IOException("Duplicate repair stage evidence");
        for (var i = 0; i < manifest.Files.Count; i++)
            ModOverlayTransactions.ValidateEntry(j.Before.Entries[i], manifest.Files[i]);
        foreach (var file in manifest.Files)
        {
            var evidence = j.StageBefore.Files.SingleOrDefault(f => f.Path == file.Path);
            if (evidence is null || !evidence.InstalledByOPS || evidence.Size != file.Size || evidence.Hash != file.Sha256)
                throw new IOException("Repair stage differs from retained manifest");
        }
        foreach (var file in j.Files)
        {
            // Missing indices are range-checked only here, before they are used to index Entries
            // and Files.
            if (file.Index < 0 || file.Index >= manifest.Files.Count)
                throw new IOException("Invalid repair file index");
            ModOverlayTransactions.ValidateEntry(j.Before.Entries[file.Index], manifest.Files[file.Index]);
            if (file.Temporary != "") AdministrationRules.Hash(file.Temporary);
            // Replacement bytes, when recorded, must match the signed manifest entry in path, hash
            // and size.
            if (file.Replacement is not null)
            {
                var expected = manifest.Files[file.Index];
                if (!file.Replacement.InstalledByOPS || file.Replacement.Path != expected.Path ||
                    file.Replacement.Hash != expected.Sha256 || file.Replacement.Size != expected.Size)
                    throw new IOException("Repair bytes differ from the signed manifest");
            }
        }
    }
    /// <summary>
    /// Returns a copy of the prior overlay journal with the receipt's target identity. Each
    /// replaced entry becomes a fresh install: a reused entry drops its Original, and Installed
    /// takes the replacement. Entries without a replacement stay as they were.
    /// </summary>
    private static ModOverlayJournal RepairedOverlay(ContentRepairJournal j)
    {
        var r = Wire.DecodeMetadata<ModOverlayJournal>(Wire.Encode(j.Before));
        r.TargetIdentity = j.TargetIdentity;
        foreach (var file in j.Files.Where(f => f.Replacement is not null))
        {
            var entry = r.Entries[file.Index];
            if (entry.Reused) entry.Original = null;
            entry.Reused = false;
            entry.Installed = file.Replacement;
        }
        return r;
    }
    /// <summary>
    /// Returns a copy of the prior stage evidence in which each replaced file's record, found by
    /// manifest path, is swapped for the replacement evidence.
    /// </summary>
    private static PackageEvidence RepairedStage(ContentRepairJournal j)
    {
        var r = Wire.DecodeMetadata<PackageEvidence>(Wire.Encode(j.StageBefore));
        foreach (var file in j.Files.Where(f => f.Replacement is not null))
            r.Files[r.Files.FindIndex(p => p.Path == j.Package.Manifest.Files[file.Index].Path)]
                = file.Replacement!;
        return r;
    }
}
