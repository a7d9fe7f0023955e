/*
 * Turns background work (content sync, application update, authorization checks) into status text,
 * progress and section navigation for the main window. A presentation timer calls
 * RefreshReadiness, which reads the readiness tracker, layers local and update feedback on top of
 * it, and raises change notifications for the bound status properties only when the combined
 * status differs from the one on screen. Work callbacks such as WorkStarted, WorkFailed,
 * PackageWork and PackageFailure feed that tracker and the per-row state of the catalog lists that
 * ShowCatalog builds. Performance and support recording runs on its own timer and saves on a
 * background task, which StopPerformanceRecording waits for before the final save. Navigation
 * swaps the visible section and moves the shared paths editor between the setup and settings
 * hosts.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GALREDOR.Admin;
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Builds a fingerprint of the inputs that decide which content is shown: the accepted sync
        /// preparation, the content policy without machine-specific fields, the selection
        /// preferences, the sorted target list and the three official-content toggles. Returns an
        /// empty string whenever an input is unavailable, so callers get "" instead of a partial
        /// hash.
        /// </summary>
        string ContentDisplayContext()
        {
            if(!policyUsable||HasPendingTargetChange())return"";
            string database=Path.Combine(dataRoot,"state","ops.db");
            if(!File.Exists(database))return"";
            // Only an accepted preparation with nothing pending counts; a null read, a pending
            // change or a missing accepted snapshot all give "".
            ModSyncState preparation=new ProtectedLocalState(Path.Combine(dataRoot,"content-state")).Read<ModSyncState>("content-sync.state");
            if(preparation==null||preparation.Pending!=null||preparation.Accepted==null)return"";
            using(var store=new StateStore(database)){
                // Targets become "Kind:Path" strings sorted ordinally, so the same set joins to
                // the same text in whatever order the store returns them.
                var installations=contentPolicy.Targets(store.GetTargets(true)).Select(t=>t.Kind+":"+t.Path).OrderBy(t=>t,StringComparer.Ordinal).ToArray();
                // Round-trips the policy through the wire encoding to get a separate object whose
                // fields can be cleared without changing contentPolicy.
                var targetPolicy=Wire.Decode<ClientContentPolicy>(Wire.Encode(contentPolicy));
                // Clearing session and location fields keeps a change of DCS session or folder
                // alone from changing the fingerprint.
                targetPolicy.LastDcsSession="";targetPolicy.DcsLocations.Clear();targetPolicy.Installation="";targetPolicy.SavedGames="";
                // Each part is hashed separately, and the array of those values is encoded and
                // hashed once more.
                return Wire.Hash(Wire.Encode(new[]{Wire.Hash(Wire.Encode(preparation)),Wire.Hash(Wire.Encode(targetPolicy)),Wire.Hash(Wire.Encode(SelectionPreferences())),string.Join("|",installations),
                    Wire.Hash(Wire.Encode(new[]{moduleConfiguration.OfficialEnabled("Livery"),moduleConfiguration.OfficialEnabled("Mod"),moduleConfiguration.OfficialEnabled("Mission")}))}));
            }
        }
        public bool PerformanceRecording=>performanceSession?.Active??false;
        /// <summary>
        /// Maps a stored state string to PerformanceState: "Reset" becomes Idle, and other names
        /// are parsed by enum name.
        /// </summary>
        static PerformanceState ParsePerformanceState(string state)
        {
            if(state=="Completed")return PerformanceState.Completed;
            if(state=="Reset")return PerformanceState.Idle;
            if(state=="Attention")return PerformanceState.Attention;
            // TryParse also accepts numeric strings such as "7"; IsDefined turns any number that
            // names no member into Unknown.
            return Enum.TryParse(state,out PerformanceState parsed)&&Enum.IsDefined(typeof(PerformanceState),parsed)?parsed:PerformanceState.Unknown;
        }
        /// <summary>
        /// Starts the owned trace session and sets all three channels before the timer starts, so
        /// the first tick already sees initial states.
        /// </summary>
        void InitializePerformanceRecording()
        {
            performanceSession=PerformanceTrace.StartOwned(typeof(MainWindow).Assembly.GetName().Version.ToString());
            InitializeSupportDiagnostics();
            PerformanceTrace.State(PerformanceChannel.ApplicationState,ParsePerformanceState(syncState));
            PerformanceTrace.State(PerformanceChannel.ClientWork,PerformanceState.Idle);
            PerformanceTrace.State(PerformanceChannel.Synchronization,PerformanceState.Idle);
            // The timer starts before the disk recording opens; if opening fails,
            // performanceRecording stays null and the ?. skips the file save while snapshots
            // continue.
            performanceTimer.Tick+=(s,e)=>SavePerformanceRecording();
            performanceTimer.Start();
            Changed(nameof(PerformanceRecording));
            try
            {
                // An open failure is not fatal: measurement stays in memory and only the
                // diagnostic status text changes.
                performanceRecording=new LocalPerformanceRecording(Path.Combine(dataRoot,"logs","performance"));
                performanceRecording.PreservePrevious();
            }
            catch(Exception error)when(error is not OutOfMemoryException)
            {
                DiagnosticStatus="Performanceberichte konnten nicht sicher geöffnet werden. Die Messung läuft im Arbeitsspeicher weiter und wird im Diagnosepaket erfasst.";
            }
        }
        /// <summary>
        /// Runs on every timer tick. A support sample is always captured, but a new background save
        /// starts only when the previous one has finished, so saves never overlap and ticks during
        /// a slow save skip saving.
        /// </summary>
        void SavePerformanceRecording()
        {
            CaptureSupportSample();
            if(!performanceSave.IsCompleted)return;
            // Both snapshots are taken on the UI thread before Task.Run, so the background task
            // writes fixed data.
            var report=performanceSession?.Snapshot();var support=supportDiagnostics?.Snapshot(false,CaptureSupportOperation(false));
            ScheduleAutomaticDiagnostics(report,support);
            // The two saves are caught separately, so a failed performance save does not stop the
            // support save; only a support failure reaches the UI, marshalled to the dispatcher
            // unless shutdown has started.
            performanceSave=Task.Run(()=>{
                try{performanceRecording?.Save(report);}
                catch(Exception error)when(error is not OutOfMemoryException){supportDiagnostics?.Failure(DiagnosticWorkflow.Unknown,"",error);}
                try{if(support!=null)supportDiagnostics?.Save(support);}
                catch(Exception error)when(error is not OutOfMemoryException){
                    supportDiagnostics?.Failure(DiagnosticWorkflow.Unknown,"",error);
                    if(!Dispatcher.HasShutdownStarted)Dispatcher.BeginInvoke(new Action(()=>DiagnosticStatus=
                        "Diagnosebericht konnte nicht gespeichert werden. Die Messung läuft im Arbeitsspeicher weiter; bitte Diagnosepaket exportieren."));
                }
            });
        }
        /// <summary>
        /// Ends recording. The timer stops first so no new save is scheduled, then the call blocks
        /// until any background save completes, so the final saves on this thread never run
        /// alongside it.
        /// </summary>
        void StopPerformanceRecording()
        {
            StopStorageDiagnostics();
            performanceTimer.Stop();CaptureSupportSample();var support=SupportReport(true);
            var report=performanceSession?.Stop();performanceSave.GetAwaiter().GetResult();
            DetachSupportDiagnostics();
            // The nested finally blocks save the support report and queue final diagnostics even
            // if an earlier save throws; the exception still propagates afterwards.
            try{performanceRecording?.Save(report);}
            finally{
                try{if(support!=null)supportDiagnostics?.Save(support);}
                finally{QueueFinalAutomaticDiagnostics(report,support);Changed(nameof(PerformanceRecording));}
            }
        }
        /// <summary>
        /// Returns the previous session's report, or null when no recording is open or reading
        /// fails; the failure is recorded instead of thrown.
        /// </summary>
        PerformanceReport PreviousPerformanceReport()
        {
            try{return performanceRecording?.Previous();}
            catch(Exception error)when(error is not OutOfMemoryException)
            {
                RecordFailure("performance-history-unavailable",error);
                return null;
            }
        }
        /// <summary>
        /// Prefers a live snapshot and falls back to the last saved report once no session exists.
        /// </summary>
        PerformanceReport PerformanceReport()
            =>performanceSession?.Snapshot()??performanceRecording?.Last();

        public string CurrentSection { get => currentSection; }
        System.Collections.Generic.IEnumerable<LiveryItem> ContentRows=>Liveries.Concat(Mods);
        public string StatusHeading=>displayed.Title;
        public string StatusDetail=>displayed.Detail;
        public string CompactStatusDetail=>CompactProgressText.Format(displayed.Detail,displayed.Source=="update");
        /// <summary>
        /// The explanation is shown exactly when the progress bar is hidden.
        /// </summary>
        public System.Windows.Visibility StatusExplanationVisibility
            =>ProgressVisibility!=System.Windows.Visibility.Visible?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        public string StatusNotice=>displayed.Notice;
        public System.Windows.Visibility StatusNoticeVisibility=>displayed.Notice.Length>0?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Any colour other than "Green" or "Red", including "Yellow" or an unknown value, uses the
        /// warning brush.
        /// </summary>
        public Brush StatusBrush=>displayed.Color=="Green"
            ? StatusPalette.Success
            : (displayed.Color=="Red"?StatusPalette.Error
            : StatusPalette.Warning);

        public string StatusAction=>displayed.Action;
        public System.Windows.Visibility StatusActionVisibility=>displayed.Action.Length>0?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        /// <summary>
        /// The bar appears only for yellow status that is also marked as working.
        /// </summary>
        public System.Windows.Visibility ProgressVisibility=>displayed.Color=="Yellow"&&displayed.IsWorking?
            System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        /// <summary>
        /// A null progress reads as 0 and switches the bar to indeterminate.
        /// </summary>
        public double WorkProgress=>displayed.Progress??0;
        public bool WorkIndeterminate=>displayed.Progress==null;
        /// <summary>
        /// Shows two decimals during the transfer phase of content or authorization work, otherwise
        /// floors to a whole number: 99.7 reads "99 %", and 42.356 during transfer reads "42.36 %".
        /// Null progress gives an empty string.
        /// </summary>
        public string WorkPercent=>displayed.Progress==null?"":((displayed.Source=="content"||displayed.Source=="authorization")&&contentOperationProgress!=null&&contentOperationProgress.Phase>=ContentOperationPhase.TransferringContent
            ?WorkProgress.ToString("0.00")
            :Math.Floor(WorkProgress).ToString("0"))+" %";

        /// <summary>
        /// Each section's visibility compares against the section name taken from the navigation
        /// button's Tag.
        /// </summary>
        public System.Windows.Visibility ModVisibility=>currentSection=="Modmanagement"?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility SettingsVisibility=>currentSection=="Einstellungen"?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility InformationVisibility=>currentSection=="Rechte & Datenschutz"?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility AdministrationVisibility=>currentSection=="Administration"?System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Wires timers and collection handlers; the presentation timer both refreshes status and
        /// retries a deferred close.
        /// </summary>
        void InitializePresentation()
        {
            presentationTimer.Tick+=(s,e)=>{RefreshReadiness();TryDeferredClose();};
            presentationTimer.Start();
            Closed+=(s,e)=>{presentationTimer.Stop();CloseGuide();};
            PlacePaths();
            // Emptying the livery list also clears mission packs, because ShowCatalog puts mission
            // manifests into the livery rows.
            Liveries.CollectionChanged+=(s,e)=>{ if(Liveries.Count==0){LiveryPacks.Clear();MissionPacks.Clear();} };
            Mods.CollectionChanged+=(s,e)=>{ if(Mods.Count==0){ModPacks.Clear();} };
            MissionPacks.CollectionChanged+=(s,e)=>Changed(nameof(NoOfficialMissions));
        }
        /// <summary>
        /// Update progress properties are raised on every call; the main status properties only
        /// when the new combined status differs.
        /// </summary>
        void RefreshReadiness()
        {
            PresentPublisherTransfer();
            PresentContentProgress();
            foreach(var name in new[]{nameof(UpdateProgressVisibility),nameof(UpdateProgress),nameof(UpdateIndeterminate),nameof(UpdateProgressDetail)})
                Changed(name);
            var hasLease=identity?.CurrentLease(DateTimeOffset.UtcNow,true)!=null;
            // An authorization failure is cleared only once a valid lease comes from a renewal
            // newer than the one recorded at failure; a lease from the same renewal keeps the
            // failure shown.
            if(hasLease&&authorizationFailureRevision.HasValue&&identity.RenewalRevision>authorizationFailureRevision.Value){readiness.Clear("authorization");authorizationFailureRevision=null;}
            // Local feedback is applied over the tracker state, then update feedback over that
            // result.
            var status=PresentUpdateFeedback(PresentLocalFeedback(readiness.Read(hasLease)));
            // Since && binds before ||, the bar's activity animation is off only when the source
            // is content or authorization and the operation has reached the transfer phase.
            ProgressActivity.SetActivityEnabled(ContentWorkProgressBar,status.Source!="content"&&status.Source!="authorization"||contentOperationProgress==null||contentOperationProgress.Phase<ContentOperationPhase.TransferringContent);
            // The field-by-field comparison keeps the fourteen notifications below from firing on
            // every tick when nothing changed.
            if(status.Color==displayed.Color&&status.Title==displayed.Title&&status.Detail==displayed.Detail&&
                status.Notice==displayed.Notice&&status.Source==displayed.Source&&status.Action==displayed.Action&&status.Progress==displayed.Progress&&
                status.IsWorking==displayed.IsWorking)return;
            displayed=status;
            foreach(var name in new[]{nameof(StatusHeading),nameof(StatusDetail),nameof(CompactStatusDetail),nameof(StatusExplanationVisibility),nameof(StatusNotice),nameof(StatusNoticeVisibility),
                nameof(StatusBrush),nameof(StatusAction),nameof(StatusActionVisibility),nameof(ProgressVisibility),nameof(WorkProgress),
                nameof(WorkPercent),nameof(WorkIndeterminate),nameof(QueueRetryVisibility)})Changed(name);
        }
        void Navigate(object sender,RoutedEventArgs e)=>SelectSection((string)((Button)sender).Tag);
        /// <summary>
        /// Checks access, then saves pending path edits; a failed save cancels navigation and the
        /// current section stays. Reselecting the current section skips both but still redisplays.
        /// </summary>
        void SelectSection(string section)
        {
            if(!CanOpenSection(section))return;
            if(section!=currentSection&&!SavePathsIfChanged())return;
            if(section!=currentSection)ParkGuide();
            DisplaySection(section);
        }
        void DisplaySection(string section)
        {
            currentSection=section;
            // The account menu closes on every switch, and leaving Modmanagement resets
            // updateFeedback.
            AccountMenu.Visibility=System.Windows.Visibility.Collapsed;if(section!="Modmanagement")updateFeedback=false;
            foreach(var name in new[]{nameof(CurrentSection),nameof(ModVisibility),nameof(SettingsVisibility),nameof(InformationVisibility),nameof(GuideVisibility),nameof(AdministrationVisibility),nameof(UpdateVisibility),nameof(BackupVisibility)})
                Changed(name);
            PlacePaths();
            RefreshReadiness();
        }
        /// <summary>
        /// PathsSection is a single element moved between two hosts, going to settings once setup
        /// is configured or while settings is open, else to setup. Both hosts are emptied first
        /// because a WPF element can have only one parent. Returns early while any named element is
        /// not yet available.
        /// </summary>
        void PlacePaths()
        {
            if(PathsPanel==null||SetupHost==null||SettingsPathsHost==null)return;
            var target=setupConfigured||currentSection=="Einstellungen"?SettingsPathsHost:SetupHost;
            if(ReferenceEquals(target.Content,PathsSection))return;
            SetupHost.Content=null;SettingsPathsHost.Content=null;target.Content=PathsSection;
        }
        /// <summary>
        /// Refreshes active paths, sets or clears the "paths" problem, then repositions the editor
        /// and refreshes status.
        /// </summary>
        void PathsStatus()
        {
            RefreshActivePaths();
            if(setupConfigured)readiness.Clear("paths");else readiness.Problem("paths","DCS-Zuordnung ausstehend","OPS sucht deine DCS-Ziele automatisch und erkennt die benutzte Zuordnung beim DCS-Start. Du kannst die Pfade auch manuell auswählen.","Pfad auswählen");
            PlacePaths();RefreshReadiness();
        }
        /// <summary>
        /// Routes the single status button by source and action text. Authorization comes first;
        /// "Erneut versuchen" goes to the queued retry when allowed, else to synchronization when
        /// content can be managed, else falls through to Recheck.
        /// </summary>
        void StatusActionClick(object sender,RoutedEventArgs e)
        {
            if(displayed.Source=="authorization"||displayed.Action=="Anmeldung prüfen")RecheckAuthorization(sender,e);
            else if(displayed.Action=="Erneut versuchen"&&CanRetryQueuedWork)RetryQueuedWork(sender,e);
            else if(displayed.Action=="Pfad auswählen"){SelectSection("Einstellungen");SetupExpanded=true;PathsPanel.BringIntoView();}
            else if(displayed.Action == "Update öffnen") CheckApplicationUpdate(sender, e);else if(displayed.Action=="Zugriff einrichten")AuthorizeContentAccess_Click(sender,e);
            else if(displayed.Action=="Erneut versuchen"&&CanManageContent) SynchronizeLiveries(sender,e);
            else Recheck(sender,e);
        }
        /// <summary>
        /// Pairs manifests with documents by index, so both arrays must match in length and order,
        /// and keeps only allowed ids. Rows with a known id are reused with their state, and a list
        /// is replaced only when its sequence differs.
        /// </summary>
        void ShowCatalog(SignedDocument[] documents,ContentManifest[] manifests)
        {
            displayedDocuments=documents;displayedManifests=manifests;
            var allowed=AllowedOfficialIds(displayedContentPlan,manifests,null);
            var selected=manifests.Select((manifest,i)=>new{Manifest=manifest,Document=documents[i]})
                .Where(p=>allowed.Contains(p.Manifest.Id)).ToArray();
            var nextLiveries=selected.Where(p=>p.Manifest.Type=="Livery"||p.Manifest.Type=="Mission")
                .Select(p=>Liveries.FirstOrDefault(r=>r.Id==p.Manifest.Id)??new LiveryItem{Id=p.Manifest.Id,Payload=p.Document.Payload,
                    Name=p.Manifest.Name,Version=p.Manifest.Version,Rights=p.Manifest.Rights,Aircraft=p.Manifest.Root.Split('/')[1]}).ToArray();
            var nextMods=selected.Where(p=>p.Manifest.Type=="Mod")
                .Select(p=>Mods.FirstOrDefault(r=>r.Id==p.Manifest.Id)??new ModItem{Id=p.Manifest.Id,Payload=p.Document.Payload,
                    Name=p.Manifest.Name,Version=p.Manifest.Version,Rights=p.Manifest.Rights,Aircraft=p.Manifest.Target=="DcsInstallation"?"DCS-Installation":"Saved Games"}).ToArray();
            // Clearing a list fires the handler that clears packs at count zero; GroupPackages
            // rebuilds them right after.
            if(!Liveries.SequenceEqual(nextLiveries)){Liveries.Clear();foreach(var row in nextLiveries)Liveries.Add(row);}
            if(!Mods.SequenceEqual(nextMods)){Mods.Clear();foreach(var row in nextMods)Mods.Add(row);}
            GroupPackages(manifests.Where(m=>allowed.Contains(m.Id)).ToArray());
        }
        /// <summary>
        /// Re-invokes itself synchronously on the UI thread, remembers the active package and marks
        /// its row as checking unless it is already ready.
        /// </summary>
        void PackageWork(string id)
        {
            if(!base.Dispatcher.CheckAccess()){base.Dispatcher.Invoke(new System.Action(()=>PackageWork(id)));return;}
            activePackageId=id;var row=ContentRows.FirstOrDefault(r=>r.Id==id);
            if(row!=null&&!row.Ready)row.SetState("Vorhandene Dateien werden geprüft","Yellow");
        }
        void PackageFailure()
        {
            if(!base.Dispatcher.CheckAccess()){base.Dispatcher.Invoke(new System.Action(PackageFailure));return;}
            // With no active package every row, ready or not, gets the failed text; otherwise
            // not-ready rows get "pending / interrupted" and the active row "failed". All are red.
            foreach(var row in ContentRows.Where(row=>activePackageId==null||!row.Ready||row.Id==activePackageId))
                row.SetState(activePackageId==null||row.Id==activePackageId?"Abgleich fehlgeschlagen":"Download ausstehend / unterbrochen","Red");
            activePackageId=null;
        }
        void WorkStarted(ContentManifest manifest)
        {
            // The journey kind is Unknown while a user operation or durable processing is pending,
            // otherwise Synchronize.
            if(activeWork=="content"&&displayedContentPlan!=null)DiagnosticJourney.Write(JourneyWork.Transfer,userOperationPending||durableProcessing?JourneyKind.Unknown:JourneyKind.Synchronize,displayedContentPlan.SnapshotHash);
            if(activeWork=="content"){PackageWork(manifest.Id);SetSyncState("Checking","");}
            if(activeWork=="update")lock(telemetryGate){
                // Timer, work progress and estimate are reset together under telemetryGate,
                // starting from zero bytes of the manifest's total.
                downloadTime.Restart();workProgress=new ContentWorkProgress(new[]{manifest});
                localPreparationEstimate.Reset();localPreparationEstimate.Report(0,workProgress.TotalBytes);
            }
            // The update's download progress is reported at half scale.
            if(activeWork=="update")readiness.Begin("update","GALREDOR wird aktualisiert","Update wird heruntergeladen und geprüft.",CurrentWorkProgress()*.5);
        }
        /// <summary>
        /// Content failures go to ContentFailure; other sources end their work first. HTTP errors,
        /// timeouts and server status 408, 429 or 500 and above count as availability problems.
        /// </summary>
        void WorkFailed(string source,Exception ex)
        {
            if(source=="content"){ContentFailure(ex);return;}
            if(source=="update")updatePresentationError=true;
            readiness.End(source);
            var availability=ex is HttpRequestException||ex is TaskCanceledException||(ex is ServerApiException api&&(api.Status==408||api.Status==429||api.Status>=500));
            // A cancellation during close or sign-out ends the work without any message.
            if(ex is OperationCanceledException&&(closing.IsCancellationRequested||signingOut))return;
            if(source=="authorization")
            {
                // Records the renewal revision so RefreshReadiness clears this failure only after
                // a newer renewal.
                authorizationFailureRevision=identity?.RenewalRevision;
                // An unreachable authorization check becomes a waiting state instead of a problem.
                if(availability){readiness.Waiting(source,"Anmeldeprüfung nicht erreichbar","OPS wartet auf die Verbindung und prüft die Freigabe automatisch erneut. Vorhandene Inhalte bleiben erhalten.");RefreshAccountPresentation();return;}
                readiness.Problem(source,availability?"Anmeldeprüfung nicht erreichbar":"Anmeldefreigabe konnte nicht geprüft werden",
                    availability?"Die Verbindung für die erneute Anmeldeprüfung ist derzeit nicht verfügbar. OPS versucht es automatisch erneut.":
                    "Die neue Anmeldefreigabe konnte nicht sicher geprüft werden. OPS versucht die Prüfung erneut; vorhandene Inhalte bleiben erhalten.","Anmeldung prüfen");
                RefreshAccountPresentation();return;
            }
            // The detail text is chosen by exception type in order. The action is "Zugriff
            // einrichten" only for an unavailable file service or denied private-folder access, so
            // StatusActionClick opens access setup; everything else offers a retry.
            readiness.Problem(source,source=="authorization"?"Verbindung unterbrochen":source=="update"?"Update fehlgeschlagen":(availability?"Download fehlgeschlagen":"Synchronisierung angehalten"),
                ex is ContentFolderAccessException per2?(per2.TargetKind==DcsPathKind.PrivateFolder?"Windows verweigert den Schreibzugriff auf den DCS-Ordner. Richte den GALREDOR Systemdienst für diese Installation ein; Windows fragt dafür einmal nach deiner Freigabe.":
                "Windows verweigert den Schreibzugriff auf den Saved-Games-Ordner. Bitte den gewählten Ordner und seine Berechtigungen prüfen."):
                ex is FileServiceUnavailableException?"Der GALREDOR Systemdienst ist nicht verfügbar. Bitte den Zugriff erneut einrichten.":
                ex is UnauthorizedAccessException?"Die erforderliche Freigabe ist nicht verfügbar. Bitte Verbindung und Anmeldung erneut prüfen.":
                availability?"Verbindung zum GALREDOR-Server konnte nicht hergestellt werden. Ein erneuter Versuch folgt automatisch.":
                ex is CryptographicException||ex is InvalidDataException?"Die empfangenen Daten konnten nicht sicher geprüft werden. Vorhandene Inhalte bleiben erhalten.":
                "Dateien sind nicht verfügbar oder wurden außerhalb von GALREDOR verändert. Private Dateien bleiben erhalten.",
                ex is FileServiceUnavailableException||(ex is ContentFolderAccessException acl&&acl.TargetKind==DcsPathKind.PrivateFolder)?"Zugriff einrichten":"Erneut versuchen");
            RefreshAccountPresentation();
        }
    }
}
