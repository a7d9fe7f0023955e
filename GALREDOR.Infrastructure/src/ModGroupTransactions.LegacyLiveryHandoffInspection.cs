/*
 * Checks that a legacy livery installation, and a journal recorded to hand it over, still match
 * the verified signed catalog and the files on disk before shared content state moves to group
 * management. InspectLegacyLiveryHandoff holds the synchronization and overlay gates and pins the
 * state directory and each evidence file it reads. It then builds a LegacyLiveryHandoff from
 * sync.state, package ownership, staging evidence and committed file journals. ValidateHandoff
 * later rechecks a LiveryHandoffJournal against that evidence and the state directory's current
 * identity. The queue helpers read live and archived queues and reject names, schemas or
 * interrupted phases that would block withdrawal.
 */
using GALREDOR.Core;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;
public sealed partial class ModGroupTransactions
{
	/// <summary>
	/// Every failed check throws IOException, except a Single lookup with zero or several matches,
	/// which throws InvalidOperationException.
	/// </summary>
	void ValidateHandoff(LiveryHandoffJournal record)
	{
		LiveryHandoffSafety.ValidateHeader(record, record.Operation);
		if (Wire.Encode(record).Length > ContentCapacity.MetadataBytes) throw new IOException("Handoff evidence exceeds the supported size");
		// Compares the state directory's identity now with the one captured at inspection, so a
		// replaced directory is rejected.
		using (var pin = new DirectoryPin(stateRoot, false, false))
			if (record.Before.StateIdentity != pin.Identity) throw new IOException("Handoff state was replaced");
		if (record.Group == null || record.Group.Schema != 5 || record.Group.Phase != "Active" || !record.Group.ActivationCompleted || record.Before.Liveries == null ||
			record.Before.Liveries.Count == 0 || record.Overlays == null || record.Archives == null || record.Queue == null) throw new IOException("Invalid handoff group");
		// Validate returns the verified target catalog, whose manifests are the reference for
		// every package binding below.
		var target = Validate(record.Group);
		RequireHandoffEqual(record.Before.Snapshot, record.Group.Snapshot);
		// The queue must encode exactly like a newly built schema 2 state carrying only the
		// group's snapshot, keys and id, so any other field that differs from a new state fails.
		RequireHandoffEqual(record.Queue, new ModSyncState { Schema = 2, Accepted = record.Group.Snapshot, Keys = record.Group.Keys, ActiveGroup = record.Group.GroupId });
		// Prepared records need one overlay per package; unprepared records must have no overlays
		// and no archives. Both need one withdrawal per package, for example 3 packages with 3
		// overlays pass, while an unprepared record with 1 archive fails.
		if ((record.MetadataPrepared ? record.Overlays.Count != record.Group.Packages.Count : record.Overlays.Count != 0 || record.Archives.Count != 0) || record.Before.Liveries.Count != record.Group.Packages.Count) throw new IOException("Incomplete handoff group");
		// The expected archive set starts with sync.state and gains two names per package, so 2
		// packages give 5 names.
		var archives = new HashSet<string>(StringComparer.Ordinal) { "sync.state" };
		foreach (var binding in record.Group.Packages)
		{
			var manifest = target.Packages.ReadManifest(binding.PackageId);
			if (manifest.Type != "Livery" || binding.WorkRoot != SafePaths.Resolve(binding.TargetRoot, ".GALREDOR/staging")) throw new IOException("Invalid handoff livery binding");
			// Single ties each binding to exactly one withdrawal for the same target root and
			// package.
			var withdrawal = record.Before.Liveries.Single(l => l.Item.TargetRoot == binding.TargetRoot && l.Ownership.PackageId == binding.PackageId);
			if (withdrawal.Ownership.TargetPath != SafePaths.Resolve(binding.TargetRoot, manifest.Root) || withdrawal.Item.WorkRoot != binding.WorkRoot ||
				withdrawal.Ownership.Version != manifest.Version) throw new IOException("Handoff preparation scope differs");
			// Unprepared records stop after the scope checks, because they carry no overlays to
			// compare.
			if (!record.MetadataPrepared) continue;
			var overlay = record.Overlays.Single(candidate => candidate.Operation == binding.Operation);
			if (overlay.GroupId != record.Group.GroupId || overlay.TargetRoot != binding.TargetRoot || overlay.TargetRootIdentity != binding.TargetIdentity ||
				overlay.TargetIdentity != withdrawal.Ownership.RootIdentity || overlay.Phase != "Active" || overlay.Entries.Count != manifest.Files.Count ||
				string.IsNullOrEmpty(overlay.StageIdentity) || string.IsNullOrEmpty(overlay.BackupIdentity)) throw new IOException("Invalid handoff overlay");
			RequireHandoffEqual(overlay.Document, target.ReadPackageDocument(binding.PackageId));
			RequireHandoffEqual(overlay.SigningKey, record.Group.Keys[overlay.Document.KeyId]);
			ModOverlayTransactions.JournalManifest(overlay);
			// Overlay entries are positional, so entry i is checked against manifest file i.
			for (var i = 0; i < manifest.Files.Count; i++)
			{
				var entry = overlay.Entries[i];
				ModOverlayTransactions.ValidateEntry(entry, manifest.Files[i]);
				var current = withdrawal.Ownership.Files.Single(f => f.Path == entry.Path);
				RequireHandoffEqual(entry.Installed, current);
				// Reused must be the opposite of InstalledByOPS: a file OPS installed is replaced,
				// and any other file is reused.
				if (entry.Reused == current.InstalledByOPS) throw new IOException("Handoff changes file ownership");
				// Original must be null exactly when OPS installed the file; otherwise it must
				// equal the current file evidence.
				RequireHandoffEqual(entry.Original, current.InstalledByOPS ? null : current);
			}
			var name = PackageStaging.Key(binding.TargetRoot, binding.PackageId);
			archives.Add(name + ".package");
			archives.Add(name + ".files");
		}
		if (!record.MetadataPrepared) return;
		// The recorded archive paths must match the expected set with no extras or repeats. Each
		// must be OPS-owned, with an identity and a non-negative size.
		if (record.Archives.Count != archives.Count || !archives.SetEquals(record.Archives.Select(a => a.Path)) ||
			record.Archives.Any(a => !a.InstalledByOPS || string.IsNullOrEmpty(a.Identity) || a.Size < 0) ||
			Wire.Encode(record).Length > ContentCapacity.MetadataBytes) throw new IOException("Invalid handoff archive inventory");
		foreach (var archive in record.Archives)
			AdministrationRules.Hash(archive.Hash);
	}
	/// <summary>
	/// Builds a path in the state root, for example operation "op1" and name "sync.state" give
	/// "op1-sync.state.handoffarchive".
	/// </summary>
	string HandoffArchive(string operation, string name) => SafePaths.Resolve(stateRoot, operation + "-" + name + ".handoffarchive");
	static string HandoffOverlayName(ModOverlayJournal child) => PackageStaging.Key(child.TargetRoot, ModOverlayTransactions.JournalManifest(child).Id) + ".overlay";
	/// <summary>
	/// Equality here means equal hashes of the Wire encodings, so values compare by their
	/// serialized content, not by reference.
	/// </summary>
	static void RequireHandoffEqual<T>(T actual, T expected)
	{ if (Wire.Hash(Wire.Encode(actual)) != Wire.Hash(Wire.Encode(expected))) throw new IOException("Handoff evidence differs"); }
	static void RequireHandoffAbsent(string path) { if (HandoffFileExists(path)) throw new IOException("Handoff destination already exists"); }
	/// <summary>
	/// Re-encoding and decoding the snapshot gives a private copy checked by metadata decoding; a
	/// FormatException from that becomes InvalidDataException. The synchronization gate is taken
	/// before the overlay gate, and the pins are released first when the block exits.
	/// </summary>
	public LegacyLiveryHandoff InspectLegacyLiveryHandoff(StateStore registry, SignedDocument snapshot)
	{
		try
		{
			snapshot = Wire.DecodeMetadata<SignedDocument>(Wire.Encode(snapshot));
			using var synchronization = new SynchronizationGate(stateRoot);
			using var overlay = new OverlayGate(stateRoot);
			using var pins = new OverlayPins();
			return InspectLegacyLiveryHandoffCore(registry, snapshot, pins);
		}
		catch (FormatException exception) { throw new InvalidDataException("Invalid encoded legacy handoff evidence", exception); }
	}
	LegacyLiveryHandoff InspectLegacyLiveryHandoffCore(StateStore registry, SignedDocument snapshot, OverlayPins pins)
	{
		// The snapshot must verify against the configured keys before any of its packages are
		// trusted.
		var target = VerifiedContentPlan.Verify(snapshot, keys);
		pins.Add(NativeFiles.PinAncestors(stateRoot, false));
		// Any leftover overlay, group, switch, baseline, withdrawal or retirement journal, or a
		// live queue file, blocks handoff until it is resolved.
		foreach (var name in Directory.EnumerateFiles(stateRoot).Select(Path.GetFileName))
			if (new[] { ".overlay", ".modgroup", ".modswitch", ".modbaseline", ".modwithdraw", ".modretire" }.Contains(Path.GetExtension(name)) ||
				name == "content-sync.state" || name == "mod-sync.state")
				throw new IOException("Resolve existing shared content state before legacy handoff");
		ContentMutationSafety.RequireNoPendingFiles(state);
		ContentMutationSafety.RequireNoPendingRemoval(state);
		// This directory identity is the one ValidateHandoff later compares with the journal's
		// Before.StateIdentity.
		var result = new LegacyLiveryHandoff { Snapshot = snapshot, StateIdentity = pins.Add(new DirectoryPin(stateRoot, false, false)).Identity };
		var candidates = registry.GetTargets(true);
		// Only Livery packages, kept in activation order, define the expected scope.
		var identifiers = target.Packages.ActivationOrder.Where(p => p.Type == "Livery").Select(p => p.Id).ToArray();
		var targetPlan = ContentTargetPlan.Create(target, candidates, identifiers);
		// Targets are ordered case-insensitively by path so the recorded target list does not
		// depend on registry order.
		foreach (var candidate in candidates.OrderBy(t => t.Path, StringComparer.OrdinalIgnoreCase))
		{
			var administrated = pins.Add(new ConfirmedModTarget(registry, candidate.Path));
			result.Targets.Add(new ContentReviewTarget { Path = administrated.Path, Identity = administrated.Identity });
		}
		result.Queue = ReadOnlyFilePin.ReadOwned<SynchronizationState>(stateRoot, "sync.state", pins) ?? throw new IOException("Missing legacy synchronization evidence");
		// The legacy queue must hold exactly as many items as the plan expects, and at least one.
		if (result.Queue.Items == null || result.Queue.Items.Count != targetPlan.ActivationOrder.Count || result.Queue.Items.Count == 0)
			throw new IOException("Legacy livery scope differs from the complete current catalog and managed targets");
		// Manifests are validated with a configuration that carries only the trusted keys.
		var verifierOnly = new OPSConfiguration { TrustedKeys = keys.ToDictionary(p => p.Key, p => p.Value) };
		var items = new Dictionary<string, Tuple<PendingLivery, ContentManifest>>(StringComparer.Ordinal);
		foreach (var item in result.Queue.Items)
		{
			// Target roots must already be in normalized form, so keys built from them match the
			// plan's keys.
			if (item == null || item.TargetRoot != ModOverlayTransactions.NormalizeRoot(item.TargetRoot)) throw new IOException("Invalid legacy target spelling");
			var manifest = ContentClient.ValidateLivery(item.Manifest, verifierOnly); var key = PackageStaging.Key(item.TargetRoot, manifest.Id);
			// Keys combine target root and package id, so the same livery queued twice for one
			// target is rejected.
			if (items.ContainsKey(key)) throw new IOException("Duplicate legacy livery instance");
			items.Add(key, Tuple.Create(item, manifest));
		}
		var authorized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var operations = new HashSet<string>(StringComparer.Ordinal);
		foreach (var expected in targetPlan.ActivationOrder)
		{
			if (!items.TryGetValue(PackageStaging.Key(expected.TargetRoot, expected.Package.Id), out var legacyItem)) throw new IOException("Missing legacy livery instance");
			var item = legacyItem.Item1;
			// Only fully installed items whose work root is the target's .GALREDOR/staging folder
			// can be handed off.
			if (item.State != "Installed" || item.WorkRoot != SafePaths.Resolve(item.TargetRoot, ".GALREDOR/staging")) throw new IOException("Finish legacy synchronization before handoff");
			AdministrationRules.Hash(item.Operation);
			// Staging operation ids must be distinct across all items, because they name the
			// .stage and .history files.
			if (!operations.Add(item.Operation)) throw new IOException("Duplicate legacy staging operation");
			var current = target.Packages.ReadManifest(expected.Package.Id);
			if (Wire.Hash(Wire.Encode(legacyItem.Item2)) != Wire.Hash(Wire.Encode(current))) throw new IOException("Legacy livery must match the verified current manifest before handoff");
			var key = PackageStaging.Key(item.TargetRoot, current.Id);
			// Each authorized .package name is checked against the state root's files after the
			// loop.
			authorized.Add(key + ".package");
			var ownership = ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateRoot, key + ".package", pins) ?? throw new IOException("Missing legacy package ownership");
			var staging = ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateRoot, item.Operation + ".stage", pins) ?? throw new IOException("Missing legacy staging evidence");
			RequireHandoffEvidence(ownership, current, SafePaths.Resolve(item.TargetRoot, current.Root), pins);
			// Staging evidence must describe the operation's "new" folder under the work root.
			RequireHandoffEvidence(staging, current, SafePaths.Resolve(item.WorkRoot, item.Operation + "/new"), pins);
			var record = ReadOnlyFilePin.ReadOwned<FileJournal>(stateRoot, key + ".files", pins) ?? throw new IOException("Missing committed legacy file journal");
			var history = ReadOnlyFilePin.ReadOwned<FileJournal>(stateRoot, item.Operation + ".history", pins) ?? throw new IOException("Missing committed legacy history");
			// The committed journal must belong to this operation and target, its After state must
			// equal the ownership evidence, and its .history copy must be identical.
			if (record.Phase != "Committed" || record.Operation != item.Operation || record.TargetRoot != item.TargetRoot ||
				Wire.Hash(Wire.Encode(record.After)) != Wire.Hash(Wire.Encode(ownership)) || Wire.Hash(Wire.Encode(record)) != Wire.Hash(Wire.Encode(history)))
				throw new IOException("Legacy installation commit differs from its ownership evidence");
			foreach (var file in current.Files)
			{
				var installed = ownership.Files.Single(f => f.Path == file.Path);
				var staged = staging.Files.Single(f => f.Path == file.Path);
				if (!staged.InstalledByOPS) throw new IOException("Legacy stage is not owned");
				PinReadyFile(SafePaths.Resolve(ownership.TargetPath, file.Path), installed, pins);
				var stagedPath = SafePaths.Resolve(staging.TargetPath, file.Path);
				pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(stagedPath), false));
				// A staged file may be missing only if the installed copy is OPS-owned with the
				// same identity, for example a staged file that was moved into place.
				if (HandoffFileExists(stagedPath)) PinReadyFile(stagedPath, staged, pins);
				else if (!installed.InstalledByOPS || installed.Identity != staged.Identity) throw new IOException("Missing legacy staged file is not proven installed at its target");
			}
			result.Liveries.Add(new LiveryWithdrawalBinding { Item = item, Ownership = ownership, Staging = staging });
		}
		// Any .package file not reached through the plan means ownership outside the handoff
		// scope, so inspection fails.
		foreach (var package in Directory.EnumerateFiles(stateRoot, "*.package"))
			if (!authorized.Contains(Path.GetFileName(package))) throw new IOException("Unresolved additional legacy package ownership");
		if (Wire.Encode(result).Length > ContentCapacity.MetadataBytes) throw new IOException("Legacy handoff inventory exceeds limit");
		// Returns a decoded copy, so the caller gets a value that passed metadata decoding and
		// does not share references with the pinned evidence.
		return Wire.DecodeMetadata<LegacyLiveryHandoff>(Wire.Encode(result));
	}
	/// <summary>
	/// Only FileNotFoundException counts as absent; a missing parent directory or another
	/// IOException propagates to the caller.
	/// </summary>
	static bool HandoffFileExists(string path) { try { File.GetAttributes(path); return true; } catch (FileNotFoundException) { return false; } }
	static void RequireHandoffEvidence(PackageEvidence evidence, ContentManifest manifest, string path, OverlayPins pins)
	{
		// Evidence must be OPS-owned, at the expected path, for the same package and version, with
		// one non-null entry per manifest file and no repeated paths.
		if (!evidence.InstalledByOPS || evidence.TargetPath != path || evidence.PackageId != manifest.Id || evidence.Version != manifest.Version ||
			evidence.Files == null || evidence.Files.Count != manifest.Files.Count || evidence.Files.Any(f => f == null) ||
			evidence.Files.Select(f => f.Path).Distinct(StringComparer.Ordinal).Count() != manifest.Files.Count) throw new IOException("Legacy evidence context differs from signed livery");
		PinReadyDirectory(path, evidence.RootIdentity, pins, FailureStep.ModificationBegan);
		foreach (var file in manifest.Files)
		{
			// Each signed file needs an entry with equal size and SHA-256 hash and a non-empty
			// identity.
			var item = evidence.Files.SingleOrDefault(f => f.Path == file.Path);
			if (item == null || item.Size != file.Size || item.Hash != file.Sha256 || string.IsNullOrEmpty(item.Identity)) throw new IOException("Legacy evidence inventory differs from signed livery");
		}
	}
	static bool LiveQueue(string name) => name == "content-sync.state" || name == "mod-sync.state";
	static void ValidateQueueReview(ContentQueueReview item)
	{
		if (item == null || item.Queue == null || item.Name == null) throw new IOException("Missing preparation queue");
		if (!LiveQueue(item.Name))
		{
			// An archive name must start with one of three prefixes and end in .modsync. The
			// middle part must pass AdministrationRules.Hash, for example "retry-abc.modsync"
			// gives "abc", and ^8 removes ".modsync".
			var prefix = item.Name.StartsWith("retry-", StringComparison.Ordinal) ? "retry-" : item.Name.StartsWith("delta-upgrade-", StringComparison.Ordinal) ? "delta-upgrade-" : item.Name.StartsWith("withdrawn-", StringComparison.Ordinal) ? "withdrawn-" : "";
			if (prefix == "" || !item.Name.EndsWith(".modsync", StringComparison.Ordinal)) throw new IOException("Invalid preparation archive name");
			AdministrationRules.Hash(item.Name[prefix.Length..^8]);
		}
		ModSynchronization.ValidateState(item.Queue, item.Queue.Schema == 2);
		// content-sync.state must use schema 2 and mod-sync.state schema 1; archived queues accept
		// either schema that ValidateState allows.
		if ((item.Name == "content-sync.state" && item.Queue.Schema != 2) || (item.Name == "mod-sync.state" && item.Queue.Schema != 1))
			throw new IOException("Preparation queue schema differs");
		// Only live queues are checked for an Applying or Failed pending step.
		if (LiveQueue(item.Name) && item.Queue.Pending?.Phase is "Applying" or "Failed")
			throw new IOException("Recover interrupted content application before withdrawal");
	}
	List<ContentQueueReview> ReadPreparationQueues()
	{
		// Both live queue names are always tried, and a file that does not exist reads as null and
		// is skipped.
		var names = new[] { "content-sync.state", "mod-sync.state" }.Concat(Directory.EnumerateFiles(stateRoot, "*.modsync").Select(Path.GetFileName));
		var result = new List<ContentQueueReview>();
		using var pins = new OverlayPins();
		foreach (var name in names.OrderBy(n => n, StringComparer.Ordinal))
		{
			var queue = ReadOnlyFilePin.ReadOwned<ModSyncState>(stateRoot, name, pins);
			if (queue == null) continue;
			var item = new ContentQueueReview { Name = name, Queue = queue };
			ValidateQueueReview(item);
			// Only queues with pending work or an active group are kept. The limit throws once the
			// count exceeds MaximumPackages.
			if (queue.Pending != null || queue.ActiveGroup != "") result.Add(item);
			if (result.Count > ContentDependencyPlan.MaximumPackages) throw new IOException("Preparation inventory limit");
		}
		return result;
	}
	/// <summary>
	/// Collects target roots from pending stages and from groups whose id equals the queue's active
	/// group, with case-insensitive duplicates removed.
	/// </summary>
	static IEnumerable<string> QueueTargets(ContentQueueReview q, IEnumerable<ModGroupJournal> groups)
		=> (q.Queue.Pending?.Stages.Select(s => s.Binding.TargetRoot) ?? Enumerable.Empty<string>())
			.Concat(groups.Where(g => g.GroupId == q.Queue.ActiveGroup).SelectMany(g => g.Packages.Select(b => b.TargetRoot))).Distinct(StringComparer.OrdinalIgnoreCase);
}
