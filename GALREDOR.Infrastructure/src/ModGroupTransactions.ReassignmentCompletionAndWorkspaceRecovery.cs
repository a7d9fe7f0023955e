/*
 * Finishes a prepared move of a mod target from an old path to a new one. It rewrites recorded
 * state files, moves the registry entry, carries personal local-content packages along, deletes
 * records left under old names, refreshes the verification receipt and finally marks the journal
 * Completed. It also queues and cancels content withdrawals bound to a reviewed plan. It also
 * repairs overlay workspaces whose stage, originals or target directory identity no longer matches
 * the overlay journal. All of this shares `state`, `stateRoot` and the optional `checkpoint`
 * callback, which is invoked after each durable write. Recovery records are written before the
 * work they describe, so a rerun can resume from them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Replays a journal in the Prepared phase, and each step tolerates being run again: a record
    /// may already hold its After content, an old file may already be gone, and each child
    /// reassignment resumes from its own journal.
    /// </summary>
    private void CompleteTargetReassignment(StateStore registry, ContentLocationJournal journal)
    {
        AdministrationRules.Hash(journal.ActiveGroup);
        // Only a schema-1 journal still in Prepared, and one that really changes the path, is
        // replayed; a Completed journal is rejected instead of being run twice.
        if (journal.Schema != 1 || journal.Phase != "Prepared" || journal.OldPath == journal.NewPath)
            throw new IOException("Invalid location recovery journal");
        using OverlayPins pins = new();
        // The state root and the new path are pinned and their directory identities are compared
        // with the ones recorded at prepare time, so a replaced directory stops recovery before
        // any record is written.
        pins.Add(NativeFiles.PinAncestors(stateRoot, false));
        pins.Add(NativeFiles.PinAncestors(journal.NewPath, false));
        if (pins.Add(new DirectoryPin(stateRoot, false, false)).Identity != journal.StateIdentity ||
            pins.Add(new DirectoryPin(journal.NewPath, false, false)).Identity != journal.Identity)
            throw new IOException("Relocation roots changed during recovery");
        foreach (LocationRecordChange change in journal.Records)
        {
            // Contents are compared by hashing their metadata encoding. A record is accepted if it
            // is absent, still equal to Before (not yet rewritten) or equal to After (rewritten by
            // an interrupted earlier run); any other content means something else changed it.
            JsonObject? current = state.Read<JsonObject>(change.AfterName);
            if (current is not null &&
                Wire.Hash(Wire.EncodeMetadata(current)) != Wire.Hash(Wire.EncodeMetadata(change.Before)) &&
                Wire.Hash(Wire.EncodeMetadata(current)) != Wire.Hash(Wire.EncodeMetadata(change.After)))
                throw new IOException("Recorded content changed during relocation");
            state.Write(change.AfterName, change.After);
            checkpoint?.Invoke("LocationRecord:" + change.AfterName);
        }
        // The registry entry moves only after every record holds its After content.
        registry.ReassignRecordedTarget(journal.OldPath, journal.NewPath, journal.Kind);
        checkpoint?.Invoke("LocationRegistry");
        // Personal packages bound to the old path are moved next, using the same registry whose
        // entry has just been reassigned.
        ReassignPersonalTargets(registry, journal);
        // Only records whose name changed leave an old file behind. They are deleted after the new
        // copies and the registry are in place, so a crash before this point still leaves the old
        // record readable.
        foreach (LocationRecordChange change in journal.Records.Where(r => r.BeforeName != r.AfterName))
        {
            string path = SafePaths.Resolve(stateRoot, change.BeforeName);
            // A missing old file means an earlier run already deleted it.
            if (!File.Exists(path)) continue;
            JsonObject? prior = state.Read<JsonObject>(change.BeforeName);
            if (prior is null ||
                Wire.Hash(Wire.EncodeMetadata(prior)) != Wire.Hash(Wire.EncodeMetadata(change.Before)))
                throw new IOException("Prior record changed during relocation");
            using OwnedFilePin pin = new(path,
                new LocalFileLedger(stateRoot, null).EvidenceFor(change.BeforeName));
            pin.Delete();
        }
        // Runs before the journal is marked Completed; failures of the caught kinds are swallowed
        // inside, so they do not block completion.
        RenewRelocatedVerification(journal);
        // Completed is persisted last; ReassignPersonalTargets relies on this phase to skip a
        // child whose reassignment already finished.
        journal.Phase = "Completed";
        state.Write(LocationStateName, journal);
        checkpoint?.Invoke("LocationCompleted");
    }

    /// <summary>
    /// Makes a best-effort renewal of the verification receipt. Each file key is remapped through
    /// RelocatedPath and upper-cased, and the receipt's Context is switched from the hash of the
    /// old group journal to the hash of the new one. Any caught failure leaves the cache untouched.
    /// </summary>
    private void RenewRelocatedVerification(ContentLocationJournal journal)
    {
        try
        {
            // If more than one record matches, SingleOrDefault throws InvalidOperationException,
            // which is caught below, and no renewal happens.
            LocationRecordChange? change = journal.Records.SingleOrDefault(
                r => r.BeforeName == journal.ActiveGroup + ".modgroup");
            if (change is null) return;
            // The stored JsonObject values are round-tripped through the metadata encoding to read
            // them as group journals.
            ModGroupJournal before = Wire.DecodeMetadata<ModGroupJournal>(Wire.EncodeMetadata(change.Before));
            ModGroupJournal after = Wire.DecodeMetadata<ModGroupJournal>(Wire.EncodeMetadata(change.After));
            ContentVerificationCache.Receipt? receipt =
                state.Read<ContentVerificationCache.Receipt>("content-verification.cache");
            // A receipt is renewed only if it was made for the pre-move group state. A receipt
            // already renewed on an earlier run has Context equal to the after hash, so it is left
            // as is.
            if (receipt is null || receipt.Schema != 1 || receipt.Context != Wire.Hash(Wire.Encode(before)))
                return;
            // If two keys become equal after upper-casing, ToDictionary throws ArgumentException,
            // which is caught, and the receipt is not rewritten.
            receipt.Files = receipt.Files.ToDictionary(
                p => RelocatedPath(p.Key, journal.OldPath, journal.NewPath).ToUpperInvariant(),
                p => p.Value, StringComparer.Ordinal);
            receipt.Context = Wire.Hash(Wire.Encode(after));
            state.Write("content-verification.cache", receipt);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            InvalidOperationException or CryptographicException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// Callers treat a null result as no earlier reassignment at this root.
    /// </summary>
    public ContentLocationJournal LastTargetReassignment() =>
        state.Read<ContentLocationJournal>(LocationStateName);

    /// <summary>
    /// Preflight for a reassignment. Every visible personal package bound to oldPath must be
    /// stable, and its target, workspace directories and files must already be found at the
    /// relocated locations with their recorded identities. All pins go into `held`, so they stay
    /// held for the caller.
    /// </summary>
    private void RequireStablePersonalTargets(
        string oldPath, string newPath, OverlayPins held, CancellationToken ct)
    {
        // Personal packages live in a local-content directory next to the state root; with no
        // directory or no index there is nothing to check.
        string roots = Path.Combine(Path.GetDirectoryName(stateRoot)!, "local-content");
        if (!Directory.Exists(roots)) return;
        held.Add(NativeFiles.PinAncestors(roots, false));
        LocalContentIndex? index = new ProtectedLocalState(roots).Read<LocalContentIndex>("index.json");
        if (index is null) return;
        foreach (LocalContentRecord record in index.Packages.Where(p => !p.Hidden &&
            p.Bindings.Any(b => b.TargetRoot.Equals(oldPath, StringComparison.OrdinalIgnoreCase))))
        {
            // A package in any phase other than Active or Inactive is mid-operation and blocks the
            // reassignment.
            if (record.Phase is not "Active" and not "Inactive")
                throw new IOException("Personal packages at this target need a stable state before reassignment");
            AdministrationRules.Hash(record.Id);
            string child = SafePaths.Resolve(roots, record.Id);
            held.Add(NativeFiles.PinAncestors(child, false));
            if (record.TargetChange is not null)
                throw new IOException("Personal target change requires recovery first");
            // A child instance rooted at the package directory reads its group and overlay
            // journals with this instance's keys.
            ModGroupTransactions childTransactions = new(child, keys, new RelocationBorrowedGuard(), null);
            ModGroupJournal group = childTransactions.ReadRecoveryGroup(record.GroupId);
            VerifiedContentPlan plan = Validate(group);
            // The package's phase in the personal index must match its own group journal.
            if (group.Phase != record.Phase)
                throw new IOException("Personal registry and group state differ");
            foreach (ModGroupBinding binding in group.Packages.Where(b => b.TargetRoot.Equals(oldPath,
                StringComparison.OrdinalIgnoreCase)))
            {
                ct.ThrowIfCancellationRequested();
                ContentManifest manifest = plan.Packages.ReadManifest(binding.PackageId);
                ModOverlayJournal overlay = childTransactions.ReadBoundChild(group, binding, plan);
                // The directory at newPath must carry the identity the binding recorded, i.e. the
                // same directory now found under the new path.
                if (held.Add(new DirectoryPin(newPath, false, false)).Identity != binding.TargetIdentity)
                    throw new IOException("Personal target identity differs");
                PinReadyDirectory(SafePaths.Resolve(newPath, manifest.Root), overlay.TargetIdentity, held,
                    FailureStep.DetachedContentStructure);
                // The work root is relocated the same way as the target before its stage and
                // originals directories are pinned.
                string childWorkPath = RelocatedPath(binding.WorkRoot, oldPath, newPath);
                PinReadyDirectory(SafePaths.Resolve(childWorkPath,
                    binding.Operation + "/new"), overlay.StageIdentity, held,
                    FailureStep.WorkspaceOperationBinding);
                PinReadyDirectory(SafePaths.Resolve(childWorkPath,
                    binding.Operation + "/originals"), overlay.BackupIdentity, held,
                    FailureStep.OriginalBackupBinding);
                // File-level pins are taken only for Active groups; Inactive groups are checked at
                // directory level only.
                if (group.Phase == "Active")
                foreach (ModOverlayEntry entry in overlay.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    PinReadyFile(SafePaths.Resolve(SafePaths.Resolve(
                        newPath, manifest.Root), entry.Path), entry.Installed, held,
                        null, ct, null);
                    // Backups are named by entry index in eight digits, so entry 3 maps to
                    // "originals/00000003". Reused entries and entries without an original have no
                    // backup.
                    if (!entry.Reused && entry.Original is not null)
                        PinReadyFile(SafePaths.Resolve(childWorkPath,
                            binding.Operation + "/originals/" + overlay.Entries.IndexOf(entry).ToString("D8")),
                            entry.Original, held, null, ct, null);
                }
            }
        }
    }

    /// <summary>
    /// Holds the overlay gate on the local-content root. For each matching package it runs or
    /// resumes that package's own reassignment, then rewrites the package's bindings in the index.
    /// The index is written once, after the loop.
    /// </summary>
    private void ReassignPersonalTargets(
        StateStore registry, ContentLocationJournal journal)
    {
        string roots = Path.Combine(Path.GetDirectoryName(stateRoot)!, "local-content");
        if (!Directory.Exists(roots)) return;
        using var rootGate = new OverlayGate(roots, null, null);
        using var held = NativeFiles.PinAncestors(roots, false);
        ProtectedLocalState rootState = new(roots);
        LocalContentIndex? index = rootState.Read<LocalContentIndex>("index.json");
        if (index is null) return;
        // If a crash happens mid-loop, the index is not rewritten, but each child's journal
        // records its progress, so a rerun resumes it.
        bool changed = false;
        foreach (LocalContentRecord record in index.Packages.Where(p => !p.Hidden &&
            p.Bindings.Any(b => b.TargetRoot.Equals(journal.OldPath, StringComparison.OrdinalIgnoreCase))))
        {
            if (record.Phase is not "Active" and not "Inactive")
                throw new IOException("Personal package state changed during reassignment");
            AdministrationRules.Hash(record.Id);
            string child = SafePaths.Resolve(roots, record.Id);
            ProtectedLocalState childState = new(child);
            if (record.TargetChange is not null)
                throw new IOException(
                    "Personal target change must finish before moving its directory");
            ModGroupJournal group = childState.Read<ModGroupJournal>(
                record.GroupId + ".modgroup") ?? throw new IOException("Missing personal group proof");
            Validate(group);
            ModGroupTransactions transactions = new(child, group.Keys,
                new RelocationBorrowedGuard(), null);
            // A child journal for the same old and new pair is resumed if unfinished and skipped
            // if Completed. Otherwise a fresh child reassignment starts, with registryAlreadyMoved
            // because the caller has already moved the registry entry.
            ContentLocationJournal? previousChild = transactions.LastTargetReassignment();
            if (previousChild is not null && previousChild.OldPath == journal.OldPath &&
                previousChild.NewPath == journal.NewPath)
            {
                if (previousChild.Phase != "Completed")
                    transactions.ResumeTargetReassignment(registry);
            }
            else
                transactions.ReassignMovedTargetCore(registry, record.GroupId, journal.OldPath,
                    journal.NewPath, CancellationToken.None, registryAlreadyMoved: true,
                    allowMissingContent: false);
            // These binding changes reach disk only through the single index write after the loop.
            foreach (ModGroupBinding binding in record.Bindings )
            {
                binding.TargetRoot = RelocatedPath(binding.TargetRoot,
                    journal.OldPath, journal.NewPath);
                binding.WorkRoot = RelocatedPath(binding.WorkRoot, journal.OldPath,
                    journal.NewPath);
            }
            changed = true;
        }
        if (changed)
            rootState.Write("index.json", index);
    }

    /// <summary>
    /// Queueing is repeatable. An existing Queued reservation is only revalidated against its
    /// review, while a Cancelled or started one is rejected. A new reservation binds the hash of
    /// the current review and the state identity from a fresh revalidation.
    /// </summary>
    public void QueueContentWithdrawal(string operation)
    {
        AdministrationRules.Hash(operation);
        // The synchronization gate, overlay gate and ancestor pins stay held until the method
        // returns, so the reservation is read and written under them.
        using var gate = new SynchronizationGate(stateRoot, operation);
        using var overlay = new OverlayGate(stateRoot, operation, null);
        using var _ = NativeFiles.PinAncestors(stateRoot, false);
        ContentWithdrawalReservation? reservation =
            state.Read<ContentWithdrawalReservation>(operation + ".contentwithdraw");
        if (reservation is not null)
        {
            ContentWithdrawalSafety.Validate(reservation, operation);
            if (reservation.Phase != "Queued")
                throw new IOException("Cancelled withdrawal cannot be replayed");
            RequireReservedReview(reservation);
            return;
        }
        // The plan is revalidated before the reservation exists. Because the review hash is
        // stored, RequireReservedReview can later detect any change to the review.
        ContentWithdrawalPlan plan = RevalidateContentWithdrawalCore(operation);
        ContentWithdrawalReview? review = state.Read<ContentWithdrawalReview>(operation + ".contentreview");
        state.Write(operation + ".contentwithdraw", new ContentWithdrawalReservation
        {
            Operation = operation,
            ReviewHash = Wire.Hash(Wire.Encode(review)),
            StateIdentity = plan.StateIdentity
        });
        checkpoint?.Invoke("ContentWithdrawalQueued");
    }

    /// <summary>
    /// Cancelling an already Cancelled reservation is a no-op. Only a Queued reservation can be
    /// cancelled; once a withdrawal has started it must finish.
    /// </summary>
    public void CancelQueuedContentWithdrawal(string operation)
    {
        AdministrationRules.Hash(operation);
        using var gate = new SynchronizationGate(stateRoot, operation);
        using var overlay = new OverlayGate(stateRoot, operation, null);
        using var _ = NativeFiles.PinAncestors(stateRoot, false);
        ContentWithdrawalReservation reservation =
            state.Read<ContentWithdrawalReservation>(operation + ".contentwithdraw") ??
            throw new IOException("Missing content reservation");
        ContentWithdrawalSafety.Validate(reservation, operation);
        if (reservation.Phase == "Cancelled") return;
        if (reservation.Phase != "Queued")
            throw new IOException("Started content withdrawal must finish; cancellation is unsafe");
        reservation.Phase = "Cancelled";
        state.Write(operation + ".contentwithdraw", reservation);
        checkpoint?.Invoke("ContentWithdrawalCancelled");
    }

    /// <summary>
    /// The stored review must be for the same operation, schema 1, Reviewed, hash to the reserved
    /// value and carry the reserved state identity; only then is its plan validated again.
    /// </summary>
    private void RequireReservedReview(ContentWithdrawalReservation record)
    {
        ContentWithdrawalReview review =
            state.Read<ContentWithdrawalReview>(record.Operation + ".contentreview") ??
            throw new IOException("Missing reserved content review");
        if (review.Operation != record.Operation || review.Schema != 1 || review.Phase != "Reviewed" ||
            Wire.Hash(Wire.Encode(review)) != record.ReviewHash ||
            review.Plan.StateIdentity != record.StateIdentity)
            throw new IOException("Reserved content review changed");
        ValidateContentReviewPlan(review.Plan);
    }

    /// <summary>
    /// Returns the problems written by the last RecoverWorkspaces run, or an empty array if none
    /// were ever written.
    /// </summary>
    public ContentWorkspaceProblem[] WorkspaceProblems() =>
        state.Read<ContentWorkspaceProblem[]>("content-workspace-problems.state") ??
        Array.Empty<ContentWorkspaceProblem>();

    /// <summary>
    /// Returns true if any workspace recovery was completed, including one resumed from a pending
    /// record. Conflicts are collected per binding, the problem list is rewritten, and the method
    /// throws if any conflict remains.
    /// </summary>
    internal bool RecoverWorkspaces(StateStore registry, string groupId,
        IReadOnlyCollection<string> selected, Func<ContentManifest, bool> allowed, CancellationToken ct)
    {
        using var gate = new OverlayGate(stateRoot, null, null);
        ContentWorkspaceRecovery? pending = state.Read<ContentWorkspaceRecovery>(WorkspaceRecoveryName);
        // An unfinished recovery record is completed first, so a crash between writing the record
        // and completing it is resumed before any new scan.
        bool recovered = pending is not null && pending.Phase != "Completed";
        if (recovered)
            CompleteWorkspaceRecovery(registry, groupId, pending!, selected, allowed, ct);
        ModGroupJournal group = ReadRecoveryGroup(groupId);
        VerifiedContentPlan plan = Validate(group);
        List<ContentWorkspaceProblem> problems = new();
        foreach (ModGroupBinding binding in group.Packages)
        {
            ct.ThrowIfCancellationRequested();
            ContentManifest manifest = plan.Packages.ReadManifest(binding.PackageId);
            // Only bindings whose target root is selected and whose manifest passes `allowed` are
            // examined.
            if (!selected.Contains(binding.TargetRoot, StringComparer.OrdinalIgnoreCase) || !allowed(manifest))
                continue;
            ModOverlayJournal overlay = ReadBoundChild(group, binding, plan);
            if (overlay.Phase != "Active") continue;
            string stagePath = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/new");
            string originalsPath = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/originals");
            string targetPath = SafePaths.Resolve(binding.TargetRoot, manifest.Root);
            try
            {
                using OverlayPins pins = new();
                // An absent target root skips the binding entirely.
                if (PinRepairAbsence(binding.TargetRoot, pins)) continue;
                // Constructed and disposed at once, for the confirmation it performs against the
                // registry.
                using (new ConfirmedModTarget(registry, binding.TargetRoot)) { }
                bool stageAbsent = PinRepairAbsence(stagePath, pins);
                bool originalsAbsent = PinRepairAbsence(originalsPath, pins);
                bool stageChanged = stageAbsent ||
                    pins.Add(new DirectoryPin(stagePath, false, false)).Identity != overlay.StageIdentity;
                bool originalsChanged = originalsAbsent ||
                    pins.Add(new DirectoryPin(originalsPath, false, false)).Identity != overlay.BackupIdentity;
                // A missing target directory keeps the recorded identity, so only stage and
                // originals changes can trigger recovery in that case.
                string targetIdentity = PinRepairAbsence(targetPath, pins)
                    ? overlay.TargetIdentity
                    : pins.Add(new DirectoryPin(targetPath, false, false)).Identity;
                if (!stageChanged && !originalsChanged && targetIdentity == overlay.TargetIdentity)
                    continue;
                // Both boundary checks run before any evidence is read or any directory is
                // created.
                RequireRecoveryBoundary(groupId);
                RequireNoPendingRepair(state, null);
                PackageEvidence stage = state.Read<PackageEvidence>(binding.Operation + ".stage") ??
                    throw new IOException("WorkspaceStageReceiptMissing");
                ValidateWorkspaceStage(stage, overlay, binding, manifest);
                for (int index = 0; index < overlay.Entries.Count; index++)
                {
                    ModOverlayEntry entry = overlay.Entries[index];
                    // Entries are matched to manifest files by index, so both lists must be in the
                    // same order.
                    ModOverlayTransactions.ValidateEntry(entry, manifest.Files[index]);
                    string installed = SafePaths.Resolve(targetPath, entry.Path);
                    // Missing installed files are tolerated, but present ones must match their
                    // evidence. A missing original backup is fatal because it cannot be rebuilt.
                    if (!PinRepairAbsence(installed, pins))
                        PinReadyFile(installed, entry.Installed, pins, null, ct, null);
                    if (!entry.Reused && entry.Original is not null)
                    {
                        string original = SafePaths.Resolve(originalsPath,
                            index.ToString("D8", CultureInfo.InvariantCulture));
                        if (PinRepairAbsence(original, pins))
                            throw new IOException("WorkspaceOriginalBackupMissing");
                        PinReadyFile(original, entry.Original, pins, null, ct, null);
                    }
                }
                // Both directories are scanned in full, and any file or folder not covered by
                // evidence becomes a problem. For originals, the expected names are the
                // eight-digit entry indexes.
                ValidateWorkspaceFiles(stagePath, stage.Files, stageAbsent, pins, ct);
                ValidateWorkspaceFiles(originalsPath, overlay.Entries
                    .Select((e, i) => new { e, i })
                    .Where(x => !x.e.Reused && x.e.Original is not null)
                    .Select(x =>
                    {
                        // The evidence is copied and its path replaced by the index name, so entry
                        // 12 is expected as "00000012".
                        FileEvidence proof = Wire.DecodeMetadata<FileEvidence>(Wire.Encode(x.e.Original));
                        proof.Path = x.i.ToString("D8", CultureInfo.InvariantCulture);
                        return proof;
                    }).ToArray(), originalsAbsent, pins, ct);
                // Missing directories, including each entry's parent folder under the stage, are
                // created only after all validation has passed.
                pins.Add(NativeFiles.PinOrCreateAncestors(stagePath));
                pins.Add(NativeFiles.PinOrCreateAncestors(originalsPath));
                foreach (ModOverlayEntry entry in overlay.Entries)
                    pins.Add(NativeFiles.PinOrCreateAncestors(
                        Path.GetDirectoryName(SafePaths.Resolve(stagePath, entry.Path))!));
                // The encode and decode round trip makes an independent copy, so Before keeps the
                // old identities while After gets the new ones.
                ModOverlayJournal after = Wire.DecodeMetadata<ModOverlayJournal>(Wire.Encode(overlay));
                after.TargetIdentity = targetIdentity;
                after.StageIdentity = pins.Add(new DirectoryPin(stagePath, false, false)).Identity;
                after.BackupIdentity = pins.Add(new DirectoryPin(originalsPath, false, false)).Identity;
                PackageEvidence stageAfter = Wire.DecodeMetadata<PackageEvidence>(Wire.Encode(stage));
                stageAfter.RootIdentity = after.StageIdentity;
                ContentWorkspaceRecovery recovery = new()
                {
                    Binding = binding,
                    Before = overlay,
                    After = after,
                    StageBefore = stage,
                    StageAfter = stageAfter
                };
                // The record is persisted before completion, so after a crash the pending-record
                // path at the top of this method finishes it.
                state.Write(WorkspaceRecoveryName, recovery);
                checkpoint?.Invoke("WorkspacePrepared");
                CompleteWorkspaceRecovery(registry, groupId, recovery, selected, allowed, ct);
                recovered = true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // Once a Prepared record exists, the failure is rethrown rather than reported,
                // because that recovery must still be completed.
                if (state.Read<ContentWorkspaceRecovery>(WorkspaceRecoveryName)?.Phase == "Prepared")
                    throw;
                // Known reason messages pass through unchanged; any other failure is reported as
                // WorkspaceEvidenceConflict.
                string[] knownReasons =
                {
                    "WorkspaceStageReceiptMissing", "WorkspaceOriginalBackupMissing",
                    "WorkspaceContainsUnknownFiles", "WorkspaceContainsUnknownDirectory"
                };
                problems.Add(new ContentWorkspaceProblem
                {
                    PackageId = binding.PackageId,
                    Operation = binding.Operation,
                    Reason = knownReasons.Contains(error.Message) ? error.Message : "WorkspaceEvidenceConflict",
                    HResult = error.HResult
                });
            }
        }
        // Written even when empty, which clears problems left by an earlier run.
        state.Write("content-workspace-problems.state", problems.ToArray());
        if (problems.Count != 0)
            throw new IOException("Content workspace conflicts remain");
        return recovered;
    }

    /// <summary>
    /// Beyond the receipt's own checks, the stage must be for this manifest's id and version,
    /// rooted at the overlay's stage identity, and located at the binding's "&lt;operation&gt;/new"
    /// path.
    /// </summary>
    private static void ValidateWorkspaceStage(PackageEvidence stage,
        ModOverlayJournal child, ModGroupBinding binding, ContentManifest manifest)
    {
        ContentInstallationReceipts.ValidateStage(stage, manifest);
        if (stage.PackageId != manifest.Id || stage.Version != manifest.Version ||
            stage.RootIdentity != child.StageIdentity ||
            stage.TargetPath != SafePaths.Resolve(binding.WorkRoot,
                binding.Operation + "/new"))
            throw new IOException("Workspace stage binding differs");
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack. Every file must have matching evidence,
    /// and a folder is allowed only if some expected path lies beneath it. Expected files that are
    /// missing are not reported here.
    /// </summary>
    private static void ValidateWorkspaceFiles(string directory, IEnumerable<FileEvidence> proofs,
        bool absent, OverlayPins pins, CancellationToken ct)
    {
        if (absent) return;
        pins.Add(NativeFiles.PinAncestors(directory, false));
        Dictionary<string, FileEvidence> expected = proofs.ToDictionary(
            p => p.Path, StringComparer.OrdinalIgnoreCase);
        Stack<string> pending = new();
        pending.Push(directory);
        while (pending.Count != 0)
        {
            ct.ThrowIfCancellationRequested();
            string folder = pending.Pop();
            SafePaths.EnsureNoReparsePoints(folder);
            foreach (string file in Directory.GetFiles(folder))
            {
                // Paths are made relative with forward slashes, e.g. "W\op\new\data\a.bin" under
                // "W\op\new" becomes "data/a.bin"; this assumes `directory` has no trailing
                // separator.
                string relative = file.Substring(directory.Length + 1).Replace('\\', '/');
                if (!expected.TryGetValue(relative, out FileEvidence? proof))
                    throw new IOException("WorkspaceContainsUnknownFiles");
                PinReadyFile(file, proof, pins, null, ct, null);
            }
            foreach (string child in Directory.GetDirectories(folder))
            {
                // The trailing slash makes "data/" match "data/a.bin" but not a file named
                // "database".
                string relative = child.Substring(directory.Length + 1).Replace('\\', '/') + "/";
                if (!expected.Keys.Any(path => path.StartsWith(relative,
                    StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("WorkspaceContainsUnknownDirectory");
                pending.Push(child);
            }
        }
    }
}
