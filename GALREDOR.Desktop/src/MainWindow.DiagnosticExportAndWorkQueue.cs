/*
 * Records failures to the diagnostic trace and lets the user view, open or export diagnostics, and
 * queues exported packages for upload. It also keeps a persisted per-user work queue. Saves are
 * chained through durableAdmissionTail and counted in durableAdmissions, and the retry and discard
 * buttons read those counters together with durableProcessing and durableDiscarding. A five-second
 * loop keeps a server change subscription open while a session with a device exists. Flight
 * content preparation downloads the allowed packages of the current plan and any retained plan,
 * then schedules its next run in nextFlightPreparation.
 */
using Microsoft.Win32;

using GALREDOR.Admin;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GALREDOR.Desktop
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Sorts a failure code into a workflow by substring tests, first match wins: "mod-update"
        /// becomes ApplicationUpdate because "update" is tested before "mod",
        /// "flight-content-preparation-failed" becomes ContentUpdate, and "queue-save-failed"
        /// matches nothing and becomes Operation.
        /// </summary>
        void RecordFailure(string code, Exception exception)
        {
            // Cancellations that arrive while the window waits to close are dropped without a
            // trace entry.
            if (waitingToClose && exception is OperationCanceledException) return;
            // A failure to refresh the context is swallowed so that the failure itself is still
            // written.
            try { RefreshDiagnosticContext(); }
            catch (Exception diagnosticError) when (!(diagnosticError is OutOfMemoryException)) { }
            var workflow = code.Contains("path-search") ? DiagnosticWorkflow.PathSearch : code.Contains("path-confirm") ? DiagnosticWorkflow.PathConfirmation : code.Contains("authorization") ? DiagnosticWorkflow.Authorization : code.Contains("update") ? DiagnosticWorkflow.ApplicationUpdate : code.Contains("publisher") ? DiagnosticWorkflow.PublisherKey : code.Contains("management") ? DiagnosticWorkflow.ManagementIntent : code.Contains("mod") ? DiagnosticWorkflow.ModSynchronization : code.Contains("content") || code.Contains("sync") || code.Contains("cycle") ? DiagnosticWorkflow.ContentUpdate : code.Contains("identity") || code.Contains("sign") ? DiagnosticWorkflow.Sign_in : DiagnosticWorkflow.Operation;
            // Cancellations are logged as Skipped and everything else as Failed, both at Warning
            // level.
            DiagnosticTrace.Write(workflow, exception is OperationCanceledException ? DiagnosticAction.Skipped : DiagnosticAction.Failed, exception, DiagnosticLevel.Warning);
        }

        /// <summary>
        /// Opens the logs folder under dataRoot in the shell. If the folder does not exist, nothing
        /// happens and no status is shown.
        /// </summary>
        void OpenDiagnosticFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = Path.Combine(this.dataRoot, "logs");
                SafePaths.EnsureNoReparsePoints(folder);
                if (Directory.Exists(folder)) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException)) { DiagnosticStatus = "Der Diagnoseordner konnte nicht geöffnet werden."; }
        }

        /// <summary>
        /// Toggles the log panel; a second click hides it again.
        /// </summary>
        void ViewDiagnostics(object sender, RoutedEventArgs e)
        {
            if (DiagnosticLogView.Visibility == Visibility.Visible)
            {
                DiagnosticLogView.Visibility = Visibility.Collapsed;
                DiagnosticLogButton.Content = "Protokoll ansehen";
                return;
            }
            try
            {
                // A missing journal is turned into an IOException so the same catch reports the
                // read failure.
                var records = diagnosticJournal?.Snapshot() ?? throw new IOException();
                // One line per record: local time in short "g" format, level and rule description,
                // joined by " · ".
                var lines = String.Join(Environment.NewLine, records.Select(r =>
                    DateTimeOffset.FromUnixTimeSeconds(r.Utc).ToLocalTime().ToString("g") + " · " + r.Level + " · " + DiagnosticRules.Description(r)));
                var previous = LocalPerformanceRecording.DescribeSummary(PreviousPerformanceReport());
                // Sections appear in this order: current performance summary, previous session
                // with header, then records. Empty sections are filtered out below, so no blank
                // double separators appear.
                var sections = new[] { LocalPerformanceRecording.DescribeSummary(PerformanceReport()), previous.Length == 0 ? "" : "Vorherige Sitzung:" + Environment.NewLine + previous, lines };
                DiagnosticLogView.Text = String.Join(Environment.NewLine + Environment.NewLine, sections.Where(section => section.Length > 0));
                DiagnosticLogView.Visibility = Visibility.Visible;
                DiagnosticLogButton.Content = "Protokoll schließen";
                DiagnosticLogView.BringIntoView();
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException)) { DiagnosticStatus = "Das Diagnoseprotokoll konnte nicht sicher gelesen werden."; }
        }

        /// <summary>
        /// Waits for the forced storage diagnostics run so the package includes its result. The
        /// export is skipped if the window began closing meanwhile.
        /// </summary>
        async void ExportDiagnostics(object sender, RoutedEventArgs e)
        {
            var picker = new SaveFileDialog { Title = "Diagnosepaket speichern", Filter = "Diagnosepaket (*.zip)|*.zip", FileName = "GALREDOR-Diagnose-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip", OverwritePrompt = true };
            if (picker.ShowDialog(this) != true) return;
            ScheduleStorageDiagnostics(true);
            await supportStorageWork;
            if (closing.IsCancellationRequested) return;
            ExportDiagnosticsTo(picker.FileName);
        }

        void ExportDiagnosticsTo(string fileName)
        {
            // The full path is used both for the export and for selecting the file in Explorer.
            var path = Path.GetFullPath(fileName);
            try
            {
                // Context and journal failures are reported but do not stop the export; records
                // then stay an empty list.
                try { RefreshDiagnosticContext(); }
                catch (Exception diagnosticError) when (!(diagnosticError is OutOfMemoryException)) { supportDiagnostics?.Failure(DiagnosticWorkflow.DiagnosticPackage, "", diagnosticError); }
                var records = new List<DiagnosticRecord>();
                try { if (diagnosticJournal != null) records = diagnosticJournal.Snapshot(); }
                catch (Exception historyError) when (!(historyError is OutOfMemoryException)) { supportDiagnostics?.Failure(DiagnosticWorkflow.DiagnosticPackage, "", historyError); }
                // The returned package bytes are both written to path and handed to the upload
                // queue.
                var bytes = LocalDiagnostics.Export(path, diagnosticContext, records, PerformanceReport(), PreviousPerformanceReport(), SupportReport(false), ReadUpdateDiagnostics());
                // On a successful enqueue, QueueDiagnosticPackage replaces this text with its own
                // shorter message.
                DiagnosticStatus = "Diagnosepaket erstellt. Es enthält nur OPS-Protokolle und bereinigte Statusangaben.";
                try { QueueDiagnosticPackage(bytes); }
                catch (Exception uploadError) when (!(uploadError is OutOfMemoryException)) { DiagnosticStatus = "Diagnosepaket lokal erstellt. Die Serverübertragung konnte nicht sicher gespeichert werden; bitte das Paket aufbewahren."; }
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                // Any export failure returns here, so Explorer is only opened for a package that
                // was written.
                DiagnosticStatus = "Diagnosepaket nicht erstellt. Bitte einen neuen Dateinamen und einen beschreibbaren Ordner wählen. Vorhandene Dateien werden nicht ersetzt.";
                return;
            }
            // Explorer is started from the Windows folder with "/select," and the quoted path so
            // the new file is highlighted. If that fails, the status shows the path instead.
            try { openDiagnosticExport(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "/select," + QuoteUpdatePath(path)) { UseShellExecute = true }); }
            catch (Exception exception) when (!(exception is OutOfMemoryException)) { DiagnosticStatus = "Diagnosepaket erstellt: " + path + ". Der Explorer konnte nicht geöffnet werden."; }
        }

        /// <summary>
        /// Creates the upload queue under logs/uploads on first use. The lock makes concurrent
        /// callers share one instance.
        /// </summary>
        DiagnosticPackageQueue DiagnosticUploads() { lock (diagnosticUploadGate) return diagnosticPackageQueue ?? (diagnosticPackageQueue = new DiagnosticPackageQueue(Path.Combine(dataRoot, "logs", "uploads"))); }
        /// <summary>
        /// Uses the owner from the reporting lease. If it is null or empty, falls back to
        /// ApprovedDiagnosticOwner, or "" without an identity.
        /// </summary>
        string DiagnosticUploadOwner() { var owner = DiagnosticOwner(identity?.ReportingLease(DateTimeOffset.UtcNow, false)); return owner == null || owner == "" ? identity?.ApprovedDiagnosticOwner ?? "" : owner; }
        /// <summary>
        /// Enqueues under the resolved owner, then starts the upload report without awaiting it.
        /// The first ReportingLease result is discarded.
        /// </summary>
        void QueueDiagnosticPackage(byte[] bytes) { identity?.ReportingLease(DateTimeOffset.UtcNow, false); DiagnosticUploads().Enqueue(DiagnosticUploadOwner(), bytes); DiagnosticStatus = "Diagnosepaket erstellt."; _ = ReportDiagnosticPackage(); }

        /// <summary>
        /// The first queued entry that is not the one being processed and whose Subject matches the
        /// current lease. Without a lease the subject is null.
        /// </summary>
        UserWork FirstWaitingWork => queuedWork.FirstOrDefault(w => w.Id != durableActiveId && w.Subject == identity?.CurrentLease(DateTimeOffset.UtcNow, false)?.Subject);
        /// <summary>
        /// Retry is offered only while nothing is processing, discarding or being saved.
        /// </summary>
        bool CanRetryQueuedWork => !durableProcessing && !durableDiscarding && durableAdmissions == 0 && FirstWaitingWork is not null;
        /// <summary>
        /// Also hidden while the displayed state carries an action of its own.
        /// </summary>
        public Visibility QueueRetryVisibility => CanRetryQueuedWork && displayed.Action.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility QueueDiscardVisibility => !durableDiscarding && FirstWaitingWork is not null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Replaces queuedWork with the persisted list, writes one journey entry per item, then
        /// redraws the queue view.
        /// </summary>
        async Task RefreshQueuedWork(UserWorkQueue queue)
        {
            queuedWork = await queue.List();
            foreach(var entry in queuedWork)DiagnosticJourney.Write(JourneyWork.DurableRead,JourneyKind.Response,entry.Id);
            RefreshUserQueue();
        }
        /// <summary>
        /// The queue is built once on a worker thread; every caller awaits the same cached task.
        /// </summary>
        Task<UserWorkQueue>WorkQueue()=>durableQueue??=Task.Run(()=>new UserWorkQueue(dataRoot));
        /// <summary>
        /// Each save waits for the previous one, so entries reach the store in call order. Because
        /// the await rethrows, a faulted earlier save makes this one fail too.
        /// </summary>
        Task SaveQueuedInput(UserWork work) { var previous = durableAdmissionTail; return durableAdmissionTail = Save(); async Task Save() { if (previous is not null) await previous; await (await WorkQueue()).Add(work); } }

        async Task QueueChange(string kind, string target = "", bool value = false, string extra = "", bool process = true)
        {
            // Guards run in order: operation allowed, module enabled, signed in. Each failed guard
            // returns without saving.
            if (!CanBeginUserOperation) { return; }
            if (!moduleConfiguration.AllowsWork(kind)) { Status = "Dieser Bereich ist deaktiviert. Gespeicherte Aufträge bleiben erhalten."; return; }
            var subject = identity?.CurrentLease(DateTimeOffset.UtcNow, false)?.Subject;
            // Without a lease nothing is stored. Update requests also get a sign-in hint on the
            // update status.
            if (subject is null) { Status = ContentAccessHint; if (kind == "Update") UpdateStatus = "Bitte zuerst mit Discord anmelden, damit OPS nach App-Updates suchen kann."; return; }
            var work = new UserWork { Subject = subject, Kind = kind, Target = target, Value = value, Extra = extra };
            var saved = false;
            queueFeedback = "";
            // Counts this admission so retry stays unavailable until the save finishes; the
            // finally block undoes it.
            durableAdmissions++;
            SetUserOperationStatus("Auftrag wird gespeichert …");
            try
            {
                await SaveQueuedInput(work);
                // liveWork tracks entries saved in this session; discarding removes them again.
                liveWork.Add(work.Id);
                var queue = await WorkQueue();
                await RefreshQueuedWork(queue);
                saved = true;
                durableStatus = kind == "Import" ? "Import gespeichert. Quelldateien bis zum Abschluss der Vorbereitung bitte unverändert lassen." : "Auftrag gespeichert. Wird der Reihe nach ausgeführt.";
                // Cleared the same way RetryQueuedWork clears it before processing.
                durableRetry = DateTime.MinValue;
            }
            catch (Exception exception) when (IsIdentityFailure(exception)) { RecordFailure("queue-save-failed", exception); Status = durableStatus = "Auftrag konnte nicht gespeichert werden. Bitte erneut versuchen."; if (kind == "Update") UpdateStatus = durableStatus; }
            finally
            {
                durableAdmissions--;
                RefreshUserQueue();
            }
            // Processing starts only after a successful save. Callers pass process false to only
            // persist.
            if (saved && process) await ProcessDurableWork();
        }

        /// <summary>
        /// Only Import, Local and RemoveLocal count as local work.
        /// </summary>
        static bool IsLocalWork(UserWork work) => work.Kind == "Import" || work.Kind == "Local" || work.Kind == "RemoveLocal";
        /// <summary>
        /// Kinds without their own label fall through to the Value test: a "Local" entry with Value
        /// true reads "Paket aktivieren".
        /// </summary>
        static string WorkLabel(UserWork work) => work.Kind == "Update" ? "App aktualisieren" : work.Kind == "Pause" ? "Synchronisation ändern" : work.Kind == "Import" ? "Paket hinzufügen" : work.Kind == "Clean" ? (work.Value ? "Mods wiederherstellen" : "Mods deaktivieren") : work.Value ? "Paket aktivieren" : "Paket deaktivieren";
        async void RetryQueuedWork(object sender, RoutedEventArgs e) { durableRetry = DateTime.MinValue; await ProcessDurableWork(); }
        async void DiscardQueuedWork(object sender, RoutedEventArgs e) => await DiscardQueuedWorkCore();

        /// <summary>
        /// Discards the first waiting entry of the current user and never touches the active one.
        /// Re-entry is ignored while a discard runs.
        /// </summary>
        async Task DiscardQueuedWorkCore()
        {
            if (durableDiscarding) return;
            durableDiscarding = true;
            RefreshUserQueue();
            // The list is re-read from the store instead of trusting queuedWork. Discard returning
            // false means the entry was already gone. An empty queue afterwards clears the durable
            // status.
            try { var queue = await WorkQueue(); var current = await queue.List(); var subject = identity?.CurrentLease(DateTimeOffset.UtcNow, false)?.Subject; var waiting = current.FirstOrDefault(w => w.Id != durableActiveId && w.Subject == subject); if (waiting is null) queueFeedback = "Kein wartender Auftrag vorhanden. Ein bereits laufender Vorgang wird sicher abgeschlossen."; else { var discarded = await queue.Discard(waiting.Id, subject); liveWork.Remove(waiting.Id); queueFeedback = discarded ? "Wartender Auftrag verworfen. Bereits ausgeführte Änderungen bleiben erhalten." : "Der Auftrag ist nicht mehr in der Warteschlange."; } await RefreshQueuedWork(queue); if (queuedWork.Length == 0) durableStatus = ""; }
            catch (Exception exception) when (IsIdentityFailure(exception)) { RecordFailure("queue-discard-failed", exception); queueFeedback = "Der gespeicherte Auftrag konnte nicht verworfen werden. Bitte erneut versuchen."; }
            finally { durableDiscarding = false; RefreshUserQueue(); }
        }

        /// <summary>
        /// Starts a new observer loop only once the previous one has finished, so one loop runs at
        /// a time.
        /// </summary>
        void InitializeFeatureAccess()
        {
            if (!featureObserver.IsCompleted) return;
            featureObserver = ObserveFeatureAccess();
        }

        /// <summary>
        /// Retries every five seconds until closing. It subscribes only while a session exists that
        /// is not signing out, not waiting to close and has a device.
        /// </summary>
        async Task ObserveFeatureAccess()
        {
            while (!closing.IsCancellationRequested)
            {
                var session = identity;
                if (session is not null && !signingOut && !waitingToClose && session.HasDevice)
                {
                    // The linked token is published in featureConnection during the subscription.
                    // The finally clears it only if no newer connection replaced it.
                    using var connection = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
                    featureConnection = connection;
                    try
                    {
                        // Renews first when the session has no confirmed access at this moment.
                        if (session.ConfirmedAccess(DateTimeOffset.UtcNow) is null) await session.RenewAsync(connection.Token);
                        await session.ObserveChangesAsync(async changes =>
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // Changes are applied only if the session is still the current
                                // identity, so events from a replaced session are ignored.
                                if (ReferenceEquals(identity, session) && !signingOut && !closing.IsCancellationRequested)
                                {
                                    QueueServerChanges(changes);
                                }
                            });
                        }, connected =>
                        {
                            // The flag is set on the event's thread; the administration view is
                            // updated on the dispatcher.
                            serverEventsConnected = connected;
                            Dispatcher.BeginInvoke(() => { if (administration is not null) administration.PushConnected = connected; });
                        }, connection.Token);
                    }
                    catch (Exception exception) when (IsIdentityFailure(exception)) { }
                    finally { if (ReferenceEquals(featureConnection, connection)) featureConnection = null; }
                }
                // A cancellation from closing during the pause ends the loop.
                try { await Task.Delay(TimeSpan.FromSeconds(5), closing.Token); }
                catch (OperationCanceledException) when (closing.IsCancellationRequested) { break; }
            }
        }

        /// <summary>
        /// Disposes the embedded guide and detaches it from its host.
        /// </summary>
        void CloseGuide()
        {
            embeddedGuide?.Dispose();
            embeddedGuide = null;
            if (GuideHost is not null) GuideHost.Content = null;
        }

        async Task PrepareFlightContent(bool flightRunning)
        {
            // While server events are disconnected, a run parked at MaxValue becomes due at once.
            if (!serverEventsConnected && nextFlightPreparation == DateTime.MaxValue) nextFlightPreparation = DateTime.MinValue;
            if (!flightRunning || flightPreparationBusy || identityBusy || userOperationPending || durableProcessing || preparedApplicationRoot is not null || automaticUpdatePending || updateChecking || activeWork == "update" || !completedUpdateCheckAt.HasValue || ClientWorkflowPolicy.Stopping(ObserveWorkflow()) || DateTime.UtcNow < nextFlightPreparation || content is null || !CanManageContent || !OfficialContentEnabled || !policyUsable || identity?.CurrentLease(DateTimeOffset.UtcNow, true) is null) return;
            // A null result means another application operation holds the gate, so preparation is
            // skipped.
            using var operation = applicationOperations.TryEnter();
            if (operation is null) return;
            flightPreparationBusy = identityBusy = backgroundWorkBusy = true;
            synchronizationCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            var ct = synchronizationCancellation.Token;
            try
            {
                var queue = synchronization?.InspectQueue();
                // A retained accepted plan is verified, and its revision and hash are sent when
                // fetching the current plan.
                var retained = queue?.Accepted is null ? null : VerifiedContentPlan.Verify(queue.Accepted, queue.Keys, 0, null);
                var current = await content.ContentPlanAsync(ct, retained?.Revision ?? 0, retained?.SnapshotHash);
                // Plans are deduplicated by snapshot hash, keeping the retained one first. With
                // equal hashes only the retained plan runs.
                foreach (var plan in (retained is null ? new[] { current } : new[] { retained, current }).GroupBy(p => p.SnapshotHash).Select(g => g.First()))
                {
                    var manifests = plan.Packages.ActivationOrder.Select(p => plan.Packages.ReadManifest(p.Id)).ToArray().Where(m => moduleConfiguration.AllowsOfficial(m) && !contentPolicy.Paused(m.Target) && !contentPolicy.Removed(m) && (!contentPolicy.CleanMode || m.Type != "Mod")).ToArray();
                    BeginContentProgress();
                    BeginDownload(manifests);
                    foreach (var manifest in manifests)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Conditions are rechecked before each download. Returning here leaves
                        // nextFlightPreparation unchanged, so the run stays due.
                        if (preparedApplicationRoot is not null || automaticUpdatePending || !CanManageContent || !OfficialContentEnabled || !moduleConfiguration.AllowsOfficial(manifest) || contentPolicy.Paused(manifest.Target) || contentPolicy.Removed(manifest) || contentPolicy.CleanMode && manifest.Type == "Mod") return;
                        await Task.Run(() => content.PrepareAsync(manifest, (string)null, ct), ct);
                    }
                    FinishContentTiming("Completed"); EndContentProgress();
                }
                // With live server events the next run waits until a disconnect resets it;
                // otherwise it runs again in five minutes.
                nextFlightPreparation = serverEventsConnected ? DateTime.MaxValue : DateTime.UtcNow.AddMinutes(5);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception exception) when (IsIdentityFailure(exception))
            {
                // Failed runs are retried after one minute. A cancellation keeps the previous
                // schedule.
                nextFlightPreparation = DateTime.UtcNow.AddMinutes(1);
                RecordFailure("flight-content-preparation-failed", exception);
            }
            catch (Exception exception) when (exception is Win32Exception)
            {
                nextFlightPreparation = DateTime.UtcNow.AddMinutes(1);
                RecordFailure("flight-content-preparation-failed", exception);
            }
            finally { EndContentProgress(); readiness.End("content"); synchronizationCancellation.Dispose(); synchronizationCancellation = null; flightPreparationBusy = identityBusy = backgroundWorkBusy = false; RefreshAccountPresentation(); RefreshReadiness(); }
        }
        async void OpenGuide(object sender, RoutedEventArgs e) => await OpenGuideCore();

        public Visibility GuideVisibility => IsGuideSection(currentSection) ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Only these two section names count as guide sections.
        /// </summary>
        static bool IsGuideSection(string section) => section is "Benutzeranleitung" or "Admin-Anleitung";
    }
}
