/*
 * Builds support-diagnostic snapshots of the window's state and creates the guard that watches DCS
 * executables. CaptureSupportOperation gathers work, policy, blocker, discovery and download state
 * into one SupportOperation, passing free-form values only when they match a fixed list or
 * pattern. When asked for detail it also adds capped lists of recovery problems, targets and
 * packages. CaptureSupportSample refreshes update health and storage diagnostics, then hands a
 * light snapshot to supportDiagnostics.Sample, while SupportReport hands a detailed one to
 * Snapshot. CreateContentGuard combines installation paths from discovery, an optional extra path
 * and the stored state database, and keeps only the DCS.exe files that exist.
 */
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns a filled SupportOperation, or one with SnapshotAvailable false if any step throws;
    /// detailed adds the recovery, target and package lists that only SupportReport requests.
    /// </summary>
    private SupportOperation CaptureSupportOperation(bool detailed = false)
    {
        try
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            SupportOperation operation = new()
            {
                ContentState = ParsePerformanceState(syncState).ToString(),
                PublisherState = ParsePerformanceState(supportPublisherState).ToString(),
                ActiveWork = new[] { "content", "update", "publisher", "management", "local" }.Contains(activeWork) ? activeWork! : "Other",
                ActivePackageId = System.Text.RegularExpressions.Regex.IsMatch(activePackageId ?? "", @"\A[A-Za-z0-9_.-]{1,128}\z") ? activePackageId : "",
                DownloadByteScope = "UniqueRequiredBlobs",
                CleanMode = contentPolicy.CleanMode,
                SavedGamesPaused = contentPolicy.PauseSavedGames,
                InstallationPaused = contentPolicy.PauseInstallation,
                RecoveryBlocked = contentRecoveryBlocked,
                AutomaticRecoveryFailures = contentFailures,
                AdministratorRequired = contentNeedsHelp,
                RecoveredCacheFiles = content?.RecoveredCacheFiles ?? 0,
                DiscardedCacheFiles = content?.DiscardedCacheFiles ?? 0,
                DurableProcessing = durableProcessing,
                QueuedOperations = queuedWork.Length,
                PreparedFiles = preparedFiles,
                PreparationFiles = preparationFiles,
                ModmanagementEnabled = ModmanagementEnabled,
                RenderTier = RenderCapability.Tier >> 16,
                DpiX = dpi.PixelsPerInchX,
                DpiY = dpi.PixelsPerInchY,
                WindowWidth = ActualWidth,
                WindowHeight = ActualHeight,
                UploadCompletedBytes = supportUploadCompleted,
                UploadTotalBytes = supportUploadTotal,
                UploadBytesPerSecond = supportUploadRate,
            };
            operation.Authorization = identity?.AuthorizationDiagnostics;
            // The update health is round-tripped through Wire encoding instead of being assigned
            // directly, and the authorization and job fields below are written onto that decoded
            // result.
            operation.UpdateHealth = updateHealth is null
                ? null
                : Wire.Decode<UpdateHealthSnapshot>(Wire.Encode(updateHealth));
            if (operation.UpdateHealth is not null)
            {
                operation.UpdateHealth.AuthorizationEvidence = operation.Authorization;
                // Reads "Authorized" only when the online check is valid; otherwise the recorded
                // outcome, or "Unknown" when there are no diagnostics.
                operation.UpdateHealth.Authorization = operation.Authorization?.OnlineValid == true
                    ? "Authorized"
                    : operation.Authorization?.Outcome ?? "Unknown";
                operation.UpdateHealth.OnlineAuthorized = operation.Authorization?.OnlineValid == true;
                operation.UpdateHealth.AuthorizationJob = authorizationMaintenance?.Observe("authorization");
                operation.UpdateHealth.UpdateJob = contentMaintenance?.Observe("updates");
                operation.UpdateHealth.OfferJob = automaticUpdatePolling?.Observe("update-offer");
            }
            operation.LastSuccessfulSyncUtc = lastSuccessfulSync;
            // At most the first 64 queued items are listed, and any kind outside the five known
            // names becomes "Other".
            operation.QueuedKinds = [.. queuedWork.Take(64).Select(w => new[] { "Update", "Pause", "Import", "Clean", "Activation" }.Contains(w.Kind) ? w.Kind : "Other")];
            // The lease is read with allowCache set to false, so the revision, check
            // time and expiry below come from the recorded lease rather than a locally extended
            // one.
            DeviceLease? historicalLease = identity?.CurrentLease(DateTimeOffset.UtcNow, allowCache: false);
            // The window counts as visible only when shown and not minimized; the two flags below
            // apply only while the Modmanagement section is open.
            operation.Journey = new JourneyObservation
            {
                WindowVisible = IsVisible && WindowState != WindowState.Minimized,
                WaitingVisible = currentSection == "Modmanagement" && displayed.Color == "Yellow",
                ContentActionDisabled = currentSection == "Modmanagement" && !CanChangeMods
            };
            foreach (FeatureDefinition feature in Features.Catalog())
            {
                // A feature missing from the configuration values counts as locally disabled, the
                // same as an explicit false.
                bool local = moduleConfiguration.Values().TryGetValue(feature.Name, out bool one) && one;
                operation.Journey.Policies.Add(new JourneyPolicy
                {
                    Area = feature.Id,
                    LocalEnabled = local,
                    Supported = feature.Id is "mod-management" or "backup-recovery",
                    Granted = identity?.HasFeature(feature.Id, DateTimeOffset.UtcNow) ?? false,
                    Effective = CanOpenSection(feature.Name),
                    PermissionRevision = historicalLease?.FeatureRevision,
                    PermissionCheckedUtc = historicalLease?.CheckedAt,
                    PermissionExpiresUtc = historicalLease?.OfflineUntil
                });
            }
            // Each child area uses its own official setting and falls back to OfficialContent when
            // that setting is null, so a null OfficialMods with OfficialContent true reports Mod
            // as locally enabled.
            foreach (string child in new[] { "Livery", "Mod", "Mission" })
                operation.Journey.Policies.Add(new JourneyPolicy
                {
                    Area = child,
                    ParentEnabled = moduleConfiguration.Modmanagement,
                    LocalEnabled = child == "Livery" ? moduleConfiguration.OfficialLiveries ?? moduleConfiguration.OfficialContent : child == "Mod" ? moduleConfiguration.OfficialMods ?? moduleConfiguration.OfficialContent : moduleConfiguration.OfficialMissions ?? moduleConfiguration.OfficialContent,
                    Granted = identity?.HasFeature("mod-management", DateTimeOffset.UtcNow) ?? false,
                    Effective = ModuleGranted("Modmanagement") && moduleConfiguration.OfficialEnabled(child)
                });
            // A backup area is locally enabled unless it appears in DisabledBackupAreas; its
            // effective state also requires BackupAllowed.
            foreach (string area in new[] { "System", "Controls", "Gameplay", "Miscellaneous", "Audio", "Special", "VR" })
                operation.Journey.Policies.Add(new JourneyPolicy
                {
                    Area = area,
                    ParentEnabled = moduleConfiguration.BackupRecovery,
                    LocalEnabled = !moduleConfiguration.DisabledBackupAreas.Contains(area),
                    Granted = identity?.HasFeature("backup-recovery", DateTimeOffset.UtcNow) ?? false,
                    Effective = BackupAllowed() && moduleConfiguration.BackupAreaEnabled(area)
                });
            operation.Journey.Policies.Add(new JourneyPolicy
            {
                Area = "ServerPasswords",
                ParentEnabled = moduleConfiguration.BackupRecovery,
                LocalEnabled = LocalPasswordSharing,
                Granted = identity?.HasFeature("backup-recovery", DateTimeOffset.UtcNow) ?? false,
                Effective = BackupAllowed() && LocalPasswordSharing
            });
            // With a null updateHealth the first test is already true, because a null Blocker
            // differs from "None", so the null check is what stops the dereference.
            if (updateHealth?.Blocker != "None" && updateHealth is not null)
                operation.Journey.Blockers.Add(new JourneyBlocker
                {
                    Work = JourneyWork.Update,
                    Reason = updateHealth.Blocker
                });
            // The reason is chosen in order: "Processing" while durable processing runs, else
            // "LocalDisabled" if the configuration allows none of the queued kinds, else "Queued";
            // DateTime.MinValue stands for no retry time.
            if (queuedWork.Length != 0)
                operation.Journey.Blockers.Add(new JourneyBlocker
                {
                    Work = JourneyWork.Queue,
                    Reason = durableProcessing ? "Processing" : queuedWork.All(w => !moduleConfiguration.AllowsWork(w.Kind)) ? "LocalDisabled" : "Queued",
                    RetryUtc = durableRetry == DateTime.MinValue ? null : new DateTimeOffset(durableRetry).ToUnixTimeSeconds()
                });
            // A backup retry blocker is added only while its delay still lies in the future.
            if (backupRetryAfter > DateTimeOffset.UtcNow)
                operation.Journey.Blockers.Add(new JourneyBlocker
                {
                    Work = JourneyWork.BackupApply,
                    Reason = "RetryDelay",
                    RetryUtc = backupRetryAfter.ToUnixTimeSeconds()
                });
            // Recovery takes precedence, so waiting for DCS is reported only when recovery is not
            // blocked.
            if (contentRecoveryBlocked)
                operation.Journey.Blockers.Add(new JourneyBlocker { Work = JourneyWork.Content, Reason = "Recovery" });
            else if (syncState == "WaitingForDcs")
                operation.Journey.Blockers.Add(new JourneyBlocker { Work = JourneyWork.Content, Reason = "Dcs" });
            operation.Timing = contentTiming?.Snapshot();
            // Both fields are copied into locals so the null checks and the reads below each use
            // one reference.
            ContentOperationProgress? progress = contentOperationProgress;
            InstallationWork? installation = installationWork;
            // Interlocked.Read takes the 64-bit counter in one atomic read.
            operation.SessionNetworkReceivedBytes = Interlocked.Read(ref sessionDownloadNetworkBytes);
            operation.ContentPhase = progress?.Phase.ToString() ?? "";
            operation.ContentProgressPercent = progress?.Percent;
            // Installation stage and counts are reported only while a content progress record
            // exists as well.
            if (progress is not null && installation is not null)
            {
                operation.InstallationStage = installation.Stage;
                operation.InstallationCompleted = installation.Done;
                operation.InstallationTotal = installation.Total;
            }
            // Only the count is used, but each returned Process is disposed in the finally block
            // to release its handle.
            Process[] running = Process.GetProcessesByName("DCS");
            try { operation.DcsRunning = running.Length != 0; }
            finally { foreach (Process one in running) one.Dispose(); }
            operation.DcsPathDetection = dcsSessionState;
            operation.DiscoveryDirectories = lastDiscovery?.ExaminedDirectories ?? 0;
            operation.DiscoveryComplete = lastDiscovery?.ExtendedSearchComplete;
            operation.DiscoveryWarnings = lastDiscovery?.Warnings.Count ?? 0;
            // A change is pending only when the observed session is eligible, has a selection, and
            // that selection's id differs from the last one stored in the content policy.
            operation.DcsPathChangePending = observedDcsSession.Eligible && observedDcsSession.Selection is not null && observedDcsSession.Selection.Id != contentPolicy.LastDcsSession;
            operation.ActiveInstallationTargets = ActiveInstallationPaths.Count;
            operation.ActiveSavedGamesTargets = ActiveProfilePaths.Count;
            // The download figures are read together inside one lock on telemetryGate; without
            // workProgress the total falls back to downloadTotal while completed bytes read as
            // zero.
            lock (telemetryGate)
            {
                operation.DownloadTotalBytes = workProgress?.TotalBytes ?? downloadTotal;
                operation.DownloadedBytes = workProgress?.CompletedBytes ?? 0;
                // The rate is reported only while content network activity is flagged; otherwise
                // it is null rather than a stale figure.
                operation.DownloadBytesPerSecond = contentNetworkActive ? downloadRate.BytesPerSecond : null;
                operation.ActiveDownloadTransfers = content?.ActiveDownloadTransfers ?? 0;
                // These two are reported as fixed constants, not read from live transfer state.
                operation.MaximumDownloadConcurrency = 4;
                operation.DownloadReadBufferBytes = 262144;
            }
            if (detailed)
            {
                if (configuration is not null) operation.IdentityRecovery = RecoveryEngine().IdentityRecoveryStatus();
                // Operation ids must be exactly 64 lowercase hex characters and package ids at
                // most 100 allowed characters; anything else becomes "", and unknown reasons
                // become "Unknown".
                if (configuration is not null) operation.WorkspaceProblems = [.. RecoveryEngine().WorkspaceProblems().Take(32).Select(p => new ContentWorkspaceProblem
                {
                    PackageId = System.Text.RegularExpressions.Regex.IsMatch(p.PackageId ?? "", @"\A[A-Za-z0-9_.-]{1,100}\z") ? p.PackageId : "",
                    Operation = System.Text.RegularExpressions.Regex.IsMatch(p.Operation ?? "", @"\A[a-f0-9]{64}\z") ? p.Operation : "",
                    Reason = new[] { "WorkspaceStageReceiptMissing", "WorkspaceOriginalBackupMissing", "WorkspaceContainsUnknownFiles", "WorkspaceContainsUnknownDirectory", "WorkspaceEvidenceConflict" }.Contains(p.Reason) ? p.Reason : "Unknown",
                    HResult = p.HResult
                })];
                // A recovery issue's profile id is resolved only when it has a registered target
                // and profileNames exists; otherwise it is "".
                operation.RecoveryIssues = [.. RecoveryIssues.Take(32).Select(issue => new SupportRecoveryIssue
                {
                    PackageId = System.Text.RegularExpressions.Regex.IsMatch(issue.PackageId ?? "", @"\A[A-Za-z0-9_.-]{1,100}\z") ? issue.PackageId : "",
                    ProfileId = string.IsNullOrEmpty(issue.RegisteredTarget) ? "" : profileNames?.ForPath(issue.RegisteredTarget) ?? "",
                    Reason = new[] { "TargetIdentityChanged", "PackageDirectoryMissing", "PackageFilesUnavailable", "TargetUnavailable", "TargetStructureUnavailable" }.Contains(issue.DiagnosticReason) ? issue.DiagnosticReason : "Unknown",
                    HResult = issue.DiagnosticHResult,
                    NativeError = issue.DiagnosticNativeError
                })];
                // With 40 recovery issues, 32 are listed and 8 are counted here; Math.Max keeps
                // the figure from going negative.
                operation.OmittedRecoveryIssues = Math.Max(0, RecoveryIssues.Count - operation.RecoveryIssues.Count);
                operation.Targets.Add(SupportDiagnostics.Target("OPSData", dataRoot));
                // The trailing separator is trimmed first so GetParent returns the folder above
                // the application folder; "X\App\bin\" gives "X\App".
                string? installationDirectory = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
                if (installationDirectory is not null) operation.Targets.Add(SupportDiagnostics.Target("OPSInstallation", installationDirectory));
                // At most 32 managed targets are added, each tagged with the profile id for its
                // path, or "" when none is found.
                foreach (DcsCandidate target in ManagedTargets().Take(32)) { var support = SupportDiagnostics.Target(target.Kind.ToString(), target.Path); support.ProfileId = profileNames?.ForPath(target.Path) ?? ""; operation.Targets.Add(support); }
                // Bytes is the sum of each manifest's file sizes; at most 1024 manifests are
                // listed, and the remainder is counted below.
                operation.Packages = [.. displayedManifests.Take(1024).Select(m => new SupportPackage { Id = m.Id, Version = m.Version, Target = m.Target, Files = m.Files.Count, Bytes = m.Files.Sum(f => f.Size), Disabled = contentPolicy.DisabledPackages.Contains(m.Id), Removed = contentPolicy.Removed(m) })];
                operation.OmittedPackages = Math.Max(0, displayedManifests.Length - operation.Packages.Count);
            }
            return operation;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any exception except OutOfMemoryException is recorded and replaced by an empty,
            // unavailable snapshot, so callers always receive an object.
            supportDiagnostics?.Failure(DiagnosticWorkflow.MainQueue, "", exception);
            return new SupportOperation { SnapshotAvailable = false };
        }
    }

    /// <summary>
    /// Each of the three steps has its own try block, so a failure in update health or storage
    /// scheduling still leaves the sample to be taken.
    /// </summary>
    private void CaptureSupportSample()
    {
        try
        {
            ObserveUpdateHealth(updateHealthClock.Elapsed);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            supportDiagnostics?.Failure(DiagnosticWorkflow.MainQueue, "", exception);
        }
        try
        {
            ScheduleStorageDiagnostics();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            supportDiagnostics?.Failure(DiagnosticWorkflow.MainQueue, "", exception);
        }
        try
        {
            double elapsed = supportSampleClock.Elapsed.TotalMilliseconds;
            // The clock restarts right after reading, so the next call measures from this sample.
            supportSampleClock.Restart();
            // Only the time beyond 10 seconds since the previous sample is passed: 12,500 ms gives
            // 2,500, while 8,000 ms is clamped to 0.
            supportDiagnostics?.Sample(CaptureSupportOperation(), Math.Max(0, elapsed - 10000D));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            supportDiagnostics?.Failure(DiagnosticWorkflow.MainQueue, "", exception);
        }
    }

    private SupportArchive? SupportReport(bool closed = false)
    {
        // Returns null when no diagnostics object exists; otherwise it takes the detailed snapshot
        // and passes the closed flag through.
        return supportDiagnostics?.Snapshot(closed, CaptureSupportOperation(detailed: true));
    }

    private IGameGuard CreateContentGuard()
    {
        return CreateContentGuard(null);
    }

    /// <summary>
    /// Candidates come from the discovery delegate when it is set, else from a Windows search; only
    /// installation paths are used.
    /// </summary>
    private IGameGuard CreateContentGuard(string? additionalInstallation)
    {
        List<string> paths = (discovery?.Invoke() ?? DcsDiscovery.SearchWindows()).Candidates
            .Where(c => c.Kind == DcsPathKind.Installation).Select(c => c.Path).ToList();
        if (additionalInstallation is not null) paths.Add(additionalInstallation);
        string database = Path.Combine(dataRoot, "state", "ops.db");
        // The stored database is opened only if the file already exists, and the store is disposed
        // once its installation targets are read.
        if (File.Exists(database))
        {
            using StateStore store = new(database);
            paths.AddRange(store.GetTargets(false).Where(c => c.Kind == DcsPathKind.Installation).Select(c => c.Path));
        }
        // Paths are de-duplicated ignoring case, each is expanded to bin and bin-mt DCS.exe paths,
        // and only existing files are kept, so one installation adds at most two entries.
        return new DcsMutationGuard(paths.Distinct(StringComparer.OrdinalIgnoreCase).SelectMany(p => new[] { Path.Combine(p, "bin", "DCS.exe"), Path.Combine(p, "bin-mt", "DCS.exe") }).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }
}
