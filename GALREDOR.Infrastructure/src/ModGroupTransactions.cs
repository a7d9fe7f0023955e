/*
 * Manages journaled recovery and inspection of registered mod groups whose records live in
 * protected local state. Re-confirming target identities is a two-phase step:
 * ReconfirmTargetIdentities finds bindings whose target folder identity no longer matches the
 * record, builds a recovery record holding the group before and after the change, pins every
 * involved directory and file, and writes that record. CompleteIdentityRecovery then rewrites each
 * affected overlay record and the group record before marking the recovery Completed. An
 * unfinished record is resumed on the next call instead of a new one being built. Other members
 * report location problems, move a relocated package folder back, list pending withdrawals and
 * refuse work while unfinished journals overlap it.
 */
using GALREDOR.Protocol;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Key of the identity recovery record. IdentityRecoveryStatus, RequireNoIdentityRecovery and
    /// the reconfirmation path all read it.
    /// </summary>
    private const string IdentityRecoveryName = "content-identity.state";
    internal const string LocationStateName = "content-location.state";
    /// <summary>
    /// Key of the workspace recovery record; here it is read only by RequireNoIdentityRecovery.
    /// </summary>
    private const string WorkspaceRecoveryName = "content-workspace.state";
    /// <summary>
    /// Several operations gate and pin this directory. Its directory identity is stored in recovery
    /// records and withdrawal reservations and compared again later, so a replaced state folder is
    /// rejected.
    /// </summary>
    private readonly string stateRoot;
    private readonly ProtectedLocalState state;
    private readonly IReadOnlyDictionary<string, PublicKey> keys;
    /// <summary>
    /// Acquired for the whole of RestoreMovedPackage and released when that method returns.
    /// </summary>
    private readonly IGameGuard game;
    /// <summary>
    /// Optional callback that receives a step name after each durable write; null skips
    /// notification.
    /// </summary>
    private readonly Action<string>? checkpoint;
    private readonly VersionScope? switchScope;
    /// <summary>
    /// A Completed record maps to MetadataConfirmed and any other phase to Pending; Packages counts
    /// the child overlay records. With no stored record a default status is returned.
    /// </summary>
    public ContentIdentityRecoveryStatus IdentityRecoveryStatus() =>
        state.Read<ContentIdentityRecovery>(IdentityRecoveryName) is { } recovery
            ? new() { Phase = recovery.Phase == "Completed" ? "MetadataConfirmed" : "Pending",
                Packages = recovery.Children.Count, StartedUtc = recovery.StartedUtc, CompletedUtc = recovery.CompletedUtc }
            : new();
    /// <summary>
    /// Passes when each record is either absent or Completed, and throws on the first one still
    /// unfinished, checking workspace recovery before identity recovery.
    /// </summary>
    internal static void RequireNoIdentityRecovery(ProtectedLocalState store)
    {
        if (store.Read<ContentWorkspaceRecovery>(WorkspaceRecoveryName) is { Phase: not "Completed" }) throw new IOException("Workspace confirmation requires recovery first");
        if (store.Read<ContentIdentityRecovery>(IdentityRecoveryName) is { Phase: not "Completed" }) throw new IOException("Target identity confirmation requires recovery first");
    }

    /// <summary>
    /// Returns true when a recovery ran, either resumed or newly built, and false when every
    /// selected target still has its recorded identity. The gate and the pin list stay held until
    /// the method returns, and disposing the list releases every pin added to it.
    /// </summary>
    internal bool ReconfirmTargetIdentities(StateStore registry, string groupId, IReadOnlyCollection<string> selected, Func<ContentManifest, bool> allowed, CancellationToken ct)
    {
        using var guard = new OverlayGate(stateRoot);
        using var pins = new OverlayPins();
        pins.Add(NativeFiles.PinAncestors(stateRoot, false));
        // An unfinished record must belong to the same group. It is finished with the current
        // selection and filter, and these must still admit all of its targets, because completion
        // pins them again.
        if (state.Read<ContentIdentityRecovery>(IdentityRecoveryName) is { Phase: not "Completed" } existing)
        {
            if (existing.Before.GroupId != groupId) throw new IOException("Identity recovery group changed");
            CompleteIdentityRecovery(registry, existing, selected, allowed, pins, ct);
            return true;
        }
        var group = ReadRecoveryGroup(groupId);
        var plan = Validate(group);
        // Selected roots are compared case-insensitively and grouped so each target folder is
        // opened once. Example: two bindings recorded with identity X on root A, where A now
        // reports Y, both become stale, while a binding on root B whose identity still matches
        // does not.
        var stale = group.Packages.Where(b => selected.Contains(b.TargetRoot, StringComparer.OrdinalIgnoreCase))
            .GroupBy(b => b.TargetRoot, StringComparer.OrdinalIgnoreCase)
            .SelectMany(bindings =>
            {
                // When PinRepairAbsence returns true for the root, that root contributes no stale
                // bindings.
                if (PinRepairAbsence(bindings.Key, pins)) return [];
                // This target is disposed after the comparison; the loop below pins it again and
                // keeps it.
                using var target = new ConfirmedModTarget(registry, bindings.Key);
                return bindings.Where(b => target.Identity != b.TargetIdentity).ToArray();
            }).ToArray();
        // With nothing stale, no record is written and no state changes.
        if (stale.Length == 0) return false;
        // These checks run before any record is written, so a refusal leaves state untouched.
        RequireRecoveryBoundary(groupId);
        RequireNoPendingRepair(state);
        if (group.Phase != "Active" || !group.ActivationCompleted) throw new IOException("Identity recovery needs a stable active group");
        // After is rebuilt from the encoded group so the loop can change its target identities
        // while Before keeps the recorded values. ValidateIdentityRecovery rejects any other
        // difference between the two.
        var journal = new ContentIdentityRecovery { Before = group, After = Wire.DecodeMetadata<ModGroupJournal>(Wire.Encode(group)),
            StateIdentity = pins.Add(new DirectoryPin(stateRoot)).Identity, StartedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
        // Each stale binding keys a child overlay record by its operation. Single throws if the
        // operation does not name exactly one binding in After.
        foreach (var binding in stale)
        {
            ct.ThrowIfCancellationRequested();
            var target = pins.Add(new ConfirmedModTarget(registry, binding.TargetRoot));
            var child = ReadBoundChild(group, binding, plan);
            journal.Children.Add(binding.Operation, child);
            journal.After.Packages.Single(b => b.Operation == binding.Operation).TargetIdentity = target.Identity;
        }
        // Validation and pinning of every file come before the write, so a stored record describes
        // a state that was fully checked and held.
        ValidateIdentityRecovery(journal);
        PinIdentityRecovery(registry, journal, selected, allowed, pins, ct);
        if (Wire.EncodeMetadata(journal).Length > ContentCapacity.MetadataBytes) throw new IOException("Identity recovery exceeds metadata capacity");
        ct.ThrowIfCancellationRequested();
        // The record is durable before any overlay or group record changes. An interruption after
        // this point is resumed through the unfinished-record branch above.
        state.Write(IdentityRecoveryName, journal);
        checkpoint?.Invoke("IdentityPrepared");
        // alreadyPinned skips a second pass over the same targets and files.
        CompleteIdentityRecovery(registry, journal, selected, allowed, pins, ct, alreadyPinned: true);
        return true;
    }

    /// <summary>
    /// Requires schema 1, phase Prepared, an Active and activation-completed Before group, and at
    /// least one child. Each child must be Active and its binding's identity must change to a
    /// non-empty value. Rebuilding Before with only those identities replaced must give After.
    /// </summary>
    private static void ValidateIdentityRecovery(ContentIdentityRecovery journal)
    {
        var plan = Validate(journal.Before);
        Validate(journal.After);
        if (journal.Schema != 1 || journal.Phase != "Prepared" || journal.Before.Phase != "Active"
            || !journal.Before.ActivationCompleted || journal.Children.Count == 0) throw new IOException("Invalid identity recovery");
        var expected = Wire.DecodeMetadata<ModGroupJournal>(Wire.Encode(journal.Before));
        foreach (var pair in journal.Children)
        {
            var outdated = journal.Before.Packages.Single(b => b.Operation == pair.Key);
            var updated = journal.After.Packages.Single(b => b.Operation == pair.Key);
            ValidateBoundChild(pair.Value, journal.Before, outdated, plan);
            if (pair.Value.Phase != "Active" || updated.TargetIdentity == outdated.TargetIdentity || string.IsNullOrEmpty(updated.TargetIdentity))
                throw new IOException("Invalid target identity transition");
            expected.Packages.Single(b => b.Operation == pair.Key).TargetIdentity = updated.TargetIdentity;
        }
        if (!EqualRepair(expected, journal.After)) throw new IOException("Identity recovery changes more than target identity");
    }

    /// <summary>
    /// The child stored in the record keeps the old value that completion compares against. This
    /// returns a rebuilt child whose TargetRootIdentity is the binding's new identity.
    /// </summary>
    private static ModOverlayJournal IdentityRecoveredChild(ContentIdentityRecovery journal, ModGroupBinding binding)
    {
        var child = Wire.DecodeMetadata<ModOverlayJournal>(Wire.Encode(journal.Children[binding.Operation]));
        child.TargetRootIdentity = binding.TargetIdentity;
        return child;
    }

    /// <summary>
    /// For each changed binding, checks that its target is selected and allowed, that the target
    /// identity equals After's, and that the manifest target kind matches the folder kind. It then
    /// pins the package root, the stage and backup folders, each installed file and, for entries
    /// that are not reused, an empty return slot plus any original backup.
    /// </summary>
    private void PinIdentityRecovery(StateStore registry, ContentIdentityRecovery journal,
        IReadOnlyCollection<string> selected, Func<ContentManifest, bool> allowed, OverlayPins pins, CancellationToken ct)
    {
        var plan = Validate(journal.Before);
        foreach (var binding in journal.After.Packages.Where(b => journal.Children.ContainsKey(b.Operation)))
        {
            ct.ThrowIfCancellationRequested();
            var manifest = plan.Packages.ReadManifest(binding.PackageId);
            if (!selected.Contains(binding.TargetRoot, StringComparer.OrdinalIgnoreCase) || !allowed(manifest))
                throw new IOException("Identity recovery target is not enabled");
            var target = pins.Add(new ConfirmedModTarget(registry, binding.TargetRoot));
            // The manifest names SavedGames or DcsInstallation; a target of another kind than the
            // one named fails here.
            if (target.Identity != binding.TargetIdentity || manifest.Target != (target.Kind == DcsPathKind.SavedGames ? "SavedGames" : "DcsInstallation"))
                throw new IOException("Identity recovery target changed");
            var child = journal.Children[binding.Operation];
            var packageRoot = SafePaths.Resolve(binding.TargetRoot, manifest.Root);
            // When PinRepairAbsence returns false, the package root must be a ready directory with
            // the child's recorded identity.
            if (!PinRepairAbsence(packageRoot, pins)) PinReadyDirectory(packageRoot, child.TargetIdentity, pins);
            var newRoot = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/new");
            var originalRoot = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/originals");
            PinReadyDirectory(newRoot, child.StageIdentity, pins, FailureStep.BeforeInstallationStamp);
            PinReadyDirectory(originalRoot, child.BackupIdentity, pins, FailureStep.BeforeBackupStamp);
            // Entries pair with manifest files by index, so entry i is validated against file i.
            for (var i = 0; i < child.Entries.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var entry = child.Entries[i]; ModOverlayTransactions.ValidateEntry(entry, manifest.Files[i]);
                var destination = SafePaths.Resolve(packageRoot, entry.Path);
                if (!PinRepairAbsence(destination, pins)) PinReadyFile(destination, entry.Installed, pins, ct: ct);
                if (!entry.Reused)
                {
                    if (!PinRepairAbsence(SafePaths.Resolve(newRoot, entry.Path), pins)) throw new IOException("Identity recovery return slot is occupied");
                    // Originals are stored under the entry index padded to eight digits; index 7
                    // is read from "00000007".
                    if (entry.Original is not null) PinReadyFile(SafePaths.Resolve(originalRoot, i.ToString("D8", CultureInfo.InvariantCulture)), entry.Original, pins, ct: ct);
                }
            }
        }
    }

    /// <summary>
    /// Ordering is validate, recheck the state root identity, pin, compare, then write overlays,
    /// the group and finally the Completed record. Each stored value may equal either the old or
    /// the new form, so a run interrupted after any checkpoint can repeat its writes and still
    /// reach the same end state.
    /// </summary>
    private void CompleteIdentityRecovery(StateStore registry, ContentIdentityRecovery journal,
        IReadOnlyCollection<string> selected, Func<ContentManifest, bool> allowed, OverlayPins pins, CancellationToken ct, bool alreadyPinned = false)
    {
        ValidateIdentityRecovery(journal);
        if (pins.Add(new DirectoryPin(stateRoot)).Identity != journal.StateIdentity) throw new IOException("Identity recovery state changed");
        if (!alreadyPinned) PinIdentityRecovery(registry, journal, selected, allowed, pins, ct);
        var current = state.Read<ModGroupJournal>(journal.Before.GroupId + ".modgroup");
        // A group already equal to After means an earlier run got as far as writing it.
        if (!EqualRepair(current, journal.Before) && !EqualRepair(current, journal.After)) throw new IOException("Identity recovery group changed");
        foreach (var binding in journal.After.Packages.Where(b => journal.Children.ContainsKey(b.Operation)))
        {
            var key = PackageStaging.Key(binding.TargetRoot, binding.PackageId) + ".overlay";
            var oldValue = journal.Children[binding.Operation];
            var newValue = IdentityRecoveredChild(journal, binding);
            var stored = state.Read<ModOverlayJournal>(key);
            // Any third value means another operation has taken over this overlay since the record
            // was prepared.
            if (!EqualRepair(stored, oldValue) && !EqualRepair(stored, newValue))
                throw new IOException("Identity recovery ownership changed");
            ct.ThrowIfCancellationRequested();
            state.Write(key, newValue);
            checkpoint?.Invoke("IdentityOverlaySaved");
        }
        state.Write(journal.After.GroupId + ".modgroup", journal.After);
        checkpoint?.Invoke("IdentityGroupSaved");
        // Completed is written last, so until then RequireNoIdentityRecovery and resumption still
        // see the recovery as open.
        journal.Phase = "Completed";
        journal.CompletedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        state.Write(IdentityRecoveryName, journal);
        checkpoint?.Invoke("IdentityCompleted");
    }

    /// <summary>
    /// Throws when the group record is missing; otherwise returns the group only after it has been
    /// validated.
    /// </summary>
    internal ModGroupJournal ReadRecoveryGroup(string groupId)
    {
        var group = state.Read<ModGroupJournal>(groupId + ".modgroup") ?? throw new IOException("Missing registered group");
        Validate(group);
        return group;
    }

    /// <summary>
    /// Yields at most one issue per binding. Checks run in order: the target folder identity, then
    /// whether the package folder exists, then, when requested, every installed file. Example: a
    /// matching identity with a missing package folder gives PackageDirectoryMissing and skips the
    /// file checks.
    /// </summary>
    public IReadOnlyList<ContentLocationIssue> LocationIssues(string groupId, CancellationToken ct = default, bool includeFileConflicts = false)
    {
        using var guard = new OverlayGate(stateRoot);
        using var pins = NativeFiles.PinAncestors(stateRoot, false);
        var group = state.Read<ModGroupJournal>(groupId + ".modgroup") ?? throw new IOException("Missing active group");
        var plan = Validate(group);
        var issues = new List<ContentLocationIssue>();
        foreach (var binding in group.Packages)
        {
            ct.ThrowIfCancellationRequested();
            var manifest = plan.Packages.ReadManifest(binding.PackageId);
            var expected = SafePaths.Resolve(binding.TargetRoot, manifest.Root);
            string? detail = null; var reason = "Unknown";
            int? diagnosticHResult = null;
            int? diagnosticNative = null;
            try
            {
                // The ancestor and target pins are held only for the identity comparison.
                using (var ancestor = NativeFiles.PinAncestors(binding.TargetRoot, false))
                using (var target = new DirectoryPin(binding.TargetRoot))
                {
                    if (target.Identity != binding.TargetIdentity)
                    {
                        // Detail texts are German user-facing messages; DiagnosticReason carries
                        // the fixed English code.
                        detail = "Die Identität des registrierten Zielordners hat sich geändert."; reason = "TargetIdentityChanged";
                    }
                }
                if (detail is null && !Directory.Exists(expected))
                {
                    detail = "Der registrierte Paketordner wurde verschoben oder fehlt."; reason = "PackageDirectoryMissing";
                }
                if (detail is null && includeFileConflicts)
                {
                    var child = ReadBoundChild(group, binding, plan);
                    using var pinnedPackage = new OverlayPins();
                    // The verification cache is keyed by a hash of the encoded group, so a changed
                    // group gets a separate cache.
                    var cache = new ContentVerificationCache(stateRoot, Wire.Hash(Wire.Encode(group)));
                    foreach (var entry in child.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        PinReadyFile(SafePaths.Resolve(expected, entry.Path), entry.Installed, pinnedPackage, cache, ct);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException)
            {
                diagnosticHResult = ex.HResult;
                diagnosticNative = (ex as Win32Exception)?.NativeErrorCode;
                reason = includeFileConflicts ? "PackageFilesUnavailable" : "TargetUnavailable";
                detail = includeFileConflicts
                    ? "Paketdateien fehlen, wurden verschoben oder verändert. Eine gezielte Rücknahme ist möglich."
                    : "Der registrierte Zielordner ist nicht erreichbar.";
            }
            if (detail is not null) issues.Add(new()
            {
                PackageId = binding.PackageId, Name = ContentPackRules.Name(manifest),
                RegisteredTarget = binding.TargetRoot, ExpectedPath = expected,
                Detail = detail, DiagnosticReason = reason, DiagnosticHResult = diagnosticHResult, DiagnosticNativeError = diagnosticNative
            });
        }
        return issues;
    }

    /// <summary>
    /// Moves a folder chosen by the user back to the binding's recorded package location. This
    /// happens only when that folder is the same directory recorded for the package and every
    /// installed file in it still matches.
    /// </summary>
    public void RestoreMovedPackage(string groupId, string packageId, string selected, CancellationToken ct = default)
    {
        using var guard = new OverlayGate(stateRoot);
        using var game = this.game.Acquire();
        using var pins = new OverlayPins();
        pins.Add(NativeFiles.PinAncestors(stateRoot, false));
        var group = state.Read<ModGroupJournal>(groupId + ".modgroup") ?? throw new IOException("Missing active group");
        var plan = Validate(group);
        // The selection is normalized before its parent and the folder itself are pinned.
        selected = ModOverlayTransactions.NormalizeRoot(selected);
        pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(selected), false));
        var source = pins.Add(new DirectoryPin(selected));
        // Picks the binding whose recorded child identity equals the selected folder's identity;
        // Single throws when none or several match.
        var binding = group.Packages.Single(b => b.PackageId == packageId && ReadBoundChild(group, b, plan).TargetIdentity == source.Identity);
        var manifest = plan.Packages.ReadManifest(packageId);
        var child = ReadBoundChild(group, binding, plan);
        var destination = SafePaths.Resolve(binding.TargetRoot, manifest.Root);
        // Paths are compared with forward slashes, so a selection inside the work root or the
        // state root is refused whatever separators it uses.
        if (ContentClient.Overlaps(selected.Replace('\\', '/'), binding.WorkRoot.Replace('\\', '/'))
            || ContentClient.Overlaps(selected.Replace('\\', '/'), stateRoot.Replace('\\', '/')))
            throw new IOException("Selected folder overlaps private evidence");
        if (source.Identity != child.TargetIdentity)
            throw new IOException("Selected folder is not the recorded package; copied folders require a new import");
        foreach (var entry in child.Entries)
        {
            ct.ThrowIfCancellationRequested();
            PinReadyFile(SafePaths.Resolve(selected, entry.Path), entry.Installed, pins, ct: ct);
        }
        // The selected folder already contains the exact recorded bytes. Release
        // pins only to satisfy Windows' move rules, then verify the same folder
        // under a path lock at its old parent and the recorded game parent.
        // Earlier identity and byte checks remain valid for ordinary local
        // content; never recursively hash a large mod again in this recovery path.
        pins.Dispose();
        // Both parents are pinned again, and the destination parent is created when missing,
        // before the folder is reopened with rename rights.
        using var oldParent = NativeFiles.PinAncestors(Path.GetDirectoryName(selected), false);
        using var newParent = NativeFiles.PinOrCreateAncestors(Path.GetDirectoryName(destination));
        using var movable = new DirectoryPin(selected, canRename: true);
        ct.ThrowIfCancellationRequested();
        if (movable.Identity != child.TargetIdentity) throw new IOException("Selected folder changed during review");
        // An existing file or folder at the destination stops the move, so nothing there is
        // overwritten.
        if (Directory.Exists(destination) || File.Exists(destination)) throw new IOException("Recorded destination is occupied; existing files are preserved");
        movable.RenameTo(destination);
        checkpoint?.Invoke("PackagePositionRestored");
    }

    /// <summary>
    /// Holds both the sync queue gate and the overlay gate while scanning, so neither kind of
    /// operation runs during the scan. Returns zero or one active withdrawal.
    /// </summary>
    public IReadOnlyList<PendingContentWithdrawal> PendingContentWithdrawals()
    {
        using var syncGate = new LocalOperationGate("Global\\GALREDOR.SyncQueue.", stateRoot);
        using var fileGate = new LocalOperationGate("Global\\GALREDOR.Overlay.", stateRoot);
        using var ancestors = NativeFiles.PinAncestors(stateRoot, false);
        using var root = new DirectoryPin(stateRoot);
        List<PendingContentWithdrawal> active = [];
        foreach (var file in Directory.EnumerateFiles(stateRoot, "*.contentwithdraw"))
        {
            var operation = Path.GetFileNameWithoutExtension(file);
            var reservation = state.Read<ContentWithdrawalReservation>(Path.GetFileName(file))
                ?? throw new IOException("Missing withdrawal state");
            ContentWithdrawalSafety.Validate(reservation, operation);
            // Cancelled and Completed reservations are skipped before the state root identity is
            // compared.
            if (reservation.Phase is "Cancelled" or "Completed") continue;
            if (root.Identity != reservation.StateIdentity) throw new IOException("Withdrawal state root replaced");
            RequireReservedReview(reservation);
            var review = state.Read<ContentWithdrawalReview>(operation + ".contentreview");
            active.Add(new()
            {
                Operation = operation, Phase = reservation.Phase, Purpose = review!.Plan.Purpose,
                Targets = [.. review.Plan.RequiredTargets.Select(t => t.Path)]
            });
        }
        // More than one active withdrawal is treated as a conflict rather than listed.
        if (active.Count > 1) throw new IOException("Conflicting content withdrawals require recovery");
        return active;
    }

    /// <summary>
    /// Returns the pins for the caller to dispose and hold during the mutation; any exception
    /// disposes them before rethrowing. It blocks when the target root overlaps an unfinished
    /// withdrawal, an unfinished version change, or a group or overlay that is neither Active nor
    /// Inactive. It also blocks when the target path overlaps any non-Inactive group's or overlay's
    /// package folder.
    /// </summary>
    internal static IDisposable PinLegacyMutation(ProtectedLocalState state, string targetRoot, string? targetPath)
    {
        targetRoot = NormalizeLegacyPath(targetRoot);
        RequireNoVersionChange(state, targetRoot);
        var pins = new OverlayPins();
        try
        {
            var root = MigrationLocation.Capture(targetRoot, pins);
            var path = targetPath is null ? null : MigrationLocation.Capture(targetPath, pins);
            foreach (var withdrawal in state.ReadAll<ModWithdrawalJournal>(".modwithdraw"))
            {
                ValidateWithdrawal(withdrawal);
                if (withdrawal.Phase != "Completed" && withdrawal.Plan!.RequiredTargets.Any(
                    p => root.Overlaps(MigrationLocation.Capture(p, pins))))
                    throw new IOException("Mod withdrawal reserves this physical target");
            }
            foreach (var switchJournal in state.ReadAll<ModVersionChangeJournal>(".modswitch"))
            {
                ValidateSwitch(switchJournal);
                if (switchJournal.Phase != "Committed" && switchJournal.Phase != "RolledBack"
                    && switchJournal.Previous.Packages.Concat(switchJournal.Candidate.Packages)
                        .Any(binding => root.Overlaps(MigrationLocation.Capture(binding.TargetRoot, pins))))
                    throw new IOException("Mod version change reserves this physical target");
            }
            foreach (var group in state.ReadAll<ModGroupJournal>(".modgroup"))
            {
                var plan = Validate(group);
                if (group.Phase == "Inactive") continue;
                foreach (var binding in group.Packages)
                {
                    if (group.Phase != "Active" && root.Overlaps(MigrationLocation.Capture(binding.TargetRoot, pins)))
                        throw new IOException("Mod group requires recovery before another file operation");
                    if (path is not null && path.Overlaps(MigrationLocation.Capture(
                        SafePaths.Resolve(binding.TargetRoot, plan.Packages.ReadManifest(binding.PackageId).Root), pins)))
                        throw new IOException("Legacy file operation overlaps a reserved mod group");
                }
            }
            foreach (var overlay in state.ReadAll<ModOverlayJournal>(".overlay"))
            {
                var manifest = ModOverlayTransactions.JournalManifest(overlay);
                // Any phase other than the four listed stops the operation, so unknown recovery
                // evidence is kept.
                if (overlay.Phase is not ("Prepared" or "Active" or "Restoring" or "Inactive")) throw new IOException("Unknown mod state; preserve recovery evidence");
                if (overlay.Phase == "Inactive") continue;
                if (overlay.Phase != "Active" && root.Overlaps(MigrationLocation.Capture(overlay.TargetRoot, pins)))
                    throw new IOException("Mod overlay requires recovery before another file operation");
                if (path is not null && path.Overlaps(MigrationLocation.Capture(SafePaths.Resolve(overlay.TargetRoot, manifest.Root), pins)))
                    throw new IOException("Legacy file operation overlaps a managed mod");
            }
            return pins;
        }
        catch { pins.Dispose(); throw; }
    }

    /// <summary>
    /// Normalizes the root and turns backslashes into forward slashes, the form that the overlap
    /// checks compare.
    /// </summary>
    private static string NormalizeLegacyPath(string path) => ModOverlayTransactions.NormalizeRoot(path).Replace('\\', '/');

    /// <summary>
    /// Allows only the named group to be Active; every other group must be Inactive. Example: with
    /// A Active and B Inactive, passing A succeeds, while passing B throws because A is Active
    /// without being the named group.
    /// </summary>
    internal void RequireRecoveryBoundary(string activeGroup)
    {
        RequireNoLocationRecovery(state);
        ContentWithdrawalSafety.RequireNoPending(stateRoot);
        RequireNoRetirement(state);
        foreach (var op in state.ReadAll<ModVersionChangeJournal>(".modswitch"))
        {
            ValidateSwitch(op);
            if (op.Phase is not "Committed" and not "RolledBack") throw new IOException("Interrupted file transaction must finish its recorded recovery before withdrawal");
        }
        foreach (var group in state.ReadAll<ModGroupJournal>(".modgroup"))
        {
            Validate(group);
            // An active group is the recorded, usable state. Every
            // other group phase is still an unfinished mutation.
            if (group.Phase != "Inactive" && (group.GroupId != activeGroup || group.Phase != "Active"))
                throw new IOException("Group file recovery is still open");
        }
        // Legacy file journals count as finished only when Committed or RolledBack.
        foreach (var op in state.ReadAll<FileJournal>(".files"))
            if (op.Phase is not "Committed" and not "RolledBack") throw new IOException("A legacy file transaction still needs recovery");
    }

    /// <summary>
    /// Delegates to RebindSelectionVerification with the same before and after groups.
    /// </summary>
    internal void TransferRecoveryVerification(ModGroupJournal before, ModGroupJournal after) =>
        RebindSelectionVerification(before, after);
}
