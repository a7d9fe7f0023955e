/*
 * Runs the publisher administration panel. It loads a server configuration, signs in a device,
 * refreshes the signed repository view, builds content drafts from a folder and uploads them in
 * resumable chunks, then publishes or withdraws them. Each user action goes through Run, which
 * lets only one operation run at a time, turns failures into status text and a retry time, and
 * releases the API and identity once closing is cancelled. The draft being uploaded is stored as
 * pending-upload.json, so Resume can continue it later.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GALREDOR.Admin;

public sealed partial class AdminView : System.Windows.Controls.UserControl, IDisposable
{
    /// <summary>
    /// Wraps every admin action. It rejects overlapping calls, records the running operation and
    /// sorts exceptions into three outcomes: the view stays usable with a message, a retry is
    /// scheduled, or the view is locked.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        // After closing is cancelled no new work starts; the finally block of the operation
        // already running does the cleanup.
        if (closing.IsCancellationRequested) return;
        // busy is cleared only in finally, so a second click during an await is refused with a
        // message rather than queued.
        if (busy) { ReportPublisher("Der vorherige Vorgang läuft noch. Bitte nach dessen Abschluss erneut versuchen."); return; }
        // A null result means the shared operation gate is held elsewhere; the using statement
        // releases the gate when Run returns.
        using var operation = Operations.TryEnter();
        if (operation == null) { status.Text = "Das Appupdate wird gerade übernommen. Der Entwurf bleibt gespeichert; anschließend erneut verteilen."; return; }
        busy = true;
        // Asynchronous continuations keep anything awaiting runningOperation from running inline
        // inside the finally block when TrySetResult fires.
        var completed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        runningOperation = completed;
        using var diagnostic = DiagnosticTrace.Begin(DiagnosticWorkflow.PublisherDistribution);
        // If closing was requested while the action ran, the view is locked even though the action
        // succeeded.
        try { await action(); if (closing.IsCancellationRequested) Lock(); }
        catch (OperationCanceledException) when (importCancellation?.IsCancellationRequested == true)
        { if (!closing.IsCancellationRequested) ReportPublisher("Quellenvorbereitung abgebrochen. Entwurf verwerfen wird abgeschlossen …"); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Every failure that is not out-of-memory is traced before it is sorted.
            DiagnosticTrace.Write(DiagnosticWorkflow.PublisherDistribution, DiagnosticAction.Failure, error);
            // Import problems leave the view unlocked and show their own message.
            if (error is ImportProblem or ContentImportProblem) { status.Text = error.Message; return; }
            // Network errors, timeouts, 408, 429 and 5xx statuses other than 507 are treated as
            // transient: nextAdminAttempt moves 30 seconds ahead and the view stays open. For
            // example, 503 matches here, while 507 goes on to its own case.
            if (error is HttpRequestException or TaskCanceledException
                || error is ServerApiException { Status: 408 or 429 or >= 500 and not 507 })
            { nextAdminAttempt = DateTimeOffset.UtcNow.AddSeconds(30); status.Text = publisherWaiting ? "Verbindung unterbrochen. Der Uploadauftrag bleibt gespeichert und wird automatisch fortgesetzt." : "Verbindung unterbrochen. Angezeigt bleibt die letzte Servermeldung; der Abgleich wird automatisch wiederholt."; return; }
            // 401 and 403 raise AccessDenied but do not return, so they still reach Lock and the
            // status text below.
            if (error is ServerApiException { Status: 401 or 403 }) AccessDenied?.Invoke(this, EventArgs.Empty);
            // 507 means server storage is exhausted; the job is kept and the view is not locked.
            if (error is ServerApiException { Status: 507 }) { status.Text = "Der Server hat für diesen Vorgang nicht genügend verfügbaren Speicher oder die Speichergrenze ist erreicht. Der Auftrag bleibt erhalten und wird später erneut versucht. Unveröffentlichte Uploads können über Zurücksetzen beendet werden."; return; }
            // Every other error locks the view. The message differs for 403 (admin role missing),
            // 409 (server revision or upload changed), other server statuses and non-server
            // exceptions.
            Lock(); status.Text = error is ServerApiException rejected
                ? rejected.Status == 403
                ? "Die Rolle CYVATO_Admin ist erforderlich. Verwaltungszugriff gesperrt."
                : rejected.Status == 409
                ? "Der Serverstand oder Upload hat sich geändert. Aktualisieren und den Entwurf prüfen; vorhandene Veröffentlichungen bleiben unverändert."
                : "Der Server konnte den Vorgang nicht freigeben. Bitte Verbindung und Anmeldung prüfen."
                : "Der Vorgang wurde nicht abgeschlossen. Bitte Anmeldung, Einrichtung und Paketangaben prüfen.";
        }
        finally
        {
            // The retry button appears only while the tabs are disabled and a device identity
            // exists.
            if (!closing.IsCancellationRequested)
                publisherRetry.Visibility = tabs.IsEnabled || identity?.HasDevice != true
                    ? Visibility.Collapsed : Visibility.Visible;
            // While the batch tab is shown, the final status is copied into its feedback line.
            if (!closing.IsCancellationRequested && tabs.SelectedItem == batchTab) batchActionFeedback.Text = status.Text;
            progress.Visibility = publisherWaiting ? Visibility.Visible : Visibility.Collapsed;
            progress.IsIndeterminate = publisherWaiting; busy = false;
            UpdateBatchRemoval();
            // runningOperation is cleared before the task completes, so a waiter that resumes
            // finds no operation running.
            runningOperation = null; completed.TrySetResult(true);
            // On close, the operation that finishes last disposes the API client, and disposes the
            // identity only when it is not shared.
            if (closing.IsCancellationRequested) { Lock(); api?.Dispose(); if (!sharedIdentity) identity?.Dispose(); }
        }
    }
    /// <summary>
    /// Checking busy before the dialog keeps the file picker from opening during an operation; Run
    /// checks again afterwards.
    /// </summary>
    private async void Configure(object? sender, RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new OpenFileDialog { Filter = "Serverkonfiguration|*.json" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        await Run(async () =>
        {
            // Decoding and validating inside Run means a malformed file goes through Run's error
            // handling.
            var value = Wire.Decode<OPSConfiguration>(File.ReadAllBytes(dialog.FileName));
            value.Validate();
            // Any existing device session is logged out before its configuration is replaced.
            if (identity?.HasDevice == true) await identity.LogoutAsync(closing.Token);
            // The view is locked before the new configuration is saved and Connect builds the
            // connection from it.
            Lock(); config = value; store.Write("connection.json", value); Connect();
            status.Text = "Server eingerichtet. Bitte mit Discord anmelden.";
        });
    }
    private async void Login(object? sender, RoutedEventArgs e) => await Run(async () =>
    {
        // Needs an identity and a configuration, both of which come from an earlier successful
        // Configure or startup.
        if (identity == null || config == null) throw new InvalidOperationException();
        Lock(); var challenge = await identity.BeginAsync(closing.Token); AdministrationRules.Hash(challenge.Id);
        status.Text = "Im Browser anmelden und Gerätecode vergleichen: " + identity.Fingerprint;
        // Opens the backend's auth start page for this enrollment in the default browser. TrimEnd
        // avoids a double slash when the origin ends with one.
        Process.Start(new ProcessStartInfo(config.BackendOrigin.TrimEnd('/') + "/auth/start?enrollment=" + challenge.Id) { UseShellExecute = true });
        // Polls every 2 seconds until ExpiresAt, compared in Unix seconds. Success refreshes the
        // view and returns; expiry throws TimeoutException, which Run treats as a locking failure.
        while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < challenge.ExpiresAt) { if (await identity.CompleteAsync(challenge, closing.Token)) { await Refresh(); return; } await Task.Delay(2000, closing.Token); }
        throw new TimeoutException();
    });
    private async void Logout(object? sender, RoutedEventArgs e) => await Run(async () =>
    {
        Lock(); if (identity != null) await identity.LogoutAsync(closing.Token); status.Text = "Abgemeldet. Der Server läuft unabhängig weiter.";
    });
    private Task Refresh() => RefreshPublisher();
    /// <summary>
    /// A caller that already holds a repository view can pass it as supplied to skip the bootstrap
    /// request.
    /// </summary>
    private async Task RefreshPublisher(RepositoryView? supplied = null)
    {
        // Without an API client or a signed-in device the view stays locked.
        if (api == null || identity == null || !identity.HasDevice)
        { Lock(); status.Text = "Bitte anmelden. Verwaltung erfordert eine aktuelle serverseitige Adminprüfung."; return; }
        var next = supplied ?? await ReadAdmin<RepositoryView>("/api/v1/admin/bootstrap");
        // The fingerprint joins a hash of the encoded repository with hashes of the two local
        // batch files. It is computed off the UI thread.
        var fingerprint = await Task.Run(() => Wire.Hash(Wire.Encode(next)) + ":" + DraftDisplayFingerprint(), closing.Token);
        closing.Token.ThrowIfCancellationRequested();
        // The lease is checked again after each await, because the session may have expired
        // meanwhile.
        if (identity.CurrentLease(DateTimeOffset.UtcNow, true) == null) { Lock(); return; }
        // Only a changed fingerprint triggers verification of every catalog manifest and the
        // release against TrustedKeys, plus a fresh batch snapshot. The workflow is created on the
        // UI thread before the background work starts.
        if (fingerprint != displayedPublisherKey)
        { var workflow = Batch(); var snapshot = await Task.Run(() => { foreach (var signed in next.Catalog) Wire.Verify<ContentManifest>(signed, config!.TrustedKeys); if (next.Release != null) Wire.Verify<AppRelease>(next.Release, config!.TrustedKeys); return workflow.ReadForDisplay(); }, closing.Token);
            // displayedPublisherKey is set only after rendering, so a verification failure keeps
            // the old key and the next refresh tries again.
            closing.Token.ThrowIfCancellationRequested(); if (identity.CurrentLease(DateTimeOffset.UtcNow, true) == null) { Lock(); return; } repository = next; RenderBatchSnapshot(snapshot); displayedPublisherKey = fingerprint; }
        else repository = next;
        tabs.IsEnabled = true;
        // The legacy import tab is shown only while the stored distribution job is active.
        if (legacyImportTab != null) legacyImportTab.Visibility = DistributionWorkflow.Active(store.Read<DistributionJob>("distribution-job.json")) ? Visibility.Visible : Visibility.Collapsed;
    }
    private string DraftDisplayFingerprint() => HashImportFile("distribution-batch.json") + ":" + HashImportFile("distribution-batch-rollout.json");
    /// <summary>
    /// Reads device pages of 100 until NextOffset is null, for example offsets 0, 100, 200 and then
    /// none. An offset that does not advance throws, which stops an endless loop.
    /// </summary>
    private async Task<List<DeviceStatusView>> ReadDevices()
    {
        var devices = new List<DeviceStatusView>(); var offset = 0;
        while (true)
        { var page = await ReadAdmin<DevicePage>("/api/v1/admin/devices?offset=" + offset + "&limit=100"); devices.AddRange(page.Items); if (page.NextOffset is not int next) return devices; if (next <= offset) throw new InvalidDataException(); offset = next; }
    }

    /// <summary>
    /// Converts Unix seconds to local time in the short general format; null becomes the "unknown"
    /// text.
    /// </summary>
    private static string Time(long? utc) => utc is long value ? DateTimeOffset.FromUnixTimeSeconds(value).LocalDateTime.ToString("g") : "Unbekannt";

    private void Browse(object? sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) source.Text = dialog.SelectedPath;
    }

    private async Task NewDraft()
    {
        // Refreshing first makes BaseRevision match the current server revision and confirms that
        // the session is still allowed.
        RequireNoBatch(); await Refresh();
        if (!tabs.IsEnabled || repository == null || api == null) throw new UnauthorizedAccessException();
        var root = Path.GetFullPath(source.Text); PrivateState.Check(root);
        // Target is "Application" only for the Application type; every other type installs to
        // SavedGames.
        var manifest = new ContentManifest { Id = packageId.Text.Trim(), Name = name.Text.Trim(), Version = version.Text.Trim(), Type = (string)type.SelectedItem, Target = (string)type.SelectedItem == "Application" ? "Application" : "SavedGames", Root = target.Text.Trim() };
        await Task.Run(() =>
        {
            foreach (var path in Enumerate(root))
            {
                closing.Token.ThrowIfCancellationRequested();
                // Packages hold at most 10000 files.
                if (manifest.Files.Count >= 10000) throw new InvalidDataException("Package file limit");
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var hash = Wire.Hash(stream);
                // Paths are stored relative to root with forward slashes. For example, root C:\src
                // and file C:\src\a\b.txt give "a/b.txt"; TrimEnd handles a root that ends in a
                // backslash. Blob equals the file hash, so identical files share one blob.
                manifest.Files.Add(new()
                {
                    Path = path[(root.TrimEnd('\\').Length + 1)..].Replace('\\', '/'),
                    Size = stream.Length,
                    Sha256 = hash,
                    Blob = hash
                });
            }
        }, closing.Token);
        // Rights and rights evidence are attached only to non-application packages.
        manifest.Rights = manifest.Type == "Application" ? null : manualRights;
        var request = new DraftRequest { Id = Wire.RandomId(), BaseRevision = repository.Revision, Manifest = manifest,
            RightsEvidence = manifest.Type == "Application" ? null : manualRightsEvidence };
        // Application drafts also carry a release. Its schema is 2 when the package contains
        // GALREDOR.autoupdate and 1 otherwise.
        if (manifest.Type == "Application")
            request.Release = new() { Schema = manifest.Files.Any(f => f.Path == "GALREDOR.autoupdate") ? 2 : 1, Compatibility = ApplicationContract.Current(),
                Version = manifest.Version, Package = manifest, Category = (string)category.SelectedItem, Changelog = changelog.Text };
        AdministrationRules.Draft(request);
        // The draft is saved before uploading, so Resume can continue after a failure or restart.
        pending = new() { Request = request, Source = root }; store.Write("pending-upload.json", pending);
        await Upload();
    }
    /// <summary>
    /// Walks the tree depth-first, listing a folder's files before its subfolders. Every folder and
    /// file passes PrivateState.Check before it is returned.
    /// </summary>
    private static IEnumerable<string> Enumerate(string root)
    {
        PrivateState.Check(root);
        foreach (var file in Directory.GetFiles(root)) { PrivateState.Check(file); yield return file; }
        foreach (var directory in Directory.GetDirectories(root)) foreach (var item in Enumerate(directory)) yield return item;
    }
    /// <summary>
    /// Continues the stored draft. With no stored draft it throws, and Run reports that as a
    /// failure.
    /// </summary>
    private async Task Resume() { RequireNoBatch(); pending = store.Read<PendingUpload>("pending-upload.json") ?? throw new InvalidOperationException(); await Upload(); }

    private async Task Upload()
    {
        if (pending == null || api == null) throw new InvalidOperationException();
        AdministrationRules.Draft(pending.Request);
        // Posting the draft returns the server's blob states, including how far each blob is
        // already uploaded.
        var draft = await api.Send<DraftView>("POST", "/api/v1/admin/drafts", pending.Request, closing.Token);
        // Each distinct blob counts once toward total; two files sharing one 10 MB blob add 10 MB.
        var total = pending.Request.Manifest.Files.GroupBy(f => f.Blob).Sum(g => g.First().Size);
        // done starts at the offsets the server already confirmed, so a resumed upload shows its
        // earlier progress.
        var done = draft.Blobs.Sum(b => b.Offset);
        // weights maps each blob to the number of files that use it, and their sum equals the
        // manifest's file count.
        var weights = pending.Request.Manifest.Files.GroupBy(f => f.Blob).ToDictionary(g => g.Key, g => g.Count());
        var fileCount = weights.Values.Sum();
        // Files count as uploaded once their blob is complete, each blob weighted by the files
        // that share it.
        (int, int) CountUploadedFiles() => (draft.Blobs.Where(b => b.Complete).Sum(b => weights[b.Hash]), fileCount);
        var meter = new PublicationTransferMeter(null) { FileCounts = CountUploadedFiles };
        // Each confirmed chunk is reported as a transfer sample, like the workflow uploads do.
        void WaitForServer(int bytes) => ReportTransferProgress(meter.Sample(done, total, bytes));
        try
        {
        PublicationProgress?.Invoke("Uploading", total == 0 ? 100 : 100.0 * done / total);
        WaitForServer(0);
        progress.Visibility = Visibility.Visible; progress.Value = total == 0 ? 100 : 100.0 * done / total;
        // Only incomplete blobs are sent, each read from the first manifest file that uses it.
        foreach (var blob in draft.Blobs.Where(b => !b.Complete))
        {
            var file = pending.Request.Manifest.Files.First(f => f.Blob == blob.Hash);
            var path = Path.Combine(pending.Source, file.Path.Replace('/', Path.DirectorySeparatorChar));
            PrivateState.Check(path);
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The source must still match the manifest's size and hash; otherwise the upload stops
            // instead of sending different content.
            if (input.Length != file.Size || await Task.Run(() => Wire.Hash(input), closing.Token) != file.Sha256) throw new InvalidDataException("Source changed");
            // Reading starts at the offset the server confirmed.
            input.Position = blob.Offset;
            do
            {
                // A chunk is the policy chunk size or whatever remains, whichever is smaller. For
                // example, a 5 MB file with 4 MB chunks at offset 4 MB sends 1 MB.
                var bytes = new byte[(int)Math.Min(UploadPolicy.ChunkBytes(draft.MaximumChunkBytes), file.Size - input.Position)];
                var count = 0;
                // Reading repeats until the buffer is full, because ReadAsync may return fewer
                // bytes; reaching end of stream early throws.
                while (count < bytes.Length)
                {
                    var read = await input.ReadAsync(bytes, count, bytes.Length - count, closing.Token);
                    if (read == 0) throw new EndOfStreamException();
                    count += read;
                }
                var receipt = Wire.Decode<BlobProgress>(await api.Bytes("PUT", "/api/v1/admin/drafts/" + pending.Request.Id + "/blobs/" + blob.Hash + "?offset=" + blob.Offset, bytes, closing.Token));
                // The receipt must repeat the blob hash, move the offset forward by exactly the
                // chunk length, and report Complete only when the offset equals the file size.
                if (receipt.Hash != blob.Hash || receipt.Offset != blob.Offset + bytes.Length || receipt.Complete != (receipt.Offset == file.Size)) throw new InvalidDataException("Invalid upload receipt");
                // done and the blob's state advance only by what the server confirmed.
                done += receipt.Offset - blob.Offset; blob.Offset = receipt.Offset; blob.Complete = receipt.Complete;
                progress.Value = total == 0 ? 100 : 100.0 * done / total;
                WaitForServer(bytes.Length);
            } while (!blob.Complete && input.Position < file.Size);
        }
        status.Text = "Entwurf vollständig hochgeladen. Vor der Veröffentlichung Paket und Version prüfen: " + pending.Request.Manifest.Id + " " + pending.Request.Manifest.Version;
        }
        finally { PublicationProgress?.Invoke("Attention", null); }
    }

    /// <summary>
    /// Asks for confirmation, then withdraws against the current repository revision and refreshes.
    /// </summary>
    private async Task Withdraw()
    {
        RequireNoBatch(); if (api == null || repository == null || catalogGrid.SelectedItem is not CatalogRow row) throw new InvalidOperationException();
        if (MessageBox.Show(Window.GetWindow(this), "Veröffentlichung " + row.Id + " " + row.Version + " zurückziehen? Neue Downloads werden nicht mehr angeboten. Bereits installierte Inhalte auf Mitgliederrechnern bleiben erhalten.", "Zurückziehen bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await api.Send<Publication>("POST", "/api/v1/admin/withdraw", new Withdrawal { Id = Wire.RandomId(), BaseRevision = repository.Revision, PackageId = row.Id, Application = row.Type == "Application" }, closing.Token); await Refresh();
    }

    /// <summary>
    /// Checks the draft rules again, asks for confirmation, publishes, and after the refresh
    /// appends the success note to the status.
    /// </summary>
    private async Task Publish()
    {
        RequireNoBatch(); if (pending == null || api == null) throw new InvalidOperationException();
        AdministrationRules.Draft(pending.Request);
        if (MessageBox.Show(Window.GetWindow(this), "Paket " + pending.Request.Manifest.Name + " (" + pending.Request.Manifest.Id + ") Version " + pending.Request.Manifest.Version + " jetzt für CYVATO veröffentlichen? Der Server prüft und signiert die Inhalte.", "Veröffentlichung bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await api.Send<Publication>("POST", "/api/v1/admin/drafts/" + pending.Request.Id + "/publish", null, closing.Token);
        await Refresh(); status.Text += " Veröffentlichung erfolgreich.";
    }

    /// <summary>
    /// choosingDiagnosticPilot is raised while the list and filter are cleared and is reset even
    /// when clearing throws.
    /// </summary>
    private void ClearDiagnosticPilots()
    { choosingDiagnosticPilot = true; try { diagnosticPilots.ItemsSource = null; diagnosticFilter.Clear(); } finally { choosingDiagnosticPilot = false; } }
    /// <summary>
    /// Reads the Discord and Mitglied properties of each row by reflection, removes duplicate ids
    /// and sorts by name behind an "all pilots" entry. A filter id missing from the members is kept
    /// as a former-member entry.
    /// </summary>
    private void SetDiagnosticPilots(List<object> members)
    {
        var chosen = diagnosticFilter.Text; choosingDiagnosticPilot = true;
        try
        {
            var choices = members.Select(r => new DiagnosticPilotChoice
            { Id = (string)r.GetType().GetProperty("Discord")!.GetValue(r)!,
              Name = (string)r.GetType().GetProperty("Mitglied")!.GetValue(r)! }).GroupBy(r => r.Id).Select(g => g.First()).OrderBy(r => r.Name).ToList();
            choices.Insert(0, new() { Name = "Alle Piloten" });
            if (chosen != "" && choices.All(c => c.Id != chosen)) choices.Add(new() { Id = chosen, Name = "Ehemaliges Mitglied" });
            // An unchanged list returns early, so the current selection is not reset.
            if (diagnosticPilots.ItemsSource is List<DiagnosticPilotChoice> old && old.Select(c => (c.Id, c.Name)).SequenceEqual(choices.Select(c => (c.Id, c.Name)))) return;
            diagnosticPilots.ItemsSource = choices; diagnosticPilots.SelectedItem = choices.First(c => c.Id == chosen);
        } finally { choosingDiagnosticPilot = false; }
    }
}
