/*
 * Queues signed livery packages for a profile directory, stages their files, and later installs or
 * removes them through journaled transactions. PrepareAsync validates a signed manifest and
 * downloads through ContentClient outside the queue lock. It then confirms the queue did not
 * change and adds a Prepared entry with staged files. ApplyPendingAsync drives each unfinished
 * entry to Installed or, for removals, to Unmanaged, writing the queue to "sync.state" after every
 * state change so an interrupted run can resume. RequestDisableAsync and CancelDisableAsync move
 * entries for a target root into and out of removal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public static class LiveryImportBoundary
{
    /// <summary>
    /// A supplied category applies to every package, otherwise each package's own kind is used; any
    /// livery whose Target is not "SavedGames" makes the whole call throw.
    /// </summary>
    public static void Require(IEnumerable<ContentManifest> packages, string? category = null)
    {
        var rejected = packages
            .Where(m => (category ?? ContentPackRules.Kind(m)) == "Livery" && m.Target != "SavedGames")
            .ToArray();
        if (rejected.Length != 0) throw Problem(rejected.SelectMany(m => m.Files.Select(f => m.Root + "/" + f.Path)));
    }
    /// <summary>
    /// Strips one leading "SavedGames/" or "DcsInstallation/" segment, ignoring case, so
    /// "SavedGames/Liveries/x.dds" becomes "Liveries/x.dds"; a path with no '/' or a leading '/' is
    /// returned unchanged.
    /// </summary>
    internal static string RelativeSource(string path)
    {
        var separator = path.IndexOf('/');
        if (separator > 0 && (path[..separator].Equals("SavedGames", StringComparison.OrdinalIgnoreCase)
            || path[..separator].Equals("DcsInstallation", StringComparison.OrdinalIgnoreCase)))
            return path[(separator + 1)..];
        return path;
    }
    private static ContentImportProblem Problem(IEnumerable<string> paths) => new("Das Paket ist der DCS Installation zugeordnet. Bitte über „Neue Position zuordnen“ dem gewünschten Ziel zuordnen. Bestehende signierte Ziele bleiben bis zur Veröffentlichung erhalten.");
}

public static class LiverySourceLayout
{
    /// <summary>
    /// Rewrites a source path to start at its Liveries folder, or returns null for any other
    /// layout; the minimum segment counts demand at least a unit folder, a livery folder and a file
    /// below Liveries.
    /// </summary>
    public static string? SavedGamesPath(string path)
    {
        var segments = path.Split('/');
        int keep;
        if (segments.Length >= 4 && segments[0].Equals("Liveries", StringComparison.OrdinalIgnoreCase)) keep = 0;
        else if (segments.Length >= 5 && segments[0].Equals("Bazar", StringComparison.OrdinalIgnoreCase) && segments[1].Equals("Liveries", StringComparison.OrdinalIgnoreCase)) keep = 1;
        else if (segments.Length >= 7 && (segments[0].Equals("CoreMods", StringComparison.OrdinalIgnoreCase) || segments[0].Equals("Mods", StringComparison.OrdinalIgnoreCase)) && segments[1].Equals("aircraft", StringComparison.OrdinalIgnoreCase) && segments[3].Equals("Liveries", StringComparison.OrdinalIgnoreCase)) keep = 3;
        else return null;
        // Example: "Mods/aircraft/Plane/Liveries/Plane/Skin/a.dds" has 7 segments, keep is 3,
        // giving "Liveries/Plane/Skin/a.dds".
        return string.Join("/", segments.Skip(keep));
    }
}

public sealed class PendingLivery
{
    public string TargetRoot{get;set;}="";
    /// <summary>
    /// Must equal the target root's ".GALREDOR/staging" path, or ApplyPendingAsync throws for this
    /// entry.
    /// </summary>
    public string WorkRoot{get;set;}="";
    /// <summary>
    /// Holds the random staging id, later compared with the file journal's Operation to tell
    /// whether this install already committed.
    /// </summary>
    public string Operation{get;set;}="";
    public string State{get;set;}="Prepared"; // Prepared, Applying, Installed, RemovalRequested, Unmanaged
    public SignedDocument Manifest{get;set;}=new();
}

public sealed class SynchronizationState
{
    public List<PendingLivery> Items{get;set;}=new();
}

public sealed class LiverySynchronization
{
    private readonly string stateRoot;
    private readonly ProtectedLocalState state;
    private readonly OPSConfiguration config;
    private readonly Func<bool> authorized;
    private readonly IGameGuard game;
    /// <summary>
    /// The semaphore serializes this instance's public operations; the queue is read and written
    /// while a SynchronizationGate on stateRoot is also held, except in PendingCount.
    /// </summary>
    private readonly SemaphoreSlim gate=new(1,1);
    public LiverySynchronization(string stateRoot,OPSConfiguration config,Func<bool> authorized,IGameGuard game){this.stateRoot=stateRoot;state=new ProtectedLocalState(stateRoot);this.config=config;this.authorized=authorized;this.game=game;}
    public Action<ContentManifest>? PreparationRequired{get;set;}
    /// <summary>
    /// Invoked with each entry's target root before install or removal; an exception from it aborts
    /// ApplyPendingAsync.
    /// </summary>
    internal Action<string>? ValidateTargetBeforeApply{get;set;}
    public async Task PrepareAsync(string targetRoot,SignedDocument document,ContentClient content,CancellationToken ct)
        => await DiagnosticTrace.RunAsync(DiagnosticWorkflow.LiveryCore,()=>PrepareLoggedCore(targetRoot,document,content,ct)).ConfigureAwait(false);
    /// <summary>
    /// Runs two locked phases around the download: the first decides whether work is needed and
    /// hashes the existing entry, the second rejects the result if that entry changed. The
    /// SynchronizationGate is released during the download while the semaphore stays held.
    /// </summary>
    private async Task PrepareLoggedCore(string targetRoot,SignedDocument document,ContentClient content,CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);try{if(!authorized())throw new UnauthorizedAccessException("Membership authorization required");
        document=Wire.Decode<SignedDocument>(Wire.Encode(document));
        var manifest=ContentClient.ValidateLivery(document,config);
        var root=ModOverlayTransactions.NormalizeRoot(targetRoot);if(!DcsDiscovery.IsPlausible(root,DcsPathKind.SavedGames))throw new IOException("Saved Games profile validation failed");
        string? observedExisting;
        using(new SynchronizationGate(stateRoot))
        {
            var queueBefore=ReadQueue();var existing=Find(queueBefore,root,manifest.Id);
            // An identical payload that is Prepared or Applying needs nothing more, and an
            // Installed one is skipped only when the files on disk still match its evidence.
            if(existing!=null&&existing.Manifest.Payload==document.Payload){if(existing.State=="Prepared"||existing.State=="Applying")return;if(existing.State=="Installed"&&MatchesInstalled(root,manifest,ct))return;}
            // Any other entry not Installed or Unmanaged blocks preparation, including a Prepared
            // or Applying entry with a different payload.
            if(existing!=null&&existing.State!="Installed"&&existing.State!="Unmanaged")throw new IOException("Previous synchronization awaits recovery");
            // Null records that no entry existed; otherwise the hash of the encoded entry is the
            // snapshot checked in the second phase.
            observedExisting=existing==null?null:Wire.Hash(Wire.Encode(existing));
        }
        PreparationRequired?.Invoke(manifest);
        await content.PrepareAsync(manifest,SafePaths.Resolve(root,manifest.Root),ct).ConfigureAwait(false);
        // Held to the end of the method, covering the recheck, staging and queue write.
        using var final=new SynchronizationGate(stateRoot);
        ct.ThrowIfCancellationRequested();
        if(!authorized())throw new UnauthorizedAccessException("Membership expired; validated cache retained");
        var queue=ReadQueue();
        var currentExisting=Find(queue,root,manifest.Id);
        // Any change to the entry between phases, including its appearing or disappearing, fails
        // the call instead of overwriting it.
        if((currentExisting==null?null:Wire.Hash(Wire.Encode(currentExisting)))!=observedExisting)throw new IOException("Synchronization changed during download; retry with current state");
        // The limit applies only when adding an entry; replacing one keeps the count unchanged.
        if(currentExisting==null&&queue.Items.Count>=ContentDependencyPlan.MaximumPackages)throw new IOException("Synchronization queue limit reached");
        var work=SafePaths.Resolve(root,".GALREDOR/staging");var id=Wire.RandomId();
        using(NativeFiles.PinOrCreateAncestors(work))
            new PackageStaging(stateRoot,work).Stage(id,manifest,content.OpenPrepared);
        if(currentExisting!=null) queue.Items.Remove(currentExisting);
        // The new Prepared entry replaces any previous one for the same root and package id, so
        // re-preparing an Installed or Unmanaged package queues it again.
        queue.Items.Add(new PendingLivery{TargetRoot=root,WorkRoot=work,Operation=id,Manifest=document});state.Write("sync.state",queue);}
        finally{gate.Release();}
    }
    /// <summary>
    /// Returns how many entries reached Installed or Unmanaged: 0 if unauthorized at the start, or
    /// the count so far if authorization lapses mid-run, leaving the rest for the next call.
    /// </summary>
    public async Task<int> ApplyPendingAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);try{using var locked=new SynchronizationGate(stateRoot);if(!authorized())return 0;var queue=ReadQueue();int count=0;
        foreach(var pending in queue.Items.Where(i=>i.State!="Installed"&&i.State!="Unmanaged"))
        {
            ct.ThrowIfCancellationRequested();if(!authorized())return count;var manifest=ContentClient.ValidateLivery(pending.Manifest,config);ValidateTargetBeforeApply?.Invoke(pending.TargetRoot);if(pending.WorkRoot!=SafePaths.Resolve(pending.TargetRoot,".GALREDOR/staging"))throw new IOException("Invalid queued work path");
            var transaction=new FileTransactions(stateRoot,pending.WorkRoot,game);
            // Recovers any interrupted install and removal, removes the installed directory only
            // if recorded evidence points at an existing directory, then marks the entry
            // Unmanaged.
            if(pending.State=="RemovalRequested"){transaction.Recover(pending.TargetRoot,manifest.Id);var removal=new OwnedRemoval(stateRoot,SafePaths.Resolve(pending.WorkRoot,"removals"),game);removal.Recover(pending.TargetRoot,manifest.Id);var existing=state.Read<PackageEvidence>(PackageStaging.Key(pending.TargetRoot,manifest.Id)+".package");if(existing!=null&&System.IO.Directory.Exists(existing.TargetPath))removal.Remove(pending.TargetRoot,existing,true);pending.State="Unmanaged";state.Write("sync.state",queue);count++;continue;}
            if(pending.State=="Applying")
            {
                var journal=state.Read<FileJournal>(PackageStaging.Key(pending.TargetRoot,manifest.Id)+".files");
                // A committed journal with this Operation means the install finished but the queue
                // write did not, so the entry becomes Installed without reinstalling.
                if(journal?.Operation==pending.Operation&&journal.Phase=="Committed"){pending.State="Installed";state.Write("sync.state",queue);count++;continue;}
                transaction.Recover(pending.TargetRoot,manifest.Id);
            }
            // Applying is persisted before Install, so a crash during install leaves the entry in
            // Applying for recovery next time; an exception stops the loop with later entries
            // untouched.
            pending.State="Applying";state.Write("sync.state",queue);transaction.Install(pending.TargetRoot,pending.Operation,manifest);
            pending.State="Installed";state.Write("sync.state",queue);count++;
        }
        return count;}finally{gate.Release();}
    }
    public async Task RequestDisableAsync(string targetRoot,CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);try{using var locked=new SynchronizationGate(stateRoot);if(!authorized())throw new UnauthorizedAccessException();
        // Marks every entry for the normalized root that is not Unmanaged, including Prepared and
        // Installed ones; the queue is written even when nothing matched.
        var queue=ReadQueue();foreach(var pending in queue.Items.Where(i=>i.TargetRoot.Equals(ModOverlayTransactions.NormalizeRoot(targetRoot),StringComparison.OrdinalIgnoreCase)&&i.State!="Unmanaged"))pending.State="RemovalRequested";state.Write("sync.state",queue);}
        finally{gate.Release();}
    }
    public async Task CancelDisableAsync(string targetRoot,CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);try{using var locked=new SynchronizationGate(stateRoot);if(!authorized())throw new UnauthorizedAccessException();
        var queue=ReadQueue();
        foreach(var pending in queue.Items.Where(i=>i.TargetRoot.Equals(ModOverlayTransactions.NormalizeRoot(targetRoot),StringComparison.OrdinalIgnoreCase)&&i.State=="RemovalRequested"))
        {
            var manifest=ContentClient.ValidateLivery(pending.Manifest,config);
            var key=PackageStaging.Key(pending.TargetRoot,manifest.Id);
            var journal=state.Read<RemovalJournal>(key+".removal");
            // A removal left in any phase other than Completed or RolledBack is recovered before
            // the entry's state is decided.
            if(journal!=null && journal.Phase!="Completed" && journal.Phase!="RolledBack") new OwnedRemoval(stateRoot,SafePaths.Resolve(pending.WorkRoot,"removals"),game).Recover(pending.TargetRoot,manifest.Id);
            var evidence=state.Read<PackageEvidence>(key+".package");
            // Only package evidence with a non-empty Version restores Installed; a Prepared entry
            // that was never installed, for example, becomes Unmanaged.
            pending.State=evidence!=null&&evidence.Version!=""?"Installed":"Unmanaged";
        }
        state.Write("sync.state",queue);}
        finally{gate.Release();}
    }
    private SynchronizationState ReadQueue()
    {
        LiveryHandoffSafety.RequireLegacy(stateRoot);
        // A missing state file yields an empty queue, while a null item list or more than
        // MaximumPackages entries throws.
        var queue=state.Read<SynchronizationState>("sync.state")??new();if(queue.Items==null||queue.Items.Count>ContentDependencyPlan.MaximumPackages)throw new IOException("Invalid synchronization queue");return queue;
    }
    private PendingLivery? Find(SynchronizationState queue,string root,string id)
    {
        // Every entry's manifest is revalidated here, so one invalid entry makes any lookup throw.
        var matches=queue.Items.Where(p=>p.TargetRoot.Equals(root,StringComparison.OrdinalIgnoreCase)&&ContentClient.ValidateLivery(p.Manifest,config).Id==id).ToList();
        // Two entries with the same root and id throw rather than one being chosen.
        if(matches.Count>1)throw new IOException("Ambiguous synchronization queue");
        return matches.SingleOrDefault();
    }
    /// <summary>
    /// True only when evidence, target directory identity and each manifest file's size, identity
    /// and SHA-256 all agree; a missing or different file returns false.
    /// </summary>
    private bool MatchesInstalled(string root,ContentManifest manifest,CancellationToken ct)
    {
        var evidence=state.Read<PackageEvidence>(PackageStaging.Key(root,manifest.Id)+".package");
        var target=SafePaths.Resolve(root,manifest.Root);
        if(evidence==null||evidence.PackageId!=manifest.Id||evidence.Version!=manifest.Version||evidence.TargetPath!=target||evidence.Files.Count!=manifest.Files.Count||!Directory.Exists(target))return false;
        using var rootPin=NativeFiles.PinAncestors(target,false);
        using var pin=new DirectoryPin(target,false,false);if(pin.Identity!=evidence.RootIdentity)return false;
        foreach(var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var Recorded=evidence.Files.SingleOrDefault(f=>f.Path.Equals(file.Path,StringComparison.OrdinalIgnoreCase));if(Recorded==null)return false;
            var path=SafePaths.Resolve(target,file.Path);if(!File.Exists(path))return false;
            using var filePin=NativeFiles.PinAncestors(Path.GetDirectoryName(path),false);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
            // A file with more than one link or attribute bit 0x400 throws instead of returning
            // false, which aborts the whole preparation.
            var handleInfo=NativeFiles.Info(stream.SafeFileHandle);if(handleInfo.Links!=1||0!=(handleInfo.Attributes&0x400u))throw new IOException("Linked content preserved");if(stream.Length!=file.Size||NativeFiles.Identity(stream.SafeFileHandle)!=Recorded.Identity)return false;
            using var sha=SHA256.Create();var buffer=new byte[65536];int count;while((count=stream.Read(buffer,0,buffer.Length))>0){ct.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,count,null,0);}sha.TransformFinalBlock(Array.Empty<byte>(),0,0);
            // The digest is compared as hex without separators, ignoring case.
            if(!BitConverter.ToString(sha.Hash!).Replace("-","").Equals(file.Sha256,StringComparison.OrdinalIgnoreCase))return false;
        }
        return true;
    }
    /// <summary>
    /// Reads the state without the semaphore, a SynchronizationGate or ReadQueue's checks, counting
    /// entries that are neither Installed nor Unmanaged.
    /// </summary>
    public int PendingCount=>(state.Read<SynchronizationState>("sync.state")??new()).Items.Count(p=>p.State!="Installed"&&p.State!="Unmanaged");
}
