/*
 * Checks imported content packages against their target area, and keeps a vault copy of the last
 * confirmed active replacement so its metadata can be exported, imported, restored into the state
 * root or retired. Capture reads the active group, overlay and stage journals from the state root
 * under pins and validates them together. It then writes the receipt to a "content-receipts" vault
 * beside the state root, skipping unchanged receipts and first saving the previous receipt under a
 * hash-named history head when it still has originals on disk that the new receipt does not
 * reference. Restore and RestoreMissingMetadata write proofs back only where each file is absent
 * or byte-equal in metadata. Validate runs on every path that reads, imports or writes a receipt.
 */
using System.Text.Json.Nodes;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public static class ContentImportBoundary
{
    /// <summary>
    /// The package's own kind is used unless a category is passed, which then applies to every
    /// package. A Livery must target SavedGames and a Mod must target DcsInstallation; other kinds
    /// skip the target check. The first failing package throws, and an empty sequence passes.
    /// </summary>
    public static void Require(IEnumerable<ContentManifest> packages, string? category = null)
    {
        foreach (var item in packages)
        {
            var actual = category ?? ContentPackRules.Kind(item);
            if ((actual == "Livery" && item.Target != "SavedGames") ||
                (actual == "Mod" && item.Target != "DcsInstallation"))
                throw new ContentImportProblem("Das Paket ist einem anderen Ziel zugeordnet. Bitte über die neue Position dem gewünschten Zielbereich zuordnen.");
            // Structural manifest errors are rethrown as ContentImportProblem, so callers see a
            // single exception type for both checks.
            try { AdministrationRules.Manifest(item); }
            catch (InvalidDataException exception) { throw new ContentImportProblem("Die Paketstruktur ist technisch ungültig: " + exception.Message); }
        }
    }
}

/// Continuity evidence for one exactly confirmed replacement attempt.
public sealed class ContentInstallationReceipt
{
    /// <summary>
    /// Validate rejects any schema other than 1.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string QueueName { get; set; } = "";
    public ModSyncState Queue { get; set; } = new();
    /// Null identifies a receipt captured after the active replacement retired.
    public ModGroupJournal? Group { get; set; }
    /// Proof-bearing copies decoded from the bound on-disk bytes; all selected members must match.
    public Dictionary<string, ModOverlayJournal> Overlays { get; set; } = new();
    /// <summary>
    /// Keyed by binding operation, like Overlays; Validate requires one entry per group package.
    /// </summary>
    public Dictionary<string, PackageEvidence> Stages { get; set; } = new();
    /// <summary>
    /// Unix seconds. Capture copies the previous value in before comparing, so an unchanged receipt
    /// hashes equal and is not rewritten.
    /// </summary>
    public long RecordedUtc { get; set; }
    /// True means the replacement was already retired; every proof map above is empty.
    public bool Retired { get; set; }
}

/// DPAPI-backed exact subtree and its verified proofs. Raw `.modgroup`, `.overlay`
/// and `.stage` head names stay on both sides. The single retained head is also
/// retained in the local vault with an authenticated pointer; compact single-head
/// writes therefore use the vault's fsynced primary/backup latest-copy protocol
/// instead of retaining every historical copy. A replacement whose original bytes
/// are removed must first move its previous receipt to a unique hash-addressed
/// history head; its referenced original receipt remains an exact latest copy.
public sealed class ContentInstallationReceipts
{
    /// <summary>
    /// Full path of the state root that holds the live .modgroup, .overlay, .stage and queue files.
    /// </summary>
    private readonly string source;
    /// <summary>
    /// Sibling directory of the state root, so receipts sit outside the state they restore.
    /// </summary>
    private readonly string vaultRoot;
    private readonly ProtectedLocalState vault;

    public ContentInstallationReceipts(string stateRoot)
    {
        source = Path.GetFullPath(stateRoot);
        vaultRoot = Path.Combine(Path.GetDirectoryName(source)!, "content-receipts");
        vault = new(vaultRoot);
    }

    /// <summary>
    /// Only the two queue names are accepted, e.g. "mod-sync.state" gives "mod-sync.state.receipt".
    /// Validate also calls this purely as a queue-name check.
    /// </summary>
    static string Head(string queue)
    {
        if (queue != "content-sync.state" && queue != "mod-sync.state") throw new InvalidDataException("Invalid receipt queue");
        return queue + ".receipt";
    }

