/*
 * Bridges sync, download, repair and storage-scan events into the window's shared progress state
 * and the German-language UI, which is updated through the Dispatcher. Download callbacks ignore
 * or divert work whose activeWork is "update", so progress from an update does not touch content
 * rows. BeginContentRepair and EndContentRepair must be paired: the first saves workProgress and
 * downloadTotal under telemetryGate and the second restores them. Counters touched from worker
 * threads use Interlocked or telemetryGate.
 */
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
namespace GALREDOR.Desktop
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Snapshot of workProgress and downloadTotal taken when a repair starts, written back by
        /// EndContentRepair.
        /// </summary>
        ContentWorkProgress? repairSavedProgress;
        long? repairSavedTotal;

        /// <summary>
        /// Runs on the thread pool. It reads the enabled state from the autostart registration,
        /// then applies that same state again through the settings. The middle log entry also
        /// records whether the registry store currently holds a command.
        /// </summary>
        Task<(AutostartSettings Settings, bool Enabled)> SyncAutostartFromRegistrationAsync(string install) => Task.Run(() =>
        {
            LifecycleDiagnostics.Write(LifecycleEvent.AutostartRepairStarted, LifecycleReason.None, null, null, null, null, null, null, null, null, null, null, null);
            using var registration = WindowsInstallationRegistration.OpenAutostart(install, p => new WindowsInstallationRegistry(p));
            var settings = CreateAutostartSettings(install, registration.Command);
            var enabled = settings.Enabled;
            LifecycleDiagnostics.Write(LifecycleEvent.AutostartApplying, LifecycleReason.None, null, null, null, null, null, null, null, null,
                enabled, new RegistryAutostartStore(install).ReadCommand() is not null, null);
            settings.Apply(enabled);
            LifecycleDiagnostics.Write(LifecycleEvent.AutostartRepairCompleted, LifecycleReason.None, null, null, null, null, null, null, null, null, null, null, null);
            return (settings, enabled);
        });

        async Task EnsureSupportStorageAsync(string install)
        {
            try
            {
                // Each registered target is keyed by the first 24 characters of the hash of its
                // upper-cased UTF-8 path, so paths that differ only in case get the same key. If
                // the file is missing, the list of targets is empty.
                var dockets = Path.Combine(dataRoot, "state", "ops.db");
                var targets = File.Exists(dockets)
                    ? ReadRegisteredTargets(dockets).Select(t => new KeyValuePair<string, string>(Wire.Hash(
                        System.Text.Encoding.UTF8.GetBytes(t.Path.ToUpperInvariant())).Substring(0, 24), t.Path)).ToArray()
                    : Array.Empty<KeyValuePair<string, string>>();
                supportStorage = new SupportStorage(dataRoot, install, targets,
                    discovery is null ? SupportStorage.KnownMachineRoots(dataRoot, install) : null);
                // The scan advances in bounded batches every 10 ms and reports each step, stopping
                // early on window close or when storage diagnostics are stopped.
                while (!closing.IsCancellationRequested && !storageDiagnosticsStopped)
                {
                    supportDiagnostics?.Storage(supportStorage.Advance(4096, 100));
                    if (supportStorage.Finished) break;
                    await Task.Delay(10).ConfigureAwait(false);
                }
                // An unfinished scan returns without reading service state. The finally block
                // still disposes the storage and schedules the next scan five minutes later.
                if (!supportStorage.Finished) return;
                supportStorage.ReadServiceState();
                supportDiagnostics?.Storage(supportStorage.Snapshot());
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { supportDiagnostics?.Failure(DiagnosticWorkflow.Configuration, "", ex); }
            finally { supportStorage?.Dispose(); supportStorage = null; nextStorageScan = DateTimeOffset.UtcNow.AddMinutes(5); }
        }

        bool ContentWorkAllowed() => CanManageContent && OfficialContentEnabled;

        IReadOnlyList<DcsCandidate> PolicyTargets(IReadOnlyList<DcsCandidate> targets) => contentPolicy.Targets(targets);

        void PreparationActivityChanged(string activity)
        {
            preparationActivity = activity;
            // Reaching "Waiting" clears the local preparation estimate, so the next preparation
            // starts a fresh estimate.
            if (activity == "Waiting") localPreparationEstimate.Reset();
            PerformanceTrace.State(activeWork == "update" ? PerformanceChannel.Update : PerformanceChannel.Content, ParsePerformanceState(activity));
        }

        void ContentLoading() => ContentPhase(ContentOperationPhase.Preparing, "Inhalte werden geladen, geprüft und vorbereitet.");

        /// <summary>
        /// Clean mode hides every manifest of type "Mod". Disabled package ids are matched
        /// case-insensitively.
        /// </summary>
        bool ModuleAvailable(ContentManifest m)
            => ModmanagementEnabled && OfficialContentEnabled && moduleConfiguration.AllowsOfficial(m) && !contentPolicy.Removed(m) && !contentPolicy.Paused(m.Target)
                && (!contentPolicy.CleanMode || m.Type != "Mod") && !contentPolicy.DisabledPackages.Contains(m.Id, StringComparer.OrdinalIgnoreCase);
        void PublishManifestsForCurrentFeature(ContentManifest[] manifests, string[] retained)
        {
            Dispatcher.Invoke(() =>
            {
                // Mods still displayed but missing from the retained list are downloaded again
                // together with the new manifests.
                var disappeared = displayedManifests.Where(m => moduleConfiguration.AllowsOfficial(m) && m.Type == "Mod" && !contentPolicy.CleanMode
                    && !contentPolicy.Removed(m) && !retained.Contains(m.Id, StringComparer.Ordinal)).ToArray();
                // Deduplication ignores case and keeps the first entry, so an entry in manifests
                // wins over a disappeared one. For example, [A] plus [a, B] yields A and B.
                BeginDownload(manifests.Concat(disappeared).GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray());
                // Retained packages are marked as verified and shown as active without
                // downloading.
                foreach (var id in retained)
                {
                    rolloutProgress?.Verified(id);
                    ContentRows.FirstOrDefault(r => r.Id == id)?.SetState("Bereit · aktiv", "Green");
                }
            });
        }

        void BeginContentRepair(ContentManifest[] manifests)
        {
            lock (telemetryGate)
            {
                repairSavedProgress = workProgress;
                repairSavedTotal = downloadTotal;
                // Maps "manifestId/filePath" to its blob for repair progress. A duplicate key
                // throws before repairingContent is set, and the lock is released.
                repairProgressBlobs = manifests
                    .SelectMany(m => m.Files.Select(f => new { Key = m.Id + "/" + f.Path, f.Blob }))
                    .ToDictionary(f => f.Key, f => f.Blob, StringComparer.Ordinal);
                repairingContent = true;
            }
            // The download starts after the lock is released.
            BeginDownload(manifests);
            ContentPhase(ContentOperationPhase.Downloading, "Fehlende Inhalte werden heruntergeladen und wiederhergestellt.");
        }

        void EndContentRepair()
        {
            lock (telemetryGate)
            {
                // Restores the progress saved at repair start, then switches to checking so the
                // restored content is verified again.
                repairingContent = false;
                repairProgressBlobs = null;
                workProgress = repairSavedProgress;
                downloadTotal = repairSavedTotal;
            }
            preparationActivity = "Checking";
            contentOperationProgress?.Describe("Wiederhergestellte Inhalte werden vollständig nachgeprüft.");
        }

        void InstallProgress(int done, int total) => Dispatcher.Invoke(() =>
        {
            SetSyncState("Installing", "");
            repairedFiles = done;
            repairFiles = total;
            // A total of zero reports 0 here. For example, 3 of 4 files gives 0.75.
            contentOperationProgress?.Local(total == 0 ? 0 : (double)done / total, ContentPreparationDetail());
            PresentContentProgress();
            RefreshReadiness();
        });

        void PackagePreparing(string id, int done, int total) => Dispatcher.Invoke(() =>
            ContentRows.FirstOrDefault(row => row.Id == id)?.SetState("Dateien werden vorbereitet", "Yellow"));

        void PreparationProgress(int done, int total)
        {
            lock (telemetryGate)
            {
                preparedFiles = done;
                preparationFiles = total;
                // Unlike InstallProgress, a total of zero counts as complete (1). The update runs
                // under telemetryGate because it may arrive off the UI thread.
                contentOperationProgress?.Local(total == 0 ? 1 : (double)done / total, ContentPreparationDetail());
            }
        }

        void NetworkBytesReceived(long count)
        {
            // Totals are added with Interlocked because this can be called concurrently with the
            // resets in NetworkActivityChanged.
            downloadRate.Received(count);
            Interlocked.Add(ref downloadEstimateBytes, count);
            Interlocked.Add(ref sessionDownloadNetworkBytes, count);
        }

        void PackageDownloadStarted(ContentManifest manifest) => Dispatcher.Invoke(() =>
        {
            // Update downloads do not drive content rows.
            if (activeWork == "update") return;
            // Creates the content progress lazily on the first package download.
            if (contentOperationProgress is null) BeginContentProgress();
            // Remembered so NetworkActivityChanged can highlight the same row again.
            activePackageId = manifest.Id;
            ContentRows.FirstOrDefault(row => row.Id == manifest.Id)?.SetState("Wird heruntergeladen", "Yellow");
            SetSyncState("Downloading", "");
            RefreshReadiness();
        });

        void NetworkActivityChanged(bool active)
        {
            PerformanceTrace.State(activeWork == "update" ? PerformanceChannel.Update : PerformanceChannel.Content, active ? PerformanceState.Network : PerformanceState.Idle);
            downloadRate.SetActive(active);
            contentNetworkActive = active;
            // For update work, the estimates restart on each activity change. When the network
            // becomes active, they are reseeded from the current completed and total bytes.
            if (activeWork == "update")
            {
                localPreparationEstimate.Reset();
                downloadEstimate.Reset();
                Interlocked.Exchange(ref downloadEstimateBytes, 0L);
                if (active && workProgress is not null)
                    downloadEstimate.Report(workProgress.CompletedBytes, workProgress.TotalBytes, 0L, 0);
            }
            // Update work never changes the sync state or content rows.
            if (activeWork == "update") return;
            SetSyncState(active ? "Downloading" : "Checking", "");
            if (active)
                Dispatcher.Invoke(() => ContentRows.FirstOrDefault(row => row.Id == activePackageId)?.SetState("Wird heruntergeladen", "Yellow"));
        }

        void RecordVerifiedApplicationUpdate(string install, Dictionary<string, PublicKey> keys)
        {
            try
            {
                // Inspects the updater's bootstrap state under the install folder.
                var state = new ApplicationUpdater(Path.Combine(install, "bootstrap-state"), install, Path.Combine(install, "updates"),
                    new ApplicationUpdateProcessGuard(), keys, null).BindAssignmentData(dataRoot).Inspect();
                if (state?.Phase == "Healthy" && Version.TryParse(state.Version, out var version)
                    && version == new Version(typeof(MainWindow).Assembly.GetName().Version!.ToString(3)))
                    DiagnosticJourney.Write(JourneyWork.ApplicationUpdate, JourneyKind.Verified, state.Version);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }

        async Task ToggleLocalPackageAsync(object sender, bool remove)
        {
            // The row comes from the clicked element's data context. Anything else, or a kind that
            // cannot be edited, is ignored.
            var row = (sender as FrameworkElement)?.DataContext as LocalPackageRow;
            if (row is null || !CanEditKind(row.Kind)) return;
            // Removal happens only after a Yes confirmation. Toggling queues the inverse of the
            // row's current active state.
            if (remove && MessageBox.Show(this, "„" + row.Name + "“ aus der lokalen Verwaltung entfernen? Installierte Änderungen werden sicher zurückgenommen; deine Quelldateien bleiben erhalten.", "Persönliches Paket entfernen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await QueueChange(remove ? "RemoveLocal" : "Local", row.Id, !row.Active, "", true);
        }
    }
}
