/*
 * Runs one content synchronization pass for the main window. After permission, recovery and pause
 * checks, it resets readiness and progress, recovers pending legacy livery handoffs, rebuilds the
 * synchronization object and loads DCS targets from the state database. It then settles any queued
 * operation (target change, interrupted apply, failed or requested retry), picks a verified plan,
 * shows the catalog, derives the selected package set, prepares the needed packages and applies
 * the queue. Wherever DCS is running and files would change, the pass stops through
 * AwaitContentDcsExit and reports a waiting state. Toggles in the mod list reach QueueChange
 * through ChangeModSelection.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window,INotifyPropertyChanged
{
  async Task SynchronizeContentWork(CancellationToken ct)
  {
    // Permission is checked before any recovery, so an unauthorized call fails with an exception
    // rather than a status message.
    if(!CanManageContent)throw new UnauthorizedAccessException();
    await ResumeContentRecovery(ct);

    // When management is disabled, the pass only sets status text and ends the "content" readiness
    // entry, so installed files are left unchanged.
    if(!ModmanagementEnabled)
    {
      ManagementStatus="Modmanagement deaktiviert.";
      readiness.End("content");
      return;
    }

    // A false result ends the pass here without the status or readiness updates of the branches
    // that follow.
    if(!await CheckContentLocations(ct))return;
    if(contentPolicy.PauseInstallation||contentPolicy.PauseSavedGames)
    {
      ManagementStatus="Synchronisation pausiert. Zusammengehörende offizielle Pakete warten gemeinsam; der installierte Stand bleibt erhalten.";
      readiness.End("content");
      return;
    }

    if(pathsSaveRequested&&!identityBusy)SavePathsIfChanged();
    updateFeedback=false;
    Changed(nameof(UpdateVisibility));
    // Confirmed and restored display state is dropped before progress starts, so no earlier
    // confirmed result stays on display during this pass.
    lastConfirmedStatus=null;
    restoredContentDisplay=null;
    readiness.Invalidate();
    SaveContentAttempt(false);
    readiness.Clear("content");
    BeginContentProgress();
    RefreshReadiness();
    SetSyncState("Checking","");

    string stateRoot=Path.Combine(dataRoot,"content-state");
    string database=Path.Combine(dataRoot,"state","ops.db");
    // Interrupted legacy livery handoffs are recovered before the synchronization object is
    // rebuilt, so it never reads state in the old layout.
    await Task.Run(()=>{
      var transactions=new ModGroupTransactions(stateRoot,configuration!.TrustedKeys,CreateContentGuard());
      foreach(var handoff in transactions.PendingLegacyLiveryHandoffs())transactions.RecoverLegacyLiveryHandoff(handoff);
    },ct);
    // BeginContentProgress has already run, so this early exit must end progress itself.
    if(!await ResumeManagementWithdrawal(ct)){EndContentProgress();return;}
    activeWork="content";
    activePackageId=null;
    // The previous content object is disposed before InitializeSynchronization runs; the
    // null-conditional covers a pass where none exists.
    content?.Dispose();
    InitializeSynchronization();

    // Without the state database no targets are known, so setup is marked unconfigured and the
    // pass ends.
    if(!File.Exists(database)){EndContentProgress();setupConfigured=false;PathsStatus();return;}
    DcsCandidate[] targets;
    using(StateStore store=new(database))
      targets=contentPolicy.Targets(store.GetTargets(true)).ToArray();
    // A single unreachable target directory aborts the pass, reopens path setup and records a
    // "paths" problem.
    if(targets.Any(t=>!Directory.Exists(t.Path)))
    {
      EndContentProgress();
      setupConfigured=false;
      SetupExpanded=true;
      PlacePaths();
      readiness.Problem("paths","DCS-Pfad nicht gefunden","Eine konfigurierte Installation oder ein Saved-Games-Profil ist nicht mehr erreichbar.","Pfad auswählen");
      RefreshReadiness();
      return;
    }
    // Setup counts as configured only with at least one Installation and one SavedGames target;
    // two installations and no profile leave it unconfigured.
    setupConfigured=targets.Any(t=>t.Kind==DcsPathKind.Installation)&&targets.Any(t=>t.Kind==DcsPathKind.SavedGames);
    PathsStatus();
    if(!setupConfigured){EndContentProgress();readiness.End("content");return;}
    ModSyncState queue=synchronization.InspectQueue();
    // A target change runs only when DCS is idle, nothing is paused and the queue is empty or
    // holds a "Targets" operation. ApplyPending runs only if PrepareTargetChange returns true, and
    // the queue is re-read because both calls may change it.
    if(!IsFlightRunning()&&!contentPolicy.PauseInstallation&&!contentPolicy.PauseSavedGames&&(queue.Pending==null||queue.Pending.Mode=="Targets"))
    {
      contentOperationProgress?.Describe("Pakete werden auf die erkannten DCS-Ziele übertragen.");
      if(await Task.Run(()=>synchronization.PrepareTargetChange(ct),ct))
        await Task.Run(()=>synchronization.ApplyPending(ct),ct);
      queue=synchronization.InspectQueue();
    }
    // Keys is taken as non-null whenever an accepted plan exists.
    VerifiedContentPlan retained=queue.Accepted!=null
      ?VerifiedContentPlan.Verify(queue.Accepted,queue.Keys!)
      :null;
    if(queue.Pending!=null&&retained!=null)ConfigureContentGoal(retained);
    // The desired selection is captured before the retry and apply steps below change the queue.
    string[] desiredSelection=requestedModSelection??synchronization.DesiredMods().ToArray();
    if(queue.Pending?.Phase=="Applying")
    {
      contentOperationProgress?.Describe("Unterbrochene Änderungen werden sicher abgeschlossen.");
      if(IsFlightRunning()){AwaitContentDcsExit();return;}
      await Task.Run(()=>synchronization.ApplyPending(ct),ct);
      queue=synchronization.InspectQueue();
    }
    // Because && binds tighter than ||, this reads: Failed, or an explicit retry that carries a
    // requested selection or a policy change.
    if(queue.Pending!=null&&(queue.Pending.Phase=="Failed"||explicitContentRetry&&(requestedModSelection!=null||policyChange)))
    {
      if(IsFlightRunning()){AwaitContentDcsExit();return;}
      await Task.Run(()=>synchronization.Retry(),ct);
      queue=synchronization.InspectQueue();
    }
    // A retry that still leaves the operation Failed stops the pass instead of building a new plan
    // on top of it.
    if(queue.Pending?.Phase=="Failed")throw new IOException("Previous content operation needs a verified retry");
    retained=queue.Accepted!=null?VerifiedContentPlan.Verify(queue.Accepted,queue.Keys!):null;
    // With an operation pending or a policy change, the retained plan is reused. Otherwise a fresh
    // plan is fetched from the retained revision and snapshot hash, or from revision 0 and a null
    // hash when nothing was accepted.
    VerifiedContentPlan plan=(queue.Pending!=null||policyChange)&&retained!=null
      ?retained
      :await content.ContentPlanAsync(ct,retained?.Revision??0,retained?.SnapshotHash);
    ConfigureContentGoal(plan);
    displayedContentPlan=plan;
    ContentManifest[] manifests=plan.Packages.ActivationOrder.Select(p=>plan.Packages.ReadManifest(p.Id)).ToArray();
    // Packs disabled in the previous plan, matched by pack key or "package:"+Id, that reappear in
    // the new plan are marked removed in the policy, which is then saved.
    if(retained!=null)
    {
      ContentManifest[] previous=retained.Packages.ActivationOrder.Select(p=>retained.Packages.ReadManifest(p.Id)).ToArray();
      HashSet<string> disabled=SelectionPreferences().Disabled.ToHashSet();
      string[] inactivePacks=previous.Where(manifest=>disabled.Contains(ContentPackRules.Key(manifest))||disabled.Contains("package:"+manifest.Id))
        .Select(ContentPackRules.Key).ToArray();
      ContentManifest[] vanished=manifests.Where(m=>inactivePacks.Contains(ContentPackRules.Key(m)))
        .ToArray();
      if(vanished.Length>0){contentPolicy.Remove(vanished);SavePolicy();}
    }
    ShowCatalog(manifests.Select(m=>plan.ReadPackageDocument(m.Id)).ToArray(),manifests);

    HashSet<string> available=new(manifests.Where(m=>!contentPolicy.Removed(m)).Select(static m=>m.Id),StringComparer.OrdinalIgnoreCase);
    // Precedence is the explicit request, then the desired selection while an operation is
    // pending, then the default. The result is filtered to available ids and deduplicated ignoring
    // case, so ["A","a","B"] with B removed yields ["A"].
    string[] selected=(requestedModSelection??(queue.Pending!=null?desiredSelection:DefaultSelection(manifests))).Where(available.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    // In clean mode every managed mod is paused.
    string[] pausedMods=contentPolicy.CleanMode?ManagedModIds(manifests):[];
    string[] expanded=SelectContentPackages(plan,manifests,selected,pausedMods);
    ObserveContentChanges(targets,manifests);
    if(Directory.Exists(Path.Combine(dataRoot,"local-content")))
      LocalContent().RequireNoOverlap(manifests.Where(m=>expanded.Contains(m.Id)));
    profileNames??=new(new ProtectedLocalState(Path.Combine(dataRoot,"telemetry")));
    rolloutProgress=new(plan,
      targets.Select(t=>new RolloutTargetProfile{Profile=profileNames.ForPath(t.Path),Kind=t.Kind==DcsPathKind.Installation?"DcsInstallation":"SavedGames"}),
      expanded);
    // Downloads cover expanded packages plus official "Mod" manifests that the module
    // configuration allows and that are neither paused nor removed; the preparation loop below
    // uses the same condition.
    BeginDownload(manifests.Where(m=>expanded.Contains(m.Id)||moduleConfiguration.AllowsOfficial(m)&&!pausedMods.Contains(m.Id)&&!contentPolicy.Removed(m)&&m.Type=="Mod").ToArray());
    LegacyContentBridge bridge=new(stateRoot,database,configuration,
      ContentWorkAllowed,
      new DeferredContentGuard(CreateContentGuard))
    {
      PreparationRequired=WorkStarted
    };
    // The shared bridge is told whether DCS is idle; a false result leaves the pass waiting for
    // DCS to exit.
    if(!await bridge.EnsureSharedAsync(plan.ReadDocument(),content!,!IsFlightRunning(),ct))
    {
      AwaitContentDcsExit();
      return;
    }
    foreach(ModItem mod in Mods)
    {
      bool wanted=expanded.Contains(mod.Id,StringComparer.OrdinalIgnoreCase);
      // Only rows whose selection flips get the yellow pending state.
      if(mod.Selected!=wanted)mod.SetState(wanted?"Aktivierung vorgemerkt":"Deaktivierung vorgemerkt","Yellow");
      mod.SetSelected(wanted);
    }

    try
    {
      await synchronization.PrepareAsync(plan.ReadDocument(),expanded,content!,ct);
    }
    catch(ContentRepairWaitingException)
    {
      AwaitContentDcsExit();
      return;
    }
    foreach(ContentManifest manifest in manifests.Where(m=>expanded.Contains(m.Id)||moduleConfiguration.AllowsOfficial(m)&&m.Type=="Mod"&&!pausedMods.Contains(m.Id)&&!contentPolicy.Removed(m)))
    {
      ct.ThrowIfCancellationRequested();
      // Permission is re-checked for each package, so revoking official content during the loop
      // stops it with an exception.
      if(!CanManageContent||!OfficialContentEnabled)throw new UnauthorizedAccessException();
      if(!await Task.Run(()=>content!.IsPrepared(manifest,ct),ct))
      {
        WorkStarted(manifest);
        // Files already installed under the manifest's target are reused instead of downloaded.
        DcsCandidate target=targets.FirstOrDefault(t=>(t.Kind==DcsPathKind.Installation?"DcsInstallation":"SavedGames")==manifest.Target);
        // A manifest with no matching target kind passes null as the reuse path.
        await Task.Run(()=>content!.PrepareAsync(manifest,target is null?null:SafePaths.Resolve(target.Path,manifest.Root),ct),ct);
      }
      rolloutProgress.Verified(manifest.Id);
      workProgress?.Verified(manifest);
    }
    queue=synchronization.InspectQueue();
    // A pending operation that changes files (Mode other than "None") is deferred while DCS runs.
    if(queue.Pending!=null&&queue.Pending.Mode!="None"&&IsFlightRunning()){AwaitContentDcsExit();return;}
    bool appliedObservation=false;
    if(queue.Pending!=null)
    {
      ContentPhase(ContentOperationPhase.Applying,"Änderungen werden sicher übernommen und geprüft.");
      activePackageId=null;
      if(queue.Pending.Mode!="None")
      {
        foreach(LiveryItem row in ContentRows.Where(r=>!r.Ready))row.SetState("Vorbereitete Dateien werden installiert","Yellow");
        SetSyncState("Installing","");
        RefreshReadiness();
      }
      await Task.Run(()=>synchronization.ApplyPending(ct),ct);
      appliedObservation=true;
    }
    // Any operation still queued after the apply step is treated as an error.
    if(synchronization.InspectQueue().Pending!=null)
      throw new IOException("Content operation has not completed");
    // After applied changes the completed observation is taken; otherwise the installed state is
    // inspected directly.
    ModGroupJournal completedGroup=await Task.Run(()=>appliedObservation
      ?synchronization.TakeCompletedObservation(ct):synchronization.InspectInstalled(ct),ct);
    profileNames??=new(new ProtectedLocalState(Path.Combine(dataRoot,"telemetry")));
    VerifiedContentPlan installedPlan=completedGroup==null
      ?null
      :VerifiedContentPlan.Verify(completedGroup.Snapshot,
        completedGroup.Keys);
    // Each package binding yields one entry whose profile comes from its target root. A package
    // installed into two targets gives two entries, and Distinct marks it verified once.
    verifiedContent=completedGroup==null
      ?[]
      :completedGroup.Packages.Select(b=>{var m=installedPlan.Packages.ReadManifest(b.PackageId);
        return new InstalledContent{Id=m.Id,Version=m.Version,Profile=profileNames.ForPath(b.TargetRoot)};}).ToArray();
    foreach(string package in verifiedContent.Select(static c=>c.Id)
      .Distinct(StringComparer.OrdinalIgnoreCase))
      rolloutProgress.Verified(package);
    // Single requires exactly one manifest per row id with an exact, case-sensitive match;
    // otherwise it throws.
    foreach(LiveryItem row in Liveries)row.SetState(contentPolicy.Removed(manifests.Single(m=>m.Id==row.Id))?"Entfernt":"Bereit","Green");
    foreach(ModItem row in Mods)
      row.SetState(
        pausedMods.Contains(row.Id)
          ?"Mods deaktiviert"
          :contentPolicy.Removed(manifests.Single(m=>m.Id==row.Id))
            ?"Entfernt"
            :row.Selected?"Bereit · aktiv":"Bereit · deaktiviert",
        "Green");
    activePackageId=null;
    SyncFinished();
    FinishContentTiming("Completed");
    EndContentProgress();
    readiness.End("content");
    readiness.Clear("content");
    readiness.Clear("paths");
    readiness.Verified();
    SaveConfirmedDisplay();
    verifiedContentSession=ContentSessionKey(synchronization.InspectQueue(),targets,manifests,expanded,pausedMods);
    MaintenanceStatus=withdrawingContent
      ?"Zurückgenommene Inhalte wurden entfernt. Eigene Dateien bleiben erhalten."
      :"Alle Inhalte sind aktuell.";
    RefreshReadiness();
    // Staging maintenance runs after success is reported, so IO, access and Win32 failures are
    // only recorded; other exceptions propagate.
    try
    {
      await Task.Run(()=>synchronization.MaintainCompletedStaging(ct),ct);
    }
    catch(Exception exception) when(exception is IOException
      or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
    {
      RecordFailure("staging-history-maintenance",exception);
    }
    await BackupInstallationReceipt(ct,true);
  }

  /// <summary>
  /// Ends timing and progress, marks unfinished rows as prepared, and replaces the active "content"
  /// entry with a waiting entry.
  /// </summary>
  void AwaitContentDcsExit()
  {
    FinishContentTiming("WaitingForDcs");
    EndContentProgress();
    foreach(LiveryItem row in ContentRows.Where(r=>!r.Ready))row.SetState("Vorbereitet · DCS beenden","Yellow");
    activePackageId=null;
    SetSyncState("WaitingForDcs","");
    readiness.End("content");
    readiness.Waiting("content","Warten auf DCS-Ende","Die vorgemerkten Änderungen werden nach dem Beenden von DCS automatisch übernommen.");
    RefreshReadiness();
  }

  async void ToggleMod(object sender,RoutedEventArgs e){
    if(sender is FrameworkElement element&&element.DataContext is ModItem mod){
      // A removed mod is reinstalled instead of toggled.
      if(mod.Removed)InstallOfficial(sender,e);else await ChangeModSelection(mod.Id);
    }
  }

  async Task ChangeModSelection(string id)
  {
    if(!CanEditModPackages)return;
    // An id with no row counts as unselected, so the change queued for it is a selection.
    bool select=!(Mods.FirstOrDefault(p=>p.Id==id)?.Selected??false);
    await QueueChange("Mod",id,select);
  }
}
