/*
 * BuildRetirement reads every persisted mod group, withdrawal, version-switch and overlay journal,
 * optionally narrows them to a selection, and requires each to be in a finished phase and to agree
 * with the others. It then assembles a ModRetirementJournal listing the state records, staged
 * files and work directories to remove, with ledger evidence for each record. PinRetirement takes
 * such a journal later and checks that the state directory identity still matches and that records
 * stay inside the state root. It then pins retained records, targets, protected paths and
 * directories in the shared OverlayPins, and returns file pins for every listed entry that still
 * exists. Both methods rely on the same stateRoot and state store.
 */
using GALREDOR.Protocol;
using Microsoft.Data.Sqlite;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Explicit evidence-bound destructive removal for inactive mod groups and
/// every standalone overlay they originally owned.
/// </summary>
public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// With selected null every mod journal is retired and any unclaimed evidence file aborts; a
    /// non-null selection narrows the lists and yields schema 3.
    /// </summary>
    private ModRetirementJournal BuildRetirement(string operation, List<string>? selected)
    {
        var groups = state.ReadAll<ModGroupJournal>(".modgroup").ToList();
        var withdrawals = state.ReadAll<ModWithdrawalJournal>(".modwithdraw").ToList();
        var versions = state.ReadAll<ModVersionChangeJournal>(".modswitch").ToList();
        var allOverlays = state.ReadAll<ModOverlayJournal>(".overlay").ToList();
        // The inventory keeps the unfiltered lists taken before SelectRetirement narrows them by
        // ref, so the snapshot search and ProtectRetainedRetirement see every journal.
        var inventory = new RetirementInventory(groups, withdrawals, versions, allOverlays);
        if (selected is not null) SelectRetirement(selected, ref groups, ref withdrawals, ref versions, ref allOverlays);
        if (withdrawals.Count == 0) throw new IOException("No explicitly withdrawn groups to retire");
        foreach (var withdrawal in withdrawals)
        {
            ValidateWithdrawal(withdrawal);
            if (withdrawal.Phase != "Completed") throw new IOException("Withdrawal must finish before retirement");
            // Each group named in a withdrawal plan must exist once and match the planned copy;
            // SingleOrDefault throws if the id appears twice.
            foreach (var expected in withdrawal.Plan.Groups)
                RequireSameGroup(groups.SingleOrDefault(g => g.GroupId == expected.GroupId)
                    ?? throw new IOException("Missing withdrawn group"), expected);
        }
        var standalone = withdrawals.SelectMany(w => w.Plan.Standalone).ToList();
        // Every standalone overlay operation must have a single withdrawal authority; three
        // bindings over two distinct operations throws.
        if (standalone.Select(b => b.Overlay.Operation).Distinct().Count() != standalone.Count)
            throw new IOException("Duplicate standalone withdrawal authority");
        foreach (var binding in standalone)
        {
            RequireStandaloneStage(binding);
            var persisted = allOverlays.SingleOrDefault(o => o.Operation == binding.Overlay.Operation);
            // A standalone overlay journal may already be gone; only a persisted one must match
            // its binding.
            if (persisted is not null) RequireSameStandalone(persisted, binding);
        }
        foreach (var group in groups)
        {
            Validate(group);
            // Every remaining group must be Inactive and named by at least one withdrawal plan.
            if (group.Phase != "Inactive" || !withdrawals.Any(w => w.Plan.Groups.Any(g => g.GroupId == group.GroupId)))
                throw new IOException("Every group needs completed explicit withdrawal");
        }
        // Starts with the current groups and grows with the saved sides of each switch, so one
        // GroupId can appear several times; retire.Groups deduplicates later.
        var evidenceGroups = new List<ModGroupJournal>(groups);
        foreach (var version in versions)
        {
            ValidateSwitch(version);
            if (version.Phase is not ("Committed" or "RolledBack"))
                throw new IOException("Version recovery must finish before retirement");
            foreach (var saved in new[] { version.Previous, version.Candidate })
            {
                var current = groups.SingleOrDefault(g => g.GroupId == saved.GroupId);
                if (current is not null) RequireSameGroup(current, saved);
                else if (saved.GroupId == version.Previous.GroupId || version.Phase == "Committed")
                    throw new IOException("Missing completed version group");
                evidenceGroups.Add(saved);
            }
        }
        var retire = new ModRetirementJournal
        {
            Schema = selected is not null ? 3 : standalone.Count == 0 ? 1 : 2,
            Operation = operation,
            WithdrawalOperations = selected ?? [],
            StandaloneOperations = standalone.Select(b => b.Overlay.Operation).OrderBy(p => p, StringComparer.Ordinal).ToList()
        };
        // The state directory identity is captured here so PinRetirement can detect that the
        // directory was replaced.
        using (var pinnedState = new DirectoryPin(stateRoot))
            retire.StateIdentity = pinnedState.Identity;
        retire.Groups = evidenceGroups.Select(g => g.GroupId).Distinct().OrderBy(g => g, StringComparer.Ordinal).ToList();
        retire.Switches = versions.Select(v => v.SwitchId).OrderBy(v => v, StringComparer.Ordinal).ToList();
        // Targets merge package and standalone target roots, deduplicated and sorted without
        // regard to case.
        retire.Targets = evidenceGroups.SelectMany(g => g.Packages).Select(b => b.TargetRoot)
            .Concat(standalone.Select(b => b.Overlay.TargetRoot))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        ReadRevisionHistory(out var historyFloor, out var persistedHash);
        // A group or switch candidate whose validated revision and snapshot hash match the history
        // floor supplies the snapshot and keys.
        var referenceGroup = inventory.Groups.Concat(inventory.Versions.Select(v => v.Candidate))
            .FirstOrDefault(g =>
            {
                var verified = Validate(g);
                return verified.Revision == historyFloor && verified.SnapshotHash == persistedHash;
            });
        if (referenceGroup is not null) { retire.Snapshot = referenceGroup.Snapshot; retire.Keys = referenceGroup.Keys; }
        else if (persistedHash is not null)
        {
            var reference = state.ReadAll<ModRetirementJournal>(".modretire")
                .First(r =>
                {
                    var verified = ValidateRetirement(r);
                    return verified is not null && verified.Revision == historyFloor && verified.SnapshotHash == persistedHash;
                });
            retire.Snapshot = reference.Snapshot;
            retire.Keys = reference.Keys;
        }
        // Holds bare state file names, compared case-insensitively, later turned into ledger
        // evidence.
        var records = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in evidenceGroups)
        {
            // A repair journal is optional, but one that exists must be completed and is then
            // scheduled for removal.
            var repair = ReadRepair(group.GroupId);
            if (repair is null) continue;
            ValidateRepair(repair, group.GroupId);
            if (repair.Phase != "Completed") throw new IOException("Repair must complete before retirement");
            records.Add(RepairName(group.GroupId));
        }
        foreach (var group in groups) records.Add(group.GroupId + ".modgroup");
        foreach (var withdrawal in withdrawals) records.Add(withdrawal.Operation + ".modwithdraw");
        var standaloneOverlays = new List<ModOverlayJournal>();
        foreach (var version in versions)
        {
            records.Add(version.SwitchId + ".modswitch");
            // Overlays recovered from switch baselines join standaloneOverlays so later binding
            // checks see them; each baseline index adds its own record name.
            var recoveredBaselines = ReadBaselines(version);
            standaloneOverlays.AddRange(recoveredBaselines);
            for (var index = 0; index < version.Baselines.Count; index++)
                records.Add(BaselineName(version.SwitchId, index));
        }
        foreach (var overlay in allOverlays)
        {
            var manifest = ModOverlayTransactions.JournalManifest(overlay);
            // An overlay with an empty GroupId counts as standalone and must be a retired
            // standalone operation; any other must belong to a retired group. All must be
            // Inactive.
            if (overlay.Phase != "Inactive" || (overlay.GroupId == ""
                ? !retire.StandaloneOperations.Contains(overlay.Operation)
                : !retire.Groups.Contains(overlay.GroupId)))
                throw new IOException("Every overlay needs completed explicit restoration");
            records.Add(PackageStaging.Key(overlay.TargetRoot, manifest.Id) + ".overlay");
        }
        // Each package of every evidence group yields its binding, the manifest read from the
        // validated group, and the owning group id; standalone bindings use an empty owner.
        var bindings = evidenceGroups.SelectMany(g => g.Packages.Select(b => (binding: b, manifest: Validate(g).Packages.ReadManifest(b.PackageId), owner: g.GroupId)))
            .ToList();
        foreach (var app in standalone)
        {
            var manifest = ValidateStandalone(app);
            bindings.Add((new ModGroupBinding { PackageId = manifest.Id, TargetRoot = app.Overlay.TargetRoot,
                TargetIdentity = app.Overlay.TargetRootIdentity, WorkRoot = app.WorkRoot, Operation = app.Overlay.Operation }, manifest, ""));
            standaloneOverlays.Add(app.Overlay);
        }
        // Several groups, such as both sides of a switch, can share one staging operation; every
        // copy must encode to the same hash as the first binding and manifest.
        foreach (var byOperation in bindings.GroupBy(r => r.binding.Operation))
        {
            var first = byOperation.First();
            var binding = first.binding; var manifest = first.manifest;
            if (byOperation.Any(other => Wire.Hash(Wire.Encode(other.binding)) != Wire.Hash(Wire.Encode(binding)) ||
                Wire.Hash(Wire.Encode(other.manifest)) != Wire.Hash(Wire.Encode(manifest))))
                throw new IOException("Staging operation has conflicting bindings");
            // The owners claiming this operation, with "" for standalone, are checked against the
            // switch ownership lineage and against each child overlay's GroupId.
            var expectedOwners = new HashSet<string>(byOperation.Select(r => r.owner), StringComparer.Ordinal);
            RequireDeltaOwnershipLineage(versions, binding.Operation, expectedOwners);
            var removal = state.ReadAll<ContentRecoveryRemoval>(".contentrecover")
                .FirstOrDefault(r => r.Children.ContainsKey(binding.Operation));
            // When a completed content recovery removal already covers this operation, it is
            // copied into the sibling content-recovery-history store and only the .stage record is
            // scheduled; no files or directories are added.
            if (removal is not null)
            {
                ValidateRecoveryRemoval(removal);
                if (removal.Phase != "Completed") throw new IOException("Recovery removal must finish before retirement");
                new ProtectedLocalState(Path.Combine(Path.GetDirectoryName(stateRoot)!, "content-recovery-history")).Write(removal.Id + ".json", removal);
                records.Add(binding.Operation + ".stage");
                continue;
            }
            var work = state.Read<PackageEvidence>(binding.Operation + ".stage")
                ?? throw new IOException("Missing retired staging evidence");
            var stage = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/new");
            // The staging evidence must be installed by the tool at WorkRoot/operation/new and
            // agree with the manifest on package id, version and file count.
            if (!work.InstalledByOPS || work.TargetPath != stage || work.PackageId != binding.PackageId || work.Version != manifest.Version ||
                work.Files.Count != manifest.Files.Count) throw new IOException("Retirement staging differs from signed group");
            // Record the work-area ancestor before any manifest-driven pin; this
            // claim certainly exists even for an otherwise empty staged tree.
            retire.Directories.Add(new ModRetirementDirectory { Path = stage, Identity = work.RootIdentity, Staging = true });
            foreach (var file in manifest.Files)
            {
                // Each manifest file needs exactly one proof with matching hash and size; the
                // proof is round-tripped through Wire so the decoded value can carry an absolute
                // path under the stage.
                var proof = work.Files.SingleOrDefault(f => f.Path == file.Path)
                    ?? throw new IOException("Retirement file lacks owned staging proof");
                if (!proof.InstalledByOPS || proof.Hash != file.Sha256 || proof.Size != file.Size)
                    throw new IOException("Retirement file lacks owned staging proof");
                var adjustedWork = Wire.DecodeMetadata<FileEvidence>(Wire.Encode(proof));
                adjustedWork.Path = SafePaths.Resolve(stage, proof.Path);
                retire.Files.Add(adjustedWork);
            }
            records.Add(binding.Operation + ".stage");
            var backups = SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/originals");
            // Overlay journals using this operation, whether persisted, recovered from baselines
            // or standalone, must match owner, target root and identity, stage identity and
            // manifest.
            var children = allOverlays.Concat(standaloneOverlays).Where(o => o.Operation == binding.Operation).ToList();
            foreach (var overlay in children)
                if (!expectedOwners.Contains(overlay.GroupId) || overlay.TargetRoot != binding.TargetRoot || overlay.TargetRootIdentity != binding.TargetIdentity ||
                    overlay.StageIdentity != work.RootIdentity || Wire.Hash(Wire.Encode(ModOverlayTransactions.JournalManifest(overlay))) !=
                    Wire.Hash(Wire.Encode(manifest)))
                    throw new IOException("Retired overlay differs from its binding");
            // When the originals directory exists, all child overlays must agree on its identity;
            // that identity is recorded, or the live pin identity if no child exists. A missing
            // directory with children throws.
            if (Directory.Exists(backups))
            {
                if (children.Count != 0 && children.Any(o => o.BackupIdentity != children[0].BackupIdentity))
                    throw new IOException("Conflicting original backup directory evidence");
                using var pin = new DirectoryPin(backups); retire.Directories.Add(new ModRetirementDirectory { Path = backups, Identity = children.Count == 0 ? pin.Identity : children[0].BackupIdentity });
            }
            else if (children.Count != 0) throw new IOException("Original backup directory disappeared");
        }
        // A selected retirement hands the full inventory over so retained evidence can be
        // protected.
        if (selected is not null) ProtectRetainedRetirement(retire, records, inventory);
        // In a full retirement any state file with one of these extensions that is not in records
        // aborts; .stage files are not part of this sweep.
        foreach (var final in new[] { ".overlay", ".modgroup", ".modswitch", ".modbaseline", ".modwithdraw", ".modrepair" })
            if (selected is null && Directory.EnumerateFiles(stateRoot, "*" + final).Any(p => !records.Contains(Path.GetFileName(p))))
                throw new IOException("Unbound mod evidence preserved");
        // Sorting ordinally keeps the record order in the journal deterministic; each name gets
        // ledger evidence with an absolute path under stateRoot.
        foreach (var name in records.OrderBy(n => n, StringComparer.Ordinal))
        {
            var evidence = new LocalFileLedger(stateRoot).EvidenceFor(name);
            evidence.Path = SafePaths.Resolve(stateRoot, name);
            retire.Records.Add(evidence);
        }
        ValidateRetirement(retire);
        return retire;
    }
    /// <summary>
    /// Every pin is added to held so it stays open for the caller; only the file pins are returned.
    /// </summary>
    private List<OwnedFilePin> PinRetirement(ModRetirementJournal journal, OverlayPins held, IReadOnlyList<FileEvidence>? alreadyPinned = null,
        CancellationToken ct = default)
    {
        using (var pinnedState = new DirectoryPin(stateRoot))
            if (pinnedState.Identity != journal.StateIdentity) throw new IOException("Retirement state directory was replaced");
        // Records must sit directly in stateRoot and carry one of the seven journal extensions.
        foreach (var record in journal.Records)
            if (Path.GetDirectoryName(record.Path) != stateRoot || !(new[] { ".stage", ".overlay", ".modgroup",
                ".modswitch", ".modbaseline", ".modwithdraw", ".modrepair" }.Contains(Path.GetExtension(record.Path))))
                throw new IOException("Retirement record exceeds private state scope");
        foreach (var record in journal.RetainedRecords)
        {
            if (Path.GetDirectoryName(record.Path) != stateRoot) throw new IOException("Retained evidence exceeds state root");
            held.Add(NativeFiles.PinAncestors(stateRoot, false));
            // A retained record already pinned by the caller must have equal content instead of
            // receiving a second pin.
            var alreadyPin = alreadyPinned?.SingleOrDefault(f => f.Path.Equals(record.Path, StringComparison.OrdinalIgnoreCase));
            if (alreadyPin is not null) RequireContentEqual(alreadyPin, record);
            else held.Add(new OwnedFilePin(record.Path, record));
        }
        var recordPaths = new HashSet<string>(journal.Records.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
        // Targets and protected paths are captured first so each directory below can be checked
        // for overlap against them.
        var targets = journal.Targets.Select(p => MigrationLocation.Capture(p, held)).ToList();
        var protectedLocations = journal.ProtectedPaths.Select(p => MigrationLocation.Capture(p, held)).ToList();
        foreach (var directory in journal.Directories)
        {
            ct.ThrowIfCancellationRequested();
            var location = MigrationLocation.Capture(directory.Path, held);
            if (protectedLocations.Any(location.Overlaps)) throw new IOException("Retirement staging overlaps retained content");
            // A directory inside a target is allowed only as target/.GALREDOR/staging/op/new or
            // originals, where op is the parent folder name, and only when op.stage is a record of
            // this journal.
            foreach (var owner in targets.Where(location.Overlaps))
            {
                var operation = Path.GetFileName(Path.GetDirectoryName(directory.Path))
                    ?? throw new IOException("Missing staging operation");
                AdministrationRules.Hash(operation);
                var ownedDirectory = SafePaths.Resolve(owner.Path, ".GALREDOR/staging/" + operation + "/" +
                    (directory.Staging ? "new" : "originals"));
                if (!directory.Path.Equals(ownedDirectory, StringComparison.OrdinalIgnoreCase) ||
                    !recordPaths.Contains(SafePaths.Resolve(stateRoot, operation + ".stage")))
                    throw new IOException("Retirement work overlaps a target outside its bound reserved staging area");
            }
            // The directory must still carry the identity recorded when the journal was built.
            if (held.Add(new DirectoryPin(directory.Path)).Identity != directory.Identity)
                throw new IOException("Retirement directory was replaced");
            // An originals directory must be empty before removal; staging directories may hold
            // files.
            if (!directory.Staging && Directory.EnumerateFileSystemEntries(directory.Path).Any())
                throw new IOException("Original or foreign backup contents must be preserved");
        }
        var owned = new List<OwnedFilePin>();
        // Staged files come before state records; each file's ancestors are pinned before the file
        // itself.
        foreach (var file in journal.Files.Concat(journal.Records))
        {
            ct.ThrowIfCancellationRequested();
            held.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(file.Path), false));
            if (!File.Exists(file.Path) && !Directory.Exists(file.Path))
            {
                // A missing entry is fatal while the journal is Prepared; in any other phase it is
                // skipped and left out of the returned pins.
                if (journal.Phase == "Prepared") throw new IOException("Retirement evidence disappeared before deletion started");
                continue;
            }
            owned.Add(held.Add(new OwnedFilePin(file.Path, file)));
        }
        return owned;
    }
}
