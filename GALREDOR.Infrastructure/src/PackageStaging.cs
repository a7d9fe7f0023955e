/*
 * Copies the files of a checked content manifest into a per-operation candidate folder,
 * workRoot/<operation>/new, and checks every byte against the signed size and hash. It records
 * evidence as it goes so that an interrupted stage can be resumed. Stage, Resume and
 * ResumeCoordinated each take the mutation guards and then run StageCore. StageCore validates the
 * manifest, loads or creates PackageEvidence, keeps files whose recorded size and hash still
 * match, and copies the rest. Evidence is kept in two places under stateRoot: the
 * <operation>.stage record in ProtectedLocalState, and a per-operation checkpoint folder that is
 * rewritten after each file and deleted when staging ends. A resume must first pass
 * ValidateResume, which proves that the folder still matches that evidence.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using GALREDOR.Core;
using GALREDOR.Protocol;
using Microsoft.Win32.SafeHandles;
using static GALREDOR.Infrastructure.NativeFiles;
using static GALREDOR.Protocol.AdministrationRules;
namespace GALREDOR.Infrastructure;

public sealed class PackageStaging
{
    readonly ProtectedLocalState state;
    readonly string stateRoot, workRoot;
    public PackageStaging(string stateRoot, string workRoot)
    {
        this.stateRoot = Path.GetFullPath(stateRoot);
        state = new(stateRoot);
        this.workRoot = Path.GetFullPath(workRoot);
        // Creates any missing ancestors of the work root. The returned pin is disposed at once, so
        // the constructor holds nothing afterwards.
        using var _ = PinOrCreateAncestors(this.workRoot);
    }

    /// <summary>
    /// The target root is made absolute and upper-cased, but the package ID keeps its case. For
    /// example, root "C:\Games" and ID "pkg" hash the UTF-8 bytes of "C:\GAMES\npkg". Two spellings
    /// of the same root that differ only in case therefore give the same key.
    /// </summary>
    public static string Key(string targetRoot, string packageId) => Wire.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(targetRoot).ToUpperInvariant() + "\n" + packageId));
    public static void Validate(ContentManifest manifest)
    {
        // Accepts only schema 1, 2 or 3, a non-blank ID and version, and at least one file. The
        // file count is capped at 10000 for Application packages and at
        // ContentCapacity.MaximumFiles for everything else.
        if(manifest is null || manifest.Dependencies is null || manifest.Conflicts is null ||
            (manifest.Schema is not 1 and not 2 and not 3) || string.IsNullOrWhiteSpace(manifest.Id) || string.IsNullOrWhiteSpace(manifest.Version) || manifest.Files is null ||
            manifest.Files.Count is 0 || manifest.Files.Count > (manifest.Type == "Application" ? 10000 :ContentCapacity.MaximumFiles)) throw new InvalidDataException("Invalid manifest.");
        if(manifest.Schema >= 2) AdministrationRules.Manifest(manifest);
        // The normalized root is not stored. The call is kept only for its own effect on the
        // manifest's Root.
        ContentPath.Normalize(manifest.Root);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var total = 0L;
        foreach(var file in manifest.Files)
        {
            // Each size is compared with the headroom still left under the cap, not with total +
            // size, so the running sum can never overflow. For example, with a cap of 100 and 70
            // already counted, a 40-byte file fails because 40 > 30. Application packages are
            // capped at 107374182400 bytes in total; other packages are bounded only by
            // long.MaxValue.
            if(file is null || file.Sha256 is null || file.Size < 0 || file.Size > ((manifest.Type == "Application" ? 107374182400L : long.MaxValue) - total)) throw new InvalidDataException("Invalid file or package size");
            total += file.Size;
            var normalized = ContentPath.Normalize(file.Path);
            // Duplicates are found after normalization and without regard to case, so "A/b.lua"
            // and "a/B.lua" collide. The hash must be exactly 64 hex digits, in either case.
            if(!names.Add(normalized) || file.Size < 0 || file.Sha256.Length != 64 || file.Sha256.Any(static c => !"0123456789abcdefABCDEF".Contains(c))) throw new InvalidDataException("Invalid or duplicate file entry.");
        }
        //Verify that no entry is also the parent directory of another entry
        foreach(var file in names)
        {
            // Walks up every ancestor of each entry. For "mods/x/y.lua" the loop checks "mods/x"
            // and then "mods", so an entry named "mods/x" is rejected as a collision.
            var parent = Path.GetDirectoryName(file.Replace('/', Path.DirectorySeparatorChar));
            while(!string.IsNullOrEmpty(parent))
            {
                if(names.Contains(parent.Replace(Path.DirectorySeparatorChar, '/'))) throw new InvalidDataException("File/directory path collision.");
                parent = Path.GetDirectoryName(parent);
            }
        }
    }
    /// <summary>
    /// Reads the installed-package evidence stored under the Key for this target root and package
    /// ID, plus ".package".
    /// </summary>
    public PackageEvidence? Get(string targetRoot, string packageId) => state.Read<PackageEvidence>(Key(targetRoot,packageId) + ".package");
    public string Stage(string operation, ContentManifest manifest, Func<ManifestFile, Stream> source) => Stage(operation, manifest, source, null);
    public string Stage(string operation, ContentManifest manifest, Func<ManifestFile, Stream> source, Action<int, int>? filePrepared) => Stage(operation, manifest, source, filePrepared, CancellationToken.None);
    public string Stage(string operation, ContentManifest manifest, Func<ManifestFile, Stream> source,
        Action<int, int>? filePrepared, CancellationToken ct)
    {
        // The safety scope is entered before the legacy pins are taken, and both stay held for the
        // whole copy.
        using var _ = ContentMutationSafety.Enter(stateRoot, workRoot);
        using var pins = ModGroupTransactions.PinLegacyMutation(state, workRoot, workRoot);
        return StageCore(operation, manifest, source, filePrepared, ct);
    }
    string StageCore(string operation, ContentManifest manifest, Func<ManifestFile, Stream> source,
        Action<int, int>? filePrepared, CancellationToken ct) => StageCore(operation, manifest, source, filePrepared, ct, false);
    internal string Resume(string operation, ContentManifest manifest, Func<ManifestFile, Stream> source, Action<int, int>? filePrepared, CancellationToken ct)
    {
        using var _ = ContentMutationSafety.Enter(stateRoot, workRoot);
        using var pins = ModGroupTransactions.PinLegacyMutation(state, workRoot, workRoot);
        return StageCore(operation, manifest, source, filePrepared, ct, true);
    }
    internal string ResumeCoordinated(string operation, VerifiedContentPlan plan, string stateName, string requestId,
        string keyFingerprint, ConfirmedModTarget target, Func<ManifestFile, Stream> source, Action<int, int>? filePrepared,
        CancellationToken ct)
    {
        // Only the two known coordinator state files may drive a coordinated resume. Any other
        // name stops before anything is pinned.
        if(stateName is not "content-sync.state" and not "mod-sync.state") throw new IOException("Unknown staging coordinator");
        using var _ = ContentMutationSafety.Enter(stateRoot, workRoot);
        using var pins = new OverlayPins();
        ct.ThrowIfCancellationRequested();
        var persisted = ReadOnlyFilePin.ReadOwned<ModSyncState>(stateRoot, stateName, pins) ?? throw new IOException("Missing durable staging request");
        ModSynchronization.ValidateState(persisted, stateName is "content-sync.state");
        // The durable request must still be the pending one in its Preparing phase. Both the key
        // fingerprint and the hash of the accepted document must also equal what the caller and
        // the verified plan carry.
        if(persisted.Pending?.Id != requestId || persisted.Pending.Phase != "Preparing" ||
            Wire.Hash(Wire.Encode(persisted.Keys)) != keyFingerprint || Wire.Hash(Wire.Encode(persisted.Accepted)) !=
            Wire.Hash(Wire.Encode(plan.ReadDocument()))) throw new IOException("Durable staging authority changed");
        // SingleOrDefault throws if two stage records name the same operation, so a duplicate
        // never resolves silently.
        var stageRecord = persisted.Pending.Stages.SingleOrDefault(s => s.Binding.Operation == operation);
        // A stage already marked ready, retained or replayed cannot be resumed again, and the
        // staging folder must be exactly the confirmed target's .GALREDOR/staging.
        if(stageRecord is null || stageRecord.Ready || stageRecord.Retained || stageRecord.Replayed || stageRecord.Binding.WorkRoot != workRoot ||
            stageRecord.Binding.TargetRoot != target.Path || stageRecord.Binding.TargetIdentity != target.Identity ||
            workRoot != SafePaths.Resolve(target.Path, ".GALREDOR/staging")) throw new IOException("Staging binding differs from confirmed target");
        // The caller supplies no manifest here. The manifest comes from the verified plan by the
        // stage record's package ID, so staging follows only durable facts.
        var durableManifest = plan.Packages.ReadManifest(stageRecord.Binding.PackageId);
        // An installation target requires a manifest targeting "DcsInstallation"; every other
        // target kind requires "SavedGames".
        if(durableManifest.Target != (target.Kind is DcsPathKind.Installation ? "DcsInstallation" : "SavedGames")) throw new IOException("Staging target kind differs");
        return StageCore(operation, durableManifest, source, filePrepared, ct, true);
    }
    string StageCore(string operation, ContentManifest manifest, Func<ManifestFile, Stream> source,
        Action<int, int>? filePrepared, CancellationToken ct, bool resume)
    {
        using var __ = PerformanceTrace.Measure(PerformanceStep.Staging);
        Validate(manifest);
        // The operation ID becomes a folder and file name, so it must be exactly 64 lower-case hex
        // digits.
        if(operation.Length != 64 || operation.Any(static c => !"0123456789abcdef".Contains(c))) throw new ArgumentException("Invalid operation ID.");
        // An originals entry means this operation went past staging, so its candidate cannot be
        // resumed.
        if(resume && (File.Exists(SafePaths.Resolve(workRoot, operation + "/originals")) ||
            Directory.Exists(SafePaths.Resolve(workRoot, operation + "/originals")))) throw new IOException("Candidate operation already used");
        var target = SafePaths.Resolve(workRoot, operation + "/new");
        // A fresh stage never reuses an existing candidate folder; only a resume may find one.
        if(Directory.Exists(target) && !resume) throw new IOException("Stage already exists.");
        //Evidence and checkpoints live outside the same-volume sibling that install/update repair would delete
        var checkpointRoot = SafePaths.Resolve(stateRoot, operation + ".checkpoint");
        // This is the older checkpoint location inside the work root. It is read only during a
        // resume and is removed once its evidence has been copied to the state root.
        var legacyCheckpointRoot= SafePaths.Resolve(workRoot, operation + "/checkpoint");
        var legacyCheckpointPopulated = false;
        // Creates the candidate folder and its ancestors and keeps them pinned. The DirectoryPin
        // supplies the folder identity that the evidence is bound to.
        using var checkpoint = PinOrCreateAncestors(target);
        using var handle = new DirectoryPin(target);
        //Stage evidence is the commit point for an attached start; find it
        //before consulting any legacy repair checkpoints.
        PackageEvidence? evidence=null;
        if(resume)
        {
            using var proof=new OverlayPins();
            // A resume with no stage record falls through to the fresh-stage path below, which
            // then requires an empty folder.
            evidence=ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateRoot,operation+".stage",proof);
        }
        if(evidence is null)
        {
            // Without evidence nothing in the folder can be proved, so any existing entry stops
            // the stage rather than being overwritten or deleted.
            if(Directory.EnumerateFileSystemEntries(target).Any()) throw new IOException("Unproved candidate stage contents preserved");
            evidence = new PackageEvidence { PackageId = manifest.Id, Version = manifest.Version, TargetPath = target, InstalledByOPS = true,
                RootIdentity = handle.Identity };
        }
        else
        {
            //Retention proves the physical candidate. Read every storage
            //source and make that same decision once; deleting the directory
            //before a matching evidence load could destroy the only durable proof.
            var legacyPopulated = Directory.Exists(legacyCheckpointRoot) && Directory.EnumerateFileSystemEntries(legacyCheckpointRoot).Any();
            // If both checkpoint locations hold files, neither can be preferred, so both are left
            // untouched.
            if(legacyPopulated && Directory.Exists(checkpointRoot) && Directory.EnumerateFileSystemEntries(checkpointRoot).Any())
                throw new IOException("Ambiguous stage checkpoints preserved");
            var checkpointSource = legacyPopulated ? legacyCheckpointRoot : checkpointRoot;
            if(Directory.Exists(checkpointSource) && Directory.EnumerateFileSystemEntries(checkpointSource).Any())
            {
                using var proof = new OverlayPins();
                // A checkpoint replaces the stage record only if it names the same package,
                // version, folder, folder identity and ownership flag. It then carries the newer
                // per-file progress.
                var durableEvidence = ReadOnlyFilePin.ReadOwned<PackageEvidence>(checkpointSource, "checkpoint.stage", proof)
                    ?? throw new IOException("Incomplete stage checkpoint preserved");
                if(durableEvidence.PackageId != evidence.PackageId || durableEvidence.Version != evidence.Version ||
                    durableEvidence.TargetPath != evidence.TargetPath || durableEvidence.RootIdentity != evidence.RootIdentity ||
                    durableEvidence.InstalledByOPS != evidence.InstalledByOPS) throw new IOException("Stage checkpoint context differs");
                evidence = durableEvidence;
                legacyCheckpointPopulated = legacyPopulated;
            }
            // This runs after the checkpoint merge, so the folder is checked against the most
            // recent evidence.
            ValidateResume(target, handle.Identity, manifest, evidence, ct);
        }
        // On a fresh stage, a leftover checkpoint for this operation ID is treated as unproved and
        // kept.
        if(!resume && Directory.Exists(checkpointRoot) && Directory.EnumerateFileSystemEntries(checkpointRoot).Any())
            throw new IOException("Unproved stage checkpoint contents preserved");
        // Writes the merged evidence to the state root before the legacy checkpoint is removed, so
        // a durable copy always exists first.
        state.WriteCheckpoint(operation + ".stage", evidence);
        if(legacyCheckpointPopulated)
        {
            // A non-empty result from RemoveOwned, or any entry still left in the folder, counts
            // as foreign content, and the stage stops.
            if(new LocalFileLedger(legacyCheckpointRoot).RemoveOwned().Count != 0 ||
                Directory.EnumerateFileSystemEntries(legacyCheckpointRoot).Any())
                throw new IOException("Foreign legacy stage checkpoint files preserved");
        }
        var checkpoints=new ProtectedLocalState(checkpointRoot);
        // Outstanding bytes count only manifest files whose recorded size or hash differs, or that
        // have no record. The checked sum throws instead of wrapping.
        var recorded = evidence.Files.ToDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
        var outstanding = manifest.Files.Where(file =>
            !recorded.TryGetValue(file.Path, out var by) || by.Size != file.Size || by.Hash != file.Sha256)
            .Aggregate(0L, (sum, file) => checked(sum + file.Size));
        ContentDiskSpace.RequireAvailable(target, outstanding);
        // The state root needs at least one free byte for the evidence writes that follow.
        ContentDiskSpace.RequireAvailable(stateRoot, 1);
        //Stage progress counts immutable destination files, never opens a source or disk; finish preparation first.
        var prepared = 0;
        Exception? failure = null;
        try
        {
            foreach(var file in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var destination = SafePaths.Resolve(target, file.Path);
                recorded.TryGetValue(file.Path, out var earlier);
                // A recorded file that still matches is counted and skipped. A stale one is
                // deleted through its ownership pin. Either way, a stale or missing file loses its
                // record, and the record is saved before the copy is retried.
                if(earlier is not null)
                {
                    if(File.Exists(destination))
                    {
                        using var owned = new OwnedFilePin(destination, earlier);
                        if(earlier.Size == file.Size && string.Equals(earlier.Hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            prepared++;
                            try { filePrepared?.Invoke(prepared, manifest.Files.Count); } catch(Exception) { filePrepared = null; }
                            continue;
                        }
                        owned.Delete();
                    }
                    evidence.Files.Remove(earlier);
                    state.Write(operation + ".stage", evidence);
                }
                // Free space is checked again for each file, because other writers may use space
                // during a long stage.
                ContentDiskSpace.RequireAvailable(target, file.Size);
                using(PinOrCreateAncestors(Path.GetDirectoryName(destination))) using(var input = source(file))
                {
                    using(var output = ContentFileAccess.CreateNew(destination))
                    {
                        FileEvidence recordedEvidence;
                        try
                        {
                            using var copy = PerformanceTrace.Measure(PerformanceStep.FileRead);
                            // Copies in 64 KiB blocks. For a 100000-byte file, the reads return
                            // 65536 and then 34464, leaving 0. One more non-empty read would fail
                            // at the next check because count > 0.
                            var bytes = new byte[64 * 1024];
                            var remaining = file.Size;
                            int count;
                            while((count = input.Read(bytes, 0, bytes.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                if(count > remaining) throw new InvalidDataException("Source exceeds signed size.");
                                output.Write(bytes, 0, count);
                                copy.AddBytes(count);
                                remaining -= count;
                            }
                            if(remaining != 0) throw new InvalidDataException("Truncated source.");
                        }
                        finally
                        {
                            // Runs even after a failed copy. The partial file is flushed to disk
                            // and recorded with its real size and hash, so a resume can find and
                            // replace it.
                            using(PerformanceTrace.Measure(PerformanceStep.FileHash, output.Length))
                            { output.Flush(true); recordedEvidence=LocalFileLedger.Evidence(output); }
                            recordedEvidence.Path = file.Path;
                            evidence.Files.Add(recordedEvidence);
                            //Staging evidence is progress only; never mistake it for durable repair
                            //ownership, and never let one evidence write hide a real copy failure.
                            using(PerformanceTrace.Measure(PerformanceStep.CheckpointWrite))
                                checkpoints.WriteCheckpoint("checkpoint.stage", evidence);
                        }
                        //The finally block preserves followable evidence on failure; success
                        //is valid only if every copied byte matches the signed manifest fact.
                        if(!string.Equals(recordedEvidence.Hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Source hash mismatch.");
                    }
                }
                prepared++;
                // An exception from the progress callback disables the callback for the rest of
                // the stage; it does not stop the copy.
                try { filePrepared?.Invoke(prepared, manifest.Files.Count); } catch(Exception) { filePrepared = null; }
            }
            return target;
        }
        catch(Exception error)
        {
            // Remembered so that the cleanup below can tell a failing stage from a successful one.
            failure=error;
            throw;
        }
        finally
        {
            //Keep stage evidence for repair. Transaction intent goes only when no candidate is retained for repair.
            try
            {
                // The stage record is saved on both success and failure, and only then is the
                // checkpoint folder emptied and deleted.
                state.WriteCheckpoint(operation + ".stage", evidence);
                if(new LocalFileLedger(checkpointRoot).RemoveOwned().Count != 0 ||
                    Directory.EnumerateFileSystemEntries(checkpointRoot).Any()) throw new IOException("Foreign stage checkpoint files preserved");
                Directory.Delete(checkpointRoot);
            }
            catch(Exception cleanup) when(failure is not null && cleanup is IOException or UnauthorizedAccessException or Win32Exception)
            {
                DiagnosticTrace.Write(DiagnosticWorkflow.Staging, DiagnosticAction.Cleanup, cleanup, DiagnosticLevel.Warning);
            }
        }
    }
    /// <summary>
    /// Proves that a candidate folder still matches its evidence. Each recorded file must be owned,
    /// appear once, be declared by the manifest, and be no larger than its declared size, so
    /// partial copies are allowed. The folder may contain no entry outside the evidence.
    /// </summary>
    static void ValidateResume(string staging, string identity, ContentManifest manifest, PackageEvidence evidence,
        CancellationToken ct)
    {
        if(!evidence.InstalledByOPS || evidence.PackageId != manifest.Id || evidence.Version != manifest.Version ||
            evidence.TargetPath != staging || evidence.RootIdentity != identity || evidence.Files is null) throw new IOException("Candidate stage resume context changed");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var declared = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        foreach(var file in evidence.Files)
        {
            ct.ThrowIfCancellationRequested();
            declared.TryGetValue(file.Path, out var expected);
            if(!file.InstalledByOPS || !names.Add(ContentPath.Normalize(file.Path)) || expected is null || file.Size < 0 || file.Size > expected.Size)
                throw new IOException("Candidate stage resume evidence changed");
        }
        // The tree is listed and then required to be unchanged, so an entry added while it is
        // being checked also fails.
        using(var proof = new OverlayPins()) { var tree=new ReadOnlyTree(staging,proof,false); if(tree.Paths.Any(path => !names.Contains(path))) throw new IOException("Unproved candidate stage contents preserved"); tree.RequireUnchanged(); }
        foreach(var file in evidence.Files)
        {
            ct.ThrowIfCancellationRequested();
            var destination = SafePaths.Resolve(staging, file.Path);
            // A directory standing where a recorded file belongs means the evidence no longer
            // describes the folder.
            if(Directory.Exists(destination)) throw new IOException("Candidate stage resume evidence changed");
            // Each existing recorded file is pinned against its evidence and released immediately.
            // Only what the pin's construction does matters here.
            if(File.Exists(destination)) using(new OwnedFilePin(destination, file)) { }
        }
    }
}
