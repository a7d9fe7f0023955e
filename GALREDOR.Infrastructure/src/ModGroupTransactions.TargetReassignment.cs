/*
 * Moves a mod group's recorded state from a target folder that no longer exists to the folder it
 * was moved to, and checks the content-recovery journals that must be settled before such a move.
 * ReassignMovedTargetCore takes the gates and pins and confirms by directory identity that the new
 * folder is the one every binding recorded at the old path. It then builds a
 * ContentLocationJournal with before and after JSON for each affected state file. Rooted paths are
 * rewritten by RelocateJson, and package bindings are rebuilt by OrderRelocatedGroup. The journal
 * is written before CompleteTargetReassignment applies it, so ResumeTargetReassignment can finish
 * an interrupted move.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Checks that a recovery-removal journal describes a pure withdrawal from an active schema-5
    /// group. Any failed check throws IOException.
    /// </summary>
    internal static void ValidateRecoveryRemoval(ContentRecoveryRemoval journal)
    {
        AdministrationRules.Hash(journal.Id);
        // Holds the plan validated from Before, not After; the child and dependency checks below
        // both run against Before's plan.
        var after = Validate(journal.Before);
        Validate(journal.After);
        // The evidence must show the same snapshot under a new group id, with After a strict
        // subset of Before's packages (compared by encoded hash). Locations must name exactly the
        // removed operations. For example, Before operations {A,B,C} and After {A,C} require
        // Locations keys {B}.
        if (journal.Schema == 1 && new[] { "Prepared", "FilesReturned", "Completed" }.Contains(journal.Phase) &&
            journal.Before.Schema == 5 && journal.Before.Phase == "Active" && journal.After.Phase == "Active" &&
            journal.Before.GroupId != journal.After.GroupId &&
            Wire.Hash(Wire.Encode(journal.Before.Snapshot)) == Wire.Hash(Wire.Encode(journal.After.Snapshot)) &&
            !journal.After.Packages.Any(a => !journal.Before.Packages.Any(b => Wire.Hash(Wire.Encode(a)) == Wire.Hash(Wire.Encode(b)))) &&
            journal.After.Packages.Count < journal.Before.Packages.Count &&
            journal.Locations.Keys.OrderBy(k => k).SequenceEqual(journal.Before.Packages.Where(b => !journal.After.Packages.Any(a => a.Operation == b.Operation)).Select(b => b.Operation).OrderBy(k => k))) { }
        else throw new IOException("Invalid recovery removal evidence");
        // Each removed operation also needs a child record, so Children must have exactly the same
        // keys as Locations.
        if (!journal.Children.Keys.OrderBy(k => k).SequenceEqual(journal.Locations.Keys.OrderBy(k => k)))
            throw new IOException("Recovery lacks retained original-backup proofs");
        foreach (var binding in journal.Before.Packages.Where(b => journal.Children.ContainsKey(b.Operation)))
            ValidateBoundChild(journal.Children[binding.Operation], journal.Before, binding, after);
        // Takes what ForActivation yields, from Before's plan, for the package ids After still
        // activates. None of them may be a package id that Before held and After dropped.
        if (after.Packages.ForActivation(journal.After.Packages.Select(b => b.PackageId).Distinct())
            .Any(p => journal.Before.Packages.Any(b => b.PackageId == p.Id && !journal.After.Packages.Any(a => a.PackageId == p.Id))))
            throw new IOException("Recovery retains a removed dependency");
    }

    /// <summary>
    /// Blocks new work while an identity recovery, an unfinished location journal, or an unfinished
    /// recovery removal exists. Every recovery-removal journal is also revalidated, not just
    /// checked for its phase.
    /// </summary>
    internal static void RequireNoLocationRecovery(ProtectedLocalState state)
    {
        RequireNoIdentityRecovery(state);
        var pending = state.Read<ContentLocationJournal>(LocationStateName);
        if (pending != null && pending.Phase != "Completed") throw new IOException("Folder reassignment requires recovery first");
        foreach (var journal in state.ReadAll<ContentRecoveryRemoval>(".contentrecover"))
        {
            ValidateRecoveryRemoval(journal);
            if (journal.Phase != "Completed") throw new IOException("Package withdrawal requires recovery first");
        }
    }

    /// <summary>
    /// Maps a path at or under oldPath to the same place under newPath and leaves any other path
    /// unchanged. For example, oldPath ...\DCS with path ...\DCS\Mods\tech gives newPath +
    /// "\Mods\tech"; the slice keeps the leading backslash.
    /// </summary>
    private static string RelocatedPath(string path, string oldPath, string newPath)
    {
        // A cheap case-insensitive prefix test on the raw string. The added backslash keeps a
        // sibling such as ...\DCS.old from matching ...\DCS.
        if (!path.Equals(oldPath, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(oldPath + '\\', StringComparison.OrdinalIgnoreCase)) return path;
        // Normalizes before the real test. ...\DCS\ trims to oldPath and becomes newPath, while
        // ...\DCS\..\Other resolves outside oldPath and is returned untouched.
        var full = Path.GetFullPath(path).TrimEnd('\\');
        if (full.Equals(oldPath, StringComparison.OrdinalIgnoreCase)) return newPath;
        if (!full.StartsWith(oldPath + '\\', StringComparison.OrdinalIgnoreCase)) return path;
        return newPath + full[oldPath.Length..];
    }

    /// <summary>
    /// Rewrites every rooted string value anywhere in the tree in place. Strings that are not
    /// rooted, numbers and nested values recurse harmlessly, because a JsonValue matches neither
    /// branch.
    /// </summary>
    private static void RelocateJson(JsonNode node, string oldPath, string newPath)
    {
        // The properties are copied with ToArray because assigning o[key] while enumerating the
        // object itself would break the enumeration.
        if (node is JsonObject o)
            foreach (var property in o.ToArray())
            {
                if (property.Value is JsonValue value && value.TryGetValue<string>(out var text) && Path.IsPathRooted(text))
                    o[property.Key] = RelocatedPath(text, oldPath, newPath);
                else if (property.Value != null) RelocateJson(property.Value, oldPath, newPath);
            }
        else if (node is JsonArray a)
            for (var i = 0; i < a.Count; i++)
            {
                if (a[i] is JsonValue value && value.TryGetValue<string>(out var text) && Path.IsPathRooted(text))
                    a[i] = RelocatedPath(text, oldPath, newPath);
                else if (a[i] != null) RelocateJson(a[i]!, oldPath, newPath);
            }
    }

    /// <summary>
    /// Re-verifies the group's content plan against its snapshot and keys, and rebuilds Packages
    /// from it. It uses BindInstances for schema 4 and above and Bind for older schemas, and
    /// mutates and returns the same instance.
    /// </summary>
    private static ModGroupJournal OrderRelocatedGroup(ModGroupJournal group)
    {
        var plan = VerifiedContentPlan.Verify(group.Snapshot, group.Keys);
        group.Packages = group.Schema >= 4
            ? BindInstances(plan, group.Packages, group.Schema == 5)
            : Bind(plan, group.Packages, group.Schema == 3);
        return group;
    }

    /// <summary>
    /// Handles a profile folder renamed between DCS and DCS.openbeta. It returns false when the
    /// case does not apply and leaves real failures to the core, which throws.
    /// </summary>
    public bool TryReassignRenamedProfile(StateStore registry, string groupId, string oldPath, CancellationToken ct = default)
    {
        oldPath = ModOverlayTransactions.NormalizeRoot(oldPath);
        var name = Path.GetFileName(oldPath);
        if (!name.Equals("DCS", StringComparison.OrdinalIgnoreCase) && !name.Equals("DCS.openbeta", StringComparison.OrdinalIgnoreCase)) return false;
        // The absence pin on the old folder is released as soon as absence is confirmed; the core
        // takes its own pins.
        using (var absence = new OverlayPins())
        {
            if (!PinRepairAbsence(oldPath, absence)) return false;
        }
        // The candidate is the sibling folder with the other of the two names.
        var newPath = Path.Combine(Path.GetDirectoryName(oldPath)!,
            name.Equals("DCS", StringComparison.OrdinalIgnoreCase) ? "DCS.openbeta" : "DCS");
        if (!DcsDiscovery.IsPlausible(newPath, DcsPathKind.SavedGames) ||
            registry.GetTargets(false).Any(t => t.Path.Equals(newPath, StringComparison.OrdinalIgnoreCase))) return false;
        var recorded = ReadRecoveryGroup(groupId).Packages.Where(b => b.TargetRoot.Equals(oldPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (recorded.Length == 0) return false;
        // Every binding recorded at the old root must carry the identity of the renamed folder.
        // This shows it is the same directory and not a fresh one with that name.
        using (NativeFiles.PinAncestors(newPath, false))
        using (var root = new DirectoryPin(newPath, false, false))
        {
            if (recorded.Any(b => b.TargetIdentity != root.Identity)) return false;
        }
        // Missing content is tolerated here, so files deleted inside the renamed profile do not
        // block the move.
        ReassignMovedTargetCore(registry, groupId, oldPath, newPath, ct, false, true);
        return true;
    }

    public void ReassignMovedTarget(StateStore registry, string groupId, string oldPath, string newPath, CancellationToken ct = default) =>
        ReassignMovedTargetCore(registry, groupId, oldPath, newPath, ct, false);

    /// <summary>
    /// With registryAlreadyMoved, the registry is looked up by newPath and the new-registration and
    /// stability checks are skipped. allowMissingContent lets pinned absence stand in for expected
    /// files.
    /// </summary>
    private void ReassignMovedTargetCore(StateStore registry, string groupId, string oldPath, string newPath, CancellationToken ct,
        bool registryAlreadyMoved, bool allowMissingContent = false)
    {
        oldPath = ModOverlayTransactions.NormalizeRoot(oldPath);
        newPath = ModOverlayTransactions.NormalizeRoot(newPath);
        // The sync gate, overlay gate and game lock are held until the method ends, across the
        // journal write and its completion.
        using var syncGate = new SynchronizationGate(stateRoot, game: null);
        using var overlay = new OverlayGate(stateRoot);
        using var _ = game.Acquire();
        using var pins = new OverlayPins();
        pins.Add(NativeFiles.PinAncestors(stateRoot, false));
        pins.Add(NativeFiles.PinAncestors(newPath, false));
        var pending = state.Read<ContentLocationJournal>(LocationStateName);
        if (pending != null && pending.Phase != "Completed") throw new IOException("Previous path recovery must complete first");
        // The old location must be gone. A folder or file still there calls for migration, not
        // reassignment.
        if (oldPath.Equals(newPath, StringComparison.OrdinalIgnoreCase) || Directory.Exists(oldPath) || File.Exists(oldPath))
            throw new IOException("Previous location still exists; use explicit target migration instead");
        if (ContentClient.Overlaps(oldPath.Replace('\\', '/'), newPath.Replace('\\', '/')) ||
            ContentClient.Overlaps(newPath.Replace('\\', '/'), stateRoot.Replace('\\', '/')))
            throw new IOException("Moved target overlaps recorded locations");

        var recorded = state.Read<ModGroupJournal>(groupId + ".modgroup") ?? throw new IOException("Missing relocation baseline");
        var recordedPlan = Validate(recorded);
        var moved = recorded.Packages.Where(b => b.TargetRoot.Equals(oldPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        var identity = pins.Add(new DirectoryPin(newPath, false, false)).Identity;
        // SingleOrDefault finds the registration by whichever path the registry currently uses; no
        // match throws IOException.
        var kind = (registry.GetTargets(false).SingleOrDefault(t =>
            t.Path.Equals(registryAlreadyMoved ? newPath : oldPath, StringComparison.OrdinalIgnoreCase))
            ?? throw new IOException("Target is no longer registered")).Kind;
        var groups = state.ReadAll<ModGroupJournal>(".modgroup").ToArray();
        foreach (var group in groups) Validate(group);
        // Bindings at oldPath in every group, not just this one, must match the new folder's
        // identity, so no group is left pointing at a different directory.
        if (!DcsDiscovery.IsPlausible(newPath, kind) || groups.SelectMany(g => g.Packages)
            .Where(b => b.TargetRoot.Equals(oldPath, StringComparison.OrdinalIgnoreCase)).Any(b => b.TargetIdentity != identity))
            throw new IOException("Selected target is not the moved registered folder or has a different category; reassign the source in Administration");
        if (!registryAlreadyMoved && registry.GetTargets(false).Any(t => t.Path.Equals(newPath, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("New target already has a registration");
        if (!registryAlreadyMoved) RequireStablePersonalTargets(oldPath, newPath, pins, ct);

        var sync = state.Read<ModSyncState>("content-sync.state");
        bool retryAfterMove = false;
        // A pending sync is kept for retry only if RequireRecoveryBoundary accepts this group.
        // Otherwise the IOException is swallowed, retryAfterMove stays false and the pending sync
        // is left as recorded.
        if (sync?.Pending != null)
        {
            try { RequireRecoveryBoundary(groupId); retryAfterMove = true; }
            catch (IOException) { }
        }

        // Each version switch and its baselines must load cleanly now, because they are rewritten
        // below.
        foreach (var version in state.ReadAll<ModVersionChangeJournal>(".modswitch"))
        {
            ValidateSwitch(version);
            ReadBaselines(version);
        }
        if (state.ReadAll<ContentWithdrawalReview>(".contentreview")
            .Any(r => r.Plan.RequiredTargets.Any(t => t.Path.Equals(oldPath, StringComparison.OrdinalIgnoreCase))))
            throw new IOException("A confirmed withdrawal reserves the previous location");

        // Pins every directory and file that a moved binding recorded, with its expected identity,
        // so nothing changes between verification and the journal write.
        foreach (var binding in moved)
        {
            ct.ThrowIfCancellationRequested();
            var manifest = recordedPlan.Packages.ReadManifest(binding.PackageId);
            var tx = ReadBoundChild(recorded, binding, recordedPlan);
            // With allowMissingContent, a package root that is confirmed absent is accepted;
            // otherwise it must exist with the stage identity recorded for it.
            if (!allowMissingContent || !PinRepairAbsence(SafePaths.Resolve(newPath, manifest.Root), pins))
                PinReadyDirectory(SafePaths.Resolve(newPath, manifest.Root), tx.TargetIdentity, pins, FailureStep.PinTarget);
            string work = RelocatedPath(binding.WorkRoot, oldPath, newPath);
            PinReadyDirectory(SafePaths.Resolve(work, binding.Operation + "/new"), tx.StageIdentity, pins, FailureStep.PinStage);
            PinReadyDirectory(SafePaths.Resolve(work, binding.Operation + "/originals"), tx.BackupIdentity, pins, FailureStep.PinBackup);
            // Installed files are only expected on disk when the group is not Inactive.
            if (recorded.Phase != "Inactive") foreach (var entry in tx.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var target = SafePaths.Resolve(SafePaths.Resolve(newPath, manifest.Root), entry.Path);
                if (!allowMissingContent || !PinRepairAbsence(target, pins))
                    PinReadyFile(target, entry.Installed, pins, null, ct);
                // Backups of non-reused originals are named by the entry's index in eight digits,
                // for example index 3 becomes 00000003.
                if (!entry.Reused && entry.Original != null) PinReadyFile(SafePaths.Resolve(work,
                    binding.Operation + "/originals/" + tx.Entries.IndexOf(entry).ToString("D8")), entry.Original, pins, null, ct);
            }
        }

        var journal = new ContentLocationJournal { OldPath = oldPath, NewPath = newPath, Identity = identity,
            Kind = kind.ToString(), StateIdentity = pins.Add(new DirectoryPin(stateRoot, false, false)).Identity, ActiveGroup = groupId };
        string[] suffixes = [".modgroup", ".modswitch", ".modbaseline", ".overlay", ".stage", ".modrepair", ".contentrecover", ".modsync"];
        // Every state file with a listed suffix, plus content-sync.state, gets a record pairing
        // the original JSON with a relocated deep copy.
        foreach (var path in Directory.EnumerateFiles(stateRoot).Where(p => suffixes.Any(s => p.EndsWith(s, StringComparison.Ordinal)) || Path.GetFileName(p) == "content-sync.state"))
        {
            var name = Path.GetFileName(path);
            var old = state.Read<JsonObject>(name)!;
            var next = (JsonObject)old.DeepClone();
            RelocateJson(next, oldPath, newPath);
            // When the pending sync is being retried, the relocated sync state drops its Pending
            // entry; the retry record added below carries it instead.
            if (name == "content-sync.state" && retryAfterMove)
            {
                var replacement = Wire.DecodeMetadata<ModSyncState>(Wire.EncodeMetadata(next));
                replacement.Pending = null;
                next = Wire.DecodeMetadata<JsonObject>(Wire.EncodeMetadata(replacement));
            }
            var after = name;
            // An overlay journal's file name comes from its target root and manifest id, so it is
            // recomputed from the relocated root.
            if (name.EndsWith(".overlay", StringComparison.Ordinal))
            {
                var tx = Wire.DecodeMetadata<ModOverlayJournal>(Wire.EncodeMetadata(next));
                after = PackageStaging.Key(tx.TargetRoot, ModOverlayTransactions.JournalManifest(tx).Id) + ".overlay";
            }
            journal.Records.Add(new LocationRecordChange { BeforeName = name, AfterName = after, Before = old, After = next });
        }
        // Adds a retry record for the pending sync only if no state file with that name was
        // already recorded.
        if (sync?.Pending != null && retryAfterMove)
        {
            var name = "retry-" + sync.Pending.Id + ".modsync";
            if (!journal.Records.Any(r => r.BeforeName == name))
            {
                var old = Wire.DecodeMetadata<JsonObject>(Wire.EncodeMetadata(sync))!;
                var next = (JsonObject)old.DeepClone();
                RelocateJson(next, oldPath, newPath);
                journal.Records.Add(new LocationRecordChange { BeforeName = name, AfterName = name, Before = old, After = next });
            }
        }
        // Bindings are rebuilt after path rewriting so each group's packages are derived from its
        // verified plan again.
        foreach (var record in journal.Records.Where(r => r.AfterName.EndsWith(".modgroup", StringComparison.Ordinal)))
            record.After = Wire.DecodeMetadata<JsonObject>(Wire.EncodeMetadata(OrderRelocatedGroup(Wire.DecodeMetadata<ModGroupJournal>(Wire.EncodeMetadata(record.After)))));
        foreach (var record in journal.Records.Where(r => r.AfterName.EndsWith(".contentrecover", StringComparison.Ordinal)))
        {
            var rest = Wire.DecodeMetadata<ContentRecoveryRemoval>(Wire.EncodeMetadata(record.After));
            rest.Before = OrderRelocatedGroup(rest.Before);
            rest.After = OrderRelocatedGroup(rest.After);
            record.After = Wire.DecodeMetadata<JsonObject>(Wire.EncodeMetadata(rest));
        }
        // Rebuilds the switch's Previous and Candidate groups from their plans. The baseline
        // records are located with Single, which throws if a name is missing or repeated.
        foreach (var record in journal.Records.Where(r => r.AfterName.EndsWith(".modswitch", StringComparison.Ordinal)))
        {
            var version = Wire.DecodeMetadata<ModVersionChangeJournal>(Wire.EncodeMetadata(record.After))!;
            var baselines = Enumerable.Range(0, version.Baselines.Count).Select(i =>
                Wire.DecodeMetadata<ModOverlayJournal>(Wire.EncodeMetadata(journal.Records.Single(r => r.AfterName ==
                    BaselineName(version.SwitchId, i)).After!))!).ToArray();
            version.Previous = OrderRelocatedGroup(version.Previous);
            version.Candidate = OrderRelocatedGroup(version.Candidate);
            // Baseline i is matched to Previous.Packages[i] by operation. The reference takes the
            // hash of the relocated baseline, and the baseline record is rewritten to that same
            // content, so hash and file stay in step.
            for (int i = 0; i < version.Baselines.Count; i++)
            {
                var group = version.Previous.Packages[i];
                var tx = baselines.Single(a => a.Operation == group.Operation);
                version.Baselines[i] = new ModBaselineReference { PackageId = group.PackageId, Hash = Wire.Hash(Wire.Encode(tx)) };
                journal.Records.Single(r => r.AfterName == BaselineName(version.SwitchId, i)).After =
                    Wire.DecodeMetadata<JsonObject>(Wire.EncodeMetadata(tx));
            }
            ValidateSwitch(version);
            record.After = Wire.DecodeMetadata<JsonObject>(Wire.EncodeMetadata(version));
        }
        foreach (var record in journal.Records.Where(r => r.AfterName.EndsWith(".modgroup", StringComparison.Ordinal)))
            Validate(Wire.DecodeMetadata<ModGroupJournal>(Wire.EncodeMetadata(record.After)));
        // Records whose name and content did not change are dropped, so the journal only rewrites
        // files the move affects.
        journal.Records.RemoveAll(r => r.BeforeName == r.AfterName &&
            Wire.Hash(Wire.EncodeMetadata(r.Before)) == Wire.Hash(Wire.EncodeMetadata(r.After)));
        // Two records resolving to one file name, such as two overlays with the same new key,
        // would overwrite each other, so the move stops.
        if (journal.Records.Select(r => r.AfterName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != journal.Records.Count)
            throw new IOException("Relocated evidence collides");
        if (Wire.EncodeMetadata(journal).Length > ContentCapacity.MetadataBytes) throw new IOException("Location recovery metadata exceeds available memory");
        // Cancellation is last honoured before the write. Once the journal exists, the move is
        // completed or resumed, not abandoned.
        ct.ThrowIfCancellationRequested();
        state.Write(LocationStateName, journal);
        checkpoint?.Invoke("LocationPrepared");
        CompleteTargetReassignment(registry, journal);
    }

    /// <summary>
    /// Returns true only when an unfinished location journal was found and its completion was run.
    /// </summary>
    public bool ResumeTargetReassignment(StateStore registry)
    {
        var journal = state.Read<ContentLocationJournal>(LocationStateName);
        if (journal == null || journal.Phase == "Completed") return false;
        using var sync = new SynchronizationGate(stateRoot, game: null);
        using var overlay = new OverlayGate(stateRoot);
        using var _ = game.Acquire();
        // The journal is read again after the gates are taken, because another holder may have
        // completed it after the first unlocked check.
        journal = state.Read<ContentLocationJournal>(LocationStateName);
        if (journal == null || journal.Phase == "Completed") return false;
        CompleteTargetReassignment(registry, journal);
        return true;
    }
}
