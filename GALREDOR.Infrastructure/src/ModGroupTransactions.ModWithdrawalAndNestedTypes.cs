/*
 * Withdraws mod groups and standalone overlays from management in two stages. BuildWithdrawalPlan
 * binds the affected groups, standalone overlays and target roots from the journals into a plan.
 * ContinueWithdrawal later reloads the stored withdrawal record, checks it against current state
 * and restores everything it names, saving the record's phase and calling checkpoint after each
 * step. RequireNoWithdrawal lets other operations see these records, so a bound group or an
 * overlapping target stays reserved. MigrationLocation compares paths by pinned directory
 * identity. VersionScope holds the target gates and the game guard while the work runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Resumes the withdrawal stored under this operation, and can be called again after an
    /// interruption. Every prepared restore is built inside the version scope and held pins before
    /// any journal phase changes.
    /// </summary>
    public void ContinueWithdrawal(string operation)
    {
        AdministrationRules.Hash(operation);
        using var directory = new OverlayGate(stateRoot);
        using var root = NativeFiles.PinAncestors(stateRoot, false);
        // The record is keyed by operation + ".modwithdraw". The check below rejects a record
        // whose stored Operation does not match that key.
        var request = state.Read<ModWithdrawalJournal>(operation + ".modwithdraw") ?? throw new IOException("Missing withdrawal request");
        ValidateWithdrawal(request);
        if (request.Operation != operation) throw new IOException("Withdrawal identity differs");
        // A completed record returns before any version check or lock, so repeat calls after
        // completion do nothing.
        if (request.Phase == "Completed") return;
        foreach (var target in request.Plan.RequiredTargets) RequireNoVersionChange(state, target, operation, true);
        foreach (var original in request.Plan.Groups) RequireNoGroupVersionChange(state, original.GroupId, operation);
        // Gates on every required target and the game guard stay held until this method returns,
        // so preparation and application run under the same scope.
        using var versionScope = new VersionScope(stateRoot, operation, request.Plan.RequiredTargets, game);
        // Pins taken during preparation keep the prepared overlays' paths held through Apply. This
        // object is disposed before versionScope because using variables are released in reverse
        // order.
        using var held = new OverlayPins();
        // If preparation throws, no journal has been changed yet, so a later retry starts from the
        // same phase.
        var work = PrepareWithdrawalWork(request, held);
        ApplyWithdrawalWork(request, work);
    }

    /// <summary>
    /// Re-reads each bound group from current state instead of trusting the copy in the plan. It
    /// returns each group paired with its restore overlays, plus the standalone restores. For
    /// example, a group bound while Active that is now Restoring or Inactive is accepted, while a
    /// group that is now Prepared throws.
    /// </summary>
    private Tuple<List<Tuple<ModGroupJournal, List<PreparedOverlay>>>, List<PreparedOverlay>> PrepareWithdrawalWork(ModWithdrawalJournal request, OverlayPins held)
    {
        var groups = new List<Tuple<ModGroupJournal, List<PreparedOverlay>>>();
        foreach (var original in request.Plan.Groups)
        {
            var group = state.Read<ModGroupJournal>(original.GroupId + ".modgroup") ?? throw new IOException("Missing withdrawal group");
            RequireSameGroup(group, original);
            // A concurrently recovered ordinary transaction may have confirmed
            // or rolled back, but the request must not authorize any other move.
            if (group.ActivationCompleted != original.ActivationCompleted ||
                group.Phase != original.Phase && group.Phase != "Restoring" && group.Phase != "Inactive")
                throw new IOException("Withdrawal group state changed unexpectedly");
            var plan = Validate(group);
            // An Inactive group has already been returned, so it gets an empty restore list.
            // ApplyWithdrawalWork then skips it.
            groups.Add(Tuple.Create(group, group.Phase == "Inactive" ? new List<PreparedOverlay>() : PrepareGroupRestore(group, plan, held)));
        }
        var standalone = PrepareStandaloneWithdrawal(request.Plan, held);
        return Tuple.Create(groups, standalone);
    }

    /// <summary>
    /// Each phase is saved and checkpointed before the matching filesystem step, so a crash resumes
    /// with a journal that matches the work already done. The order is: record to Restoring, then
    /// each group through Restoring to Inactive, then the standalone restores, then the record to
    /// Completed. Standalone restores have no phase of their own. On a rerun they are prepared
    /// again from the plan.
    /// </summary>
    private void ApplyWithdrawalWork(ModWithdrawalJournal request, Tuple<List<Tuple<ModGroupJournal, List<PreparedOverlay>>>, List<PreparedOverlay>> work)
    {
        if (request.Phase == "Completed") return;
        var groups = work.Item1;
        var standalone = work.Item2;
        request.Phase = "Restoring";
        SaveWithdrawal(request);
        checkpoint?.Invoke("WithdrawalRestoring");
        foreach (var entry in groups)
        {
            var group = entry.Item1;
            // Groups finished in an earlier run are already Inactive and are skipped here.
            if (group.Phase == "Inactive") continue;
            group.Phase = "Restoring";
            Save(group);
            checkpoint?.Invoke("WithdrawalGroupRestoring:" + group.GroupId);
            foreach (var overlay in entry.Item2) overlay.Apply();
            group.Phase = "Inactive";
            Save(group);
            checkpoint?.Invoke("WithdrawalGroupReturned:" + group.GroupId);
        }
        foreach (var restore in standalone) restore.Apply();
        request.Phase = "Completed";
        SaveWithdrawal(request);
        checkpoint?.Invoke("WithdrawalCompleted");
    }

    /// <summary>
    /// With "Uninstall" every group and standalone overlay is in scope. With "EndManagement" only
    /// groups touching a requested target or listed in additionalGroups are in scope, along with
    /// standalone overlays on a requested target. Groups and standalone overlays already covered by
    /// a Completed withdrawal are left out.
    /// </summary>
    private ModWithdrawalPlan BuildWithdrawalPlan(IEnumerable<string> targets, string purpose, ISet<string>? additionalGroups = null)
    {
        RequireNoRetirement(state, null, null);
        if (purpose is not ("EndManagement" or "Uninstall")) throw new InvalidDataException("Invalid withdrawal purpose");
        if (targets is null) throw new InvalidDataException("Missing withdrawal targets");
        // Taking one more than the maximum stops a long enumerable early but still detects that it
        // was too large.
        var requested = targets.Take(ContentDependencyPlan.MaximumPackages + 1).ToList();
        if (requested.Count > ContentDependencyPlan.MaximumPackages || requested.Any(p => String.IsNullOrWhiteSpace(p) || !Path.IsPathRooted(p)))
            throw new InvalidDataException("Invalid withdrawal targets");
        // Targets are normalized, duplicates that differ only by case are merged, and the result
        // is sorted case-insensitively. ValidateWithdrawal later requires RequestedTargets to
        // already be in normalized form.
        requested = requested.Select(ModOverlayTransactions.NormalizeRoot).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        var plan = new ModWithdrawalPlan { Purpose = purpose, RequestedTargets = requested };
        foreach (var group in state.ReadAll<ModGroupJournal>(".modgroup").OrderBy(g => g.GroupId, StringComparer.Ordinal))
        {
            Validate(group);
            // Also preserve the transaction whose confirmation is reviewing:
            // closing that one precise version group completes its confirmation
            // even though the package snapshot intentionally becomes the next one.
            if ((purpose != "Uninstall" && !group.Packages.Any(b => requested.Contains(b.TargetRoot, StringComparer.OrdinalIgnoreCase)) &&
                (additionalGroups is null || !additionalGroups.Contains(group.GroupId))) ||
                state.ReadAll<ModWithdrawalJournal>(".modwithdraw").Any(r => { ValidateWithdrawal(r); return r.Phase == "Completed" && r.Plan.Groups.Any(g => g.GroupId == group.GroupId); })) continue;
            RequireNoGroupVersionChange(state, group.GroupId);
            plan.Groups.Add(group);
        }
        // A standalone overlay (empty GroupId) in scope is bound unless a completed withdrawal
        // already covered its operation. A grouped overlay in scope that is not Inactive must
        // match a selected group package by operation, package id and target root. Otherwise it
        // throws, because nothing in the plan would restore it.
        foreach (var overlay in state.ReadAll<ModOverlayJournal>(".overlay").OrderBy(o => o.Operation, StringComparer.Ordinal))
        {
            var manifest = ModOverlayTransactions.JournalManifest(overlay);
            if (overlay.Phase is not ("Prepared" or "Active" or "Restoring" or "Inactive")) throw new IOException("Unknown overlay state");
            if (overlay.GroupId == "" &&
                (purpose == "Uninstall" || requested.Contains(overlay.TargetRoot, StringComparer.OrdinalIgnoreCase)))
            {
                if (state.ReadAll<ModWithdrawalJournal>(".modwithdraw").Any(r => { ValidateWithdrawal(r); return r.Phase == "Completed" && r.Plan.Standalone.Any(b => b.Overlay.Operation == overlay.Operation); })) continue;
                plan.Standalone.Add(BindStandalone(overlay));
                continue;
            }
            if (overlay.Phase != "Inactive" &&
                (purpose == "Uninstall" || requested.Contains(overlay.TargetRoot, StringComparer.OrdinalIgnoreCase)) &&
                !plan.Groups.Any(g => g.GroupId == overlay.GroupId && g.Packages.Any(b =>
                    b.Operation == overlay.Operation && b.PackageId == manifest.Id && b.TargetRoot == overlay.TargetRoot)))
                throw new IOException("Orphaned active group mod requires verified restoration");
        }
        // ValidateWithdrawal recomputes this same union in this same order, and compares the two
        // with an ordinal sequence check. Both formulas must change together.
        plan.RequiredTargets = plan.Groups.SelectMany(g => g.Packages).Select(b => b.TargetRoot)
            .Concat(plan.Standalone.Select(b => b.Overlay.TargetRoot))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var target in plan.RequiredTargets) RequireNoVersionChange(state, target, null, true);
        if (Wire.Encode(plan).Length > ContentCapacity.MetadataBytes) throw new IOException("Withdrawal plan exceeds recovery limit");
        // The plan is encoded and decoded once, so the returned plan holds only what the wire
        // format keeps, and its size has already been checked against the metadata limit.
        return Wire.DecodeMetadata<ModWithdrawalPlan>(Wire.Encode(plan));
    }

    /// <summary>
    /// Schema 2 is required exactly when there are standalone bindings, and schema 1 exactly when
    /// there are none. Groups plus standalone bindings, and the requested targets, are each capped
    /// at MaximumPackages.
    /// </summary>
    private static void ValidateWithdrawal(ModWithdrawalJournal request)
    {
        AdministrationRules.Hash(request.Operation);
        if (request.Schema is not (1 or 2) || request.Phase is not ("Requested" or "Restoring" or "Completed") ||
            request.Plan is null || request.Plan.Purpose is not ("EndManagement" or "Uninstall") ||
            request.Plan.Groups is null || request.Plan.RequestedTargets is null || request.Plan.RequiredTargets is null ||
            request.Plan.Standalone is null || request.Schema == 2 != (request.Plan.Standalone.Count != 0) ||
            request.Plan.Groups.Count + request.Plan.Standalone.Count > ContentDependencyPlan.MaximumPackages || request.Plan.RequestedTargets.Count > ContentDependencyPlan.MaximumPackages) throw new IOException("Invalid withdrawal record");
        foreach (var group in request.Plan.Groups) Validate(group);
        foreach (var binding in request.Plan.Standalone) ValidateStandalone(binding);
        // RequiredTargets must equal the recomputed, sorted union exactly. Every required target
        // must appear among the requested ones. Group ids and standalone operations must be
        // unique. Requested targets must be rooted and already normalized.
        var expectedTargets = request.Plan.Groups.SelectMany(g => g.Packages).Select(b => b.TargetRoot)
            .Concat(request.Plan.Standalone.Select(b => b.Overlay.TargetRoot))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        if (request.Plan.Standalone.Select(b => b.Overlay.Operation).Distinct().Count() != request.Plan.Standalone.Count ||
            !expectedTargets.SequenceEqual(request.Plan.RequiredTargets, StringComparer.Ordinal) ||
            expectedTargets.Any(p => !request.Plan.RequestedTargets.Contains(p, StringComparer.OrdinalIgnoreCase)) ||
            request.Plan.Groups.Select(g => g.GroupId).Distinct().Count() != request.Plan.Groups.Count ||
            request.Plan.RequestedTargets.Any(p => !Path.IsPathRooted(p) || ModOverlayTransactions.NormalizeRoot(p) != p))
            throw new IOException("Withdrawal scope differs from its bound groups");
    }
    private void SaveWithdrawal(ModWithdrawalJournal request)
    {
        // Validation and the size limit both run before the write, so an invalid or oversized
        // record is never stored.
        ValidateWithdrawal(request);
        if (Wire.Encode(request).Length > ContentCapacity.MetadataBytes) throw new IOException("Withdrawal journal exceeds recovery limit");
        state.Write(request.Operation + ".modwithdraw", request);
    }

    internal static bool IsModContentType(string type) => type is "Mod" or "Mission";
    private static bool WithdrawalOverlaps(ModWithdrawalJournal request, string root)
    {
        // Query both roots through one retained comparison path-set. Capturing
        // the target first and the withdrawal second can otherwise make either
        // side read while the other is moved or deleted.
        using var pins = new OverlayPins();
        var target = MigrationLocation.Capture(root, pins);
        // Returns true when root overlaps any required target of the request, with all captures
        // sharing one pin set.
        return request.Plan.RequiredTargets.Any(p => target.Overlaps(MigrationLocation.Capture(p, pins)));
    }
    /// <summary>
    /// Retirement is checked first. A withdrawal conflicts if it binds groupId in any phase,
    /// Completed included. It also conflicts if it is not yet Completed and a required target
    /// overlaps root. The request whose operation equals allowed is exempt.
    /// </summary>
    private static void RequireNoWithdrawal(ProtectedLocalState state, string? root, string? groupId, string? allowed)
    {
        RequireNoRetirement(state, null, groupId);
        foreach (var request in state.ReadAll<ModWithdrawalJournal>(".modwithdraw"))
        {
            ValidateWithdrawal(request);
            if (request.Operation == allowed || !(groupId is not null && request.Plan.Groups.Any(g => g.GroupId == groupId) ||
                root is not null && request.Phase != "Completed" && WithdrawalOverlaps(request, root))) continue;
            throw new IOException("Mod management withdrawal reserves this group or target");
        }
    }

    /// <summary>
    /// Acquire returns a lease whose Dispose does nothing, so no game lock is taken or released
    /// through this guard.
    /// </summary>
    private sealed class RelocationBorrowedGuard : IGameGuard
    {
        public IDisposable Acquire() => new RelocationBorrowedLease();
        private sealed class RelocationBorrowedLease : IDisposable { public void Dispose() { } }
    }

    /// <summary>
    /// Groups the four kinds of journal into one object. The fields are readonly, but the lists
    /// themselves can still be changed.
    /// </summary>
    private sealed class RetirementInventory
    {
        internal readonly List<ModGroupJournal> Groups;
        internal readonly List<ModWithdrawalJournal> Withdrawals;
        internal readonly List<ModVersionChangeJournal> Versions;
        internal readonly List<ModOverlayJournal> Overlays;
        internal RetirementInventory(List<ModGroupJournal> groups, List<ModWithdrawalJournal> withdrawals, List<ModVersionChangeJournal> versions, List<ModOverlayJournal> overlays)
        { Groups = groups; Withdrawals = withdrawals; Versions = versions; Overlays = overlays; }
    }
    /// <summary>
    /// Capture walks up from the full path to the nearest existing directory and pins its
    /// ancestors. It then maps the pin identity of each existing directory on the path to the
    /// segments below it. For C:\a\b\c where only C:\a exists, it records C:\a as [b,c] and C:\ as
    /// [a,b,c], plus an empty segment for the root.
    /// </summary>
    private sealed class MigrationLocation
    {
        public string Path { get; private set; } = "";
        private readonly Dictionary<string, string[]> ancestors = new Dictionary<string, string[]>(StringComparer.Ordinal);
        public static MigrationLocation Capture(string path, OverlayPins pins)
        {
            var location = new MigrationLocation { Path = System.IO.Path.GetFullPath(path) };
            var existing = location.Path;
            while (!Directory.Exists(existing))
            {
                // A file at any level of the path fails the capture instead of being treated as a
                // missing directory.
                if (File.Exists(existing)) throw new IOException("Migration directory is occupied by a file");
                existing = System.IO.Path.GetDirectoryName(existing);
                // Reaching the top with no existing directory means the volume itself is
                // unavailable.
                if (String.IsNullOrEmpty(existing)) throw new IOException("Migration volume is unavailable");
            }
            pins.Add(NativeFiles.PinAncestors(existing, false));
            var current = location.Path;
            var suffix = new List<string>();
            while (!String.IsNullOrEmpty(current))
            {
                if (File.Exists(current)) throw new IOException("Migration directory is occupied by a file");
                if (Directory.Exists(current))
                {
                    var pin = pins.Add(new DirectoryPin(current));
                    // Dictionary.Add throws if the same identity appears twice along one path.
                    location.ancestors.Add(pin.Identity, suffix.ToArray());
                }
                suffix.Insert(0, System.IO.Path.GetFileName(current));
                current = System.IO.Path.GetDirectoryName(current);
            }
            return location;
        }
        /// <summary>
        /// Two locations overlap when they share a directory identity and the segments below it for
        /// one are a case-insensitive prefix of the other's. For example, [b] and [b,c] overlap,
        /// while [b] and [c] do not.
        /// </summary>
        public bool Overlaps(MigrationLocation other)
        {
            foreach (var shared in ancestors)
                if (other.ancestors.TryGetValue(shared.Key, out var otherPath) && (
                    IsPrefix(shared.Value, otherPath) || IsPrefix(otherPath, shared.Value))) return true;
            return false;
        }
        private static bool IsPrefix(string[] parent, string[] child) =>
            parent.Length <= child.Length && parent.SequenceEqual(child.Take(parent.Length), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Tied to the thread that created it. Borrow and both relocation checks fail on any other
    /// thread or after Dispose.
    /// </summary>
    private sealed class VersionScope : IDisposable
    {
        public string SwitchId { get; }
        private readonly HashSet<string> paths;
        private readonly OverlayPins held = new OverlayPins();
        private readonly int thread = Environment.CurrentManagedThreadId;
        private bool disposed;
        private string? relocationGroup, relocationSnapshot;
        public bool AllowsEmptySelection { get; private set; }
        public void AuthorizeRelocation(string groupId, SignedDocument snapshot, bool selection = false)
        {
            // A relocation can be authorized only once per scope.
            if (disposed || thread != Environment.CurrentManagedThreadId || relocationGroup is not null) throw new IOException("Invalid relocation scope");
            // Only a hash of the encoded snapshot is kept. AllowsRetainedSnapshot accepts a
            // snapshot only if its hash matches this one.
            relocationGroup = groupId; relocationSnapshot = Wire.Hash(Wire.Encode(snapshot)); AllowsEmptySelection = selection;
        }
        public bool AllowsRetainedSnapshot(string groupId, SignedDocument snapshot) =>
            !disposed && thread == Environment.CurrentManagedThreadId && relocationGroup is not null && groupId == relocationGroup &&
            Wire.Hash(Wire.Encode(snapshot)) == relocationSnapshot;
        /// <summary>
        /// Gates are acquired in sorted root order, and the game guard last. If any acquisition
        /// fails, the ones already taken are disposed and the exception is rethrown. The state root
        /// is added to paths only after the gates, so Borrow accepts it even though the loop took
        /// no gate on it.
        /// </summary>
        public VersionScope(string stateRoot, string switchId, IEnumerable<string> roots, IGameGuard game)
        {
            SwitchId = switchId;
            paths = new HashSet<string>(roots.Select(ModOverlayTransactions.NormalizeRoot), StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var path in paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase)) held.Add(new OverlayGate(path));
                paths.Add(ModOverlayTransactions.NormalizeRoot(stateRoot)); held.Add(game.Acquire());
            }
            catch { held.Dispose(); throw; }
        }
        /// <summary>
        /// Only checks that the path is in scope. The returned disposable does nothing on Dispose.
        /// </summary>
        public IDisposable Borrow(string path)
        {
            if (disposed || thread != Environment.CurrentManagedThreadId || !paths.Contains(ModOverlayTransactions.NormalizeRoot(path))) throw new IOException("Invalid version change scope");
            return new EmptyScope();
        }
        public void Dispose() { disposed = true; held.Dispose(); }
        private sealed class EmptyScope : IDisposable { public void Dispose() { } }
    }
}
