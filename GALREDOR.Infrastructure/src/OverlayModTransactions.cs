/*
 * Installs a signed, staged content package directly over a target directory by renaming files,
 * and reverses it later, keeping a journal in protected local state so that an interrupted run can
 * be recovered. Each Prepare method first checks signatures, paths, directory identities and file
 * evidence while pinning the directories and files it touches. It then returns a PreparedOverlay,
 * whose Apply saves the journal before the first rename and again after the last. Activation moves
 * each overwritten original into a numbered backup slot and puts the staged file in its place;
 * restore walks the entries backwards, sending mod files back to staging and originals back to the
 * target. Public entry points take gates on the state root and the target, plus the game guard,
 * before preparing.
 */
using System.Globalization;
using System.Text.Json;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Persisted record of a withdrawal request: a schema number starting at 1, the operation, a phase
/// starting at "Requested", and the plan.
/// </summary>
public sealed class ModWithdrawalJournal
{
    public int Schema { get; set; } = 1;
    public string Operation { get; set; } = "";
    public string Phase { get; set; } = "Requested";
    public ModWithdrawalPlan Plan { get; set; } = new();
}

/// <summary>
/// One manifest file's record in an overlay journal, stored at the same index as that file in the
/// manifest. Reused means the target already held identical content, so Installed is the original's
/// evidence and nothing is renamed; otherwise Original, when present, describes the file displaced
/// into the backup slot.
/// </summary>
public sealed class ModOverlayEntry
{
    public string Path { get; set; } = "";
    public bool Reused { get; set; }
    public FileEvidence? Original { get; set; }
    public FileEvidence Installed { get; set; } = new();
}

/// <summary>
/// Persisted state of one overlay, keyed by target root and package id. It carries the signed
/// document and the key that verified it, so the manifest can be verified again later. It also
/// stores the target, staging and backup directory identities recorded at preparation. Phase moves
/// through Prepared, Active, Restoring and Inactive.
/// </summary>
public sealed class ModOverlayJournal
{
    public string TargetRoot { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Phase { get; set; } = "Prepared";
    public string GroupId { get; set; } = "";
    public SignedDocument Document { get; set; } = new();
    public PublicKey SigningKey { get; set; } = new();
    /// <summary>
    /// Empty when activation came through the overload without a confirmed target; restore then
    /// checks the root identity only for DcsInstallation targets.
    /// </summary>
    public string TargetRootIdentity { get; set; } = "";
    public string TargetIdentity { get; set; } = "";
    public string StageIdentity { get; set; } = "";
    public string BackupIdentity { get; set; } = "";
    public List<ModOverlayEntry> Entries { get; set; } = [];
    /// <summary>
    /// Set true at the end of a restore; reactivation leaves it unchanged.
    /// </summary>
    public bool DeactivationCompleted { get; set; }
}

/// <summary>
/// Enables one independently owned managed mod in place while retaining every
/// overwritten original in a transaction journal. Ownership transfers only when
/// the exactly installed activation completes.
/// </summary>
public sealed class ModOverlayTransactions
{
    private readonly ProtectedLocalState state;
    private readonly string work;
    private readonly string stateRoot;
    /// <summary>
    /// Copies of the verification keys, looked up ordinally by key id.
    /// </summary>
    private readonly Dictionary<string, PublicKey> keys;
    private readonly IGameGuard game;
    /// <summary>
    /// Optional callback given the name of each step, such as "Prepared" or "OriginalMoved:3",
    /// between journal writes and renames.
    /// </summary>
    private readonly Action<string>? checkpoint;
    /// <summary>
    /// Replaced by every Prepare call, so the two counters below describe only the latest
    /// preparation.
    /// </summary>
    private OverlayHashCache? hashCache;

    internal int FilesHashed => hashCache?.Hashed ?? 0;
    internal int FilesReused => hashCache?.Reused ?? 0;
    public ModOverlayTransactions(string stateRoot, string workRoot,
        IReadOnlyDictionary<string, PublicKey> keys, IGameGuard game,
        Action<string>? checkpoint = null)
    {
        // Stored as a full path so that overlap checks against targets compare like with like.
        this.stateRoot = Path.GetFullPath(stateRoot);
        state = new(this.stateRoot);
        work = Path.GetFullPath(workRoot);
        // Ensures the work root and its ancestors exist; the pin is released at once.
        using (NativeFiles.PinOrCreateAncestors(work)) { }
        // Each key is round-tripped through the wire encoding, giving this instance its own
        // objects that later changes to the caller's keys cannot reach.
        this.keys = keys.ToDictionary(
            k => k.Key, k => Wire.Decode<PublicKey>(Wire.Encode(k.Value)), StringComparer.Ordinal);
        this.game = game;
        this.checkpoint = checkpoint;
    }