    /// <summary>
    /// Returns null when no receipt exists. The receipt is decoded and validated, then the raw
    /// protected file bytes are returned unchanged. The pins are held until the method returns, so
    /// the byte read also happens while they are held.
    /// </summary>
    internal byte[]? Export(string queueName)
    {
        using var pins = new OverlayPins();
        var receipt = ReadOnlyFilePin.ReadOwned<ContentInstallationReceipt>(vaultRoot, Head(queueName), pins); if (receipt == null) return null;
        Validate(receipt); return File.ReadAllBytes(SafePaths.Resolve(vaultRoot, Head(queueName)));
    }
    /// <summary>
    /// Decodes and validates before the scope check. An existing receipt is never replaced or
    /// merged: the method returns false without writing.
    /// </summary>
    internal bool ImportIfAbsent(string queueName, byte[] bytes)
    {
        var receipt = ProtectedLocalState.DecodeProtected<ContentInstallationReceipt>(bytes); Validate(receipt);
        if (receipt.QueueName != queueName) throw new InvalidDataException("Remote receipt scope differs");
        if (vault.Read<ContentInstallationReceipt>(Head(queueName)) != null) return false; vault.Write(Head(queueName), receipt); return true;
    }

    /// <summary>
    /// Does nothing while a change is pending, and does nothing without an active group unless
    /// retirement is explicit. A retired receipt carries no group, overlays or stages.
    /// </summary>
    internal void Capture(string queueName, ModSyncState queue, bool explicitRetirement = false)
    {
        if (queue.Pending != null) return; if (queue.ActiveGroup == "" && !explicitRetirement) return;
        var current = new ContentInstallationReceipt { QueueName = queueName, Queue = queue, RecordedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Retired = queue.ActiveGroup == "" };
        using var pins = new OverlayPins();
        if (!current.Retired)
        {
            // The group file is named by group id, each overlay by PackageStaging.Key of target
            // root and package, and each stage by operation. A missing file throws, and a repeated
            // operation makes Add throw.
            current.Group = ReadOnlyFilePin.ReadOwned<ModGroupJournal>(source, queue.ActiveGroup + ".modgroup", pins) ?? throw new IOException("Missing receipt group");
            foreach (var binding in current.Group.Packages)
            {
                current.Overlays.Add(binding.Operation, ReadOnlyFilePin.ReadOwned<ModOverlayJournal>(source, PackageStaging.Key(binding.TargetRoot, binding.PackageId) + ".overlay", pins) ?? throw new IOException("Missing receipt overlay"));
                current.Stages.Add(binding.Operation, ReadOnlyFilePin.ReadOwned<PackageEvidence>(source, binding.Operation + ".stage", pins) ?? throw new IOException("Missing receipt stage"));
            }
        }
        Validate(current);
        var previous = vault.Read<ContentInstallationReceipt>(Head(queueName));
        if (previous != null)
        {
            // The previous timestamp is borrowed so that only content is compared. On a match the
            // method returns without writing, keeping the old time.
            current.RecordedUtc = previous.RecordedUtc;
            if (Wire.Hash(Wire.EncodeMetadata(previous)) == Wire.Hash(Wire.EncodeMetadata(current))) return;
            current.RecordedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The history name is the hash of the previous receipt's metadata, so each distinct
            // previous receipt gets its own head.
            if (HasUnreferencedOriginals(previous, current))
            {
                var historyName = Wire.Hash(Wire.EncodeMetadata(previous)) + ".history";
                vault.Write(historyName, previous);
            }
        }
        vault.Write(Head(queueName), current);
    }

