/*
 * Runs content synchronization and app-update checks for the main window, and builds the status
 * and update-health reports that describe them. A content sync starts as a user operation, checks
 * the account lease, sets identityBusy and creates a cancellation source linked to window closing
 * before running the core work. Progress callbacks update shared counters and estimates under
 * telemetryGate. Snapshot reads those fields and sends them to the server on each statusTimer
 * tick, which InitializeTelemetry hooks up. ObserveUpdateHealth gathers flags into an
 * UpdateHealthSnapshot, including every reason the app handoff is held back, and passes it to a
 * stall watchdog.
 */
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Microsoft.Win32;
using System;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.Versioning;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DialogResult = System.Windows.Forms.DialogResult;
using WpfApplication = System.Windows.Application;
using Path = System.IO.Path;
using Directory = System.IO.Directory;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window
{
    private async void SynchronizeLiveries(object sender, RoutedEventArgs e)
    {
        if (!CanBeginUserOperation) return;
        // BeginUserOperation can return null, in which case nothing runs; otherwise the scope is
        // disposed when the method exits, including every early return below.
        using var action = await BeginUserOperation("Paketaktion");
        if (action == null) return;
        if (!CanManageContent)
        {
            Status = ContentAccessHint;
            return;
        }
        // allowCache: false demands a lease that is valid now, so a cached lease cannot start an
        // explicit sync.
        if (identity == null || identity.CurrentLease(DateTimeOffset.UtcNow, allowCache: false) == null)
        {
            Status = "Bitte zuerst anmelden oder die Mitgliedschaft prüfen.";
            return;
        }
        identityBusy = true;
        explicitContentRetry = true;
        RefreshAccountPresentation();
        // The linked source cancels the sync when the window's closing token fires; it is kept in
        // a field so other code can reach the running sync's token.
        synchronizationCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        try
        {
            await SynchronizeLiveriesCore(synchronizationCancellation.Token);
        }
        catch (Exception error) when (IsIdentityFailure(error) || error is System.ComponentModel.Win32Exception)
        {
            WorkFailed("content", error);
            RecordFailure("content-sync-failed", error);
            // contentNeedsHelp picks between a message about waiting for support and one saying
            // the sync resumes on its own.
            MaintenanceStatus = contentNeedsHelp
                ? "Abgleich wartet auf Unterstützung."
                : "Abgleich wird automatisch fortgesetzt.";
        }
        finally
        {
            // The source is disposed and nulled before the flags are reset, so no later caller
            // sees a disposed token source in the field.
            synchronizationCancellation.Dispose();
            synchronizationCancellation = null;
            identityBusy = false;
            explicitContentRetry = false;
            RefreshAccountPresentation();
        }
    }

    private Task SynchronizeLiveriesCore(CancellationToken ct) => SynchronizeContentCore(ct);

    private void InitializeTelemetry()
    {
        // The guard makes setup run once: a non-null reporter means it already ran, and identity
        // and configuration are both required.
        if (identity == null || configuration == null || reporter != null) return;
        profileNames = new ProfilePseudonyms(new ProtectedLocalState(Path.Combine(dataRoot, "telemetry")));
        // A second ProtectedLocalState over the same telemetry folder restores the last successful
        // sync time that SyncFinished persisted; a missing file leaves it null.
        var persisted = new ProtectedLocalState(Path.Combine(dataRoot, "telemetry")).Read<ClientStatus>("last-sync.json");
        lastSuccessfulSync = persisted?.LastSuccessfulSyncUtc;
        statusApi = new ServerApi(configuration, identity.ReportingBearerAsync, refreshAuthorization: identity.RefreshReportingAuthorizationAsync);
        reporter = new StatusReporter(statusApi);
        // Each tick calls ReportStatus, which has its own guard against overlapping sends.
        statusTimer.Tick += ReportStatus;
        statusTimer.Start();
    }

    private static bool IsFlightRunning()
    {
        // Only the presence of a process named DCS matters; every returned Process handle is
        // disposed in finally, even though only the array length is read.
        var dcs = Process.GetProcessesByName("DCS");
        try { return dcs.Length != 0; }
        finally { foreach (var p in dcs) p.Dispose(); }
    }

    private void SetSyncState(string value, string error = "")
    {
        PerformanceTrace.State(PerformanceChannel.Content, ParsePerformanceState(value));
        // State and error are written together under the lock, so Snapshot never pairs a new state
        // with an old error; leaving "Downloading" also stops the download rate meter.
        lock (telemetryGate) { syncState = value; syncError = error;
            if (value != "Downloading") downloadRate.SetActive(false); }
        RefreshAccountPresentation();
    }

    /// <summary>
    /// Starts a new manifest set by restarting the timer and resetting both estimates to zero of
    /// the new total, which becomes downloadTotal; state goes back to "Checking" with the error
    /// cleared.
    /// </summary>
    private void BeginDownload(ContentManifest[] manifests)
    {
        lock (telemetryGate)
        {
            downloadTime.Restart();
            workProgress = new ContentWorkProgress(manifests);
            contentInventoryReady = true;
            preparationEstimate.Reset();
            preparationEstimate.Report(0, workProgress.TotalBytes, null);
            localPreparationEstimate.Reset();
            localPreparationEstimate.Report(0, workProgress.TotalBytes);
            downloadTotal = workProgress.TotalBytes;
            syncState = "Checking"; syncError = "";
        }
        RefreshAccountPresentation();
    }

    private void TrackDownload(string package, string file, long current, long total)
    {
        lock (telemetryGate)
        {
            // In content work, a normal sync forwards every file to rolloutProgress, while a
            // repair forwards only files whose "package/file" key is in repairProgressBlobs,
            // together with that blob.
            if (activeWork == "content")
            {
                if (!repairingContent) rolloutProgress?.Progress(package, file, current, total);
                else if (repairProgressBlobs?.TryGetValue(package + "/" + file, out var blob) == true)
                    rolloutProgress?.Progress(package, file, current, total, blob);
            }
            workProgress?.Report(package, file, current, total);
            // Each kind of work feeds one estimate: content uses preparationEstimate, a local
            // update check uses localPreparationEstimate unless the phase is "Waiting", and an
            // update download uses downloadEstimate with the network byte count read atomically.
            if (activeWork == "content" && workProgress != null) preparationEstimate.Report(workProgress.CompletedBytes, workProgress.TotalBytes);
            if (activeWork == "update" && !contentNetworkActive && preparationActivity != "Waiting" && workProgress != null)
                localPreparationEstimate.Report(workProgress.CompletedBytes, workProgress.TotalBytes);
            if (activeWork == "update" && contentNetworkActive && workProgress != null)
                downloadEstimate.Report(workProgress.CompletedBytes, workProgress.TotalBytes,
                    Interlocked.Read(ref downloadEstimateBytes));
            if (activeWork == "update")
            {
                // The update bar gets half the work percentage, so this stage fills at most half
                // of it; for example 60% done shows as 30.
                readiness.Begin("update", "GALREDOR wird aktualisiert",
                    (contentNetworkActive ? "Update wird heruntergeladen · " : "Updatedateien werden geprüft · ") + WorkBytes(),
                    workProgress?.Percent * 0.5);
            }
            else
            {
                contentOperationProgress?.Transfer(workProgress?.Percent / 100d, ContentPreparationDetail());
            }
        }
    }

    /// <summary>
    /// Builds the progress detail text and is called while telemetryGate is held. For an update
    /// over the network it reads like "3 von 10 Dateien · " plus byte and rate text, runtime and
    /// transfer estimate. Content work gets no file count or runtime.
    /// </summary>
    private string WorkBytes() => workProgress == null ? ""
        : (activeWork == "update" ? workProgress.CompletedFiles + " von " + workProgress.TotalFiles + " Dateien · " : "") +
        TransferProgressText.Format(workProgress.CompletedBytes, workProgress.TotalBytes,
            contentNetworkActive ? downloadRate.BytesPerSecond : null, contentNetworkActive) +
        (activeWork == "update" ? " · Laufzeit " + TransferProgressText.Duration(downloadTime.Elapsed) : "") +
        (contentNetworkActive ? downloadEstimate.Detail("Übertragung") : "") +
        (!contentNetworkActive && preparationActivity != "Waiting" ? localPreparationEstimate.Detail : "");

    private double? CurrentWorkProgress()
    {
        lock (telemetryGate) { return workProgress?.Percent; }
    }

    /// <summary>
    /// A pending item in the synchronization queue means work still waits for DCS, so the state
    /// becomes WaitingForDcs and no success time is recorded or persisted.
    /// </summary>
    private void SyncFinished()
    {
        if (synchronization?.InspectQueue().Pending != null)
        {
            SetSyncState("WaitingForDcs");
            return;
        }
        if (displayedContentPlan != null)
            DiagnosticJourney.Write(JourneyWork.Rollout, JourneyKind.CompletionCommitted, displayedContentPlan.SnapshotHash);
        SetSyncState("Complete");
        // The success time is stored as Unix seconds and written to last-sync.json, which
        // InitializeTelemetry reads back on the next start.
        lastSuccessfulSync = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        new ProtectedLocalState(Path.Combine(dataRoot, "telemetry")).Write("last-sync.json",
            new ClientStatus { LastSuccessfulSyncUtc = lastSuccessfulSync });
    }

    private ClientStatus Snapshot()
    {
        var report = ContentWorkSnapshot();
        // If there is no content work report, no error, and the state is Idle or Checking, the
        // last confirmed status is sent again instead of building a new one.
        if (report == null && lastConfirmedStatus != null && syncError == "" &&
            (syncState == "Idle" || syncState == "Checking"))
        {
            // The confirmed status goes through Wire encoding and decoding, and the decoded object
            // then gets the current modules and version with the network rate and content work
            // cleared.
            var current = Wire.Decode<ClientStatus>(Wire.Encode(lastConfirmedStatus));
            current.Modules = Wire.Decode<ModuleConfiguration>(Wire.Encode(moduleConfiguration));
            current.OPSVersion = Assembly.GetExecutingAssembly().GetName().Version!.ToString();
            if (current.Rollout != null) current.Rollout.NetworkBytesPerSecond = null;
            current.ContentWork = null;
            return current;
        }
        ClientStatus snapshot;
        lock (telemetryGate)
        {
            var downloadedBytes = workProgress?.CompletedBytes ?? 0L;
            // Without a rollout, "Checking" and "Paused" are reported as Idle. Percent is done
            // over total, capped at 100; for example 50 of 200 bytes gives 25 and 150 remaining. A
            // total of zero counts as 100%, and an unknown total gives null.
            snapshot = new ClientStatus
            {
        OPSVersion = Assembly.GetExecutingAssembly().GetName().Version!.ToString(),
                SyncState = rolloutProgress == null && (syncState == "Checking" || syncState == "Paused")
                    ? "Idle" : syncState,
                ErrorCode = syncError,
                LastSuccessfulSyncUtc = lastSuccessfulSync,
                RemainingBytes = syncState == "Complete" ? 0
                    : downloadTotal == null ? null : Math.Max(0, downloadTotal.Value - downloadedBytes),
                DownloadPercent = syncState == "Complete" ? 100
                    : downloadTotal == null ? null
                    : downloadTotal.Value == 0 ? 100 : Math.Min(100, 100.0 * downloadedBytes / downloadTotal.Value)
            };
            // When a rollout is tracked, schema 2 is used and the rollout's own totals replace the
            // byte counts above; 250 of 1000 gives 750 remaining and 25%. A zero total counts as
            // 100%, and the rate is sent only while Downloading.
            if (rolloutProgress != null)
            {
                snapshot.Schema = 2;
                snapshot.Rollout = rolloutProgress.Snapshot(
                    syncState == "Downloading" ? downloadRate.BytesPerSecond : null);
                snapshot.RemainingBytes = snapshot.Rollout.TotalBytes - snapshot.Rollout.CompletedBytes;
                snapshot.DownloadPercent = snapshot.Rollout.TotalBytes == 0 ? 100
                    : 100.0 * snapshot.Rollout.CompletedBytes / snapshot.Rollout.TotalBytes;
            }
        }
        snapshot.ContentWork = report;
        snapshot.Modules = Wire.Decode<ModuleConfiguration>(Wire.Encode(moduleConfiguration));
        // With a rollout, only installed content whose profile is a rollout target is listed;
        // without one, all verified content is listed.
        snapshot.ContentVersions.AddRange(verifiedContent
            .Where(c => snapshot.Rollout == null || snapshot.Rollout.Targets.Any(t => t.Profile == c.Profile))
            .Select(c => new InstalledContent { Id = c.Id, Version = c.Version, Profile = c.Profile }));
        return snapshot;
    }

    private async void ReportStatus(object? sender, EventArgs e)
    {
        // The reporting flag keeps a tick that fires during an await from starting a second send,
        // and nothing is sent while closing, preparing a handoff or lacking a reporter or
        // identity.
        if (waitingToClose || handoffPreparing || reporting || reporter == null || identity == null) return;
        reporting = true;
        try
        {
            if (signingOut || identity.ReportingLease(DateTimeOffset.UtcNow, allowCache: false) == null) return;
            await reporter.TrySend(Snapshot(), DateTimeOffset.UtcNow, closing.Token);
            // A new diagnostics delivery starts only after the previous one has completed, so
            // deliveries never overlap.
            if (diagnosticDelivery == null || diagnosticDelivery.IsCompleted)
                diagnosticDelivery = ReportDiagnostics();
        }
        catch (Exception error) when (IsIdentityFailure(error)) { return; }
        finally
        {
            reporting = false;
            // Reporting is one of the handoff blockers, so a prepared update's handoff is tried
            // again as soon as this send ends.
            if (preparedApplicationRoot != null) TryApplicationHandoff();
        }
    }

    private UpdateDiagnosticArchive? ReadUpdateDiagnostics()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        // Update diagnostics are read only when the executable folder is named "app" (in any case)
        // and has a parent; the parent folder is read as the install root.
        if (!directory.Name.Equals("app", StringComparison.OrdinalIgnoreCase) || directory.Parent == null) return null;
        return UpdateDiagnostics.Read(directory.Parent.FullName);
    }

    /// <summary>
    /// Stores both the monotonic clock reading, used to work out elapsed seconds, and the
    /// wall-clock Unix time that is reported.
    /// </summary>
    private void CompletedUpdateCheck() { completedUpdateCheckAt = updateHealthClock.Elapsed; completedUpdateCheckUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

    private void ObserveUpdateHealth(TimeSpan now)
    {
        var installDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        bool current = identity?.CurrentLease(DateTimeOffset.UtcNow, allowCache: true) != null;
        // Counts as installed when the base folder is exactly "app" and the parent holds
        // bootstrap\CYVATO_Bootstrap.exe.
        bool installed = installDirectory.Name == "app" && File.Exists(Path.Combine(
            installDirectory.Parent!.FullName, "bootstrap", "CYVATO_Bootstrap.exe"));
        // The install inspection runs once per session on the thread pool, and its task is not
        // awaited.
        if (!journeyHealthInspected && installed && configuration != null && supportDiagnostics != null)
        {
            journeyHealthInspected = true;
            string install = installDirectory.Parent!.FullName; var keys = configuration.TrustedKeys;
            _ = Task.Run(() => supportDiagnostics.InspectAsync(install, keys, closing.Token));
        }
        // Phase and Blocker each name only the first match in priority order: Phase goes Prepared,
        // then Preparing, Checking, Current and Unchecked. Automatic content counts as a blocker
        // only when it is not itself an update run.
        var snapshot = new UpdateHealthSnapshot
        {
            Eligible = current && installed,
            OnlineAuthorized = current,
            InstalledUpdateSupported = installed,
            OfferedVersion = offeredUpdate?.Version ?? "",
            Phase = preparedApplicationRoot != null ? "Prepared"
                : activeWork == "update" ? "Preparing"
                : updateChecking ? "Checking"
                : completedUpdateCheckAt != null ? "Current" : "Unchecked",
            Blocker = closing.IsCancellationRequested || signingOut || waitingToClose ? "Closing"
                : userOperationPending || durableProcessing || modeSwitchBusy ? "UserWork"
                : installationStorageMaintenanceBusy ? "Storage"
                : searching ? "Discovery"
                : backgroundWorkBusy && !updateChecking && activeWork != "update" ? "AutomaticContent"
                : authorizationCheckBusy ? "Authorization"
                : contentRecoveryBlocked ? "Recovery"
                : reporting ? "Reporting" : "None",
            Authorization = current ? "Authorized" : identity?.AuthorizationDiagnostics.Outcome ?? "Unknown",
            AutomaticDiscovery = automaticPathSearchCancellation != null,
            ObservedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            AuthorizationEvidence = identity?.AuthorizationDiagnostics,
            AuthorizationJob = authorizationMaintenance?.Observe("authorization"),
            UpdateJob = contentMaintenance?.Observe("updates"),
            OfferJob = automaticUpdatePolling?.Observe("update-offer"),
            ModmanagementEnabled = ModmanagementEnabled,
            OfficialContentEnabled = OfficialContentEnabled,
            Attempts = Interlocked.Read(ref updateCheckAttempts),
            LastCompletedCheckUtc = completedUpdateCheckUtc,
            SecondsSinceCompletedCheck = completedUpdateCheckAt is TimeSpan completed ? Math.Max(0, (now - completed).TotalSeconds) : null,
            PreparationPhase = updatePreparationPhase,
            PreparationFiles = Interlocked.Read(ref updatePreparationFiles)
        };
        // Byte and file progress is copied under the lock only during update work; content percent
        // is reported only when automatic content is the blocker.
        if (activeWork == "update")
            lock (telemetryGate) { snapshot.ProgressBytes = workProgress?.CompletedBytes ?? 0; snapshot.ProgressFiles = workProgress?.CompletedFiles ?? 0; }
        else if (snapshot.Blocker == "AutomaticContent") snapshot.ContentProgressPercent = contentOperationProgress?.Percent;
        // Unlike the single Blocker field, this list gathers every condition that is active at
        // once.
        var blockers = new List<string>();
        void Blocker(bool blocked, string name) { if (blocked) blockers.Add(name); }
        Blocker(handoffPreparing, "RunnerPreparation");
        Blocker(applicationHandoff, "HandoffStarted");
        Blocker(uninstallOpening, "Uninstall");
        Blocker(identityBusy, "IdentityWork");
        Blocker(userOperationPending, "UserOperation");
        Blocker(durableProcessing, "DurableProcessing");
        Blocker(durableAdmissions != 0, "DurableAdmission");
        Blocker(authorizationCheckBusy, "Authorization");
        Blocker(reporting, "Reporting");
        Blocker(searching, "Discovery");
        Blocker(signingOut, "SignOut");
        Blocker(closing.IsCancellationRequested, "Closing");
        Blocker(pathsSaveRequested, "SavingPaths");
        Blocker(modeSwitchBusy, "ModeSwitch");
        Blocker(waitingToClose, "ExitPending");
        Blocker(!current, "OnlineAuthorization");
        Blocker(applicationOperations.ActiveCount > 0, "ActiveOperations");
        // Any running FightAnalysis process adds a blocker, and each Process handle is disposed
        // afterwards.
        var dcs = Process.GetProcessesByName("FightAnalysis");
        try { Blocker(dcs.Length != 0, "FightAnalysis"); } finally { foreach (var p in dcs) p.Dispose(); }
        // Seconds left before the next handoff attempt, never negative; with nextHandoff at 90 s
        // and 60 s elapsed this gives 30 and a RetryDelay blocker.
        snapshot.HandoffRetrySeconds = Math.Max(0, (nextHandoff - handoffClock.Elapsed).TotalSeconds);
        Blocker(snapshot.HandoffRetrySeconds > 0, "RetryDelay");
        snapshot.ActiveOperations = applicationOperations.ActiveCount;
        snapshot.HandoffBlockers = blockers.ToArray();
        // updateHealth is replaced whether or not the watchdog reports a stall; a stall is also
        // recorded as a failure carrying this snapshot.
        var stalled = updateHealthWatchdog.Observe(snapshot, now);
        updateHealth = snapshot;
        if (stalled)
            RecordFailure("automatic-update-stalled", new UpdateStalledException(snapshot));
    }

    private void ShowUpdateProgress()
    {
        // updateFeedback makes PresentUpdateFeedback show update status in place of content
        // status. The view opens Modmanagement if allowed, otherwise the settings section.
        updateFeedback = true;
        if (CanOpenSection("Modmanagement"))
        {
            SelectSection("Modmanagement");
            ReadinessCard.BringIntoView();
        }
        else
        {
            SelectSection("Einstellungen");
            VersionUpdatesPanel.BringIntoView();
        }
    }

    private ReadinessView PresentUpdateFeedback(ReadinessView contentStatus)
    {
        if (!updateFeedback) return contentStatus;
        var update = readiness.ReadWork("update");
        // Running update work, a check in progress or a queued request all count as checking.
        var checking = update != null || updateChecking || updateRequestPending;
        // An error gives red, checking gives yellow, a confirmed current version gives green, and
        // anything else is yellow. A red content status from another source is kept as the notice
        // so it is not hidden.
        return new ReadinessView
        {
            Source = "update",
            Color = updatePresentationError ? "Red" : checking ? "Yellow" : updateConfirmedCurrent ? "Green" : "Yellow",
            Title = update?.Title ?? (updatePresentationError ? "App-Update nicht abgeschlossen"
                : checking ? "App-Updates werden geprüft"
                : updateConfirmedCurrent ? "GALREDOR ist aktuell"
                : preparedApplicationRoot != null ? "App-Update vorbereitet" : "App-Updates"),
            Detail = update?.Detail ?? UpdateStatus,
            IsWorking = checking && !updatePresentationError,
            Progress = update?.Progress,
            Action = updatePresentationError ? "Update öffnen" : "",
            Notice = contentStatus.Color == "Red" && contentStatus.Source != "update"
                ? contentStatus.Title + ": " + contentStatus.Detail : ""
        };
    }

    private async void CheckApplicationUpdate(object sender, RoutedEventArgs e)
    {
        if (!CanBeginUserOperation) { UpdateStatus = "OPS wird bereits beendet oder aktualisiert. Bitte den Abschluss abwarten."; return; }
        // A repeat click while a check is pending or running only brings progress into view
        // instead of starting another check.
        if (updateRequestPending || updateChecking)
        {
            if (readiness.ReadWork("update") != null) ShowUpdateProgress();
            RefreshReadiness();
            return;
        }
        // A check from the user needs a live lease; a cached one is not enough.
        if (identity?.CurrentLease(DateTimeOffset.UtcNow, allowCache: false) == null)
        {
            updatePresentationError = true;
            UpdateStatus = "Bitte zuerst mit Discord anmelden, damit OPS nach App-Updates suchen kann.";
            return;
        }
        updatePresentationError = false;
        updateConfirmedCurrent = false;
        updateRequestPending = true;
        UpdateStatus = "Updateprüfung angefordert …";
        RefreshReadiness();
        try
        {
            // If update work is already queued for the current account, durableRetry is set to
            // DateTime.MinValue and the queue is processed now, instead of queueing a second
            // update entry.
            if (queuedWork.Any(w => w.Kind == "Update" && w.Subject == identity?.CurrentLease(DateTimeOffset.UtcNow, allowCache: false)?.Subject))
            {
                durableRetry = DateTime.MinValue;
                await ProcessDurableWork();
            }
            else { await QueueChange("Update"); }
        }
        finally { updateRequestPending = false; RefreshReadiness(); }
        // Path saving waits until identity work is done, and runs after the check once
        // identityBusy is cleared.
        if (pathsSaveRequested && !identityBusy)
            SavePathsIfChanged();
        TryApplicationHandoff();
    }

    private async Task CheckApplicationUpdateCore()
    {
        // Unlike the button handler, this accepts a cached lease. Without one it returns and the
        // queued check stays in place for a later run.
        if (identity == null || configuration == null || identity.CurrentLease(DateTimeOffset.UtcNow, allowCache: true) == null)
        { Status = UpdateStatus = "Bitte zuerst die Mitgliedschaft online bestätigen. Die Updateprüfung bleibt vorgemerkt."; return; }
        identityBusy = true;
        RefreshAccountPresentation();
        synchronizationCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        // durableHandled is set only when the install or announcement finishes without an
        // exception.
        try { await TryInstallOrAnnounceAutomaticUpdateAsync(synchronizationCancellation.Token); durableHandled = true; }
        catch (Exception error) when (IsIdentityFailure(error) || error is System.ComponentModel.Win32Exception) { PerformanceTrace.State(PerformanceChannel.Update, PerformanceState.Interrupted); WorkFailed("update", error); RecordFailure("update-preparation-failed", error);
            UpdateStatus = "Update konnte nicht sicher vorbereitet werden. Die installierte Version bleibt erhalten."; }
        finally { synchronizationCancellation.Dispose(); synchronizationCancellation = null; identityBusy = false; RefreshAccountPresentation(); }
    }
}
