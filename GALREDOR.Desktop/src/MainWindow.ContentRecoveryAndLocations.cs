/*
 * Detects, records and clears conflicts between registered content locations and the active mod
 * group, then drives their recovery. CheckContentLocations runs before synchronization: it backs
 * up the installation receipt, reconfirms target identities, recovers the active group, gathers
 * location issues and may reassign renamed Saved Games profiles. It then either clears the
 * recovery notice or blocks with one. Every notice is written to content-problems.json in the
 * presentation store before ShowRecoveryNotice updates issues, rows, sync state and readiness.
 * LoadRecoveryNotice restores the stored notice, and ResumeContentRecovery completes interrupted
 * path reassignments and copies the new path into the policy.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void FinishContentTiming(string outcome)
    {
        // The field is nulled before reporting, so a second call finds nothing and returns at
        // once; each timing is finished exactly once.
        var timing = contentTiming;
        if (timing is null) return;
        contentTiming = null;
        // Byte counts come from workProgress only once the inventory is ready; before that, 0
        // completed and 0 total are observed.
        var current = contentInventoryReady ? workProgress : null;
        timing.Observe(contentOperationProgress?.Phase.ToString() ?? "", current?.CompletedBytes ?? 0, current?.TotalBytes ?? 0, preparationEstimate.RemainingSeconds);
        supportDiagnostics?.TimingCompleted(timing.Finish(outcome));
        preparationEstimate.Reset();
    }
    public Visibility ContentRecoveryVisibility => contentRecoveryBlocked ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Each call builds a new store over dataRoot/presentation, which holds content-problems.json.
    /// </summary>
    private ProtectedLocalState RecoveryPresentation() =>
        new(Path.Combine(dataRoot, "presentation"));
    /// <summary>
    /// configuration must be non-null here. The optional installation path goes to
    /// CreateContentGuard, which ResumeContentRecovery uses while an installation is being
    /// reassigned.
    /// </summary>
    private ModGroupTransactions RecoveryEngine(string? additionalInstallation = null) => new(
        Path.Combine(dataRoot, "content-state"),
        configuration!.TrustedKeys, CreateContentGuard(additionalInstallation));
    private void ShowRecoveryNotice(ContentRecoveryNotice notice)
    {
        // RecoveryIssues is replaced, not merged, so a notice with no issues empties the list.
        contentRecoveryBlocked = notice.Blocked;
        RecoveryIssues.Clear();
        foreach (var issue in notice.Issues) RecoveryIssues.Add(issue);
        Changed(nameof(ContentRecoveryVisibility));
        Changed(nameof(CanChangeIntegrityCheck));
        if (notice.Blocked)
        {
            Status = "Automatischer Abgleich wartet auf die Korrektur. Vorhandene Dateien und Original-Sicherungen bleiben erhalten.";
            // Only rows whose Id matches an issue's PackageId are marked red; other rows keep
            // their state.
            foreach (var row in ContentRows.Where(r => notice.Issues.Any(i => i.PackageId == r.Id)))
                row.SetState("Zuordnung prüfen", "Red");
            readiness.End("content");
            SetSyncState("Error", "content_conflict");
            readiness.Problem("content", "Zuordnung prüfen",
                "Ein registrierter Ordner fehlt oder wurde verändert. Wähle unten eine neue Position oder entferne das betroffene Paket.", "");
        }
        else readiness.Clear("content");
        // Both the blocked and the cleared branch finish by refreshing readiness.
        RefreshReadiness();
    }
    private void LoadRecoveryNotice()
    {
        try
        {
            // A null result leaves the current display unchanged. Only identity failures are
            // caught and recorded; other exceptions reach the caller.
            var stored = RecoveryPresentation().Read<ContentRecoveryNotice>("content-problems.json");
            if (stored is not null) ShowRecoveryNotice(stored);
        }
        catch (Exception exception) when (IsIdentityFailure(exception)) { RecordFailure("recovery-notice-failed", exception); }
    }
    private async Task BackupInstallationReceipt(CancellationToken ct, bool completedChange = false)
    {
        // Runs only when content management, official content and mod management are all enabled
        // and a content service exists.
        if (CanManageContent && OfficialContentEnabled && ModmanagementEnabled && content is not null)
        {
            try { await content.SynchronizeInstallationReceiptAsync(Path.Combine(dataRoot, "content-state"), ct, completedChange); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException exception)
            { RecordFailure("content-receipt-backup-timeout", exception); }
            catch (Exception exception) when (exception is IOException or HttpRequestException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
            { RecordFailure("content-receipt-backup-failed", exception); }
        }
    }
    /// <summary>
    /// Returns true when synchronization may continue. Returns false when management is off or
    /// paused, or when a blocking notice was shown.
    /// </summary>
    private async Task<bool> CheckContentLocations(CancellationToken ct)
    {
        if (synchronization is null || configuration is null) return true;
        await BackupInstallationReceipt(ct);
        if (CanManageContent && OfficialContentEnabled && ModmanagementEnabled)
            await Task.Run(() => synchronization.ReconfirmTargetIdentities(ct), ct);
        var queue = synchronization.InspectQueue();
        // With no active group, or a retired one, there is nothing to check, and a stale block is
        // cleared.
        if (queue.ActiveGroup == "" || RecoveryEngine().IsRetiredGroup(queue.ActiveGroup))
        {
            if (contentRecoveryBlocked) ClearRecoveryNotice();
            return true;
        }
        if (!CanManageContent || !OfficialContentEnabled || !ModmanagementEnabled
            || contentPolicy.PauseInstallation || contentPolicy.PauseSavedGames)
            return false;
        // If recovery fails with a file-system or Win32 error, independent repairs are prepared
        // before the error is rethrown.
        try { await Task.Run(() => RecoveryEngine().Recover(queue.ActiveGroup), ct); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            if (content is not null) await synchronization.PrepareIndependentRepairsAsync(content, ct);
            throw;
        }
        var issueBatch = await Task.Run(() => RecoveryEngine().LocationIssues(queue.ActiveGroup, ct), ct);
        var issues = issueBatch.ToList();
        // Renamed-profile reconciliation is skipped while a flight is running.
        if (!IsFlightRunning())
        {
            // Issues with these four diagnostic reasons are not used as candidates for profile
            // reassignment.
            var orphans = issues.Where(i => i.DiagnosticReason is not "TargetStructureUnavailable"
                and not "ManagedDirectoryUnexpected" and not "DestinationInsideSource" and not "DestinationWriteFailed").ToList();
            if (orphans.Count > 0)
            {
                // Reassignment is tried only when a recovery plan exists.
                var plan = synchronization.ReadRecoveryPlan();
                if (plan is not null)
                {
                    var selectedForOrphan = contentPolicy.Targets(ManagedTargets());
                    // Each registered path of a selected Saved Games target is reconciled once,
                    // compared case-insensitively to match Windows paths, even when several issues
                    // point at it.
                    foreach (var oldPath in orphans.Select(i => i.RegisteredTarget).Where(p => selectedForOrphan.Any(t =>
                        t.Kind == DcsPathKind.SavedGames && t.Path.Equals(p, StringComparison.OrdinalIgnoreCase))).Distinct(
                        StringComparer.OrdinalIgnoreCase))
                    {
                        if (await Task.Run(() =>
                            {
                                // A registered profile that was renamed is reassigned to its new path.
                                using var store = new StateStore(Path.Combine(dataRoot, "state", "ops.db"));
                                return RecoveryEngine().TryReassignRenamedProfile(store, queue.ActiveGroup, oldPath, ct);
                            }, ct))
                        {
                            // After a successful reassignment, ResumeContentRecovery writes the
                            // new path into the policy and clears the notice.
                            await ResumeContentRecovery(ct);
                        }
                    }
                    // Issues are collected again so that reassigned paths drop out of the list.
                    issueBatch = await Task.Run(() => RecoveryEngine().LocationIssues(queue.ActiveGroup, ct), ct);
                    issues = issueBatch.ToList();
                }
            }
        }
        IncludeUnreachableTargets(issues);
        // Example: a single PackageLocationMissing issue enters here. If the missing content can
        // resume, cached status is reset and the check returns true without a notice.
        if (contentRecoveryBlocked || issues.Any(i => i.DiagnosticReason == "PackageLocationMissing"))
        {
            // All is also true for an empty list, so a blocked state with no remaining issues
            // still asks whether content can resume.
            if (issues.All(i => i.DiagnosticReason == "PackageLocationMissing"))
            {
                try
                {
                    if (await Task.Run(() => synchronization.CanResumeMissingContent(ct), ct))
                    {
                        if (contentRecoveryBlocked) ClearRecoveryNotice();
                        lastConfirmedStatus = null;
                        restoredContentDisplay = null;
                        readiness.Invalidate();
                        SetSyncState("Checking", "");
                        return true;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                {
                    // Cancellation takes priority. Otherwise issues are recomputed, and the error
                    // is rethrown only when none remain; if issues remain, it falls through and
                    // blocks with the new list.
                    ct.ThrowIfCancellationRequested();
                    issues = (await Task.Run(() => RecoveryEngine().LocationIssues(queue.ActiveGroup, ct), ct)).ToList();
                    IncludeUnreachableTargets(issues);
                    if (issues.Count == 0) throw;
                }
            }
            if (issues.Count == 0)
            {
                ClearRecoveryNotice();
                return true;
            }
        }
        if (issues.Count == 0) return true;
        // The notice is persisted before it is shown, so LoadRecoveryNotice can restore the block
        // after a restart.
        if (content is not null) await synchronization.PrepareIndependentRepairsAsync(content, ct);
        var notice = new ContentRecoveryNotice { Blocked = true, Issues = issues.ToList() };
        RecoveryPresentation().Write("content-problems.json", notice);
        ShowRecoveryNotice(notice);
        return false;
    }
    private void ClearRecoveryNotice()
    {
        // Counted content failures are reset along with the notice, and a maintenance run is
        // requested afterwards.
        ResetContentFailures();
        var notice = new ContentRecoveryNotice();
        // A default notice overwrites the stored file, so a later LoadRecoveryNotice shows nothing
        // blocked.
        RecoveryPresentation().Write("content-problems.json", notice);
        ShowRecoveryNotice(notice);
        contentMaintenance?.RequestRun();
    }
    private void IncludeUnreachableTargets(List<ContentLocationIssue> issues)
    {
        // Adds one TargetStructureUnavailable issue for each selected target that is unavailable.
        foreach (var target in contentPolicy.Targets(ManagedTargets()).Where(t => !t.IsAvailable))
        {
            // Skipped when an issue already names this path (case-insensitive), so one target
            // never gets duplicate entries.
            if (issues.Any(i => i.RegisteredTarget.Equals(target.Path, StringComparison.OrdinalIgnoreCase))) continue;
            issues.Add(new ContentLocationIssue
            {
                RegisteredTarget = target.Path,
                ExpectedPath = target.Path,
                Name = target.Kind == DcsPathKind.Installation ? "DCS-Installation" : "Saved-Games-Profil",
                DiagnosticReason = "TargetStructureUnavailable",
                Detail = "Der registrierte Zielordner oder seine erforderliche DCS-Struktur ist nicht erreichbar."
            });
        }
    }
    private async void RecheckContentRecovery(object sender, RoutedEventArgs e)
    {
        // async void is needed for the event handler; all work and error handling happen in
        // RecheckContentRecoveryCore.
        await RecheckContentRecoveryCore();
    }
    private async Task RecheckContentRecoveryCore()
    {
        if (!CanChangeMods || synchronization is null) return;
        // A null action means the user operation did not start; the finally block still runs and
        // disposes nothing.
        var action = await BeginUserOperation("Paketaktion");
        try
        {
            if (action is null) return;
            Status = "Registrierte Positionen werden erneut geprüft …";
            var queue = synchronization.InspectQueue();
            var batch = queue.ActiveGroup == ""
                ? Array.Empty<ContentLocationIssue>()
                : await Task.Run(() => RecoveryEngine().LocationIssues(queue.ActiveGroup, closing.Token, true), closing.Token);
            var issues = batch.ToList();
            IncludeUnreachableTargets(issues);
            // The result replaces any earlier notice: no issues clears the block, any issues
            // rewrite it.
            if (issues.Count == 0)
            {
                ClearRecoveryNotice();
                Status = "Zuordnungen wieder erreichbar. OPS setzt den Abgleich fort.";
            }
            else
            {
                var notice = new ContentRecoveryNotice { Blocked = true, Issues = issues.ToList() };
                RecoveryPresentation().Write("content-problems.json", notice);
                ShowRecoveryNotice(notice);
                Status = "Die angezeigten Konflikte bestehen weiterhin. Wähle eine neue Position oder entferne das betroffene Paket.";
            }
        }
        catch (Exception exception) when (IsIdentityFailure(exception) || exception is System.ComponentModel.Win32Exception)
        {
            RecordFailure("content-recovery-recheck-failed", exception);
            Status = "Die erneute Prüfung konnte nicht abgeschlossen werden. Vorhandene Dateien bleiben erhalten.";
        }
        finally
        {
            action?.Dispose();
        }
    }
    private async Task CaptureContentRecoveryFailure(CancellationToken ct)
    {
        // Does nothing if a block is already shown, so an existing notice is never overwritten
        // here.
        if (synchronization is null || configuration is null || contentRecoveryBlocked) return;
        var queue = synchronization.InspectQueue();
        if (queue.ActiveGroup == "") return;
        var batch = await Task.Run(() => RecoveryEngine().LocationIssues(queue.ActiveGroup, ct, true), ct);
        // Unlike the other paths, unreachable targets are not added, and an empty result leaves
        // state unchanged.
        if (batch.Count > 0)
        {
            var notice = new ContentRecoveryNotice { Blocked = true, Issues = batch.ToList() };
            RecoveryPresentation().Write("content-problems.json", notice);
            ShowRecoveryNotice(notice);
        }
    }

    private async Task ResumeContentRecovery(CancellationToken ct)
    {
        if (!OfficialContentEnabled) return;
        if (synchronization is null || configuration is null || !CanManageContent) return;
        // The journal records an in-progress or finished move of a target from OldPath to NewPath.
        var location = new ProtectedLocalState(Path.Combine(dataRoot, "content-state"))
            .Read<ContentLocationJournal>("content-location.state");
        // For an installation move, the guard also covers the new installation path.
        var engine = RecoveryEngine(location?.Kind == DcsPathKind.Installation.ToString() ? location.NewPath : null);
        // An unfinished move is resumed first and the journal is read back from the engine, so a
        // move that completes now is applied below.
        if (location is not null && location.Phase != "Completed")
        {
            await Task.Run(() =>
            {
                using var state = new StateStore(Path.Combine(dataRoot, "state", "ops.db"));
                engine.ResumeTargetReassignment(state);
            }, ct);
            location = engine.LastTargetReassignment();
        }
        if (location?.Phase == "Completed")
        {
            var changed = false;
            // Every policy entry equal to OldPath (case-insensitive) is switched to NewPath;
            // saving, searching and clearing happen once, and only if something changed.
            if (contentPolicy.Installation.Equals(location.OldPath, StringComparison.OrdinalIgnoreCase))
            { contentPolicy.Installation = location.NewPath; changed = true; }
            if (contentPolicy.SavedGames.Equals(location.OldPath, StringComparison.OrdinalIgnoreCase))
            {
                contentPolicy.SavedGames = location.NewPath;
                changed = true;
            }
            foreach (var target in contentPolicy.DcsLocations.Where(t => t.Path.Equals(location.OldPath, StringComparison.OrdinalIgnoreCase)))
            { target.Path = location.NewPath; changed = true; }
            if (changed) { SavePolicy(); await Search(); ClearRecoveryNotice(); }
        }
        // Runs even without a journal; a true result means a pending removal finished and the
        // notice is cleared.
        if (await Task.Run(() => synchronization.ResumeRecoveryRemoval(ct), ct))
            ClearRecoveryNotice();
    }
}
