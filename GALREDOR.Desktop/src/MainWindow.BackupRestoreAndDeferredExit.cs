/*
 * Handles backup recovery, preview, restore and undo from the window, periodic pruning of the
 * download cache, and the deferred exit that turns a close into minimize-to-tray until pending
 * work ends. A preview loads each chosen backup point once, checks that every chosen area is
 * present and that the profile is unchanged, and then stores a composite preview that ApplyBackup
 * restores later. The intent to exit is read at startup, written through ExitState, and cleared
 * when a real close begins. The native window hook, TryDeferredClose and SavePathsOnClosing share
 * the immediateClose, waitingToClose and finishingClose flags. A close without immediateClose is
 * cancelled and retried later; a close with it stops timers, cancels the closing token and polls
 * TryFinishClosing.
 */
using System.IO;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using GALREDOR.Infrastructure;
using GALREDOR.Backup;
using GALREDOR.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private async void RecoverBackup(object sender, RoutedEventArgs e)
    {
        try
        {
            // Without a bound backup service there is nothing to recover, so the handler returns.
            if (backups == null) return;
            // The restorer is obtained on a worker thread and handed to the recover action, which
            // is the same pattern that ApplyBackup and UndoBackup follow.
            var restore = await Task.Run(BackupRestorer);
            await RunBackupAction(() => backups.RecoverRestore(restore, closing.Token), false);
        }
        catch (Exception error) when (BackupFailure(error)) { ShowBackupFailure(error); }
    }

    private async Task PreviewBackup(DcsSettingsArea? only)
    {
        // This is a reentrancy guard: a preview requested while another is being prepared is
        // dropped, not queued, and the finally block resets the flag.
        if (backupPreviewPreparing) return;
        backupPreviewPreparing = true;
        // The wait on backupBusy polls every 50 ms and throws OperationCanceledException once
        // closing is cancelled.
        try
        {
        while (backupBusy) await Task.Delay(50, closing.Token);
        BindBackup();
        // BindBackup may replace backups, so null is checked again after it.
        if (backups == null || !BackupAllowed()) return;
        // Editing stays off during preparation, and the finally block turns it back on only if no
        // backup action is running.
        SetBackupEditing(false);
        // When only is null, every area is taken; otherwise just that area is taken. Areas whose
        // combo box has no BackupPointRow selected drop out.
        var selected = backupAreaChoices.Where(p => !only.HasValue || p.Key == only.Value)
            .Select(p => new { Area = p.Key, Point = (p.Value.SelectedItem as BackupPointRow)?.Point })
            .Where(p => p.Point != null).ToArray();
        if (selected.Length == 0) { BackupMessage("Noch kein Sicherungsstand für diese Auswahl vorhanden."); return; }
        var profile = BackupTargetProfile()?.Path;
        if (profile == null) return;
        var documents = new Dictionary<string, BackupDocument>(StringComparer.Ordinal);
        // Several areas can share one point, so grouping by Id loads each document once. Two areas
        // on the same point cost one LoadForRestore call and one dictionary entry, which keeps Add
        // from meeting a duplicate key.
        long bytes = 0; foreach (var point in selected.Select(p => p.Point!).GroupBy(p => p.Id, StringComparer.Ordinal).Select(p => p.First()))
        {
            var d = await backups.LoadForRestore(point.Id, closing.Token);
            // The running total across all loaded documents is capped at 134,217,728 bytes (128
            // MiB). For example, two documents of 70 MiB each pass the check on the first and fail
            // on the second.
            bytes += d.Parts.Sum(p => p.Content.LongLength); if (bytes > 134_217_728) throw new InvalidDataException("Restore selection data limit");
            documents.Add(point.Id, d);
        }
        // The document of each chosen area must hold at least one part that maps to that area, and
        // the first area without one stops the preview with its name.
        foreach (var choice in selected)
            if (!documents[choice.Point!.Id].Parts.Any(p => DcsSettingsAreas.Area(p) == choice.Area))
            { BackupMessage($"Für {DcsSettingsAreas.Name(choice.Area)} enthält dieser Stand keine Einstellungen."); return; }
        // The profile path is read again after the awaits, so a profile switched in the meantime
        // invalidates the preview instead of building it against the old path.
        if (BackupTargetProfile()?.Path != profile)
        {
            InvalidateBackupPreview();
            BackupMessage("Das DCS-Profil wurde geändert. Bitte erneut wiederherstellen.");
            return;
        }
        var sources = selected.Select(p => new BackupAreaSource(p.Area, p.Point!, documents[p.Point!.Id])).ToArray();
        var restore = await Task.Run(BackupRestorer);
        var installations = ActiveInstallationPaths.ToArray();
        // Device handling is requested only when the Devices area is in the selection.
        var device = selected.Any(p => p.Area == DcsSettingsArea.Devices);
        backupPreview = await Task.Run(() => backups.PreviewComposite(sources, restore, profile, installations, device, closing.Token));
        // An empty path list leaves nothing to apply, so the confirmation panel is hidden.
        if (backupPreview.Paths.Count == 0)
        {
            BackupMessage("Keine passenden angeschlossenen Geräte oder installierten Zusatzprogramme für diese Auswahl.");
            backupConfirmation.Visibility = Visibility.Collapsed;
            return;
        }
        // The summary names the areas and the file count, and adds a line for skipped devices and
        // one for uninstalled applications, each only when that list is non-empty.
        backupPreviewText.Text = $"{string.Join(", ", selected.Select(p => DcsSettingsAreas.Name(p.Area)))} wiederherstellen · {backupPreview.Paths.Count} Dateien" +
            (backupPreview.SkippedDevices.Count == 0 ? "" : "\nÜbersprungen: " + string.Join(", ", backupPreview.SkippedDevices)) +
            (backupPreview.SkippedApplications.Count == 0 ? "" : "\nNicht installiert: " + string.Join(", ", backupPreview.SkippedApplications));
        BackupMessage("");
        backupConfirmation.Visibility = Visibility.Visible;
        }
        catch (Exception error) when (BackupFailure(error)) { ShowBackupFailure(error); }
        finally { backupPreviewPreparing = false; SetBackupEditing(!backupBusy); }
    }

    private async void ApplyBackup(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a preview or while a backup action runs. BindBackup may rebind,
        // so the checks repeat after it.
        if (backups == null || backupPreview == null || backupBusy) return;
        BindBackup();
        if (backups == null || backupPreview == null) return;
        try
        {
            // A null handle means the operation could not start. Disposing it at the end of the
            // scope releases it after the restore.
            using var action = await BeginUserOperation("Konfiguration wiederherstellen");
            if (action == null) return;
            // The preview is copied to a local before any await, so the lambda restores exactly
            // the preview that was confirmed.
            var preview = backupPreview;
            var restore = await Task.Run(BackupRestorer);
            await RunBackupAction(() => backups.RestoreComposite(preview, restore, closing.Token), false);
            backupConfirmation.Visibility = Visibility.Collapsed;
        }
        catch (Exception error) when (BackupFailure(error)) { ShowBackupFailure(error); }
    }

    private async void UndoBackup(object sender, RoutedEventArgs e)
    {
        // An empty Undo state means there is no restore to take back.
        if (backups == null || backups.State.Undo == "" || backupBusy) return;
        try
        {
            using var action = await BeginUserOperation("Wiederherstellung zurücknehmen");
            if (action == null) return;
            var restore = await Task.Run(BackupRestorer);
            await RunBackupAction(() => backups.Undo(restore, closing.Token), false);
        }
        catch (Exception error) when (BackupFailure(error)) { ShowBackupFailure(error); }
    }

    private async Task MaintainDownloadCache(AppRelease currentRelease, CancellationToken ct)
    {
        // Maintenance is skipped without content, while an update is offered or prepared, or
        // before the scheduled time, which is 24 hours after a success or 1 hour after a failure.
        if (content == null || offeredUpdate != null || preparedApplicationRoot != null ||
            DateTime.UtcNow < nextCacheMaintenanceUtc) return;
        // A null result means another application operation holds the gate, so maintenance is
        // skipped rather than waited for.
        using var operation = applicationOperations.TryEnter();
        if (operation == null) return;
        try
        {
            var statePath = Path.Combine(dataRoot, "content-state");
            if (!Directory.Exists(statePath)) return;
            var state = new ProtectedLocalState(statePath).Read<ModSyncState>("content-sync.state");
            // Pruning needs a settled state: an accepted plan exists and nothing is pending.
            if (state?.Accepted == null || state.Pending != null) return;
            var accepted = VerifiedContentPlan.Verify(state.Accepted, state.Keys);
            // The set of kept hashes starts with the running release's files and adds every file
            // of every package in the verified accepted plan. Hash comparison ignores case.
            var retained = new HashSet<string>(currentRelease.Package.Files.Select(f => f.Sha256), StringComparer.OrdinalIgnoreCase);
            foreach (var package in accepted.Packages.ActivationOrder)
                foreach (var file in accepted.Packages.ReadManifest(package.Id).Files)
                    retained.Add(file.Sha256);
            // An active group adds its packages' files, read through the group's own verified
            // snapshot. A missing journal throws, so the failure path runs instead of pruning.
            if (state.ActiveGroup != "")
            {
                var graph = new ProtectedLocalState(statePath).Read<ModGroupJournal>(state.ActiveGroup + ".modgroup")
                    ?? throw new IOException("Missing active content reference graph");
                var current = VerifiedContentPlan.Verify(graph.Snapshot, graph.Keys);
                foreach (var package in graph.Packages)
                    foreach (var file in current.Packages.ReadManifest(package.PackageId).Files)
                        retained.Add(file.Sha256);
            }
            // content is copied to a local so the worker lambda does not read the field later.
            var cache = content;
            await Task.Run(() => cache.PruneUnusedCache(retained, DateTime.UtcNow.AddDays(-1), ct), ct);
            // Cancellation through ct skips both schedule updates, so the next call tries again at
            // once.
            nextCacheMaintenanceUtc = DateTime.UtcNow.AddHours(24);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception error)
        {
            RecordFailure("download-cache-maintenance-failed", error);
            nextCacheMaintenanceUtc = DateTime.UtcNow.AddHours(1);
        }
    }

    private ProtectedLocalState ExitState() =>
        new(Path.Combine(dataRoot, "presentation"));

    private void InitializeDeferredExit()
    {
        try
        {
            var state = ExitState().Read<DeferredExitState>("exit-after-update.json");
            // persistedExitIntent mirrors the stored value so CancelDeferredExit knows whether a
            // write is needed. A missing state yields false.
            exitWhenReady = persistedExitIntent = state?.Requested ?? false;
            // A stored startup check counts only when an exit was also requested.
            startupUpdateCheck = exitWhenReady && (state?.StartupUpdateCheck ?? false);
        }
        catch (Exception error) when (IsIdentityFailure(error))
        {
            RecordFailure("deferred-exit-read-failed", error);
        }
        // The hook can be added only once the window handle exists, which is why it waits for
        // SourceInitialized.
        SourceInitialized += (_, _) =>
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(ClosingMessage);
    }

    private void InitializeStartupUpdateCheck(bool automaticStart)
    {
        // This applies only to automatic starts that the stored state has not already marked as a
        // startup check.
        if (!automaticStart || startupUpdateCheck) return;
        try
        {
            bool normalAutostart;
            if (normalAutostartEnabled != null)
            {
                normalAutostart = normalAutostartEnabled();
            }
            else
            {
                var executing = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Autostart is read only when running from a folder named app, whose parent is
                // used as the installation root; otherwise the flags stay unchanged.
                if (!executing.Name.Equals("app", StringComparison.OrdinalIgnoreCase)) return;
                var identity = WindowsInstallationRegistration.OpenAutostart(
                    executing.Parent!.FullName,
                    directory => new WindowsInstallationRegistry(directory));
                try { normalAutostart = CreateAutostartSettings(executing.Parent.FullName, identity.Command).Enabled; }
                finally { identity?.Dispose(); }
            }
            // With normal autostart off, this automatic start becomes an update check that exits
            // when ready.
            if (!normalAutostart)
            {
                startupUpdateCheck = true;
                exitWhenReady = true;
            }
        }
        catch (Exception error) when (AutostartFailure(error))
        {
            // If the preference cannot be read, the code falls back to the same check-then-exit
            // behaviour.
            startupUpdateCheck = true;
            exitWhenReady = true;
            RecordFailure("startup-check-preference-failed", error);
        }
    }

    private IntPtr ClosingMessage(
        IntPtr window,
        int message,
        IntPtr wParam,
        IntPtr lParam,
        ref bool handled)
    {
        // A WM_CLOSE (0x0010) carrying this exact wParam makes the close immediate. handled stays
        // false, so WPF still processes the close.
        if (message == 0x0010 && wParam.ToInt64() == 0x4F5053)
        {
            LifecycleDiagnostics.Write(
                LifecycleEvent.GracefulRequest,
                LifecycleReason.TrustedNativeRequest);
            immediateClose = true;
        }
        else if (message == 0x0010 && !immediateClose)
        {
            // Any other close, while not yet immediate, becomes immediate only if setup control
            // reports a legacy setup closing this installation. Inspection errors leave the close
            // deferred.
            var location = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            if (location.Name.Equals("app", StringComparison.OrdinalIgnoreCase))
            {
                try { immediateClose = SetupApplicationControl.IsLegacySetupClosing(location.Parent!.FullName); }
                catch (Exception error) when (IsIdentityFailure(error))
                { RecordFailure("setup-close-inspection-failed", error); }
            }
        }
        return IntPtr.Zero;
    }

    internal void RequestImmediateClose()
    {
        immediateClose = true;
        // The flag is set before Close so that SavePathsOnClosing takes the shutdown path instead
        // of minimizing.
        Close();
    }

    private void PersistDeferredExit()
    {
        ExitState().Write("exit-after-update.json", new DeferredExitState
        {
            Requested = exitWhenReady,
            StartupUpdateCheck = startupUpdateCheck
        });
        // The mirror is updated only after Write succeeds, so a failed write leaves it at the old
        // value.
        persistedExitIntent = exitWhenReady;
    }

    private void CancelDeferredExit()
    {
        exitWhenReady = startupUpdateCheck = false;
        // When nothing was persisted, the cleared flags need no write.
        if (!persistedExitIntent) return;
        try { PersistDeferredExit(); }
        catch (Exception error) when (IsIdentityFailure(error))
        { RecordFailure("deferred-exit-clear-failed", error); }
    }

    private void TryDeferredClose()
    {
        var official = OfficialContentEnabled && CanManageContent && !contentPolicy.PauseInstallation &&
            !contentPolicy.PauseSavedGames;
        var local = ModmanagementEnabled && CanManageContent;
        var activeMember = identity?.CurrentLease(DateTimeOffset.UtcNow, false) != null;
        // Readiness work for content is ended when official content is not in play, so it cannot
        // hold HasWork true below.
        if (!official) readiness.End("content");
        var contentNeeded = official || (local &&
            (LocalPackages.Count > 0 || queuedWork.Any(IsLocalWork)));
        // For a startup check with an active lease, the exit waits for a completed maintenance
        // pass and a confirmed-current update. It also waits for set-up needed content and, with
        // official content, for every row to be ready.
        if (startupUpdateCheck && activeMember &&
            (contentMaintenance?.CompletedPass != true || !updateConfirmedCurrent ||
             ((contentNeeded && !setupConfigured) || (official && ContentRows.Any(p => !p.Ready)))))
            return;
        // Any busy flag, pending save, update activity, allowed queued work, pending local package
        // or readiness work postpones the exit. Each later call evaluates everything again from
        // scratch.
        if (officialRemovalBusy || !exitWhenReady || waitingToClose ||
            applicationHandoff || handoffPreparing ||
            identityBusy || backgroundWorkBusy || userOperationPending || durableAdmissions != 0 ||
            durableProcessing ||
            searching || dcsSessionSearching || modeSwitchBusy || authorizationCheckBusy || reporting || signingOut || signInCancellation != null ||
            (contentNeeded &&
            (pathsSaveRequested || automaticPathSavePending || !policyUsable)) ||
             (official && (publisherContentRefreshPending || contentNeedsHelp ||
                contentRecoveryBlocked)) ||
             (updateChecking || updateRequestPending || updatePresentationError ||
              offeredUpdate != null || preparedApplicationRoot != null ||
              queuedWork.Any(w => moduleConfiguration.AllowsWork(w.Kind) &&
                (w.Kind == "Update" || (local && (IsLocalWork(w) || w.Kind == "Pause")) || official)) ||
              (local && LocalPackages.Any(p => p.Pending)) ||
              readiness.HasWork))
            return;
        // With official content, the exit also needs the readiness feedback to be Green.
        if (official && PresentLocalFeedback(readiness.Read(
                identity?.CurrentLease(DateTimeOffset.UtcNow, true) != null)).Color != "Green")
            return;
        // Without official content, an active member needs a confirmed-current update, and needed
        // content must be set up with a usable policy.
        if (!official && ((activeMember && !updateConfirmedCurrent) ||
                          (contentNeeded && (!setupConfigured || !policyUsable)))) return;
        // The fence is taken last. A null fence means an operation holds the gate, so the exit
        // waits for a later attempt; a taken fence is reused by TryFinishClosing.
        closingFence = applicationOperations.TryHandoff();
        if (closingFence == null) return;
        LifecycleDiagnostics.Write(LifecycleEvent.GracefulRequest,
            LifecycleReason.DeferredAfterPendingUpdate);
        immediateClose = true;
        Close();
    }

    private async void SavePathsOnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        LifecycleDiagnostics.Write(LifecycleEvent.GracefulRequest,
            applicationHandoff ? LifecycleReason.ApplicationHandoffInProgress :
            immediateClose ? LifecycleReason.RecognizedDirectClose :
            LifecycleReason.DeferAfterPendingUpdate);
        // A close that is already finishing, or one made during a handoff, passes through without
        // being cancelled.
        if (finishingClose || applicationHandoff) return;
        if (waitingToClose) { e.Cancel = true; return; }
        // A plain close becomes minimize-to-tray plus an exit attempt queued on the dispatcher.
        if (!immediateClose)
        {
            e.Cancel = true;
            exitWhenReady = true;
            MinimizeToTray();
            Dispatcher.BeginInvoke(TryDeferredClose);
            return;
        }
        waitingToClose = true;
        // Clearing the deferred intent here keeps the next start from exiting after an update.
        CancelDeferredExit();
        IsEnabled = false;
        Title = "GALREDOR wird beendet";
        identityTimer.Stop();
        dcsSessionTimer.Stop();
        statusTimer.Stop();
        diagnosticRetentionTimer.Stop();
        MinimizeToTray();
        // Cancelling the closing token ends the awaits that observe it, such as the preview's wait
        // loop.
        closing.Cancel();
        administration?.Dispose();
        // If nothing is busy, the close proceeds now. Otherwise it is cancelled and polled every
        // 50 ms, and the later Close passes straight through because finishingClose is set.
        if (TryFinishClosing()) return;
        e.Cancel = true;
        do
        {
            await Task.Delay(50);
        }
        while (!TryFinishClosing());
        Close();
    }

    private bool TryFinishClosing()
    {
        if (identityBusy || userOperationPending || durableAdmissions != 0 || durableProcessing || searching ||
            dcsSessionSearching || modeSwitchBusy || authorizationCheckBusy || reporting || signingOut) return false;
        // The fence that TryDeferredClose may have taken is reused instead of being taken twice.
        closingFence ??= applicationOperations.TryHandoff();
        if (closingFence == null) return false;
        SavePathsIfChanged();
        // finishingClose is set only after the paths are saved, just before the close is allowed.
        finishingClose = true;
        return true;
    }

    private void ObserveContentChanges(DcsCandidate[] targets, ContentManifest[] manifests)
    {
        var roots = targets.Select(t => t.Path).ToArray();
        // Installation targets take DcsInstallation manifests and other targets take SavedGames
        // manifests; each manifest's Root is resolved under the target path.
        var paths = targets.SelectMany(t => manifests.Where(m => m.Target == (t.Kind == DcsPathKind.Installation ? "DcsInstallation" : "SavedGames"))
                .Select(m => SafePaths.Resolve(t.Path, m.Root))).ToArray();
        // The hash over roots and paths identifies the watched set, and the same scope with a
        // healthy monitor keeps the existing one.
        var scope = Wire.Hash(Wire.Encode(new { roots, paths }));
        if (contentChanges != null && contentChangeScope == scope && contentChanges.Healthy) return;
        contentChanges?.Dispose();
        contentChanges = null;
        // Any change to the monitor also drops the verified session.
        verifiedContentSession = null;
        try
        {
            contentChanges = new ContentChangeMonitor(roots, paths);
            contentChangeScope = scope;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // A failed creation leaves the scope null, so the next call tries again.
            contentChangeScope = null;
        }
    }

    /// <summary>
    /// Sorting expanded and paused makes the key independent of their order; for example, [b, a]
    /// and [a, b] hash alike.
    /// </summary>
    private static string ContentSessionKey(ModSyncState queue, DcsCandidate[] targets, ContentManifest[] manifests, string[] expanded, string[] paused) =>
        Wire.Hash(Wire.Encode(new
        {
            queue,
            targets,
            manifests,
            expanded = expanded.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
            paused = paused.OrderBy(x => x, StringComparer.Ordinal).ToArray()
        }));

    /// <summary>
    /// Background verification calls VerifyContentInventory with false as its second argument.
    /// </summary>
    private Task<bool> VerifyContentInBackground(CancellationToken ct) =>
        VerifyContentInventory(ct, false);
}
