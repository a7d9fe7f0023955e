/*
 * Builds a ModRetirementJournal that lists the staging directories, owned files and state records
 * left by mod groups, version switches and idle preparation queues that no longer back the active
 * content, and binds standalone overlays to their staging work roots. BuildStagingRetirement reads
 * every group, switch, overlay, recovery and repair journal from the shared state store. It
 * returns null while any of them is mid-transition, and throws IOException when recorded evidence
 * disagrees with the signed plans. It grows a kept set of groups and switches to a fixed point and
 * retires the rest. BindStandalone derives a work root from a stage path shaped as work root,
 * operation, then new, and captures the pinned target identity before validating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Returns null when there is nothing to retire or when state is mid-transition: a non-Active
    /// group, an overlay in another phase, an unfinished recovery, repair or switch, or a stray
    /// baseline file. Throws IOException where stored evidence contradicts the signed plans. The
    /// finished journal is passed to ValidateRetirement before it is returned.
    /// </summary>
    private ModRetirementJournal BuildStagingRetirement(string operation, string activeGroup)
    {
        var groups = state.ReadAll<ModGroupJournal>(".modgroup").ToList();
        var saved = state.ReadAll<ModVersionChangeJournal>(".modswitch").ToList();
        var active = groups.SingleOrDefault(g => g.GroupId == activeGroup);
        // A store with an empty active group name and no group, switch or overlay journals may
        // still hold an accepted sync snapshot. In that case a completed Active group with a fixed
        // hash-derived id is built from that snapshot, so its staging can be compared against.
        if (active == null && activeGroup == "" && groups.Count == 0 && saved.Count == 0 && !Directory.EnumerateFiles(stateRoot, "*.overlay").Any())
        {
            // content-sync.state takes precedence, and mod-sync.state is read only when it is
            // absent. A missing accepted snapshot, a pending sync or a non-empty active group each
            // end with null.
            var accepted = state.Read<ModSyncState>("content-sync.state") ?? state.Read<ModSyncState>("mod-sync.state");
            if (accepted?.Accepted == null || accepted.Pending != null || accepted.ActiveGroup != "") return null;
            active = new ModGroupJournal
            {
                Schema = 5,
                GroupId = Wire.Hash(Encoding.UTF8.GetBytes("GALREDOR.EmptyStaging.v1")),
                Snapshot = accepted.Accepted,
                Keys = accepted.Keys,
                Phase = "Active",
                ActivationCompleted = true,
            };
        }
        if (active == null || active.Phase != "Active" || !active.ActivationCompleted) return null;
        var activePlan = Validate(active);
        var groupPlans = new Dictionary<string, VerifiedContentPlan>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            // The active group reuses the plan validated above. Dictionary.Add throws on a
            // repeated group id, so duplicate group journals abort the build, and any other group
            // that is not Inactive returns null.
            groupPlans.Add(group.GroupId, group.GroupId == activeGroup ? activePlan : Validate(group));
            if (group.GroupId != activeGroup && group.Phase != "Inactive") return null;
        }
        var children = state.ReadAll<ModOverlayJournal>(".overlay").ToList();
        var keep = new HashSet<string>(StringComparer.Ordinal) { activeGroup };
        var protectedOperations = new HashSet<string>(StringComparer.Ordinal);
        foreach (var child in children)
        {
            var owner = groups.SingleOrDefault(g => g.GroupId == child.GroupId);
            // Every overlay must belong to a known group and be Active or Inactive.
            // SingleOrDefault throws if two of the owner's bindings share the operation, and a
            // missing binding throws IOException.
            if (owner == null || child.Phase != "Active" && child.Phase != "Inactive") return null;
            var binding = owner.Packages.SingleOrDefault(p => p.Operation == child.Operation)
                ?? throw new IOException("Unbound current overlay");
            var ownerPlan = groupPlans[owner.GroupId];
            ValidateBoundChild(child, owner, binding, ownerPlan);
            if (child.Phase == "Active")
            {
                // Only the active group may own Active overlays.
                if (child.GroupId != activeGroup) return null;
                continue;
            }
            // An Inactive overlay keeps its group when the active plan activates the same package
            // id with a manifest hash equal to the one in that group's own plan.
            if (activePlan.Packages.ActivationOrder.Any(p => p.Id == binding.PackageId && p.ManifestHash == Wire.Hash(Wire.Encode(ownerPlan.Packages.ReadManifest(binding.PackageId)))))
                keep.Add(owner.GroupId);
        }
        foreach (var binding in active.Packages) ReadBoundChild(active, binding, activePlan);
        // Completed recoveries and repairs protect the operations they touched: those stages are
        // excluded, and the operations count as selected below. Any unfinished one returns null.
        var recoveries = state.ReadAll<ContentRecoveryRemoval>(".contentrecover").ToList();
        foreach (var recovery in recoveries)
        {
            ValidateRecoveryRemoval(recovery);
            if (recovery.Phase != "Completed") return null;
            foreach (var item in recovery.Children.Keys) protectedOperations.Add(item);
        }
        foreach (var repair in state.ReadAll<ContentRepairJournal>(".modrepair"))
        {
            ValidateRepair(repair, repair.Package.GroupId);
            if (repair.Phase != "Completed") return null;
            protectedOperations.Add(repair.Before.Operation);
        }
        // Groups that finished deactivating are always kept, so they can never be unrelated
        // groups.
        foreach (var group in groups.Where(g => g.Phase == "Inactive" && g.DeactivationCompleted)) keep.Add(group.GroupId);
        var records = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in saved)
        {
            ValidateSwitch(change);
            // A switch that is neither Committed nor RolledBack returns null. A missing endpoint
            // group is tolerated only for the candidate of a rolled-back switch.
            if (change.Phase != "Committed" && change.Phase != "RolledBack") return null;
            foreach (var endpoint in new[] { change.Previous, change.Candidate })
            {
                var existing = groups.SingleOrDefault(g => g.GroupId == endpoint.GroupId);
                if (existing != null) RequireSameGroup(existing, endpoint);
                else if (change.Phase == "Committed" || endpoint.GroupId == change.Previous.GroupId)
                    throw new IOException("Missing completed version group");
            }
            ReadBaselines(change);
        }
        // Preservation is a transitive closure, not one pass over changes. A
        // previous, completed version-change whose child shared any signed
        // operation with a protected child is transplantable forward evidence.
        // Adding its endpoints/retained children can then protect ANOTHER change
        // that shares one of those newly included children. Re-evaluate until no
        // protected group, shared child, or version-change pair changes; do not
        // iterate changes in a fixed order and declare saturation after one step.
        var keptVersions = new HashSet<string>(StringComparer.Ordinal);
        // Example: pass one keeps switch S1 because its retained delta binds an operation of kept
        // group G1, which adds its candidate G2. Pass two sees G2's operations and keeps S2, which
        // replays one of them. Both sets only grow over finite ids, so the first pass where
        // neither grows ends the loop.
        while (true)
        {
            var before = keep.Count + keptVersions.Count;
            // Operations bound by kept groups are protected children; recomputed each pass as
            // the kept set grows.
            var childOwners = groups.Where(g => keep.Contains(g.GroupId))
                .SelectMany(g => g.Packages).Select(b => b.Operation)
                .ToHashSet(StringComparer.Ordinal);
            // Switches outside schemas 11 to 14 are not examined, so this loop never keeps them.
            foreach (var item in saved.Where(v => v.Schema >= 11 && v.Schema <= 14))
            {
                if (!DeltaRetained(item).Any(b => childOwners.Contains(b.Operation)) &&
                    !item.ReplayEntries.Any(r => childOwners.Contains(r.Overlay.Operation))) continue;
                keptVersions.Add(item.SwitchId);
                keep.Add(item.Previous.GroupId);
                keep.Add(item.Candidate.GroupId);
                foreach (var replay in item.ReplayEntries) keep.Add(replay.Overlay.GroupId);
            }
            if (before == keep.Count + keptVersions.Count) break;
        }
        // Committed switches outside the kept set are orphans. AddOrphanEvidence receives them
        // together with each operation and the set of group ids binding it.
        var orphans = saved.Where(v => v.Phase == "Committed" && !keptVersions.Contains(v.SwitchId)).ToList();
        foreach (var group in groups.Where(g => g.Phase == "Inactive" && g.DeactivationCompleted).SelectMany(g => g.Packages.Select(p => new { g, p })).GroupBy(p => p.p.Operation))
            AddOrphanEvidence(orphans, group.Key, group.Select(p => p.g.GroupId).ToHashSet(StringComparer.Ordinal));
        // Unrelated groups are those neither kept nor fully deactivated; the active group is in
        // keep from the start.
        var unrelated = groups.Where(g => (g.Phase != "Inactive" || !g.DeactivationCompleted) && !keep.Contains(g.GroupId)).ToList();
        var unrelatedVersions = saved.Where(v => v.Phase != "Committed" && v.Phase != "RolledBack").ToList();
        // Queues whose name is live are filtered out first, so only idle queues contribute stages.
        var preparation = InspectPreparations(ReadPreparationQueues().Where(q => !LiveQueue(q.Name)).ToList(),
            groups, orphans, false);
        var legacy = state.ReadAll<FileJournal>(".files").Concat(state.ReadAll<FileJournal>(".history")).Select(j => j.Operation).ToHashSet(StringComparer.Ordinal);
        var completedSync = state.Read<SynchronizationState>("sync.state");
        if (completedSync != null) legacy.UnionWith(completedSync.Items.Select(i => i.Operation));
        // Stages whose operation a completed recovery or repair protects are dropped.
        var stages = preparation is null ? Array.Empty<ContentStageReview>() :
            [.. preparation.Stages.Where(s => !protectedOperations.Contains(s.Binding.Operation))];
        // With no unrelated group, switch or stage left, there is nothing to retire.
        if (unrelated.Count == 0 && unrelatedVersions.Count == 0 && stages.Length == 0) return null;
        foreach (var item in unrelatedVersions)
        {
            records.Add(item.SwitchId + ".modswitch");
            for (var i = 0; i < item.Baselines.Count; i++) records.Add(BaselineName(item.SwitchId, i));
        }
        // Group and switch ids are sorted ordinally, so journal content does not depend on read
        // order. Targets cover every group's package roots, kept or not, plus stage roots,
        // deduplicated case-insensitively.
        var journal = new ModRetirementJournal
        {
            Operation = operation,
            Groups = unrelated.Select(g => g.GroupId).OrderBy(g => g, StringComparer.Ordinal).ToList(),
            Switches = unrelatedVersions.Select(v => v.SwitchId).OrderBy(v => v, StringComparer.Ordinal).ToList(),
            Targets = [.. groups.SelectMany(g => g.Packages).Select(b => b.TargetRoot)
                .Concat(stages.Select(s => s.Binding.TargetRoot)).Distinct(StringComparer.OrdinalIgnoreCase)],
        };
        using (var root = new DirectoryPin(stateRoot))
            journal.StateIdentity = root.Identity;
        ReadRevisionHistory(out var floor, out var historicalHash);
        var completedQueue = state.Read<ModSyncState>("content-sync.state") ?? state.Read<ModSyncState>("mod-sync.state");
        // Snapshot and keys come from the group or saved candidate that the sync state names as
        // active. Failing that, they come from the earlier retirement journal whose validated
        // revision and snapshot hash match the revision history, where First throws if none does.
        // Otherwise they come from the active group.
        var current = groups.Concat(saved.Select(v => v.Candidate)).FirstOrDefault(g => g.GroupId == completedQueue?.ActiveGroup);
        if (current != null) { journal.Snapshot = current.Snapshot; journal.Keys = current.Keys; }
        else if (historicalHash != null)
        {
            var previous = state.ReadAll<ModRetirementJournal>(".modretire").First(j => ValidateRetirement(j) is { } plan && plan.Revision == floor && plan.SnapshotHash == historicalHash);
            journal.Snapshot = previous.Snapshot; journal.Keys = previous.Keys;
        }
        else { journal.Snapshot = active.Snapshot; journal.Keys = active.Keys; }
        // Operations bound by kept groups or protected by recoveries and repairs are never
        // retired, even when an unrelated group also binds them.
        var selectedOperations = groups.Where(g => keep.Contains(g.GroupId)).SelectMany(g => g.Packages).Select(b => b.Operation).ToHashSet(StringComparer.Ordinal);
        selectedOperations.UnionWith(protectedOperations);
        foreach (var rows in unrelated.SelectMany(g => g.Packages.Select(b => new { group = g, binding = b }))
            .GroupBy(r => r.binding.Operation))
        {
            if (selectedOperations.Contains(rows.Key)) continue;
            var first = rows.First(); var binding = first.binding;
            var manifest = groupPlans[first.group.GroupId].Packages.ReadManifest(binding.PackageId);
            // Several unrelated groups may bind one operation. Every binding must encode
            // identically, and each group's plan must give the same manifest for the first
            // binding's package id, otherwise the staging is ambiguous.
            foreach (var row in rows)
                if (Wire.Hash(Wire.Encode(row.binding)) != Wire.Hash(Wire.Encode(binding)) ||
                    Wire.Hash(Wire.Encode(groupPlans[row.group.GroupId].Packages.ReadManifest(binding.PackageId))) != Wire.Hash(Wire.Encode(manifest)))
                    throw new IOException("Conflicting historical staging binding");
            AddOrphanEvidence(orphans, binding.Operation, rows.Select(r => r.group.GroupId).ToHashSet(StringComparer.Ordinal));
            var stage = state.Read<PackageEvidence>(binding.Operation + ".stage") ?? throw new IOException("Missing historical staging evidence");
            var staging = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/new");
            // The stage evidence must describe an OPS install at WorkRoot/operation/new with the
            // manifest's package id, version and file count.
            if (!stage.InstalledByOPS || stage.TargetPath != staging || stage.PackageId != binding.PackageId ||
                stage.Version != manifest.Version || stage.Files.Count != manifest.Files.Count)
                throw new IOException("Historical staging differs from signed content");
            journal.Directories.Add(new ModRetirementDirectory { Path = staging, Identity = stage.RootIdentity, Staging = true });
            foreach (var file in manifest.Files)
            {
                // Each manifest file needs exactly one evidence entry with equal hash and size.
                // The journal gets the decoded result of the encoded entry, with its path made
                // absolute under the staging directory, rather than the entry itself.
                var evidence = stage.Files.SingleOrDefault(f => f.Path == file.Path) ??
                    throw new IOException("Historical file lacks staging ownership");
                if (!evidence.InstalledByOPS || evidence.Hash != file.Sha256 || evidence.Size != file.Size)
                    throw new IOException("Historical file lacks staging ownership");
                var owned = Wire.DecodeMetadata<FileEvidence>(Wire.Encode(evidence));
                owned.Path = SafePaths.Resolve(staging, evidence.Path);
                journal.Files.Add(owned);
            }
            records.Add(binding.Operation + ".stage");
            var originals = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/originals");
            // The originals directory is listed only if it exists; it is pinned for its identity
            // and not flagged as staging.
            if (Directory.Exists(originals))
                using (var pin = new DirectoryPin(originals))
                    journal.Directories.Add(new ModRetirementDirectory { Path = originals, Identity = pin.Identity });
        }
        foreach (var group in unrelated) records.Add(group.GroupId + ".modgroup");
        // Overlay records are added for children of non-kept groups and for children that finished
        // deactivating, named by the staging key of target root and manifest id.
        foreach (var child in children.Where(c => !keep.Contains(c.GroupId) || c.Phase == "Inactive" && c.DeactivationCompleted))
            records.Add(PackageStaging.Key(child.TargetRoot, ModOverlayTransactions.JournalManifest(child).Id) + ".overlay");
        foreach (var review in stages)
        {
            var evidence = review.Evidence; var binding = review.Binding;
            journal.Directories.Add(new ModRetirementDirectory { Path = evidence.TargetPath, Identity = evidence.RootIdentity, Staging = true });
            foreach (var file in evidence.Files)
            {
                var owned = Wire.DecodeMetadata<FileEvidence>(Wire.Encode(file));
                owned.Path = SafePaths.Resolve(evidence.TargetPath, file.Path);
                // Unlike historical staging, prepared stages are not checked against a manifest
                // here, and contribute only the files that still exist on disk.
                if (File.Exists(owned.Path) || Directory.Exists(owned.Path)) journal.Files.Add(owned);
            }
            records.Add(binding.Operation + ".stage");
            var originals = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/originals");
            if (Directory.Exists(originals))
                using (var pin = new DirectoryPin(originals))
                    journal.Directories.Add(new ModRetirementDirectory { Path = originals, Identity = pin.Identity });
        }
        // Any .modbaseline file not named for an orphan switch makes the build return null; names
        // compare case-insensitively.
        var keptBaselines = new HashSet<string>(orphans.SelectMany(v => Enumerable.Range(0, v.Baselines.Count)
            .Select(i => BaselineName(v.SwitchId, i))), StringComparer.OrdinalIgnoreCase);
        if (Directory.EnumerateFiles(stateRoot, "*.modbaseline")
            .Any(v => !keptBaselines.Contains(Path.GetFileName(v))))
            return null;
        // Records form a case-insensitive set visited in ordinal order. Each becomes ledger
        // evidence with an absolute path under the state root.
        foreach (var name in records.OrderBy(n => n, StringComparer.Ordinal))
        {
            var evidence = new LocalFileLedger(stateRoot).EvidenceFor(name);
            evidence.Path = SafePaths.Resolve(stateRoot, name);
            journal.Records.Add(evidence);
        }
        ValidateRetirement(journal);
        return journal;
    }
    /// <summary>
    /// Requires the stage's target path to end in the overlay's operation followed by new, and uses
    /// the normalized directory above that as the work root. For example, root/op1/new for
    /// operation op1 yields the work root root.
    /// </summary>
    private ModStandaloneBinding BindStandalone(ModOverlayJournal overlay)
    {
        var stage = state.Read<PackageEvidence>(overlay.Operation + ".stage") ?? throw new IOException("Missing standalone staging evidence");
        var parent = Path.GetDirectoryName(stage.TargetPath);
        if (parent == null || Path.GetFileName(stage.TargetPath) != "new" || Path.GetFileName(parent) != overlay.Operation)
            throw new IOException("Standalone staging path differs from operation");
        var binding = new ModStandaloneBinding
        {
            WorkRoot = ModOverlayTransactions.NormalizeRoot(Path.GetDirectoryName(parent)!),
            Overlay = overlay,
        };
        // Ancestors stay pinned while the target root is pinned and its identity is captured. Both
        // pins are released before ValidateStandalone and RequireStandaloneStage run.
        using (NativeFiles.PinAncestors(overlay.TargetRoot))
        using (var target = new DirectoryPin(overlay.TargetRoot))
            binding.TargetIdentity = target.Identity;
        ValidateStandalone(binding); RequireStandaloneStage(binding); return binding;
    }
}
