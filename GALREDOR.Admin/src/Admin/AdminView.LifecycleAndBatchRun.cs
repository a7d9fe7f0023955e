/*
 * Manages the administration view's lifetime and drives its batch publication draft. Construction
 * either shares an identity and configuration supplied by the shell or reads them from
 * connection.json during the first preload. PreloadAsync runs a single shared initial load.
 * Dispose and Lock clear every section so the view can be loaded again. RenderBatchSnapshot merges
 * the draft, its baseline and the confirmed catalog into rows spread across three package lists,
 * keeping the user's selection. ContinueBatch resumes an approved job while reporting progress,
 * resets it when the user cancels, and schedules an exponential retry when it fails.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GALREDOR.Protocol;
using GALREDOR.Infrastructure;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    public event EventHandler AccessDenied;
    public ApplicationOperations Operations { get; set; }

    /// <summary>
    /// The margin leaves 4 units above each input and 10 below, which separates stacked label and
    /// box pairs.
    /// </summary>
    static TextBox Box(string value = "") => new() { Text = value, Margin = new Thickness(0, 4, 0, 10) };
    /// <summary>
    /// The table styles are set through resource references, so they follow later resource changes.
    /// The per-column header style is looked up once and applies only to the columns that exist at
    /// the time of the call.
    /// </summary>
    FrameworkElement CardTable(DataGrid table)
    {
        table.SetResourceReference(StyleProperty, "JgCardTable");
        table.SetResourceReference(DataGrid.ColumnHeaderStyleProperty, "JgCardTableHeader");
        table.SetResourceReference(DataGrid.CellStyleProperty, "JgCardTableCell");
        foreach (DataGridColumn column in table.Columns) column.HeaderStyle = (System.Windows.Style)FindResource("JgCardTableHeader");
        FrameworkElement viewport = GALREDOR.Presentation.PageScrolling.Table(table);
        viewport.SetResourceReference(BackgroundProperty, "JgBackground");
        return viewport;
    }
    static Button Button(string label, RoutedEventHandler click)
    {
        Button b = new() { Content = label, Margin = new Thickness(0, 0, 8, 4) };
        b.Click += click;
        return b;
    }
    /// <summary>
    /// Passing a null handler factory means the api is built without a custom message handler.
    /// </summary>
    public AdminView(string dataRoot, GALREDOR.Infrastructure.DeviceClient memberIdentity,
        GALREDOR.Infrastructure.OPSConfiguration memberConfiguration) : this(dataRoot, memberIdentity, memberConfiguration, null) { }
    internal AdminView(string dataRoot, GALREDOR.Infrastructure.DeviceClient memberIdentity,
        GALREDOR.Infrastructure.OPSConfiguration memberConfiguration, System.Func<HttpMessageHandler> handler) : this(dataRoot, handler)
    {
        // With a shared identity, Dispose leaves the identity to its owner, and PreloadAsync hides
        // the connection actions instead of reading connection.json.
        sharedIdentity = true;
        identity = memberIdentity;
        config = memberConfiguration;
        // The configuration is validated before the api is created, so an invalid configuration
        // throws before any client exists.
        config.Validate();
        api = new(config, identity, handler?.Invoke());
    }
    public void Dispose()
    {
        // The timers stop before cancellation so that no tick starts new work. Cancelling closing
        // makes pending awaits stop before they touch the UI again.
        rolloutTimer.Stop();
        timer.Stop();
        closing.Cancel();
        Lock();
        // An in-flight request owns this disposable graph until it unwinds.
        if (!busy) { api?.Dispose(); if (!sharedIdentity) identity?.Dispose(); }
    }
    public Task PreloadAsync(RepositoryView authorizedBootstrap = null)
    {
        // The timer restarts on every call that is not closing, including calls after the load has
        // finished.
        if (!closing.IsCancellationRequested) timer.Start();
        // Concurrent callers get the same pending task instead of starting a second load.
        if (initialLoad is { IsCompleted: false }) return initialLoad;
        if (closing.IsCancellationRequested) return Task.CompletedTask;
        if (initialized)
        {
            // A previously opened administration may have hidden and cleared its
            // own bootstrap while a publisher was checking out. When that
            // checkout returns, the shell's preload is the authority that
            // restores the already authorized bootstrap without reloading.
            return authorizedBootstrap is not null && !busy
                ? Run(() => RefreshPublisher(authorizedBootstrap)) : Task.CompletedTask;
        }
        // The task is stored in initialLoad before it completes, so a call that arrives while it
        // is still running returns it at the check above.
        return initialLoad = Run(async () =>
        {
            if (sharedIdentity) connectionActions.Visibility = Visibility.Collapsed;
            else
            {
                // When the file is missing, the return below skips the assignment of initialized,
                // so a later PreloadAsync call starts a fresh load.
                config = store.Read<GALREDOR.Infrastructure.OPSConfiguration>("connection.json");
                if (config is null)
                { status.Text = "Bitte die Serverkonfiguration mit öffentlichem Vertrauensschlüssel auswählen."; return; }
                Connect();
            }
            await RefreshPublisher(authorizedBootstrap);
            // The view counts as initialized only if the publisher refresh left the tabs enabled.
            // Otherwise the background preloads below are skipped.
            initialized = tabs.IsEnabled && !closing.IsCancellationRequested;
            if (initialized)
            {
                // Current status belongs on the AdminView side and must not
                // open an Install/Status/Diagnostics bundle request first.
                RefreshRolloutBackground();
                PreloadDiagnostics();
                PreloadFeatures();
                PreloadMembers();
                RefreshOptionalVisible();
                await ContinueDistribution();
            }
        });
    }
    /// <summary>
    /// Validation comes first, so an invalid configuration throws while the old identity and api
    /// are still intact. The identity is created before the api because the api is built from it.
    /// </summary>
    void Connect()
    {
        config.Validate();
        identity?.Dispose(); api?.Dispose();
        identity = new(store, config, testHandler?.Invoke());
        api = new(config, identity, testHandler?.Invoke());
    }
    /// <summary>
    /// Resets each section to an empty, disabled state. Every field cleared here must be rebuilt by
    /// a later load before the tabs are usable again.
    /// </summary>
    void Lock()
    {
        initialized = false;
        distributeButton.IsEnabled = false;
        ClearDiagnosticPilots();
        ClearDiagnostics();
        ClearRollouts();
        storageIndicator.Text = ""; storageIndicator.Visibility = Visibility.Collapsed;
        historyRows.Clear(); historyMore.IsEnabled = false; historyNextOffset = null;
        // The chained assignment clears all three package lists.
        batchPackages.ItemsSource = modPackages.ItemsSource = missionPackages.ItemsSource = null;
        focusedBatchList = null; UpdateBatchRemoval();
        batchSummary.Text = "Bitte den Verwaltungszugriff erneut prüfen.";
        batchTasks.Text = "";
        batchTasks.Visibility = Visibility.Collapsed;
        batchDraftValid = false;
        importPackageName.Text = "";
        importPackageName.IsReadOnly = true;
        preparedLivery = null; simpleUploadId = null;
        importFiles.ItemsSource = null;
        importSummary.Text = "Bitte den Verwaltungszugriff erneut prüfen.";
        ClearFeatures();
        tabs.IsEnabled = false;
        members.ItemsSource = releases.ItemsSource = catalogGrid.ItemsSource = null;
        repository = null;
        UpdateBatchRemoval(); displayedBatchJob = null; displayedPublisherKey="";
        // A shared shell can preload or refresh this view before its
        // background request completes. Unlock must leave every section ready
        // to load after the next explicit operation.
        ClearSectionLoading();
    }

    /// <summary>
    /// Returns without changes unless a repository is loaded and the identity has a current lease.
    /// For example, if the catalog holds A and B and an open draft holds B' and C, the desired set
    /// is A, B' and C, while the confirmed set stays A and B.
    /// </summary>
    void RenderBatchSnapshot(BatchJob job)
    {
        if (repository is null || identity?.CurrentLease(DateTimeOffset.UtcNow, true) is null) return;
        var workflow = Batch();
        displayedBatchJob = job;
        var rolloutChoice = workflow.RolloutChoices(job);
        // The candidate that will be approved owns the mutable editor. A
        // distributor whose deferred rollout is running separately needs only
        // its passive review snapshot.
        var displayJob = job?.DeferredDraft ?? job; var editing = displayJob is not null && BatchWorkflow.Open(displayJob);
        Dictionary<string, ContentManifest> baseline = (editing ? displayJob.Baseline : repository.Catalog)
            .Select(VerifyManifest).ToDictionary(m => m.Id);
        // The desired set starts as a copy of the baseline, so the draft packages override entries
        // by Id without altering the baseline.
        Dictionary<string, ContentManifest> desired = baseline.Values.ToDictionary(m => m.Id);
        if (editing) foreach (var package in displayJob.Request.Packages) desired[package.Id] = package;
        // A newly created, content-identical draft is intentionally represented
        // by BaseManifestID == ContentManifestID. Until it is stored under
        // Packs, only its copied request is the desired state being prepared.
        if (job?.DeferredDraft is not null)
            foreach (var package in job.Request.Packages) desired[package.Id] = package;
        // Send only differences. Already confirmed content is represented by
        // its manifest ID and never needs to be uploaded or published again.
        Dictionary<string, ContentManifest> confirmed = repository.Catalog.Select(VerifyManifest).ToDictionary(m => m.Id);
        // Packages are grouped by pack key; BatchRowOf builds one row from each group.
        List<BatchRow> rows = desired.Values.GroupBy(ContentPackRules.Key).Select(g => BatchRowOf(g, editing, displayJob, baseline, confirmed, rolloutChoice)).ToList();
        // The selection is captured before ItemsSource is replaced, because replacing the source
        // drops the lists' selection.
        var selectedIds = batchPackages.SelectedItems.Cast<BatchRow>().Concat(modPackages.SelectedItems.Cast<BatchRow>()).Concat(missionPackages.SelectedItems.Cast<BatchRow>()).Select(r=>r.Id).ToArray();
        string selected = SelectedBatch?.Id;
        batchPackages.ItemsSource=rows.Where(r=>r.Art=="Livery").OrderBy(r=>r.Paket).ToArray();
        modPackages.ItemsSource=rows.Where(r=>r.Art=="Mod").OrderBy(r=>r.Paket).ToArray();
        missionPackages.ItemsSource=rows.Where(r=>r.Art=="Mission").OrderBy(r=>r.Paket).ToArray();
        // The primary selection is restored through SelectedItem in the list that matches its Art.
        // Other rows that were selected are then added back by Id.
        BatchRow first=rows.FirstOrDefault(r=>selected==r.Id);
        if(first is not null) { if(first.Art=="Livery")batchPackages.SelectedItem=first; else if(first.Art=="Mission")missionPackages.SelectedItem=first; else modPackages.SelectedItem=first; }
        foreach(ListBox l in new[]{batchPackages,modPackages,missionPackages}) foreach(var r in l.Items.OfType<BatchRow>().Where(r=>selectedIds.Contains(r.Id))) if(!l.SelectedItems.Contains(r)) l.SelectedItems.Add(r);
        // The draft is marked valid here and may be invalidated again by the boundary check at the
        // end.
        batchDraftValid = true; UpdateBatchRemoval(); distributeButton.Content="Änderungen übernehmen";
        // Only changed rows become task lines, ordered by Art and then by package name.
        var tasks = rows.Where(r=>r.Änderung!="Unverändert").OrderBy(r=>r.Art).ThenBy(r=>r.Paket).Select(r=>
            "• "+r.Änderung+": "+r.Paket+" · "+r.Ziel).ToList();
        // A deferred draft adds one rollout line for each pack key, using the pack name or else
        // the first package's name.
        if (job?.DeferredDraft is not null && BatchWorkflow.Open(job))
            tasks.AddRange(job.Request.Packages.GroupBy(ContentPackRules.Key).Select(g =>
                "• Ausrollen: " + (g.First().Pack?.Name??g.First().Name)));
        batchTasks.Text = string.Join("\n", tasks);
        batchTasks.Visibility = tasks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Summary order: a reset that kept staging files reports their count. Otherwise an Editing
        // job shows its distinct pack count, its removal count and a note when the server revision
        // differs from the draft base. Completed and other phases get fixed texts. A null job
        // shows the published state.
        batchSummary.Text = job?.Phase=="Reset" && job.RetainedStagingFiles>0
            ? "Entwurf zurückgesetzt. "+job.RetainedStagingFiles+" Uploadreste wurden zum Schutz unbekannter oder noch verwendeter Dateien auf dem Server beibehalten."
            : job is not null&&job.Phase!="Reset" ? (job.Phase=="Editing" ? job.Request.Packages.Select(ContentPackRules.Key).Distinct().Count()+" vorbereitete Pakete · "+rows.Count(r=>r.Änderung=="Entfernen")+" Entfernungen · noch nicht freigegeben"+(repository.Revision!=job.Request.BaseRevision?". Serverstand geändert; wird vor dem Änderungen übernehmen abgeglichen.":".") : job.Phase=="Completed" ? "Gesamtstand veröffentlicht. Der freigegebene Gesamtstand steht den passenden Clients zur Synchronisation bereit." : BatchPhase(job.Phase)) : "Veröffentlichter Stand. Neue Quellen hinzufügen, um einen Entwurf vorzubereiten.";
        if(editing) {
            // A boundary failure overrides the valid flag set above, disables distribution and
            // shows the problem message.
            try { ContentImportBoundary.Require(job.Request.Packages); } catch(ContentImportProblem problem) { batchDraftValid=false; distributeButton.IsEnabled=false; batchSummary.Text=problem.Message; }
        }
    }

    /// <summary>
    /// Any phase not listed, including Approved, falls to the default text.
    /// </summary>
    static string BatchPhase(string phase) => phase switch
    {
        "AwaitingServer" => "Server bestätigt bereits übertragene Daten …",
        "Checking" => "Freigegebene Quellen werden geprüft …",
        "Uploading" => "Gesamtauftrag wird hochgeladen …",
        "Publishing" => "Gesamtveröffentlichung wird bestätigt …",
        "Resetting" => "Zurücksetzen wird mit dem Server abgeglichen …",
        "Conflict" => "Serverstand geändert. Zurücksetzen und Änderungen neu vorbereiten.",
        "Attention" => "Quelle oder Serverantwort muss geprüft werden. Entwurf prüfen oder zurücksetzen.",
        _ => "Gesamtauftrag freigegeben. Fortsetzung läuft automatisch."
    };

    async Task ContinueBatch()
    {
        var workflow = Batch();
        // The bound job is read off the UI thread. The cancellation check afterwards stops the
        // method if the view closed during the read.
        BatchJob saved = await Task.Run(workflow.ReadBound, closing.Token);
        closing.Token.ThrowIfCancellationRequested();
        // A finished or reset deferred job is only refreshed and rendered, without continuing the
        // workflow.
        if (saved?.DeferredDraft is not null && saved.Phase is "Completed" or "Reset") {
            // Ordinary inspection after a deferred approval is not part of the rollout. It must
            // not scan the published gallery or open an Analysis transfer; preserve the current
            // committed board and let the independent rollout reporting own its result.
            await Task.Run(workflow.ReadForDisplay, closing.Token);
            await Refresh();
            RenderBatch();
            return;
        }
        // The workflow continues only for an approved job and only once the backoff time has
        // passed.
        if ((!BatchWorkflow.Approved(saved)) || DateTimeOffset.UtcNow < nextBatchAttempt) return;
        // The linked source lets either the view closing or batchCancellation stop the run. The
        // catch below uses this to tell a user cancel from a close.
        batchCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        publisherWaiting = false;
        try
        {
            await workflow.Continue(batchCancellation.Token, (phase, percent) =>
            {
                if (closing.IsCancellationRequested) return;
                PublicationProgress?.Invoke(phase, percent);
                // The bar is indeterminate only when no percentage arrives during an active phase,
                // and it is hidden in every other phase.
                progress.IsIndeterminate = percent is null && phase is "Checking" or "Uploading" or "AwaitingServer" or "Publishing" or "Resetting";
                progress.Visibility = phase is "Checking" or "Uploading" or "AwaitingServer" or "Publishing" or "Resetting" ? Visibility.Visible : Visibility.Collapsed;
                progress.Value = percent ?? 0;
                batchSummary.Text = phase=="Completed"?"Gesamtstand veröffentlicht.":phase=="Reset"?"Entwurf zurückgesetzt.":BatchPhase(phase);
                // For example, 42.35 percent during Uploading is appended with one decimal place.
                if (phase == "Uploading" && percent is not null) batchSummary.Text += " " + percent.Value.ToString("F1") + " %";
                status.Text = batchActionFeedback.Text = batchSummary.Text;
            }, ReportTransferProgress);
            // A successful pass clears the backoff and the failure count.
            nextBatchAttempt = DateTimeOffset.MinValue; batchFailures = 0;
            BatchJob bound=await Task.Run(workflow.ReadBound, closing.Token);
            // A job that is still Approved gets a second pass under the closing token alone, so
            // batchCancellation cannot interrupt that pass.
            if (bound?.Phase == "Approved")
            {
                nextBatchAttempt=DateTimeOffset.MinValue;
                await workflow.Continue(closing.Token, (phase,percent)=>{PublicationProgress?.Invoke(phase,percent);batchSummary.Text=BatchPhase(phase);progress.IsIndeterminate=percent is null;progress.Value=percent??0;},ReportTransferProgress);
                bound = await Task.Run(workflow.ReadBound, closing.Token);
            }
            if(bound?.Phase=="Completed")
            {
                foreach(var feedback in importFeedback.Values){feedback.Text="";feedback.Visibility=Visibility.Collapsed;}
                // First reflect the authoritative PostPublish catalog. Applying it before the
                // refresh would overwrite the independent Distribution refresh during its reread.
                await Refresh();
                // Listeners receive an array copy of the catalog taken after the refresh.
                ContentCommitted?.Invoke(repository.Catalog.ToArray());
            }
            else RenderBatchSnapshot(bound);
        }
        // This is the distributor's own Escape from conflict or resource
        // exhaustion: discard private leftovers and base an explicit redraft
        // on the server-result going forward.
        catch(OperationCanceledException) when(!closing.IsCancellationRequested && batchCancellation.IsCancellationRequested)
        {
            // Runs the workflow again under the closing token only, so the cancelled job can
            // settle. Progress callbacks and transfer reporting are dropped.
            await workflow.Continue(closing.Token, (_,_)=>{},null);
            var reset = workflow.ReadBound();
            // Listeners get the reread phase, or Reset when no job is bound.
            await Refresh();RenderBatch();PublicationProgress?.Invoke(reset?.Phase ?? "Reset",null);
            // A job with a deferred draft reports its single-package reset. Any other job reports
            // the general reset result.
            if (saved?.DeferredDraft is null) ReportResetResult(); else ReportSinglePackageReset(reset);
            nextBatchAttempt = DateTimeOffset.MinValue;
        }
        catch(Exception error) {
            // The backoff is 15·2^n seconds with n capped at 5 and the total capped at 300: the
            // first failure waits 30 s, the fourth 240 s, and the fifth and later ones 300 s.
            nextBatchAttempt = DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Min(++batchFailures, 5))));
            // A transient failure is reported as Waiting, and any other failure as Attention. The
            // error is rethrown so the caller still sees it.
            publisherWaiting = TransientPublisherFailure(error) && !closing.IsCancellationRequested;
            PublicationProgress?.Invoke(publisherWaiting ? "Waiting" : "Attention",null);throw;
        }
        finally { batchCancellation.Dispose(); batchCancellation = null; progress.IsIndeterminate=publisherWaiting; UpdateBatchRemoval(); }
    }
}
