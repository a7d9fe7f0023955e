/*
 * Checks that the official content installed for the DCS installation and Saved Games targets
 * still matches the accepted plan shown to the user, and keeps the client content policy and
 * window sizing in step with the UI. VerifyContentInventory rejects early on any pending work,
 * paused sync or unusable policy, then compares manifests, expands the selection and runs the file
 * checks on a worker thread. A periodic check can short-circuit when nothing changed since the
 * last verified session. Policy edits go through SavePolicy, which reloads from disk when a write
 * fails and refreshes the bound labels afterwards.
 */
using GALREDOR.Admin;
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
namespace GALREDOR.Desktop;
public partial class MainWindow:Window,INotifyPropertyChanged
{
    /// <summary>
    /// A restored display lets the check run before a sync has completed; returns false for "cannot
    /// verify now", true when verified, and throws when management is not permitted.
    /// </summary>
    private async Task<bool> VerifyContentInventory(CancellationToken ct,bool periodic)
    {
        if(!OfficialContentEnabled) return true;
        bool restarting=restoredContentDisplay!=null;
        if((lastConfirmedStatus==null||syncState!="Complete"||displayedContentPlan==null)&&!restarting||
            synchronization==null||content==null||requestedModSelection!=null||explicitContentRetry||policyChange||HasPendingTargetChange()||!policyUsable||
            contentPolicy.PauseInstallation||contentPolicy.PauseSavedGames) return false;
        // Holding the operations guard for the whole check keeps an application handoff from
        // starting mid-verification; if one is already running the method throws instead of
        // waiting.
        using(applicationOperations.TryEnter()??throw new IOException("Application handoff in progress"))
        {
        if(CreateContentManagement().Pending().Count!=0) return false;
        var mods=((ModSynchronization)synchronization).InspectQueue();
        if(mods.Pending!=null||mods.Accepted==null) return false;
        var accepted=VerifiedContentPlan.Verify(mods.Accepted,mods.Keys);
        string state=Path.Combine(dataRoot,"state","ops.db");
        if(!File.Exists(state)) return false;
        DcsCandidate[] targets;
        using(var store=new StateStore(state))targets=contentPolicy.Targets(store.GetTargets(true)).ToArray();
        // Both a Saved Games and an Installation target must be present and every target
        // available.
        if(!targets.Any(t=>t.Kind==DcsPathKind.SavedGames)||!targets.Any(t=>t.Kind==DcsPathKind.Installation)||targets.Any(t=>!t.IsAvailable))return false;
        var plan=await content.ContentPlanAsync(ct,accepted.Revision,accepted.SnapshotHash);
        var manifests=plan.Packages.ActivationOrder.Select(p=>plan.Packages.ReadManifest(p.Id)).ToArray();
        // Compares the plan's manifests with the displayed ones as sorted "id:hash" sets, so order
        // is ignored but any added, removed or changed manifest fails the check.
        if(!manifests.Select(m=>m.Id+":"+Wire.Hash(Wire.Encode(m))).OrderBy(p=>p,StringComparer.Ordinal).SequenceEqual(displayedManifests.Select(m=>m.Id+":"+Wire.Hash(Wire.Encode(m))).OrderBy(p=>p,StringComparer.Ordinal))) return false;
        // In clean mode every manifest targeting DcsInstallation counts as paused.
        string[] pausedMods=contentPolicy.CleanMode?ManagedModIds(manifests):[];
        var expanded=SelectContentPackages(plan,manifests,DefaultSelection(manifests),pausedMods);
        string sessionKey=ContentSessionKey(mods,targets,manifests,expanded,pausedMods);
        ObserveContentChanges(targets,manifests);
        var changes=contentChanges?.Snapshot();
        // Fast path: same session key and an empty change list means nothing was touched since the
        // last verification, so only the receipt backup runs.
        if(periodic&&!restarting&&verifiedContentSession==sessionKey&&changes?.Item2?.Length==0)
        { await BackupInstallationReceipt(ct,false); return true; }
        // A non-null list limits VerifyCurrent to the changed entries; null forces a full check.
        string[] affected=periodic&&!restarting&&verifiedContentSession==sessionKey?changes?.Item2:null;
        // Cleared before verifying so a failure or exception leaves no session key, and the next
        // periodic run does a full check.
        verifiedContentSession=null;
        try { bool verified=await Task.Run(()=>{ct.ThrowIfCancellationRequested(); if(Directory.Exists(Path.Combine(dataRoot,"local-content")))LocalContent().RequireNoOverlap(manifests.Where(m=>expanded.Contains(m.Id)));
            // Besides the selected packages, every official Mod that is neither paused, removed
            // nor selected must still be prepared.
            if(!((ModSynchronization)synchronization).VerifyCurrent(plan.ReadDocument(),expanded,ct,false,affected))return false; foreach(var m in manifests.Where(m=>moduleConfiguration.AllowsOfficial(m)&&m.Type=="Mod"&&!pausedMods.Contains(m.Id)&&!contentPolicy.Removed(m)&&!expanded.Contains(m.Id)))if(!content.IsPrepared(m,ct))return false;return true;},ct);
            // IO and Win32 failures count as "not verified", but a cancellation that caused them
            // still surfaces as cancellation.
            ct.ThrowIfCancellationRequested(); if(!verified)return false; } catch(Exception ex) when(ex is IOException||ex is System.ComponentModel.Win32Exception){ct.ThrowIfCancellationRequested();return false;}
        if(!CanManageContent)throw new UnauthorizedAccessException();
        displayedContentPlan=plan;
        profileNames??=new ProfilePseudonyms(new ProtectedLocalState(Path.Combine(dataRoot,"telemetry")));
        rolloutProgress=new(plan,targets.Select(t=>new RolloutTargetProfile{Profile=profileNames.ForPath(t.Path),Kind=t.Kind==DcsPathKind.Installation?"DcsInstallation":"SavedGames"}),expanded);
        // Marks verified both the selected packages and every Mod that is not paused or removed.
        foreach(var m in manifests.Where(m=>expanded.Contains(m.Id)||m.Type=="Mod"&&!pausedMods.Contains(m.Id)&&!contentPolicy.Removed(m)))rolloutProgress.Verified(m.Id);
        foreach(var row in ContentRows)
        {
            // Single throws if a row id has no manifest or more than one.
            bool entryRemoved = contentPolicy.Removed(manifests.Single(m=>m.Id==row.Id));
            if(row is ModItem selectableMod)
            {
                selectableMod.SetSelected(expanded.Contains(row.Id));
                row.SetState(pausedMods.Contains(row.Id)?"Mods deaktiviert":entryRemoved?"Entfernt":
                    selectableMod.Selected?"Bereit · aktiv":"Bereit · deaktiviert","Green");
            }
            else row.SetState(entryRemoved?"Entfernt":"Bereit","Green");
        }
        restoredContentDisplay=null; setupConfigured=true; PathsStatus(); SyncFinished(); readiness.End("content"); readiness.Clear("content"); readiness.Verified();
        SaveConfirmedDisplay(); MaintenanceStatus="Alle Inhalte sind aktuell."; RefreshReadiness(); verifiedContentSession=sessionKey;
        // Confirming with the snapshot's first item acknowledges only the changes observed before
        // this verification.
        if(changes!=null)contentChanges?.Confirm(changes.Value.Item1); await BackupInstallationReceipt(ct,true); return true;
        }
    }
    public string InstallationPauseLabel=>contentPolicy.PauseInstallation?"Synchronisation fortsetzen":"Synchronisation pausieren";
    public string SavedGamesPauseLabel=>contentPolicy.PauseSavedGames?"Synchronisation fortsetzen":"Synchronisation pausieren";
    public bool IntegrityCheckEnabled=>contentPolicy.CleanMode;
    /// <summary>
    /// Blocked while any durable work is processing or admitted, or a queued "Clean" item is
    /// pending.
    /// </summary>
    public bool CanChangeIntegrityCheck=>!integrityDecisionBusy&&CanChangeMods&&!contentRecoveryBlocked&&!durableProcessing&&durableAdmissions==0&&
        !queuedWork.Any(w=>w.Kind=="Clean");
    public bool CanEditPackages=>CanChangeMods;
    /// <summary>
    /// Clean mode locks Mod package editing; other kinds stay editable.
    /// </summary>
    public bool CanEditModPackages=>CanEditPackages&&!contentPolicy.CleanMode;
    private bool CanEditKind(string kind)=>kind=="Mod"?CanEditModPackages:CanEditPackages;
    /// <summary>
    /// Selects ids of every manifest targeting DcsInstallation, regardless of its Type.
    /// </summary>
    private static string[] ManagedModIds(ContentManifest[] manifests)=>
        manifests.Where(m=>m.Target=="DcsInstallation").Select(m=>m.Id).ToArray();
    private static bool IsInstallationPackage(LocalContentRecord record)=>
        record.Sources.Any(s=>s.Manifest.Target=="DcsInstallation");
    /// <summary>
    /// Flips clean mode directly when nothing in the accepted plan, the display, local content or
    /// the active group journal targets the installation; otherwise returns false so the normal
    /// queued change handles it.
    /// </summary>
    private async Task<bool> CompleteEmptyIntegrityChange(bool restore)
    {
        if(synchronization==null||!await LoadActionPlan())return false;
        var mods=((ModSynchronization)synchronization).InspectQueue();
        if(mods.Pending!=null||mods.Accepted==null)return false;
        var accepted=VerifiedContentPlan.Verify(mods.Accepted,mods.Keys);
        var managed=accepted.Packages.ActivationOrder.Select(p=>accepted.Packages.ReadManifest(p.Id));
        if(ManagedModIds(managed.ToArray()).Length!=0||ManagedModIds(displayedManifests).Length!=0||LocalContent().List().Any(IsInstallationPackage))return false;
        if(mods.ActiveGroup!="")
        {
            // A missing or mismatched journal throws instead of returning false, because the
            // recorded installed state cannot be trusted.
            var journal=new ProtectedLocalState(Path.Combine(dataRoot,"content-state")).Read<ModGroupJournal>(mods.ActiveGroup+".modgroup")
                ?? throw new IOException("Gespeicherter Installationsstand fehlt.");
            if(journal.Schema!=5||journal.GroupId!=mods.ActiveGroup)throw new IOException("Gespeicherter Installationsstand stimmt nicht überein.");
            var installed=VerifiedContentPlan.Verify(journal.Snapshot,journal.Keys);
            if(journal.Packages.Any(p=>installed.Packages.ReadManifest(p.PackageId).Target=="DcsInstallation"))return false;
        }
        // restore=true turns clean mode off; the local restore list is cleared either way.
        contentPolicy.CleanMode=!restore;contentPolicy.RestoreLocal.Clear();SavePolicy();
        if(lastConfirmedStatus!=null&&syncState=="Complete")SaveConfirmedDisplay();
        durableHandled=true;Status="Keine OPS-Pakete in der DCS-Installation umzuschalten.";return true;
    }
    private void InitializeContentPolicy()
    {
        // When loading fails with an identity error, the existing contentPolicy object is kept,
        // marked unusable and both pauses are set on it in memory.
        try { contentPolicy=ClientContentPolicy.Load(dataRoot); }
        catch(Exception ex) when(IsIdentityFailure(ex)){
            RecordFailure("content-policy-unavailable",ex);policyUsable=false;
            contentPolicy.PauseInstallation=contentPolicy.PauseSavedGames=true;
            ManagementStatus="Gespeicherte Inhaltsauswahl nicht lesbar. Synchronisation angehalten.";
        }
        FitAvailableWorkArea();
        SourceInitialized+=(_,_)=>FitAvailableWorkArea();
        LocationChanged+=(_,_)=>FitAvailableWorkArea();
        Closing+=SavePathsOnClosing;
    }
    /// <summary>
    /// Caps the window to the monitor's usable height in device-independent units.
    /// </summary>
    private void FitAvailableWorkArea()
    {
        var handle=new WindowInteropHelper(this).Handle;
        // Before the window has a handle the primary work area is used; afterwards the monitor's
        // pixel height is divided by the DPI scale, e.g. 2160 px at 1.5 gives 1440.
        double height=handle==IntPtr.Zero?SystemParameters.WorkArea.Height:
            System.Windows.Forms.Screen.FromHandle(handle).WorkingArea.Height/VisualTreeHelper.GetDpi(this).DpiScaleY;
        // Ignores sub-half-unit changes so repeated LocationChanged events do not resize the
        // window.
        if(Math.Abs(fittedWorkAreaHeight-height)<.5)return;
        fittedWorkAreaHeight=height;
        // On a 900-unit screen MinHeight becomes 900 instead of 990, and a normal window taller
        // than that shrinks to 900.
        MinHeight=Math.Min(990,height);
        if(WindowState==WindowState.Normal)Height=Math.Max(MinHeight,Math.Min(Height,height));
    }
    private void SavePolicy()
    {
        if(!policyUsable)throw new IOException("Gespeicherte Inhaltsauswahl muss zuerst geprüft werden.");
        // A failed save reloads the policy so memory matches disk; if the reload also fails on
        // identity, sync is paused and the policy marked unusable. The original error is rethrown.
        try{contentPolicy.Save(dataRoot);}catch{
            try{contentPolicy=ClientContentPolicy.Load(dataRoot);}
            catch(Exception ex) when(IsIdentityFailure(ex)){policyUsable=false;contentPolicy.PauseInstallation=contentPolicy.PauseSavedGames=true;}
            throw;
        }
        PolicyPresentation();
    }
    private void PolicyPresentation()
    {
        // CanChangeIntegrityCheck is not in this list and must be raised elsewhere.
        foreach(var v in new[]{"InstallationPauseLabel","SavedGamesPauseLabel","IntegrityCheckEnabled","CanEditPackages","CanEditModPackages"})Changed(v);
    }
    private async void TogglePathPause(object sender,RoutedEventArgs e)
    {
        if(!CanChangeMods)return;
        // Any tag other than "Installation" is treated as Saved Games.
        bool installation=(string)((FrameworkElement)sender).Tag=="Installation";
        bool paused=!(installation?contentPolicy.PauseInstallation:contentPolicy.PauseSavedGames);
        // The inverted pause is queued as a change rather than written to the policy here.
        await QueueChange("Pause",installation?"Installation":"SavedGames",paused,"",true);
    }
    private void InitializePolicyAfterFailure(Exception ex)
    {
        RecordFailure("content-preferences-failed",ex);
        ManagementStatus="Änderung konnte nicht gespeichert werden.";
        Changed(nameof(InstallationPauseLabel));Changed(nameof(SavedGamesPauseLabel));
        RefreshAccountPresentation();
    }
    /// <summary>
    /// During a search or identity operation the save is only flagged for later and true is
    /// returned.
    /// </summary>
    private bool SavePathsIfChanged()
    {
        if(searching||identityBusy){pathsSaveRequested=true;return true;}
        pathsSaveRequested=false;
        if(!policyUsable)
        {
            SetupStatus="Die gespeicherte Inhaltsauswahl ist nicht lesbar. Bisherige Pfade bleiben erhalten.";
            return false;
        }
        var provided=new[]{SelectedInstallation,SelectedProfile}.Where(t=>t!=null).Cast<DcsCandidate>().ToArray();
        // Each selected candidate is copied with its final constructor flag set to true before the
        // mapping is saved.
        return SavePathMapping(provided.Select(t=>new DcsCandidate(t.Path,t.Kind,t.Source,true)).ToArray(),null);
    }
}
