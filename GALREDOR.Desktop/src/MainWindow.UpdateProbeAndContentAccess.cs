/*
 * Checks for signed app updates and wires two window handlers: one that sets up DCS file access
 * and one that activates a livery. The background probe only marks an update as pending and
 * cancels installation maintenance, path search and synchronization, leaving the work to the
 * install routine. The install routine clears that pending flag and then either prepares the
 * update, defers it while storage maintenance runs, or confirms the app is current. Both routines
 * act only in an installed layout and compare against the version recorded in the protected
 * bootstrap-state evidence.
 */
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Returns false when probing is not allowed, the app is not installed, or another application
    /// operation holds the gate; returns true once a check has completed. Errors other than a 404
    /// propagate.
    /// </summary>
    private async Task<bool> TryAutomaticUpdateProbeAsync(CancellationToken ct)
    {
        if (!CanProbeAutomaticUpdate()) return false;
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        // An installed build runs from a folder named "app" with a sibling bootstrap folder
        // holding CYVATO_Bootstrap.exe; development builds fail this test.
        if (current.Name != "app" || !File.Exists(Path.Combine(current.Parent!.FullName, "bootstrap",
            "CYVATO_Bootstrap.exe"))) return false;
        // TryEnter yields null while another operation is active, and disposing the result
        // releases the gate when the method exits.
        using var operation = applicationOperations.TryEnter();
        if (operation is null) return false;
        SignedDocument document;
        try { document = await content!.ReleaseDocumentAsync(ct); }
        catch (RemoteRequestException exception) when (exception.Status == 404)
        {
            ct.ThrowIfCancellationRequested();
            // The probe condition is checked again after each await because it may have changed
            // while the request was pending.
            if (!CanProbeAutomaticUpdate()) return false;
            CompletedUpdateCheck(); return true;
        }
        ct.ThrowIfCancellationRequested();
        if (!CanProbeAutomaticUpdate()) return false;
        var release = ApplicationUpdater.Validate(document, configuration!.TrustedKeys!);
        var installRoot = current.Parent.FullName;
        var evidence = new ProtectedLocalState(Path.Combine(installRoot, "bootstrap-state"))
            .Read<PackageEvidence>(PackageStaging.Key(installRoot, "cyvato-ops-app") + ".package");
        // With no evidence or an unparsable version there is no baseline to compare against, so
        // this throws instead of guessing one.
        if (evidence is null || !Version.TryParse(evidence.Version, out var baseline))
            throw new InvalidDataException("Missing installed app evidence");
        var updater = new ApplicationUpdater(Path.Combine(installRoot, "bootstrap-state"), installRoot,
            Path.Combine(installRoot, "updates"), new ApplicationUpdateProcessGuard(),
            configuration!.TrustedKeys!).BindAssignmentData(dataRoot);
        // Each of these only records a completed check: the offer is not newer than the baseline,
        // the release schema is not 2, or this version and assignment revision already failed an
        // automatic install.
        if (!updater.InspectOffer(document, baseline) || release.Schema != 2 ||
            updater.FailedAutomatically(release.Version, release.Assignment?.Revision))
        {
            CompletedUpdateCheck(); return true;
        }
        AutomaticUpdateContract.Require(release.Package);
        // The pending flag is set before the cancellations so that work which stops in response
        // can see an update is waiting.
        CompletedUpdateCheck(); automaticUpdatePending = true; updateConfirmedCurrent = false;
        installationMaintenanceCancellation?.Cancel();
        automaticPathSearchCancellation?.Cancel();
        contentMaintenance?.RequestRun(null);
        synchronizationCancellation?.Cancel(); return true;
    }

    private async Task<bool> TryInstallOrAnnounceAutomaticUpdateAsync(CancellationToken ct)
    {
        // Clearing the flag first means one probe leads to at most one install attempt.
        automaticUpdatePending = false;
        Interlocked.Increment(ref updateCheckAttempts);
        updatePresentationError = false;
        updateConfirmedCurrent = false;
        updateChecking = true;
        UpdateStatus = "Es wird nach App-Updates gesucht …";
        RefreshReadiness();
        // The finally block always clears updateChecking and refreshes readiness, including when
        // an exception escapes.
        try
        {
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            if (current.Name != "app" || !File.Exists(Path.Combine(current.Parent!.FullName, "bootstrap",
                "CYVATO_Bootstrap.exe")))
            {
                UpdateStatus = "Entwicklungsbuild: automatische App-Updates erst nach regulärer Installation.";
                return true;
            }
            if (content is null) InitializeSynchronization();
            // Any previously prepared root is dropped so that a stale preparation cannot outlive
            // this check.
            preparedApplicationRoot = null;
            SignedDocument document;
            try { document = await content!.ReleaseDocumentAsync(ct); }
            catch (RemoteRequestException exception) when (exception.Status == 404)
            {
                // A 404 means nothing has been published yet, so any old offer and the update
                // readiness problem are cleared.
                SetUpdateOffer(null); readiness.Clear("update");
                UpdateStatus = "Der Server hat noch kein App-Update veröffentlicht.";
                CompletedUpdateCheck();
                return true;
            }
            var release = ApplicationUpdater.Validate(document, configuration!.TrustedKeys!);
            var installRoot = current.Parent.FullName;
            var evidence = new ProtectedLocalState(Path.Combine(installRoot, "bootstrap-state"))
                .Read<PackageEvidence>(PackageStaging.Key(installRoot, "cyvato-ops-app") + ".package");
            if (evidence is null || !Version.TryParse(evidence.Version, out var baseline))
                throw new InvalidDataException("Missing installed app evidence");
            readiness.Clear("update");
            var updater = new ApplicationUpdater(Path.Combine(installRoot, "bootstrap-state"),
                installRoot, Path.Combine(installRoot, "updates"), new ApplicationUpdateProcessGuard(),
                configuration!.TrustedKeys!).BindAssignmentData(dataRoot);
            // During storage maintenance the offer is only inspected and not prepared; maintenance
            // is cancelled and the method returns false so the caller can retry later.
            if (installationStorageMaintenanceBusy)
            {
                var settled = updater.InspectOffer(document, baseline);
                SetUpdateOffer(settled ? release : null);
                CompletedUpdateCheck();
                if (settled)
                {
                    AutomaticUpdateContract.Require(release.Package);
                    automaticUpdatePending = true;
                    installationMaintenanceCancellation?.Cancel();
                    automaticPathSearchCancellation?.Cancel();
                    UpdateStatus = $"Version {release.Version} ist verfügbar. Die Speicherwartung wird sicher zurückgestellt.";
                }
                else
                {
                    updateConfirmedCurrent = true;
                    UpdateStatus = $"Aktuell · Zuletzt geprüft: {DateTime.Now:HH:mm:ss}.";
                }
                return false;
            }
            // ObserveAssignment decides whether this installation should take the release; if so
            // it is prepared, otherwise the app is marked current and the download cache is
            // maintained against this release.
            var assignment = updater.ObserveAssignment(document, baseline);
            SetUpdateOffer(assignment ? release : null);
            if (assignment)
                await PrepareAutomaticUpdate(installRoot, document, release, ct);
            else
            {
                preparedApplicationRoot = null;
                updateConfirmedCurrent = true;
                UpdateStatus = $"Aktuell · Zuletzt geprüft: {DateTime.Now:HH:mm:ss}.";
                await MaintainDownloadCache(release, ct);
            }
            CompletedUpdateCheck();
            return true;
        }
        finally { updateChecking = false; RefreshReadiness(); }
    }

    /// <summary>
    /// BeginUserOperation yields null when the operation cannot start, and the click then does
    /// nothing.
    /// </summary>
    private async void AuthorizeContentAccess_Click(object sender, RoutedEventArgs e)
    {
        using var operation = await BeginUserOperation("DCS-Zugriff einrichten");
        if (operation is null) return;
        try
        {
            // The install root is the parent of the app folder.
            var installRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
            // Without the App's installation binding there is no installation id, so setup fails
            // with an IOException.
            var lease = (System.Windows.Application.Current as App)?.BorrowInstallationBinding()
                ?? throw new IOException("Missing installed startup lease");
            var identity = lease.InstallationId;
            // The file-service enrollment runs off the UI thread; it grants the current Windows
            // user access to the DCS installations found on this PC.
            var granted = await Task.Run(() => FileServiceRegistration.Configure(installRoot, dataRoot, identity));
            // An incomplete grant only sets a status message; readiness and recorded failures stay
            // as they were.
            if (!granted)
            {
                Status = "Die Windows-Freigabe wurde nicht abgeschlossen. Deine Paketaufträge bleiben vorgemerkt.";
                return;
            }
            // After a successful grant, earlier content failures and the content readiness problem
            // are cleared, and a maintenance run is requested to resume syncing.
            ResetContentFailures();
            readiness.Clear("content");
            RefreshReadiness();
            Status = "Der DCS-Zugriff ist eingerichtet. Der Abgleich wird fortgesetzt.";
            contentMaintenance?.RequestRun(null);
        }
        catch (Exception exception) when (IsIdentityFailure(exception)
            || exception is System.ComponentModel.Win32Exception)
        {
            // Only identity failures and Win32Exception are handled here; they are recorded and
            // shown as a retryable readiness problem.
            RecordFailure("content-access-setup-failed", exception);
            readiness.Problem("content", "Zugriff noch nicht eingerichtet", "Die Einrichtung konnte nicht abgeschlossen werden. Bitte erneut versuchen; vorhandene Inhalte bleiben erhalten.", "Zugriff einrichten");
            RefreshReadiness();
        }
    }

    private async void Livery_ActivationPointerPressed(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Activation happens only when package editing is allowed and the clicked element is bound
        // to a LiveryItem.
        if (CanEditPackages && (sender as FrameworkElement)?.DataContext is LiveryItem available)
            await SetOfficialActivation(available.Id, true);
    }
}
