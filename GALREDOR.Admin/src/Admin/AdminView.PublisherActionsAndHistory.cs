/*
 * Holds the publisher-side workflows of the admin view: saving per-member feature toggles, guarded
 * publisher actions, discarding the distribution draft, the publication history table with paging,
 * and preparing a livery import. Feature saves gather clicks in a row's Pending map and one save
 * loop drains it, checking loadingEpoch and the closing token after every await so stale results
 * are dropped. Publisher actions and draft resets check the shared busy, import and batch flags
 * before starting, and their messages go through ReportPublisher. History rows come from
 * SetHistory or from pages added by LoadMoreHistory, and RenderHistory rebuilds the table after
 * either.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    /// <summary>
    /// The first call for a row owns the save loop, and calls made while it runs only record their
    /// value in Pending. The loop re-sends until the server state matches every pending choice or
    /// the row is no longer current.
    /// </summary>
    async Task SaveMemberFeature(MemberFeatureCell cell, bool enabled)
    {
        var row = cell.Row; var epoch = loadingEpoch;
        // Returns without doing anything when there is no API client, the row is stale, still
        // loading or has no assignment, the feature id is unknown, or the value would not change.
        if (api is null || row.Assignment is null || !CurrentFeatureRow(row, epoch) || row.Loading || featureDefinitions.All(d => d.Id != cell.Id) || cell.Allowed == enabled) return;
        // The running loop reads Pending again after each response, so this later click is sent on
        // its next pass.
        if (row.Saving) { row.Pending[cell.Id] = enabled; row.Refresh(); return; }
        using var operation = Operations!.TryEnter();
        // TryEnter returning null means no operation slot is free, and the change is dropped with
        // a message instead of waiting.
        if (operation is null) { row.Feedback = "Appupdate läuft. Änderung nicht gespeichert."; row.Refresh(); return; }
        row.Pending[cell.Id] = enabled; row.Saving = true; row.Feedback = ""; row.Refresh(); RefreshMemberRemoval(); InvalidateFeatureRead(row.Discord);
        try
        {
            // Yielding at background priority lets the saving state render and lets queued clicks
            // add to Pending before the first request is built.
            await Dispatcher.Yield(DispatcherPriority.Background);
            while (CurrentFeatureRow(row, epoch) && row.Pending.Count > 0)
            {
                var assignment = row.Assignment;
                // The copy fixes which choices this request covers, so changes made during the
                // await can be told apart later.
                var pending = new Dictionary<string, bool>(row.Pending, StringComparer.Ordinal);
                // The target set keeps enabled ids not switched off in Pending and then appends
                // switched-on ids. For example, Enabled {a,b} with pending {b:false, c:true} gives
                // {a,c}.
                var values = assignment.Enabled.Where(id => !pending.TryGetValue(id, out var enable) || enable).ToList();
                foreach (var item in pending)
                    if (item.Value && !values.Contains(item.Key)) values.Add(item.Key);
                // When the target already equals the server state, the queued clicks cancel out
                // and no request is sent.
                if (values.ToHashSet(StringComparer.Ordinal).SetEquals(assignment.Enabled)) { row.Pending.Clear(); break; }
                var client = api; var token = closing.Token;
                var request = new FeatureAssignment { Subject = row.Discord, Revision = assignment.Revision, Enabled = values };
                var saved = await Task.Run(() => client.Send<FeatureAssignment>("PUT", "/api/v1/admin/members/" + Uri.EscapeDataString(row.Discord) + "/features", request, token), token);
                // A response counts only if it names the same member, carries a higher revision
                // than the one sent and holds exactly the requested set.
                if (saved.Subject != row.Discord || saved.Revision <= assignment.Revision || !values.ToHashSet(StringComparer.Ordinal).SetEquals(saved.Enabled))
                    throw new InvalidDataException("Invalid saved feature response");
                if (epoch != loadingEpoch || !tabs.IsEnabled || closing.IsCancellationRequested) return;
                featureCache[row.Discord] = saved;
                // When the row was replaced during the request, the confirmed result is applied by
                // Discord id rather than to this row object.
                if (!CurrentFeatureRow(row, epoch))
                {
                    ApplyMemberAssignment(row.Discord, saved);
                    return;
                }
                row.Assignment = saved;
                // Only entries still holding the value that was sent are removed, so a toggle
                // flipped during the request stays pending and causes another pass.
                foreach (var item in pending)
                    if (row.Pending.TryGetValue(item.Key, out var current) && current == item.Value) row.Pending.Remove(item.Key);
                row.Refresh();
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            if (epoch != loadingEpoch || closing.IsCancellationRequested) return;
            featureCache.Remove(row.Discord); InvalidateFeatureRead(row.Discord);
            // 401 or 403 locks the whole view and raises AccessDenied instead of reloading this
            // row.
            if (error is ServerApiException { Status: 401 or 403 }) { Lock(); AccessDenied?.Invoke(this, EventArgs.Empty); return; }
            if (!CurrentFeatureRow(row, epoch)) return;
            // After any other failure the row is reloaded from the server, so the display shows
            // confirmed state rather than the unconfirmed choices.
            row.Saving = false; row.Pending.Clear(); await LoadMemberFeatures(row, false);
            if (CurrentFeatureRow(row, epoch))
                row.Feedback = row.Assignment is null ? "Speichern nicht bestätigt. Freigaben konnten nicht erneut geladen werden." : "Speichern nicht bestätigt. Angezeigt ist der erneut geladene Serverstand.";
        }
        finally { row.Saving = false; row.Pending.Clear(); if (CurrentFeatureRow(row, epoch)) { row.Refresh(); RefreshMemberRemoval(); } }
    }
    
    /// <summary>
    /// Builds a style derived from the current one whose trigger collapses the block whenever its
    /// Text is empty.
    /// </summary>
    static void HideEmptyFeedback(TextBlock text)
    {
        Style style = new(typeof(TextBlock), text.Style);
        DataTrigger missing = new() { Binding = new System.Windows.Data.Binding("Text") { RelativeSource = RelativeSource.Self }, Value = "" };
        missing.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        style.Triggers.Add(missing);
        text.Style = style;
    }

    /// <summary>
    /// Writes the same message to both the status bar and the batch feedback line.
    /// </summary>
    void ReportPublisher(string message) => status.Text = batchActionFeedback.Text = message;
    void ReportImport(string kind, string message)
    {
        ReportPublisher(message);
        if (importFeedback.TryGetValue(kind, out var text))
        {
            text.Text = message;
            // The per-kind feedback block collapses when the message is empty.
            text.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    async Task RunPublisherAction(string message, Func<Task> action)
    {
        if (closing.IsCancellationRequested) return;
        // Any running operation, pending import selection, pending batch action or pending reset
        // rejects the new action instead of queueing it.
        if (busy || importSelectionPending || batchActionPending || batchResetPending)
        {
            ReportPublisher("Der vorherige Vorgang läuft noch. Bitte nach dessen Abschluss erneut versuchen.");
            return;
        }
        await Run(async () => { ReportPublisher(message); await Dispatcher.Yield(DispatcherPriority.Background); closing.Token.ThrowIfCancellationRequested(); await action(); });
        // Run or the action may have replaced status.Text, so its final value is copied to the
        // batch feedback as well.
        if (!closing.IsCancellationRequested) ReportPublisher(status.Text);
    }
    async Task RequestBatchReset()
    {
        if (closing.IsCancellationRequested) return;
        if (batchResetPending) { ReportPublisher("Entwurf verwerfen ist bereits vorgemerkt …"); return; }
        // A distribution that is pending without a cancellation source is only flagged as
        // cancelled, and the draft stays.
        if (batchActionPending && batchCancellation is null) { batchActionCancelled = true; ReportPublisher("Verteilung abgebrochen. Der Entwurf bleibt erhalten."); return; }
        batchResetPending = true;
        if (resetBatchButton is not null) resetBatchButton.IsEnabled = false;
        try
        {
            // The draft id is read before waiting, so a draft replaced in the meantime can be
            // detected and is not discarded by mistake.
            var expected = store.Read<BatchJob>("distribution-batch.json"); var expectedId = expected?.Request.Id;
            ReportPublisher(busy ? "Entwurf verwerfen vorgemerkt. Der laufende Vorgang wird sicher abgeschlossen …" : "Entwurf wird verworfen …");
            importCancellation?.Cancel(); if (batchCancellation is not null) { Batch().RequestReset(); batchCancellation.Cancel(); }
            while (busy && runningOperation is not null) await runningOperation.Task;
            if (closing.IsCancellationRequested) return;
            if (!tabs.IsEnabled) { ReportPublisher(status.Text); return; }
            // When the job had a deferred draft and the stored id changed, the single job has
            // finished and the remaining draft is left alone.
            if (expected?.DeferredDraft is not null && store.Read<BatchJob>("distribution-batch.json")?.Request.Id != expectedId)
            {
                ReportPublisher("Der Einzelauftrag ist beendet. Der verbleibende Entwurf wurde nicht verworfen."); return;
            }
            // The id is checked again inside Run, because the draft may be replaced between the
            // earlier checks and the actual reset.
            await Run(async () => { if (store.Read<BatchJob>("distribution-batch.json")?.Request.Id != expectedId) throw new ImportProblem("Der Entwurf wurde inzwischen ersetzt. Bitte prüfen und bei Bedarf erneut verwerfen."); ReportPublisher("Entwurf wird verworfen …"); progress.IsIndeterminate = true; progress.Visibility = Visibility.Visible; await Dispatcher.Yield(DispatcherPriority.Background); await ResetBatch(); });
            if (!closing.IsCancellationRequested)
            {
                ReportPublisher(status.Text);
                foreach (var feedback in importFeedback.Values) { feedback.Text = ""; feedback.Visibility = Visibility.Collapsed; }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            DiagnosticTrace.Write(DiagnosticWorkflow.Reset, DiagnosticAction.Cleanup, error);
            ReportPublisher("Der Entwurf konnte nicht verworfen werden. Bitte erneut versuchen; eine erfolgreiche Rücknahme wurde nicht bestätigt.");
        }
        finally { batchResetPending = false; UpdateBatchRemoval(); }
    }

    /// <summary>
    /// Completed means the content was already published and stays; a missing job or Reset phase
    /// confirms the discard; any other phase leaves the job for another check.
    /// </summary>
    void ReportResetResult()
    {
        var job = Batch().ReadBound();
        ReportPublisher(job?.Phase == "Completed" ? "Dieser Gesamtstand war bereits veröffentlicht. Er wurde nicht zurückgenommen."
            : job is null || job.Phase == "Reset" ? "Entwurf verworfen. Der veröffentlichte Serverstand bleibt erhalten."
            : "Das Verwerfen ist noch nicht bestätigt. Der Auftrag bleibt zur erneuten Prüfung erhalten.");
    }

    FrameworkElement BuildHistoryPanel()
    {
        // LastChildFill is false, so the "more" button stays directly under the table instead of
        // stretching to fill the remaining space.
        DockPanel panel = new() { LastChildFill = false };
        FrameworkElement content = PageScrolling.Table(releases, 40);
        DockPanel.SetDock(content, Dock.Top);
        panel.Children.Add(content);
        DockPanel.SetDock(historyMore, Dock.Top);
        panel.Children.Add(historyMore);
        return PageScrolling.Create(panel);
    }
    void SetHistory(RepositoryView view)
    {
        // The same revision and head with rows already loaded means nothing changed, so extra
        // pages fetched by LoadMoreHistory are kept.
        if (historyRevision == view.Revision && historyHead == view.HistoryHead && historyRows.Count > 0)
        {
            return;
        }
        // A new revision or head replaces all rows, including pages loaded earlier, and restarts
        // paging from the view's next offset.
        historyHead = view.HistoryHead; historyRevision = view.Revision; historyNextOffset = view.HistoryNextOffset; historyRows.Clear(); historyRows.AddRange(view.History); RenderHistory();
    }
    void RenderHistory()
    {
        var known = repository?.Catalog.Select(d => Wire.Verify<ContentManifest>(d, config!.TrustedKeys)).ToArray() ?? [];
        var rows = historyRows.Select(p => new { P = p, M = known.FirstOrDefault(m => m.Id == p.PackageId) }).ToArray();
        // Entries with the same revision, action, actor and package key collapse into one row
        // whose versions are joined, such as "1.0 / 1.1", and rows are listed newest revision
        // first.
        releases.ItemsSource = rows.GroupBy(x => (x.P.Revision, x.P.Action, x.P.Actor, Package: x.P.Pack?.Id ?? (x.M is null ? x.P.PackageId : ContentPackRules.Key(x.M))))
            .OrderByDescending(g => g.Key.Revision).Select(g =>
            {
                var p = g.First().P; var m = g.First().M; var time = Time(p.PublishedUtc); var actor = memberNames.TryGetValue(p.Actor, out var name) ? name : "Mitglied " + p.Actor;
                var title = p.Pack?.Name ?? p.Name ?? (m is null ? (p.Application ? "GALREDOR" : p.PackageId) : ContentPackRules.Name(m));
                var version = string.Join(" / ", g.Select(x => x.P.Version).Distinct());
                var type = p.Application ? "Update" : p.Pack?.Kind ?? p.Type ?? (m is null ? "Inhalt" : ContentPackRules.Kind(m));
                var verb = p.Action.EndsWith("Withdrawn", StringComparison.Ordinal) ? "Zurückgezogen" : "Veröffentlicht";
                // A row is Active when any of its versions is in the current catalog, or when it
                // is an app update matching the current release. Withdrawals always show as
                // withdrawn.
                var active = p.Action.EndsWith("Withdrawn", StringComparison.Ordinal) ? "Zurückgezogen" : known.Any(c => g.Any(x => x.P.PackageId == c.Id && x.P.Version == c.Version)) || p.Application && repository?.Release is not null && Wire.Verify<AppRelease>(repository.Release, config!.TrustedKeys).Version == p.Version ? "Aktiv" : "Abgeschlossen";
                return new { Time = time, Actor = actor, Package = title, Version = version, Type = type, Action = verb, State = active, Revision = p.Revision };
            }).ToArray();
        historyMore.IsEnabled = historyNextOffset is not null;
    }
    async Task LoadMoreHistory()
    {
        if (api is null || historyNextOffset is null) return;
        var offset = historyNextOffset.Value;
        var page = await ReadAdmin<PublicationPage>("/api/v1/admin/history?head=" + Uri.EscapeDataString(historyHead!) + "&offset=" + offset + "&limit=50");
        // A page is rejected if its head differs, it has more than 50 items, it is empty yet
        // reports a next offset, or its next offset skips entries. For example, offset 50 with 20
        // items must report 70.
        if (page.Head != historyHead || page.Items is null || page.Items.Count > 50 || page.NextOffset is { } next && page.Items.Count == 0 || page.NextOffset is { } expected && expected != offset + page.Items.Count) throw new InvalidDataException("Invalid publication history page");
        historyRows.AddRange(page.Items); historyNextOffset = page.NextOffset; RenderHistory();
    }

    TabItem BuildImportTab()
    {
        DockPanel page = new() { Margin = new Thickness(12), AllowDrop = true };
        page.PreviewDragOver += ImportDragOver; page.PreviewDrop += ImportDrop;
        StackPanel top = new(); DockPanel.SetDock(top, Dock.Top); page.Children.Add(top);
        top.Children.Add(new TextBlock { Text = "Livery bereitstellen", FontSize = 22, FontWeight = FontWeights.SemiBold });
        WrapPanel source = new();
        // Clicks while busy are ignored, and a chosen folder or ZIP goes to PrepareLivery inside
        // Run.
        source.Children.Add(Button("Livery-Ordner wählen", async (_, _) => { if (busy) return; using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Einzelnen Ordner unter Liveries / Flugzeug / Livery wählen" }; if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) await Run(() => PrepareLivery(dialog.SelectedPath, false)); }));
        source.Children.Add(Button("ZIP wählen", async (_, _) => { if (busy) return; var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "ZIP-Archiv (*.zip)|*.zip", CheckFileExists = true }; if (dialog.ShowDialog(Window.GetWindow(this)) == true) await Run(() => PrepareLivery(dialog.FileName, true)); }));
        top.Children.Add(source);
        HideEmptyFeedback(importSummary); top.Children.Add(importSummary);
        top.Children.Add(new TextBlock { Text = "Paketname" });
        top.Children.Add(importPackageName);
        WrapPanel actions = new();
        actions.Children.Add(Button("Verteilen", async (_, _) => await Run(DistributeLivery)));
        actions.Children.Add(Button("Auswahl verwerfen", async (_, _) => await Run(ClearLivery)));
        actions.Children.Add(Button("Rechte und Hinweise …", async (_, _) => await Run(EditLiveryRights)));
        top.Children.Add(actions);
        page.Children.Add(importFiles);
        return new TabItem { Header = "Livery bereitstellen", Content = page };
    }
    async Task PrepareLivery(string path, bool zip)
    {
        // The previous selection is cleared before reading, so a failed check leaves no
        // half-prepared livery and the package name stays read-only.
        RequireNoDistribution(); preparedLivery = null; simpleUploadId = null; importFiles.ItemsSource = null; importPackageName.Text = ""; importPackageName.IsReadOnly = true; progress.Value = 0;
        importSummary.Text = "Inhalt wird geprüft …"; status.Text = "Dateien lesen und prüfen …"; await Refresh();
        if (repository is null || config is null) throw new UnauthorizedAccessException();
        // The background read gets a fixed repository reference, even if the field is replaced
        // while it runs.
        var snapshot = repository;
        // Only the ZIP path is given the import storage root; both paths take the trusted keys and
        // the closing token.
        preparedLivery = await Task.Run(() => zip ? LiveryImport.Zip(path, importStorageRoot!, snapshot, config!.TrustedKeys, closing.Token) : LiveryImport.Folder(path, snapshot, config!.TrustedKeys, closing.Token), closing.Token);
        ShowLivery(); status.Text = "Livery geprüft. Noch nichts hochgeladen oder veröffentlicht.";
    }
}
