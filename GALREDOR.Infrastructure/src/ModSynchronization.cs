/*
 * Keeps a persisted queue that moves signed content packages onto managed game folders. An intent
 * is recorded, its stages are downloaded or copied into per-target workspaces, and it is then
 * applied as one group transaction; separate paths handle recovery, repair, selective removal and
 * cleanup after interrupted or damaged states. Most operations take the cross-process
 * SynchronizationGate, often with OverlayGate and the game guard, call Authorize, read the queue
 * through Read and persist it through Save, which validates and size-checks each write.
 * Preparation, application, retry and independent repair also hold an in-process semaphore. They
 * release the file lease around downloads and re-read the queue by intent id afterwards. Group,
 * overlay and removal journals live beside the queue in protected local state, and
 * ModGroupTransactions, built per key set by Engine, does the file-level work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Each instance owns one queue file in protected local state: content-sync.state when built with
/// sharedContent, mod-sync.state otherwise. The queue records the accepted signed document, the key
/// set it was verified with, the active group id and at most one pending intent.
/// </summary>
public class ModSynchronization
{
    /// <summary>
    /// Queue file name; it is also passed to ContentInstallationReceipts and
    /// PackageStaging.ResumeCoordinated alongside the queue data.
    /// </summary>
    private readonly string stateName;
    /// <summary>
    /// Selects shared mode: schema 2 queues, schema 5 groups, Delta intents, Livery and Mission
    /// packages, livery expansion and installation receipts. The public constructor always passes
    /// false; the protected constructor, which RecoverInterruptedForUninstall uses for the shared
    /// file, can set it.
    /// </summary>
    private readonly bool sharedContent;
    /// <summary>
    /// Normalized state root; the lease, the overlay gate, pinned reads and the protected store all
    /// receive this same path.
    /// </summary>
    private readonly string root;
    /// <summary>
    /// Absolute path of the target database. It is opened as a fresh StateStore inside each
    /// operation and disposed there, so no store outlives a call.
    /// </summary>
    private readonly string database;
    /// <summary>
    /// Private copy made by an encode/decode round trip and validated in the constructor; its
    /// TrustedKeys verify incoming documents and are copied into the queue when an intent or newer
    /// snapshot is accepted.
    /// </summary>
    private readonly OPSConfiguration configuration;
    private readonly ProtectedLocalState state;
    /// <summary>
    /// Membership check run by Authorize at the start of operations and again before each package
    /// or file batch inside long loops, so a withdrawn membership stops work between steps rather
    /// than only at entry.
    /// </summary>
    private readonly Func<bool> authorized;
    /// <summary>
    /// Game guard whose Acquire result is held by a using statement around file-moving work such as
    /// recovery removal and payload cleanup, and taken briefly before applying an intent.
    /// </summary>
    private readonly IGameGuard game;
    /// <summary>
    /// In-process gate with one slot. Preparation, application, retry and independent repair hold
    /// it for their whole run, including the download steps that run outside the
    /// SynchronizationGate; as a SemaphoreSlim it can be awaited across those steps.
    /// </summary>
    private readonly SemaphoreSlim gate=new(1,1);
    /// <summary>
    /// Group observed by the last completed apply or recovery, paired with completedQueue.
    /// RememberCompleted sets both; TakeCompletedObservation clears both on every call.
    /// </summary>
    private ModGroupJournal? completedObservation;
    /// <summary>
    /// Hash of the encoded queue as it was saved at completion; the observation is only handed out
    /// while the current queue still encodes to this same hash.
    /// </summary>
    private string? completedQueue;
    /// <summary>
    /// Consulted by RepairMissingAsync before a package that needs file bytes or has no recreated
    /// root identity; returning false throws ContentRepairWaitingException and the repair is logged
    /// as deferred.
    /// </summary>
    public Func<bool> MayRepair{get;set;}=()=>true;
    /// <summary>
    /// In shared mode, adds every Livery package of the signed catalog to the requested ids in both
    /// VerifyCurrent and preparation, so the verified scope and the prepared scope are built the
    /// same way.
    /// </summary>
    public bool IncludeAllLiveries{get;set;}=true;
    /// <summary>
    /// Filter applied to every list returned by GetTargets(true). Preparation, verification, repair
    /// and target changes only see the roots it returns, so narrowing it changes which instances
    /// count as managed.
    /// </summary>
    public Func<IReadOnlyList<DcsCandidate>,IReadOnlyList<DcsCandidate>>
        SelectTargets{get;set;}=targets=>targets;
    /// <summary>
    /// Per-manifest repair permission. Repair checks it before download, after download and again
    /// under the lease before writing, and it is handed to the engine's identity and workspace
    /// recovery.
    /// </summary>
    public Func<ContentManifest,bool>
        AllowsRepair{get;set;}=_=>true;

    /// <summary>Confirm identity for exact installed roots remembered by approved private state.</summary>
    public bool ReconfirmTargetIdentities(CancellationToken ct=default)
    {
        // The lease is held for the whole method, so the recovery steps, the pending-intent check
        // and the receipt capture all work on one queue state.
        using var lease=new SynchronizationGate(root);
        ct.ThrowIfCancellationRequested();
        Authorize();
        var queue=Read();
        // With no active group there is nothing to reconfirm; an Applying or Failed intent is left
        // to Recover and Retry.
        if(queue.ActiveGroup==""||queue.Pending?.Phase=="Applying"||
            queue.Pending?.Phase=="Failed")return false;
        using var store=new StateStore(database);
        // Only paths of selected targets are passed, so reconfirmation is limited to roots the
        // user currently manages.
        var selected=SelectTargets(store.GetTargets(true)).Select(t=>t.Path).ToArray();
        try
        {
            // The first reconfirmation runs only when an earlier identity recovery is still
            // Pending, so it finishes before workspaces are recovered. Each later call sits left
            // of ||changed, so it always runs even once changed is true.
            var engine=Engine(queue.Keys);var changed=
                engine.IdentityRecoveryStatus().Phase=="Pending"&&
                engine.ReconfirmTargetIdentities(store,queue.ActiveGroup,selected,AllowsRepair,ct);
            changed=engine.RecoverWorkspaces(store,queue.ActiveGroup,selected,
                AllowsRepair,ct)||changed;
            // Reconfirmation runs again after workspace recovery; changed ends true if any of the
            // three steps reported a change.
            changed=engine.ReconfirmTargetIdentities(store,queue.ActiveGroup,selected,
                AllowsRepair,ct)||changed;
            // A Preparing or Ready intent whose stage names a root already in the active group,
            // compared without case, but with a different identity is moved aside. Example: active
            // binds C:\Games\Root with identity A and a stage binds c:\games\root with identity B,
            // so the intent is archived as retry-identity-<id>.modsync and Pending is cleared.
            if(queue.Pending is{Phase:"Preparing" or "Ready"} pending)
            {
                var active=engine.ReadRecoveryGroup(queue.ActiveGroup);
                if(pending.Stages.Any(stage=>active.Packages.Any(other=>
                    other.TargetRoot.Equals(stage.Binding.TargetRoot,StringComparison.OrdinalIgnoreCase)&&
                    other.TargetIdentity!=stage.Binding.TargetIdentity))){
                    state.Write("retry-identity-"+pending.Id+".modsync",queue);
                    queue.Pending=null;Save(queue);
                }
            }
            // Receipts are captured and the repair is logged as completed only when something
            // changed.
            if(changed){
                if(sharedContent)new ContentInstallationReceipts(root)
                    .Capture(stateName,queue,false);
                DiagnosticJourney.Write(JourneyWork.Repair,JourneyKind.Completed,
                    queue.ActiveGroup);}
            return changed;
        }
        catch(OperationCanceledException)
        {
            // Cancellation is caught before the general handler, so it is logged as Cancelled
            // rather than Failed; both handlers rethrow.
            DiagnosticJourney.Write(JourneyWork.Repair,JourneyKind.Cancelled,
                queue.ActiveGroup);
            throw;
        }
        catch
        {
            DiagnosticJourney.Write(JourneyWork.Repair,JourneyKind.Failed,
                queue.ActiveGroup);
            throw;
        }
    }
    public bool RestoreInstallationReceipts(CancellationToken ct=default)
    {
        // Receipts exist only in shared mode; the mod-only queue returns false without taking any
        // lease.
        if(!sharedContent)return false;
        using var lease=new SynchronizationGate(root);
        using var overlay=new OverlayGate(root);
        Authorize();ct.ThrowIfCancellationRequested();
        var queue=Read();
        // A pending intent means the queue is mid-change, so receipts are not restored from it.
        if(queue.Pending!=null)return false;
        var identity=state.Read<ContentIdentityRecovery>("content-identity.state");
        var workspace=state.Read<ContentWorkspaceRecovery>("content-workspace.state");
        // Any unfinished identity recovery, workspace recovery or repair journal also blocks
        // restoration. A missing identity or workspace record does not block; only one whose Phase
        // is not Completed does.
        if ((identity!=null && identity.Phase!="Completed") ||
            (workspace!=null && workspace.Phase!="Completed") ||
            state.ReadAll<ContentRepairJournal>(".modrepair").Any(r=>r.Phase!="Completed"))
            return false;
        // With an active group, missing receipt metadata is rebuilt from the queue, and receipts
        // are recaptured unless the group is a held retired group; the result reports whether
        // anything was restored, not whether capture ran.
        if(queue.ActiveGroup!="")
        {
            var receipts=new ContentInstallationReceipts(root);
            bool restored=receipts.RestoreMissingMetadata(stateName,queue);
            if(!Engine(queue.Keys).IsRetiredGroupHeld(queue.ActiveGroup))
                receipts.Capture(stateName,queue,false);
            return restored;
        }
        // Without an active group there is no queue content to rebuild from, so receipts are
        // restored against the currently selected target paths.
        using var store=new StateStore(database);
        return new ContentInstallationReceipts(root).Restore(
            stateName,SelectTargets(store.GetTargets(true)).Select(t=>t.Path).ToArray(),ct);
    }
    public VerifiedContentPlan?
        ReadRecoveryPlan()
    {
        // Both leases are held while reading, the same gates that writers of these journals hold.
        using var lease=new SynchronizationGate(root);
        using var overlay=new OverlayGate(root);
        var queue=Read();
        // Returns null with no active group. Otherwise the active group's own snapshot is verified
        // with the keys stored in that journal, revision floor 0 and no expected hash, so the plan
        // reflects what is installed rather than the accepted queue document.
        if(queue.ActiveGroup=="")return null;
        var journal=Engine(queue.Keys).ReadRecoveryGroup(queue.ActiveGroup);
        return VerifiedContentPlan.Verify(
            journal.Snapshot,journal.Keys,0,null);
    }
    /// <summary>Persist and resume an atomic selected-package recovery removal.</summary>
    public IReadOnlyList<string> RecoverRemovePackages(
        IReadOnlyCollection<string> packageIds,bool metadataOnly=false,
        IReadOnlyDictionary<string,string>? locations=null,
        CancellationToken ct=default)
    {
        // Locks are taken in the same order as in ResumeRecoveryRemoval and
        // DiscardRemovedPayloads: synchronization lease, overlay gate, game guard (or the no-op
        // lease for metadata-only work), then the pinned ancestors of the state root.
        using var lease=new SynchronizationGate(root);
        using var overlay=new OverlayGate(root);
        using IDisposable game=metadataOnly?new MetadataRecoveryLease():this.game.Acquire();
        using var ancestors=NativeFiles.PinAncestors(root,false);
        ct.ThrowIfCancellationRequested();Authorize();
        var queue=Read();
        // An unfinished removal journal takes priority over the new request: it is resumed, and
        // the passed package ids and locations are ignored. SingleOrDefault throws if more than
        // one unfinished journal exists.
        var pending=state.ReadAll<ContentRecoveryRemoval>(".contentrecover")
            .SingleOrDefault(j=>j.Phase!="Completed");
        // The outer using already holds the game guard unless metadataOnly was requested; if this
        // call is metadata-only but the stored journal moves files, the guard is acquired here, so
        // file work never runs without it.
        if(pending!=null)
        {
            using IDisposable resumeGame=metadataOnly&&!pending.MetadataOnly?
                this.game.Acquire():new MetadataRecoveryLease();
            return CompleteRecoveryRemoval(pending,ct);
        }
        // With no active group, or a retired group that is held, there is nothing to remove, and
        // an empty list is returned rather than an error.
        if(queue.ActiveGroup==""||Engine(queue.Keys).IsRetiredGroupHeld(queue.ActiveGroup))
            return Array.Empty<string>();
        var active=Engine(queue.Keys).ReadRecoveryGroup(queue.ActiveGroup);
        // The engine must accept this group as a recovery boundary before any journal is built.
        Engine(queue.Keys).RequireRecoveryBoundary(active.GroupId);
        var plan=VerifiedContentPlan.Verify(active.Snapshot,active.Keys,0,null);
        var ids=new HashSet<string>(packageIds,StringComparer.OrdinalIgnoreCase);
        // The selection must be non-empty, name only packages in the plan, and target a fully
        // activated schema-5 group in phase Active; anything else is rejected before state
        // changes.
        if(active.Schema!=5||active.Phase!="Active"||!active.ActivationCompleted||ids.Count==0||
            ids.Any(id=>!plan.Packages.ActivationOrder.Any(p=>p.Id==id)))
            throw new IOException("Invalid recovery selection");
        // These are the packages kept after removal. If none of the ids is bound in the group, the
        // count is unchanged and nothing is done. The next check computes the dependencies of the
        // kept packages: keeping B while removing A, when B requires A, puts A in that set and
        // throws.
        var packages=active.Packages.Where(b=>!ids.Contains(b.PackageId)).ToList();
        if(packages.Count==active.Packages.Count)return Array.Empty<string>();
        // Selection removal is all-or-nothing: any required dependent package must accompany
        // its prerequisite, otherwise a successful transaction could leave a partial graph.
        if(plan.Packages.ForActivation(packages.Select(b=>b.PackageId).Distinct())
            .Any(p=>ids.Contains(p.Id)))
            throw new IOException("Recovery removal must include dependent packages");
        // After is a deep copy of Before with a fresh group id and only the kept bindings; Before
        // stays unchanged in the journal, so both sides are recorded before any file moves.
        var after=Wire.DecodeMetadata<ModGroupJournal>(Wire.Encode(active));
        after.GroupId=Wire.RandomId();after.Packages=packages;
        var journal=new ContentRecoveryRemoval{Id=Wire.RandomId(),
            Before=active,After=after,Queue=queue,MetadataOnly=metadataOnly};
        // The state root's directory identity is recorded, and CompleteRecoveryRemoval refuses to
        // run if the folder at that path has been replaced.
        using(var target=new DirectoryPin(root,false,false))journal.StateIdentity=target.Identity;
        foreach(var binding in active.Packages.Where(b=>ids.Contains(b.PackageId)))
        {
            // Each removed package's live location is either supplied by the caller for its
            // package id or resolved from its target root plus the manifest Root, then normalized.
            var supplied=locations!=null&&locations.TryGetValue(binding.PackageId,out var location)
                ? location
                : SafePaths.Resolve(binding.TargetRoot,
                    plan.Packages.ReadManifest(binding.PackageId).Root);
            supplied=ModOverlayTransactions.NormalizeRoot(supplied);
            // Paths are compared with forward slashes on both sides; a source that
            // ContentClient.Overlaps reports as overlapping the state root or the binding's
            // workspace is refused.
            if(ContentClient.Overlaps(supplied.Replace('\\','/'),root.Replace('\\','/'))||
                ContentClient.Overlaps(supplied.Replace('\\','/'),
                    binding.WorkRoot.Replace('\\','/')))
                throw new IOException("Recovery source overlaps private evidence");
            // Locations and Children are keyed by the binding's operation id, which is how
            // CompleteRecoveryRemoval finds them again.
            journal.Locations.Add(binding.Operation,supplied);
            // Each removed package must still have its overlay journal under
            // PackageStaging.Key(root, package)+".overlay", Active and owned by this operation and
            // group; otherwise there is no record of which files to return.
            var child=state.Read<ModOverlayJournal>(
                PackageStaging.Key(binding.TargetRoot,binding.PackageId)+".overlay")
                ?? throw new IOException("Missing recovery ownership");
            if(child.Operation!=binding.Operation||child.GroupId!=active.GroupId||
                    child.Phase!="Active")
                throw new IOException("Recovery requires a stable installed overlay");
            // The child overlay snapshots are stored in the journal; CompleteRecoveryRemoval sums
            // their entries for the progress total.
            journal.Children.Add(binding.Operation,child);
        }
        // Persist the exact rollback before touching files. A later process can restore the
        // same bytes even after memory, DCS Game Guard, or application lifetime is gone.
        if(Wire.EncodeMetadata(journal).Length>ContentCapacity.MetadataBytes)
            throw new IOException("Recovery metadata exceeds available memory");
        // Once written with the .contentrecover suffix, the journal is found by the next
        // RecoverRemovePackages or ResumeRecoveryRemoval call even if this process stops right
        // after.
        state.Write(journal.Id+".contentrecover",journal);
        Checkpoint?.Invoke("RecoveryRemovalPrepared");
        return CompleteRecoveryRemoval(journal,ct);
    }
    public bool ResumeRecoveryRemoval(CancellationToken ct=default)
    {
        // This first read is outside every lease, so a process with nothing to resume returns
        // without waiting for locks; the same read also decides whether the game guard is needed.
        var pending=state.ReadAll<ContentRecoveryRemoval>(".contentrecover")
            .SingleOrDefault(j=>j.Phase!="Completed");
        if(pending==null)return false;
        using var lease=new SynchronizationGate(root);
        using var overlay=new OverlayGate(root);
        using IDisposable game=pending.MetadataOnly?
            new MetadataRecoveryLease():this.game.Acquire();
        Authorize();
        // The journal is re-read under the leases. If it finished meanwhile, false is returned; if
        // another id or a different MetadataOnly flag appears, the guard choice made above no
        // longer fits and the call throws.
        var current=state.ReadAll<ContentRecoveryRemoval>(".contentrecover")
            .SingleOrDefault(j=>j.Phase!="Completed");
        if(current==null)return false;
        if(current.Id!=pending.Id||current.MetadataOnly!=pending.MetadataOnly)
            throw new IOException("Recovery request changed");
        // Returns true even when some files were preserved; the preserved list is not passed back
        // from this method.
        CompleteRecoveryRemoval(current,ct);
        return true;
    }
    private IReadOnlyList<string> CompleteRecoveryRemoval(ContentRecoveryRemoval journal,
        CancellationToken ct)
    {
        // The stored journal is validated and the state root identity compared before any file is
        // touched, on the first run and on resume alike.
        ModGroupTransactions.ValidateRecoveryRemoval(journal);
        using(var target=new DirectoryPin(root,false,false))
            if(target.Identity!=journal.StateIdentity)
                throw new IOException("Recovery state root changed");
        // The plan comes from Before, the group the removed packages belonged to, not from the
        // current queue.
        var plan=VerifiedContentPlan.Verify(journal.Before.Snapshot,journal.Before.Keys,0,null);
        // Only a Prepared journal moves files. A journal already at FilesReturned skips straight
        // to regrouping and the queue commit, whose steps accept having run before.
        if(journal.Phase=="Prepared")
        {
            // Total counts every overlay entry, reused or not, and each entry advances progress
            // once. Example: two removed packages with 12 and 3 entries give a total of 15.
            int done=0,total=journal.Children.Values.Sum(c=>c.Entries.Count);
            ReportRecoveryProgress(done,total);
            // Removed bindings are those of Before whose operation id is absent from After.
            foreach(var binding in journal.Before.Packages.Where(b=>
                !journal.After.Packages.Any(a=>a.Operation==b.Operation)))
            {
                ct.ThrowIfCancellationRequested();Authorize();
                var childMarker=PackageStaging.Key(binding.TargetRoot,binding.PackageId)+".overlay";
                var overlay=state.Read<ModOverlayJournal>(childMarker)
                    ?? throw new IOException("Missing recovery ownership");
                var manifest=plan.Packages.ReadManifest(binding.PackageId);
                // Phase is not compared here, so a package whose overlay was already set Inactive
                // before an interruption passes and its entries are walked again. Entries pair
                // with manifest files by index, which is why the counts and the manifest hash must
                // match.
                if(overlay.Operation!=binding.Operation||
                    overlay.GroupId!=journal.Before.GroupId||
                    overlay.TargetRoot!=binding.TargetRoot||
                    Wire.Hash(Wire.Encode(ModOverlayTransactions.JournalManifest(overlay)))!=
                        Wire.Hash(Wire.Encode(manifest))||
                    overlay.Entries.Count!=manifest.Files.Count)
                    throw new IOException("Recovery ownership differs from signed package");
                // /new receives removed live files, and /originals holds the backups of the files
                // they replaced, named by entry index.
                var source=journal.Locations[binding.Operation];
                var stage=SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/new");
                var backup=SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/originals");
                // Metadata-only removal skips every file move and reports the whole package source
                // as preserved.
                if(!journal.MetadataOnly)using(var pins=new OverlayPins())
                {
                    // Ancestors of both slots are pinned, and each folder's identity must equal
                    // the one recorded in the overlay, so no file is moved into a relocated
                    // folder.
                    pins.Add(NativeFiles.PinAncestors(stage,false));
                    pins.Add(NativeFiles.PinAncestors(backup,false));
                    if(pins.Add(new DirectoryPin(stage,false,false)).Identity!=
                            overlay.StageIdentity||
                        pins.Add(new DirectoryPin(backup,false,false)).Identity!=
                            overlay.BackupIdentity)
                        throw new IOException("Recovery staging or original backup moved");
                    for(int index=0;index<overlay.Entries.Count;index++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var entry=overlay.Entries[index];
                        // Each entry is checked against the manifest file at the same index before
                        // paths are derived from it.
                        ModOverlayTransactions.ValidateEntry(entry,manifest.Files[index]);
                        // Reused entries have nothing to return: no file is moved and only
                        // progress advances.
                        if(entry.Reused)
                        {
                            ReportRecoveryProgress(++done,total);continue;
                        }
                        var live=SafePaths.Resolve(source,entry.Path);
                        var preserved=SafePaths.Resolve(stage,entry.Path);
                        // Backups are named by zero-padded index, so entry 7 maps to 00000007.
                        var original=SafePaths.Resolve(backup,index.ToString("D8"));
                        try
                        {
                            // Step one clears the live path. A live file that already matches the
                            // original evidence means an earlier run restored it, so the entry
                            // counts as done. Otherwise the file is pinned with its installed
                            // evidence and renamed into the /new slot, which must be empty.
                            if(File.Exists(live))
                            {
                                using var folder=NativeFiles.PinAncestors(Path.GetDirectoryName(live)!,false);
                                if(entry.Original!=null&&RecoveryFileMatches(live,entry.Original))
                                {
                                    ReportRecoveryProgress(++done,total);
                                    continue;
                                }
                                var pinned=new OwnedFilePin(live,entry.Installed);
                                using(pinned){using var destination=NativeFiles.PinOrCreateAncestors(
                                    Path.GetDirectoryName(preserved)!);
                                    if(File.Exists(preserved))throw new IOException("Recovery return slot is occupied");
                                    pinned.Rename(preserved);Checkpoint?.Invoke("RecoveryFileReturned:"+index);
                                }
                            }
                            // Step two puts the original back when a backup exists; the
                            // destination must be free, which step one ensures. Without a backup,
                            // an expected original must already be live. An entry with no original
                            // needs only step one. After a crash between the renames, the live
                            // path is empty and the backup present, so a rerun performs only step
                            // two.
                            if(entry.Original!=null&&File.Exists(original))
                            {
                                using var folder=NativeFiles.PinAncestors(Path.GetDirectoryName(original)!,false);
                                var pinned=new OwnedFilePin(original,entry.Original);
                                using(pinned){using var destination=NativeFiles.PinOrCreateAncestors(
                                    Path.GetDirectoryName(live)!);
                                    if(File.Exists(live)||Directory.Exists(live))
                                        throw new IOException("Original destination is occupied");
                                    pinned.Rename(live);Checkpoint?.Invoke("RecoveryOriginalRestored:"+index);
                                }
                            }
                            else if(entry.Original!=null&&!RecoveryFileMatches(live,entry.Original))
                                throw new IOException("Original backup is unavailable");
                        }
                        catch(Exception ex)when(ex is IOException||
                            ex is System.ComponentModel.Win32Exception||
                            ex is UnauthorizedAccessException)
                        {
                            // File-system failures on one entry do not stop the removal: the live
                            // path is recorded once in Preserved and the journal rewritten, so the
                            // caller learns which files were left. Other exception types
                            // propagate.
                            if(!journal.Preserved.Contains(live))
                            {
                                journal.Preserved.Add(live);
                                state.Write(journal.Id+".contentrecover",journal);
                            }
                        }
                        ReportRecoveryProgress(++done,total);
                    }
                }
                else if(!journal.Preserved.Contains(source))journal.Preserved.Add(source);
                // The overlay is marked Inactive and persisted after each package, including
                // metadata-only ones.
                overlay.Phase="Inactive";state.Write(childMarker,overlay);
                Checkpoint?.Invoke("RecoveryOverlayInactive:"+binding.PackageId);
            }
            // FilesReturned is saved before regrouping, so a restart from here does not walk any
            // file again.
            journal.Phase="FilesReturned";state.Write(journal.Id+".contentrecover",journal);
            Checkpoint?.Invoke("RecoveryFilesReturned");
        }
        // Kept packages move to the new group. Their overlay must be Active and belong to Before
        // or, after an interrupted earlier run, already to After.
        foreach(var binding in journal.After.Packages)
        {
            var childMarker=PackageStaging.Key(binding.TargetRoot,binding.PackageId)+".overlay";
            var overlay=state.Read<ModOverlayJournal>(childMarker)
                ?? throw new IOException("Missing retained recovery overlay");
            if(overlay.Operation!=binding.Operation||overlay.Phase!="Active"||
                (overlay.GroupId!=journal.Before.GroupId&&overlay.GroupId!=journal.After.GroupId))
                throw new IOException("Retained recovery overlay changed");
            overlay.GroupId=journal.After.GroupId;state.Write(childMarker,overlay);
            Checkpoint?.Invoke("RecoveryRetained:"+binding.PackageId);
        }
        // Before is copied and marked Inactive under its own id, then After is written as a new
        // group journal; rewriting both on resume produces the same files.
        var before=Wire.DecodeMetadata<ModGroupJournal>(Wire.Encode(journal.Before));
        before.Phase="Inactive";state.Write(before.GroupId+".modgroup",before);
        state.Write(journal.After.GroupId+".modgroup",journal.After);
        // Always re-read the queue immediately before commit. A concurrent successful switch is
        // reported instead of being overwritten by the pre-transaction baseline.
        var currentQueue=Read();
        // The current queue may already name After if an earlier run reached the commit, so both
        // ids are accepted.
        if(currentQueue.ActiveGroup!=journal.Before.GroupId&&
            currentQueue.ActiveGroup!=journal.After.GroupId)
            throw new IOException("Recovery selection changed");
        // If the queue captured when the journal was created had a pending intent, that snapshot
        // is archived as retry-<journal id>.modsync before Pending is cleared.
        if(journal.Queue.Pending!=null)state.Write("retry-"+journal.Id+".modsync",journal.Queue);
        // The commit reuses the freshly read queue, so fields other than ActiveGroup and Pending
        // keep their current values.
        currentQueue.ActiveGroup=journal.After.GroupId;currentQueue.Pending=null;
        state.Write(stateName,currentQueue);
        Checkpoint?.Invoke("RecoveryQueueUpdated");
        // Once the queue names After, the old group's repair state is archived and its
        // verification is transferred to the new group.
        Engine(journal.Before.Keys).ArchiveRepairForRecovery(journal.Before.GroupId);
        Engine(journal.Before.Keys).TransferRecoveryVerification(journal.Before,journal.After);
        // Completed marks the journal finished, so later scans for unfinished .contentrecover
        // journals skip it.
        journal.Phase="Completed";state.Write(journal.Id+".contentrecover",journal);
        Checkpoint?.Invoke("RecoveryRemovalCompleted");
        // A copy of the finished journal goes to a content-recovery-history store in the state
        // root's parent folder, named by journal id.
        new ProtectedLocalState(Path.Combine(Path.GetDirectoryName(root)!,"content-recovery-history"))
            .Write(journal.Id+".json",journal);
        // Returns the paths left in place by failed moves or metadata-only packages; the list is
        // empty when every file was returned.
        return journal.Preserved.ToArray();
    }
    /// <summary>
    /// A match means a pin with this evidence could be opened. The three listed exception types
    /// turn into false, and anything else propagates. The pin is released immediately.
    /// </summary>
    private static bool RecoveryFileMatches(string path,FileEvidence evidence)
    {
        try
        {
            using var folder=NativeFiles.PinAncestors(Path.GetDirectoryName(path)!,false);
            using var ignored=new OwnedFilePin(path,evidence);
            return true;
        }
        catch(Exception ex)when(ex is IOException||
            ex is System.ComponentModel.Win32Exception||
            ex is UnauthorizedAccessException){return false;}
    }
    /// <summary>
    /// Recovery progress goes through ApplicationProgress with the label RecoveryFiles, and any
    /// exception from the callback is swallowed so caller code cannot abort a file move.
    /// </summary>
    private void ReportRecoveryProgress(int done,int total)
    {
        try{ApplicationProgress?.Invoke("RecoveryFiles",done,total);}catch(Exception){}
    }
    /// <summary>Return a full-resolution observation once, only for its still-matching queue snapshot.</summary>
    public ModGroupJournal? TakeCompletedObservation(CancellationToken ct=default)
    {
        // Cancellation is checked before the lease is taken.
        ct.ThrowIfCancellationRequested();using var lease=new SynchronizationGate(root);Authorize();
        var queue=Read();
        var observed=completedObservation;
        // A match means the queue on disk still encodes to the hash stored at completion; any
        // later save, even one that changes an unrelated field, breaks it.
        bool match=completedQueue==
            Wire.Hash(Wire.Encode(queue));
        // Both fields are cleared before the result is decided, so the observation is handed out
        // at most once and a failed call also discards it.
        completedQueue=null;completedObservation=null;
        if(!match||queue.Pending!=null)throw new IOException("No matching completed content observation");
        // Null means the completion had no active group; otherwise the caller gets a deep copy.
        return observed==null?null:Wire.DecodeMetadata<ModGroupJournal>(Wire.Encode(observed));
    }
    /// <summary>
    /// Called after the queue was saved with its final group, so the stored hash matches what
    /// TakeCompletedObservation reads next.
    /// </summary>
    private void RememberCompleted(ModSyncState queue,ModGroupJournal? observed)
    {
        if(sharedContent)new ContentInstallationReceipts(root)
            .Capture(stateName,queue,false);
        completedObservation=observed;completedQueue=
            Wire.Hash(Wire.Encode(queue));
    }
    /// <summary>
    /// Named step notifications around durable writes. Calls are not wrapped in try/catch, so an
    /// exception thrown here stops the operation at that step.
    /// </summary>
    public Action<string>? Checkpoint{get;set;}
    /// <summary>
    /// Raised with each manifest before its files are downloaded or copied, in preparation, repair
    /// and target changes.
    /// </summary>
    public Action<ContentManifest>? PreparationRequired{get;set;}
    /// <summary>
    /// Raised with zero progress before a stage starts; its exceptions are swallowed.
    /// </summary>
    public Action<string,int,int>? StagingProgress{get;set;}
    /// <summary>
    /// Repair progress as done and total file counts. Calls are not wrapped, so its exceptions
    /// propagate.
    /// </summary>
    public Action<int,int>? RepairProgress{get;set;}
    /// <summary>
    /// Receives the merged missing-file manifests, one per package id, before repair downloads
    /// begin.
    /// </summary>
    public Action<ContentManifest[]>? RepairStarted{get;set;}
    /// <summary>
    /// Runs in a finally block after any repair that found missing content and passed the
    /// permission and target checks, whether it succeeded or threw.
    /// </summary>
    public Action? RepairFinished{get;set;}
    /// <summary>
    /// Handed to every engine built by Engine.
    /// </summary>
    public Action<string,int,int>? InspectionProgress{get;set;}
    /// <summary>
    /// Also handed to each engine, and reused for recovery removal progress.
    /// </summary>
    public Action<string,int,int>? ApplicationProgress{get;set;}
    /// <summary>
    /// Raised once per preparation, after missing-content repair; its exceptions are swallowed.
    /// </summary>
    public Action? PreparationStarted{get;set;}
    /// <summary>
    /// In Delta mode, receives the manifests that must be staged and the ids that reuse retained or
    /// replayed bindings.
    /// </summary>
    public Action<ContentManifest[],string[]>? PreparationScope{get;set;}
    /// <summary>
    /// Preparation file progress as done and total. PrepareLoggedCore guards the calls with
    /// try/catch, while PrepareTargetChange calls it directly.
    /// </summary>
    public Action<int,int>? PreparationProgress{get;set;}
    /// <summary>
    /// The public constructor always builds the mod-only queue.
    /// </summary>
    public ModSynchronization(string stateRoot,string database,
        OPSConfiguration configuration,Func<bool> authorized,IGameGuard game):
        this(stateRoot,database,configuration,authorized,game,false)
    {}
    protected ModSynchronization(string stateRoot,string database,
        OPSConfiguration configuration,Func<bool> authorized,IGameGuard game,
        bool sharedContent)
    {
        this.sharedContent=sharedContent;
        // The two modes use separate queue files under the same root, so a shared and a mod-only
        // instance do not read each other's queue.
        stateName=sharedContent?"content-sync.state":"mod-sync.state";
        // The root is normalized once, so the lease, pins and store all see one spelling.
        root=ModOverlayTransactions.NormalizeRoot(stateRoot);
        this.database=Path.GetFullPath(database);
        // The copy means later changes to the caller's object have no effect, and an invalid
        // configuration fails at construction.
        this.configuration=Wire.Decode<OPSConfiguration>(Wire.Encode(configuration));
        this.configuration.Validate();
        this.authorized=authorized;this.game=game;state=new ProtectedLocalState(root);
    }
    /// <summary>
    /// A new engine is built on each call with the given key set, which may be the queue's, a group
    /// journal's or the configuration's. Its checkpoints are prefixed with Group:, and it gets the
    /// progress callbacks set on this object at that moment.
    /// </summary>
    private ModGroupTransactions Engine(IReadOnlyDictionary<string,PublicKey> keys)
        =>new(root,keys,game,p=>Checkpoint?.Invoke("Group:"+p))
        { PreferOverlayHashes=true,InspectionProgress=InspectionProgress,
          ApplicationProgress=ApplicationProgress };
    private void Authorize()
    {
        // Throws UnauthorizedAccessException rather than returning a flag, so each caller stops at
        // the point of the check.
        if(!authorized())throw new UnauthorizedAccessException("Membership authorization required");
    }
    /// <summary>Return the currently recorded coherent queue state without resolving files.</summary>
    public ModSyncState InspectQueue()
    {
        // Holds only the synchronization lease; an absent queue file yields an empty validated
        // state.
        using var lease=new SynchronizationGate(root);
        return Read();
    }
    /// <summary>True only when the installed group still records content.</summary>
    public bool HasRecordedContent()
    {
        using var lease=new SynchronizationGate(root);
        var queue=Read();
        // Retired groups report no content even though their journal may remain.
        if(queue.ActiveGroup==""||Engine(queue.Keys).IsRetiredGroup(queue.ActiveGroup))return false;
        using var overlay=new OverlayGate(root);
        using var pins=new OverlayPins();
        // The journal is read through a pin owned by this call and must be present; a missing file
        // is an error, not false.
        var journal=ReadOnlyFilePin.ReadOwned<ModGroupJournal>(root,
            queue.ActiveGroup+".modgroup",pins)
            ?? throw new IOException("Missing installed content evidence");
        // The journal must name the queue's group, stay within the package limit and, in shared
        // mode, be schema 5.
        if(journal.GroupId!=queue.ActiveGroup||journal.Packages==null||
            journal.Packages.Count>ContentDependencyPlan.MaximumPackages||
            (sharedContent&&journal.Schema!=5))
            throw new IOException("Installed content context differs");
        var plan=VerifiedContentPlan.Verify(journal.Snapshot,journal.Keys,0,null);
        // Each bound manifest is read from the verified plan; the values are discarded.
        foreach(var binding in journal.Packages)plan.Packages.ReadManifest(binding.PackageId);
        // True only when at least one package is bound; an empty group counts as no content.
        return journal.Packages.Count>0;
    }
    /// <summary>Return IDs of the pending or installed Mod packages.</summary>
    public IReadOnlyList<string> DesiredMods()
    {
        using var lease=new SynchronizationGate(root);
        var queue=Read();
        // A retired active group yields no ids, even when an intent is pending.
        if(queue.ActiveGroup!=""&&Engine(queue.Keys).IsRetiredGroup(queue.ActiveGroup))return Array.Empty<string>();
        // A pending intent with real work wins over the installed group: its stage package ids,
        // de-duplicated without case and filtered to Mod type using the accepted document.
        if(queue.Pending is{Mode:not "None"}pending)
        {
            var accepted=VerifiedContentPlan.Verify(
                queue.Accepted,queue.Keys,0,null);
            return pending.Stages.Select(s=>s.Binding.PackageId).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(id=>accepted.Packages.ReadManifest(id).Type=="Mod").ToArray();
        }
        // Otherwise the installed group journal supplies the ids, under the same checks as
        // HasRecordedContent.
        if(queue.ActiveGroup=="")return Array.Empty<string>();
        using var overlay=new OverlayGate(root);
        using var pins=new OverlayPins();
        var active=ReadOnlyFilePin.ReadOwned<ModGroupJournal>(root,
            queue.ActiveGroup+".modgroup",pins)
            ?? throw new IOException("Missing installed selection evidence");
        if(active.GroupId!=queue.ActiveGroup||active.Packages==null||
            active.Packages.Count>ContentDependencyPlan.MaximumPackages||
            (sharedContent&&active.Schema!=5))
            throw new IOException("Installed selection context differs");
        var plan=VerifiedContentPlan.Verify(active.Snapshot,active.Keys,0,null);
        return active.Packages.Select(b=>b.PackageId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(id=>plan.Packages.ReadManifest(id).Type=="Mod")
            .ToArray();
    }
    /// <summary>Resolve the installed group resources under the same cross-process lease.</summary>
    public ModGroupJournal? InspectInstalled(CancellationToken ct=default)
    {
        ct.ThrowIfCancellationRequested();
        using var lease=new SynchronizationGate(root);
        var queue=Read();
        // Null for no active group or a retired one; otherwise the engine inspects the group using
        // the target database.
        if(queue.ActiveGroup==""||Engine(queue.Keys).IsRetiredGroup(queue.ActiveGroup))return null;
        using var database=new StateStore(this.database);
        return Engine(queue.Keys).InspectActive(database,queue.ActiveGroup,ct);
    }
    /// <summary>True when supplied signed content already matches the active queue and files.</summary>
    public bool VerifyCurrent(SignedDocument document,
        IReadOnlyCollection<string> requested,CancellationToken ct=default,
        bool cachedOnly=false,string[]? changedPaths=null)
    {
        // The legacy-livery check below uses the configuration's keys, not the queue's.
        ct.ThrowIfCancellationRequested();
        // A forced legacy-Livery root is always work for the pending apply pass. Returning
        // true from a current-group check would make launch treat a wrong live loader
        // state as verified; keep apply as the only place that switches/verifies it.
        if(Engine(configuration.TrustedKeys).PendingLegacyLiveryHandoffs().Count>0)
            return false;
        using var lease=new SynchronizationGate(root);
        Authorize();
        var queue=Read();
        // Any pending intent, or a queue with no accepted document, means the state is not
        // settled, so it is not reported as current.
        if(queue.Pending!=null||queue.Accepted is not {} accepted)return false;
        // The installed plan comes from the accepted queue document. The new document is verified
        // against the configuration's keys, with the installed revision and snapshot hash passed
        // as its baseline.
        var installed=VerifiedContentPlan.Verify(
            accepted,queue.Keys,0,null);
        var latest=VerifiedContentPlan.Verify(document,
            configuration.TrustedKeys,installed.Revision,installed.SnapshotHash);
        // Both package lists are sorted by id:manifest-hash and compared in order, so any added,
        // removed or changed package returns false. Example: installed a:h1,b:h2 and latest
        // a:h1,b:h3 differ at the second item.
        if(!latest.Packages.ActivationOrder.OrderBy(p=>p.Id+":"+p.ManifestHash,StringComparer.Ordinal)
            .SequenceEqual(installed.Packages.ActivationOrder.OrderBy(
                p=>p.Id+":"+p.ManifestHash,StringComparer.Ordinal)))return false;
        // A shared queue verifies every accepted livery as part of the executable scope.
        var requestedIds=requested.ToArray();
        if(sharedContent&&IncludeAllLiveries)requestedIds=requestedIds.Union(
            latest.Packages.ActivationOrder.Where(p=>p.Type=="Livery")
                .Select(p=>p.Id),StringComparer.OrdinalIgnoreCase).ToArray();
        // The mod-only queue reports any request whose dependencies reach a non-Mod package as not
        // current.
        if(!sharedContent&&latest.Packages.ForActivation(requestedIds)
            .Any(p=>p.Type!="Mod"))return false;
        // cachedOnly makes the engine require cached verification, and it also disables the
        // metadata repair below.
        var engine=Engine(queue.Keys);engine.RequireCachedVerification=cachedOnly;
        // A retired group is never accepted as an unchanged launch state.
        if(queue.ActiveGroup!=""&&engine.IsRetiredGroup(queue.ActiveGroup))return false;
        using var database=new StateStore(this.database);
        var targets=SelectTargets(database.GetTargets(true));
        var targetPlan=ContentTargetPlan.Create(latest,targets,requestedIds);
        ModGroupJournal? active=null;
        if(queue.ActiveGroup!=""){
            // Without changedPaths the whole group is inspected; with them, only those paths are.
            try{active=changedPaths==null?engine.InspectActive(database,queue.ActiveGroup,ct):
                engine.InspectChanged(database,queue.ActiveGroup,changedPaths,ct);}
            catch(IOException) when(!cachedOnly){
                // A completely missing package root whose identity can be recreated is repaired
                // from metadata only; partial content still fails verification.
                var candidates=engine.MissingContent(database,queue.ActiveGroup,ct);
                // Repair is attempted only if every candidate has a recreatable root identity and
                // no missing files; any other candidate set rethrows the original inspection
                // error.
                if(candidates.Count==0||candidates.Any(p=>p.RecreatedRootIdentity==""||
                    p.Missing.Count!=0))throw;
                if(candidates.Any(p=>!AllowsRepair(p.Manifest)))throw new
                    IOException("Content metadata repair is disabled for this package");
                foreach(var package in candidates){ct.ThrowIfCancellationRequested();Authorize();
                    // The file-byte callback always throws, so this repair can only recreate
                    // folders and metadata, never download.
                    engine.RepairMissingContent(database,package,_=>
                        throw new IOException("Directory confirmation cannot obtain file bytes"),ct);}
                // The group is inspected again after repair, and a failure here propagates.
                active=engine.InspectActive(database,queue.ActiveGroup,ct);
            }
        }
        // ChooseMode must find nothing to do; it can also throw for an older or forked revision.
        var mode=ChooseMode(active,latest,targetPlan);
        if(mode!="None")return false;
        ct.ThrowIfCancellationRequested();Authorize();
        // The same packages under a different snapshot, such as a revision bump with identical
        // manifests, are adopted: the queue takes the new document and the current trusted keys.
        // Equal snapshots write nothing.
        if(latest.SnapshotHash!=installed.SnapshotHash)
        {
            queue.Accepted=latest.ReadDocument();
            queue.Keys=Wire.Decode<Dictionary<string,PublicKey>>(
                Wire.Encode(configuration.TrustedKeys));
            Save(queue);
        }
        return true;
    }

    /// <summary>
    /// Runs preparation inside a diagnostic trace for the mods-sync workflow.
    /// </summary>
    public async Task PrepareAsync(SignedDocument document,
        IReadOnlyCollection<string> requested,ContentClient content,
        CancellationToken ct)=>await DiagnosticTrace.RunAsync(DiagnosticWorkflow.ModsSync,
            ()=>PrepareLoggedCore(document,requested,content,ct),
            DiagnosticLevel.Information).ConfigureAwait(false);
    private async Task PrepareLoggedCore(SignedDocument document,
        IReadOnlyCollection<string> requested,ContentClient content,CancellationToken ct)
    {
        // Receipt restoration runs before the in-process gate and takes its own leases in shared
        // mode.
        RestoreInstallationReceipts(ct);
        // The document is copied, so later changes by the caller cannot alter what gets accepted.
        document=Wire.Decode<SignedDocument>(Wire.Encode(document));
        var allowLivery=requested.ToArray();
        // The gate is held until the finally block, across the repair, the intent write and every
        // download.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Missing files of the active group are repaired before any new intent is created.
            await RepairMissingAsync(content,ct).ConfigureAwait(false);
            try{PreparationStarted?.Invoke();}catch(Exception){}
            VerifiedContentPlan? plan;ModSyncState queue;
            using(var lease=new SynchronizationGate(root))
            {
                // A retired active group is archived and cleared before the new plan is compared
                // against it.
                Authorize();queue=Read();ReconcileRetirement(queue);
                // The new document must verify against the configuration's keys with the accepted
                // revision and snapshot hash as its baseline; with no accepted document the
                // baseline is revision 0 and no hash.
                var accepted=queue.Accepted==null?null:VerifiedContentPlan.Verify(
                    queue.Accepted,queue.Keys,0,null);
                plan=VerifiedContentPlan.Verify(document,configuration.TrustedKeys,
                    accepted?.Revision??0,accepted?.SnapshotHash);
                // ForActivation expands the requested ids with their dependencies; in shared mode
                // with IncludeAllLiveries, every catalog livery joins and the set is expanded
                // again.
                var requestedPackages=plan.Packages.ForActivation(allowLivery);
                if(sharedContent&&IncludeAllLiveries)
                {
                    allowLivery=allowLivery.Union(plan.Packages.ActivationOrder
                        .Where(p=>p.Type=="Livery").Select(p=>p.Id),
                        StringComparer.OrdinalIgnoreCase).ToArray();
                    requestedPackages=plan.Packages.ForActivation(allowLivery);
                }
                if(!sharedContent&&requestedPackages.Any(p=>p.Type!="Mod"))throw
                    new InvalidDataException("Mixed mod/livery dependencies require the shared execution coordinator");
                using var database=new StateStore(this.database);
                // The target plan pairs each package with a selected root, and its size is capped
                // at the package limit.
                var targets=ContentTargetPlan.Create(plan,
                    SelectTargets(database.GetTargets(true)),allowLivery);
                if(targets.ActivationOrder.Count>ContentDependencyPlan.MaximumPackages)
                    throw new IOException("Mod instance queue limit");
                // RequireNoVersionChange is checked for each distinct target root, compared
                // without case, before an intent is written.
                foreach(var targetRoot in targets.ActivationOrder.Select(t=>t.TargetRoot)
                    .Distinct(StringComparer.OrdinalIgnoreCase))
                    ModGroupTransactions.RequireNoVersionChange(state,targetRoot,null,true);
                // An existing intent is kept only if it is Preparing or Ready, was built from this
                // same snapshot and covers the same instances. For a no-change intent with an
                // active group, the comparison uses the installed bindings, since such an intent
                // has no stages.
                var existing=queue.Pending;
                if(existing!=null){
                    if(existing.Phase is"Applying"or"Failed")throw new
                        IOException("Pending mod synchronization requires recovery or explicit retry");
                    if(accepted==null||accepted.SnapshotHash!=plan.SnapshotHash||
                        !SameInstances((existing.Mode=="None"&&queue.ActiveGroup!="")?
                            Engine(queue.Keys).InspectActive(database,queue.ActiveGroup,ct).Packages:
                            existing.Stages.Select(s=>s.Binding),targets))
                        throw new
                        IOException("Previous mod intent must complete before replacing it");
                    // In shared mode, a Selection or Version intent that can now be changed
                    // incrementally is replaced when neither its candidate group nor its switch
                    // journal exists yet; it is archived as delta-upgrade-<id>.modsync and a new
                    // intent is built below.
                    if(sharedContent&&(existing.Mode=="Selection"||existing.Mode=="Version")&&
                        ModGroupTransactions.CanDeltaSelection(
                            Engine(queue.Keys).InspectActive(database,queue.ActiveGroup,ct),
                            plan,targets,configuration.TrustedKeys)){
                        using var evidence=new OverlayPins();
                        if(ReadOnlyFilePin.ReadOwned<ModGroupJournal>(root,existing.Candidate+".modgroup",
                            evidence)!=null||
                            ReadOnlyFilePin.ReadOwned<ModVersionChangeJournal>(root,existing.Switch+".modswitch",
                                evidence)!=null)throw new
                            IOException("Selection preparation has transaction evidence");
                        Archive(queue,"delta-upgrade-"+existing.Id+".modsync");
                        queue.Pending=null;Save(queue);
                    }
                }
                // Recorded state is the only safe current snapshot. Do not substitute
                // targetPlan.Active (the requested *desired* selection): a network-free
                // launch can inspect it, see fewer dependencies, and recreate the old
                // packages before the worker reaches its independent repair path.
                if(queue.Pending==null){
                    // With no active group, ChooseMode gets null and picks Activate or None.
                    ModGroupJournal? active=queue.ActiveGroup==""?null:
                        Engine(queue.Keys).InspectActive(database,queue.ActiveGroup,ct);
                    var mode=ChooseMode(active,plan,targets);
                    // Shared mode turns a content change into Delta when the engine reports the
                    // selection can be changed incrementally; None and Targets are never
                    // converted.
                    if(mode!="None"&&mode!="Targets"&&sharedContent&&active!=null&&
                        ModGroupTransactions.CanDeltaSelection(active,plan,targets,
                            configuration.TrustedKeys))mode="Delta";
                    var pending=new ModSyncRequest{Id=Wire.RandomId(),Phase="Preparing",
                        Mode=mode,Previous=queue.ActiveGroup};
                    // A no-change intent has no group, stage, or authority operation to replay.
                    pending.Candidate=mode=="None"?"":Wire.RandomId();pending.Switch=Wire.RandomId();
                    // Stages are created per target instance. In Delta mode, a binding already in
                    // the active group with the same staging key is reused as Retained, and a Mod
                    // for which FindRetainedSelection returns a binding becomes Replayed; both
                    // start Ready. Every other instance gets a confirmed target identity, a
                    // workspace under .GALREDOR/staging and a new operation id.
                    if(mode!="None")foreach(var instance in targets.ActivationOrder)
                    {
                        var retained=mode!="Delta"?null:
                            active!.Packages.SingleOrDefault(b=>
                                PackageStaging.Key(b.TargetRoot,b.PackageId)==
                                    PackageStaging.Key(instance.TargetRoot,instance.Package.Id));
                        if(retained!=null)
                        {
                            pending.Stages.Add(new ModSyncStage{Binding=retained,Ready=true,Retained=true});
                            continue;
                        }
                        var replayed=mode!="Delta"||instance.Package.Type!="Mod"?null:
                            Engine(queue.Keys).FindRetainedSelection(plan,instance.TargetRoot,
                                instance.Package.Id,false);
                        if(replayed!=null)
                        {
                            pending.Stages.Add(new ModSyncStage{Binding=replayed,Ready=true,Replayed=true});
                            continue;
                        }
                        using var target=new ConfirmedModTarget(database,instance.TargetRoot);
                        pending.Stages.Add(new ModSyncStage{Binding=new ModGroupBinding
                            {PackageId=instance.Package.Id,TargetRoot=target.Path,
                            TargetIdentity=target.Identity,WorkRoot=SafePaths.Resolve(
                                target.Path,".GALREDOR/staging"),Operation=Wire.RandomId()}});
                    }
                    // Document and keys are accepted together with the intent, so later
                    // verification uses the key set that was current when the intent was written.
                    queue.Accepted=document;
                    queue.Keys=Wire.Decode<Dictionary<string,PublicKey>>(
                        Wire.Encode(configuration.TrustedKeys));
                    queue.Pending=pending;Save(queue);
                    Checkpoint?.Invoke("IntentSaved");
                }
            }
            // From here on only this intent's id counts; each later lease re-reads the queue by id
            // and fails if the intent was replaced.
            var snapshot=queue.Pending!;
            // The scope callback separates packages to stage from reused ones, and its exceptions
            // are swallowed.
            if(snapshot.Mode=="Delta")
            {
                try
                {
                    PreparationScope?.Invoke(snapshot.Stages.Where(s=>!s.Retained&&!s.Replayed)
                        .Select(s=>s.Binding.PackageId).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Select(plan!.Packages.ReadManifest).ToArray(),
                        snapshot.Stages.Where(s=>s.Retained||s.Replayed)
                        .Select(s=>s.Binding.PackageId).Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray());
                }catch(Exception){}
            }
            // A Ready intent needs no more preparation, whether this call created it or found it.
            if(snapshot.Phase=="Ready")return;
            // A no-change intent has nothing to stage and is marked Ready directly, provided it is
            // still the pending intent.
            if(snapshot.Mode=="None")
            {
                using(var lease=new SynchronizationGate(root))
                {
                    queue=ReadRequest(snapshot.Id);queue.Pending!.Phase="Ready";Save(queue);
                }
                return;
            }
            // Hashes of the accepted document and keys are captured, so the check after each
            // download can detect a change made while no lease was held.
            string acceptedHash=Wire.Hash(Wire.Encode(queue.Accepted));
            string keysHash=Wire.Hash(Wire.Encode(queue.Keys));
            // Progress totals count the files of every stage that must be staged, so a package
            // bound to two roots counts twice; stages already Ready count as done. Example: A with
            // 10 files Ready and B with 5 gives 10 of 15.
            int preparationDone=0,preparationTotal=snapshot.Stages
                .Where(s=>!s.Retained&&!s.Replayed)
                .Sum(s=>plan!.Packages.ReadManifest(s.Binding.PackageId).Files.Count);
            preparationDone=snapshot.Stages.Where(s=>s.Ready&&!s.Retained&&!s.Replayed)
                .Sum(s=>plan!.Packages.ReadManifest(s.Binding.PackageId).Files.Count);
            // Downloads run once per distinct package id, not once per stage.
            foreach(var package in snapshot.Stages.Where(s=>!s.Retained&&!s.Replayed)
                .Select(s=>s.Binding.PackageId).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();Authorize();
                var manifest=plan!.Packages.ReadManifest(package);
                PreparationRequired?.Invoke(manifest);
                // Before downloading, a short lease confirms that each unprepared stage of the
                // package still has its recorded identity and that its workspace is accessible.
                using(var pass=new SynchronizationGate(root))
                {
                    using var pinnedDatabase=new StateStore(database);
                    foreach(var stage in snapshot.Stages.Where(s=>s.Binding.PackageId==package&&!s.Ready))
                    {
                        using var target=new ConfirmedModTarget(pinnedDatabase,
                            stage.Binding.TargetRoot);
                        if (target.Identity!=stage.Binding.TargetIdentity)throw
                            new IOException("Confirmed target changed before preparation");
                        ContentFolderAccessException.CheckWorkspace(
                            stage.Binding.WorkRoot, target.Kind);
                    }
                }
                // The download receives the package's installed location under the first stage's
                // target root, and no lease is held while it runs.
                var selected=snapshot.Stages.First(s=>s.Binding.PackageId==package).Binding;
                var installed=SafePaths.Resolve(selected.TargetRoot,manifest.Root);
                await content.PrepareAsync(manifest,
                    installed,ct).ConfigureAwait(false);
                // After the download, the lease is retaken and the queue re-read by intent id; a
                // changed accepted document or key set fails the whole preparation.
                using(var pass=new SynchronizationGate(root))
                {
                    ct.ThrowIfCancellationRequested();Authorize();
                    queue=ReadRequest(snapshot.Id);
                    if(Wire.Hash(Wire.Encode(queue.Accepted))!=acceptedHash||
                        Wire.Hash(Wire.Encode(queue.Keys))!=keysHash)
                        throw new IOException("Preparation trust or snapshot changed during download");
                    using var pinnedDatabase=new StateStore(database);
                    // All non-reused stages of the package are rechecked, including ones already
                    // Ready, and the target kind must still match the manifest's target.
                    foreach(var stage in queue.Pending!.Stages.Where(s=>
                        s.Binding.PackageId==package&&
                        !s.Retained&&!s.Replayed))
                    {
                        var binding=stage.Binding;
                        using var target=new ConfirmedModTarget(pinnedDatabase,
                            binding.TargetRoot);
                        // Revalidate the Windows identity and target kind immediately after the download.
                        if(target.Identity!=binding.TargetIdentity||
                            manifest.Target!=(target.Kind==DcsPathKind.Installation?
                                "DcsInstallation":"SavedGames"))
                            throw new IOException("Confirmed target changed during download");
                        // Unprepared stages are staged from the downloaded content; access-denied
                        // errors are rethrown as ContentFolderAccessException carrying the target
                        // kind.
                        if(!stage.Ready)
                        {
                            try{StagingProgress?.Invoke(manifest.Id,0,manifest.Files.Count);}
                            catch(Exception){}
                            try{new PackageStaging(root,binding.WorkRoot).ResumeCoordinated(
                                    binding.Operation,plan!,
                                    stateName,snapshot.Id,keysHash,target,content.OpenPrepared,
                                    (done,_)=>{try{PreparationProgress?.Invoke(preparationDone+done,
                                        preparationTotal);}catch(Exception){}},ct);}
                            catch(Exception ex)when(ContentFolderAccessException.Denied(ex))
                            {
                                throw new ContentFolderAccessException(target.Kind,ex);
                            }
                        }
                        // Every stage is inspected, including ones Ready from an earlier run,
                        // before Ready is saved again.
                        Engine(queue.Keys).InspectPreparedInstances(plan!,new[]{binding});
                        if(!stage.Ready)preparationDone+=manifest.Files.Count;
                        try{PreparationProgress?.Invoke(preparationDone,preparationTotal);}
                        catch(Exception){}
                        // Ready is saved per stage, so an interrupted preparation resumes with
                        // only the remaining stages.
                        stage.Ready=true;Save(queue);Checkpoint?.Invoke("StageReady:"+binding.Operation);
                    }
                }
            }
            // The final check runs under a lease on the re-read intent; if any stage is still not
            // Ready, the call throws and the intent stays Preparing.
            using var finalLease=new SynchronizationGate(root);
            Authorize();queue=ReadRequest(snapshot.Id);
            if(queue.Pending!.Stages.Any(s=>!s.Ready))
                throw new IOException("Incomplete mod preparation");
            queue.Pending.Phase="Ready";Save(queue);Checkpoint?.Invoke("Prepared");
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// Synchronous counterpart of preparation; it waits on the same in-process gate.
    /// </summary>
    public int ApplyPending(CancellationToken ct=default)
    {
        gate.Wait(ct);try
        {
            using var lease=new SynchronizationGate(root);
            Authorize();var queue=Read();ReconcileRetirement(queue);
            var intent=queue.Pending;
            if(intent==null)return 0;
            // An Applying intent means a previous apply stopped partway, and recovery decides
            // whether it committed.
            if(intent.Phase=="Applying")return Recover(queue);
            // Only a Ready intent may start; Preparing and Failed both throw here.
            if(intent.Phase!="Ready")throw new IOException("Mods are not completely prepared");
            using var database=new StateStore(this.database);
            // A no-change intent only confirms that the installed group still matches the accepted
            // document and the selected targets, then clears Pending.
            if(intent.Mode=="None")
            {
                if(queue.ActiveGroup!=""){
                    var active=Engine(queue.Keys).InspectActive(database,
                        queue.ActiveGroup,ct);completedObservation=active;
                    var desired=VerifiedContentPlan.Verify(queue.Accepted,
                        queue.Keys,0,null);
                    // This target plan is built from the active group's own package ids, so a
                    // change of selected roots alone makes ChooseMode return something other than
                    // None and throws.
                    var targets=ContentTargetPlan.Create(desired,
                        SelectTargets(database.GetTargets(true)),active.Packages
                            .Select(b=>b.PackageId).Distinct(
                            StringComparer.OrdinalIgnoreCase).ToArray());
                    if(ChooseMode(active,desired,targets)!="None")
                        throw new IOException("Unchanged mod intent no longer matches installed content and managed targets");
                }
                ct.ThrowIfCancellationRequested();queue.Pending=null;Save(queue);
                RememberCompleted(queue,queue.ActiveGroup==""?null:completedObservation);
                return 0;
            }
            // Bindings include retained and replayed stages, and the returned count covers them
            // too.
            var bindings=intent.Stages.Select(s=>s.Binding).ToArray();
            var engine=Engine(queue.Keys);
            var plan=VerifiedContentPlan.Verify(queue.Accepted,queue.Keys,0,null);
            var targetPlan=ContentTargetPlan.Create(plan,
                SelectTargets(database.GetTargets(true)),
                bindings.Select(b=>b.PackageId).Distinct(
                    StringComparer.OrdinalIgnoreCase).ToArray());
            // A queue prepared earlier may be applied after the user's selected roots have
            // changed. Stop before any DCS/Game Guard lock or publication, otherwise a forged
            // worker/control message could bypass the UI preflight and install outside selection.
            // Count alone is not ownership: the managed roots must be the same instances the
            // queue prepared, not a replacement set with equal cardinality.
            if(!SameInstances(bindings,targetPlan))
                throw new IOException("Managed mod targets changed after preparation");
            // Freshly staged stages are inspected against the accepted document and replayed ones
            // against the plan, all before the game guard is touched.
            engine.InspectPreparedInstances(queue.Accepted,
                intent.Stages.Where(s=>!s.Retained&&!s.Replayed).Select(s=>s.Binding).ToArray());
            engine.InspectRetainedSelections(plan,
                intent.Stages.Where(s=>s.Replayed).Select(s=>s.Binding));
            // The guard is acquired and released at once, so any failure from Acquire surfaces
            // before the intent is marked Applying.
            using(game.Acquire()){}
            // Applying is saved before the engine starts, so a crash during the transaction leads
            // the next call into Recover instead of a second apply.
            intent.Phase="Applying";Save(queue);
            Checkpoint?.Invoke("Applying");
            // Shared mode dispatches to the content engine methods, including Delta; the mod-only
            // branch has no Delta case, and ValidateState rejects Delta there.
            if(sharedContent)
            {
                if(intent.Mode=="Activate")engine.ActivateContentInstances(database,
                    intent.Candidate,queue.Accepted,bindings);
                else if(intent.Mode=="Version")engine.ChangeContentVersion(database,intent.Switch,
                    intent.Previous,intent.Candidate,queue.Accepted,bindings);
                else if(intent.Mode=="Selection")engine.ChangeContentSelection(
                    database,intent.Switch,intent.Previous,intent.Candidate,bindings);
                else if(intent.Mode=="Delta")engine.ChangeContentSelectionDelta(
                    database,intent.Switch,intent.Previous,intent.Candidate,bindings,
                    queue.Accepted);
                else if(intent.Mode=="Targets")engine.RelocateContentInstances(
                    database,intent.Switch,intent.Previous,intent.Candidate,bindings);
                else throw new IOException("Unsupported queued content action");
            }
            else if(intent.Mode=="Activate")engine.ActivateInstances(
                database,intent.Candidate,queue.Accepted,bindings);
            else if(intent.Mode=="Version")engine.ChangeInstanceVersion(
                database,intent.Switch,intent.Previous,intent.Candidate,queue.Accepted,bindings);
            else if(intent.Mode=="Selection")engine.ChangeInstanceSelection(
                database,intent.Switch,intent.Previous,intent.Candidate,bindings);
            else if(intent.Mode=="Targets")engine.RelocateInstances(
                database,intent.Switch,intent.Previous,intent.Candidate,bindings);
            else throw new IOException("Unsupported queued mod action");
            Checkpoint?.Invoke("Applied");
            // The applied group is inspected only for operations that are not Retained, and that
            // observation is remembered for TakeCompletedObservation.
            var observed=engine.InspectApplied(database,intent.Candidate,
                intent.Stages.Where(s=>!s.Retained).Select(s=>s.Binding.Operation),ct);
            // The candidate becomes the active group and Pending is cleared in one save.
            queue.ActiveGroup=intent.Candidate;queue.Pending=null;Save(queue);
            Checkpoint?.Invoke("Completed");RememberCompleted(queue,observed);
            return bindings.Length;
        }finally{gate.Release();}
    }
    /// <summary>
    /// Recovery checks any transaction evidence already on disk against the queued intent, lets the
    /// engine recover, and then decides from the journal phase.
    /// </summary>
    private int Recover(ModSyncState queue)
    {
        var pending=queue.Pending!;var engine=Engine(queue.Keys);
        bool complete;using var database=new StateStore(this.database);
        using(var evidence=new OverlayPins())
        {
            // For Activate the evidence is the candidate group journal; for other modes it is the
            // switch journal, which must carry the queued switch and previous group ids. Absent
            // evidence is not an error at this point.
            if(pending.Mode=="Activate")
            {
                if(ReadOnlyFilePin.ReadOwned<ModGroupJournal>(root,pending.Candidate+".modgroup",evidence)
                    is {}candidate)
                    RequireCandidate(queue,candidate);
            }
            else if(ReadOnlyFilePin.ReadOwned<ModVersionChangeJournal>(root,pending.Switch+".modswitch",evidence)
                is {}recorded)
            {
                if(recorded.SwitchId!=pending.Switch||
                    recorded.Previous.GroupId!=pending.Previous)
                    throw new IOException("Queued version recovery identity differs");
                RequireCandidate(queue,recorded.Candidate);
            }
        }
        // Activation counts as complete when the candidate group is Active, and a version change
        // when its switch journal is Committed.
        if(pending.Mode=="Activate")
        {
            engine.Recover(pending.Candidate);
            var activated=state.Read<ModGroupJournal>(pending.Candidate+".modgroup");
            complete=activated?.Phase=="Active";
        }else
        {
            engine.RecoverVersionChange(database,pending.Switch);
            var version=state.Read<ModVersionChangeJournal>(pending.Switch+".modswitch");
            complete=version?.Phase=="Committed";
        }
        // A completed transaction is always committed to the queue, even when the process stopped
        // before observing it.
        if(complete){
            var observed=engine.InspectActive(database,pending.Candidate);
            queue.ActiveGroup=pending.Candidate;queue.Pending=null;Save(queue);
            RememberCompleted(queue,observed);return pending.Stages.Count;
        }
        // Otherwise the existing active group is inspected and the intent marked Failed; 0 is
        // returned because nothing new became active.
        if(queue.ActiveGroup!="")engine.InspectActive(database,queue.ActiveGroup);
        pending.Phase="Failed";Save(queue);return 0;
    }
    public void Retry()
    {
        RetryCore(null);
    }
    // Startup recovery has no console prompt. Re-read under both shared leases, require the one
    // exact interrupted id, and do not consume any newer pending removal or installation intent.
    internal static void RecoverInterruptedForUninstall(string root,string database,
        IGameGuard game)
    {
        // Both queue files are visited, each read under a short lease.
        foreach(var file in new[]{"content-sync.state","mod-sync.state"})
        {
            ModSyncState? queue;
            using(new SynchronizationGate(root)){using var pins=new OverlayPins();
                queue=ReadOnlyFilePin.ReadOwned<ModSyncState>(root,file,pins);}
            if(queue==null)continue;
            ValidateState(queue,file=="content-sync.state");
            // Only interrupted intents, Applying or Failed, are handled here; any other state is
            // left alone.
            if(queue.Pending?.Phase is not ("Applying" or "Failed"))continue;
            // A temporary instance uses the queue's own keys as trusted keys, an authorization
            // that always passes, and the mode matching the file.
            var synchronization=new ModSynchronization(root,database,
                new OPSConfiguration{BackendOrigin="https://offline-recovery.invalid",
                    TrustedKeys=queue.Keys},()=>true,game,file=="content-sync.state");
            // The intent id is passed, so RetryCore refuses if another process replaced the intent
            // in the meantime.
            synchronization.RetryCore(queue.Pending!.Id);
        }
    }
    private void RetryCore(string? recoveryId)
    {
        gate.Wait();try
        {
            using var lease=new SynchronizationGate(root);Authorize();
            var queue=Read();
            // With a recovery id, the intent must still have that id and still be Applying or
            // Failed.
            if(recoveryId!=null&&(queue.Pending?.Id!=recoveryId||
                queue.Pending.Phase is not("Applying"or"Failed")))
                throw new IOException("Interrupted uninstall intent changed before recovery");
            ReconcileRetirement(queue);
            if(queue.Pending==null)return;
            // Interrupted intents go through Recover first; if it committed, the re-read queue has
            // no pending intent and nothing is archived.
            if(queue.Pending.Phase is"Applying"or"Failed")
            {
                // A completed commit must never be hidden as the prior revision because a
                // process stopped before the helper observed its snapshot.
                Recover(queue);queue=Read();
                if(queue.Pending==null)return;
            }
            var pending=queue.Pending;
            // A Preparing or Ready intent must have no candidate group or switch journal yet; if
            // one exists, the transaction has started and the intent cannot be discarded as
            // unstarted.
            if(pending.Phase!="Failed"&&((pending.Candidate!=""&&
                    state.Read<ModGroupJournal>(pending.Candidate+".modgroup")!=null)||
                    state.Read<ModVersionChangeJournal>(pending.Switch+".modswitch")!=null))
                throw new IOException("Prepared intent has unexpected transaction evidence");
            // The intent is archived as retry-<id>.modsync before it is dropped; Archive accepts
            // an identical existing copy, so repeating after a crash does not fail.
            var archive="retry-"+pending.Id+".modsync";Archive(queue,archive);
            Checkpoint?.Invoke("RetryArchived");
            // Discard only the ID just preserved. A concurrently created replacement must not
            // disappear because this process read its predecessor before acquiring the lease.
            queue.Pending=null;Save(queue);
        }finally{gate.Release();}
    }
    /// <summary>
    /// Bindings are compared as sorted hashes of their encodings, so order does not matter but any
    /// field difference does.
    /// </summary>
    private void RequireCandidate(ModSyncState queue,ModGroupJournal candidate)
    {
        var pending=queue.Pending!;
        var staged=pending.Stages.Select(s=>Wire.Hash(Wire.Encode(s.Binding))).OrderBy(v=>v,StringComparer.Ordinal);
        var candidateBindings=candidate.Packages.Select(b=>Wire.Hash(Wire.Encode(b))).OrderBy(v=>v,StringComparer.Ordinal);
        // Expected schema: 5 in shared mode; otherwise 4 when the intent has stages, else 2 for
        // Version and 3 for other modes.
        int expectedSchema=sharedContent?5:pending.Stages.Count!=0?4:
            pending.Mode=="Version"?2:3;
        if(candidate.Schema!=expectedSchema||candidate.GroupId!=pending.Candidate||
            !staged.SequenceEqual(candidateBindings))
            throw new IOException("Queued candidate recovery binding differs");
        var accepted=VerifiedContentPlan.Verify(queue.Accepted,queue.Keys,0,null);
        var candidatePlan=VerifiedContentPlan.Verify(candidate.Snapshot,candidate.Keys,0,null);
        // Activate and Version must carry exactly the accepted snapshot; other modes only need
        // each candidate package's manifest to encode the same as the accepted one.
        if(pending.Mode=="Activate"||pending.Mode=="Version")
        {if(accepted.SnapshotHash!=candidatePlan.SnapshotHash)
            throw new IOException("Queued recovery snapshot differs");}
        else foreach(var binding in candidate.Packages)
        {
            var expected=accepted.Packages.ReadManifest(binding.PackageId);
            var actual=candidatePlan.Packages.ReadManifest(binding.PackageId);
            if(Wire.Hash(Wire.Encode(expected))!=Wire.Hash(Wire.Encode(actual)))
                throw new IOException("Queued local recovery package differs");
        }
    }
    private void ReconcileRetirement(ModSyncState queue)
    {
        // Nothing happens unless the active group is retired.
        if(queue.ActiveGroup==""||!Engine(queue.Keys).IsRetiredGroup(queue.ActiveGroup))return;
        // An Applying or Failed intent must be resolved first, so its evidence is not cleared
        // here.
        if(queue.Pending?.Phase is"Applying"or"Failed")
            throw new IOException("Retired group has unresolved synchronization evidence");
        // The whole queue is archived as withdrawn-<group>.modsync before the group and the intent
        // are cleared.
        var name="withdrawn-"+queue.ActiveGroup+".modsync";
        Archive(queue,name);
        Checkpoint?.Invoke("RetirementArchived");
        if(sharedContent)
        {
            using var overlay=new OverlayGate(root);
            new ContentInstallationReceipts(root).Retire(stateName);
        }
        queue.Pending=null;queue.ActiveGroup="";Save(queue);
        Checkpoint?.Invoke("RetirementReconciled");
    }
    /// <summary>
    /// Archiving is idempotent: an existing archive with the same encoded hash is accepted and not
    /// rewritten, a different one throws, and only an absent one is written, under the overlay
    /// gate.
    /// </summary>
    private void Archive(ModSyncState queue,string name)
    {
        bool archived;
        using(var pins=new OverlayPins())
        {
            var existing=ReadOnlyFilePin.ReadOwned<ModSyncState>(root,name,pins);
            archived=existing!=null;
            if(archived&&Wire.Hash(Wire.Encode(existing))!=Wire.Hash(Wire.Encode(queue)))
                throw new IOException("Archived synchronization evidence differs");
        }
        if(!archived)
        {
            using var overlay=new OverlayGate(root);
            state.Write(name,queue);
        }
    }
    private ModSyncState ReadRequest(string id)
    {
        var queue=Read();
        // Used after each lease gap: if another process replaced or cleared the intent, work for
        // the old id stops.
        if(queue.Pending?.Id!=id)throw new IOException("Mod synchronization changed during download");
        return queue;
    }
    private ModSyncState Read()
    {
        using var pins=new OverlayPins();
        // A missing queue file reads as an empty queue of the mode's schema, which passes
        // validation.
        var queue=ReadOnlyFilePin.ReadOwned<ModSyncState>(root,stateName,pins)??
            new ModSyncState{Schema=sharedContent?2:1};
        Validate(queue);return queue;
    }
    private void Validate(ModSyncState queue)=>ValidateState(queue,sharedContent);
    internal static void ValidateState(ModSyncState queue,bool sharedContent)
    {
        using var trace=PerformanceTrace.Measure(PerformanceStep.ProtectedStateRead);
        // Schema must match the mode (2 shared, 1 mod-only), keys must exist and number at most
        // 32, and ActiveGroup must be a string, empty for none.
        if(queue.Schema!=(sharedContent?2:1)||queue.Keys==null||queue.Keys.Count>32||
            queue.ActiveGroup==null)
            throw new IOException("Invalid mod synchronization state");
        // Ids are passed through AdministrationRules.Hash for its checks; the return value is
        // unused.
        if(queue.ActiveGroup!="")AdministrationRules.Hash(queue.ActiveGroup);
        // Without an accepted document the queue must be wholly empty: no group, no intent and no
        // keys.
        if(queue.Accepted==null)
        {
            if(queue.ActiveGroup!=""||queue.Pending!=null||queue.Keys.Count!=0)
                throw new IOException("Missing accepted mod snapshot");return;
        }
        var plan=VerifiedContentPlan.Verify(queue.Accepted,queue.Keys,0,null);
        var pending=queue.Pending;if(pending==null)return;
        AdministrationRules.Hash(pending.Id);AdministrationRules.Hash(pending.Switch);
        // Pending must build on the current active group, use a known phase and mode and stay
        // within the package limit; Delta is only valid in shared mode.
        if(pending.Previous!=queue.ActiveGroup||
            pending.Phase is not("Preparing"or"Ready"or"Applying"or"Failed")||
            pending.Mode is not("None"or"Activate"or"Version"or"Selection"or"Targets"or"Delta")||
            pending.Stages==null||pending.Stages.Count>ContentDependencyPlan.MaximumPackages||
            (!sharedContent&&pending.Mode=="Delta"))
            throw new IOException("Invalid pending mod intent");
        // A no-change intent has no candidate and no stages and is never Applying. Any other mode
        // needs a candidate id, and Activate is used exactly when there is no previous group.
        if(pending.Mode=="None"){
            if(pending.Candidate!=""||pending.Stages.Count!=0||
                pending.Phase=="Applying")throw new IOException("Invalid unchanged mod intent");}
        else AdministrationRules.Hash(pending.Candidate);
        if(pending.Mode!="None"&&(pending.Mode=="Activate")!=(pending.Previous==""))
            throw new IOException("Invalid previous mod authority");
        var groups=new HashSet<string>();
        var staging=new HashSet<string>();
        var packages=plan.Packages.ActivationOrder.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
        var workspaces=new Dictionary<string,string>(StringComparer.Ordinal);
        // Per stage: Retained and Replayed stages exist only in Delta, are Ready, and are never
        // both. The package must be in the accepted plan, its root normalized and its workspace
        // exactly <root>/.GALREDOR/staging. Types are Mod, or in shared mode also Livery or
        // Mission. Operation ids and staging keys must be unique.
        foreach(var stage in pending.Stages)
        {
            if(stage?.Binding==null)throw new IOException("Missing queued stage");
            var binding=stage.Binding;
            AdministrationRules.Hash(binding.Operation);
            if(stage.Retained&&(pending.Mode!="Delta"||!stage.Ready))
                throw new IOException("Invalid retained selection stage");
            if(stage.Replayed&&(pending.Mode!="Delta"||!stage.Ready||stage.Retained))
                throw new IOException("Invalid returned selection stage");
            AdministrationRules.Id(binding.PackageId);
            if(!packages.TryGetValue(binding.PackageId,out var selected))
                throw new IOException("Unknown queued package");
            if(!workspaces.TryGetValue(binding.TargetRoot,out var expectedWorkspace)){
                if(binding.TargetRoot!=ModOverlayTransactions.NormalizeRoot(binding.TargetRoot))
                    throw new IOException("Invalid queued target");
                expectedWorkspace=SafePaths.Resolve(binding.TargetRoot,".GALREDOR/staging");
                workspaces.Add(binding.TargetRoot,expectedWorkspace);}
            if ((selected.Type!="Mod" &&(!sharedContent ||
                    (selected.Type!="Livery"&&selected.Type!="Mission"))) ||
                    string.IsNullOrEmpty(binding.TargetIdentity) ||
                    binding.WorkRoot!=expectedWorkspace ||!groups.Add(binding.Operation)||
                    !staging.Add(PackageStaging.Key(binding.TargetRoot,binding.PackageId)))
                throw new IOException("Invalid queued target or staging binding");
            // A Ready intent requires every stage to be Ready.
            if(pending.Phase=="Ready"&&!stage.Ready)throw new IOException("Incomplete ready intent");
        }
    }
    private void Save(ModSyncState queue)
    {
        // Each save validates and enforces the metadata size limit first, so an invalid or
        // oversized queue is not written.
        Validate(queue);
        if(Wire.Encode(queue).Length>ContentCapacity.MetadataBytes)
            throw new IOException("Mod synchronization evidence limit");
        using var overlay=new OverlayGate(root);
        // In shared mode, receipts are captured before the queue file itself is written.
        if(sharedContent)new ContentInstallationReceipts(root)
            .Capture(stateName,queue,false);
        state.Write(stateName,queue);
    }
    /// <summary>
    /// Instances are compared as sets of staging keys built from root and package id. Equal counts
    /// are not enough, and duplicate bindings collapse, so two sides match only if each key appears
    /// on both.
    /// </summary>
    private static bool SameInstances(IEnumerable<ModGroupBinding> bindings,ContentTargetPlan targetPlan)
        =>new HashSet<string>(bindings.Select(b=>PackageStaging.Key(b.TargetRoot,b.PackageId)),
            StringComparer.Ordinal).SetEquals(targetPlan.ActivationOrder
            .Select(p=>PackageStaging.Key(p.TargetRoot,p.Package.Id)));

    private static string ChooseMode(ModGroupJournal?active,
        VerifiedContentPlan desired,ContentTargetPlan targets)
    {
        // Without an active group, any target means Activate and none means None.
        if(active==null)
        {
            if(targets.ActivationOrder.Count>0)return"Activate";
            return"None";
        }
        var old=VerifiedContentPlan.Verify(active.Snapshot,active.Keys,0,null);
        // Replaying an older signed catalog must not downgrade a group or erase its
        // prior-root evidence. Equal revision is accepted only for the exact same
        // snapshot; a forked same-revision catalog is rejected.
        if(desired.Revision<old.Revision||(desired.Revision==old.Revision&&
            desired.SnapshotHash!=old.SnapshotHash))
            throw new InvalidDataException("Incoming mod plan predates or contradicts the active revision");
        // sameSet needs equal package ids, ignoring case, and equal manifest hashes; the hash
        // lookup runs only after the id sets matched.
        bool sameSet=new HashSet<string>(active.Packages.Select(p=>p.PackageId),
            StringComparer.OrdinalIgnoreCase).SetEquals(
            targets.ActivationOrder.Select(p=>p.Package.Id))&&
            targets.ActivationOrder.All(p=>old.Packages.ActivationOrder
                .Single(o=>o.Id==p.Package.Id).ManifestHash==p.Package.ManifestHash);
        // sameRoots compares, for each target kind, the roots used before and after.
        bool sameRoots=true;
        foreach(var kind in new[]{"SavedGames","DcsInstallation"})
        {
            var oldRoots=active.Packages.Where(p=>
                old.Packages.ReadManifest(p.PackageId).Target==kind)
                .Select(p=>p.TargetRoot).ToHashSet(StringComparer.Ordinal);
            var newRoots=targets.ActivationOrder.Where(p=>p.Package.Target==kind)
                .Select(p=>p.TargetRoot).ToHashSet(StringComparer.Ordinal);
            // A payload-only update may omit a legacy target kind which is absent
            // for both versions. Do not invent a move for an absent category.
            if(oldRoots.Count!=0&&newRoots.Count!=0&&!oldRoots.SetEquals(newRoots))sameRoots=false;
        }
        // Package/catalog and target movement must be intentionally serialized.
        // This intentionally fails closed rather than combining two old-style
        // single-target intents without a durable paired package-vector operation.
        if(sameSet&&SameInstances(active.Packages,targets))return"None";
        // Decision order: same packages on the same instances gives None; moved roots give Targets
        // only with an unchanged package set and throw otherwise; a newer revision gives Version;
        // anything else gives Selection. Example: same packages, revision 7 to 8 with one changed
        // manifest hash and the same roots gives Version.
        if(!sameRoots){
            if(!sameSet)throw new IOException("Apply content/selection changes separately from explicit target changes");
            return"Targets";
        }
        if(desired.Revision>old.Revision)return "Version";
        return "Selection";
    }

    public int DiscardRemovedPayloads(Func<ContentManifest,bool>discard,
        CancellationToken ct=default)
    {
        // All four locks are held for the whole cleanup, in the same order as in recovery removal.
        using var lease=new SynchronizationGate(root);
        using var overlay=new OverlayGate(root);
        using var game=this.game.Acquire();
        using var ancestors=NativeFiles.PinAncestors(root,false);
        Authorize();
        // Four safety checks and the stable-queue check run before anything is collected.
        ContentMutationSafety.RequireNoPendingFiles(state);
        ContentMutationSafety.RequireNoPendingRemoval(state);
        ContentWithdrawalSafety.RequireNoPending(root);
        ModGroupTransactions.RequireNoRetirement(state);
        int removed=0;var queue=Read();
        if(queue.Pending!=null)throw new IOException("Payload cleanup requires a stable queue");
        var journals=state.ReadAll<ModGroupJournal>(".modgroup").ToArray();
        // Operations bound in the active group are protected, and their staging is never a
        // candidate.
        var active=journals.SingleOrDefault(g=>g.GroupId==queue.ActiveGroup);
        var protectedOperations=new HashSet<string>(active?.Packages
            .Select(b=>b.Operation)??Array.Empty<string>(),StringComparer.Ordinal);
        var recipes=new Dictionary<string,(ModGroupBinding Binding,ContentManifest Manifest)>(
            StringComparer.Ordinal);
        // Candidates come from inactive group journals and the active group, skipping protected
        // operations and manifests the caller does not want discarded.
        foreach(var journal in journals)
        {
            if(journal.Phase!="Inactive"&&journal.GroupId!=queue.ActiveGroup)continue;
            var plan=VerifiedContentPlan.Verify(journal.Snapshot,journal.Keys,0,null);
            foreach(var binding in journal.Packages)
            {
                var manifest=plan.Packages.ReadManifest(binding.PackageId);
                if(protectedOperations.Contains(binding.Operation)||
                    !discard(manifest))continue;
                // The same operation may appear in several journals; every occurrence must encode
                // identically, binding and manifest, or cleanup stops.
                if(recipes.TryGetValue(binding.Operation,out var previous))
                {
                    if(Wire.Hash(Wire.Encode(previous.Binding))!=
                            Wire.Hash(Wire.Encode(binding))||
                        Wire.Hash(Wire.Encode(previous.Manifest))!=
                            Wire.Hash(Wire.Encode(manifest)))
                        throw new IOException("Conflicting payload binding");
                }
                recipes[binding.Operation]=(binding,manifest);
            }
        }
        // Include the prepared stages of archived synchronization intents as well.
        foreach(var synchronization in state.ReadAll<ModSyncState>(".modsync"))
        {
            // Archived queues with a pending intent also contribute their staged stages; retained
            // and replayed stages are skipped.
            if(synchronization.Accepted==null||synchronization.Pending==null)continue;
            var plan=VerifiedContentPlan.Verify(synchronization.Accepted,
                synchronization.Keys,0,null);
            foreach(var stage in synchronization.Pending.Stages.Where(s=>
                !s.Retained&&!s.Replayed))
            {
                var binding=stage.Binding;var manifest=plan.Packages.ReadManifest(
                    binding.PackageId);
                if(protectedOperations.Contains(binding.Operation)||!discard(manifest))continue;
                if(recipes.TryGetValue(binding.Operation,out var previous))
                {
                    if(Wire.Hash(Wire.Encode(previous.Binding))!=
                            Wire.Hash(Wire.Encode(binding))||
                        Wire.Hash(Wire.Encode(previous.Manifest))!=
                            Wire.Hash(Wire.Encode(manifest)))
                        throw new IOException("Conflicting payload binding");
                }
                recipes[binding.Operation]=(binding,manifest);
            }
        }
        foreach(var recipe in recipes.Values)
        {
            var (binding,manifest)=recipe;
            // Operations without stage evidence are skipped. Present evidence must have
            // InstalledByOPS set, point at the /new folder and name this package id and version.
            var located=state.Read<PackageEvidence>(binding.Operation+".stage");
            if(located==null)continue;
            // Delete only the service-owned nested /new slot. Sibling /originals is
            // installed-file backup state handled by its own rollback/cleanup code.
            var stage=SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/new");
            if(located.InstalledByOPS!=true||located.TargetPath!=stage||
                located.PackageId!=manifest.Id||located.Version!=manifest.Version)
                throw new IOException("Payload staging differs from signed binding");
            // A missing /new folder is not an error; a present one must keep the identity recorded
            // with the evidence.
            if(!Directory.Exists(stage))continue;
            using(var pin=new DirectoryPin(stage,false,false))
            {
                if(pin.Identity!=located.RootIdentity)
                    throw new IOException("Payload staging directory changed");
                foreach(var entry in located.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each recorded file must appear in the signed manifest with the same size and
                    // SHA-256; files already absent are skipped and not counted.
                    var file=manifest.Files.SingleOrDefault(f=>f.Path==entry.Path);
                    if(file==null||entry.InstalledByOPS!=true||
                        file.Size!=entry.Size||file.Sha256!=entry.Hash)
                        throw new IOException("Payload file differs from signed staging proof");
                    var path=SafePaths.Resolve(stage,entry.Path);
                    if(File.Exists(path))
                    {
                        using var ignored=NativeFiles.PinAncestors(Path.GetDirectoryName(path)!,false);
                        using var current=new OwnedFilePin(path,entry);
                        // Deletion goes through a pin opened with the recorded evidence; the
                        // return value counts only deleted files.
                        current.Delete();removed++;
                        Checkpoint?.Invoke("RemovedPayloadDiscarded");
                    }
                }
            }
        }
        return removed;
    }

    public bool CanResumeMissingContent(CancellationToken ct=default)
    {
        using var lease=new SynchronizationGate(root);
        ct.ThrowIfCancellationRequested();Authorize();
        var queue=Read();
        // No active group, or an interrupted intent, means repair cannot resume.
        if(queue.ActiveGroup==""||queue.Pending?.Phase=="Applying"||
            queue.Pending?.Phase=="Failed")return false;
        using var store=new StateStore(database);
        var engine=Engine(queue.Keys);
        var group=engine.ReadRecoveryGroup(queue.ActiveGroup);
        var plan=VerifiedContentPlan.Verify(group.Snapshot,group.Keys,0,null);
        var targets=SelectTargets(store.GetTargets(true));
        // Every bound package must be on a selected target and allowed to repair.
        if(group.Packages.Any(b=>!targets.Any(t=>
                string.Equals(t.Path,b.TargetRoot,StringComparison.OrdinalIgnoreCase))||
            !AllowsRepair(plan.Packages.ReadManifest(b.PackageId))))return false;
        // MissingContent runs for its checks only and its result is discarded, so true means a
        // repair could run, not that files are missing.
        engine.MissingContent(store,queue.ActiveGroup,ct);
        return true;
    }

    public async Task PrepareIndependentRepairsAsync(ContentClient content,CancellationToken ct)
    {
        // Independent repairs share the in-process gate with preparation and application.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try{await RepairMissingAsync(content,ct,true).ConfigureAwait(false);}
        finally{gate.Release();}
    }

    private async Task RepairMissingAsync(ContentClient content,CancellationToken ct,
        bool independent=false)
    {
        ModSyncState queue;
        MissingContentPackage[] missing;
        using(var lease=new SynchronizationGate(root))
        {
            ct.ThrowIfCancellationRequested();Authorize();
            // Detection runs under one lease after retirement reconciliation; downloads below run
            // without it.
            queue=Read();ReconcileRetirement(queue);
            if(queue.ActiveGroup==""||queue.Pending?.Phase=="Applying"||
                queue.Pending?.Phase=="Failed")return;
            using var store=new StateStore(database);
            var selected=SelectTargets(store.GetTargets(true));
            var engine=Engine(queue.Keys);
            // Independent mode lets the engine filter by permission and selected target; normal
            // mode takes every missing package and then fails if any is not allowed.
            missing=independent?engine.IndependentMissingContent(store,queue.ActiveGroup,
                    (b,m)=>AllowsRepair(m)&&selected.Any(t=>
                        t.Path.Equals(b.TargetRoot,StringComparison.OrdinalIgnoreCase)),ct).ToArray():
                engine.MissingContent(store,queue.ActiveGroup,ct).ToArray();
        }
        // With nothing missing, the method returns before any journey entry or callback.
        if(missing.Length==0)return;
        if(missing.Any(p=>!AllowsRepair(p.Manifest)))
            throw new IOException("Content repair is disabled for this package");
        using(var store=new StateStore(database))
        {
            var targets=SelectTargets(store.GetTargets(true));
            // Each missing package's root must still be a selected target.
            if(missing.Any(p=>!targets.Any(t=>
                string.Equals(t.Path,p.Binding.TargetRoot,StringComparison.OrdinalIgnoreCase))))
                throw new IOException("Content repair target is not selected");
        }
        // Each package gets a manifest copy listing only its missing files, picked by index.
        // Example: indices 0 and 2 of a five-file manifest give a two-file subset.
        int done=0,total=missing.Sum(p=>p.Missing.Count);
        var subsets=missing.Select(package=>{
            var subset=Wire.Decode<ContentManifest>(Wire.Encode(package.Manifest));
            subset.Files=package.Missing.Select(i=>subset.Files[i]).ToList();
            return subset;}).ToArray();
        // For RepairStarted, subsets with the same package id are merged and their files
        // de-duplicated by path. Example: one root missing files 0 and 2 and another missing 2 and
        // 3 give one manifest with 0, 2 and 3.
        var merged=subsets.GroupBy(m=>m.Id).Select(group=>{
            var manifest=Wire.Decode<ContentManifest>(Wire.Encode(group.First()));
            manifest.Files=group.SelectMany(m=>m.Files).GroupBy(f=>f.Path)
                .Select(f=>f.First()).ToList();
            return manifest;}).ToArray();
        try
        {
            DiagnosticJourney.Write(JourneyWork.Repair,JourneyKind.RepairStarted,
                queue.ActiveGroup);
            RepairStarted?.Invoke(merged);
            // All downloads happen before any repair writes, and permission is checked again after
            // each download.
            foreach(var package in missing)
            {
                ct.ThrowIfCancellationRequested();Authorize();
                var subset=subsets[Array.IndexOf(missing,package)];
                RepairProgress?.Invoke(done,total);
                if(package.Missing.Count!=0)
                {
                    PreparationRequired?.Invoke(subset);
                    await content.PrepareAsync(subset,null,ct).ConfigureAwait(false);
                }
                if(!AllowsRepair(package.Manifest))
                    throw new IOException("Content repair was disabled during preparation");
            }
            // Metadata-only packages, with no missing files and a recreated root identity, are
            // repaired first; OrderBy keeps the original order within each group.
            foreach(var package in missing.OrderBy(p=>
                p.Missing.Count==0&&p.RecreatedRootIdentity!=""?0:1))
            {
                ct.ThrowIfCancellationRequested();Authorize();
                // Packages that need bytes or a fresh root consult MayRepair, and false defers the
                // remaining repair.
                if((package.Missing.Count!=0||package.RecreatedRootIdentity=="")&&!MayRepair())
                    throw new ContentRepairWaitingException();
                using(var lease=new SynchronizationGate(root))
                using(var store=new StateStore(database))
                {
                    ct.ThrowIfCancellationRequested();Authorize();
                    // Each repair re-reads the queue under its own lease; a changed active group
                    // or an interrupted intent stops it.
                    var current=Read();
                    if(current.ActiveGroup!=queue.ActiveGroup||current.Pending?.Phase=="Applying"||
                        current.Pending?.Phase=="Failed")
                        throw new IOException("Repair selection changed during download");
                    if(!AllowsRepair(package.Manifest)||!SelectTargets(store.GetTargets(true)).Any(t=>
                        string.Equals(t.Path,package.Binding.TargetRoot,StringComparison.OrdinalIgnoreCase)))
                        throw new IOException("Repair target or permission changed during download");
                    Engine(queue.Keys).RepairMissingContent(store,package,
                        file=>content.OpenPrepared(file,ct),ct,
                        count=>RepairProgress?.Invoke(done+count,total));
                }
                // Progress advances by the package's missing count after its repair; during the
                // repair the engine reports done plus its own count.
                done+=package.Missing.Count;
                RepairProgress?.Invoke(done,total);
            }
        }
        catch(ContentRepairWaitingException)
        {
            // Deferral, cancellation and failure each get their own journey entry before
            // rethrowing, and RepairFinished runs in every case.
            DiagnosticJourney.Write(JourneyWork.Repair,JourneyKind.Deferred,queue.ActiveGroup);
            throw;
        }
        catch(OperationCanceledException)
        {
            DiagnosticJourney.Write(JourneyWork.Repair,JourneyKind.Cancelled,queue.ActiveGroup);
            throw;
        }
        catch
        {
            DiagnosticJourney.Write(JourneyWork.Repair,JourneyKind.Failed,queue.ActiveGroup);
            throw;
        }
        finally{RepairFinished?.Invoke();}
        // After a successful repair, shared mode recaptures receipts from a fresh queue read under
        // both leases.
        if(sharedContent)
        {
            using var lease=new SynchronizationGate(root);
            using var overlay=new OverlayGate(root);
            new ContentInstallationReceipts(root).Capture(stateName,Read(),false);
        }
        // Only repairs run as part of preparation are logged as VerifiedRepair.
        if(!independent)DiagnosticJourney.Write(JourneyWork.Repair,JourneyKind.VerifiedRepair,
            queue.ActiveGroup);
    }

    public StagingRetentionResult MaintainCompletedStaging(CancellationToken ct=default)
    {
        ModSyncState queue;
        // The queue is read under a short lease, and compaction then runs without it.
        using(var lease=new SynchronizationGate(root))
        {Authorize();queue=Read();}
        // No accepted document, or a pending intent, defers compaction and reports why.
        if(queue.Accepted==null||queue.Pending!=null)
            return new StagingRetentionResult{Deferred="SynchronizationPending"};
        var result=new StagingRetentionResult();
        // The maintenance record gets the engine's removal counts and deferral reason, and the
        // removed file count is returned to the maintenance runner.
        DiagnosticMaintenance.RunDetailed(
            DiagnosticMaintenanceKind.StagingHistory,(SupportMaintenance record)=>{
                result=Engine(queue.Keys).CompactCompletedStaging(
                    queue.ActiveGroup,ct);
                record.RemovedFiles=result.RemovedFiles;
                record.RemovedBytes=result.RemovedBytes;
                record.Deferred=result.Deferred;
                return result.RemovedFiles;
            });
        return result;
    }

    public bool PrepareTargetChange(CancellationToken ct=default)
    {
        VerifiedContentPlan plan;
        int total=0;
        // The whole method, including copying the files, runs under one lease.
        using(var lease=new SynchronizationGate(root))
        {
            ct.ThrowIfCancellationRequested();Authorize();var queue=Read();
            // Only shared queues with an active group and an accepted document can change targets;
            // a pending intent must be a Targets intent that is not interrupted.
            if(queue.ActiveGroup==""||queue.Accepted is null||!sharedContent)return false;
            if(queue.Pending!=null&&queue.Pending.Mode!="Targets")return false;
            if(queue.Pending?.Phase is"Applying"or"Failed")return false;
            var engine=Engine(queue.Keys);
            using var database=new StateStore(this.database);
            var active=state.Read<ModGroupJournal>(queue.ActiveGroup+".modgroup")
                ?? throw new IOException("Missing target baseline");
            if(active.GroupId!=queue.ActiveGroup||active.Schema!=5)
                throw new IOException("Target baseline differs");
            plan=VerifiedContentPlan.Verify(active.Snapshot,active.Keys,0,null);
            // The accepted document must be the installed snapshot. If it differs, the call
            // returns false without an intent and throws with one.
            if(VerifiedContentPlan.Verify(queue.Accepted,queue.Keys,0,null).SnapshotHash!=
                plan.SnapshotHash)
            {
                if(queue.Pending==null)return false;
                throw new IOException("Accepted content must complete before changing targets");
            }
            // Desired instances are the active group's packages placed on the currently selected
            // targets.
            var selected=ContentTargetPlan.Create(plan,SelectTargets(database.GetTargets(true)),
                active.Packages.Select(b=>b.PackageId).Distinct(StringComparer.OrdinalIgnoreCase));
            if(queue.Pending==null)
            {
                // If the selected targets still match the installed instances, nothing is created.
                if(SameInstances(active.Packages,selected))return false;
                // When creating the intent, the active group is read again through inspection, and
                // that journal supplies the source root for each copy below.
                active=engine.InspectActive(database,queue.ActiveGroup,ct);
                var bindings=new List<ModSyncStage>();
                foreach(var instance in selected.ActivationOrder)
                {
                    bindings.Add(new(){Binding=new ModGroupBinding{
                        PackageId=instance.Package.Id,TargetRoot=instance.TargetRoot,
                        WorkRoot=SafePaths.Resolve(instance.TargetRoot,".GALREDOR/staging"),
                        Operation=Wire.RandomId()}});
                }
                // Drive letters and folder spelling move; NTFS identity names the
                // stable visible target. Confirm each intent afresh.
                foreach(var stage in bindings)
                {
                    using var target=new ConfirmedModTarget(database,
                        stage.Binding.TargetRoot);
                    stage.Binding.TargetIdentity=target.Identity;
                }
                // The new Targets intent starts Preparing with fresh candidate and switch ids and
                // is saved before any copying.
                queue.Pending=new(){Id=Wire.RandomId(),Mode="Targets",Phase="Preparing",
                    Previous=queue.ActiveGroup,Candidate=Wire.RandomId(),Switch=Wire.RandomId(),
                    Stages=bindings};
                Save(queue);Checkpoint?.Invoke("IntentSaved");
            }
            var pending=queue.Pending!;
            // A Ready intent returns true without more work; applying it is a separate step.
            if(pending.Phase!="Preparing")return true;
            // An existing intent must build on the current group and cover exactly the selected
            // instances.
            if(pending.Previous!=queue.ActiveGroup||!SameInstances(
                pending.Stages.Select(s=>s.Binding),selected))
                throw new IOException("Target intent differs from selected destinations");
            // Totals count each stage's manifest files, and Ready stages count as done.
            total=pending.Stages.Sum(s=>plan.Packages.ReadManifest(
                s.Binding.PackageId).Files.Count);
            int done=pending.Stages.Where(s=>s.Ready).Sum(s=>plan.Packages.ReadManifest(
                s.Binding.PackageId).Files.Count);
            foreach(var stage in pending.Stages.Where(s=>!s.Ready))
            {
                ct.ThrowIfCancellationRequested();Authorize();
                var manifest=plan.Packages.ReadManifest(stage.Binding.PackageId);
                // The source is the first active binding for the package id, ignoring case, and
                // files are read from its installed root.
                var binding=active.Packages.First(b=>b.PackageId.Equals(
                    stage.Binding.PackageId,StringComparison.OrdinalIgnoreCase));
                var installed=SafePaths.Resolve(binding.TargetRoot,manifest.Root);
                PreparationRequired?.Invoke(manifest);
                int base0=done;
                // The workspace check uses the manifest's target kind, and the target identity
                // must still match the confirmed one.
                ContentFolderAccessException.CheckWorkspace(stage.Binding.WorkRoot,
                    manifest.Target=="DcsInstallation"?DcsPathKind.Installation:
                        DcsPathKind.SavedGames);
                using (var target=new ConfirmedModTarget(database,stage.Binding.TargetRoot))
                {
                    if(target.Identity!=stage.Binding.TargetIdentity)throw new IOException(
                        "Target changed during local preparation");
                    new PackageStaging(root,stage.Binding.WorkRoot)
                        .ResumeCoordinated(stage.Binding.Operation,plan,
                        stateName,pending.Id,Wire.Hash(Wire.Encode(
                        queue.Keys)),target,f=>
                        ReadOnlyFilePin.Open(SafePaths.Resolve(installed,f.Path)),
                        (n,_)=>PreparationProgress?.Invoke(base0+n,total),ct);
                }
                done+=manifest.Files.Count;
                // Ready is saved per stage, so a later call resumes with only the unready stages.
                stage.Ready=true;Save(queue);Checkpoint?.Invoke("TargetStaged");
            }
            // Once every stage is staged, the intent becomes Ready for ApplyPending.
            pending.Phase="Ready";Save(queue);return true;
        }
    }

    /// <summary>
    /// Disposable that does nothing. It is used where metadata-only recovery needs no game lease,
    /// so the using statements keep one shape.
    /// </summary>
    private sealed class MetadataRecoveryLease:IDisposable
    {
        public void Dispose(){}
    }
}
