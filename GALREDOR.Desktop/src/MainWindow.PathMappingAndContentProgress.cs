/*
 * Persists the user's DCS installation and Saved Games selection into the content policy, and
 * turns the callbacks of a content synchronization run into the percent, heading and detail text
 * shown through `readiness`. `SavePathMapping` confirms the selection, saves a policy copy before
 * it replaces `contentPolicy`, then resets content failure state and requests a maintenance run. A
 * run calls `BeginContentProgress` first, then `ConfigureContentGoal`, `ContentPhase`,
 * `ContentInspection` and `ContentApplication`, and finally `EndContentProgress`. These methods
 * share `contentOperationProgress`, the file counters and `installationWork`/`inspectionWork`.
 * `ContentWorkSnapshot` reads that same state under `telemetryGate` to build a client report.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns true when there is nothing to do or the save succeeded, and false only for identity,
    /// InvalidOperationException or SQLite failures; any other exception propagates. When
    /// `observedPolicy` is given, it is used as the base instead of a copy of `contentPolicy`, and
    /// the location list is left as is; only the active path fields are overwritten.
    /// </summary>
    bool SavePathMapping(DcsCandidate[] selected, ClientContentPolicy? observedPolicy = null)
    {
        // An empty selection counts as success and touches neither the policy nor the status.
        if (selected.Length == 0) return true;
        HashSet<string> previous;
        try
        {
            var known = ManagedTargets();
            // Snapshot of the current targets as case-insensitive "Kind:Path" keys, such as
            // "Installation:<path>". Because `SetEquals` uses this set's comparer, a change that
            // differs only in letter case is not reported as a change below.
            previous = new HashSet<string>(contentPolicy.Targets(known).Select(t => t.Kind + ":" + t.Path), StringComparer.OrdinalIgnoreCase);
            // No-op exit: without an observed policy, every selected target is already registered
            // and already the active path for its kind, so nothing is saved and no run is
            // requested.
            if (observedPolicy is null && selected.All(t => known.Any(k => k.Kind == t.Kind && k.Path.Equals(t.Path, StringComparison.OrdinalIgnoreCase))) &&
                selected.All(t => string.Equals(t.Kind == DcsPathKind.Installation ? contentPolicy.Installation : contentPolicy.SavedGames, t.Path, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            // An empty active path is filled from the single registered path of that kind and
            // saved before the mapping is confirmed. `contentPolicy` is replaced only after `Save`
            // returns.
            if (contentPolicy.Installation == "" || contentPolicy.SavedGames == "")
            {
                var migrated = Wire.Decode<ClientContentPolicy>(Wire.Encode(contentPolicy));
                if (migrated.Installation == "") migrated.Installation = UniqueRegisteredPath(known, DcsPathKind.Installation);
                if (migrated.SavedGames == "") migrated.SavedGames = UniqueRegisteredPath(known, DcsPathKind.SavedGames);
                migrated.Save(dataRoot);
                contentPolicy = migrated;
            }
            // The mapping is confirmed before any local policy change, so a throw here leaves
            // `contentPolicy` as it was.
            CreateContentManagement().ConfirmMapping(selected);
            var updated = observedPolicy ?? Wire.Decode<ClientContentPolicy>(Wire.Encode(contentPolicy));
            foreach (var target in selected)
            {
                var active = target.Kind == DcsPathKind.Installation ? updated.Installation : updated.SavedGames;
                // Location bookkeeping runs only when the path really changes and locations of
                // that kind already exist. Every entry of the kind is deactivated, then the
                // matching entry is reactivated or a new one is appended. With no entries of that
                // kind, only the scalar path below is updated.
                if (observedPolicy is null && !active.Equals(target.Path, StringComparison.OrdinalIgnoreCase) && updated.DcsLocations.Any(l => l.Kind == target.Kind))
                {
                    foreach (var old in updated.DcsLocations.Where(l => l.Kind == target.Kind)) old.Active = false;
                    // SingleOrDefault throws InvalidOperationException if two entries match
                    // case-insensitively; the catch below turns that into a false result.
                    var candidate = updated.DcsLocations.SingleOrDefault(l => l.Kind == target.Kind && l.Path.Equals(target.Path, StringComparison.OrdinalIgnoreCase));
                    if (candidate is null)
                    {
                        candidate = new DcsManagedLocation { Kind = target.Kind, Path = target.Path };
                        updated.DcsLocations.Add(candidate);
                    }
                    candidate.Active = true;
                }
                if (target.Kind == DcsPathKind.Installation) updated.Installation = target.Path;
                else updated.SavedGames = target.Path;
            }
            // Saved first and assigned afterwards, so a failed save keeps the previous mapping in
            // memory, which matches the failure message.
            updated.Save(dataRoot);
            contentPolicy = updated;
            RefreshActivePaths();
            // Compared after `RefreshActivePaths`, so the new target set reflects the refreshed
            // managed targets.
            var changed = !previous.SetEquals(contentPolicy.Targets(ManagedTargets()).Select(t => t.Kind + ":" + t.Path));
            if (changed)
            {
                // A changed target set discards earlier failures, the last confirmed status and
                // the restored display, and puts content readiness back into waiting until the run
                // completes.
                ResetContentFailures();
                lastConfirmedStatus = null;
                restoredContentDisplay = null;
                readiness.Invalidate();
                SetSyncState("Waiting");
                readiness.Waiting("content", "Pakete werden auf DCS-Ziele übernommen", "Der erkannte Zielwechsel wird automatisch abgeschlossen.");
            }
            // With an empty candidate list, the plan reports whether the saved targets and paths
            // alone already form a complete setup.
            setupConfigured = new DcsSetupPlan(Array.Empty<DcsCandidate>(), contentPolicy.Targets(ManagedTargets()), contentPolicy.Installation, contentPolicy.SavedGames).AlreadyConfigured;
            SetupExpanded = !setupConfigured;
            // The message names what is still missing: several installations or profiles mean the
            // user must choose, and none found means the search repeats.
            SetupStatus = setupConfigured ? "Zuordnung gespeichert." :
                SelectedInstallation is null ? (InstallationChoices.Count > 1 ? "Mehrere DCS-Installationen gefunden. Bitte die gewünschte Installation auswählen." : "DCS-Installation fehlt noch. OPS sucht automatisch erneut.") :
                (ProfileChoices.Count > 1 ? "Mehrere Saved-Games-Profile gefunden. Bitte das gewünschte Profil auswählen." : "Saved-Games-Profil fehlt noch. OPS sucht automatisch erneut.");
            Status = SetupStatus;
            PathsStatus();
            // A maintenance run is requested for a real change or for any user-driven save; an
            // observed policy with unchanged targets does not trigger one.
            if (changed || observedPolicy is null) contentMaintenance?.RequestRun();
            return true;
        }
        catch (Exception exception) when (IsIdentityFailure(exception) || exception is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            RecordFailure("path-autosave-failed", exception);
            SetupStatus = "Die neuen Pfade konnten nicht gespeichert werden. Die bisherige Zuordnung bleibt gültig. Bitte Ordner und Zugriffsrechte prüfen.";
            Status = SetupStatus;
            return false;
        }
    }
    /// <summary>
    /// Returns the path only when exactly one registered target has the kind. Zero or two matches
    /// give "", so the migration above leaves that field empty.
    /// </summary>
    static string UniqueRegisteredPath(IEnumerable<DcsCandidate> known, DcsPathKind kind)
    {
        var candidates = known.Where(t => t.Kind == kind).Select(t => t.Path).ToArray();
        return candidates.Length == 1 ? candidates[0] : "";
    }
    /// <summary>
    /// True only after a user selection change was flagged and a selected installation or profile
    /// is not among the confirmed targets; null selections are ignored.
    /// </summary>
    bool HasPendingTargetChange()
    {
        if (!pathsSaveRequested) return false;
        var confirmed = contentPolicy.Targets(ManagedTargets());
        return new[] { SelectedInstallation, SelectedProfile }.Where(t => t is not null)
            .Any(t => !confirmed.Any(c => c.Kind == t!.Kind && c.Path.Equals(t.Path, StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Selections are flagged only after the window has loaded, and not during a search or while
    /// waiting to close, so those programmatic changes don't request a save.
    /// </summary>
    private void PathSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (IsLoaded && !searching && !waitingToClose) pathsSaveRequested = true;
    }


    /// <summary>
    /// Ignored while packages can't be edited; otherwise the activation is queued as an "Official"
    /// change.
    /// </summary>
    async Task SetOfficialActivation(string id, bool activate)
    {
        if (!CanEditPackages) return;
        await QueueChange("Official", id, activate);
    }

    /// <summary>
    /// Marks the affected rows at once, before the queued change runs. While either target is
    /// paused, the row shows the pause text instead of activating or deactivating, and the package
    /// grouping is rebuilt afterwards.
    /// </summary>
    void MarkPackageChange(string[] ids, bool activate)
    {
        foreach (var row in ContentRows.Where(row => ids.Contains(row.Id)))
        {
            row.SetState(contentPolicy.PauseInstallation || contentPolicy.PauseSavedGames ? "Synchronisation pausiert" :
                activate ? "Wird aktiviert" : "Wird deaktiviert", "Yellow");
            if (row is ModItem reference) reference.SetSelected(activate);
        }
        GroupPackages(displayedManifests);
    }

    /// <summary>
    /// The busy and policy flags are set before synchronization and cleared in `finally`, so a
    /// failed or cancelled run still re-enables the account UI. The token is linked to `closing`,
    /// so closing the window cancels the run.
    /// </summary>
    async Task ApplyPolicyChange()
    {
        identityBusy = true;
        policyChange = true;
        explicitContentRetry = true;
        RefreshAccountPresentation();
        try
        {
            synchronizationCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            await SynchronizeContentCore(synchronizationCancellation.Token);
        }
        finally
        {
            identityBusy = false;
            policyChange = false;
            explicitContentRetry = false;
            synchronizationCancellation?.Dispose();
            synchronizationCancellation = null;
            RefreshAccountPresentation();
        }
    }

    /// <summary>
    /// A click that already matches the current mode does nothing. Otherwise the checkbox is reset
    /// to its bound value before and after the attempt, so it shows the confirmed mode rather than
    /// the click.
    /// </summary>
    private async void ChangeIntegrityCheck(object sender, RoutedEventArgs e)
    {
        var toggle = (CheckBox)sender;
        if (toggle.IsChecked == IntegrityCheckEnabled) return;
        toggle.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        try { await StartCleanCore(); }
        finally { toggle.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget(); }
    }

    /// <summary>
    /// The current mode is captured as `restore` and handed to the queued "Clean" change. The
    /// method returns without queueing when no user operation starts, when
    /// `CompleteEmptyIntegrityChange` already settled the change, on cancellation during closing,
    /// or after a recorded failure.
    /// </summary>
    async Task StartCleanCore()
    {
        if (!CanChangeIntegrityCheck) return;
        var restore = contentPolicy.CleanMode;
        queueFeedback = "";
        integrityDecisionBusy = true;
        RefreshAccountPresentation();
        try
        {
            using var action = await BeginUserOperation("Integrity-Modus prüfen");
            if (action is null) return;
            using var handoff = applicationOperations.TryEnter() ?? throw new IOException("App-Übergabe läuft.");
            if (await CompleteEmptyIntegrityChange(restore)) return;
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception) when (IsIdentityFailure(exception) || exception is System.ComponentModel.Win32Exception or Microsoft.Data.Sqlite.SqliteException)
        {
            RecordFailure("integrity-preflight-failed", exception);
            Status = "Integrity-Modus konnte nicht geändert werden. Bitte den gespeicherten Paketstand prüfen.";
            return;
        }
        finally
        {
            integrityDecisionBusy = false;
            RefreshAccountPresentation();
        }
        // Queued only after `finally` has cleared `integrityDecisionBusy`.
        await QueueChange("Clean", "", restore);
    }

    /// <summary>
    /// Returns null unless content work is active, has progress, and is neither failed, complete,
    /// paused nor waiting for DCS. Byte and file counts are read under the same lock as the rest of
    /// the telemetry.
    /// </summary>
    GALREDOR.Protocol.ContentWorkReport? ContentWorkSnapshot()
    {
        lock (telemetryGate)
        {
            var progress = contentOperationProgress;
            if (activeWork != "content" || progress is null || syncError != "" || syncState is "Complete" or "Error" or "Paused" or "WaitingForDcs")
                return null;
            var work = new GALREDOR.Protocol.ContentWorkReport
            {
                Phase = progress.Phase.ToString(),
                Percent = progress.Percent
            };
            if (progress.Phase is ContentOperationPhase.Downloading or ContentOperationPhase.Preparing)
            {
                if (workProgress is not null)
                {
                    work.CompletedBytes = workProgress.CompletedBytes;
                    work.TotalBytes = workProgress.TotalBytes;
                }
                // The counter pair follows the current activity: repair counts while repairing,
                // otherwise preparation counts.
                var count = repairingContent ? repairedFiles : preparedFiles;
                // Live repair growth can make the earlier inventory snapshot exceed the final plan.
                // Clamp every client-visible ratio to its stated maximum instead of presenting 160 / 100.
                var planned = repairingContent ? repairFiles : preparationFiles;
                // With no planned file count, the file fields stay unset instead of reporting 0 of
                // 0.
                if (planned > 0)
                {
                    work.CompletedFiles = Math.Min(count, planned);
                    work.TotalFiles = planned;
                }
            }
            else
            {
                // Installing reads `installationWork`; other phases read `inspectionWork`. During
                // installing, only the listed stages count files, so the package- and target-based
                // stages, such as "ValidateTargets", don't appear as file counts.
                var activityWork = progress.Phase == ContentOperationPhase.Installing ? installationWork : inspectionWork;
                if (activityWork is not null && activityWork.Total > 0 &&
                    (progress.Phase != ContentOperationPhase.Installing ||
                     new[] { "RecoveryFiles", "VerifyInstalledFiles", "VerifyStaging", "PrepareFileChecks", "DeltaPrepareFileChecks", "InstallFileEntries" }.Contains(activityWork.Stage)))
                {
                    work.CompletedFiles = Math.Min(activityWork.Done, activityWork.Total);
                    work.TotalFiles = activityWork.Total;
                }
            }
            return work;
        }
    }

    /// <summary>
    /// Calling `EndContentProgress` first closes any earlier run's timing as "Interrupted" before
    /// the shared state is reset. The timing category comes from whether cache preparation or a
    /// mode switch is running.
    /// </summary>
    void BeginContentProgress()
    {
        EndContentProgress();
        contentInventoryReady = false;
        contentTiming = new OperationTiming(
            flightPreparationBusy ? "CachePreparation" : modeSwitchBusy ? "Selection" : "Content",
            supportDiagnostics?.TimingHistory() ?? [],
            null);
        withdrawingContent = false;
        preparationActivity = "Preparing";
        installationWork = null;
        inspectionWork = null;
        // A mode switch shows a fixed heading based on the clean mode that is current when the run
        // begins.
        integrityProgressHeading = modeSwitchBusy ? contentPolicy.CleanMode ? "Mods werden deaktiviert" : "Mods werden wiederhergestellt" : "";
        contentOperationProgress = new();
        contentOperationTime.Restart();
        // Every file counter starts at zero, so a new run never shows the previous run's ratios.
        repairedFiles = repairFiles = preparedFiles = preparationFiles = 0;
        PresentContentProgress();
    }

    /// <summary>
    /// For a pending delta, the selection heading applies unless at least one stage is withdrawn
    /// and all withdrawn stages are missions. `withdrawingContent` uses `|=`, so once set it stays
    /// set until the next `BeginContentProgress`.
    /// </summary>
    void ConfigureContentGoal(VerifiedContentPlan plan)
    {
        var pending = synchronization.InspectQueue().Pending;
        if (pending?.Mode == "Delta")
        {
            var withdrawn = pending.Stages.Where(s => !s.Retained);
            if (!withdrawn.Any() || !withdrawn.All(s => plan.Packages.ReadManifest(s.Binding.PackageId).Type == "Mission"))
                integrityProgressHeading = contentPolicy.CleanMode ? "Mods werden deaktiviert" : "Mod-Auswahl wird übernommen";
        }
        withdrawingContent |= plan.Packages.ActivationOrder.Count == 0 && synchronization.HasRecordedContent();
        if (withdrawingContent) contentOperationProgress?.Describe("Bisherige Installation wird vor der Entfernung geprüft.");
        if (withdrawingContent) contentTiming?.SetWork("Removal");
        else if (integrityProgressHeading != "") contentTiming?.SetWork("Selection");
        PresentContentProgress();
    }

    /// <summary>
    /// Every phase other than Checking, Installing and Complete is traced as Transferring. During a
    /// withdrawal, the caller's detail is replaced for Preparing, Installing and Complete.
    /// </summary>
    void ContentPhase(ContentOperationPhase phase, string detail)
    {
        GALREDOR.Infrastructure.PerformanceTrace.State(GALREDOR.Infrastructure.PerformanceChannel.Preparation, phase switch
        {
            ContentOperationPhase.Checking => GALREDOR.Infrastructure.PerformanceState.Starting,
            ContentOperationPhase.Installing => GALREDOR.Infrastructure.PerformanceState.Committing,
            ContentOperationPhase.Complete => GALREDOR.Infrastructure.PerformanceState.Done,
            _ => GALREDOR.Infrastructure.PerformanceState.Transferring
        });
        if (withdrawingContent)
        {
            if (phase == ContentOperationPhase.Preparing) detail = "Rücknahme der bisherigen Installation wird vorbereitet.";
            else if (phase == ContentOperationPhase.Installing) detail = "Zurückgenommene Dateien werden entfernt und gesicherte Originale wiederhergestellt.";
            else if (phase == ContentOperationPhase.Complete) detail = "Entfernung wird abschließend geprüft.";
        }
        // On entering Installing, the estimate is fed completed bytes equal to total bytes, so the
        // transfer estimate is treated as finished.
        if (phase == ContentOperationPhase.Installing && workProgress is not null)
            preparationEstimate.Report(workProgress.TotalBytes, workProgress.TotalBytes, null, 0.0);
        contentOperationProgress?.Enter(phase, detail);
        PresentContentProgress();
    }

    /// <summary>
    /// Timing is observed even while `quietOfficialRemoval` suppresses the readiness update;
    /// transfer bytes count only once the inventory is ready.
    /// </summary>
    void PresentContentProgress()
    {
        var progress = contentOperationProgress;
        if (progress is null) return;
        var elapsed = contentOperationTime.Elapsed;
        // Do not display the first filesystem-index volume as a baseline. Once inventory reveals an
        // empty plan, clear stale progress instead of labeling unrelated files as "complete".
        var transfer = contentInventoryReady ? workProgress : null;
        // Inventory volume can correctly differ from the later repair/install volume. Showing an
        // older 3.5 GB steady rate against a new 8.9 GB total is more misleading than a measured
        // "calculating" state, so live content transfers do not use historical-rate fallback.
        contentTiming?.Observe(progress.Phase.ToString(), transfer?.CompletedBytes ?? 0, transfer?.TotalBytes ?? 0, preparationEstimate.RemainingSeconds);
        // Certain official removal owns the user-visible content surface; its separate minimum-duration
        // gate reports success or the original package failure after the withdrawal reaches its floor.
        if (quietOfficialRemoval) return;
        // Integrity and withdrawal runs show the progress detail text; otherwise the detail is the
        // byte and file summary.
        string detail = withdrawingContent || integrityProgressHeading != ""
            ? progress.Detail
            : ContentPreparationDetail();
        // Heading precedence: the integrity heading first, then the withdrawal heading, then the
        // phase heading.
        readiness.Begin(
            "content",
            integrityProgressHeading is null or "" ? withdrawingContent ? "Zurückgenommene Inhalte werden entfernt" : ContentPhaseHeading(progress.Phase) : integrityProgressHeading,
            $"{detail} · Laufzeit {TransferProgressText.Duration(elapsed)}{contentTiming?.Detail()}",
            progress.Percent);
    }
    /// <summary>
    /// Every phase currently yields the same heading.
    /// </summary>
    string ContentPhaseHeading(ContentOperationPhase phase) => "Inhalte werden aktualisiert";
    /// <summary>
    /// Empty until the inventory is ready. The file suffix is added only when a preparation plan
    /// exists, such as "· 12 von 40 Dateien vorbereitet".
    /// </summary>
    string ContentPreparationDetail()
    {
        var progress = contentInventoryReady ? workProgress : null;
        return progress is null ? ""
            : TransferProgressText.Format(progress.CompletedBytes, progress.TotalBytes, null, false) +
                (preparationFiles > 0 ? $" · {preparedFiles} von {preparationFiles} Dateien vorbereitet" : "");
    }
    /// <summary>
    /// The counts are kept in `inspectionWork` before any phase check. Installing maps to 95–100 %,
    /// for example 50 of 100 gives 0.975. Downloading without repair maps to 90–100 %. Checking and
    /// Complete use the full 0–100 %. A total of 0 counts as done.
    /// </summary>
    void ContentInspection(string package, int done, int total)
    {
        inspectionWork = new() { Done = done, Total = total };
        var progress = contentOperationProgress;
        if (progress is null) return;
        // Final verification owns 95–100 % and must not double-count the already hashed inventory.
        if (progress.Phase == ContentOperationPhase.Installing)
        {
            installationWork = new() { Stage = "VerifyInstalledFiles", Done = done, Total = total };
            progress.Report(.95 + .05 * (total == 0 ? 1 : done / (double)total),
                $"Übernommene Inhalte prüfen · {done} von {total} Dateien geprüft");
            return;
        }
        if (progress.Phase == ContentOperationPhase.Downloading && !repairingContent)
        {
            progress.Report(.90 + .10 * (total == 0 ? 1 : done / (double)total),
                $"Wiederhergestellten Gesamtbestand nachprüfen · {done} von {total} Dateien geprüft");
            return;
        }
        // Inspection reports in any other phase, or during a repair download, leave the percent
        // unchanged.
        if (progress.Phase is not ContentOperationPhase.Checking and not ContentOperationPhase.Complete) return;
        var label = progress.Phase == ContentOperationPhase.Complete
            ? withdrawingContent ? "Entfernung wird abschließend geprüft" : "Abschlussprüfung"
            : withdrawingContent ? "Bisherige Installation wird geprüft" : "Bestandsprüfung";
        progress.Report(total == 0 ? 1 : done / (double)total, $"{label} · {done} von {total} Dateien geprüft");
    }
    /// <summary>
    /// Each install stage owns a fixed slice of the percent range. For example, "PrepareFiles" at
    /// 10 of 40 gives 0.50 + 0.20 × 0.25 = 0.55. Reports outside Installing are ignored.
    /// </summary>
    void ContentApplication(string stage, int done, int total)
    {
        if (contentOperationProgress?.Phase != ContentOperationPhase.Installing) return;
        var (start, span, label, unit) = stage switch
        {
            "RecoveryFiles" => (0.0, 1.0, "Geschwaderdateien entfernen", "Dateien"),
            "ValidateTargets" => (0.0, 0.05, "Installationsziele prüfen", "Ziele"),
            "VerifyStaging" => (0.05, 0.15, "Vorbereitete Dateien prüfen", "Dateien"),
            "VerifyPrevious" => (0.20, 0.05, "Bisherigen Stand prüfen", "Pakete"),
            "PrepareReturn" => (0.25, 0.05, "Sichere Rücknahme vorbereiten", "Pakete"),
            "ArchivePrevious" => (0.30, 0.05, "Wiederherstellung sichern", "Pakete"),
            "ReturnPrevious" => (0.35, 0.15, "Bisherigen Stand zurücknehmen", "Pakete"),
            "PrepareFiles" => (0.50, 0.20, "Installation vorbereiten", "Pakete"),
            "InstallFiles" => (0.70, 0.25, "Dateien übernehmen", "Pakete"),
            "PrepareFileChecks" => (0.50, 0.20, "Installation vorbereiten", "Dateien"),
            "DeltaPrepareFileChecks" => (0.25, 0.05, "Installation vorbereiten", "Dateien"),
            "InstallFileEntries" => (0.70, 0.25, "Dateien übernehmen", "Dateien"),
            _ => default
        };
        // Unknown stages get `default`, whose span is 0, so they neither move the percent nor
        // replace `installationWork`.
        if (span == 0) return;
        installationWork = new() { Stage = stage, Done = done, Total = total };
        contentOperationProgress.Report(start + span * (total == 0 ? 1 : done / (double)total), $"{label} · {done} von {total} {unit}");
    }
    /// <summary>
    /// Closes the timing as "Interrupted"; dropping the progress object makes later phase and
    /// inspection callbacks no-ops.
    /// </summary>
    void EndContentProgress()
    {
        FinishContentTiming("Interrupted");
        contentOperationProgress = null;
        contentOperationTime.Stop();
    }
}
