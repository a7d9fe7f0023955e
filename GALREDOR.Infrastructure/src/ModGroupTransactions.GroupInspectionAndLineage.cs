/*
 * Checks that installed mod content still matches its recorded evidence, and that ownership
 * changes are backed by a connected chain of journals. RequireDeltaOwnershipLineage gathers the
 * version-change and recovery journals for one operation, validates them and passes them to a
 * fixed-point closure over group ids. InspectActiveCore is shared by the public and internal
 * inspection entry points. Under the overlay gate it pins the group journal, then each target,
 * overlay journal, staging directory, backup directory and file, comparing identity, size and
 * hash. It commits the verification caches only after a full, unfiltered and valid pass.
 * Retirement lookup, prepared-instance checks and instance layout matching reuse the same pinning
 * and identity rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Does nothing unless more than one group claims the operation. Version journals of schemas 11
    /// to 14 count as edges when the operation appears in their retained deltas or replay overlays,
    /// and each edge is validated before use. Recovery removals whose After side carries the
    /// operation become further links.
    /// </summary>
    void RequireDeltaOwnershipLineage(IEnumerable<ModVersionChangeJournal> versions, string operation, HashSet<string> owners)
    {
        if (owners.Count <= 1) return;
        var edges = versions.Where(v => (v.Schema is 11 or 12 or 13 or 14) && (DeltaRetained(v).Any(b => b.Operation == operation) || v.ReplayEntries.Any(r => r.Overlay.Operation == operation))).ToArray();
        foreach (var edge in edges) ValidateDeltaSelection(edge);
        var recoveries = state.ReadAll<ContentRecoveryRemoval>(".contentrecover")
            .Where(r => r.After.Packages.Any(b => b.Operation == operation)).ToArray();
        foreach (var removal in recoveries)
        {
            ValidateRecoveryRemoval(removal);
            // A recovery that has not reached Completed cannot prove the transfer, so the whole
            // check fails instead of skipping it.
            if (removal.Phase != "Completed") throw new IOException("Recovery ownership transfer is incomplete");
        }
        RequireValidatedOwnershipLineage(edges, recoveries, operation, owners);
    }
    /// <summary>
    /// Builds the set of group ids reachable from one owner through edges, replay overlays and
    /// recovery removals, treating every link as undirected, then requires every owner to be in
    /// that set. Reachability is symmetric, so which owner HashSet.First returns does not change
    /// the outcome.
    /// </summary>
    static void RequireValidatedOwnershipLineage(
        IEnumerable<ModVersionChangeJournal> edges,
        IEnumerable<ContentRecoveryRemoval> recoveries,
        string operation,
        HashSet<string> owners)
    {
        if (owners.Count <= 1) return;
        var identities = new HashSet<string>(StringComparer.Ordinal) { owners.First() };
        bool changed;
        // Repeats full passes until one adds nothing, so links listed in any order still connect.
        // Example: owners {A, C}, an edge A to B and a recovery B to C. The first pass adds B from
        // the edge and C from the recovery; the second pass adds nothing, and the subset test
        // passes.
        do
        {
            changed = false;
            foreach (var edge in edges)
            {
                // A link is followed only when one end is already reachable; both ends are then
                // added.
                if (!identities.Contains(edge.Previous.GroupId) && !identities.Contains(edge.Candidate.GroupId)) continue;
                changed |= identities.Add(edge.Previous.GroupId);
                changed |= identities.Add(edge.Candidate.GroupId);
            }
            foreach (var edge in edges)
                foreach (var replay in edge.ReplayEntries.Where(r => r.Overlay.Operation == operation))
                {
                    // Replay overlays of this operation link the overlay's group to the edge's
                    // candidate group.
                    if (!identities.Contains(replay.Overlay.GroupId) && !identities.Contains(edge.Candidate.GroupId)) continue;
                    changed |= identities.Add(replay.Overlay.GroupId);
                    changed |= identities.Add(edge.Candidate.GroupId);
                }
            foreach (var removal in recoveries)
            {
                if (!identities.Contains(removal.Before.GroupId) && !identities.Contains(removal.After.GroupId)) continue;
                changed |= identities.Add(removal.Before.GroupId);
                changed |= identities.Add(removal.After.GroupId);
            }
        }
        while (changed);
        // An owner outside the reachable set means some ownership change has no journal linking it
        // to the others.
        if (!owners.IsSubsetOf(identities))
            throw new IOException("Staging ownership transfer lacks complete selection evidence");
    }
    /// <summary>Reports inspection progress as package, files done and files total.</summary>
    public Action<string, int, int>? InspectionProgress { get; set; }
    /// <summary>
    /// When set, and cached verification is not required, InspectActiveCore creates one
    /// OverlayHashCache per package and commits it together with the verification cache.
    /// </summary>
    internal bool PreferOverlayHashes { get; set; }
    /// <summary>
    /// These three counters are reset at the start of each InspectActiveCore call. Hashed and
    /// reused are copied from the content verification cache at the end; targets counts distinct
    /// target roots checked for external changes.
    /// </summary>
    internal int InspectionFilesHashed { get; private set; }
    internal int InspectionFilesReused { get; private set; }
    internal int InspectionTargetsChecked { get; private set; }

    /// <summary>
    /// Passed to each ContentVerificationCache as RequireCached; it also prevents overlay hash
    /// caches from being created.
    /// </summary>
    internal bool RequireCachedVerification { get; set; }

    /// <summary>
    /// Called before and after each file, so the callback sees the done count advance one file at a
    /// time.
    /// </summary>
    void ReportInspection(string package, int done, int total)
    {
        try { InspectionProgress?.Invoke(package, done, total); }
        catch (Exception cause)
        {
            // Progress is presentation only; failure evidence must not alter the
            // operation result it was merely observing.
            _ = cause;
        }
    }

    /// <summary>Verifies the active group and its overlays under the overlay gate and
    /// returns a copy of the group journal.</summary>
    public ModGroupJournal InspectActive(StateStore registry, string groupId, CancellationToken ct = default)
        => InspectActiveCore(registry, groupId, null, ct: ct);

    /// <summary>Revalidates only the packages of the given operations.</summary>
    internal ModGroupJournal InspectApplied(
        StateStore registry, string groupId, IEnumerable<string> operations, CancellationToken ct)
        => InspectActiveCore(registry, groupId, null, gateHeld: false, ct: ct,
            appliedOperations: new(operations, StringComparer.Ordinal));

    /// <summary>
    /// Limits inspection to packages and files whose paths relate to one of the given paths in
    /// either direction, as AffectedPath decides. Originals are not rechecked in this mode.
    /// </summary>
    internal ModGroupJournal InspectChanged(StateStore registry, string groupId, string[] paths, CancellationToken ct)
        => InspectActiveCore(registry, groupId, null, gateHeld: false, ct: ct, changedPaths: paths);

    /// <summary>
    /// True when path equals a change, lies under it, or contains it, ignoring case. Example with
    /// backslash separators: the change C:\Mods\ is trimmed to C:\Mods and given one separator.
    /// C:\Mods\A\x.lua then matches, while C:\ModsOld does not, because the separator is required.
    /// </summary>
    static bool AffectedPath(string path, string[] changes) => changes.Any(change =>
        path.Equals(change, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(change.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase) ||
        change.StartsWith(path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A non-null missing list switches to repair mode: absent roots and files are collected
    /// instead of failing, and a root whose identity changed is recorded instead of rejected.
    /// onlyOperation, appliedOperations and changedPaths each narrow which packages and files are
    /// checked. Any narrowing, or any missing content, stops the caches from being committed.
    /// </summary>
    ModGroupJournal InspectActiveCore(StateStore registry, string groupId,
        List<MissingContentPackage>? missing, string? onlyOperation = null, bool gateHeld = false,
        CancellationToken ct = default, HashSet<string>? appliedOperations = null, string[]? changedPaths = null)
    {
        ct.ThrowIfCancellationRequested();
        // groupId goes through AdministrationRules.Hash before it is used to build a journal file
        // name; the return value is not used.
        AdministrationRules.Hash(groupId);
        // Callers that already hold the overlay gate pass gateHeld, so the gate is not taken
        // twice; the using declaration releases it when the method returns.
        using var gate = gateHeld ? null : new OverlayGate(stateRoot);
        // Every pin added below stays in this collection until the method returns, so the
        // journals, directories and files stay pinned for the whole inspection.
        using var pins = new OverlayPins();
        pins.Add(NativeFiles.PinAncestors(stateRoot));
        var group = ReadOnlyFilePin.ReadOwned<ModGroupJournal>(stateRoot, groupId + ".modgroup", pins)
            ?? throw new IOException("Missing active group evidence");
        var plan = Validate(group);
        // A journal naming another group, any phase other than Active, or an unfinished activation
        // rejects the inspection.
        if (group.GroupId != groupId || group.Phase != "Active" || !group.ActivationCompleted) throw new IOException("Group is not completely active");
        ct.ThrowIfCancellationRequested();
        RequireNoGroupVersionChange(state, groupId, ct: ct);
        // The cache is keyed by the hash of the encoded group journal, so results recorded for one
        // journal's contents are not reused for different contents.
        var cacheIdentity = Wire.Hash(Wire.Encode(group));
        var cache = new ContentVerificationCache(stateRoot, cacheIdentity) { RequireCached = RequireCachedVerification };
        InspectionFilesReused = InspectionTargetsChecked = InspectionFilesHashed = 0;
        var inspectedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var valid = true;
        var hashCaches = new List<OverlayHashCache>();
        // Uses the same three filters as the loop below, so the progress total matches what the
        // loop reports. Reused entries skipped in applied mode and unaffected files skipped in
        // changed mode are still counted and reported as done.
        var totalFiles = group.Packages
            .Where(b => (onlyOperation is null || b.Operation == onlyOperation) &&
                        (appliedOperations is null || appliedOperations.Contains(b.Operation)) &&
                        (changedPaths is null || AffectedPath(SafePaths.Resolve(b.TargetRoot,
                            plan.Packages.ReadManifest(b.PackageId).Root), changedPaths)))
            .Sum(b => plan.Packages.ReadManifest(b.PackageId).Files.Count);
        var done = 0;
        ReportInspection("", done, totalFiles);
        foreach (var binding in group.Packages)
        {
            ct.ThrowIfCancellationRequested();
            if (onlyOperation is not null && binding.Operation != onlyOperation) continue;
            if (appliedOperations is not null && !appliedOperations.Contains(binding.Operation)) continue;
            var manifest = plan.Packages.ReadManifest(binding.PackageId);
            if (changedPaths is not null &&
                !AffectedPath(SafePaths.Resolve(binding.TargetRoot, manifest.Root), changedPaths)) continue;
            // Different selected groups can share SDR or Saved Games.  Every
            // checked package must therefore prove freedom from concurrent
            // external tree/metadata changes, not only the newly changed root.
            if (inspectedTargets.Add(ModOverlayTransactions.NormalizeRoot(binding.TargetRoot)))
            {
                RequireNoVersionChange(state, binding.TargetRoot, null, true, ct);
                ++InspectionTargetsChecked;
            }
            var confirmed = pins.Add(new ConfirmedModTarget(registry, binding.TargetRoot));
            // The confirmed target kind is mapped to the manifest's target names; both the
            // identity recorded in the binding and the manifest's declared kind must still match.
            var target = confirmed.Kind == DcsPathKind.Installation ? "DcsInstallation" : "SavedGames";
            if (confirmed.Identity != binding.TargetIdentity || manifest.Target != target) throw new IOException("Active target identity or kind changed");
            // The overlay journal is named by the staging key of target root and package id.
            var overlay = ReadOnlyFilePin.ReadOwned<ModOverlayJournal>(stateRoot,
                PackageStaging.Key(binding.TargetRoot, binding.PackageId) + ".overlay", pins)
                ?? throw new IOException("Missing pinned active overlay evidence");
            ValidateBoundChild(overlay, group, binding, plan);
            // Entries must pair one to one with manifest files, and the overlay's signing key must
            // encode to the same hash as the group's key under the overlay's KeyId.
            if (overlay.Phase != "Active" || overlay.Entries is null || overlay.Entries.Count != manifest.Files.Count ||
                Wire.Hash(Wire.Encode(overlay.SigningKey)) != Wire.Hash(Wire.Encode(group.Keys[overlay.Document.KeyId])))
                throw new IOException("Active overlay is incomplete or its trust evidence changed");
            var root = SafePaths.Resolve(binding.TargetRoot, manifest.Root);
            var staged = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/new");
            var backup = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/originals");
            // In repair mode an absent root is recorded as missing; without a missing list the
            // root must exist with the recorded identity.
            var missingRoot = missing != null && PinRepairAbsence(root, pins);
            string recreatedRoot = "";
            if (!missingRoot)
            {
                if (missing == null) PinReadyDirectory(root, overlay.TargetIdentity, pins);
                else
                {
                    pins.Add(NativeFiles.PinAncestors(root));
                    var present = pins.Add(new DirectoryPin(root));
                    // A present root with a different identity is treated as recreated. Its
                    // identity is kept for the report, and its files are then hashed without
                    // caches.
                    if (present.Identity != overlay.TargetIdentity) recreatedRoot = present.Identity;
                }
            }
            // Stage and backup directories must keep their recorded identities; a mismatch is
            // reported with the write step matching each directory.
            PinReadyDirectory(staged, overlay.StageIdentity, pins, FailureStep.WriteStage);
            PinReadyDirectory(backup, overlay.BackupIdentity, pins, FailureStep.WriteOriginal);
            var overlayHashes = PreferOverlayHashes && !RequireCachedVerification
                ? new OverlayHashCache(stateRoot, binding.Operation) : null;
            if (overlayHashes is not null) hashCaches.Add(overlayHashes);
            var missingFiles = new List<int>();
            for (var i = 0; i < manifest.Files.Count; i++)
            {
                // Reports before the work, so a long hash still shows the current package; done
                // advances only after the file is handled.
                ReportInspection(binding.PackageId, done, totalFiles);
                ct.ThrowIfCancellationRequested();
                var entry = overlay.Entries[i];
                ModOverlayTransactions.ValidateEntry(entry, manifest.Files[i]);
                // In applied mode, reused entries are counted as done without touching the disk.
                if (appliedOperations is not null && entry.Reused)
                {
                    ReportInspection(binding.PackageId, ++done, totalFiles);
                    continue;
                }
                var candidate = SafePaths.Resolve(root, entry.Path);
                if (changedPaths is not null && !AffectedPath(candidate, changedPaths)) { ReportInspection(binding.PackageId, ++done, totalFiles); continue; }
                // In repair mode an absent file only records its index. Caches are bypassed when
                // the root was recreated, forcing a direct hash comparison.
                if (missing is not null && PinRepairAbsence(candidate, pins))
                    missingFiles.Add(i);
                else
                    PinReadyFile(candidate, entry.Installed, pins,
                        recreatedRoot == "" ? cache : null, ct, recreatedRoot == "" ? overlayHashes : null);
                // Entries that were not reused have a return path in the stage directory that must
                // be empty, and may have an original in the backup directory.
                if (!entry.Reused)
                {
                    var staging = SafePaths.Resolve(staged, entry.Path);
                    pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(staging)));
                    RequireReadyReturnPathAbsent(staging);
                    // Originals are checked only in an unfiltered inspection. Backups are named by
                    // entry index in eight invariant digits, so entry 7 reads from 00000007.
                    if (entry.Original is not null && appliedOperations is null && changedPaths is null)
                        PinReadyFile(SafePaths.Resolve(backup, i.ToString("D8", System.Globalization.CultureInfo.InvariantCulture)), entry.Original, pins,
                            recreatedRoot == "" ? cache : null, ct, recreatedRoot == "" ? overlayHashes : null);
                }
                ReportInspection(binding.PackageId, ++done, totalFiles);
            }
            // A recreated root that lacks any retained file is rejected outright rather than
            // reported for repair.
            if (recreatedRoot != "" && missingFiles.Count != 0)
                throw new IOException("Recreated content directory is missing retained files");
            // missing cannot be null here, because both conditions can only be set in repair mode.
            if (missingFiles.Count != 0 || recreatedRoot != "")
            {
                valid = false;
                missing!.Add(new()
                {
                    GroupId = groupId,
                    Binding = binding,
                    Manifest = manifest,
                    Missing = missingFiles,
                    RootMissing = missingRoot,
                    RecreatedRootIdentity = recreatedRoot
                });
            }
        }
        ct.ThrowIfCancellationRequested();
        // Cache results are persisted only after a valid pass over every package and file;
        // filtered or repair-producing passes leave the caches uncommitted.
        if (valid && onlyOperation is null && appliedOperations is null && changedPaths is null)
        {
            cache.Commit();
            foreach (var hashCache in hashCaches) hashCache.Commit();
        }
        InspectionFilesHashed = cache.Hashed;
        InspectionFilesReused = cache.Reused;
        // Returns the group decoded from its own encoding, not the instance read through the pin.
        return Wire.DecodeMetadata<ModGroupJournal>(Wire.Encode(group));
    }

    /// <summary>A group is retired when exactly one completed retirement receipt names it
    /// and its group journal no longer exists.</summary>
    public bool IsRetiredGroup(string groupId) => IsRetiredGroupCore(groupId, false);
    internal bool IsRetiredGroupHeld(string groupId) => IsRetiredGroupCore(groupId, true);
    /// <summary>
    /// Scans every retirement receipt in the state root. Each receipt is validated and must name
    /// its own file's operation and the pinned state directory identity, even when it does not list
    /// the group, so any inconsistent receipt fails the lookup. A group named by two receipts, or
    /// by one that is not Completed, throws as ambiguous.
    /// </summary>
    bool IsRetiredGroupCore(string groupId, bool gateHeld)
    {
        AdministrationRules.Hash(groupId);
        using var gate = gateHeld ? null : new OverlayGate(stateRoot);
        using var pins = new OverlayPins();
        pins.Add(NativeFiles.PinAncestors(stateRoot));
        var root = pins.Add(new DirectoryPin(stateRoot));
        // The while-held directory snapshot and per-object pins prevent receipt
        // replacement between discovery and inspection of a same-operation claimant.
        var matched = false;
        foreach (var path in Directory.EnumerateFiles(stateRoot, "*.modretire"))
        {
            var journal = ReadOnlyFilePin.ReadOwned<ModRetirementJournal>(stateRoot, Path.GetFileName(path), pins)
                ?? throw new IOException("Missing retirement receipt");
            ValidateRetirement(journal);
            if (journal.Operation != Path.GetFileNameWithoutExtension(path) || journal.StateIdentity != root.Identity)
                throw new IOException("Retirement receipt identity differs");
            if (!journal.Groups.Contains(groupId)) continue;
            if (journal.Phase != "Completed" || matched) throw new IOException("Group retirement is incomplete or ambiguous");
            matched = true;
        }
        // A completed retirement whose group journal can still be read is contradictory and
        // throws; unmatched groups return false without this check.
        if (matched && ReadOnlyFilePin.ReadOwned<ModGroupJournal>(stateRoot, groupId + ".modgroup", pins) != null)
            throw new IOException("Retired group evidence unexpectedly remains");
        return matched;
    }
    /// <summary>
    /// File.GetAttributes also succeeds for a directory, so any existing entry counts as occupied.
    /// Only FileNotFoundException means absent; other errors propagate.
    /// </summary>
    static void RequireReadyReturnPathAbsent(string path)
    {
        try { File.GetAttributes(path); }
        catch (FileNotFoundException) { return; }
        throw new IOException("Mod return path is occupied");
    }
    /// <summary>
    /// Pins the directory and its ancestors and requires the recorded identity; a different
    /// identity is raised as an external race at the given step.
    /// </summary>
    static void PinReadyDirectory(string path, string identity, OverlayPins pins, FailureStep step = FailureStep.Transfer)
    {
        try
        {
            pins.Add(NativeFiles.PinAncestors(path));
            if (pins.Add(new DirectoryPin(path)).Identity != identity)
                throw new ContextIOException(new() { Step = step, Cause = FailureCause.ExternalRaceDetected }, null);
        }
        catch (Exception cause) when (cause is not IFailureContext &&
            (cause is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception))
        {
            // Exceptions that already implement IFailureContext pass through unchanged; other I/O,
            // access and Win32 failures are wrapped with the step attached.
            var context = FailureContext.Capture(cause);
            context.Step = step;
            throw new ContextIOException(context, cause);
        }
    }
    /// <summary>
    /// Compares identity and length first, then checks the content hash. The hash check goes either
    /// through the verification cache, which may reuse a prior result, or directly over the pinned
    /// handle. A passing file is then recorded in the overlay hash cache when one is given.
    /// </summary>
    static void PinReadyFile(
        string path, FileEvidence evidence, OverlayPins pins, ContentVerificationCache? cache = null,
        CancellationToken ct = default, OverlayHashCache? overlay = null)
    {
        pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(path)));
        var file = pins.Add(ReadOnlyFilePin.Open(path));
        if (NativeFiles.Identity(file.SafeFileHandle) != evidence.Identity || file.Length != evidence.Size)
            throw new IOException("Active mod file or original evidence changed");
        if (cache is not null) cache.Verify(path, file, evidence, ct, overlay);
        else if (Wire.Hash(file) != evidence.Hash) throw new IOException("Active mod file or original evidence changed");
        ct.ThrowIfCancellationRequested();
        overlay?.RecordVerified(path, file, evidence);
    }
    /// <summary>Verifies the signed snapshot and checks the candidate staging of the
    /// given bindings under the overlay gate.</summary>
    public void InspectPreparedInstances(SignedDocument snapshot, IReadOnlyCollection<ModGroupBinding> bindings)
    {
        // Re-decodes the snapshot from its own encoding, so verification works on a freshly
        // decoded value rather than the caller's object.
        snapshot = Wire.DecodeMetadata<SignedDocument>(Wire.Encode(snapshot));
        var plan = VerifiedContentPlan.Verify(snapshot, keys, 0);
        InspectPreparedInstances(plan, bindings);
    }
    internal void InspectPreparedInstances(VerifiedContentPlan plan, IReadOnlyCollection<ModGroupBinding> bindings)
    {
        using var overlaySize = PerformanceTrace.Measure(PerformanceStep.OverlaySize, 0);
        var selected = Wire.DecodeMetadata<List<ModGroupBinding>>(Wire.Encode(bindings));
        // Bindings are decoded the same way. More than ContentDependencyPlan.MaximumPackages
        // entries, or any null entry, rejects the call before any operation or id is checked.
        if (selected.Count > ContentDependencyPlan.MaximumPackages || selected.Any(b => b is null)) throw new IOException("Invalid prepared instances");
        foreach (var binding in selected)
        {
            AdministrationRules.Hash(binding.Operation);
            AdministrationRules.Id(binding.PackageId);
        }
        // The gate is held while state root ancestors are pinned and staging is verified;
        // VerifyCandidateStaging receives a journal carrying only the selected bindings.
        using var gate = new OverlayGate(stateRoot);
        using var pins = NativeFiles.PinAncestors(stateRoot);
        VerifyCandidateStaging(new ModGroupJournal { Packages = selected }, plan);
    }

    /// <summary>
    /// Checks that a new selection can follow the previous group without silently moving roots or
    /// reusing changed instances. Returns the count of previous plus selected bindings, or 0 when
    /// nothing is selected; for example, 3 previous and 2 selected bindings return 5.
    /// </summary>
    internal static int MatchInstanceLayout(ModGroupJournal previous, VerifiedContentPlan oldPlan,
        List<ModGroupBinding> selected, VerifiedContentPlan newPlan, bool targetChange, bool retainInstances = false)
    {
        var oldMetadata = oldPlan.Packages.ActivationOrder.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        var newMetadata = newPlan.Packages.ActivationOrder.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var kind in new[] { "SavedGames", "DcsInstallation" })
        {
            var oldRoots = new HashSet<string>(
                previous.Packages.Where(b => oldMetadata[b.PackageId].Target == kind).Select(b => b.TargetRoot), StringComparer.Ordinal);
            var newRoots = new HashSet<string>(
                selected.Where(b => newMetadata[b.PackageId].Target == kind).Select(b => b.TargetRoot), StringComparer.Ordinal);
            // For each target kind, the set of target roots may change only when targetChange is
            // set or one side has no packages of that kind.
            if (!targetChange && oldRoots.Count != 0 && newRoots.Count != 0 && !oldRoots.SetEquals(newRoots))
                throw new IOException("Instance target set change requires explicit target migration");
        }
        // Prior roots are resolved with forward slashes for overlap checks. They are built only
        // when something is selected and stay aligned by index with previous.Packages.
        var priorPaths = selected.Count == 0 ? Array.Empty<string>() :
            previous.Packages.Select(b => SafePaths.Resolve(b.TargetRoot, oldMetadata[b.PackageId].Root).Replace('\\', '/')).ToArray();
        foreach (var binding in selected)
        {
            // SingleOrDefault throws if the previous group lists the operation twice. An operation
            // already present is accepted only with retainInstances, an identically encoded
            // binding and an unchanged manifest hash.
            var prior = previous.Packages.SingleOrDefault(p => p.Operation == binding.Operation);
            if (prior != null && (!retainInstances ||
                Wire.Hash(Wire.Encode(prior)) != Wire.Hash(Wire.Encode(binding)) ||
                oldMetadata[prior.PackageId].ManifestHash != newMetadata[binding.PackageId].ManifestHash))
                throw new IOException("Instance version change needs fresh staging");
            var candidate = newMetadata[binding.PackageId];
            var candidateRoot = SafePaths.Resolve(binding.TargetRoot, candidate.Root).Replace('\\', '/');
            for (var index = 0; index < previous.Packages.Count; index++)
            {
                var old = previous.Packages[index];
                var oldMeta = oldMetadata[old.PackageId];
                var oldRoot = priorPaths[index];
                // The same package id, ignoring case, must also match exactly in case, root and
                // target kind.
                if (old.PackageId.Equals(binding.PackageId, StringComparison.OrdinalIgnoreCase))
                {
                    if (old.PackageId != binding.PackageId || oldMeta.Root != candidate.Root || oldMeta.Target != candidate.Target)
                        throw new IOException("Retained instance package roots require explicit migration");
                }
                else if (ContentClient.Overlaps(oldRoot, candidateRoot))
                {
                    // Different packages with overlapping roots are allowed only when both are
                    // missions and their manifests claim no overlapping paths.
                    if (oldMeta.Type != "Mission" || candidate.Type != "Mission" ||
                        ContentTargetRules.OverlappingClaims(oldPlan.Packages.ReadManifest(oldMeta.Id),
                            newPlan.Packages.ReadManifest(candidate.Id)))
                        throw new IOException("Cross-version instance root takeover is not supported");
                }
                // Checked for every pair: neither side's content root may overlap the other side's
                // work root.
                if (ContentClient.Overlaps(candidateRoot, old.WorkRoot.Replace('\\', '/')) ||
                    ContentClient.Overlaps(oldRoot, binding.WorkRoot.Replace('\\', '/')))
                    throw new IOException("Instance staging overlaps prior or candidate content");
            }
        }
        return priorPaths.Length + selected.Count;
    }

    /// <summary>A relocation keeps the exact package selection and must move it to a
    /// different target set.</summary>
    static void RequireLocalInstanceMove(ModGroupJournal previous, List<ModGroupBinding> selected)
    {
        // Package ids are compared ordinally as sets, so order and duplicates do not matter.
        if (previous.Packages.Count == 0 || selected.Count == 0 ||
            !new HashSet<string>(previous.Packages.Select(p => p.PackageId), StringComparer.Ordinal).SetEquals(selected.Select(p => p.PackageId)))
            throw new IOException("Instance relocation must retain the exact package selection");
        // Staging keys combine target root and package id, so an identical key set means nothing
        // moved. Example: the same two packages, one moved to a new root, give a different key set
        // and pass.
        if (new HashSet<string>(previous.Packages.Select(p => PackageStaging.Key(p.TargetRoot, p.PackageId)), StringComparer.Ordinal)
            .SetEquals(selected.Select(p => PackageStaging.Key(p.TargetRoot, p.PackageId))))
            throw new IOException("Instance relocation requires a different explicit target set");
    }
}
