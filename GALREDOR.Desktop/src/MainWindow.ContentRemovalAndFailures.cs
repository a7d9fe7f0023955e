/*
 * Removes registered content packages after a failed recovery, decides how the window reacts to
 * content synchronization failures, and starts a guarded content synchronization run.
 * RecoverRemoveContentCore reads the verified recovery plan, widens the chosen package to every
 * package that must go with it, asks for confirmation, and then removes it from the policy and the
 * synchronization store. ContentFailure shares the counters contentFailures and contentNeedsHelp
 * with SynchronizeContentCore: failures that are not temporary raise the counter, and once help is
 * needed, later synchronization runs return early until an explicit retry or a blocked recovery
 * lets them proceed.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Brushes = System.Windows.Media.Brushes;

namespace GALREDOR.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// When ownOperation is false, the caller owns the user operation, and every early exit instead
    /// sets durableHandled so the pending recovery counts as dealt with.
    /// </summary>
    async Task RecoverRemoveContentCore(string packageId, bool metadataOnly, bool ownOperation = true)
    {
        using IDisposable? action = ownOperation ? await BeginUserOperation("Paketaktion") : null;
        // Parsed as (ownOperation && action is null) || ...: failing to begin an owned operation
        // aborts, and so does missing permission or a missing synchronization object.
        if (ownOperation && action is null || !CanManageContent || synchronization is null) return;
        VerifiedContentPlan plan;
        try { plan = synchronization.ReadRecoveryPlan(); }
        catch (Exception ex) when (IsIdentityFailure(ex))
        {
            RecordFailure("recovery-plan-failed", ex);
            Status = "Der registrierte Bestand konnte nicht geprüft werden. Dateien und Original-Sicherungen bleiben erhalten.";
            return;
        }
        // A null plan means nothing is registered, so any recovery notice left over is cleared
        // rather than shown.
        if (plan is null) { ClearRecoveryNotice(); Status = "Kein registrierter Paketbestand vorhanden."; return; }
        // Manifests are read in activation order, so later lookups and the confirmation list
        // follow that order.
        ContentManifest[] manifests = [.. plan.Packages.ActivationOrder.Select(p => plan.Packages.ReadManifest(p.Id))];
        var selected = manifests.SingleOrDefault(m => m.Id == packageId);
        if (selected is null)
        {
            Status = "Das Paket gehört nicht mehr zum registrierten Bestand.";
            if (!ownOperation) durableHandled = true;
            return;
        }
        // Removal starts from every package that shares the selected package's pack key, not only
        // the selected package itself.
        string[] removed = [.. manifests.Where(m => ContentPackRules.Key(m) == ContentPackRules.Key(selected)).Select(m => m.Id)];
        // Grows the removal set to a fixed point: packages that ForDeactivation reports for the
        // current set pull in their whole packs, and the pass repeats. For example, if a package
        // from pack B depends on pack A, the second pass adds all of pack B.
        while (true)
        {
            string[] dependent = [.. plan.Packages.ForDeactivation(manifests.Select(m => m.Id), removed).Select(p => p.Id)];
            string[] packs = [.. manifests.Where(m => dependent.Contains(m.Id)).Select(ContentPackRules.Key)];
            string[] next = [.. manifests.Where(m => packs.Contains(ContentPackRules.Key(m))).Select(m => m.Id)];
            // The loop stops when a pass returns as many ids as the previous set, which means that
            // pass added nothing new.
            if (next.Length == removed.Length) break;
            removed = next;
        }
        string prompt = metadataOnly
            ? "Nur die OPS-Registrierung entfernen? Alle Paketdateien und Original-Sicherungen bleiben bestehen. OPS stellt sie anschließend nicht automatisch wieder her."
            : "Betroffene Pakete trotz des Fehlers entfernen? Nachweislich verwaltete Dateien werden zurückgenommen und Originale wiederhergestellt. Fehlende Dateien blockieren die Entfernung nicht; veränderte Dateien und nicht wiederherstellbare Original-Sicherungen bleiben erhalten.";
        prompt += "\n\n" + string.Join("\n", manifests.Where(m => removed.Contains(m.Id)).Select(ContentPackRules.Name).Distinct());
        // An injected confirmManagement callback replaces the message box. Only an explicit yes
        // continues, and declining counts as handled for a non-owned call.
        if (!(confirmManagement?.Invoke(prompt) ?? MessageBox.Show(this, prompt, "Paket wiederherstellen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
        {
            if (!ownOperation) durableHandled = true;
            return;
        }
        // The previous progress callback is saved and restored in the finally block, so this
        // removal's progress reporting does not outlive it.
        var previousProgress = synchronization.ApplicationProgress;
        synchronization.ApplicationProgress = (stage, done, total) =>
        {
            Dispatcher.Invoke(() =>
            {
                // Progress arrives from the worker thread and is marshalled to the UI thread. A
                // total of 0 gives no percentage instead of dividing by zero, and 3 of 12 shows
                // 25.
                readiness.Begin("management", "Paket wird entfernt", $"{done} von {total} Dateien geprüft", total is 0 ? null : 100.0 * done / total);
                RefreshReadiness();
            });
        };
        readiness.Begin("management", "Paket wird entfernt", "Bestätigte Rücknahme wird vorbereitet …");
        RefreshReadiness();
        try
        {
            Status = "Bestätigte Entfernung wird ausgeführt …";
            // The policy is changed and saved before the file removal runs. If
            // RecoverRemovePackages then fails, the saved policy already excludes these packages.
            contentPolicy!.Remove(manifests.Where(m => removed.Contains(m.Id)));
            SavePolicy();
            var preserved = await Task.Run(() => synchronization.RecoverRemovePackages(removed, metadataOnly, ct: closing.Token), closing.Token);
            ClearRecoveryNotice();
            await CheckContentLocations(closing.Token);
            durableHandled = true;
            foreach (var item in ContentRows.Where(r => removed.Contains(r.Id))) item.SetState("Entfernt", "Green");
            GroupPackages(manifests);
            // An empty preserved list means full restoration. Otherwise at most 20 paths are
            // listed, and a note points to the stored recovery record for the rest.
            Status = preserved.Count == 0 ? "Paket entfernt. Originaldateien wurden wiederhergestellt." :
                "Registrierung entfernt. Diese Dateien/Ordner bleiben erhalten:\n" + string.Join("\n", preserved.Take(20)) + (preserved.Count > 20 ? "\nWeitere Einträge im gespeicherten Wiederherstellungsnachweis." : "");
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is Win32Exception)
        {
            RecordFailure("content-recovery-removal-failed", ex);
            Status = "Die Rücknahme konnte noch nicht abgeschlossen werden. Original-Sicherungen bleiben erhalten. Ordnerzuordnung prüfen oder ausschließlich die Registrierung entfernen.";
        }
        finally
        {
            synchronization.ApplicationProgress = previousProgress;
            readiness.End("management");
            RefreshReadiness();
        }
    }
    void ResetContentFailures() { contentFailures = 0; contentNeedsHelp = false; }
    /// <summary>
    /// Classifies a content failure as temporary or counted, then shows either a help-required
    /// problem or a waiting state that schedules another maintenance run.
    /// </summary>
    void ContentFailure(Exception error)
    {
        EndContentProgress();
        readiness.End("content");
        // Cancellation caused by closing or signing out only ends the progress display; it clears
        // no state and counts as no failure.
        if (error is OperationCanceledException && (closing.IsCancellationRequested || signingOut)) return;
        lastConfirmedStatus = null;
        restoredContentDisplay = null;
        readiness.Invalidate();
        // Missing authorization, network errors, timeouts, lease errors and HTTP 401, 408, 429 or
        // any status of 500 or above are treated as temporary. For example, status 503 is
        // temporary, but 404 is counted.
        bool temporary = error is AuthorizationUnavailableException or HttpRequestException or OperationCanceledException or TimeoutException or LeaseValidationException ||
            error is RemoteRequestException { Status: 401 or 408 or 429 or >= 500 } ||
            (error is ServerApiException api && (api.Status is 401 or 408 or 429 || api.Status >= 500));
        if (!temporary) contentFailures++;
        // Help is needed after three counted failures, or at once for cryptographic, folder-access
        // or file-service errors, or the exact cache-slot ownership IOException.
        contentNeedsHelp = contentRecoveryBlocked || contentFailures >= 3 || error is System.Security.Cryptography.CryptographicException ||
            error is ContentFolderAccessException or FileServiceUnavailableException || error is IOException { Message: "Cache recovery slot ownership missing" };
        if (contentNeedsHelp)
        {
            SetSyncState("Error", "sync_failed");
            PackageFailure();
            readiness.Problem("content", "Unterstützung erforderlich", "OPS konnte den Abgleich nicht automatisch wiederherstellen. Bitte den Administrator verständigen. Vorhandene Inhalte bleiben erhalten; die Diagnose wird automatisch übertragen.", "Erneut versuchen");
            // A folder-access error replaces the generic problem. The VirtualStore case offers
            // setting up access; other targets offer a retry.
            if (error is ContentFolderAccessException access)
                readiness.Problem("content", "Zugriff einrichten", access.TargetKind == DcsPathKind.VirtualStore ? "Windows verweigert den Schreibzugriff auf den DCS-Ordner. Richte den GALREDOR Systemdienst ein; falls das nicht möglich ist, bitte den Administrator verständigen." : "Windows verweigert den Schreibzugriff auf den Saved-Games-Ordner. Bitte den Administrator um Prüfung der Berechtigungen bitten.", access.TargetKind == DcsPathKind.VirtualStore ? "Zugriff einrichten" : "Erneut versuchen");
        }
        else
        {
            SetSyncState("Waiting", "");
            foreach (var row in ContentRows)
                if (!temporary || !row.Ready) row.SetState("Automatische Wiederherstellung ausstehend", "Yellow");
            readiness.Waiting("content",
                temporary ? "Warten auf Verbindung" : "Abgleich wird automatisch fortgesetzt",
                temporary ? "OPS wartet auf die Serverfreigabe und versucht es automatisch erneut. Bereits geprüfte Dateien bleiben erhalten." :
                    "OPS bereitet einen weiteren Wiederherstellungsversuch vor. Bereits geprüfte Dateien bleiben erhalten.");
            // A lease validation failure also asks authorization maintenance to run, before
            // content maintenance retries.
            if (error is LeaseValidationException) authorizationMaintenance?.RequestRun();
            contentMaintenance?.RequestRun();
        }
        // The failed attempt is saved in all non-cancelled cases; an identity failure while saving
        // is only recorded so the presentation still refreshes.
        try { SaveContentAttempt(failed: true); }
        catch (Exception ex) when (IsIdentityFailure(ex)) { RecordFailure("content-status-save-failed", ex); }
        RefreshAccountPresentation();
    }

    public bool CanChangeMods => CanManageContent && CanBeginUserOperation && policyUsable && ModmanagementEnabled;
    async Task SynchronizeContentCore(CancellationToken ct)
    {
        if (!OfficialContentEnabled) { readiness.End("content"); return; }
        if (explicitContentRetry) ResetContentFailures();
        // Once help is needed, runs return immediately until an explicit retry resets the counters
        // or contentRecoveryBlocked is set.
        if (contentNeedsHelp && !contentRecoveryBlocked) return;
        // This sits outside the try, so the handoff IOException is thrown without finishing timing
        // or capturing recovery state.
        using var _ = applicationOperations.TryEnter() ?? throw new IOException("Application handoff in progress");
        try
        {
            await DiagnosticTrace.RunAsync(DiagnosticWorkflow.ContentSynchronization, () => SynchronizeContentWork(ct));
        }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        {
            FinishContentTiming(nameof(DiagnosticAction.Failed));
            // IO and Win32 failures capture recovery state before the original exception is
            // rethrown; every path ends content progress in finally.
            await CaptureContentRecoveryFailure(ct);
            throw;
        }
        catch (OperationCanceledException) { FinishContentTiming(nameof(DiagnosticAction.Cancelled)); throw; }
        catch { FinishContentTiming(nameof(DiagnosticAction.Failed)); throw; }
        finally { EndContentProgress(); }
    }
}