    /// <summary>
    /// Without a confirmed target, the package must declare the SavedGames target and no root
    /// identity is recorded.
    /// </summary>
    public void Activate(string targetRoot, string operation,
        SignedDocument document) => ActivateCore(targetRoot, operation, document,
        "SavedGames", "");

    /// <summary>
    /// The confirmed target's kind decides the required manifest target: an Installation root needs
    /// DcsInstallation, anything else SavedGames. Its identity is recorded in the journal.
    /// </summary>
    public void Activate(StateStore targets, string targetRoot, string operation,
        SignedDocument document)
    {
        using ConfirmedModTarget confirmed = new(targets, targetRoot);
        ActivateCore(confirmed.Path, operation, document,
            confirmed.Kind == DcsPathKind.Installation
            ? "DcsInstallation" : "SavedGames", confirmed.Identity);
    }

    /// <summary>
    /// Gates are taken on the state root and then the target, followed by the game guard, and all
    /// are held until Apply returns and the prepared overlay is disposed.
    /// </summary>
    private void ActivateCore(string targetRoot, string operation,
        SignedDocument document, string expectedTarget, string rootIdentity)
    {
        using OverlayGate transition = new(stateRoot);
        using var parents = NativeFiles.PinAncestors(stateRoot);
        using OverlayGate target = new(targetRoot);
        using var installation = game.Acquire();
        // Refuses a target root reserved by group transactions; this path always uses an empty
        // group id.
        ModGroupTransactions.RequireUnreserved(
            state, NormalizeRoot(targetRoot));
        using PreparedOverlay activation = PrepareActivation(targetRoot, operation,
            document, expectedTarget, rootIdentity, "");
        activation.Apply();
    }

