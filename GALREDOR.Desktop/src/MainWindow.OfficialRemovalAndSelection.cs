/*
 * Resumes a pending official content removal and manages how official content packages are shown,
 * selected and restored. The removal path reads the saved sync state and removes every package in
 * the installed recovery plan, then discards their payloads. After that it clears the pending
 * flags in preferences/areas.json, unless a newer removal request arrived while it ran.
 * GroupPackages builds one pack row per pack key and category, and each pack row mirrors its child
 * rows in ContentRows. Selection is saved both to per-origin, per-subject selection.json and to
 * contentPolicy.DisabledPackages. SaveConfirmedDisplay and SaveContentAttempt write the snapshots
 * that RestoreConfirmedDisplay reads back for the same backend origin and lease subject.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when nothing is pending or when both pending flags end up cleared. Returns
    /// false whenever it has to wait: a run is already busy, the saved state is unreadable, DCS is
    /// running, the operation gate is taken, the work was paused, or it failed with a retryable
    /// error.
    /// </summary>
    private async Task<bool> ResumeOfficialRemovalCore(CancellationToken ct)
    {
        // With neither flag set there is nothing to remove, and the caller sees success.
        if (!moduleConfiguration.OfficialRemovalPending
            && !moduleConfiguration.OfficialAccessRemovalPending)
            return true;
        // A removal already in progress makes this call report false instead of starting a second
        // run.
        if (officialRemovalBusy)
            return false;

        var contentRoot = Path.Combine(dataRoot, "content-state");
        var cacheRoot = Path.Combine(dataRoot, "content-cache");
        // Each root is checked for reparse points before anything under it is enumerated or read.
        if (Directory.Exists(contentRoot))
            SafePaths.EnsureNoReparsePoints(contentRoot);
        if (Directory.Exists(cacheRoot))
            SafePaths.EnsureNoReparsePoints(cacheRoot);
        // Local content counts only if content-state holds at least one file with one of these
        // extensions; other files alone count as none.
        bool hasLocalContent = Directory.Exists(contentRoot)
            && Directory.EnumerateFiles(contentRoot).Any(
                p => new[] { ".state", ".overlay", ".modgroup", ".stage", ".package", ".files" }
                    .Contains(Path.GetExtension(p)));
        var saved = hasLocalContent ? new ProtectedLocalState(contentRoot).Read<ModSyncState>("content-sync.state") : null;
        // Without local content nothing has to be taken back, so the flags are cleared and written
        // to areas.json before the field is replaced.
        if (!hasLocalContent)
        {
            var cleared = Wire.Decode<ModuleConfiguration>(Wire.Encode(moduleConfiguration));
            cleared.OfficialRemovalPending = false;
            cleared.OfficialAccessRemovalPending = false;
            new ProtectedLocalState(Path.Combine(dataRoot, "preferences"))
                .Write("areas.json", cleared);
            moduleConfiguration = cleared;
            return true;
        }
        // Content exists but its sync state could not be read, so the removal waits and reports
        // false.
        if (saved is null)
        {
            OfficialRemovalStatus("Die Entfernung wartet auf die Prüfung des gespeicherten Inhaltsstands.");
            return false;
        }
        // Without a live configuration the remover gets a placeholder origin and trusts the keys
        // stored in the saved sync state.
        var removalConfiguration = configuration ?? new OPSConfiguration {
            BackendOrigin = "https://offline-removal.invalid",
            TrustedKeys = saved.Keys
        };
        bool finishingRecordedRemoval = false;
        // The callback lets the remover proceed only while no flight is running.
        var remover = new ContentSynchronization(contentRoot, Path.Combine(dataRoot, "state", "ops.db"),
            removalConfiguration, () => !IsFlightRunning(),
            CreateContentGuard());
        if (IsFlightRunning())
        {
            OfficialRemovalStatus("Entfernung wartet auf das Ende von DCS.");
            return false;
        }
        // A null result means another application operation holds the gate; the using releases it
        // when the method leaves.
        using var operation = applicationOperations.TryEnter();
        if (operation is null)
            return false;
        var choices = Wire.Decode<ModuleConfiguration>(Wire.Encode(moduleConfiguration));
        // The revision is captured before any await so that a removal request arriving meanwhile
        // can be detected after the work.
        long revision = officialRemovalRevision;
        bool removeAll = choices.OfficialAccessRemovalPending;
        officialRemovalBusy = true;
        // The previous identityBusy value is saved so that finally restores it rather than forcing
        // false.
        var wasIdentityBusy = identityBusy;
        identityBusy = true;
        RefreshModuleChoices();
        try
        {
            // Removal after access removal (removeAll) runs quietly.
            quietOfficialRemoval = removeAll;
            activeWork = "content";
            SetSyncState("Installing", "");
            BeginContentProgress();
            withdrawingContent = true;
            contentTiming?.SetWork("Removal");
            ContentPhase(ContentOperationPhase.Removing, "Geschwaderdateien werden entfernt.");
            remover.ApplicationProgress = ContentApplication;
            OfficialRemovalStatus("Ausgeschaltete Geschwaderinhalte werden entfernt …");
            // ids is filled inside the background task and later limits which payloads are
            // discarded; with no recovery plan it stays empty, so no payloads match.
            string[] ids = [];
            // Removing every package of the installed plan (not only those shown in this session)
            // takes back all of their installed files; the result lists the files kept because
            // they were changed or are not OPS files.
            var removed = await Task.Run(() =>
            {
                // Only packages of the installed group can be removed; with none there is nothing
                // to take back.
                var installed = remover.ReadRecoveryPlan();
                ids = installed?.Packages.ActivationOrder.Select(p => p.Id).ToArray() ?? [];
                return ids.Length == 0 ? Array.Empty<string>() : remover.RecoverRemovePackages(ids, ct: ct);
            }, ct);
            ContentPhase(ContentOperationPhase.RemovingPayloads,
                "Paketdaten werden gelöscht.");
            // The token is linked to ct; when all access is removed it is also published in
            // officialPayloadRemovalCancellation so payload deletion can be canceled on its own,
            // and finally clears that field.
            using var payloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (removeAll)
                officialPayloadRemovalCancellation = payloadCancellation;
            var payloadToken = payloadCancellation.Token;
            var removedPayloads = await Task.Run(() => remover.DiscardRemovedPayloads(
                m => ids.Contains(m.Id), payloadToken), ct);
            // The configuration is decoded again after the awaits. The flags are cleared only if
            // no new request bumped the revision: if it went from 4 to 5 meanwhile, both flags
            // stay set and the method returns false.
            var updated = Wire.Decode<ModuleConfiguration>(Wire.Encode(moduleConfiguration));
            if (revision == officialRemovalRevision)
            {
                updated.OfficialRemovalPending = false;
                updated.OfficialAccessRemovalPending = false;
            }
            new ProtectedLocalState(Path.Combine(dataRoot, "preferences"))
                .Write("areas.json", updated);
            moduleConfiguration = updated;
            // After removing all access no ids stay visible, so verifiedContent becomes empty;
            // otherwise it keeps only the ids still allowed for the displayed plan.
            var visibleIds = removeAll ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : AllowedOfficialIds(displayedContentPlan, displayedManifests, null);
            verifiedContent = verifiedContent.Where(v => visibleIds.Contains(v.Id)).ToArray();
            // Cached status and restored display are dropped so that readiness is computed again
            // from the new state.
            rolloutProgress = null;
            lastConfirmedStatus = null;
            restoredContentDisplay = null;
            readiness.Invalidate();
            // removed lists the files that were kept, so any entry switches to the message that
            // changed or foreign files remain.
            OfficialRemovalStatus(removed.Count == 0
                ? "Geschwaderinhalte entfernt."
                : "Geschwaderinhalte entfernt. Veränderte oder fremde Dateien bleiben erhalten.");
            FinishContentTiming("Completed");
            SetSyncState("Complete", "");
            return !updated.OfficialRemovalPending && !updated.OfficialAccessRemovalPending;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested
            || removeAll && !moduleConfiguration.OfficialAccessRemovalPending)
        {
            SetSyncState("Paused", "");
            return false;
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is System.ComponentModel.Win32Exception)
        {
            FinishContentTiming("Failed");
            SetSyncState("Error", "official_removal_failed");
            nextOfficialRemovalAttempt = DateTimeOffset.UtcNow.AddSeconds(30);
            RecordFailure("official-category-removal-failed", ex);
            OfficialRemovalStatus("Die Entfernung wird beim nächsten Abgleich fortgesetzt.");
            return false;
        }
        finally
        {
            // The cleanup runs on every exit path, so busy flags, progress and readiness never
            // stay in the removal state.
            officialPayloadRemovalCancellation = null;
            EndContentProgress();
            readiness.End("content");
            quietOfficialRemoval = false;
            officialRemovalBusy = false;
            identityBusy = wasIdentityBusy;
            RefreshModuleChoices();
            RefreshReadiness();
            // Once all access is removed and not revoked, the confirmed status and verified
            // session are dropped and a maintenance run is requested.
            if (removeAll && !moduleConfiguration.OfficialAccessRemovalPending
                && !moduleConfiguration.OfficialAccessRevoked)
            {
                lastConfirmedStatus = null;
                verifiedContentSession = null;
                contentMaintenance?.RequestRun();
            }
        }
    }

    /// <summary>
    /// Presentation preferences sit in their own folder, separate from the preferences folder that
    /// holds areas.json.
    /// </summary>
    private ProtectedLocalState Preferences()
        => new(Path.Combine(dataRoot, "presentation"));

    /// <summary>
    /// Rebuilds the livery, mod and mission pack collections from the allowed manifests. Each pack
    /// row is wired to its child rows so it follows their state and selection.
    /// </summary>
    private void GroupPackages(ContentManifest[] manifests)
    {
        var allowedIds = AllowedOfficialIds(displayedContentPlan, manifests, null);
        manifests = manifests.Where(m => allowedIds.Contains(m.Id)).ToArray();
        // Handlers from the previous build are detached first; otherwise old pack rows would keep
        // reacting to child changes.
        foreach (var subscription in packSubscriptions)
            subscription.Key.PropertyChanged -= subscription.Value;
        packSubscriptions.Clear();
        LiveryPacks.Clear();
        ModPacks.Clear();
        MissionPacks.Clear();
        // The key joins pack key and category, so the same pack key in two categories yields two
        // rows.
        foreach (var group in manifests.GroupBy(m =>
            ContentPackRules.Key(m) + ":" + ModuleConfiguration.OfficialCategory(m)))
        {
            var first = group.First();
            var ids = group.Select(m => m.Id).ToArray();
            // Children are rows whose id equals a member id or starts with a member id followed by
            // " / ".
            var children = ContentRows.Where(r =>
                ids.Contains(r.Id) || ids.Any(i => r.Id.StartsWith(i + " / ")))
                .ToArray();
            var row = new ModItem {
                Id = first.Id,
                Name = ContentPackRules.Name(first),
                Version = string.Join(" / ", group.Select(m => m.Version).Distinct()),
                Rights = first.Rights,
                Removed = group.Any(contentPolicy.Removed),
                Aircraft = string.Join(" + ", group
                    .Select(m => m.Target == "SavedGames" ? "Saved Games" : "DCS-Installation")
                    .Distinct())
            };
            // The pack row shows its children: the state of the first child with the weakest
            // signal, and selected while any child is. The selection is saved only where the
            // member changes it (ChangeModSelectionCore, SetOfficialActivationCore), never here.
            void OnChildChanged(object? sender, PropertyChangedEventArgs e)
            {
                // Red ranks 0, not ready 1 and ready 2, and MinBy takes the first lowest. For
                // example, a ready Green child and a not-ready Yellow child show Yellow. With no
                // children the state is left unchanged.
                if (children.MinBy(c => c.Signal == "Red" ? 0 : c.Ready ? 2 : 1) is { } shown)
                    row.SetState(shown.State, shown.Signal);
                // Only ModItem children count; the pack is selected while any of them is.
                row.SetSelected(children.OfType<ModItem>().Any(c => c.Selected));
                // Only selection changes trigger a readiness refresh.
                if (e.PropertyName == nameof(ModItem.Selected)) RefreshReadiness();
            }
            foreach (var child in children)
            {
                child.PropertyChanged += OnChildChanged;
                packSubscriptions[child] = OnChildChanged;
            }
            row.Catalog = ids;
            // The first call syncs the row at once; it passes State, so it does not refresh
            // readiness.
            OnChildChanged(row, new(nameof(LiveryItem.State)));
            if (ModuleConfiguration.OfficialCategory(first) == "Livery")
                LiveryPacks.Add(row);
            else if (ModuleConfiguration.OfficialCategory(first) == "Mission")
                MissionPacks.Add(row);
            else
                ModPacks.Add(row);
        }
        // Notifications are raised after all three collections are rebuilt, so the empty-state
        // bindings read the final counts.
        Changed(nameof(NoLiveryPackages));
        Changed(nameof(NoModPackages));
        Changed(nameof(NoOfficialMissions));
    }

    /// <summary>
    /// Returns the saved selection only when both origin and subject match the current
    /// configuration and lease; otherwise it starts an empty one. The subject is "" when there is
    /// no lease.
    /// </summary>
    private ContentSelectionPreferences SelectionPreferences()
    {
        string subject = identity?.CurrentLease(DateTimeOffset.UtcNow)?.Subject ?? "";
        var saved = Preferences().Read<ContentSelectionPreferences>("selection.json");
        return saved is null || saved.Origin != configuration.BackendOrigin || saved.Subject != subject
            ? new ContentSelectionPreferences {
                Origin = configuration.BackendOrigin,
                Subject = subject
            }
            : saved;
    }

    /// <summary>
    /// The default selection holds the allowed mod manifests that are not removed, not disabled in
    /// the policy, and not disabled by pack key or by a "package:" entry.
    /// </summary>
    private string[] DefaultSelection(ContentManifest[] manifests)
    {
        var disabled = SelectionPreferences().Disabled;
        return manifests
            .Where(m => moduleConfiguration.AllowsOfficial(m)
                && m.Type == "Mod" && !contentPolicy.Removed(m)
                && !contentPolicy.DisabledPackages.Contains(m.Id)
                && !disabled.Contains(ContentPackRules.Key(m))
                && !disabled.Contains("package:" + m.Id))
            .Select(m => m.Id).ToArray();
    }

    /// <summary>
    /// Saves the selection in two places: per pack key in selection.json, and per package id in
    /// contentPolicy.DisabledPackages.
    /// </summary>
    private void SaveSelection(ContentManifest[] manifests, string[] selected)
    {
        var preferences = SelectionPreferences();
        foreach (var group in manifests.Where(m => moduleConfiguration.AllowsOfficial(m)
            && m.Type == "Mod").GroupBy(ContentPackRules.Key))
        {
            // Any existing entry for the key is removed first, so one unselected pack adds its key
            // only once.
            preferences.Disabled.RemoveAll(k => k == group.Key);
            if (!group.Any(m => selected.Contains(m.Id, StringComparer.OrdinalIgnoreCase)))
                preferences.Disabled.Add(group.Key);
        }
        Preferences().Write("selection.json", preferences);
        // Ids of every allowed manifest are dropped from the policy, then the unselected allowed
        // mods are added back, so the list reflects this selection only.
        contentPolicy.DisabledPackages.RemoveAll(id =>
            manifests.Any(m => moduleConfiguration.AllowsOfficial(m) && m.Id == id));
        contentPolicy.DisabledPackages.AddRange(manifests
            .Where(m => moduleConfiguration.AllowsOfficial(m)
                && m.Type == "Mod"
                && !selected.Contains(m.Id))
            .Select(m => m.Id));
        SavePolicy();
    }

    /// <summary>
    /// Skipped while a publisher refresh is pending, without a lease or configuration, or when the
    /// display context is empty. Otherwise it resets failures, takes a status snapshot and stores
    /// the rows and documents for restore.
    /// </summary>
    private void SaveConfirmedDisplay()
    {
        if (publisherContentRefreshPending)
            return;
        DeviceLease? session = identity?.CurrentLease(DateTimeOffset.UtcNow);
        if (session is null || configuration is null)
            return;
        var context = ContentDisplayContext();
        if (context == "")
            return;
        ResetContentFailures();
        lastConfirmedStatus = Snapshot();
        Preferences().Write("last-content.json", new ContentDisplaySnapshot {
            Origin = configuration.BackendOrigin,
            Subject = session.Subject,
            Documents = [.. displayedDocuments],
            Status = lastConfirmedStatus,
            ConfirmedContext = context,
            Rows = ContentRows.Select(r => new ContentDisplayRow {
                Id = r.Id,
                State = r.State,
                Color = r.Signal,
                Selected = (r as ModItem)?.Selected ?? true
            }).ToList()
        });
        // A confirmed display also records a successful attempt, which resets the failure state
        // that restore reads.
        SaveContentAttempt(failed: false);
    }

    /// <summary>
    /// The assembly version is stored so that restore trusts these counters only for the same OPS
    /// version.
    /// </summary>
    private void SaveContentAttempt(bool failed)
    {
        DeviceLease? session = identity?.CurrentLease(DateTimeOffset.UtcNow);
        if (session is null || configuration is null)
            return;
        Preferences().Write("last-content-attempt.json", new ContentAttemptSnapshot {
            Origin = configuration.BackendOrigin,
            Subject = session.Subject,
            Failed = failed,
            AutomaticFailures = contentFailures,
            NeedsHelp = contentNeedsHelp,
            OPSVersion = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version!.ToString()
        });
    }

    /// <summary>
    /// Restores the last known content display for the current origin and subject. A pending plan
    /// takes precedence over the saved snapshot, and rows are marked green only when the snapshot
    /// is complete and its context matches.
    /// </summary>
    private void RestoreConfirmedDisplay()
    {
        DeviceLease? session = identity?.CurrentLease(DateTimeOffset.UtcNow);
        if (session is null || configuration is null)
            return;
        try
        {
            lastConfirmedStatus = null;
            restoredContentDisplay = null;
            readiness.Invalidate();
            var attempt = Preferences().Read<ContentAttemptSnapshot>("last-content-attempt.json");
            // A failed attempt counts only for the same origin and subject.
            bool failed = attempt is not null && attempt.Origin == configuration.BackendOrigin
                && attempt.Subject == session.Subject && attempt.Failed;
            if (attempt is not null && attempt.Origin == configuration.BackendOrigin
                && attempt.Subject == session.Subject
                && attempt.OPSVersion == System.Reflection.Assembly.GetExecutingAssembly()
                    .GetName().Version!.ToString())
            {
                // The counter is clamped to 0..3; a stored 7 becomes 3 and -1 becomes 0.
                contentFailures = Math.Max(0, Math.Min(3, attempt.AutomaticFailures));
                contentNeedsHelp = attempt.NeedsHelp;
            }
            if (failed)
            {
                SetSyncState(contentNeedsHelp ? "Error" : "Waiting", contentNeedsHelp ? "sync_failed" : "");
                if (contentNeedsHelp)
                    readiness.Problem("content", "Unterstützung erforderlich",
                        "Die automatische Wiederherstellung benötigt Unterstützung durch den Administrator. Vorhandene Inhalte bleiben erhalten.",
                        "Erneut versuchen");
                else
                    readiness.Waiting("content", "Abgleich wird automatisch fortgesetzt",
                        "OPS prüft den unterbrochenen Vorgang erneut. Bereits geprüfte Dateien bleiben erhalten.");
            }
            else
                SetSyncState("Checking", "");
            RefreshReadiness();
            var saved = new ProtectedLocalState(Path.Combine(dataRoot, "content-state"))
                .Read<ModSyncState>("content-sync.state");
            // A pending replacement wins: its verified plan is shown with every row marked
            // pending, and the method returns without reading the snapshot.
            if (saved?.Pending is not null && saved.Accepted is not null)
            {
                var plan = VerifiedContentPlan.Verify(saved.Accepted, configuration.TrustedKeys, 0);
                var all = plan.Packages.ActivationOrder
                    .Select(p => plan.Packages.ReadManifest(p.Id)).ToArray();
                ShowCatalog([.. all.Select(p => plan.ReadPackageDocument(p.Id))], all);
                foreach (var row in ContentRows)
                    // Do not present an old column as though the pending replacement had
                    // already reached the machine.
                    row.SetState(contentNeedsHelp ? "Unterstützung erforderlich" : "Lokale Übernahme ausstehend",
                        contentNeedsHelp ? "Red" : "Yellow");
                if (!failed && OfficialContentEnabled && CanManageContent)
                    readiness.Begin("content", "Pakete werden übernommen",
                        "Der gespeicherte Auftrag wird fortgesetzt …");
                RefreshReadiness();
                return;
            }
            // A snapshot from another origin or subject is ignored.
            var snapshot = Preferences().Read<ContentDisplaySnapshot>("last-content.json");
            if (snapshot is null || snapshot.Origin != configuration.BackendOrigin
                || snapshot.Subject != session.Subject)
                return;
            var manifests = snapshot.Documents.Select(d => Wire.Verify<ContentManifest>(d, configuration.TrustedKeys)).ToArray();
            DistributionRules.Catalog(manifests);
            // The snapshot may count as restored only if the last run completed without error and
            // was not failed. Every row must be green, and the row count must equal the number of
            // allowed manifests; for example, 4 rows against 5 allowed manifests are not restored.
            if (!failed && snapshot.Status.SyncState == "Complete"
                && snapshot.Status.ErrorCode == ""
                && snapshot.Rows.Count == manifests.Count(moduleConfiguration.AllowsOfficial)
                && snapshot.Rows.All(r => r.Color == "Green"))
                restoredContentDisplay = snapshot;
            // The summary is trusted only when its confirmed context is non-empty and equals the
            // current one.
            bool trustedSummary = restoredContentDisplay is not null
                && snapshot.ConfirmedContext != ""
                && snapshot.ConfirmedContext == ContentDisplayContext();
            ShowCatalog([.. snapshot.Documents], manifests);
            foreach (var row in ContentRows)
            {
                var old = snapshot.Rows.SingleOrDefault(r => r.Id == row.Id);
                if (old is null)
                    continue;
                // Untrusted rows show "changes pending" in yellow, or red when help is needed,
                // instead of their old state.
                row.SetState(trustedSummary ? old.State
                    : contentNeedsHelp ? "Unterstützung erforderlich" : "Änderungen ausstehend",
                    trustedSummary ? "Green"
                    : contentNeedsHelp ? "Red" : "Yellow");
                // Saved selection is applied to each mod row that still exists.
                if (row is ModItem mod)
                    mod.SetSelected(old.Selected);
            }
            // Outside clean mode, pack keys disabled in selection.json are added back to the
            // policy as package ids; the policy is saved only if something was added.
            if (!contentPolicy.CleanMode)
            {
                var oldDisabled = SelectionPreferences().Disabled;
                var restored = manifests.Where(m => m.Type == "Mod"
                    && oldDisabled.Contains(ContentPackRules.Key(m))).Select(m => m.Id);
                bool changed = false;
                foreach (var id in restored)
                    if (!contentPolicy.DisabledPackages.Contains(id))
                    {
                        contentPolicy.DisabledPackages.Add(id);
                        changed = true;
                    }
                if (changed)
                    SavePolicy();
            }
            verifiedContent = snapshot.Status.ContentVersions.ToArray();
            lastSuccessfulSync = snapshot.Status.LastSuccessfulSyncUtc;
            // Only a trusted summary restores the confirmed status and marks content as complete
            // and verified.
            if (trustedSummary)
            {
                lastConfirmedStatus = snapshot.Status;
                SetSyncState("Complete", "");
                readiness.End("content");
                readiness.Verified();
            }
            RefreshReadiness();
        }
        catch (Exception ex) when (IsIdentityFailure(ex))
        {
            RecordFailure("last-content-unavailable", ex);
        }
    }
}
