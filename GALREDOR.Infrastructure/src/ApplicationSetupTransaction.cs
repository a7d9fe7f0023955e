/*
 * Runs a setup transaction for a client app and its helper. It validates a fixed app/helper
 * manifest pair, stages both payloads, installs the helper and then the app through file
 * transactions, and waits for a health acknowledgement that carries a random nonce. The record in
 * setup-state moves through named phases and is saved before each step, so Recover can roll back
 * an interrupted run against the baselines captured before staging. Baseline and Hold pin
 * directories and files through OverlayPins and compare them with stored PackageEvidence. A second
 * group exports, clones, opens and removes a standalone copy of the helper runtime, bound to the
 * installation, the data directory and the completed setup generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// Publishes a complete client pair after data is ready, keeping the prior helper until the new app is healthy.
public static class ApplicationSetupTransaction
{
    /// <summary>
    /// File name of the setup transaction record inside the installation's setup-state directory;
    /// Read and Save both use it.
    /// </summary>
    const string Record = "setup.state";
    /// <summary>
    /// Fails while an uninstall is in progress, or while a setup record exists in any phase other
    /// than Completed or RolledBack. A missing record counts as stable.
    /// </summary>
    public static void RequireStable(string installation) { OPSUninstall.RequireNotRemoving(installation); RequireSetupStable(installation); }
    /// <summary>
    /// Read also checks the schema, the phase names and the installation binding, so a corrupt or
    /// foreign record throws here instead of passing as stable.
    /// </summary>
    static void RequireSetupStable(string installation) { using var pins=new OverlayPins(); if(Read(installation,pins) is {Phase:not("Completed" or "RolledBack")}) throw new IOException("Interrupted app/helper installation requires setup recovery"); }
    /// Discovery needs read access; rollback authority belongs only to the guarded install path.
    public static bool InspectCandidate(string installation,string data,ContentManifest app,ContentManifest helper)
    {
        // Normalizing first means the lease, the removal lookup and every state path below use the
        // same root string.
        installation=ModOverlayTransactions.NormalizeRoot(installation); ValidateManifests(app,helper);
        using var owner=ApplicationInstallationLease.Acquire(installation,data); using var pins=new OverlayPins();
        // RemovalForSetup yields a completed-removal state or null; Baseline uses it to accept an
        // empty directory left by uninstall as an owned starting point.
        owner.RequireCurrentDataFormat(); var removal=OPSUninstall.RemovalForSetup(installation); ContentManagement.RequireNoPendingForApplicationChange(data);
        // True tells the caller that an interrupted setup must go through Recover first; candidate
        // checks are skipped in that case.
        var state=Read(installation,pins); if(state!=null&&state.Phase is not("Completed"or"RolledBack")) return true;
        // A prepared app update in any phase other than Healthy or RolledBack blocks setup,
        // because both would write the same app state root.
        var pending=ReadOnlyFilePin.ReadOwned<UpdateState>(AppState(installation),"app-update.state",pins); if(pending is {Phase:not("Healthy"or"RolledBack")}) throw new IOException("Pending app update must finish before setup");
        // Only the app baseline is kept for the version check; the helper call is made so that its
        // ownership checks still throw on a foreign or changed directory.
        var previousApp=Baseline(installation,AppState(installation),app,pins,removal); Baseline(installation,HelperState(installation),helper,pins,removal);
        RequirePreviousVersion(previousApp,app);return false;
    }
    /// <summary>
    /// A null or empty previous app means a fresh or post-removal install, so no transition rules
    /// apply.
    /// </summary>
    static void RequirePreviousVersion(PackageEvidence? previousApp,ContentManifest app)
    {
        if(previousApp is null||previousApp.Files.Count==0)return;ApplicationStartupProbe.RequireEvidence(previousApp);
        // The installed app must carry exactly one setup marker whose size and hash equal the
        // marker bytes. Without it, the older client cannot take part in this setup recovery
        // protocol.
        if(previousApp.Files.Count(f=>f.Path=="GALREDOR.setup"&&f.Size==ApplicationContract.SetupMarkerBytes.Length&&f.Hash==Wire.Hash(ApplicationContract.SetupMarkerBytes))!=1)throw new IOException("Previous app needs an explicit transition to the setup recovery protocol");
        // Exactly one installed file must match the data format contract; zero or several means
        // the data format needs a migration step outside setup.
        if(previousApp.Files.Count(f=>ApplicationContract.Matches(f.Path,f.Size,f.Hash))!=1)throw new IOException("Setup needs an explicit data format migration");
        // Equal versions pass, so a reinstall of the same version is allowed; for example, an
        // installed 2.3 with a new 2.1 throws.
        if(Version.Parse(app.Version)<Version.Parse(previousApp.Version))throw new IOException("Setup cannot downgrade an installed application");
    }
    /// Stages both manifests, then installs the helper before the app.
    public static string Install(string installation,string data,ContentManifest app,ContentManifest helper,Func<ManifestFile,Stream> appSource,Func<ManifestFile,Stream> helperSource,IGameGuard? guard,Action<string>? checkpoint=null)=>Install(installation,data,app,helper,appSource,helperSource,guard,checkpoint,null);
    /// <summary>
    /// Must run with no interrupted setup and no pending app update. It returns the health nonce
    /// that the caller later hands to RequireProbe and ConfirmHealthy.
    /// </summary>
    public static string Install(string installation,string data,ContentManifest app,ContentManifest helper,Func<ManifestFile,Stream> appSource,Func<ManifestFile,Stream> helperSource,IGameGuard? guard,Action<string>? checkpoint,Action<int,int>? preparationProgress)
    {
        // The manifests are round-tripped through Wire encoding before validation, so every later
        // step works on the decoded instances.
        installation=ModOverlayTransactions.NormalizeRoot(installation);app=Wire.Decode<ContentManifest>(Wire.Encode(app));helper=Wire.Decode<ContentManifest>(Wire.Encode(helper));ValidateManifests(app,helper);
        // The lease is held for the whole method, which keeps Recover and ConfirmHealthy out until
        // staging and installation return.
        using var owner=ApplicationInstallationLease.Acquire(installation,data); owner.RequireCurrentDataFormat();
        var removal=OPSUninstall.RemovalForSetup(installation); ContentManagement.RequireNoPendingForApplicationChange(data); RequireSetupStable(installation);
        using var session=DiagnosticSession.TryOpen(data,"Unknown");
        // Without a completed removal, the running client must pass
        // ApplicationUpdater.RequireClientStart. After a removal there is no installed app to
        // check.
        if(removal==null)new ApplicationUpdater(AppState(installation),installation,AppWork(installation),guard,new Dictionary<string,PublicKey>()).RequireClientStart();
        // Reads the app update record directly through ProtectedLocalState and rejects any
        // prepared update that has not reached Healthy or RolledBack.
        var pending=new ProtectedLocalState(AppState(installation)).Read<UpdateState>("app-update.state"); if(pending is {Phase:not("Healthy"or"RolledBack")})throw new IOException("Finish or cancel the prepared app update before setup");
        // The pins are released once both baselines are captured. Staging later re-reads and
        // compares them through RequireBaseline instead of holding them open.
        PackageEvidence? before,helperBefore;ApplicationSetupState state;using(var pins=new OverlayPins()){before=Baseline(installation,AppState(installation),app,pins,removal);helperBefore=Baseline(installation,HelperState(installation),helper,pins,removal);RequirePreviousVersion(before,app);}
        // After a removal, Baseline builds empty evidence from the removal identities. Writing it
        // as the package record lets later Baseline calls, which have no removal state, find an
        // owned empty baseline.
        if(removal!=null){if(before!=null)new ProtectedLocalState(AppState(installation)).Write(PackageStaging.Key(installation,app.Id)+".package",before);if(helperBefore!=null)new ProtectedLocalState(HelperState(installation)).Write(PackageStaging.Key(installation,helper.Id)+".package",helperBefore);checkpoint?.Invoke("SetupRemovedBaseline");}
        // Runs before the new record overwrites the old one, so the nonce of a previously
        // Completed setup survives as the active generation if this run is later rolled back.
        PersistCompletedGeneration(installation);
        // Fresh random ids tie the file journals and stages to this run. RequireCommitted and
        // RollbackComponent use them to tell this run's work apart from other installs.
        state=new ApplicationSetupState{InstallationId=owner.InstallationId,App=app,Helper=helper,PreviousApp=before,PreviousHelper=helperBefore,AppOperation=Wire.RandomId(),HelperOperation=Wire.RandomId(),HealthNonce=Wire.RandomId()};
        // The record is saved before any bytes are staged, so an interruption during staging is
        // visible to Recover, which then takes its staging-only path.
        Save(installation,state);checkpoint?.Invoke("SetupPreparing");DiagnosticTrace.Write(DiagnosticWorkflow.Setup,DiagnosticAction.Plan);
        // Stage into isolated app/helper work roots, then install payload bytes into overlays.
        int total=app.Files.Count+helper.Files.Count;Action<int> prepared=done=>{try{preparationProgress?.Invoke(done,total);}catch(Exception){preparationProgress=null;}};prepared(0);
        // Each file entry is round-tripped again before the source callback sees it. Progress is
        // reported against the combined total of app and helper files.
        new PackageStaging(AppState(installation),AppWork(installation)).Stage(state.AppOperation,app,f=>appSource(Wire.Decode<ManifestFile>(Wire.Encode(f))),(done,_)=>prepared(done));
        // Helper progress is offset by the app file count. For example, with 10 app files and 4
        // helper files, helper file 3 reports 13 of 14.
        new PackageStaging(HelperState(installation),HelperWork(installation)).Stage(state.HelperOperation,helper,f=>helperSource(Wire.Decode<ManifestFile>(Wire.Encode(f))),(done,_)=>prepared(app.Files.Count+done));
        // Staging must not have changed the installed baselines; the phase moves to Prepared only
        // after both re-reads equal the evidence captured earlier.
        using(var pins=new OverlayPins()){RequireBaseline(installation,AppState(installation),app,before,pins);RequireBaseline(installation,HelperState(installation),helper,helperBefore,pins);state.Phase="Prepared";Save(installation,state);checkpoint?.Invoke("SetupPrepared");}
        // The phase is saved before the helper transaction, so a crash inside it leaves
        // InstallingHelper for Recover to roll back.
        state.Phase="InstallingHelper";Save(installation,state);checkpoint?.Invoke("SetupInstallingHelper");
        new FileTransactions(HelperState(installation),HelperWork(installation),guard,p=>checkpoint?.Invoke("SetupHelper:"+p)).Install(installation,state.HelperOperation,helper);
        state.Phase="InstallingApp";Save(installation,state);checkpoint?.Invoke("SetupInstallingApp");
        // The app is installed after the helper, the reverse of the rollback order used in
        // Recover.
        new FileTransactions(AppState(installation),AppWork(installation),guard,p=>checkpoint?.Invoke("SetupApp:"+p)).Install(installation,state.AppOperation,app);
        // Both components are re-read from their package records and must match the manifests file
        // by file before the record waits for health.
        checkpoint?.Invoke("SetupVerifyingFiles");using(var pins=new OverlayPins()){RequireInstalled(installation,AppState(installation),app,pins);RequireInstalled(installation,HelperState(installation),helper,pins);checkpoint?.Invoke("SetupFilesVerified");state.Phase="AwaitingHealth";Save(installation,state);}
        // The nonce is only returned here; the record stays in AwaitingHealth until ConfirmHealthy
        // receives the same value.
        checkpoint?.Invoke("SetupAwaitingHealth");DiagnosticTrace.Write(DiagnosticWorkflow.Setup,DiagnosticAction.Deliver);return state.HealthNonce;
    }
    /// Validates the newest helper and both committed operations before healthcheck.
    public static void RequireProbe(string installation,string nonce){using var pins=new OverlayPins();var state=Read(installation,pins)??throw new IOException("Missing setup probe request");if(state.Phase!="AwaitingHealth"||state.HealthNonce!=nonce)throw new IOException("Unexpected setup probe");VerifyPair(installation,state,pins);}
    /// <summary>
    /// Moves AwaitingHealth to Completed when the nonce, the installation id and the installed pair
    /// all still match this run.
    /// </summary>
    public static void ConfirmHealthy(string installation,string data,string nonce){
        // Normalizing is skipped here, so the installation string is used exactly as passed.
        using var owner=ApplicationInstallationLease.Acquire(installation,data);owner.RequireCurrentDataFormat();ApplicationSetupState state;
        // A mismatched nonce, a foreign installation id or any other phase throws without changing
        // the record.
        using(var pins=new OverlayPins()){state=Read(installation,pins)??throw new IOException("Missing setup health request");if(state.InstallationId!=owner.InstallationId||state.Phase!="AwaitingHealth"||state.HealthNonce!=nonce)throw new IOException("Setup health acknowledgement mismatch");}
        // Completed is saved before the generation is persisted, because
        // PersistCompletedGeneration re-reads the record and writes only when it already reads
        // Completed.
        using(var pins=new OverlayPins()){VerifyPair(installation,state,pins);state.Phase="Completed";Save(installation,state);PersistCompletedGeneration(installation);}using(var session=DiagnosticSession.TryOpen(data,"Unknown"))DiagnosticTrace.Write(DiagnosticWorkflow.Setup,DiagnosticAction.Complete);
    }
    /// <summary>
    /// Checks that the installed files match both manifests and that each component's file journal
    /// records this run's operation as committed.
    /// </summary>
    static void VerifyPair(string installation,ApplicationSetupState state,OverlayPins pins)
    {
        RequireInstalled(installation,AppState(installation),state.App,pins);RequireInstalled(installation,HelperState(installation),state.Helper,pins);
        RequireCommitted(installation,AppState(installation),state.App.Id,state.AppOperation,pins);RequireCommitted(installation,HelperState(installation),state.Helper.Id,state.HelperOperation,pins);
    }
    /// <summary>
    /// The journal must name this run's operation and this installation as its target, and be in
    /// the Committed phase; a missing journal fails the same way.
    /// </summary>
    static void RequireCommitted(string installation,string root,string id,string operation,OverlayPins pins){var j=ReadOnlyFilePin.ReadOwned<FileJournal>(root,PackageStaging.Key(installation,id)+".files",pins);if(j==null||j.Operation!=operation||j.TargetRoot!=installation||j.Phase!="Committed")throw new IOException("Setup health requires matching committed file journals");}
    /// Rolling back scope is limited to the unhealthy queued operation; unrelated installs are never changed.
    public static void Recover(string installation,string data,IGameGuard? guard,Action<string>? checkpoint=null)
    {
        // No record and terminal phases return without action. The preparing flag captures runs
        // that never reached Prepared and carries over when recovery itself is resumed.
        installation=ModOverlayTransactions.NormalizeRoot(installation);using var owner=ApplicationInstallationLease.Acquire(installation,data);owner.RequireCurrentDataFormat();var removal=OPSUninstall.RemovalForSetup(installation);ContentManagement.RequireNoPendingForApplicationChange(data);ApplicationSetupState? state;using(var pins=new OverlayPins())state=Read(installation,pins);if(state==null)return;if(state.InstallationId!=owner.InstallationId)throw new IOException("Setup recovery belongs to another installation");if(state.Phase is("Completed"or"RolledBack"))return;using var session=DiagnosticSession.TryOpen(data,"RollingBack");DiagnosticTrace.Write(DiagnosticWorkflow.Rollback,DiagnosticAction.Plan);bool preparing=state.Phase is("Preparing"or"RollingBackPreparing");
        // Saving a rollback phase first makes a crash during recovery resume here.
        // RollingBackPreparing keeps the staging-only mode across retries.
        state.Phase=preparing?"RollingBackPreparing":"RollingBack";Save(installation,state);if(checkpoint!=null)checkpoint("SetupRollingBack");
        // App rolls back first so file locks and service references do not block helper restoration.
        RollbackComponent(installation,AppState(installation),AppWork(installation),state.App,state.AppOperation,state.PreviousApp,guard,checkpoint,"App",preparing);if(checkpoint!=null)checkpoint("SetupAppRestored");
        // The helper rollback runs only after the app rollback returns without throwing, so a
        // failure in the app step leaves the helper untouched and the record in its rollback
        // phase.
        RollbackComponent(installation,HelperState(installation),HelperWork(installation),state.Helper,state.HelperOperation,state.PreviousHelper,guard,checkpoint,"Helper",preparing);if(checkpoint!=null)checkpoint("SetupHelperRestored");
        // RolledBack is a terminal phase; CompletedGeneration then reports the generation
        // persisted before this run, if any.
        state.Phase="RolledBack";Save(installation,state);if(checkpoint!=null)checkpoint("SetupRolledBack");DiagnosticTrace.Write(DiagnosticWorkflow.Rollback,DiagnosticAction.Complete);
    }
    /// <summary>
    /// Rolls back one component when its journal belongs to this run. Otherwise it only checks that
    /// the installed baseline is intact and that any staged payload still matches the manifest.
    /// </summary>
    static void RollbackComponent(string install,string stateRoot,string work,ContentManifest manifest,string operation,PackageEvidence? before,IGameGuard? guard,Action<string>? checkpoint,string label,bool incompleteStaging)
    {
        // The journal is read under its own pins, which are released before the rollback runs.
        FileJournal? j;using(var pins=new OverlayPins())j=ReadOnlyFilePin.ReadOwned<FileJournal>(stateRoot,PackageStaging.Key(install,manifest.Id)+".files",pins);
        // Any active journal must target this pair; unrelated install failures keep their own recovery ownership.
        if(j!=null&&j.Operation==operation){if(incompleteStaging)throw new IOException("Preparing setup unexpectedly owns an active file transaction");if(j.TargetRoot!=install||!Same(j.Before,before)||!Matches(j.After,manifest)||j.After.TargetPath!=SafePaths.Resolve(install,manifest.Root)||!new[]{"Prepared","Committed","RollbackRequested","RolledBack"}.Contains(j.Phase))throw new IOException("Setup rollback journal mismatch");
        // The package record must equal the old baseline or the journal's after-state. It may also
        // be an empty owned record for the same root, package and target, but only when there was
        // no old baseline.
        using(var pins=new OverlayPins()){var current=ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateRoot,PackageStaging.Key(install,manifest.Id)+".package",pins);if(current!=null&&!Same(current,before)&&!Same(current,j.After)&&(before!=null||current.Files.Count!=0||current.RootIdentity!=j.After.RootIdentity||current.PackageId!=manifest.Id||current.TargetPath!=j.After.TargetPath))throw new IOException("Unrelated package ownership preserved during setup recovery");}
        // After RollbackLatest, the re-read baseline must equal the saved one; for a first
        // install, only a missing or empty record counts as restored.
        new FileTransactions(stateRoot,work,guard,p=>checkpoint?.Invoke("SetupRestore"+label+":"+p)).RollbackLatest(install,manifest.Id);using(var pins=new OverlayPins()){var restored=Baseline(install,stateRoot,manifest,pins);if(before==null){if(restored!=null&&restored.Files.Count!=0)throw new IOException("Initial setup rollback did not restore empty baseline");}else if(!Same(before,restored))throw new IOException("Setup restored a different baseline");}}
        // If the journal is gone, only the uncommitted stage may remain; otherwise installed evidence must match this component before claiming success.
        else{using var pins=new OverlayPins();if(File.Exists(Path.Combine(stateRoot,operation+".history")))throw new IOException("Missing active setup journal preserved");RequireBaseline(install,stateRoot,manifest,before,pins);if(incompleteStaging)return;var stage=ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateRoot,operation+".stage",pins)??throw new IOException("Missing unchanged setup stage");if(!Matches(stage,manifest))throw new IOException("Setup stage changed before recovery");Hold(stage,SafePaths.Resolve(work,operation+"/new"),manifest.Id,pins,null,CancellationToken.None);}
    }
    /// <summary>
    /// Uses Baseline without removal state, so the component must have an owned package record
    /// whose files match the manifest exactly.
    /// </summary>
    static void RequireInstalled(string install,string root,ContentManifest manifest,OverlayPins pins){var evidence=Baseline(install,root,manifest,pins);if(evidence==null||!Matches(evidence,manifest))throw new IOException("Setup package differs from selected payload");}
    /// A new validated package may replace an OPS-owned empty baseline only after uninstall prepared a local recovery package record.
    static PackageEvidence? Baseline(string install,string root,ContentManifest manifest,OverlayPins pins,UninstallState? removed=null){
        // The target directory is resolved under the installation from the manifest root, and the
        // evidence comes from the package record keyed by installation and package id.
        var path=SafePaths.Resolve(install,manifest.Root);var evidence=ReadOnlyFilePin.ReadOwned<PackageEvidence>(root,PackageStaging.Key(install,manifest.Id)+".package",pins);
        // The app id selects the app identity from the removal state; every other manifest uses
        // the helper identity. The directory must still have that identity, and any existing
        // record must be empty.
        if(removed!=null){var removedIdentity=manifest.Id=="cyvato-ops-app"?removed.ApplicationIdentity:removed.HelperIdentity;var dir=pins.Add(new DirectoryPin(path,false,false));if(removedIdentity==""||dir.Identity!=removedIdentity||evidence!=null&&evidence.Files.Count!=0)throw new IOException("Completed removal directory changed before reinstallation");evidence??=new(){PackageId=manifest.Id,TargetPath=path,RootIdentity=removedIdentity,InstalledByOPS=true};}
        // Null evidence is accepted only when the path is absent or an empty directory. The null
        // return then marks a first install for Rollback and RequirePreviousVersion.
        if(evidence!=null)Hold(evidence,path,manifest.Id,pins);else if(File.Exists(path)||Directory.Exists(path)&&Directory.EnumerateFileSystemEntries(path).Any())throw new IOException("Unowned application/helper directory requires explicit migration");return evidence;
    }
    /// <summary>
    /// Compares through Same, so any difference in encoded evidence, including a record appearing
    /// or disappearing, fails.
    /// </summary>
    static void RequireBaseline(string install,string root,ContentManifest manifest,PackageEvidence? expected,OverlayPins pins){if(!Same(Baseline(install,root,manifest,pins),expected))throw new IOException("Setup baseline changed during staging");}
    /// <summary>
    /// Pins the component directory and every listed file in the caller's OverlayPins, so they stay
    /// held until the caller disposes the pins.
    /// </summary>
    static void Hold(PackageEvidence evidence,string path,string package,OverlayPins pins,Action<int,int>? progress=null,CancellationToken ct=default)
    {
        // Ownership must name this package and path, be marked InstalledByOPS, have a root
        // identity, and list at most 10000 files.
        if(evidence.PackageId!=package||evidence.TargetPath!=path||!evidence.InstalledByOPS||evidence.Files==null||evidence.Files.Count>10000||string.IsNullOrEmpty(evidence.RootIdentity))throw new IOException("Invalid setup ownership evidence");
        // Paths are deduplicated case-insensitively. An empty file list may have any version
        // string, but a non-empty one needs a parseable version.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(evidence.Files.Count!=0&&!Version.TryParse(evidence.Version,out _))throw new IOException("Unknown installed component version");pins.Add(NativeFiles.PinAncestors(path,false));if(pins.Add(new DirectoryPin(path,false,false)).Identity!=evidence.RootIdentity)throw new IOException("Setup component directory changed");
        // Progress starts at zero of the evidence count; ReportUninstallFiles drops the callback
        // if it throws.
        ReportUninstallFiles(ref progress,0,evidence.Files.Count);
        // Each file must be a single-link file with the recorded identity, length and content
        // hash. Hard links, replaced files or edited bytes all fail the check.
        foreach(var f in evidence.Files){ct.ThrowIfCancellationRequested();if(f==null||f.Size<0||!seen.Add(f.Path)||string.IsNullOrEmpty(f.Identity))throw new IOException("Invalid component file evidence");AdministrationRules.Hash(f.Hash);var target=SafePaths.Resolve(path,f.Path);pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(target),false));var stream=pins.Add(ReadOnlyFilePin.Open(target));if(NativeFiles.Info(stream.SafeFileHandle).Links!=1||NativeFiles.Identity(stream.SafeFileHandle)!=f.Identity||stream.Length!=f.Size||Wire.Hash(stream)!=f.Hash)throw new IOException("Changed component file preserved");ReportUninstallFiles(ref progress,seen.Count,evidence.Files.Count);}
    }
    /// Fixed helper markers let old/new client functionality be proven in one generated bundle.
    public static void ValidatePair(ContentManifest app,ContentManifest helper)=>ValidateManifests(app,helper);
    /// <summary>
    /// Both manifests must pass PackageStaging validation and the fixed pair rules before any
    /// contract or marker checks run.
    /// </summary>
    static void ValidateManifests(ContentManifest app,ContentManifest helper)
    {
        PackageStaging.Validate(app);PackageStaging.Validate(helper);
        // Fixes the ids, roots, targets and types of both manifests. The versions must be equal
        // and parseable, and the helper must ship the bootstrap executable.
        if(app.Id!="cyvato-ops-app"||app.Root!="app"||app.Target!="Application"||app.Type!="Application"||helper.Id!="cyvato-ops-helper"||helper.Root!="bootstrap"||helper.Target!="Application"||helper.Type!="Application"||app.Version!=helper.Version||!Version.TryParse(app.Version,out _)||!helper.Files.Any(f=>f.Path=="CYVATO_Bootstrap.exe"))throw new IOException("Invalid setup app/helper pair");
        ApplicationContract.RequireManifest(app);ApplicationStartupProbe.RequireManifest(app);
        // Each component needs its own marker file, so the app and helper setup protocols are
        // checked independently.
        RequireMarker(app,"GALREDOR.setup",ApplicationContract.SetupMarkerBytes);RequireMarker(helper,"CYVATO_Bootstrap.setup",ApplicationContract.HelperSetupMarkerBytes);
    }
    /// <summary>
    /// Exactly one path may match the name case-insensitively, and it must also match exactly. A
    /// second entry differing only in case, or the wrong size or hash, fails.
    /// </summary>
    static void RequireMarker(ContentManifest manifest,string name,byte[] bytes){var matches=manifest.Files.Where(f=>string.Equals(f.Path,name,StringComparison.OrdinalIgnoreCase)).ToArray();if(matches.Length!=1||matches[0].Path!=name||matches[0].Size!=bytes.Length||matches[0].Sha256!=Wire.Hash(bytes))throw new IOException("Setup payload does not support an isolated probe");}
    /// <summary>
    /// Completed returns this run's nonce. RolledBack falls back to the persisted active
    /// generation, which must have schema 1 and the same installation id. All other phases return
    /// an empty string.
    /// </summary>
    internal static string CompletedGeneration(string install){using var pins=new OverlayPins();var state=Read(install,pins);if(state==null)return"";if(state.Phase is"Completed")return state.HealthNonce;if(state.Phase!="RolledBack")return "";var active=ReadOnlyFilePin.ReadOwned<ActiveSetupGeneration>(Path.Combine(install,"setup-state"),"active-generation.state",pins);if(active==null)return"";if(active.Schema!=1||active.InstallationId!=state.InstallationId)throw new IOException("Active setup generation changed");AdministrationRules.Hash(active.Generation);return active.Generation;}
    /// <summary>
    /// Writes only when the current record reads Completed, so a rolled-back or in-flight run never
    /// replaces the active generation.
    /// </summary>
    static void PersistCompletedGeneration(string install){ApplicationSetupState? state;using(var pins=new OverlayPins())state=Read(install,pins);if(state?.Phase=="Completed")new ProtectedLocalState(Path.Combine(install,"setup-state")).Write("active-generation.state",new ActiveSetupGeneration{InstallationId=state.InstallationId,Generation=state.HealthNonce});}
    static ApplicationSetupState? Read(string installation,OverlayPins pins)
    {
        // A directory at the record path throws, while a missing file means no setup has ever been
        // recorded.
        var dir=Path.Combine(installation,"setup-state");if(Directory.Exists(SafePaths.Resolve(dir,Record)))throw new IOException("Setup state path occupied");if(!File.Exists(SafePaths.Resolve(dir,Record)))return null;var state=PersistedFormat.ReadOwned<ApplicationSetupState>(dir,Record,pins);
        // Only schema 1 and the listed phase names are accepted; an unknown phase throws instead
        // of being treated as terminal.
        if(state.Schema!=1||!new[]{"Preparing","Prepared","InstallingHelper","InstallingApp","Completed","AwaitingHealth","RollingBack","RollingBackPreparing","RolledBack"}.Contains(state.Phase))throw new IOException("Unknown setup transaction");
        // Each id and the nonce is passed through AdministrationRules.Hash, and the stored
        // manifests are re-validated, before the record is used.
        AdministrationRules.Hash(state.InstallationId);AdministrationRules.Hash(state.AppOperation);AdministrationRules.Hash(state.HelperOperation);AdministrationRules.Hash(state.HealthNonce);ValidateManifests(state.App,state.Helper);
        // The installation binding must have schema 2, the expected data profile and the same
        // installation id, and must record the live identity of the installation directory.
        var binding=ReadOnlyFilePin.ReadOwned<InstallationBinding>(Path.Combine(installation,"installation-binding"),"binding.state",pins)??throw new IOException("Setup lacks its installation binding");using(var dir0=new DirectoryPin(installation,false,false)) if(binding.Schema!=2||binding.DataProfile!="ops-personal-20261001-v3"||binding.InstallationId!=state.InstallationId||binding.InstallIdentity!=dir0.Identity)throw new IOException("Setup belongs to another installation");
        return state;
    }
    /// <summary>
    /// Each manifest file must occur exactly once in the evidence by path, size and hash, compared
    /// case-insensitively, and the counts must be equal. Three manifest files against three entries
    /// with one path repeated fails.
    /// </summary>
    static bool Matches(PackageEvidence? value,ContentManifest manifest)=>value!=null&&value.PackageId==manifest.Id&&value.Version==manifest.Version&&value.Files!=null&&value.Files.Count==manifest.Files.Count&&manifest.Files.All(f=>value.Files.Count(e=>e!=null&&e.Path==f.Path&&e.Size==f.Size&&string.Equals(e.Hash,f.Sha256,StringComparison.OrdinalIgnoreCase))==1);
    /// <summary>
    /// Equality is taken from hashes of the Wire encodings, so every encoded field takes part in
    /// the comparison.
    /// </summary>
    static bool Same(PackageEvidence? a,PackageEvidence? b)=>Wire.Hash(Wire.Encode(a))==Wire.Hash(Wire.Encode(b));
    /// <summary>
    /// Writes the whole record at once; each phase change in Install and Recover goes through this
    /// call.
    /// </summary>
    static void Save(string install,ApplicationSetupState state)=>new ProtectedLocalState(Path.Combine(install,"setup-state")).Write(Record,state);
    static string AppState(string install)=>Path.Combine(install,"bootstrap-state");
    static string AppWork(string install)=>Path.Combine(install,"updates");
    static string HelperState(string install)=>Path.Combine(install,"helper-state");
    static string HelperWork(string install)=>Path.Combine(install,"helper-updates");

    // Removal does not run from the installation it deletes. A helper copy is an empty,
    // separate directory containing only manifest-verified managed runtime files.
    public static void ExportUninstallHelper(string install,string data,string destination){ExportUninstallHelper(install,data,destination,null);}    
    /// <summary>
    /// Builds a standalone copy of the installed helper in an empty destination. Reading the source
    /// and writing the copy each count for half of the reported progress.
    /// </summary>
    public static void ExportUninstallHelper(string install,string data,string destination,Action<int,int>? progress)
    {
        // The path as given is kept for the separation check against the installation directory.
        var oldDestination=destination;
        install=ModOverlayTransactions.NormalizeRoot(install);data=ModOverlayTransactions.NormalizeRoot(data);destination=ModOverlayTransactions.NormalizeRoot(destination);
        // RequireStable rejects an export while an uninstall or an interrupted setup is in
        // progress.
        using var owner=ApplicationInstallationLease.Acquire(install,data);using var pins=new OverlayPins();owner.RequireCurrentDataFormat();RequireStable(install);
        InstallationSetupInspection.PinSeparatePaths(oldDestination,install,pins);InstallationSetupInspection.PinSeparatePaths(destination,data,pins);
        // The destination must not be a file, and any existing directory must be empty.
        if(File.Exists(destination)||Directory.Exists(destination)&&Directory.EnumerateFileSystemEntries(destination).Any())throw new IOException("Uninstall helper copy requires an empty separate directory");
        // Holding the helper against its package evidence reports reads as done of twice the file
        // count. For example, with 5 files the reads report 0 to 5 of 10.
        var source=ReadOnlyFilePin.ReadOwned<PackageEvidence>(HelperState(install),PackageStaging.Key(install,"cyvato-ops-helper")+".package",pins)??throw new IOException("Missing managed helper ownership");Hold(source,Path.Combine(install,"bootstrap"),"cyvato-ops-helper",pins,(done,total)=>ReportUninstallFiles(ref progress,done,total*2));if(source.Files.Count==0||!source.Files.Any(f=>f.Path=="CYVATO_Bootstrap.exe"))throw new IOException("Missing uninstall helper entrypoint");
        // Writing continues the same scale, so with 5 files the copies report 6 to 10 of 10.
        WriteUninstallCopy(install,data,source,destination,owner.InstallationId,pins,(done,total)=>ReportUninstallFiles(ref progress,total+done,total*2));
    }
    /// <summary>
    /// A throwing callback is cleared through the ref parameter, so a faulty listener stops
    /// receiving reports but does not stop the work.
    /// </summary>
    static void ReportUninstallFiles(ref Action<int,int>? progress,int done,int total){try{progress?.Invoke(done,total);}catch(Exception){progress=null;}}
    /// <summary>
    /// Copies every file listed in the source evidence into destination/runtime, checks each copy's
    /// size and hash, and records the result in uninstall-helper.state.
    /// </summary>
    static void WriteUninstallCopy(string install,string data,PackageEvidence source,string destination,string installationId,OverlayPins pins,Action<int,int>? progress)
    {
        // Ancestors are created under a short-lived pin, then pinned again so they stay held for
        // the rest of the copy.
        using(NativeFiles.PinOrCreateAncestors(destination)){}pins.Add(NativeFiles.PinAncestors(destination,true));
        var runtime=Path.Combine(destination,"runtime");using(NativeFiles.PinOrCreateAncestors(runtime)){}var root=pins.Add(new DirectoryPin(runtime,false,false));
        // The new evidence points at the runtime directory and its live identity, so
        // OpenUninstallHelperCopy can later hold the copy on its own.
        var copy=new PackageEvidence{PackageId=source.PackageId,Version=source.Version,TargetPath=runtime,RootIdentity=root.Identity,InstalledByOPS=true};
        foreach(var f in source.Files){
            var target=SafePaths.Resolve(runtime,f.Path);
            // CreateNew fails if the target already exists. Each copy is flushed to disk before
            // its evidence is taken and compared with the source entry.
            using(NativeFiles.PinOrCreateAncestors(Path.GetDirectoryName(target)))using(var input=ReadOnlyFilePin.Open(SafePaths.Resolve(source.TargetPath,f.Path)))using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){input.CopyTo(output);output.Flush(true);var evidence=LocalFileLedger.Evidence(output);evidence.Path=f.Path;if(evidence.Size!=f.Size||evidence.Hash!=f.Hash)throw new IOException("Uninstall helper copy differs from installed source");copy.Files.Add(evidence);}
            // The final file is not reported here; the last report comes only after the state
            // record has been written.
            if(copy.Files.Count<source.Files.Count)ReportUninstallFiles(ref progress,copy.Files.Count,source.Files.Count);
        }
        // Binds the copy to the installation id, the current completed generation and the live
        // identities of the install and data directories.
        using(var installPin=new DirectoryPin(install,false,false))using(var dataPin=new DirectoryPin(data,false,false))new ProtectedLocalState(destination).Write("uninstall-helper.state",new UninstallHelperCopy{InstallationId=installationId,SetupGeneration=CompletedGeneration(install),InstallIdentity=installPin.Identity,DataIdentity=dataPin.Identity,Runtime=copy});
        ReportUninstallFiles(ref progress,source.Files.Count,source.Files.Count);
    }
    /// Periodic caller checkpoints report the number of managed source hash reads.
    public static void CloneUninstallHelper(string install,string data,string recovery,string destination,string executingDirectory)=>CloneUninstallHelper(install,data,recovery,destination,executingDirectory,null);
    /// Uses only the previously manifest-verified helper copy, never executable assets from the older payload being replaced.
    public static void CloneUninstallHelper(string install,string data,string recovery,string destination,string executingDirectory,Action<int,int>? progress)
    {
        // Opening the recovery copy with the executing directory requires the caller to run from
        // that copy's runtime, and holds its files while they are cloned.
        using var owner=ApplicationInstallationLease.Acquire(install,data);using var source=OpenUninstallHelperCopy(install,data,recovery,executingDirectory,(done,total)=>ReportUninstallFiles(ref progress,done,total*2));using var pins=new OverlayPins();owner.RequireCurrentDataFormat();
        // The destination must be separate from the installation, data and recovery directories
        // before it is normalized and checked for emptiness.
        InstallationSetupInspection.PinSeparatePaths(destination,install,pins);InstallationSetupInspection.PinSeparatePaths(destination,data,pins);InstallationSetupInspection.PinSeparatePaths(destination,recovery,pins);destination=ModOverlayTransactions.NormalizeRoot(destination);
        if(File.Exists(destination)||Directory.Exists(destination)&&Directory.EnumerateFileSystemEntries(destination).Any())throw new IOException("Temporary uninstall copy must be empty");
        // The clone source is the runtime evidence in the recovery copy, so no files are read from
        // the installed helper.
        var copy=PersistedFormat.ReadOwned<UninstallHelperCopy>(recovery,"uninstall-helper.state",pins);
        // WriteUninstallCopy records the current completed generation, so the clone is bound to it
        // in the same way as the first export.
        WriteUninstallCopy(install,data,copy.Runtime,destination,owner.InstallationId,pins,(done,total)=>ReportUninstallFiles(ref progress,total+done,total*2));
    }
    /// Success is only valid after the removed and uninstalled children prove this context.
    public static void CleanupUninstallRecovery(string install,string data,string recovery,string temporary,string executingDirectory)
    {
        // The caller must be running from the temporary copy, and the removal must already have
        // completed, before anything is deleted.
        using var owner=ApplicationInstallationLease.Acquire(install,data);using var temp=OpenUninstallHelperCopy(install,data,temporary,executingDirectory);using var pins=new OverlayPins();owner.RequireCurrentDataFormat();OPSUninstall.RequireRemovalCompleted(install);
        // The recovery copy is opened with its own runtime as the executing directory, which
        // checks its binding and contents. The handles are then released before deletion.
        InstallationSetupInspection.PinSeparatePaths(recovery,temporary,pins);UninstallHelperCopy copy;using(var inspection=new OverlayPins()){using(OpenUninstallHelperCopy(install,data,recovery,Path.Combine(recovery,"runtime"))){}copy=PersistedFormat.ReadOwned<UninstallHelperCopy>(recovery,"uninstall-helper.state",inspection);}
        // Each runtime file is deleted through an OwnedFilePin built from its recorded evidence,
        // and the recovery ancestors stay pinned throughout.
        pins.Add(NativeFiles.PinAncestors(recovery,true));foreach(var x in copy.Runtime.Files){using(NativeFiles.PinAncestors(Path.GetDirectoryName(SafePaths.Resolve(copy.Runtime.TargetPath,x.Path)),false))using(var owned=new OwnedFilePin(SafePaths.Resolve(copy.Runtime.TargetPath,x.Path),x))owned.Delete();}
        // Removes the remaining entries recorded in the recovery directory's ledger.
        new LocalFileLedger(recovery).RemoveOwned();
    }
    public static IDisposable OpenUninstallHelperCopy(string install,string data,string export,string executingDirectory)=>OpenUninstallHelperCopy(install,data,export,executingDirectory,null);
    /// <summary>
    /// Returns the pins that hold the export's state record, runtime directory and files; the
    /// caller must dispose them, and any failure disposes them before rethrowing.
    /// </summary>
    public static IDisposable OpenUninstallHelperCopy(string install,string data,string export,string executingDirectory,Action<int,int>? progress)
    {
        install=ModOverlayTransactions.NormalizeRoot(install);data=ModOverlayTransactions.NormalizeRoot(data);export=ModOverlayTransactions.NormalizeRoot(export);var pins=new OverlayPins();
        try{
            InstallationSetupInspection.PinSeparatePaths(export,install,pins);InstallationSetupInspection.PinSeparatePaths(export,data,pins);
            // Pins the export's ancestors for as long as the returned handle is held.
            pins.Add(NativeFiles.PinAncestors(export,true));
            var copy=PersistedFormat.ReadOwned<UninstallHelperCopy>(export,"uninstall-helper.state",pins);var binding=ReadOnlyFilePin.ReadOwned<InstallationBinding>(Path.Combine(install,"installation-binding"),"binding.state",pins)??throw new IOException("Missing installation association");
            var executable=pins.Add(new DirectoryPin(executingDirectory,false,false));var runtime=pins.Add(new DirectoryPin(Path.Combine(export,"runtime"),false,false));var inst=pins.Add(new DirectoryPin(install,false,false));var dat=pins.Add(new DirectoryPin(data,false,false));
            // The copy must have schema 2 and a non-empty generation equal to the current
            // completed generation, and match the binding and the live directory identities. The
            // executing directory must be the copy's runtime directory.
            if(copy.Schema!=2||copy.SetupGeneration==""||copy.SetupGeneration!=CompletedGeneration(install)||copy.InstallationId!=binding.InstallationId||copy.InstallIdentity!=inst.Identity||copy.DataIdentity!=dat.Identity||executable.Identity!=runtime.Identity)throw new IOException("Uninstall helper copy belongs to a different context");
            // After every listed file is held, the runtime tree may contain only those paths, and
            // it must not change while it is being checked.
            Hold(copy.Runtime,Path.Combine(export,"runtime"),"cyvato-ops-helper",pins,progress);var tree=new ReadOnlyTree(Path.Combine(export,"runtime"),pins);if(tree.Files!=copy.Runtime.Files.Count||tree.Paths.Any(p=>!copy.Runtime.Files.Any(f=>f.Path==p)))throw new IOException("Unrecognized executable copy content preserved");tree.RequireUnchanged();
            // An empty copy or a copy without the bootstrap executable cannot serve as an
            // uninstall runner.
            if(copy.Runtime.Files.Count==0||!copy.Runtime.Files.Any(f=>f.Path=="CYVATO_Bootstrap.exe"))throw new IOException("Uninstall helper copy has no entrypoint");
            return pins;
        }catch{pins.Dispose();throw;}
    }
    /// Called only by the managed path that already owns the installer lock.
    internal static void RemoveManagedHelper(string install,IGameGuard? guard,Action<string>? checkpoint=null)
    {
        // Fails when the helper state directory is absent, before any transaction recovery is
        // attempted.
        var state=HelperState(install);if(!Directory.Exists(state))throw new IOException("Missing managed helper state");var local=new ProtectedLocalState(state);const string id="cyvato-ops-helper";
        // Unfinished helper file transactions are recovered first, so the package evidence read
        // next reflects the settled state.
        new FileTransactions(state,HelperWork(install),guard).Recover(install,id);var evidence=local.Read<PackageEvidence>(PackageStaging.Key(install,id)+".package");checkpoint?.Invoke("UninstallHelper:Files:"+(evidence?.Files.Count??0));
        // The owned files are removed only when evidence exists and its target directory is still
        // present; any earlier removal is recovered first.
        var removal=new OwnedRemoval(state,Path.Combine(install,"helper-removal"),guard,p=>checkpoint?.Invoke("UninstallHelper:"+p));if(evidence!=null&&Directory.Exists(evidence.TargetPath)){removal.Recover(install,id);removal.Remove(install,evidence,true);}
        // The guard is dereferenced here, so callers must pass one. Artifact cleanup runs while
        // the guard's handle is held.
        using(guard!.Acquire())OwnedArtifacts.Cleanup(state,HelperWork(install));new LocalFileLedger(state).RemoveOwned();
    }
    /// <summary>
    /// Holds a staged helper runner at the given path: the stage evidence must carry the requested
    /// version and the entrypoint, and the tree must contain only the listed files. It returns the
    /// pins for the caller to dispose.
    /// </summary>
    internal static IDisposable HoldRunner(string state,string stage,string path,string version,Action<int,int>? progress=null,CancellationToken ct=default)
    { var pins=new OverlayPins(); try{var evidence=ReadOnlyFilePin.ReadOwned<PackageEvidence>(state,stage+".stage",pins)??throw new IOException("Missing helper copy evidence"); if(evidence.Version!=version||!evidence.Files.Any(f=>f.Path=="CYVATO_Bootstrap.exe"))throw new IOException("Invalid runner version or entrypoint");Hold(evidence,path,"cyvato-ops-helper",pins,progress,ct);ct.ThrowIfCancellationRequested();var tree=new ReadOnlyTree(path,pins);if(tree.Files!=evidence.Files.Count||tree.Paths.Any(p=>!evidence.Files.Any(f=>f.Path==p)))throw new IOException("Unknown helper copy files");tree.RequireUnchanged();return pins;}catch{pins.Dispose();throw;}
    }
}
