/*
 * Prepares and uploads a single livery package, loads each admin tab's data on demand, and runs
 * the periodic maintenance pass. Reads go through ReadAdmin or ReadAdminBytes. Both bound each
 * request by a deadline linked to the closing token, and both drop the result once loadingEpoch
 * has moved on. ClearSectionLoading increments that epoch, so any load still in flight ends
 * without touching the cleared state. Each wrapped tab has a SectionLoad record holding its
 * running task, its next allowed refresh time, and its feedback text and retry button. The livery
 * state in preparedLivery, pending and simpleUploadId is persisted to pending-upload.json, so an
 * interrupted upload can be resumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable{
    /// <summary>
    /// Shows the prepared manifest in the import panel. The name box is editable only while no
    /// simple upload id exists, because after that the name is already part of the persisted draft
    /// request.
    /// </summary>
    void ShowLivery(){
        if(preparedLivery is null)return;
        var m=preparedLivery.Manifest;
        importPackageName.Text=m.Name;
        importPackageName.IsReadOnly=simpleUploadId is not null;
        importSummary.Text=$"{m.Name}{Environment.NewLine}{m.Files.Count} Dateien · {CompactProgressText.Size(preparedLivery.Bytes)}{Environment.NewLine}Ziel: {m.Root}{Environment.NewLine}Interne Version: {m.Version}";
        importFiles.ItemsSource=m.Files.Select(f=>new{Path=f.Path,Size=f.Size}).ToArray();
    }
    async Task UploadPreparedLivery(){
        if(preparedLivery is null) throw new ImportProblem("Bitte zuerst eine Livery auswählen.");
        // Refreshes before the revision comparison below, so the check uses the state just read
        // rather than an earlier one.
        await Refresh();
        if(repository is null||api is null)throw new UnauthorizedAccessException();
        // The manifest was built against BaseRevision, so a moved published revision stops the
        // upload before anything is written or replaced.
        if(repository.Revision!=preparedLivery.BaseRevision)throw new ImportProblem("Der veröffentlichte Stand hat sich geändert. Bitte die Quelle erneut auswählen; es wurde nichts ersetzt.");
        // On a first attempt, validates the name, builds a draft with a fresh id and persists it
        // before uploading, so a failure after this point can be resumed by ResumeLivery. On a
        // resumed attempt simpleUploadId is already set and this block is skipped.
        if(simpleUploadId is null){
            var name=importPackageName.Text.Trim();
            // For example, an empty name, a 121-character name and a name containing a tab
            // character are all rejected here.
            if(name.Length==0||name.Length>120||name.Any(char.IsControl))throw new ImportProblem("Bitte einen lesbaren Paketnamen mit höchstens 120 Zeichen eingeben.");
            preparedLivery.Manifest.Name=name;
            var request=new DraftRequest{Id=Wire.RandomId(),BaseRevision=preparedLivery.BaseRevision,Manifest=preparedLivery.Manifest,RightsEvidence=preparedLivery.RightsEvidence};
            AdministrationRules.Draft(request);
            pending=new PendingUpload{Request=request,Source=preparedLivery.Source,SimpleImport=true};
            store.Write("pending-upload.json",pending);
            simpleUploadId=request.Id;
            importPackageName.IsReadOnly=true;
        }
        // The in-memory pending upload must still be the simple-import request with this exact id;
        // otherwise the user has to reopen the upload instead of sending some other request.
        if(pending is null||pending.Request.Id!=simpleUploadId||!pending.SimpleImport)throw new ImportProblem("Bitte den Livery-Upload erneut öffnen.");
        await Upload();
        status.Text="Livery vollständig hochgeladen. „Verteilen“ veröffentlicht sie für Mitglieder.";
    }
    /// <summary>
    /// Rebuilds preparedLivery from the saved request and reruns the normal upload path. Because
    /// simpleUploadId is set first, UploadPreparedLivery reuses the saved draft instead of creating
    /// a new one. Bytes and RightsEvidence are not set here.
    /// </summary>
    async Task ResumeLivery(){
        var saved=store.Read<PendingUpload>("pending-upload.json");
        // SimpleImport is tested before the manifest is touched, so a record that is not a simple
        // import is rejected without reading its Request.
        if(saved is null||!saved.SimpleImport||saved.Request.Manifest.Type!="Livery")throw new ImportProblem("Es gibt keinen gespeicherten einfachen Livery-Upload. Bitte eine Quelle auswählen.");
        AdministrationRules.Draft(saved.Request);
        pending=saved;
        simpleUploadId=saved.Request.Id;
        preparedLivery=new PreparedContent{Source=saved.Source,Manifest=saved.Request.Manifest,BaseRevision=saved.Request.BaseRevision};
        ShowLivery();
        await UploadPreparedLivery();
    }
    /// <summary>
    /// Discards the livery selection and any stopped distribution job. The persisted pending upload
    /// is overwritten with an empty record only when it belongs to the simple import, so other
    /// pending uploads stay stored. Returns a completed task to match the asynchronous action
    /// signature.
    /// </summary>
    Task ClearLivery(){
        if(store.Read<DistributionJob>("distribution-job.json")is not null)Distribution().DiscardStopped();
        if(pending?.SimpleImport is true){
            store.Write("pending-upload.json",new PendingUpload());
            pending=null;
        }
        preparedLivery=null;
        simpleUploadId=null;
        importFiles.ItemsSource=null;
        importPackageName.Text="";
        importPackageName.IsReadOnly=true;
        importSummary.Text="Auswahl verworfen. Veröffentlichte Inhalte bleiben unverändert.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends a GET whose deadline is linked to closing. Rollout paths get rolloutReadBudget, and
    /// every other path gets adminReadBudget. A 500, 502, 503 or 504 response is retried exactly
    /// once, within the same deadline.
    /// </summary>
    async Task<T> ReadAdmin<T>(string path){
        if(api is null)throw new UnauthorizedAccessException();
        var epoch=loadingEpoch;
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        deadline.CancelAfter(path.StartsWith("/api/v1/admin/rollouts/",StringComparison.Ordinal)?rolloutReadBudget:adminReadBudget);
        T result;
        try{
            result=await api.Send<T>("GET",path,null,deadline.Token);
        }catch(ServerApiException error) when(error.Status==500||error.Status==502||error.Status==503||error.Status==504){
            // The jitter adds between 0 and 255 ms, so the wait lasts 250 to 505 ms before the
            // single retry.
            await Task.Delay(250+(Guid.NewGuid().GetHashCode()&255),deadline.Token);
            result=await api.Send<T>("GET",path,null,deadline.Token);
        }
        // Checked after the await because the view may have begun closing while the response was
        // arriving.
        closing.Token.ThrowIfCancellationRequested();
        // If ClearSectionLoading ran during the read, the result belongs to cleared state and is
        // turned into a cancellation.
        if(epoch!=loadingEpoch)throw new OperationCanceledException();
        return result;
    }
    /// <summary>
    /// Follows the same deadline and epoch rules as ReadAdmin, but always uses the admin budget and
    /// has no retry on server errors.
    /// </summary>
    async Task<byte[]> ReadAdminBytes(string path){
        if(api is null)throw new UnauthorizedAccessException();
        var epoch=loadingEpoch;
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        deadline.CancelAfter(adminReadBudget);
        var result=await api.Bytes("GET",path,null,deadline.Token);
        closing.Token.ThrowIfCancellationRequested();
        if(epoch!=loadingEpoch)throw new OperationCanceledException();
        return result;
    }
    /// <summary>
    /// Wraps every tab except the batch and legacy import tabs in a DockPanel whose top strip holds
    /// that tab's feedback text and retry button. The original content is detached before it is
    /// added to the new panel, because a WPF element can have only one logical parent.
    /// </summary>
    void InitializeSectionLoading(){
        foreach(var tab in tabs.Items.OfType<TabItem>().Where(t=>t!=batchTab&&t!=legacyImportTab)){
            var state=new SectionLoad();
            state.Feedback.Visibility=Visibility.Collapsed;
            sectionLoads.Add(tab,state);
            var content=(UIElement?)tab.Content;
            tab.Content=null;
            var shell=new DockPanel();
            var feedback=new StackPanel();
            feedback.Children.Add(state.Feedback);
            feedback.Children.Add(state.Retry);
            DockPanel.SetDock(feedback,Dock.Top);
            shell.Children.Add(feedback);
            shell.Children.Add(content);
            tab.Content=shell;
            // Retry forces the load, bypassing the Next throttle.
            state.Retry.Click+=async(_,_)=>await LoadSection(tab,true);
        }
        // SelectionChanged also bubbles up from nested selectors, so only events raised by tabs
        // itself count. The diagnostic tab is loaded with force on selection, because LoadSection
        // ignores that tab unless forced.
        tabs.SelectionChanged+=async(s,e)=>{
            if(!ReferenceEquals(e.Source,tabs)||!initialized)return;
            if(IsVisible&&ReferenceEquals(tabs.SelectedItem,diagnosticTab))await LoadSection(diagnosticTab,true);
            else await RefreshOptionalVisible();
        };
    }
    /// <summary>
    /// Increments loadingEpoch first so every in-flight read and section load discards its result
    /// instead of writing into the reset state. Setting Running to null and Next to MinValue makes
    /// the next LoadSection start a fresh load immediately rather than await an abandoned one.
    /// </summary>
    void ClearSectionLoading(){
        loadingEpoch++;
        membersFingerprint="";
        memberNames.Clear();
        memberRemovalRows.Clear();
        RefreshMemberRemoval();
        reportedDevices.Clear();
        nextReportedDevices=DateTimeOffset.MinValue;
        nextStorageLoad=DateTimeOffset.MinValue;
        nextRolloutAssignments=DateTimeOffset.MinValue;
        diagnosticPreloadStarted=false;
        diagnosticPreload=null;
        membersPreloadStarted=false;
        membersPreload=null;
        currentRosterRead=null;
        ClearFeatureCache();
        foreach(var state in sectionLoads.Values){state.Running=null;state.Next=DateTimeOffset.MinValue;state.Feedback.Text="";state.Retry.Visibility=Visibility.Collapsed;}
    }
    /// <summary>
    /// Before initialization, this only attempts the preload, honoring nextAdminAttempt unless
    /// forced. The batch tab has no SectionLoad, so it refreshes and continues distribution through
    /// Run, and then refreshes storage.
    /// </summary>
    async Task RefreshVisible(bool force=false){
        if(closing.IsCancellationRequested)return;
        if(!initialized){if(force||DateTimeOffset.UtcNow>=nextAdminAttempt)await PreloadAsync();return;}
        if(!tabs.IsEnabled)return;
        if(ReferenceEquals(tabs.SelectedItem,batchTab)){
            await Run(async()=>{await Refresh();await ContinueDistribution();});
            await RefreshStorage(force);
            return;
        }
        if(tabs.SelectedItem is TabItem selected)await LoadSection(selected,force);
    }
    Task RefreshRolloutBackground(){
        if(!initialized||!tabs.IsEnabled||closing.IsCancellationRequested)return Task.CompletedTask;
        // Finds the tab by its header text and loads it unforced, so the 4-second rollout throttle
        // in LoadSectionCore limits how often this reads.
        var rollout=tabs.Items.OfType<TabItem>().FirstOrDefault(t=>Equals(t.Header,"Piloten-Rollout"));
        return rollout is null?Task.CompletedTask:LoadSection(rollout,false);
    }
    /// <summary>
    /// Starts the members load at most once per ClearSectionLoading cycle, and later calls get the
    /// same task. While no members tab exists, the started flag stays unset and nothing runs.
    /// </summary>
    Task PreloadMembers(){
        if(!initialized||!tabs.IsEnabled||closing.IsCancellationRequested)return Task.CompletedTask;
        if(membersPreloadStarted)return membersPreload??Task.CompletedTask;
        var members=tabs.Items.OfType<TabItem>().FirstOrDefault(t=>Equals(t.Header,"Freigaben"));
        if(members is null)return Task.CompletedTask;
        membersPreloadStarted=true;
        return membersPreload=LoadSection(members,false);
    }
    Task PreloadDiagnostics(){
        if(!initialized||!tabs.IsEnabled||closing.IsCancellationRequested||diagnosticTab is null||!sectionLoads.TryGetValue(diagnosticTab,out var state))return Task.CompletedTask;
        if(diagnosticPreloadStarted)return diagnosticPreload??Task.CompletedTask;
        diagnosticPreloadStarted=true;
        // Unlike LoadSection, this path loads the diagnostic tab without force. It reuses a load
        // that is still running instead of starting a second one alongside it.
        return diagnosticPreload=state.Running is null||state.Running.IsCompleted?state.Running=LoadSectionCore(diagnosticTab,state,LoadDiagnostics):state.Running;
    }
    Task RefreshOptionalVisible(){
        if(!initialized||!IsVisible||!tabs.IsEnabled||closing.IsCancellationRequested)return Task.CompletedTask;
        if(ReferenceEquals(tabs.SelectedItem,batchTab))return RefreshStorage(false);
        return tabs.SelectedItem is TabItem tab?LoadSection(tab,false):Task.CompletedTask;
    }
    /// <summary>
    /// Concurrent callers share the running task. Otherwise an unforced call waits for Next: a
    /// rollout load that succeeds at time t leaves unforced calls idle until t plus 4 seconds, and
    /// other tabs until t plus 30 seconds.
    /// </summary>
    Task LoadSection(TabItem tab,bool force){
        if(!sectionLoads.TryGetValue(tab,out var state)||!tabs.IsEnabled||closing.IsCancellationRequested||ReferenceEquals(tab,diagnosticTab)&&!force)return Task.CompletedTask;
        if(state.Running is not null&&!state.Running.IsCompleted)return state.Running;
        if(!force&&DateTimeOffset.UtcNow<state.Next)return Task.CompletedTask;
        return state.Running=LoadSectionCore(tab,state);
    }
    /// <summary>
    /// Waits for the tab's current load and then checks that the same tab is still selected. The
    /// action then runs as that tab's load, so its failure appears in that tab's feedback strip.
    /// </summary>
    async Task RunSelectedRead(Func<Task> action){
        if(tabs.SelectedItem is not TabItem tab||!sectionLoads.TryGetValue(tab,out var state)||!tabs.IsEnabled)return;
        if(state.Running is not null&&!state.Running.IsCompleted)await state.Running;
        if(closing.IsCancellationRequested||!tabs.IsEnabled||!ReferenceEquals(tabs.SelectedItem,tab))return;
        await(state.Running=LoadSectionCore(tab,state,action));
    }
    async Task LoadSectionCore(TabItem tab,SectionLoad state,Func<Task>? action=null){
        // A null from TryEnter ends the load quietly, without feedback and without moving Next.
        using var operation=Operations.TryEnter();
        if(operation is null)return;
        var epoch=loadingEpoch;
        state.Feedback.Text="";
        state.Feedback.Visibility=Visibility.Collapsed;
        state.Retry.Visibility=Visibility.Collapsed;
        try{
            if(action is not null)await action();
            else switch(tab.Header as string){
                case "Freigaben":await RefreshMembers();break;
                case "Piloten-Rollout":await RefreshRollouts();break;
                case "Diagnose":await LoadDiagnostics();break;
                case "Verlauf":await RefreshHistorySummary();break;
            }
            // A changed epoch means ClearSectionLoading already reset this state, so the stale
            // load must not schedule Next.
            if(epoch!=loadingEpoch)return;
            state.Next=DateTimeOffset.UtcNow.AddSeconds(Equals(tab.Header,"Piloten-Rollout")?4:30);
            state.Feedback.Text="";
        }catch(Exception ex) when(ex is not OutOfMemoryException){
            if(closing.IsCancellationRequested||epoch!=loadingEpoch)return;
            // A 401 or 403 locks the whole view and raises AccessDenied instead of showing per-tab
            // feedback.
            if(ex is ServerApiException api&&api.Status is 401 or 403){Lock();AccessDenied?.Invoke(this,EventArgs.Empty);return;}
            state.Feedback.Text=ReferenceEquals(tab,diagnosticTab)?"Fehlerberichte konnten nicht vollständig geladen werden. Der letzte Stand bleibt sichtbar.":ex is OperationCanceledException?"Die Abfrage dauert zu lange. Der letzte Stand bleibt sichtbar; erneut laden oder kurz warten.":"Dieser Bereich konnte nicht aktualisiert werden. Der letzte Stand bleibt sichtbar.";
            // The diagnostic tab gets no retry button. Every other failure shows the button and
            // allows an automatic reload 30 seconds later.
            state.Feedback.Visibility=Visibility.Visible;state.Retry.Visibility=ReferenceEquals(tab,diagnosticTab)?Visibility.Collapsed:Visibility.Visible;state.Next=DateTimeOffset.UtcNow.AddSeconds(30);
        }
    }
    /// <summary>
    /// Keeps only devices whose DiscordId appears among the rollout subjects. The removal rows are
    /// rebuilt on every call, because their tokens come from this rollout read. The matrix is
    /// rebuilt only when the fingerprint over devices, rollout items and own subject has changed.
    /// </summary>
    async Task RefreshMembers(){
        var devices=await ReadDevices();
        var rollout=await ReadCurrentRollout();
        var visible=new HashSet<string>(rollout.Items.Select(p=>p.Subject),StringComparer.Ordinal);
        devices=devices.Where(d=>visible.Contains(d.DiscordId)).ToList();
        var ownSubject=identity?.CurrentLease(DateTimeOffset.UtcNow,true)?.Subject;
        // The administrator's own subject gets no removal row. A duplicated Subject makes
        // ToDictionary throw, which surfaces as this tab's load failure.
        memberRemovalRows=rollout.Items.Where(p=>p.Subject!=ownSubject).ToDictionary(p=>p.Subject,StringComparer.Ordinal);
        var fingerprint=Wire.Hash(Wire.Encode((devices,rollout.Items,ownSubject)));
        if(fingerprint==membersFingerprint){RefreshMemberRemoval();RefreshFeatureMatrix();return;}
        var rows=MemberRows(devices);
        var matrixRows=rows.Where(r=>((MemberRow)r).Discord!=ownSubject).ToList();
        BindMemberMatrix(matrixRows);
        // Diagnostic facts may include the administrator's own account.
        SetDiagnosticPilots(rows);
        membersFingerprint=fingerprint;
        RefreshMemberRemoval();
    }
    /// <summary>
    /// Reads only the first 50 history entries. Rendering is skipped when the head and revision
    /// match what is already shown, except that changed member names still trigger a re-render.
    /// </summary>
    async Task RefreshHistorySummary(){
        if(repository is null)return;
        var namesChanged=RememberMemberNames(await ReadDevices());
        var headPage=await ReadAdmin<PublicationPage>("/api/v1/admin/history?offset=0&limit=50");
        // A page with more than 50 items is rejected, and so is one whose next offset differs from
        // the number of items returned, since the next page must begin right after these.
        if(headPage.Items is null||headPage.Items.Count>50||
           (headPage.NextOffset is {} first&&first!=headPage.Items.Count))
            throw new InvalidDataException("Invalid history page");
        if(historyHead==headPage.Head&&historyRevision==repository.Revision&&historyRows.Count>0){if(namesChanged)RenderHistory();return;}
        SetHistory(new(){Revision=repository.Revision,HistoryHead=headPage.Head,History=headPage.Items,
            HistoryPaged=true,HistoryNextOffset=headPage.NextOffset});
    }
    /// <summary>
    /// Works like LoadSection for the storage indicator: a running read is shared, and unforced
    /// calls wait until nextStorageLoad.
    /// </summary>
    Task RefreshStorage(bool force){
        if(storageLoad is not null&&!storageLoad.IsCompleted)return storageLoad;
        if(!force&&DateTimeOffset.UtcNow<nextStorageLoad)return Task.CompletedTask;
        return storageLoad=RefreshStorageCore();
    }
    async Task RefreshStorageCore(){
        using var operation=Operations.TryEnter();
        if(operation is null)return;
        var epoch=loadingEpoch;
        try{
            var status=await ReadAdmin<PublisherStorageStatus>("/api/v1/admin/storage");
            if(epoch!=loadingEpoch)return;
            storageIndicator.Text=StorageSummary(status);storageIndicator.Visibility=Visibility.Visible;
            nextStorageLoad=DateTimeOffset.UtcNow.AddSeconds(60);
        }catch(Exception ex) when(ex is not OutOfMemoryException){
            if(closing.IsCancellationRequested||epoch!=loadingEpoch)return;
            if(ex is ServerApiException api&&api.Status is 401 or 403){Lock();AccessDenied?.Invoke(this,EventArgs.Empty);return;}
            // A failure also waits 60 seconds, so a failing server is not queried more often than
            // a working one.
            storageIndicator.Text="Server: Speicherabfrage fehlgeschlagen";storageIndicator.Visibility=Visibility.Visible;nextStorageLoad=DateTimeOffset.UtcNow.AddSeconds(60);
        }
    }
    /// <summary>
    /// Treats network errors, timeouts surfacing as TaskCanceledException, 408, 429 and any status
    /// of 500 or above as transient.
    /// </summary>
    static bool TransientPublisherFailure(Exception error)=>error is HttpRequestException or TaskCanceledException||
        (error is ServerApiException api&&(api.Status is 408 or 429||api.Status>=500));
    /// <summary>
    /// Runs one maintenance pass. Without a push connection, rollouts refresh fire-and-forget. With
    /// push, pending client changes are sent, and a failed selected tab is retried once its Next
    /// has passed. After that, unless other work is pending or the pass is backing off, it preloads
    /// or resumes approved distribution. Any failure other than shutdown backs off for five
    /// minutes.
    /// </summary>
    async Task MaintainAdministration(){
        if(closing.IsCancellationRequested||identity?.HasDevice!=true)return;
        if(initialized&&!PushConnected)_=RefreshRolloutBackground();
        if(PushConnected&&pendingServerChanges!=ClientChanges.None)await NotifyServerChanges(ClientChanges.None);
        if(PushConnected&&IsVisible){
            if(tabs.SelectedItem is TabItem selected&&sectionLoads.TryGetValue(selected,out var state)
                &&state.Retry.Visibility==Visibility.Visible&&DateTimeOffset.UtcNow>=state.Next)
                await LoadSection(selected,true);
        }
        if(busy||batchResetPending||importSelectionPending||batchActionPending||DateTimeOffset.UtcNow<nextAdminAttempt)return;
        try{
            if(!initialized){await PreloadAsync();return;}
            await ResumeApprovedDistributionAsync();
            if(!PushConnected&&IsVisible&&!busy&&!closing.IsCancellationRequested&&DateTimeOffset.UtcNow>=nextAdminAttempt)
                await RefreshVisible();
        }catch(OperationCanceledException) when(closing.IsCancellationRequested){
        }catch(Exception ex) when(ex is not OutOfMemoryException){nextAdminAttempt=DateTimeOffset.UtcNow.AddMinutes(5);
            DiagnosticTrace.Write(DiagnosticWorkflow.Maintenance,DiagnosticAction.SaveState,ex);status.Text="Der gespeicherte Auftrag konnte nicht geprüft werden. Bitte die Diagnose ansehen; vorhandene Daten bleiben erhalten.";}
    }
    async Task<bool> HasDuePublisherWork(){
        var now=DateTimeOffset.UtcNow;
        // Both times are sampled on the calling thread before the file reads move to a worker
        // thread.
        var batchDue=now>=nextBatchAttempt;
        var legacyDue=now>=nextDistributionAttempt;
        return await Task.Run(()=>{
            var batch=store.Read<BatchJob>("distribution-batch.json");
            // A job in the Attention or Conflict phase never counts as due, whatever its retry
            // time.
            if(BatchWorkflow.Approved(batch)&&batch.Phase is not("Attention" or "Conflict")&&batchDue)return true;
            var job=store.Read<DistributionJob>("distribution-job.json");
            return DistributionWorkflow.Active(job)&&job.Phase is not("Attention" or "Conflict")&&legacyDue;
        },closing.Token);
    }

    // Whether the selected member row is eligible for removal.
    void RefreshMemberRemoval(){
        // An absent subject is looked up as the empty string, which leaves row null. The button
        // also requires a 64-character removal token and no feature save in progress for that
        // member.
        var subject=SelectedSubject;
        memberRemovalRows.TryGetValue(subject??"",out var row);
        removeMember.IsEnabled=!removingMember&&subject is not null&&row?.CanRemove==true
            &&row.RemovalToken.Length==64&&(!featureRows.TryGetValue(subject,out var member)||!member.Saving);
    }
    /// <summary>
    /// Repeats the enabling conditions of RefreshMemberRemoval, so a click on a button that has
    /// gone stale does nothing.
    /// </summary>
    async Task RemoveSelectedMember(){
        if(removingMember||api is null||SelectedSubject is not {} subject||
            !memberRemovalRows.TryGetValue(subject,out var row)||!row.CanRemove||row.RemovalToken.Length!=64)return;
        // Setting the flag before any await keeps the button disabled for the whole request.
        removingMember=true;RefreshMemberRemoval();
        try{
            await Run(async()=>{
                try{
                    await api.Send<RolloutRemoval>("POST","/api/v1/admin/members/"+Uri.EscapeDataString(subject)+"/rollout-removal",new RolloutRemoval{Token=row.RemovalToken},closing.Token);
                }catch(ServerApiException conflict)when(conflict.Status is 409 or 404){
                    await RefreshMembers();
                    status.Text="Die Pilotenmeldung hat sich geändert. Liste aktualisiert; bitte erneut prüfen.";return;
                }
                // Clearing the fingerprint forces RefreshMembers to rebuild the rows rather than
                // keep the matrix it already shows.
                membersFingerprint="";
                await RefreshMembers();await RefreshRollouts();
                status.Text="Pilot aus den OPS-Listen entfernt. Zugang und installierte Inhalte bleiben erhalten.";
            });
        }finally{removingMember=false;RefreshMemberRemoval();}
    }
}
