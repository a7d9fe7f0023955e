/*
 * Wires up the two background maintenance runners: one renews device authorization, the other
 * checks for updates and synchronizes content. RunMaintenance is the per-pass driver. It ticks
 * authorization first, then updates, application handoff, flight content, durable work, paths and
 * removals, and runs the full content tick only last. It stops early whenever a user operation,
 * sign-out, close or handoff is pending. The file also handles ending and re-enabling content
 * management for a selected path; a confirmed withdrawal stays pending until DCS is no longer
 * running. It also decides which navigation sections may be opened from module configuration,
 * features and the admin lease.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
namespace GALREDOR.Desktop;
public partial class MainWindow : Window, INotifyPropertyChanged{
    /// <summary>
    /// Stores the offered release and raises change notifications for the four bound update
    /// properties so the UI re-reads them; passing null, as the update failure handler does,
    /// withdraws the offer.
    /// </summary>
    private void SetUpdateOffer(AppRelease? release)
    {
        offeredUpdate = release;
        Changed(nameof(UpdateVisibility));
        Changed(nameof(UpdateHeadline));
        Changed(nameof(UpdateNotes));
        Changed(nameof(UpdateButtonLabel));
    }
    /// <summary>
    /// Must run before RunMaintenance, which dereferences authorizationMaintenance and
    /// contentMaintenance with the null-forgiving operator.
    /// </summary>
    void InitializeMaintenance()
    {
        InitializeAutomaticUpdatePolling();
        // Runs every five minutes and reports success only when renewal succeeded, a current lease
        // exists and the authorization readiness entry was cleared; authorizationCheckBusy is set
        // only for the duration of the run and reset in finally.
        authorizationJob=new("authorization",TimeSpan.FromMinutes(5),async ct=>{
            if(identity==null||!identity.HasDevice)return false;
            authorizationCheckBusy=true;
            try{
                await identity.RenewAsync(ct);ct.ThrowIfCancellationRequested();
                // A failed renewal is turned into an exception rather than a plain false, so it
                // reaches the runner's Failed handler and its status messages.
                if(!identity.LastRenewalSucceeded)throw identity.AuthorizationUnavailable();
                if(signingOut||ct.IsCancellationRequested)return false;
                ShowAccess();
                // Without a current lease the job ends unsuccessfully before features or
                // administration are refreshed; ShowAccess has already run so the display reflects
                // the renewal.
                if(identity.CurrentLease(DateTimeOffset.UtcNow)==null)return false;
                // Features are polled here only while the server event connection is down;
                // ShowAccess is called again afterwards so the display picks up the refreshed
                // features.
                if(!serverEventsConnected)await identity.RefreshFeaturesAsync(ct);
                ShowAccess();
                // Administration is rechecked when events are disconnected or when no
                // administration data has been loaded yet.
                if(!serverEventsConnected||administration==null)await CheckAdministration();
                readiness.Clear("authorization");return true;
            }finally{authorizationCheckBusy=false;}},true);
        authorizationMaintenance=new(new[]{authorizationJob});
        authorizationMaintenance.Failed=(_,ex)=>{
            WorkFailed("authorization",ex);RecordFailure("background-authorization-failed",ex);
            // The clock-skew case returns before HideAdministration, so administration stays
            // visible while the user corrects the clock.
            if(ShowClockProblem(ex)){
                MaintenanceStatus="Die PC-Uhr läuft der Serverzeit voraus. Bitte unter Windows → Zeit und Sprache → Datum und Uhrzeit → Jetzt synchronisieren die Uhr abgleichen. Die Gerätefreigabe bleibt erhalten; OPS prüft sie danach erneut.";
                return;
            }
            // A brief connectivity failure must not erase the last confirmed authorization.
            if(identity?.CurrentLease(DateTimeOffset.UtcNow,false)==null)HideAdministration();
            MaintenanceStatus="Verbindung derzeit unterbrochen. Der zuletzt bestätigte Inhaltsstand bleibt erhalten; OPS versucht es erneut.";
        };
        // The update job counts as succeeded only when the install-or-announce call returns true
        // and no prepared application root is still waiting for handoff.
        contentMaintenance=new(new[]{
            new MaintenanceJob("updates",TimeSpan.FromMinutes(5),async ct=>await TryInstallOrAnnounceAutomaticUpdateAsync(ct)&&preparedApplicationRoot==null,false),
            new MaintenanceJob("content",TimeSpan.FromMinutes(5),async ct=>{
                // Disabled official content ends the content readiness entry and returns true so
                // the job is treated as succeeded; the message depends on whether Modmanagement
                // itself is still enabled.
                if(!OfficialContentEnabled){readiness.End("content");MaintenanceStatus=ModmanagementEnabled?"Geschwaderinhalte deaktiviert.":"Modmanagement deaktiviert.";return true;}
                if(!CanManageContent){readiness.End("content");SetSyncState("Idle","");MaintenanceStatus=ContentAccessHint;return true;}
                // Verify the authenticated manifest before scanning folders. A clean
                // inventory cannot then be mistaken for missing user content.
                if(await VerifyContentInventory(ct,true))return true;
                if(synchronization!=null){
                    // TryEnter yields null while an application handoff holds the operation lock;
                    // the IOException then routes to the Failed handler, and the using releases
                    // the lock at the end of the block.
                    using var currentStaging=applicationOperations.TryEnter()??throw new IOException("Application handoff in progress");
                    try{await Task.Run(()=>synchronization.MaintainCompletedStaging(ct),ct);}
                    catch(Exception historyEx) when(historyEx is IOException or UnauthorizedAccessException or Win32Exception){RecordFailure("staging-history-maintenance",historyEx);}}
                // While content is waiting for help the job stops here with success; recovery is
                // resumed only when no help is pending or when recovery is blocked.
                if(contentNeedsHelp&&!contentRecoveryBlocked)return true;
                await ResumeContentRecovery(ct);
                if(!ModmanagementEnabled){MaintenanceStatus="Modmanagement deaktiviert.";return true;}
                if(!await CheckContentLocations(ct))return true;
                MaintenanceStatus="CYVATO_Inhalte werden geprüft …";
                await SynchronizeLiveriesCore(ct);
                // The job succeeds only when no confirmed content withdrawal remains pending.
                return CreateContentManagement().Pending().Count==0;
            },false)});
        // The runner is told it is event-driven exactly while server events are connected.
        contentMaintenance.EventDriven=()=>serverEventsConnected;
        if(startupUpdateCheck)contentMaintenance.RequestRun();
        contentMaintenance.Failed=(name,ex)=>{
            // The job name selects the work area: "updates" is reported as "update", every other
            // job as "content".
            WorkFailed(name=="updates"?"update":"content",ex);RecordFailure("background-"+name+"-failed",ex);
            if(name=="updates")
            {
                SetUpdateOffer(null);
                UpdateStatus="Updateprüfung derzeit nicht abgeschlossen; erneuter Versuch folgt automatisch.";
                return;
            }
            // Blocked recovery replaces the running content entry with a readiness problem that
            // asks the user to pick a new location or remove the package.
            if(contentRecoveryBlocked)
            {
                readiness.End("content");
                readiness.Problem("content","Zuordnung prüfen","Ein registrierter Ordner fehlt oder wurde verändert. Wähle unten eine neue Position oder entferne das betroffene Paket.","");
                MaintenanceStatus="Automatischer Abgleich wartet auf die Korrektur der betroffenen Zuordnung.";
                return;
            }
            MaintenanceStatus=contentNeedsHelp?"Abgleich wartet auf Unterstützung.":"Abgleich wartet auf die automatische Fortsetzung.";
        };
    }
    /// <summary>
    /// One maintenance pass; each early return abandons the rest of the pass, so the order below
    /// decides which work can run while other work is still pending.
    /// </summary>
    async Task RunMaintenance()
    {
        ResumeUpdateAfterAuthorization();
        // Flight preparation is cancelled when an application handoff is prepared or when no
        // flight is running.
        if(flightPreparationBusy&&(preparedApplicationRoot!=null||!IsFlightRunning()))synchronizationCancellation?.Cancel();
        // Update polling still ticks while background content work is busy, because the
        // authorization and content ticks below may be skipped then.
        if(backgroundWorkBusy&&automaticUpdatePolling!=null&&!closing.IsCancellationRequested)await automaticUpdatePolling.TickAsync(closing.Token);
        if(!ClientWorkflowPolicy.CanRunMaintenance(ObserveWorkflow()))return;
        // Without an identity only the official removal is resumed.
        if(identity==null){await ResumeOfficialRemovalCore(closing.Token);return;}
        ShowAccess();ApplyObservedDcsSession();
        if(ClientWorkflowPolicy.Stopping(ObserveWorkflow()))return;
        // Interactive identity checks remain responsive; the work job keeps its schedule.
        if(!identityBusy||backgroundWorkBusy)await authorizationMaintenance!.TickAsync(closing.Token);ResumeUpdateAfterAuthorization();
        if(closing.IsCancellationRequested||signingOut||waitingToClose||handoffPreparing)return;
        // Pending user operations or durable processing stop the pass before any update or content
        // work.
        if(userOperationPending||durableProcessing||handoffPreparing||closing.IsCancellationRequested)return;
        if(pathsSaveRequested&&!identityBusy)SavePathsIfChanged();
        // The update job runs ahead of the other work only with a current lease and while no
        // identity work is busy.
        if(!identityBusy&&identity.CurrentLease(DateTimeOffset.UtcNow)!=null)
        {
            await RunAutomaticMaintenance("updates");
            if(userOperationPending||ClientWorkflowPolicy.Stopping(ObserveWorkflow()))return;
        }
        // A prepared application root takes priority: the handoff is attempted and nothing else
        // runs in this pass.
        if(preparedApplicationRoot!=null){TryApplicationHandoff();return;}
        await PrepareFlightContent(IsFlightRunning());
        if(flightPreparationBusy)return;
        await ProcessDurableWork();
        if(userOperationPending||durableProcessing||ClientWorkflowPolicy.Stopping(ObserveWorkflow()))return;
        if(searching)return;
        if(preparedApplicationRoot==null)await RetryAutomaticPaths();
        if(searching||ClientWorkflowPolicy.Stopping(ObserveWorkflow()))return;
        // If official removal cannot finish, local content and synchronization wait for a later
        // pass.
        if(!await ResumeOfficialRemovalCore(closing.Token))return;
        await ResumeLocalContentCore(true);
        if(userOperationPending||handoffPreparing||closing.IsCancellationRequested||signingOut)return;
        // A null result from CurrentLease with false cancels any running synchronization before
        // the status check below.
        if(identity.CurrentLease(DateTimeOffset.UtcNow,false)==null)synchronizationCancellation?.Cancel();
        // Content maintenance needs both a current lease and an authorization job whose State is
        // "Succeeded"; otherwise existing content is left in place and only the status is updated.
        if(identity.CurrentLease(DateTimeOffset.UtcNow)==null||authorizationJob?.State!="Succeeded")
        {if(identity.CurrentLease(DateTimeOffset.UtcNow,false)==null)synchronizationCancellation?.Cancel();MaintenanceStatus="Kein bestätigter Online-Abgleich. Vorhandene Inhalte bleiben erhalten.";return;}
        bool flight=IsFlightRunning();
        // When a flight has just ended (running last pass, not now) a content run is requested;
        // the flag is then updated for the next pass.
        if(wasFlightRunning&&!flight)contentMaintenance!.RequestRun();wasFlightRunning=flight;
        if(identityBusy||userOperationPending||signingOut||closing.IsCancellationRequested)return;
        // Recovery runs under identityBusy and the application operation lock, so it cannot
        // overlap a handoff; the handoff itself is tried only after both are released.
        if(preparedApplicationRoot!=null)
        {
            identityBusy=true;
            try
            {
                using var stagingHandoff=applicationOperations.TryEnter()??throw new IOException("Application handoff in progress");
                await ResumeContentRecovery(closing.Token);
            }
            finally{identityBusy=false;RefreshAccountPresentation();}
            TryApplicationHandoff();
            return;
        }
        TryApplicationHandoff();
        if(applicationHandoff||handoffPreparing)return;
        // The publisher refresh flag is consumed once: it is cleared, its readiness entry ended
        // and a content run requested.
        if(publisherContentRefreshPending)
        {
            publisherContentRefreshPending=false;
            readiness.End("publisher");
            contentMaintenance!.RequestRun();
        }
        await RunAutomaticMaintenance();TryApplicationHandoff();
    }
    /// <summary>
    /// Sets both busy flags and a fresh token source linked to closing, so RunMaintenance can
    /// cancel synchronization without closing the window; a null job ticks every content job, a
    /// name ticks only that job.
    /// </summary>
    async Task RunAutomaticMaintenance(string? job=null)
    {
        identityBusy=backgroundWorkBusy=true;synchronizationCancellation=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        try{
            if(job==null)await contentMaintenance!.TickAsync(synchronizationCancellation.Token);
            else await contentMaintenance!.TickJobAsync(job,synchronizationCancellation.Token);
        }catch(OperationCanceledException) when((userOperationPending||automaticUpdatePending)&&!closing.IsCancellationRequested&&!signingOut)
        {readiness.End("content");readiness.End("update");}
        finally{synchronizationCancellation.Dispose();synchronizationCancellation=null;backgroundWorkBusy=identityBusy=false;RefreshAccountPresentation();if(authorizationJob?.State!="Succeeded")MaintenanceStatus="Kein bestätigter Online-Abgleich. Vorhandene Inhalte bleiben erhalten.";}
    }
    public string ManagementStatus{get=>managementStatus;private set{managementStatus=value;Changed(nameof(ManagementStatus));}}
    /// <summary>
    /// Builds a new instance on every call from paths under dataRoot; without a configuration the
    /// trusted key set is empty, and the content guard is created lazily through
    /// CreateContentGuard.
    /// </summary>
    ContentManagement CreateContentManagement()=>new(Path.Combine(dataRoot,"content-state"),Path.Combine(dataRoot,"state","ops.db"),configuration?.TrustedKeys??new(),new DeferredContentGuard(CreateContentGuard));
    /// <summary>
    /// The busy flag keeps a single loop alive. The loop repeats only after
    /// LocalOperationBusyException, waiting 1000 ms between tries. Any other outcome, whether
    /// success or a reported failure, leaves after one iteration.
    /// </summary>
    async void InspectManagementWithdrawal()
    {
        if(managementInspectionBusy)return;managementInspectionBusy=true;
        try
        {
            while(!closing.IsCancellationRequested)
            {
                int delayMinutes=0;
                try
                {
                    if(CreateContentManagement().Pending().Count!=0)
                    {
                        ManagementStatus="Eine bestätigte Rücknahme ist noch offen. Sie wird nach Anmeldung und nach dem Beenden von DCS fortgesetzt.";
                        readiness.Problem("management","Verwaltungsende vorgemerkt",ManagementStatus,"Erneut versuchen");RefreshReadiness();
                    }
                }
                catch(LocalOperationBusyException){delayMinutes=1;}
                catch(Exception idEx) when(IsIdentityFailure(idEx)||idEx is Win32Exception)
                {
                    RecordFailure("management-state-failed",idEx);
                    ManagementStatus="Der gespeicherte Rücknahmeauftrag konnte nicht sicher geprüft werden. Vorhandene Dateien bleiben erhalten.";
                    readiness.Problem("management","Rücknahme prüfen",ManagementStatus,"Erneut versuchen");RefreshReadiness();
                }
                if(delayMinutes==0)break;
                await Task.Delay(1000,closing.Token);
            }
        }catch(OperationCanceledException) when(closing.IsCancellationRequested){}
        finally{managementInspectionBusy=false;}
    }
    /// <summary>
    /// Returns true when nothing is pending or the withdrawal completed. Returns false when the
    /// store is busy, content may not be managed, or DCS is running. Reported failures are rethrown
    /// after a readiness problem is set.
    /// </summary>
    async Task<bool> ResumeManagementWithdrawal(CancellationToken ct)
    {
        var management=CreateContentManagement();
        IReadOnlyList<PendingContentWithdrawal> pending;
        try{pending=management.Pending();}catch(LocalOperationBusyException){return false;}
        // An empty pending list clears any earlier management problem.
        if(pending.Count==0){readiness.Clear("management");return true;}
        if(!CanManageContent)return false;
        if(IsFlightRunning())
        {
            ManagementStatus="Verwaltungsende vorgemerkt. DCS bitte beenden; danach setzt OPS den bestätigten Auftrag fort.";
            readiness.Problem("management","DCS muss beendet werden",ManagementStatus,"Erneut versuchen");RefreshReadiness();
            return false;
        }
        ManagementStatus="Bestätigte Inhalte werden zurückgenommen und die Verwaltung wird abgeschlossen …";
        // Clearing before Begin replaces an earlier problem entry with a progress entry.
        readiness.Clear("management");
        readiness.Begin("management","Verwaltung wird beendet",ManagementStatus);RefreshReadiness();
        try
        {
            ct.ThrowIfCancellationRequested();
            await Task.Run(management.ResumeEndManagement,ct);
            ManagementStatus="Verwaltung beendet. Originaldateien wurden wiederhergestellt; private Dateien bleiben erhalten.";
            readiness.Clear("management");
            // After a completed withdrawal the in-memory content lists, rollout progress and
            // download rate are reset. Discovery is then re-applied with the existing installation
            // and profile choices so the cards reflect the unmanaged state.
            Liveries.Clear();
            Mods.Clear();
            verifiedContent=Array.Empty<InstalledContent>();
            rolloutProgress=null;
            downloadRate.SetActive(false);
            SetSyncState("Idle","");
            var result=new DiscoveryResult();result.Candidates.AddRange(InstallationChoices.Concat(ProfileChoices));
            ApplyDiscovery(result);
            Status=ManagementStatus;
            return true;
        }
        catch(Exception ex) when(IsIdentityFailure(ex)||ex is Win32Exception||ex is Microsoft.Data.Sqlite.SqliteException)
        {
            ManagementStatus="Die bestätigte Rücknahme ist noch nicht abgeschlossen. Private Änderungen bleiben erhalten; OPS versucht es erneut.";
            // The problem is recorded before rethrowing so callers still see the failure; the
            // finally ends the management entry on both paths.
            readiness.Problem("management","Rücknahme nicht abgeschlossen",ManagementStatus,"Erneut versuchen");throw;
        }finally{readiness.End("management");RefreshReadiness();}
    }
    public string UninstallStatus{get=>uninstallStatus;private set{uninstallStatus=value;Changed(nameof(UninstallStatus));Changed(nameof(UninstallStatusVisibility));}}
    /// <summary>
    /// The status line is hidden whenever the status text is empty.
    /// </summary>
    public Visibility UninstallStatusVisibility=>uninstallStatus.Length==0?Visibility.Collapsed:Visibility.Visible;
    async void UninstallOPS(object sender,RoutedEventArgs e)=>await OpenUninstall();
    /// <summary>
    /// Guarded against re-entry and refused while the window waits to close or an application
    /// handoff is running.
    /// </summary>
    async Task OpenUninstall()
    {
        if(uninstallOpening||waitingToClose||applicationHandoff)return;uninstallOpening=true;
        UninstallStatus="Windows-Deinstallation wird geöffnet. Bitte dort bestätigen oder abbrechen.";
        try
        {
            var current=new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Without an injected launcher, the base directory must be named "app"
            // (case-insensitive); the registered uninstaller is then run for its parent folder.
            if(uninstallLauncher==null&&!string.Equals(current.Name,"app",StringComparison.OrdinalIgnoreCase))
            {
                UninstallStatus="Dieser Entwicklungsordner wurde nicht mit dem Installer eingerichtet.";
                return;
            }
            await(uninstallLauncher?.Invoke()??WindowsInstallationRegistration.RunUninstallerAsync(current.Parent!.FullName));
            // The status is cleared only after the launcher task completes without a handled
            // exception.
            UninstallStatus="";
        }
        catch(Exception ex) when(IsIdentityFailure(ex)||ex is Win32Exception||ex is SecurityException)
        {
            RecordFailure("uninstall-launch-failed",ex);
            UninstallStatus="Die Deinstallation konnte nicht geöffnet werden. Bitte das GALREDOR-Setup erneut ausführen und anschließend Deinstallieren wählen. Deine Daten bleiben erhalten.";
        }
        finally{uninstallOpening=false;}
    }
    async void ChangeManagement(object sender, RoutedEventArgs e)=>await ChangeManagementCore();
    /// <summary>
    /// The selected path is captured before awaiting BeginUserOperation, so a selection change
    /// during the wait does not change the target; permission is checked again after the await.
    /// </summary>
    async Task ChangeManagementCore()
    {
        using var diagnostic=DiagnosticTrace.Begin(DiagnosticWorkflow.UserAction);
        if(!CanManageContent){Status=ContentAccessHint;return;}
        if(!CanBeginUserOperation||Selected==null)return;
        string selectedPath=Selected.Path;using var action=await BeginUserOperation("Paketaktion");
        if(action==null||!CanManageContent)return;
        if(identity==null||identity.CurrentLease(DateTimeOffset.UtcNow,false)==null){Status="Bitte zuerst die Mitgliedschaft bestätigen.";return;}
        identityBusy=true;
        try
        {
            var management=CreateContentManagement();
            // Before inspecting the selected card, close any confirmed withdrawal that
            // might have been left behind by a previous restart or Windows update.
            if(management.Pending().Count!=0){await ResumeManagementWithdrawal(closing.Token);return;}
            string path=selectedPath;
            string db=Path.Combine(dataRoot,"state","ops.db");
            if(!File.Exists(db)){Status="Bitte den Pfad zuerst bestätigen.";return;}
            // IsManaged returns null for an unknown path, which is treated like a missing
            // database; the StateStore is disposed right after the query.
            bool? managed;using(var existing=new StateStore(db))managed=existing.IsManaged(path);
            if(managed==null){Status="Bitte den Pfad zuerst bestätigen.";return;}
            if(managed==true)
            {
                // The end-management plan is computed on the thread pool; its RequiredTargets are
                // both checked against local content and listed for confirmation.
                var plan=await Task.Run(()=>management.PreviewEndManagement(path),closing.Token);
                if(Directory.Exists(Path.Combine(dataRoot,"local-content")))
                {
                    // Ending management is refused while personal packages still use any of the
                    // plan's targets.
                    if(LocalContent().UsesTargets(plan.RequiredTargets.Select(t=>t.Path)))
                    {ManagementStatus=Status="Bitte zuerst die persönlichen Pakete dieser Ziele unter „Eigene Pakete“ entfernen. Danach lässt sich die Verwaltung beenden.";return;}
                }
                string targetList=string.Join("\n",plan.RequiredTargets.Select(t=>t.Path));
                var confirmation="Verwaltung für folgende Ziele beenden?\n\n"+targetList+"\n\nNachweislich von OPS installierte Inhalte und zugehörige vorbereitete Dateien dieser Ziele werden entfernt und gesicherte Originale wiederhergestellt. Private und lediglich wiederverwendete Dateien bleiben erhalten. Verbundene Modgruppen sind vollständig enthalten. Bei laufendem DCS wird die Rücknahme vorgemerkt.";
                // The injected confirmation delegate is used when present, otherwise a Yes/No
                // message box; anything but a confirmation cancels.
                if(!(confirmManagement?.Invoke(confirmation)??MessageBox.Show(confirmation,"Verwaltung beenden",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes))return;

                // The confirmed plan is stored first, then resumed at once; if DCS is running the
                // resume returns false and the pending withdrawal is continued by later
                // maintenance.
                await Task.Run(()=>management.ConfirmEndManagement(plan,true),closing.Token);
                ManagementStatus="Verwaltungsende bestätigt und vorgemerkt.";
                contentMaintenance?.RequestRun();
                await ResumeManagementWithdrawal(closing.Token);
                return;
            }
            // Re-enabling a path cancels a pending disable first, but only with a configuration
            // and no content-sync.state file present.
            if(configuration!=null&&!File.Exists(Path.Combine(dataRoot,"content-state","content-sync.state")))
                await new LiverySynchronization(Path.Combine(dataRoot,"content-state"),configuration,() => CanManageContent,CreateContentGuard()).CancelDisableAsync(path,closing.Token);
            management.EnableManagement(path);
            ManagementStatus=Status="Verwaltung aktiviert. Beim nächsten Abgleich wird vorhandener Cache wiederverwendet.";
            contentMaintenance?.RequestRun();
            var result=new DiscoveryResult();result.Candidates.AddRange(InstallationChoices.Concat(ProfileChoices));
            ApplyDiscovery(result);
        }
        catch(Exception ex) when(IsIdentityFailure(ex)||ex is Win32Exception||ex is Microsoft.Data.Sqlite.SqliteException)
        {
            RecordFailure("management-failed",ex);Status="Die Verwaltungsänderung ist noch nicht abgeschlossen. Gespeicherte Aufträge und private Dateien bleiben erhalten.";
            // A failed change starts the withdrawal inspection so a still-pending withdrawal is
            // surfaced.
            InspectManagementWithdrawal();
        }finally{identityBusy=false;RefreshAccountPresentation();}
    }
    public bool ModmanagementEnabled=>moduleConfiguration.Modmanagement;
    public bool ModmanagementNavigationEnabled=>CanOpenSection("Modmanagement");
    public bool BackupNavigationEnabled=>CanOpenSection("Backup & Recovery");
    public bool AdministrationNavigationEnabled=>CanOpenSection("Administration");
    public Visibility ModmanagementNavigationVisibility=>ModuleNavigationVisibility("Modmanagement");
    public Visibility BackupNavigationVisibility=>ModuleNavigationVisibility("Backup & Recovery");
    public Visibility PerformanceAnalyzerNavigationVisibility=>ModuleNavigationVisibility("Performance Analyzer");
    public Visibility AutoTunerNavigationVisibility=>ModuleNavigationVisibility("Auto-Tuner");
    public Visibility FightAnalysisNavigationVisibility=>ModuleNavigationVisibility("FightAnalysis");
    /// <summary>
    /// All conditions must hold: not signing out or closing, the section exists in the feature
    /// catalog, its module configuration value is true, and the identity holds the feature now.
    /// </summary>
    bool ModuleGranted(string section)
    {
        var feature=Features.Catalog().FirstOrDefault(item=>item.Name==section);
        return !signingOut&&!closing.IsCancellationRequested&&
               feature!=null&&
               moduleConfiguration.Values().TryGetValue(section,out bool enabled)&&enabled&&
               (identity?.HasFeature(feature.Id,DateTimeOffset.UtcNow)??false);
    }
    /// <summary>
    /// Returns Visible for every section; access is controlled by the Enabled properties instead.
    /// </summary>
    Visibility ModuleNavigationVisibility(string section)=>Visibility.Visible;
    bool CanOpenSection(string section)
    {
        // Administration pages need adminAllowed and a lease whose IsAdmin is true.
        if(section=="Administration"||section=="Admin-Anleitung")return adminAllowed&&!signingOut&&(identity?.CurrentLease(DateTimeOffset.UtcNow,false)?.IsAdmin??false);
        var feature=Features.Catalog().FirstOrDefault(item=>item.Name==section);
        // Sections missing from the catalog open only if they are one of the three fixed pages;
        // among catalog sections, only Modmanagement and Backup & Recovery can open, and only when
        // granted.
        return feature==null? section=="Einstellungen"||section=="Benutzeranleitung"||section=="Rechte & Datenschutz":
               ((section=="Modmanagement"||section=="Backup & Recovery")&&ModuleGranted(section));
    }
    // Keep navigation, status, and active panel in one place so a card/profile switch
    // cannot reveal Mod management from a stale row checkbox.
    void RefreshModuleAccess()
    {
        foreach(string property in new[]{"ModmanagementNavigationEnabled","BackupNavigationEnabled","AdministrationNavigationEnabled","AdministrationVisibility"})
            Changed(property);
        foreach(string property in new[]{"ModmanagementNavigationVisibility","BackupNavigationVisibility","PerformanceAnalyzerNavigationVisibility","AutoTunerNavigationVisibility","FightAnalysisNavigationVisibility"})
            Changed(property);
        // After notifying, a section that can no longer be opened is replaced with Einstellungen.
        if(!CanOpenSection(currentSection))DisplaySection("Einstellungen");
    }
    public bool OfficialContentEnabled=>moduleConfiguration.AnyOfficial;
    public string OfficialContentState=>OfficialContentEnabled?"Aktiv":"Deaktiviert";
    /// <summary>
    /// Official content cannot be changed while any module setting is still saving.
    /// </summary>
    public bool CanChangeOfficialContent=>ModmanagementEnabled&&!ModuleSettings.Any(m=>m.Saving);
    public bool CanEditOfficialPackages=>CanEditPackages&&OfficialContentEnabled;
    public bool CanEditOfficialMods=>CanEditModPackages&&OfficialContentEnabled;
    void RefreshModuleChoices()
    {
        // Turning official content off ends the content readiness entry before the bound
        // properties and areas are refreshed.
        if(!OfficialContentEnabled)readiness.End("content");
        foreach(string property in new[]{nameof(ModmanagementEnabled),nameof(ModmanagementNavigationVisibility),nameof(OfficialContentEnabled),nameof(OfficialContentState),nameof(CanChangeOfficialContent),nameof(CanEditOfficialPackages),nameof(CanEditOfficialMods),nameof(CanChangeMods)})
            Changed(property);
        foreach(var area in OfficialAreas)area.Refresh();
        foreach(var area in BackupAreas)area.Refresh();
        RefreshAccountPresentation();
        Changed(nameof(BackupEnabled));
        Changed(nameof(BackupNavigationVisibility));
    }

}