    /// <summary>
    /// Performs every check and pin for an activation without changing the target; the returned
    /// PreparedOverlay carries out the journal writes and renames. If anything fails before the
    /// return, every pin taken so far is released and the exception propagates.
    /// </summary>
    internal PreparedOverlay PrepareActivation(string targetRoot, string operation,
        SignedDocument document, string expectedTarget, string rootIdentity,
        string groupId, bool sharedContent = false,
        Action<int, int>? preparing = null, Action<int, int>? installing = null)
    {
        ModOverlayJournal? journal = null;
        List<Action>? moves = null;
        // Round-trip copy, so the document stored in the journal cannot change through the
        // caller's reference after it is verified.
        document = Wire.Decode<SignedDocument>(Wire.Encode(document));
        // A non-empty group id counts as grouped, which permits dependencies and conflicts; Livery
        // and Mission types also need sharedContent.
        var manifest = ValidateManifest(
            Wire.Verify<ContentManifest>(document, keys), groupId.Length != 0, sharedContent);
        if (sharedContent) AdministrationRules.Hash(groupId);
        if (manifest.Target != expectedTarget)
            throw new InvalidDataException("Signed mod target differs from confirmed local target kind");
        AdministrationRules.Hash(operation);
        ModGroupTransactions.RequireUnsealedOperation(state, operation);
        targetRoot = NormalizeRoot(targetRoot);
        var target = SafePaths.Resolve(targetRoot, manifest.Root);
        var stage = SafePaths.Resolve(work, operation + "/new");
        var backup = SafePaths.Resolve(work, operation + "/originals");
        // Renames need one volume, so the target must share the work root's volume and must not
        // overlap the work root or the state root.
        if (!string.Equals(Path.GetPathRoot(target), Path.GetPathRoot(work),
            StringComparison.OrdinalIgnoreCase) ||
            ContentClient.Overlaps(target.Replace('\\', '/'), work.Replace('\\', '/')) ||
            ContentClient.Overlaps(target.Replace('\\', '/'), stateRoot.Replace('\\', '/')))
            throw new IOException("Overlay staging must be separate and on the target volume");
        // The key comes from the normalized root and the package id, so the same package on the
        // same root maps to one journal.
        var key = PackageStaging.Key(targetRoot, manifest.Id) + ".overlay";
        // An Inactive journal under this key is overwritten; any other phase means an activation
        // or an unfinished restore already exists.
        if (state.Read<ModOverlayJournal>(key) is { Phase: not "Inactive" })
            throw new IOException("Overlay already active or awaiting recovery");
        // Each other journal's manifest is verified before its phase is checked. Any non-Inactive
        // overlay whose managed directory overlaps this target blocks activation, unless both are
        // shared Missions on the same root whose claims do not overlap.
        foreach (var other in state.ReadAll<ModOverlayJournal>(".overlay"))
        {
            var otherManifest = JournalManifest(other);
            if (other.Phase == "Inactive") continue;
            if (sharedContent && DisjointMissionFiles(targetRoot, manifest, other,
                otherManifest))
                continue;
            if (ContentClient.Overlaps(
                SafePaths.Resolve(other.TargetRoot, otherManifest.Root)
                    .Replace('\\', '/'), target.Replace('\\', '/')))
                throw new IOException("Another overlay manages this target");
        }
        // Directories owned by recorded packages also block any overlapping target.
        foreach (var owner in state.ReadAll<PackageEvidence>(".package"))
            if (ContentClient.Overlaps(
                owner.TargetPath.Replace('\\', '/'), target.Replace('\\', '/')))
                throw new IOException("Existing package ownership must be resolved first");
        // Backup slots are per operation, so an existing backup path means this operation id was
        // already used.
        if (Directory.Exists(backup) || File.Exists(backup))
            throw new IOException("Overlay operation was already used");
        var cache = hashCache = new OverlayHashCache(stateRoot, operation);
        var pins = new OverlayPins();
        try
        {
            // Target ancestors may be created here, while staging must already exist.
            pins.Add(NativeFiles.PinOrCreateAncestors(target));
            pins.Add(NativeFiles.PinAncestors(stage));
            pins.Add(NativeFiles.PinOrCreateAncestors(backup));
            journal = new()
            {
                TargetRoot = targetRoot, Operation = operation, GroupId = groupId,
                Document = document, SigningKey = keys[document.KeyId],
                TargetRootIdentity = rootIdentity,
                TargetIdentity = DirectoryIdentity(target),
                StageIdentity = DirectoryIdentity(stage), BackupIdentity = DirectoryIdentity(backup)
            };
            // Staging evidence must come from installing this exact package id and version into
            // this stage path and directory identity, with one record per manifest file.
            var evidence = state.Read<PackageEvidence>(operation + ".stage")
                ?? throw new IOException("Missing staging evidence");
            if (!evidence.InstalledByOPS || evidence.PackageId != manifest.Id ||
                evidence.Version != manifest.Version || evidence.TargetPath != stage ||
                evidence.RootIdentity != journal.StageIdentity ||
                evidence.Files.Count != manifest.Files.Count)
                throw new IOException("Overlay staging does not match the package");
            moves = [];
            foreach (var file in manifest.Files)
            {
                var destination = SafePaths.Resolve(target, file.Path);
                pins.Add(NativeFiles.PinOrCreateAncestors(Path.GetDirectoryName(destination)));
                var source = SafePaths.Resolve(stage, file.Path);
                pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(source)));
                // The staged file is opened as owned and hashed through the cache. It must match
                // both the staging evidence (identity, hash, size) and the signed manifest's hash
                // and size.
                var staged = pins.Add(new OverlayFilePin(source, file.Path, true, cache));
                // SingleOrDefault throws if two evidence records share a path ignoring case.
                var expected = evidence.Files.SingleOrDefault(
                    f => f.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase));
                if (expected == null || !expected.InstalledByOPS ||
                    !Same(staged.Evidence, expected) || staged.Evidence.Hash != file.Sha256 ||
                    staged.Evidence.Size != file.Size)
                    throw new IOException("Overlay staging was replaced or changed");
                OverlayFilePin? original = OpenOptional(
                    destination, file.Path, false, pins, cache);
                // Reused when the existing file already has the signed Sha256 and size; it stays
                // in place and takes no backup slot.
                bool reused = original != null && original.Evidence.Hash == file.Sha256 &&
                    original.Evidence.Size == file.Size;
                // Livery and Mission content may only land on free paths or identical files, a
                // rule JournalManifest enforces again on every later read.
                if (manifest.Type is "Livery" or "Mission" && original != null && !reused)
                    throw new IOException("Different private livery file preserved");
                ModOverlayEntry versioned = new()
                {
                    Path = file.Path, Reused = reused,
                    Original = original?.Evidence, Installed = reused
                        ? original!.Evidence : staged.Evidence
                };
                // The entry's index doubles as its backup slot number; for example, entry 3 backs
                // up to "00000003".
                int prepared = journal.Entries.Count;
                journal.Entries.Add(versioned);
                ReportFileProgress(preparing, prepared + 1, manifest.Files.Count);
                if (reused)
                    moves.Add(() => ReportFileProgress(
                        installing, prepared + 1, manifest.Files.Count));
                else
                {
                    var saved = BackupPath(backup, prepared);
                    // The original moves out first to free the destination. A crash between the
                    // two checkpoints leaves the mod in staging and the original in its slot,
                    // which PrepareRestore accepts and undoes.
                    moves.Add(() =>
                    {
                        original?.Rename(saved);
                        checkpoint?.Invoke("OriginalMoved:" + prepared);
                        staged.Rename(destination);
                        checkpoint?.Invoke("ModMoved:" + prepared);
                        ReportFileProgress(installing, prepared + 1, manifest.Files.Count);
                    });
                }
            }
            // Checked before any write, so the Prepared journal is known to fit.
            CheckSize(journal);
            // The journal is saved in Prepared phase before the first rename and in Active phase
            // after the last, so a crash at any point leaves a journal that PrepareRestore can
            // roll back. The hash cache is committed only after the Active save.
            return new(pins, () =>
            {
                Save(key, journal);
                checkpoint?.Invoke("Prepared");
                foreach (Action move in moves) move();
                journal.Phase = "Active";
                Save(key, journal);
                cache.Commit();
                checkpoint?.Invoke("Active");
            });
        }
        catch { pins.Dispose(); throw; }
    }

    /// <summary>
    /// True only when both overlays are Missions on the same target root, compared ignoring case,
    /// and ContentTargetRules finds no overlapping claims between them.
    /// </summary>
    private static bool DisjointMissionFiles(string targetRoot,
        ContentManifest manifest, ModOverlayJournal other,
        ContentManifest otherManifest) =>
        manifest.Type == "Mission" && otherManifest.Type == "Mission" &&
        targetRoot.Equals(other.TargetRoot, StringComparison.OrdinalIgnoreCase) &&
        !ContentTargetRules.OverlappingClaims(manifest, otherManifest);

    /// <summary>
    /// Prepares an overlay from its retained Inactive journal, relying on the recorded evidence
    /// instead of staging evidence. The target must still hold exactly the recorded originals,
    /// every backup slot must be empty, and staging must hold the exact installed files, which is
    /// the state a restore leaves behind.
    /// </summary>
    internal PreparedOverlay PrepareReactivation(string targetRoot, string packageId,
        string groupId, string operation, string? newGroupId = null,
        Action<int, int>? preparing = null, Action<int, int>? installing = null,
        bool sharedContent = false)
    {
        List<Action>? moves = null;
        if (newGroupId != null) AdministrationRules.Hash(newGroupId);
        AdministrationRules.Id(packageId);
        AdministrationRules.Hash(operation);
        AdministrationRules.Hash(groupId);
        targetRoot = NormalizeRoot(targetRoot);
        var key = PackageStaging.Key(targetRoot, packageId) + ".overlay";
        var journal = state.Read<ModOverlayJournal>(key)
            ?? throw new IOException("Missing retained overlay");
        // The journal must be Inactive and match the group, the operation, and the root (ignoring
        // case).
        if (journal.Phase != "Inactive" || journal.GroupId != groupId ||
            journal.Operation != operation ||
            !journal.TargetRoot.Equals(targetRoot, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Retained overlay does not match the requested baseline");
        var manifest = JournalManifest(journal);
        // Entries map one to one, by index, onto manifest files.
        if (manifest.Id != packageId || journal.Entries == null ||
            journal.Entries.Count != manifest.Files.Count)
            throw new IOException("Incomplete retained overlay");
        var target = SafePaths.Resolve(targetRoot, manifest.Root);
        var stage = SafePaths.Resolve(work, operation + "/new");
        var backup = SafePaths.Resolve(work, operation + "/originals");
        if (!string.Equals(Path.GetPathRoot(target), Path.GetPathRoot(work),
            StringComparison.OrdinalIgnoreCase) ||
            ContentClient.Overlaps(target.Replace('\\', '/'), work.Replace('\\', '/')) ||
            ContentClient.Overlaps(target.Replace('\\', '/'), stateRoot.Replace('\\', '/')))
            throw new IOException("Retained overlay paths overlap");
        foreach (var other in state.ReadAll<ModOverlayJournal>(".overlay"))
        {
            var otherManifest = JournalManifest(other);
            if (other.Phase == "Inactive") continue;
            if (sharedContent && DisjointMissionFiles(targetRoot, manifest, other,
                otherManifest))
                continue;
            if (ContentClient.Overlaps(
                SafePaths.Resolve(other.TargetRoot, otherManifest.Root)
                    .Replace('\\', '/'), target.Replace('\\', '/')))
                throw new IOException("Another active overlay occupies the retained target");
        }
        foreach (var owner in state.ReadAll<PackageEvidence>(".package"))
            if (ContentClient.Overlaps(
                owner.TargetPath.Replace('\\', '/'), target.Replace('\\', '/')))
                throw new IOException("Existing package ownership must be resolved first");
        var cache = hashCache = new OverlayHashCache(stateRoot, operation);
        var pins = new OverlayPins();
        try
        {
            pins.Add(NativeFiles.PinAncestors(target));
            pins.Add(NativeFiles.PinAncestors(stage));
            pins.Add(NativeFiles.PinAncestors(backup));
            // A root identity is required here, and all four directory identities must equal those
            // recorded at the first activation.
            if (string.IsNullOrEmpty(journal.TargetRootIdentity) ||
                DirectoryIdentity(targetRoot) != journal.TargetRootIdentity ||
                DirectoryIdentity(target) != journal.TargetIdentity ||
                DirectoryIdentity(stage) != journal.StageIdentity ||
                DirectoryIdentity(backup) != journal.BackupIdentity)
                throw new IOException("Retained overlay directory identity changed");
            moves = [];
            for (int index = 0; index < journal.Entries.Count; index++)
            {
                var entry = journal.Entries[index];
                var file = manifest.Files[index];
                ValidateEntry(entry, file);
                var destination = SafePaths.Resolve(target, entry.Path);
                var source = SafePaths.Resolve(stage, entry.Path);
                var saved = BackupPath(backup, index);
                pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(destination)));
                pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(source)));
                OverlayFilePin? original = OpenOptional(
                    destination, entry.Path, false, pins, cache);
                // The target must hold the recorded original, or nothing at all if none was
                // recorded.
                if ((entry.Original == null && original != null) ||
                    (entry.Original != null && (original == null ||
                        !Same(original.Evidence, entry.Original))))
                    throw new IOException(
                        "Original baseline was modified, removed or replaced");
                // The slot must be empty before an original moves into it.
                if (OpenOptional(saved, entry.Path, false, pins, cache) != null)
                    throw new IOException("Retained original backup slot is occupied");
                int restored = index;
                // Reused files never left the target, so for them only progress is reported.
                if (entry.Reused)
                {
                    ReportFileProgress(preparing, restored + 1, journal.Entries.Count);
                    moves.Add(() => ReportFileProgress(
                        installing, restored + 1, journal.Entries.Count));
                    continue;
                }
                var staged = pins.Add(new OverlayFilePin(source, entry.Path, true, cache));
                // Identity, hash and size must all match what was installed before.
                if (!Same(staged.Evidence, entry.Installed))
                    throw new IOException("Retained mod file was modified or replaced");
                ReportFileProgress(preparing, restored + 1, journal.Entries.Count);
                moves.Add(() =>
                {
                    original?.Rename(saved);
                    checkpoint?.Invoke("OriginalMoved:" + restored);
                    staged.Rename(destination);
                    checkpoint?.Invoke("ModMoved:" + restored);
                    ReportFileProgress(installing, restored + 1, journal.Entries.Count);
                });
            }
            CheckSize(journal);
            // Follows the same save, rename, save and commit order as activation. The first save
            // resets the phase to Prepared and, when asked, replaces the group id.
            return new(pins, () =>
            {
                if (newGroupId != null) journal.GroupId = newGroupId;
                journal.Phase = "Prepared";
                Save(key, journal);
                checkpoint?.Invoke("Prepared");
                foreach (Action move in moves) move();
                journal.Phase = "Active";
                Save(key, journal);
                cache.Commit();
                checkpoint?.Invoke("Active");
            });
        }
        catch { pins.Dispose(); throw; }
    }

    /// <summary>
    /// Passes (done, total) to an optional callback, for example (3, 10) after the third of ten
    /// files.
    /// </summary>
    private static void ReportFileProgress(Action<int, int>? progress, int done, int total)
    {
        try { progress?.Invoke(done, total); }
        catch (Exception) { /* Progress is advisory and cannot roll back an
            independently verified and journaled file already moved into place. */ }
    }

    /// <summary>
    /// Restores an overlay even when it is Active.
    /// </summary>
    public void Deactivate(string targetRoot, string packageId) =>
        Restore(targetRoot, packageId, true);

    /// <summary>
    /// Rolls back only journals left in Prepared or Restoring; Active and Inactive overlays are
    /// left as they are.
    /// </summary>
    public void Recover(string targetRoot, string packageId) =>
        Restore(targetRoot, packageId, false);

    private void Restore(string targetRoot, string packageId, bool requested)
    {
        using OverlayGate transition = new(stateRoot);
        using var parents = NativeFiles.PinAncestors(stateRoot);
        using OverlayGate target = new(targetRoot);
        using var installation = game.Acquire();
        ModGroupTransactions.RequireUnreserved(
            state, NormalizeRoot(targetRoot));
        using PreparedOverlay? restore = PrepareRestore(
            targetRoot, packageId, requested, "", null);
        // Null means there was no journal, or its phase called for no action.
        if (restore == null) return;
        restore.Apply();
    }

    /// <summary>
    /// Returns null when no journal exists, when it is Inactive, or when a recovery (requested
    /// false) finds it Active. The group id must equal the journal's, and so must the operation
    /// when one is given; an empty group id is the standalone case.
    /// </summary>
    internal PreparedOverlay? PrepareRestore(string targetRoot, string packageId,
        bool requested, string groupId, string? expectedOperation)
    {
        List<Action>? moves = null;
        AdministrationRules.Id(packageId);
        targetRoot = NormalizeRoot(targetRoot);
        var key = PackageStaging.Key(targetRoot, packageId) + ".overlay";
        var journal = state.Read<ModOverlayJournal>(key);
        if (journal == null) return null;
        if (journal.GroupId != groupId || (expectedOperation != null &&
            journal.Operation != expectedOperation))
            throw new IOException("Overlay belongs to another transaction");
        if (journal.Phase == "Inactive" || (!requested && journal.Phase == "Active"))
            return null;
        // Verified only with the key stored in the journal.
        var manifest = JournalManifest(journal);
        if (!journal.TargetRoot.Equals(targetRoot, StringComparison.OrdinalIgnoreCase) ||
            manifest.Id != packageId || journal.Phase is not ("Prepared" or "Active" or "Restoring"))
            throw new IOException("Invalid overlay journal");
        AdministrationRules.Hash(journal.Operation);
        var target = SafePaths.Resolve(targetRoot, manifest.Root);
        var stage = SafePaths.Resolve(work, journal.Operation + "/new");
        var backup = SafePaths.Resolve(work, journal.Operation + "/originals");
        if (journal.Entries == null || journal.Entries.Count != manifest.Files.Count)
            throw new IOException("Incomplete overlay journal");
        var cache = hashCache = new OverlayHashCache(stateRoot, journal.Operation);
        var pins = new OverlayPins();
        try
        {
            pins.Add(NativeFiles.PinAncestors(target));
            pins.Add(NativeFiles.PinAncestors(stage));
            pins.Add(NativeFiles.PinAncestors(backup));
            // DcsInstallation overlays must have a recorded root identity; for other targets, a
            // recorded identity must still match.
            if ((manifest.Target == "DcsInstallation" &&
                string.IsNullOrEmpty(journal.TargetRootIdentity)) ||
                (!string.IsNullOrEmpty(journal.TargetRootIdentity) &&
                DirectoryIdentity(targetRoot) != journal.TargetRootIdentity))
                throw new IOException("Confirmed overlay target root was replaced");
            if (DirectoryIdentity(target) != journal.TargetIdentity ||
                DirectoryIdentity(stage) != journal.StageIdentity ||
                DirectoryIdentity(backup) != journal.BackupIdentity)
                throw new IOException("Overlay directory was replaced");
            moves = [];
            // Walks entries last to first, undoing activation in reverse; reused entries never
            // moved and are skipped.
            for (int index = journal.Entries.Count - 1; index >= 0; index--)
            {
                var entry = journal.Entries[index];
                var file = manifest.Files[index];
                ValidateEntry(entry, file);
                if (entry.Reused) continue;
                var destination = SafePaths.Resolve(target, entry.Path);
                var source = SafePaths.Resolve(stage, entry.Path);
                var saved = BackupPath(backup, index);
                pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(destination)));
                pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(source)));
                OverlayFilePin? current = OpenOptional(
                    destination, entry.Path, false, pins, cache);
                OverlayFilePin? staged = OpenOptional(source, entry.Path, true, pins, cache);
                OverlayFilePin? original = OpenOptional(
                    saved, entry.Path, false, pins, cache);
                // Classifies what currently sits at the destination: the installed mod, the
                // recorded original, or neither.
                bool modAtTarget = current != null && Same(current.Evidence, entry.Installed);
                bool originalAtTarget = current != null && entry.Original != null &&
                    Same(current.Evidence, entry.Original);
                // Each file must be in a state that activation or restore could have left: the mod
                // in exactly one of target or staging, and a recorded original in exactly one of
                // target or slot. For example, a crash after OriginalMoved:2 leaves target 2
                // empty, the mod staged and the original in slot 2; this passes and only the
                // original is moved back.
                if ((current != null && !modAtTarget && !originalAtTarget) ||
                    (staged is { } staging && !Same(staging.Evidence, entry.Installed)) ||
                    (modAtTarget == (staged != null)) ||
                    (original != null && (entry.Original == null ||
                        !Same(original.Evidence, entry.Original))) ||
                    (entry.Original != null && originalAtTarget == (original != null)))
                    throw new IOException("Overlay recovery preserves missing, modified or replaced files");
                int restored = index;
                moves.Add(() =>
                {
                    // Covers both a finished activation and one interrupted between its two
                    // renames.
                    if (modAtTarget) current!.Rename(source);
                    checkpoint?.Invoke("ModReturned:" + restored);
                    if (original != null) original.Rename(destination);
                    checkpoint?.Invoke("OriginalRestored:" + restored);
                });
            }
            // Restoring is saved before the first rename, so an interrupted restore is retried by
            // Recover; a fully restored entry passes the checks again and moves nothing.
            return new(pins, () =>
            {
                journal.Phase = "Restoring";
                Save(key, journal);
                checkpoint?.Invoke("Restoring");
                foreach (Action move in moves!) move();
                journal.DeactivationCompleted = true;
                journal.Phase = "Inactive";
                Save(key, journal);
                cache.Commit();
                checkpoint?.Invoke("Inactive");
            });
        }
        catch { pins.Dispose(); throw; }
    }

    /// <summary>
    /// The size limit is checked on every write, including phase changes.
    /// </summary>
    private void Save(string key, ModOverlayJournal journal)
    {
        CheckSize(journal);
        state.Write(key, journal);
    }

    /// <summary>
    /// Checks a journal entry against its manifest file: paths, installed hash and size, and that
    /// an original was never InstalledByOPS. Installed.InstalledByOPS must be the opposite of
    /// Reused, since a reused entry records the pre-existing file and any other entry records the
    /// staged one. A reused entry must also carry an Original identical to Installed.
    /// </summary>
    internal static void ValidateEntry(ModOverlayEntry? entry, ManifestFile file)
    {
        if (entry == null || entry.Installed == null ||
            entry.Path != file.Path ||
            entry.Installed.Path != file.Path || entry.Installed.Hash != file.Sha256 ||
            entry.Installed.Size != file.Size ||
            (entry.Original != null && (entry.Original.Path != file.Path ||
                entry.Original.InstalledByOPS)) ||
            entry.Installed.InstalledByOPS == entry.Reused)
            throw new IOException("Invalid overlay file evidence");
        if (entry.Reused && (entry.Original == null ||
            !Same(entry.Original, entry.Installed)))
            throw new IOException("Invalid reused file evidence");
    }

    private static void CheckSize(ModOverlayJournal journal)
    {
        // The limit applies to the wire encoding of the whole journal, including the signed
        // document and every entry.
        if (Wire.Encode(journal).Length > ContentCapacity.MetadataBytes)
            throw new IOException("Overlay journal exceeds recovery limit");
    }

    /// <summary>
    /// Verifies the journaled document only with the key saved beside it, so a retained journal
    /// stays readable whatever keys this instance holds. A non-empty group id counts as both
    /// grouped and shared. Livery and Mission journals need a valid group id, and no non-reused
    /// entry may claim a displaced original.
    /// </summary>
    internal static ContentManifest JournalManifest(ModOverlayJournal journal)
    {
        bool grouped = journal.GroupId.Length != 0;
        var manifest = ValidateManifest(Wire.Verify<ContentManifest>(journal.Document,
            new Dictionary<string, PublicKey>
            {
                [journal.Document.KeyId] = journal.SigningKey
            }), grouped, grouped);
        if (manifest.Type is "Livery" or "Mission")
        {
            AdministrationRules.Hash(journal.GroupId);
            if (journal.Entries == null || journal.Entries.Any(e =>
                e == null || (!e.Reused && e.Original != null)))
                throw new IOException("Shared livery cannot claim an overwritten private original");
        }
        return manifest;
    }

    private static ContentManifest ValidateManifest(
        ContentManifest manifest, bool grouped = false, bool sharedContent = false)
    {
        AdministrationRules.Manifest(manifest);
        // Mod is always accepted; Livery and Mission only when both grouped and sharedContent.
        // Ungrouped manifests must list no dependencies or conflicts.
        if ((manifest.Type != "Mod" &&
            (!(sharedContent && grouped) || manifest.Type is not ("Livery" or "Mission"))) ||
            (!grouped && (manifest.Dependencies.Count != 0 ||
            manifest.Conflicts.Count != 0)))
            throw new InvalidDataException("This overlay foundation supports independent mods only");
        return manifest;
    }

    /// <summary>
    /// Trims trailing separators except on a bare root, so "C:\Games\" becomes "C:\Games" while
    /// "C:\" stays as it is.
    /// </summary>
    internal static string NormalizeRoot(string path)
    {
        var full = Path.GetFullPath(path);
        return full.Length == Path.GetPathRoot(full)!.Length
            ? full : full.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Compares identity, hash and size; the recorded path is not compared.
    /// </summary>
    private static bool Same(FileEvidence a, FileEvidence b) =>
        a.Identity == b.Identity && a.Hash == b.Hash && a.Size == b.Size;

    /// <summary>
    /// Slots are eight-digit zero-padded indexes, so index 12 becomes "00000012".
    /// </summary>
    private static string BackupPath(string root, int index) =>
        SafePaths.Resolve(root, index.ToString("D8", CultureInfo.InvariantCulture));

    /// <summary>
    /// Opens the directory just long enough to read its identity.
    /// </summary>
    private static string DirectoryIdentity(string path)
    {
        using DirectoryPin pin = new(path, false, false);
        return pin.Identity;
    }

    /// <summary>
    /// Runs the reparse-point check on the path and rejects a directory there. It returns a pin
    /// held by the given collection, or null when no file exists.
    /// </summary>
    private static OverlayFilePin? OpenOptional(
        string path, string relative, bool owned, OverlayPins held,
        OverlayHashCache? cache = null)
    {
        SafePaths.EnsureNoReparsePoints(path);
        if (Directory.Exists(path)) throw new IOException("Directory occupies overlay file path");
        return File.Exists(path) ? held.Add(new OverlayFilePin(
            path, relative, owned, cache)) : null;
    }
}

/// <summary>
/// Holds the pins taken during preparation and a one-shot action that performs the journal writes
/// and renames. Disposing releases the pins and discards an unapplied action, so a dropped prepared
/// overlay changes nothing.
/// </summary>
internal sealed class PreparedOverlay : IDisposable
{
    private readonly OverlayPins pins;
    private Action? apply;
    internal PreparedOverlay(OverlayPins pins, Action apply)
    {
        this.pins = pins;
        this.apply = apply;
    }
    internal void Apply()
    {
        // Cleared before running, so a second Apply throws even if the first failed partway.
        Action? commit = apply ?? throw new InvalidOperationException(
            "Prepared overlay already consumed");
        apply = null;
        commit();
    }
    public void Dispose()
    {
        // After disposal, Apply throws instead of running against released pins.
        apply = null;
        pins.Dispose();
    }
}
