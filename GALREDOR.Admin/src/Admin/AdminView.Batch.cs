/*
 * Manages a draft batch of content packages: sources are prepared into the draft, selected
 * packages are marked for removal, and the draft is approved, continued or reset. PrepareSources
 * turns file or folder paths into prepared manifests on a background task and adds them to the
 * draft. RequestBatchAction waits for any running operation, checks that the stored draft in
 * "distribution-batch.json" is unchanged, and then goes through PrimaryBatchAction to
 * ApproveBatch. The flags batchActionPending, importSelectionPending, batchResetPending and busy
 * are shared by these methods and by UpdateBatchRemoval, which uses them to enable or disable rows
 * and buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GALREDOR.Core;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
#nullable enable
namespace GALREDOR.Admin
{
    public sealed partial class AdminView
    {
        private async Task PrepareSources(string[] paths)
        {
            // The import's own token is used when one exists, otherwise the window's closing
            // token, so cancelling either stops preparation.
            var ct = importCancellation?.Token ?? closing.Token; ct.ThrowIfCancellationRequested();
            // Zero paths, or more than ContentCapacity.MaximumPackages, is rejected before any
            // work starts.
            if (paths == null || paths.Length == 0 || paths.Length > ContentCapacity.MaximumPackages)
                throw new ImportProblem("Bitte mindestens eine Quelle auswählen; die Dateiliste muss in den verfügbaren Arbeitsspeicher passen.");
            await Refresh();
            if (repository == null || config == null) throw new UnauthorizedAccessException();
            // A new import is refused while a single distribution job is active or the batch draft
            // is already approved.
            if (DistributionWorkflow.Active(store.Read<DistributionJob>("distribution-job.json")))
                throw new ImportProblem("Bitte zuerst den offenen Einzelauftrag abschließen.");
            if (BatchWorkflow.Approved(Batch().ReadBound()))
                throw new ImportProblem("Der freigegebene Entwurf läuft bereits. Zum Ändern zuerst verwerfen.");
            try
            {
                // Mode, repository and trusted keys are copied into locals so the background task
                // works with the values from the moment it started.
                ct.ThrowIfCancellationRequested(); var mode = importKind; var snapshot = repository; var keys = config.TrustedKeys;
                // If this text is still showing when the method exits, the finally block replaces
                // it with the aborted notice. Any path that leaves it unchanged ends with that
                // notice.
                batchSummary.Text = "Quellen werden geprüft und vorbereitet …";
                // "Mission" mode always uses the mission importer; otherwise a directory goes
                // through Folder and anything else through Zip. ToArray forces all reading to
                // happen inside Task.Run rather than later on the UI thread.
                var prepared = await Task.Run(() => paths.SelectMany(p => mode == "Mission" ? PublisherContentImport.Missions(p, importStorageRoot, snapshot, keys, ct) :
                    Directory.Exists(p) ? PublisherContentImport.Folder(p, mode, snapshot, keys, ct, staging: importStorageRoot) : PublisherContentImport.Zip(p, importStorageRoot, mode, snapshot, keys, ct)).Select(p => new PreparedContent { Source = p.Source, Manifest = p.Manifest, BaseRevision = p.BaseRevision }).ToArray(), ct);
                // Every manifest gets a pack and its kind is set to the current import kind. A
                // manifest with id "alpha" and no pack gets "pack-alpha".
                foreach (var p in prepared) { var m = p.Manifest; var pack = m.Pack ?? new ContentPack { Id = "pack-" + p.Manifest.Id, Name = p.Manifest.Name }; m.Pack = pack; p.Manifest.Pack.Kind = importKind; }
                // A final cancellation check happens before Add, so a cancel during preparation
                // leaves the existing draft untouched.
                ct.ThrowIfCancellationRequested(); Batch().Add(snapshot, prepared); RenderBatch(); status.Text = batchActionFeedback.Text = "";
            }
            catch (ContentImportProblem e) { throw new ImportProblem(e.Message); }
            catch (Exception e) when (e is InvalidDataException || e is ArgumentException)
            { throw new ImportProblem("Die Paketstruktur ist ungültig oder überschneidet sich mit einem bestehenden Paket. Der bisherige Entwurf bleibt erhalten."); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.ComponentModel.Win32Exception)
            { if (e is ImportProblem) throw; throw new ImportProblem("Die Quelle ist nicht vollständig lesbar oder wurde verändert. Bitte Ordner und Dateien prüfen. Der bisherige Entwurf bleibt erhalten."); }
            finally { if (batchSummary.Text == "Quellen werden geprüft und vorbereitet …") batchSummary.Text = "Vorbereitung abgebrochen. Der bisherige Entwurf bleibt erhalten; es wurde nichts hochgeladen oder veröffentlicht."; }
        }
        private async Task RequestBatchAction()
        {
            // Prevents re-entry while an action is queued or the window is closing.
            if (batchActionPending || closing.IsCancellationRequested) return;
            if (importSelectionPending || batchResetPending) { ReportPublisher("Bitte zuerst die Quellenvorbereitung abschließen oder den Entwurf verwerfen."); return; }
            // batchActionPending stays set until the finally block, which keeps the distribute
            // button and row actions locked meanwhile.
            batchActionPending = true; batchActionCancelled = false; distributeButton.IsEnabled = false; UpdateBatchRemoval();
            batchActionFeedback.Text = busy ? "Änderungen übernehmen vorgemerkt. Der laufende Abgleich wird abgeschlossen …" : "Übernahme wird vorbereitet …";
            try
            {
                // A hash of the stored draft is taken before waiting. The check inside Run aborts
                // if another operation changed the draft during the wait, so an unreviewed draft
                // is never approved.
                var expected = Wire.Hash(Wire.Encode(store.Read<BatchJob>("distribution-batch.json")));
                while (busy && runningOperation != null) await runningOperation.Task;
                // Stops quietly if the window closed, the tabs were disabled or the request was
                // cancelled during the wait.
                if (closing.IsCancellationRequested || !tabs.IsEnabled || batchActionCancelled) return;
                await Run(async () => { if (expected != Wire.Hash(Wire.Encode(store.Read<BatchJob>("distribution-batch.json")))) throw new ImportProblem("Der Entwurf wurde inzwischen geändert. Bitte prüfen und erneut auf Änderungen übernehmen klicken."); await PrimaryBatchAction(); });
                batchActionFeedback.Text = status.Text;
            }
            catch (Exception e) when (!(e is OutOfMemoryException)) { DiagnosticTrace.Write(DiagnosticWorkflow.Publication, DiagnosticAction.Failure, e, DiagnosticLevel.Error); batchActionFeedback.Text = "Der gespeicherte Entwurf konnte nicht gelesen werden. Bitte die Administration erneut öffnen."; }
            finally
            {
                batchActionPending = false; UpdateBatchRemoval();
                // If rendering fails, the view is locked instead of showing a stale or partial
                // draft.
                if (!closing.IsCancellationRequested && tabs.IsEnabled) try { RenderBatch(); } catch (Exception e) when (!(e is OutOfMemoryException)) { DiagnosticTrace.Write(DiagnosticWorkflow.Publication, DiagnosticAction.Failure, e, DiagnosticLevel.Error); Lock(); batchActionFeedback.Text = "Der Entwurf konnte nicht angezeigt werden. Bitte die Administration erneut öffnen."; }
            }
        }
        private async Task PrimaryBatchAction()
        {
            // Approval only happens when the stored draft is open; otherwise the user is told
            // nothing is pending.
            if (!BatchWorkflow.Open(Batch().ReadBound())) { ReportPublisher("Keine Änderungen vorgemerkt. Pakete hinzufügen, entfernen oder die Ausrollfreigabe ändern."); return; }
            await ApproveBatch();
        }
        private static string[]? BatchDrop(IDataObject data)
        {
            if (!data.GetDataPresent(DataFormats.FileDrop) || !(data.GetData(DataFormats.FileDrop) is string[] a) || a.Length == 0 || a.Length > ContentCapacity.MaximumPackages) return null;
            // Each entry must be a directory or an existing file ending in .zip or .miz, in any
            // case. A single other entry rejects the whole drop, so ["a.ZIP", "b.txt"] returns
            // null.
            return a.All(p => Directory.Exists(p) || (File.Exists(p) && (Path.GetExtension(p).Equals(".zip", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(p).Equals(".miz", StringComparison.OrdinalIgnoreCase)))) ? a : null;
        }
        private async Task RemoveBatchPackage()
        {
            if (SelectedBatch == null) throw new ImportProblem("Bitte ein Paket auswählen.");
            // The selection from all three lists is captured before awaiting Refresh, so removal
            // uses the rows selected when the request was made.
            var selected = new[] { batchPackages, modPackages, missionPackages }.SelectMany(g => g.SelectedItems.Cast<BatchRow>()).ToArray(); await Refresh(); if (repository == null) throw new UnauthorizedAccessException();
            foreach (var row in selected) Batch().Remove(repository, row.Id);
            RenderBatch(); status.Text = selected.Length + " Pakete zur Entfernung vorgemerkt. Mit „Änderungen übernehmen“ wird der Auftrag ausgeführt.";
        }
        /// <summary>
        /// OfType and Distinct keep only BatchRow items and count a row once even if it is listed
        /// more than once.
        /// </summary>
        private BatchRow[] SelectedBatchRows() => new[] { batchPackages, modPackages, missionPackages }.SelectMany(g => g.SelectedItems.OfType<BatchRow>()).Distinct().ToArray();
        private async Task RequestBatchRemoval()
        {
            var current = store.Read<BatchJob>("distribution-batch.json");
            // The same request discards the draft instead when editing is locked or nothing is
            // selected.
            if (batchActionPending || batchCancellation != null || importSelectionPending || BatchWorkflow.Approved(current) || SelectedBatchRows().Length == 0)
                await RequestBatchReset();
            else await RunPublisherAction("Auswahl wird entfernt …", RemoveBatchPackage);
        }
        private void UpdateBatchRemoval()
        {
            SelectedBatchRows(); var displayed = displayedBatchJob; var locked = batchActionPending || batchCancellation != null || importSelectionPending || BatchWorkflow.Approved(displayed);
            if (resetBatchButton == null) return;
            // Rows already marked "Entfernen" cannot be acted on again.
            foreach (var group in new[] { batchPackages, modPackages, missionPackages }) foreach (BatchRow row in group.Items.OfType<BatchRow>()) row.CanAct = tabs.IsEnabled && repository != null && !busy && !locked && !batchResetPending && row.Änderung != "Entfernen";
            // A draft counts as changed when it is open and has additions or removals; two
            // packages plus one removal gives 3 > 0.
            bool draftChanges = BatchWorkflow.Open(displayed) && displayed!.Request.Packages.Count + displayed.Request.Remove.Count > 0;
            resetBatchButton.Content = "Entwurf verwerfen"; resetBatchButton.Visibility = Visibility.Visible;
            distributeButton.Visibility = Visibility.Visible;
            // Reset stays available while locked, so an approved or running batch can still be
            // discarded.
            resetBatchButton.IsEnabled = tabs.IsEnabled && (locked || draftChanges) && !batchResetPending;
            distributeButton.IsEnabled = tabs.IsEnabled && draftChanges && batchDraftValid && !batchActionPending && !BatchWorkflow.Approved(displayed) && !importSelectionPending && !batchResetPending;
        }
        private async Task ApproveBatch()
        {
            status.Text = batchActionFeedback.Text = "Übernahme wird vorbereitet. Serverstand und Freigabe werden geprüft …";
            // Yielding at background priority lets the progress indicator appear before the
            // refresh starts.
            progress.IsIndeterminate = true; progress.Visibility = Visibility.Visible; await Dispatcher.Yield(DispatcherPriority.Background); await Refresh(); if (repository == null) throw new UnauthorizedAccessException();
            // A cancel that arrives during the refresh stops before anything is approved.
            if (batchActionPending && batchActionCancelled) throw new ImportProblem("Übernahme abgebrochen. Der Entwurf bleibt erhalten.");
            // The unchanged catalog is rebased first, then approval is bound to the revision just
            // refreshed.
            Batch().RebaseUnchangedCatalog(repository); Batch().Approve(repository.Revision);
            // Retry timing and the failure count are cleared so continuation starts immediately.
            nextBatchAttempt = DateTimeOffset.MinValue; batchFailures = 0; await ContinueBatch();
        }
        /// <summary>
        /// Phase "Completed" means already rolled out and "Reset" means aborted; any other phase,
        /// or null, is reported as not yet confirmed.
        /// </summary>
        private void ReportSinglePackageReset(BatchJob? result) => ReportPublisher(result?.Phase == "Completed" ? "Das Paket wurde bereits ausgerollt. Der übrige Entwurf bleibt erhalten." :
            result?.Phase == "Reset" ? "Ausrollen abgebrochen. Der übrige Entwurf bleibt erhalten." : "Der Einzelauftrag ist noch nicht abschließend bestätigt.");
        private async Task ResetBatch()
        {
            publisherWaiting = false; await Refresh();
            // Read before Reset, so the report matches the state that existed when the reset
            // began.
            var isolated = Batch().ReadBound()?.DeferredDraft != null;
            await Batch().Reset(closing.Token);
            // The progress listener is notified with "Reset" after the refreshed draft has been
            // rendered.
            var finished = Batch().ReadBound(); await Refresh(); RenderBatch(); PublicationProgress?.Invoke("Reset", null);
            if (isolated) ReportSinglePackageReset(finished);
            else ReportResetResult();
            nextBatchAttempt = DateTimeOffset.MinValue; batchFailures = 0;
        }
        private void RenderBatch()
        {
            // Rendering is skipped without a repository or a current identity lease.
            if (repository == null || identity?.CurrentLease(DateTimeOffset.UtcNow, true) == null) return;
            RenderBatchSnapshot(Batch().ReadForDisplay());
        }
    }
}
