/*
 * Keeps one local profile's configuration backed up to a remote store, and restores or rolls it
 * back, with a crash-resumable state file for each owner, device and profile. Every public
 * operation takes one semaphore, and the ones that change state also hold a lock-file lease.
 * Cancellation and the allowed callback are rechecked after each remote call. A backup captures a
 * snapshot, turns it into a whole-profile document and per-area documents, queues them as pending
 * files, then uploads them in sequence once the profile's branch exists on the server. Restores
 * and undos write their request and phase to profile.state before each step, so RecoverRestore can
 * resume from any phase a stop left behind, and Run will not back up until that has been done.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
namespace GALREDOR.Backup;

public sealed class BackupCoordinator
{
    /// <summary>
    /// root is the per-identity subdirectory built by the constructor, not the root passed in.
    /// capture always receives the token, but a capture callback supplied to the constructor
    /// ignores it.
    /// </summary>
    readonly string root,owner,device,profile;readonly IBackupRemote remote;readonly Func<bool> allowed,dcsRunning;readonly Func<CancellationToken,ConfigurationSnapshot>capture;readonly Func<IReadOnlyList<BackupHardwareDevice>>hardware;readonly Func<DateTimeOffset>clock;
    public string ProfileId{get;}
    public BackupInventory? Inventory{get;private set;}
    public bool RecoveryRequired{get;private set;}
    public BackupProfileState State{get;private set;}
    /// <summary>
    /// A new ProtectedLocalState is built over the per-identity directory on each call, so nothing
    /// is cached between reads and writes.
    /// </summary>
    ProtectedLocalState Store()=>new ProtectedLocalState(root);
    /// <summary>
    /// gate lets one operation of this instance run at a time, so State, Inventory and the queue
    /// files are not changed by two operations at once.
    /// </summary>
    readonly SemaphoreSlim gate=new(1,1);public string Status{get;private set;}="Sicherung wird geprüft …";
    /// <summary>
    /// Run consults this both when trimming parts from the whole-profile document and when choosing
    /// which areas get entries of their own. By default every area is enabled.
    /// </summary>
    public Func<DcsSettingsArea,bool>AreaEnabled{get;set;}=_=>true;
    public BackupCoordinator(string root,string owner,string device,string profile,IBackupRemote remote,Func<bool> allowed,Func<bool>? running=null,Func<ConfigurationSnapshot>? capture=null,Func<DateTimeOffset>? clock=null,Func<IReadOnlyList<BackupHardwareDevice>>? hardware=null){
        // owner must be nonempty and contain only '0' to '9'. Subtracting '0' and casting to uint
        // makes any character below '0' wrap to a huge value, e.g. '/' gives 4294967295, so one
        // comparison rejects both ends of the range.
        if(string.IsNullOrEmpty(owner)||owner.Any(c=>(uint)(c-'0')>9)||!BackupFormat.Id(device))throw new ArgumentException("Invalid backup identity");
        this.profile=Path.GetFullPath(profile);
        // The id hashes a versioned prefix, the device and the first ancestor identity of the full
        // profile path, so the same folder on another device gets a different id.
        ProfileId=Wire.Hash(Encoding.UTF8.GetBytes("GALREDOR.Backup.Profile.v1\n"+device+"\n"+BackupFiles.AncestorIdentities(this.profile)[0]));
        // The state directory is named by a hash of owner, device and ProfileId, so each identity
        // keeps its own queue, state and lock file beneath the given root.
        this.root=Path.Combine(Path.GetFullPath(root),Wire.Hash(Encoding.UTF8.GetBytes(owner+"\n"+device+"\n"+ProfileId)));
        this.owner=owner;this.device=device;this.remote=remote;this.allowed=allowed;dcsRunning=running??Running;
        this.capture=ct=>capture!=null?capture():new ConfigurationCapture(null).ReadLive(this.profile,ct);
        this.clock=clock??(()=>DateTimeOffset.UtcNow);this.hardware=hardware??WindowsControllerInventory.Read;
        // Loads the persisted restore phase, undo id and confirmations. A missing file starts from
        // defaults.
        State=Store().Read<BackupProfileState>("profile.state")??new();
        }
    /// <summary>
    /// This is the default running check: it returns true when at least one process with the
    /// looked-up name exists, and the finally disposes each handle the lookup returned.
    /// </summary>
    static bool Running(){
        var p=Process.GetProcessesByName("DCS");
        try{return p.Length!=0;}finally{foreach(var x in p)x.Dispose();}
    }
    /// <summary>
    /// Called before and after each remote await, so a cancelled token or a withdrawn permission
    /// stops the operation before the awaited result is stored or acted on.
    /// </summary>
    void Access(CancellationToken ct){ct.ThrowIfCancellationRequested();if(!allowed())throw new UnauthorizedAccessException();}
    public async Task Refresh(CancellationToken ct){
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try{Access(ct);var revision=await remote.Inventory(ct).ConfigureAwait(false);Inventory=revision;Access(ct);}
        finally{gate.Release();}
    }
    public async Task<RestorePreview>PreviewRestore(BackupPoint point,ConfigurationRestore restore,IEnumerable<BackupCategory>categories,bool hardwareConfirmed,CancellationToken ct){
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try{Access(ct);var document=await remote.Download(point.Id,ct).ConfigureAwait(false);Access(ct);
            // The preview runs on the thread pool. The downloaded document is not kept by the
            // coordinator.
            return await Task.Run(()=>restore.Preview(profile,document,categories,hardwareConfirmed),ct).ConfigureAwait(false);}
        finally{gate.Release();}
    }
    public async Task<BackupDocument>LoadForRestore(string point,CancellationToken ct){
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try{Access(ct);var document=await remote.Download(point,ct).ConfigureAwait(false);Access(ct);return document;}
        finally{gate.Release();}
    }
    public Task Restore(BackupPoint point,RestorePreview preview,ConfigurationRestore restore,CancellationToken ct)=>RestoreSelected([point],preview,restore,ct);
    public async Task RestoreComposite(RestorePreview preview,ConfigurationRestore restore,CancellationToken ct){
        // A composite restore accepts one to seven source points; any other count throws before
        // the gate is taken.
        if(preview.SourcePoints.Count==0||preview.SourcePoints.Count>7)throw new InvalidDataException("Missing selected restore points");
        await RestoreSelected(preview.SourcePoints,preview,restore,ct).ConfigureAwait(false);
    }
    async Task RestoreSelected(IEnumerable<BackupPoint>points,RestorePreview preview,ConfigurationRestore restore,CancellationToken ct){
        await gate.WaitAsync(ct).ConfigureAwait(false);
        IDisposable?lease=null;
        try{
            // The lease is taken inside the try, so the gate is still released if opening the lock
            // file throws.
            lease=Lease();
            Access(ct);if(preview.Profile!=profile)throw new InvalidDataException("Restore preview belongs to another profile");
            var revision=await remote.Inventory(ct).ConfigureAwait(false);Inventory=revision;Access(ct);
            var chosen=points.ToArray();
            // Each chosen point must still appear in the fresh inventory with the same id, content
            // hash, device, profile and area. Any mismatch aborts before anything is written
            // locally.
            foreach(var source in chosen)if(!Inventory.Points.Any(p=>p.Id==source.Id&&p.ContentHash==source.ContentHash&&p.Device==source.Device&&p.Profile==source.Profile&&p.Area==source.Area))throw new IOException("Selected restore point is no longer available");
            // With several sources, the request names the one of highest revision; revisions 4, 9
            // and 7 pick the point with 9.
            var point=chosen.OrderByDescending(p=>p.Revision).First();
            var request=new BackupRestoreRequest{Operation=Wire.RandomId(),Profile=ProfileId,Point=point.Id,Revision=Inventory.Revision};
            // The request is saved before the phase becomes Requested. If the process stops before
            // a ticket is stored, RecoverRestore can resend the same request with its operation
            // id.
            Store().Write("restore-request.state",request);
            State.RestorePhase="Requested";Store().Write("profile.state",State);
            Status="Wiederherstellung wird vorbereitet …";
            var ticket=await remote.StartRestore(request,ct).ConfigureAwait(false);Access(ct);
            // The ticket is persisted before Apply. A stop during Apply leaves phase Applying with
            // a ticket, which blocks Run and lets RecoverRestore finish the restore.
            State.FinishingRestore=ticket;State.RestorePhase="Applying";Store().Write("profile.state",State);
            // If Apply fails, the status asks for a rollback and the exception propagates, while
            // State stays at Applying with its ticket.
            try{
                Status="Konfiguration wird wiederhergestellt …";
                // Apply's result becomes the undo id, and UndoDay records the day from the
                // coordinator clock.
                State.Undo=await Task.Run(()=>restore.Apply(preview,ticket),ct).ConfigureAwait(false);
                State.UndoDay=BackupRetention.Day(clock());
                State.RestorePhase="Applied";Store().Write("profile.state",State);
            }catch{Status="Wiederherstellung unterbrochen. Rücknahme wird benötigt.";throw;}
            Status="Serverbestätigung der Wiederherstellung ausstehend …";await remote.FinishRestore(ticket,ct).ConfigureAwait(false);Access(ct);
            // Clearing Fingerprint makes the next Run treat the restored profile as changed,
            // because a whole-profile entry is queued only when its fingerprint differs from this
            // field.
            State.FinishingRestore=null;State.Fingerprint="";Store().Write("profile.state",State);RecoveryRequired=false;Status="Wiederherstellung abgeschlossen.";
        }finally{lease?.Dispose();gate.Release();}
    }
    public async Task RecoverRestore(ConfigurationRestore restore,CancellationToken ct){
        await gate.WaitAsync(ct).ConfigureAwait(false);
        IDisposable? lease=null;
        try{
            lease=Lease();
            // Reloads State from disk and drops in-memory changes, so recovery starts from what
            // was last persisted.
            State=Store().Read<BackupProfileState>("profile.state")??new();
            Access(ct);var ticket=State.FinishingRestore;if(ticket==null){
                var request=Store().Read<BackupRestoreRequest>("restore-request.state");
                // With neither a ticket nor a stored request, no restore was started, and the
                // method returns without changes.
                if(request==null)return;
                // The stored request is sent again unchanged, so it keeps its operation id.
                ticket=await remote.StartRestore(request,ct).ConfigureAwait(false);Access(ct);
                State.FinishingRestore=ticket;State.RestorePhase="Applying";Store().Write("profile.state",State);
            }
            // An interrupted undo is rerun from the stored undo id before the journal is checked.
            if(State.RestorePhase=="UndoApplying"){
                if(State.Undo=="")throw new InvalidDataException("Missing undo operation");
                await Task.Run(()=>restore.Undo(State.Undo),ct).ConfigureAwait(false);
                State.RestorePhase="RolledBack";State.Undo="";Store().Write("profile.state",State);
            }
            // If the restore journal still lists the ticket's operation as pending, Recover
            // completes it. SingleOrDefault throws if more than one pending entry has that
            // operation.
            if(restore.Pending().SingleOrDefault(j=>j.Operation==ticket.Operation)!=null)await Task.Run(()=>restore.Recover(ticket.Operation),ct).ConfigureAwait(false);
            var latest=restore.Latest(profile);
            // The outcome is read from the latest operation for the profile. If that is the
            // ticket's, the restore counts as applied and becomes the undo target, dated from its
            // CreatedUtc; otherwise the profile counts as rolled back.
            State.RestorePhase=latest?.Operation==ticket.Operation?"Applied":"RolledBack";
            if(State.RestorePhase=="Applied"){State.Undo=latest!.Operation;State.UndoDay=BackupRetention.Day(DateTimeOffset.FromUnixTimeSeconds(latest.CreatedUtc));}
            Store().Write("profile.state",State);
            await remote.FinishRestore(ticket,ct).ConfigureAwait(false);Access(ct);
            State.FinishingRestore=null;State.Fingerprint="";Store().Write("profile.state",State);Status=State.RestorePhase=="Applied"?"Wiederherstellung abgeschlossen.":"Wiederherstellung zurückgenommen.";
        }finally{lease?.Dispose();gate.Release();}
    }
    public async Task Undo(ConfigurationRestore restore,CancellationToken ct){
        await gate.WaitAsync(ct).ConfigureAwait(false);
        IDisposable? lease=null;
        try{
            lease=Lease();
            // Undo needs the undo id left by a completed restore or recovery.
            Access(ct);if(State.Undo=="")throw new IOException("No undo operation");
            var revision=await remote.Inventory(ct).ConfigureAwait(false);Inventory=revision;Access(ct);
            // The server needs a point to fence the undo against: the first point of this profile,
            // else any point, else the undo is refused.
            var point=Inventory.Points.FirstOrDefault(p=>p.Profile==ProfileId)??Inventory.Points.FirstOrDefault()??throw new IOException("Server history required for undo fence");
            var request=new BackupRestoreRequest{Operation=Wire.RandomId(),Profile=ProfileId,Point=point.Id,Revision=Inventory.Revision};
            Store().Write("restore-request.state",request);
            State.RestorePhase="Requested";Store().Write("profile.state",State);
            var ticket=await remote.StartRestore(request,ct).ConfigureAwait(false);Access(ct);
            // UndoApplying is persisted with the ticket before undoing, so RecoverRestore reruns
            // the undo after a stop.
            State.FinishingRestore=ticket;State.RestorePhase="UndoApplying";Store().Write("profile.state",State);
            await Task.Run(()=>restore.Undo(State.Undo),ct).ConfigureAwait(false);
            State.RestorePhase="RolledBack";State.Undo="";Store().Write("profile.state",State);
            await remote.FinishRestore(ticket,ct).ConfigureAwait(false);Access(ct);
            State.FinishingRestore=null;State.Fingerprint="";Store().Write("profile.state",State);Status="Vorherige Konfiguration wiederhergestellt.";
        }finally{lease?.Dispose();gate.Release();}
    }
    /// <summary>
    /// The timed backup of the selected profile. The caller's binding must still be this
    /// coordinator's: the same transport and a lease of the same owner and device that grants
    /// backups. A default time means the coordinator's clock.
    /// </summary>
    public async Task Push(CancellationToken ct,DateTimeOffset now,DeviceLease lease,DeviceClient session,IBackupRemote transport,Func<bool>otherProfileBusy){
        // The session lease is checked at the real current time, not at now or the coordinator
        // clock.
        var current=session.CurrentLease(DateTimeOffset.UtcNow,false);
        // The push is refused unless the transport is this exact remote instance, both leases name
        // this owner and device, and the current lease grants backup recovery.
        if(!ReferenceEquals(transport,remote)||lease is null||lease.Subject!=owner||lease.DeviceId!=device||current is null||current.Subject!=owner||current.DeviceId!=device||!Features.Allows(current,Features.BackupRecovery))throw new UnauthorizedAccessException();
        // A content operation on another registered profile may be rewriting files there; the push
        // waits and is retried.
        if(otherProfileBusy())throw new LocalOperationBusyException();
        // A push always requests both whole-profile and per-area capture.
        await Run(ct,true,true,now==default?clock():now).ConfigureAwait(false);
    }
    /// <summary>
    /// backup captures the whole profile, settings captures each enabled area on its own; entries
    /// already queued are uploaded either way.
    /// </summary>
    public Task RunAreas(CancellationToken ct,bool backup,bool settings)=>Run(ct,backup,settings,clock());
    async Task Run(CancellationToken ct,bool backup,bool settings,DateTimeOffset now){
        await gate.WaitAsync(ct).ConfigureAwait(false);
        IDisposable?lease=null;
        try{
            lease=Lease();Access(ct);
            // A restore in flight is finished or recovered first; a backup now would save a
            // half-restored profile.
            if(State.FinishingRestore!=null||State.RestorePhase is "Requested" or "Applying" or "UndoApplying"){RecoveryRequired=true;Status="Unterbrochene Wiederherstellung muss zuerst geprüft werden.";return;}
            // SingleOrDefault throws if the server lists two branches for this device and profile.
            Inventory=await remote.Inventory(ct).ConfigureAwait(false);Access(ct);
            var branch=Inventory.Branches.SingleOrDefault(b=>b.Device==device&&b.Profile==ProfileId);
            // While the process runs, only the status changes: capture is skipped, but queued
            // entries still upload below.
            if((backup||settings)&&dcsRunning())Status="DCS läuft. Die Sicherung wartet, bis DCS beendet ist.";
            else if(backup||settings){
                var snapshot=await Task.Run(()=>capture(ct),ct).ConfigureAwait(false);Access(ct);
                var history=Inventory.Points.Count>0;
                // The first backup of an account has nothing on the server to protect, so its
                // branch is opened at once; a new profile or device beside existing history waits
                // for a restore decision.
                if(branch==null&&!history){branch=await remote.CreateBranch(new BackupBranchRequest{Profile=ProfileId,Revision=Inventory.Revision,KeepLocal=true},ct).ConfigureAwait(false);Access(ct);}
                // A reference quality is built only when the branch carries reference coverage
                // with a well-formed reference id; otherwise the policy sees none.
                var reference=branch?.ReferenceCoverage is{}covered&&BackupFormat.Id(branch.Reference)?new ConfigurationQuality(branch.Reference,covered.Files,covered.Contexts,covered.Commands,covered.Controllers,covered.Complete,true,covered.Settings):null;
                // The policy receives the snapshot quality, the reference, whether no branch
                // exists yet, whether the branch is settled (no pending restore and a nonempty
                // epoch), and whether the server holds any history.
                var admission=BackupSafetyPolicy.Evaluate(ConfigurationQuality.From(snapshot),reference,true,branch==null,branch is{RestorePending:false}&&branch.Epoch!="",history);
                RecoveryRequired=admission==BackupAdmission.RecoveryRequired;
                // Admissions not listed here keep the previous status.
                Status=admission switch{
                    BackupAdmission.RecoveryRequired=>"Sicherung pausiert. Bitte zuerst einen vorhandenen Sicherungsstand prüfen oder wiederherstellen.",
                    BackupAdmission.CoverageIncomplete=>"Sicherung unvollständig. Einige Einstellungen konnten nicht erfasst werden.",
                    BackupAdmission.NoPersonalConfiguration=>"Noch keine persönliche Konfiguration zum Sichern.",
                    _=>Status};
                if(!RecoveryRequired){
                    // Labels are filtered and capped before they enter the document and therefore
                    // its fingerprint.
                    var document=Document(snapshot,now);document.ProfileLabel=DisplayLabel(Path.GetFileName(profile));document.DeviceLabel=DisplayLabel(Environment.MachineName);document.Controllers=hardware().ToList();
                    // Parts of an area switched off stay out of the whole-profile point too.
                    document.Parts.RemoveAll(p=>!AreaEnabled(DcsSettingsAreas.Area(p)));
                    BackupFormat.Validate(document);
                    var day=BackupRetention.Day(DateTimeOffset.FromUnixTimeSeconds(document.CapturedUtc));
                    // New entries continue from the highest queued sequence, or 0 when the queue
                    // is empty; queued 3 and 5 make the next entries 6, 7 and so on.
                    var queued=Queue();var sequence=queued.Select(q=>q.Entry.Sequence).DefaultIfEmpty(0).Max();
                    var fingerprint=Fingerprint(document);
                    // A whole-profile entry is added only for a backup run that the policy sends
                    // to server validation. Its fingerprint must differ from the last confirmed
                    // one, and no queued whole-profile entry may already carry it.
                    if(backup&&admission==BackupAdmission.RequiresServerValidation&&fingerprint!=State.Fingerprint&&!queued.Any(q=>q.Entry.Document.Area==null&&q.Entry.Fingerprint==fingerprint))
                        Enqueue(document,fingerprint,day,++sequence);
                    // All area entries of one pass share this capture id, which also goes into
                    // their file names, so later passes on the same day get different files.
                    var captureId=Wire.RandomId();
                    // Distinct collapses enum names that share a value, so no area is queued
                    // twice.
                    if(settings)foreach(var area in Enum.GetValues<DcsSettingsArea>().Distinct().Where(AreaEnabled)){
                        var selected=DcsSettingsAreas.Select(document,area);selected.CaptureId=captureId;
                        var coverage=BackupFormat.Validate(selected);
                        var state=State.Areas.TryGetValue(area,out var known)?known:new BackupAreaState();
                        var areaFingerprint=AreaFingerprint(selected);
                        // An empty or incomplete area is not sent; one that would fall below its
                        // reference on the server waits for review instead.
                        if(selected.Parts.Count==0||!coverage.Complete||areaFingerprint==state.Fingerprint||queued.Any(q=>q.Entry.Document.Area==area&&q.Entry.Fingerprint==areaFingerprint))continue;
                        // If the branch holds a reference for this area and the new coverage is
                        // declined against it, the area is marked for review and nothing is queued
                        // for it.
                        if(branch!=null&&branch.AreaCoverage.TryGetValue(area,out var areaReference)&&BackupFormat.Declined(coverage,areaReference)){state.ReviewRequired=true;State.Areas[area]=state;continue;}
                        Enqueue(selected,areaFingerprint,day,++sequence);
                    }
                    // Saves review flags even when no entry was queued.
                    Store().Write("profile.state",State);
                }
            }
            // Uploads need the profile's branch on the server; until one exists the queue waits.
            var uploaded=false;
            // The queue is re-read, so both new and older entries upload in sequence order.
            foreach(var(name,entry)in Queue().OrderBy(q=>q.Entry.Sequence)){
                if(branch==null)break;
                Access(ct);
                // Entries that fail the scope or format checks are skipped and left on disk.
                try{ValidateEntry(entry,name);}catch(InvalidDataException){continue;}
                // A stored request is reused while it still fits the branch, so a retried upload
                // keeps its operation id.
                if(entry.Request is not{}request||request.Lineage!=branch.Lineage||request.Epoch!=branch.Epoch||request.Revision!=Inventory.Revision){
                    // A new request, with a new operation id, is written into the entry before the
                    // upload, so a retry after a failed upload reuses it.
                    request=Request(entry.Document,branch,Inventory.Revision,false);entry.Request=request;Store().Write(name,entry);}
                Status="Sicherung wird hochgeladen …";
                var point=await remote.Upload(request,entry.Document,ct).ConfigureAwait(false);Access(ct);
                // Area entries confirm only their area's state; whole-profile entries confirm the
                // profile's fingerprint, point and day.
                if(entry.Document.Area is DcsSettingsArea area)State.Areas[area]=new BackupAreaState{ConfirmedUtc=point.CommittedUtc,Fingerprint=entry.Fingerprint,Point=point.Id};
                else{State.ConfirmedUtc=point.CommittedUtc;State.Fingerprint=entry.Fingerprint;State.Point=point.Id;State.ConfirmedDay=point.Day;}
                // State is written before the file is deleted, so a stop between the two leaves
                // the entry queued instead of losing the confirmation.
                Store().Write("profile.state",State);DeleteQueue(name);uploaded=true;
                // A commit can change the revision and the branch, so both are refreshed; the next
                // entry's stored request is rebuilt if the revision moved.
                Inventory=await remote.Inventory(ct).ConfigureAwait(false);Access(ct);
                branch=Inventory.Branches.SingleOrDefault(b=>b.Device==device&&b.Profile==ProfileId);
            }
            if(uploaded&&!RecoveryRequired)Status="Konfiguration gesichert.";
        }finally{lease?.Dispose();gate.Release();}
    }
    /// <summary>
    /// The composite preview the client shows before a restore; hardware and installed add-ons are
    /// read from this machine.
    /// </summary>
    public async Task<RestorePreview>PreviewComposite(BackupAreaSource[]sources,ConfigurationRestore restore,string profile,string[]installations,bool vr,CancellationToken ct){
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try{Access(ct);if(Path.GetFullPath(profile)!=this.profile)throw new InvalidDataException("Restore preview belongs to another profile");
            // The hardware reader is passed as a delegate and runs only if PreviewAttached calls
            // it.
            return await Task.Run(()=>restore.PreviewAttached(this.profile,sources,()=>WindowsAttachedHardware.Read(installations,vr)),ct).ConfigureAwait(false);}
        finally{gate.Release();}
    }
    void Enqueue(BackupDocument document,string fingerprint,string day,long sequence){
        RequireSpace(document);
        // The file name comes from day, area and capture id, so a new entry with the same name
        // replaces the earlier file.
        Store().Write(PendingName(day,document.Area,document.CaptureId),new BackupQueueEntry{Owner=owner,Device=device,Profile=ProfileId,Day=day,Fingerprint=fingerprint,Sequence=sequence,Document=document});
    }
    /// <summary>
    /// Entries that cannot be read are left in place for the retention pass to judge.
    /// </summary>
    List<(string Name,BackupQueueEntry Entry)>Queue(){
        var result=new List<(string,BackupQueueEntry)>();var store=Store();
        foreach(var path in Directory.EnumerateFiles(root,"*.pending")){
            var name=Path.GetFileName(path);
            // Exceptions other than these two propagate to the caller.
            try{if(store.Read<BackupQueueEntry>(name)is{}entry)result.Add((name,entry));}
            catch(Exception error)when(error is InvalidDataException or System.Security.Cryptography.CryptographicException){}
        }
        return result;
    }
    static BackupDocument Document(ConfigurationSnapshot snapshot,DateTimeOffset now)=>new(){CapturedUtc=now.ToUnixTimeSeconds(),
        Parts=snapshot.Parts.Select(p=>new BackupPayload{Path=p.RelativePath,Category=p.Category,RestoreClass=p.RestoreClass,Adapter=p.Adapter,Hash=p.Sha256,Content=p.CopyContent()}).ToList(),
        Issues=snapshot.Issues.Select(i=>new BackupCoverageIssue{Path=i.RelativePath,Code=i.Code,Category=i.Category}).ToList(),MissingAdapters=snapshot.MissingAdapters.ToList()};
    /// <summary>
    /// The fingerprint covers labels, part metadata with content hashes, issues, missing adapters,
    /// and controllers sorted by Instance. CapturedUtc is left out, so an unchanged profile
    /// captured later yields the same value.
    /// </summary>
    static string Fingerprint(BackupDocument document)=>Wire.Hash(Wire.Encode(new{document.Adapter,document.ProfileLabel,document.DeviceLabel,Parts=document.Parts.Select(p=>new{p.Path,p.Category,p.RestoreClass,p.Adapter,p.Hash}),document.Issues,document.MissingAdapters,Controllers=document.Controllers.OrderBy(c=>c.Instance,StringComparer.Ordinal)}));
    static BackupUploadRequest Request(BackupDocument document,BackupBranch branch,long revision,bool confirm){
        // Chunk hashes cover 262144-byte slices; 600000 bytes give (600000+262143)/262144 = 3
        // chunks of 262144, 262144 and 75712 bytes, and a zero-length encoding gives none.
        var bytes=Wire.Encode(document);return new(){Operation=Wire.RandomId(),Profile=branch.Profile,Lineage=branch.Lineage,Epoch=branch.Epoch,Revision=revision,Hash=Wire.Hash(bytes),Bytes=bytes.LongLength,ConfirmDecline=confirm,
        Chunks=Enumerable.Range(0,(bytes.Length+262144-1)/262144).Select(i=>Wire.Hash(bytes.Skip(i*262144).Take(262144).ToArray())).ToList()};
    }
    /// <summary>
    /// Without a capture id, the name depends only on day and area. A whole-profile entry uses the
    /// day alone, so there is one such file per day.
    /// </summary>
    internal static string PendingName(string day,DcsSettingsArea? area)=>area==null?QueueName(day):Wire.Hash(Encoding.UTF8.GetBytes("area/"+area+"/day/"+day))+".pending";
    internal static string PendingName(string day,DcsSettingsArea? area,string? capture)=>capture is null?PendingName(day,area):Wire.Hash(Encoding.UTF8.GetBytes("capture/"+capture+"/area/"+area))+".pending";
    /// <summary>
    /// Parts are sorted ordinally by path. Category, restore class, labels and controllers are left
    /// out, so only area content and coverage decide a change.
    /// </summary>
    static string AreaFingerprint(BackupDocument document)=>Wire.Hash(Wire.Encode(new{document.Area,
        Parts=document.Parts.OrderBy(p=>p.Path,StringComparer.Ordinal).Select(p=>new{p.Path,p.Adapter,p.Hash}),document.Issues,document.MissingAdapters}));
    static string QueueName(string day)=>Wire.Hash(Encoding.UTF8.GetBytes("day/"+day))+".pending";
    /// <summary>
    /// Drops control characters, '@', '/', '\' and ':', then keeps at most 128 of the remaining
    /// characters.
    /// </summary>
    static string DisplayLabel(string value)=>new string(value.Where(c=>!char.IsControl(c)&&c!='@'&&c!='/'&&c!='\\'&&c!=':').Take(128).ToArray());
    void ValidateEntry(BackupQueueEntry entry,string name){
        // The name and fingerprint are recomputed from the entry's contents, so a renamed or
        // altered file, or one of another identity, fails here.
        if(entry.Owner!=owner||entry.Device!=device||entry.Profile!=ProfileId||
            PendingName(entry.Day,entry.Document.Area,entry.Document.CaptureId)!=name||
            (entry.Document.Area!=null?AreaFingerprint(entry.Document):Fingerprint(entry.Document))!=entry.Fingerprint)throw new InvalidDataException("Queued backup scope differs");
        BackupFormat.Validate(entry.Document);
    }
    void DeleteQueue(string name){
        // The root's ancestors stay pinned while the file is opened with the evidence
        // LocalFileLedger holds for its name, and the file is deleted through that pin.
        using var root=NativeFiles.PinAncestors(this.root,false);
        using var file=new OwnedFilePin(Path.Combine(this.root,name),new LocalFileLedger(this.root).EvidenceFor(name));
        file.Delete();
    }
    IDisposable Lease(){
        // On first use the lock file is created, holding a default state.
        if(!File.Exists(Path.Combine(root,"coordinator.lock")))Store().Write("coordinator.lock",new BackupProfileState());
        return BackupFiles.Read(Path.Combine(root,"coordinator.lock"),true,false);
    }
    void RequireSpace(BackupDocument document){
        var size=Wire.Encode(document).Length;var used=Directory.EnumerateFiles(root).Sum(p=>new FileInfo(p).Length);
        // A document may encode to at most 192 MiB. Files in the directory plus twice its size
        // must stay within 512 MiB, and free disk must exceed 64 MiB plus twice its size; for 100
        // MiB with 300 MiB used, 500 MiB passes and 264 MiB must be free.
        if(size>192L*1024*1024||used+size*2>512L*1024*1024||new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace<64L*1024*1024+size*2)throw new IOException("Local backup queue quota reached; existing evidence preserved");
    }
}
