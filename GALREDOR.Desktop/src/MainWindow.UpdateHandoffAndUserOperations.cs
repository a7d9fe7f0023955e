/*
 * Prepares signed application updates in the background and later hands control to an update
 * helper process; it also runs user operations one at a time through a queue.
 * PrepareAutomaticUpdate downloads and verifies a release and then sets preparedApplicationRoot.
 * TryApplicationHandoffAsync checks that field on each call and starts the helper only when no
 * other work, process or state blocks it. ReportUpdatePreparation turns progress from both paths
 * into one readiness percentage between 50 and 99. BeginUserOperation queues a request,
 * StartNextUserRequest grants requests in order, and EndUserOperation releases the active one.
 * Both paths share the handoff flags: CanBeginUserOperation turns false once handoffPreparing or
 * applicationHandoff is set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
namespace GALREDOR.Desktop;
public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Exceptions from the download or preparation steps reach the caller. Only a run that gets to
    /// the end sets preparedApplicationRoot.
    /// </summary>
    async Task PrepareAutomaticUpdate(string install, SignedDocument document, AppRelease release, CancellationToken ct)
    {
        // The journey records a deferred refresh when a user request or an explicit update request
        // is already waiting.
        DiagnosticJourney.Write(JourneyWork.Update, updateRequestPending || userOperationPending ? JourneyKind.RefreshDeferred : JourneyKind.Refresh, release.Version);
        if(IsVisible && WindowState!=WindowState.Minimized && (updateRequestPending || currentSection!="Administration")) ShowUpdateProgress();
        // Releases with any schema other than 2 clear the prepared root, so
        // TryApplicationHandoffAsync returns early for them.
        if(release.Schema!=2)
        {
            preparedApplicationRoot=null;
            UpdateStatus="Dieses ältere Release enthält keinen vollständig aktualisierbaren Helfer. Bitte auf ein neues vollständiges Release warten.";
            return;
        }
        AutomaticUpdateContract.Require(release.Package);
        var updater=new ApplicationUpdater(Path.Combine(install,"bootstrap-state"),install,Path.Combine(install,"updates"), new ApplicationUpdateProcessGuard(),configuration!.TrustedKeys).BindAssignmentData(dataRoot);
        // A version that already failed to start, matched by version and assignment revision, is
        // not prepared again.
        if(updater.FailedAutomatically(release.Version,release.Assignment?.Revision))
        {
            preparedApplicationRoot=null;
            UpdateStatus="Version "+release.Version+" wurde nach einem fehlgeschlagenen Start zurückgestellt. OPS wartet auf ein korrigiertes Release.";
            return;
        }
        // Any running automatic path search is cancelled before the download and file copying
        // begin.
        automaticPathSearchCancellation?.Cancel();
        // A null result means no matching preparation exists yet. Otherwise the download is
        // skipped and the method goes straight to marking the update prepared.
        if(await Task.Run(()=>updater.InspectPrepared(document,ReportUpdatePreparation,ct),ct)==null)
        {
            activeWork="update";
            WorkStarted(release.Package);
            UpdateStatus="Version "+release.Version+" wird automatisch heruntergeladen und geprüft.";
            try
            {
                // The package is first fetched into install\app. Then updater.Prepare reads each
                // file back through content.OpenPrepared.
                await Task.Run(()=>content!.PrepareAsync(release.Package,Path.Combine(install,"app"),ct),ct);
                await Task.Run(()=>updater.Prepare(document,f=>content.OpenPrepared(f,ct),ReportUpdatePreparation,ct),ct);
            }
            finally
            {
                // This runs on failure or cancellation too. Readiness is reset and activeWork goes
                // back to "content" before the exception propagates.
                PerformanceTrace.State(PerformanceChannel.Update,PerformanceState.Idle);
                readiness.End("update");
                activeWork="content";
                RefreshReadiness();
            }
        }
        // The handoff path reads this field to learn which installation holds a finished update.
        preparedApplicationRoot=install;
        PerformanceTrace.State(PerformanceChannel.Update,PerformanceState.Completed);
        readiness.End("update");readiness.Clear("update");
        DiagnosticJourney.Write(JourneyWork.Update,JourneyKind.Result,release.Version);
        UpdateStatus="Version "+release.Version+" ist vorbereitet. OPS startet neu, sobald laufende Arbeiten abgeschlossen sind.";
    }

    /// <summary>
    /// Runs on worker threads during preparation, so the file count is written with Interlocked.
    /// Example: CopyingCandidate with 15 of 60 files gives 60 + 30 × 0.25 = 67.5 percent.
    /// </summary>
    void ReportUpdatePreparation(UpdatePreparationProgress progress)
    {
        updatePreparationPhase=progress.Phase.ToString();
        Interlocked.Exchange(ref updatePreparationFiles,progress.CompletedFiles);
        // Copying and repairing phases are reported as contended. Every other phase is reported as
        // busy.
        PerformanceTrace.State(PerformanceChannel.Update,progress.Phase is UpdatePreparationPhase.CopyingCandidate or UpdatePreparationPhase.RepairingHelper?PerformanceState.Contended:PerformanceState.Busy);
        var (start, span,label)=progress.Phase switch
        {
            UpdatePreparationPhase.PreparingPrevious=>(50d,10d,"Installierte Dateien prüfen"),
            UpdatePreparationPhase.CopyingCandidate=>(60d,30d,"Updatedateien kopieren"),
            UpdatePreparationPhase.VerifyingCandidate=>(60d,30d,"Updatedateien prüfen"),
            UpdatePreparationPhase.PreparingHelper=>(90d,2d,"Vorhandene Neustartdateien prüfen"),
            UpdatePreparationPhase.RepairingHelper=>(92d,5d,"Neustartdateien kopieren"),
            _=>(97d,2d,"Neustartdateien prüfen")
        };
        // A total of zero gives fraction 0, which avoids dividing by zero and shows the phase's
        // start value.
        double fraction=progress.TotalFiles==0?0:(double)progress.CompletedFiles/progress.TotalFiles;
        readiness.Begin("update","GALREDOR wird aktualisiert",label+": "+progress.CompletedFiles+" von "+progress.TotalFiles,start+span*fraction);
    }

    /// <summary>
    /// Starts the handoff without awaiting it, so the caller returns at once.
    /// </summary>
    void TryApplicationHandoff()
    {
        TryApplicationHandoffAsync();
    }

    async Task TryApplicationHandoffAsync()
    {
        // Stops a second call from overlapping one that is already preparing.
        if(handoffPreparing) return;
        // The waiting message is set before the blocking checks, so it stays visible while any of
        // them holds the handoff back.
        if(preparedApplicationRoot!=null && !applicationHandoff) UpdateStatus="Version "+offeredUpdate?.Version+" ist vorbereitet · Wartet auf abgeschlossene Aufträge und gespeicherte Einstellungen.";
        // nextHandoff is pushed one minute ahead after an identity or Win32 failure, which spaces
        // out the retries.
        if(preparedApplicationRoot==null || applicationHandoff || uninstallOpening || identityBusy || userOperationPending || durableProcessing || durableAdmissions!=0 || authorizationCheckBusy || reporting || searching || signingOut || closing.IsCancellationRequested || handoffClock.Elapsed<nextHandoff) return;
        if(pathsSaveRequested || modeSwitchBusy || waitingToClose) return;
        // A current identity lease is required. Without one the handoff waits for a later call.
        if(identity?.CurrentLease(DateTimeOffset.UtcNow,true)==null) return;
        // While any FightAnalysis process is running the handoff waits. The process handles are
        // disposed on every path.
        foreach(string name in new[]{"FightAnalysis"})
        {
            var processes=Process.GetProcessesByName(name);
            try
            {
                if(processes.Length!=0) return;
            }
            finally
            {
                foreach(var process in processes) process.Dispose();
            }
        }
        // A null fence means the operations gate refused the handoff. A non-null fence is held
        // until shutdown or disposed in finally.
        var fence=applicationOperations.TryHandoff();
        if(fence==null) return;
        handoffPreparing=true;
        RefreshAccountPresentation();
        try
        {
            // The data-root hold is taken and released at once, here and again just before the
            // helper starts.
            using(ContentManagement.HoldForApplicationUpdate(dataRoot)){}
            string install=preparedApplicationRoot;
            var updater=new ApplicationUpdater(Path.Combine(install,"bootstrap-state"),install,Path.Combine(install,"updates"),new ApplicationUpdateProcessGuard(),configuration!.TrustedKeys).BindAssignmentData(dataRoot);
            // Any phase other than "Prepared" forgets the prepared root, so later calls stop
            // trying this update.
            if(updater.Inspect()?.Phase!="Prepared")
            {
                preparedApplicationRoot=null;
                return;
            }
            var installLease=(Application.Current as App)?.BorrowInstallationBinding() ??
                throw new IOException("Running application has no installed startup lease");
            // Preparing the runner can take time, so the blocking conditions are checked again
            // right after it.
            using var runner=await updater.PrepareAndOpenRunnerAsync(dataRoot,installLease,ReportUpdatePreparation,closing.Token);
            // Returning here disposes the runner and, in finally, the fence, which leaves the
            // update prepared for a later attempt.
            if(closing.IsCancellationRequested || waitingToClose || signingOut || pathsSaveRequested || identity?.CurrentLease(DateTimeOffset.UtcNow,true)==null)
                return;
            WindowsShortcutBranding.RefreshInstalled(install);RefreshAssignedLauncherAutostart(install);
            using(ContentManagement.HoldForApplicationUpdate(dataRoot)){}
            // Inside the guard, the deferred exit is saved and the window is disabled before the
            // helper starts. The helper receives the install path, the data root and this
            // process's id.
            using(new ApplicationHandoffGuard().Acquire())
            {
                PersistDeferredExit();
                applicationHandoff=true;IsEnabled=false;
                var info=new ProcessStartInfo(runner.Executable,"--apply-managed "+QuoteUpdatePath(install)+" "+QuoteUpdatePath(dataRoot)+" " +Environment.ProcessId){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=install};
                LifecycleDiagnostics.Link(info);
                using(var child=Process.Start(info)??throw new IOException("Helper did not start"))
                    LifecycleDiagnostics.Write(LifecycleEvent.HelperStarted,LifecycleReason.Update,child.Id,targetVersion:offeredUpdate?.Version);
                Application.Current.Shutdown();
                // Moving the fence to handoffFence and nulling the local stops finally from
                // disposing it, so it stays held while the application shuts down.
                handoffFence=fence;fence=null;
            }
        }
        catch(OperationCanceledException) when(closing.IsCancellationRequested)
        {
            return;
        }
        catch(Exception error) when(IsIdentityFailure(error) || error is System.ComponentModel.Win32Exception)
        {
            // Identity and Win32 failures restore the window and schedule the next attempt one
            // minute later.
            applicationHandoff=false;IsEnabled=true;
            nextHandoff=handoffClock.Elapsed+TimeSpan.FromMinutes(1);
            UpdateStatus="Das geprüfte Update wartet auf eine sichere Übergabe. OPS versucht es automatisch erneut.";
            RecordFailure("update-handoff-deferred",error);
        }
        finally
        {
            fence?.Dispose();
            handoffPreparing=false;
            // Readiness is only cleared when no handoff happened. A started handoff keeps the
            // update state until shutdown.
            if(!applicationHandoff)
            {
                PerformanceTrace.State(PerformanceChannel.Update,PerformanceState.Idle);
                readiness.End("update");
                RefreshAccountPresentation();RefreshReadiness();
            }
        }
    }

    /// <summary>
    /// Wraps a path in double quotes for the helper's command line. For example, C:\Apps\X becomes
    /// "C:\Apps\X". A path that contains a quote is rejected, because it could not be embedded
    /// safely.
    /// </summary>
    static string QuoteUpdatePath(string path)
    {
        if(path.Contains('"')) throw new ArgumentException("Invalid update path");
        return "\""+path+"\"";
    }
    /// <summary>
    /// True while a request is active or any request is still queued.
    /// </summary>
    bool userOperationPending=>activeUserRequest!=null || userRequests.Count!=0;
    public string? UserOperationStatus=>userOperationStatus;
    public Visibility UserOperationVisibility=>string.IsNullOrEmpty(userOperationStatus)?Visibility.Collapsed:Visibility.Visible;
    bool CanBeginUserOperation=>!waitingToClose && !signingOut && !applicationHandoff && !handoffPreparing;
    /// <summary>
    /// Raises change notifications for every property whose value depends on the status text.
    /// </summary>
    void SetUserOperationStatus(string? value)
    {
        userOperationStatus=value;
        Changed(nameof(UserOperationStatus));Changed(nameof(UserOperationVisibility));Changed(nameof(QueueRetryVisibility));Changed(nameof(QueueDiscardVisibility));Changed(nameof(UpdateQueueStatus));
    }

    /// <summary>
    /// The returned task completes with a UserOperation when the request gets its turn, or with
    /// null when it is refused. Refused means now, during closing, sign-out or handoff, or later
    /// once it is dequeued.
    /// </summary>
    Task<IDisposable?> BeginUserOperation(string name="Paketaktion")
    {
        if(!CanBeginUserOperation) return Task.FromResult<IDisposable?>(null);
        var request=new UserRequest(name);
        DiagnosticJourney.Write(JourneyWork.UserRequest,JourneyKind.Waiting,name);
        userRequests.Enqueue(request);
        RefreshUserQueue();
        // The task is discarded on purpose. StartNextUserRequest returns at once if it is already
        // running or a request is active.
        _=StartNextUserRequest();
        return request.Ready.Task;
    }

    async Task StartNextUserRequest()
    {
        // The two guards allow only one active request and one loop draining the queue.
        if(startingUserRequest || activeUserRequest!=null)return;
        startingUserRequest=true;
        try
        {
            while(userRequests.Count>0)
            {
                var request=userRequests.Dequeue();
                // Requests dequeued after operations became blocked get null, and the loop keeps
                // draining the rest.
                if(!CanBeginUserOperation)
                {
                    request.Ready.SetResult(null);
                    continue;
                }
                activeUserRequest=request;RefreshUserQueue();
                // Background synchronization is cancelled so the user request does not wait for
                // it. The loop then polls every 25 ms until the identity, mode-switch and
                // authorization work finishes.
                if(backgroundWorkBusy)synchronizationCancellation?.Cancel();
                try
                {
                    while(identityBusy||modeSwitchBusy||authorizationCheckBusy)await Task.Delay(25,closing.Token);
                    // The state may have changed during the wait, so the check runs again.
                    if(!CanBeginUserOperation)
                    {
                        request.Ready.SetResult(null);
                        activeUserRequest=null;
                        continue;
                    }
                    request.Started=true;
                    DiagnosticJourney.Write(JourneyWork.UserRequest,JourneyKind.Start,request.Name);
                    // The loop returns with activeUserRequest still set. The next request waits
                    // until EndUserOperation clears it.
                    request.Ready.SetResult(new UserOperation(this,request));
                    return;
                }
                catch(OperationCanceledException)when(closing.IsCancellationRequested)
                {
                    // A cancellation caused by closing refuses this request, and the loop moves on
                    // to the next one.
                    request.Ready.SetResult(null);
                    activeUserRequest=null;
                }
            }
        }
        finally
        {
            startingUserRequest=false;
            RefreshUserQueue();
        }
    }

    void RefreshUserQueue()
    {
        // Example: "Paketaktion" not yet started with 2 more queued reads "Paketaktion wartet auf
        // den sicheren Abschluss des laufenden Vorgangs. Weitere Aufträge in der Warteschlange:
        // 2." When the queue is idle, the durable status is shown instead.
        string? value=userOperationPending
            ?(activeUserRequest?.Name??"Auftrag")+(activeUserRequest?.Started==true?" wird ausgeführt.":" wartet auf den sicheren Abschluss des laufenden Vorgangs.")+(userRequests.Count==0?"":" Weitere Aufträge in der Warteschlange: "+userRequests.Count+".")
            :durableStatus;
        // queueFeedback is appended, with a separating space only when some text comes before it.
        SetUserOperationStatus((value??"")+(string.IsNullOrEmpty(queueFeedback)?"":((string.IsNullOrEmpty(value)?"":" ")+queueFeedback)));
        RefreshAccountPresentation();
    }

    void EndUserOperation(UserRequest request)
    {
        // A request that is no longer the active one is ignored, so ending it twice does no harm.
        if(!ReferenceEquals(activeUserRequest,request))return;
        activeUserRequest=null;_=StartNextUserRequest();RefreshUserQueue();
    }

    /// <summary>
    /// A cached plan is reused. Otherwise the accepted queue entry is verified on a worker thread.
    /// An empty queue or a cancelled closing yields false or throws as usual.
    /// </summary>
    async Task<bool> LoadActionPlan()
    {
        if(displayedContentPlan!=null)return CanManageContent && CanBeginUserOperation;
        if(synchronization==null)return false;
        try
        {
            displayedContentPlan=await Task.Run(()=>
            {
                var queue=synchronization.InspectQueue();
                return queue.Accepted==null?null:VerifiedContentPlan.Verify(queue.Accepted,queue.Keys,0,null);
            },closing.Token);
            return !waitingToClose && CanManageContent && displayedContentPlan!=null;
        }
        catch(Exception error)when(IsIdentityFailure(error))
        {
            // Only identity failures are caught here. They are recorded, and a retry message is
            // shown.
            RecordFailure("content-action-plan",error);
            Status="Der gespeicherte Paketstand konnte nicht geprüft werden. Bitte den Abgleich erneut versuchen.";
            return false;
        }
    }

    /// <summary>
    /// A snapshot of the flags that ClientWorkflowPolicy uses to decide whether startup must keep
    /// waiting.
    /// </summary>
    ClientWorkflowState ObserveWorkflow()=>new()
    {
        HasDevice=identity?.HasDevice==true,UpdateCheckCompleted=completedUpdateCheckAt is not null,
        UpdateCheckStarted=updateCheckAttempts!=0,UpdateChecking=updateChecking,
        AuthorizationFailed=authorizationJob?.State=="Failed",Closing=closing.IsCancellationRequested,
        UpdatePending=automaticUpdatePending,UpdatePrepared=preparedApplicationRoot!=null,
        UpdateOffered=offeredUpdate!=null,ActiveUpdate=activeWork=="update",BackgroundBusy=backgroundWorkBusy,
        UserWork=userOperationPending,DurableWork=durableProcessing,UpdateRequested=updateRequestPending,
        SigningOut=signingOut,WaitingToClose=waitingToClose,FinishingClose=finishingClose,
        Handoff=applicationHandoff,PreparingHandoff=handoffPreparing,
        ServicesReady=configuration!=null && content!=null,Searching=searching,
        AutomaticSearch=automaticPathSearchCancellation!=null,ModeSwitch=modeSwitchBusy,
        SignInPending=signInCancellation!=null
    };

    /// <summary>
    /// Polls every 100 ms. It throws OperationCanceledException when the window starts closing.
    /// </summary>
    async Task WaitForInitialUpdate()
    {
        while(identityInitializing || ClientWorkflowPolicy.WaitForInitialUpdate(ObserveWorkflow()))
            await Task.Delay(100,closing.Token);
    }
    public DcsCandidate? Selected{get;set;}
    public DcsCandidate? SelectedInstallation{get;set;}
    public DcsCandidate? SelectedProfile{get;set;}
    public string? Status{get=>status;private set{status=value;Changed(nameof(Status));}}
    public string? SetupStatus
    {
        get=>setupStatus;
        private set
        {
            setupStatus=value;
            Changed(nameof(SetupStatus));Changed(nameof(SetupStatusVisibility));
        }
    }
    /// <summary>
    /// Whitespace-only status text counts as empty and hides the status.
    /// </summary>
    public Visibility SetupStatusVisibility=>string.IsNullOrWhiteSpace(SetupStatus)?Visibility.Collapsed:Visibility.Visible;
    public bool SetupExpanded
    {
        get=>setupExpanded;
        set { setupExpanded=value; Changed(nameof(SetupExpanded)); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed(string name)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
    /// <summary>
    /// The parameterless constructor uses LocalApplicationData\GALREDOR_Preview as the data path
    /// and passes null for the other four arguments.
    /// </summary>
    public MainWindow():this(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GALREDOR_Preview"),null,null,null,null){}
}