    /// <summary>
    /// Gathers the original identities referenced by non-reused entries of the new receipt. Each
    /// unreferenced original of the previous receipt is then probed at
    /// WorkRoot/operation/originals/index, with index padded to eight digits (e.g. 12 gives
    /// "00000012"). A retired previous receipt returns false.
    /// </summary>
    private static bool HasUnreferencedOriginals(ContentInstallationReceipt previous, ContentInstallationReceipt next)
    {
        var referenced = new HashSet<string>(next.Overlays.Values.SelectMany(static overlay => overlay.Entries)
            .Where(static entry => !entry.Reused && entry.Original != null)
            .Select(static entry => entry.Original!.Identity), StringComparer.Ordinal);
        if (previous.Group == null) return false;
        foreach (var binding in previous.Group.Packages)
            for (var index = 0; index < previous.Overlays[binding.Operation].Entries.Count; index++)
            {
                var entry = previous.Overlays[binding.Operation].Entries[index];
                if (entry.Reused || entry.Original == null || referenced.Contains(entry.Original.Identity)) continue;
                // A file that exists counts as present. Not-found errors skip to the next entry.
                // Any other IO or access error also returns true, treating the original as
                // possibly present. The two not-found catches must stay before IOException because
                // they derive from it.
                try { File.GetAttributes(SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/originals/" + index.ToString("D8", System.Globalization.CultureInfo.InvariantCulture))); return true; }
                catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } catch (IOException) { return true; } catch (UnauthorizedAccessException) { return true; }
            }
        return false;
    }

    /// <summary>
    /// Checks the queue name, then the queue state, then the retired flag, which must equal an
    /// empty active group. A non-retired receipt must hold a complete active group with one overlay
    /// and one stage per package.
    /// </summary>
    internal static void Validate(ContentInstallationReceipt r)
    {
        Head(r.QueueName);
        ModSynchronization.ValidateState(r.Queue, r.QueueName == "content-sync.state");
        if (r.Schema != 1 || r.Queue.Pending != null || r.Retired != (r.Queue.ActiveGroup == "") || r.Overlays == null || r.Stages == null) throw new InvalidDataException("Invalid installation receipt");
        if (r.Retired)
        {
            if (r.Group != null || r.Overlays.Count != 0 || r.Stages.Count != 0) throw new InvalidDataException("Invalid retired receipt");
            return;
        }
        var group = r.Group ?? throw new InvalidDataException("Missing receipt group");
        var plan = ModGroupTransactions.Validate(group);
        // The group must be the queue's active group, in phase Active with activation completed,
        // and the package count must equal both map counts.
        if (group.GroupId != r.Queue.ActiveGroup || group.Phase != "Active" || !group.ActivationCompleted || group.Packages.Count != r.Overlays.Count || group.Packages.Count != r.Stages.Count) throw new InvalidDataException("Incomplete receipt group");
        foreach (var binding in group.Packages)
        {
            AdministrationRules.Hash(binding.Operation);
            var manifest = plan.Packages.ReadManifest(binding.PackageId); var overlay = r.Overlays[binding.Operation]; var stage = r.Stages[binding.Operation];
            ModGroupTransactions.ValidateBoundChild(overlay, group, binding, plan);
            // Key equality is compared through hashes of their encodings.
            if (Wire.Hash(Wire.Encode(overlay.SigningKey)) != Wire.Hash(Wire.Encode(group.Keys[overlay.Document.KeyId])))
                throw new InvalidDataException("Receipt signing key differs");
            // The work root must equal target root plus ".GALREDOR/staging", and the stage path
            // must equal work root plus operation plus "/new". Package id, version and stage
            // identity must also match the manifest and overlay.
            if (overlay.GroupId != group.GroupId || overlay.Operation != binding.Operation || overlay.TargetRoot != binding.TargetRoot || overlay.TargetRootIdentity != binding.TargetIdentity ||
                overlay.Phase != "Active" || Wire.Hash(Wire.Encode(ModOverlayTransactions.JournalManifest(overlay))) != Wire.Hash(Wire.Encode(manifest)) || overlay.Entries.Count != manifest.Files.Count ||
                binding.WorkRoot != SafePaths.Resolve(binding.TargetRoot, ".GALREDOR/staging") || stage.TargetPath != SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/new") ||
                stage.RootIdentity != overlay.StageIdentity || stage.PackageId != manifest.Id || stage.Version != manifest.Version)
                throw new InvalidDataException("Receipt binding differs");
            // Entries pair with manifest files by position, so their order must match the
            // manifest's.
            for (var index = 0; index < manifest.Files.Count; index++) ModOverlayTransactions.ValidateEntry(overlay.Entries[index], manifest.Files[index]);
            ValidateStage(stage, manifest);
        }
    }

    /// <summary>
    /// Requires exactly one stage file per manifest file with distinct paths. Because of that
    /// check, SingleOrDefault below cannot throw on a duplicate.
    /// </summary>
    internal static void ValidateStage(PackageEvidence stage, ContentManifest manifest)
    {
        if (!stage.InstalledByOPS || stage.Files == null || stage.Files.Count != manifest.Files.Count || stage.Files.Select(static f => f.Path).Distinct(StringComparer.Ordinal).Count() != manifest.Files.Count)
            throw new InvalidDataException("Invalid receipt stage");
        foreach (var expected in manifest.Files)
        {
            var actual = stage.Files.SingleOrDefault(p => p.Path == expected.Path);
            if (actual == null || !actual.InstalledByOPS || actual.Hash != expected.Sha256 || actual.Size != expected.Size || string.IsNullOrEmpty(actual.Identity))
                throw new InvalidDataException("Receipt stage differs from manifest");
        }
    }

    /// <summary>
    /// Returns false when there is no receipt, when it is retired, or when any package's target
    /// root is outside the selection (case-insensitive). It also returns false when an existing
    /// queue file has an active group, a pending change or an accepted change. An absent queue file
    /// is allowed.
    /// </summary>
    internal bool Restore(string queueName, IReadOnlyCollection<string> selected, CancellationToken ct)
    {
        var receipt = vault.Read<ContentInstallationReceipt>(Head(queueName)); if (receipt == null || receipt.Retired) return false; Validate(receipt);
        if (receipt.Group?.Packages.Any(b => !selected.Contains(b.TargetRoot, StringComparer.OrdinalIgnoreCase)) != false) return false;
        using var pins = new OverlayPins();
        var state = new ProtectedLocalState(source);
        var current = ReadOnlyFilePin.ReadOwned<ModSyncState>(source, queueName, pins);
        if (current != null && (current.ActiveGroup != "" || current.Pending != null || current.Accepted != null)) return false;
        // Overlays and stages are written first, then the group, and the queue file last, after
        // everything it names. A conflict throws, and files written before it remain.
        foreach (var binding in receipt.Group.Packages)
        {
            ct.ThrowIfCancellationRequested();
            WriteAbsentOrEqual(state, PackageStaging.Key(binding.TargetRoot, binding.PackageId) + ".overlay", receipt.Overlays[binding.Operation]);
            WriteAbsentOrEqual(state, binding.Operation + ".stage", receipt.Stages[binding.Operation]);
        }
        WriteAbsentOrEqual(state, receipt.Group.GroupId + ".modgroup", receipt.Group);
        state.Write(queueName, receipt.Queue); return true;
    }

    /// <summary>
    /// Repairs only the proof files that are missing for the queue's current active group, and
    /// never writes the queue file. It returns false when the receipt does not match that group,
    /// when an existing file differs, or when nothing is missing.
    /// </summary>
    internal bool RestoreMissingMetadata(string queueName, ModSyncState queue)
    {
        if (queue.Pending != null || queue.ActiveGroup == "") return false;
        var receipt = vault.Read<ContentInstallationReceipt>(Head(queueName)); if (receipt == null || receipt.Retired || receipt.Queue.ActiveGroup != queue.ActiveGroup) return false;
        Validate(receipt);
        var current = new ProtectedLocalState(source); var missing = false;
        // An absent file sets missing and counts as a match, so the scan continues. A present file
        // must hash-equal the proof.
        bool Check<T>(string name, T proof) where T : class
        {
            var actual = current.Read<T>(name); if (actual == null) { missing = true; return true; }
            return Wire.Hash(Wire.EncodeMetadata(actual)) == Wire.Hash(Wire.EncodeMetadata(proof));
        }
        if (!Check(queue.ActiveGroup + ".modgroup", receipt.Group!)) return false;
        foreach (var b in receipt.Group!.Packages)
            if (!Check(PackageStaging.Key(b.TargetRoot, b.PackageId) + ".overlay", receipt.Overlays[b.Operation]) || !Check(b.Operation + ".stage", receipt.Stages[b.Operation])) return false;
        if (!missing) return false;
        // Both checks run only after a missing file is found, and before any write.
        ModGroupTransactions.RequireNoIdentityRecovery(current); ModGroupTransactions.RequireNoPendingRepair(current);
        foreach (var b in receipt.Group.Packages)
        {
            WriteAbsentOrEqual(current, PackageStaging.Key(b.TargetRoot, b.PackageId) + ".overlay", receipt.Overlays[b.Operation]);
            WriteAbsentOrEqual(current, b.Operation + ".stage", receipt.Stages[b.Operation]);
        }
        WriteAbsentOrEqual(current, queue.ActiveGroup + ".modgroup", receipt.Group); return true;
    }

    /// <summary>
    /// Only acts on an existing non-retired receipt. It captures an empty queue with Schema 2 for
    /// content-sync.state and 1 for mod-sync.state. The capture can move the previous receipt to a
    /// history head.
    /// </summary>
    internal void Retire(string queueName)
    {
        var receipt = vault.Read<ContentInstallationReceipt>(Head(queueName)); if (receipt == null || receipt.Retired) return;
        Capture(queueName, new ModSyncState { Schema = queueName == "content-sync.state" ? 2 : 1 }, explicitRetirement: true);
    }

    /// <summary>
    /// Never overwrites. An equal existing file is left as is, and a different one throws.
    /// </summary>
    static void WriteAbsentOrEqual<T>(ProtectedLocalState state, string name, T value) where T : class
    {
        var existing = state.Read<T>(name);
        if (existing != null && Wire.Hash(Wire.EncodeMetadata(existing)) != Wire.Hash(Wire.EncodeMetadata(value))) throw new IOException("Conflicting installation receipt preserved");
        if (existing == null) state.Write(name, value);
    }
}
