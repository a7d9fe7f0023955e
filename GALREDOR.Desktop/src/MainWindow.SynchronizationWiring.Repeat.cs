// Out of the build (Compile Remove): InitializeSynchronization wired to callbacks that exist nowhere (PublishStatus, SetContent, TranslationCatalog, RenderMods, AddManifestWork…). The fitting version, wired to the handlers of MainWindow.SyncProgressCallbacks.cs, is in MainWindow.Services.cs.
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Creates the synchronization engine and the content client for the current configuration and
    /// identity, then routes their callbacks into window state. Most handlers go through
    /// Dispatcher.Invoke because they change fields and controls that the UI thread reads.
    /// </summary>
    private void InitializeSynchronization()
    {
        // Without both a configuration and an identity nothing is created, and synchronization and
        // content keep whatever values they had before.
        if (configuration is null || identity is null) return;
        // The content state folder and the operations database both sit under dataRoot. With
        // IncludeAllLiveries off, SelectInstallationTargets chooses the targets.
        synchronization = new(
            Path.Combine(dataRoot, "content-state"),
            Path.Combine(dataRoot, "state", "ops.db"),
            configuration,
            () => CanChangeMods,
            new DeferredContentGuard(CreateContentGuard))
        {
            IncludeAllLiveries = false, SelectTargets = SelectInstallationTargets
        };
        // When contentFactory is set, it builds the client from the same three arguments.
        // Otherwise a ContentClient is constructed directly.
        content = contentFactory is not null
            ? contentFactory(configuration, Path.Combine(dataRoot, "content-cache"), identity.OnlineBearerAsync)
            : new ContentClient(configuration, Path.Combine(dataRoot, "content-cache"), identity.OnlineBearerAsync);
        content.PreparationActivity = action => Dispatcher.Invoke(() => { activeWork = "content"; activePackageId = ""; PublishStatus(); });
        content.Progress = TrackDownload;
        synchronization.PreparationRequired = WorkStarted;
        synchronization.InspectionProgress = ContentInspection;
        synchronization.ApplicationProgress = ContentApplication;
        synchronization.PreparationStarted = () => Dispatcher.Invoke(() => { activeWork = "content"; ResetDownloadTelemetry(); });
        synchronization.PreparationScope = (manifests, notices) => Dispatcher.Invoke(AdoptPreparedContent);
        object? savedProgress = null; long? savedTotal = null;
        synchronization.RepairStarted = manifest => Dispatcher.Invoke(() =>
        {
            activeWork = "content"; PublishStatus();
            SetContent(TranslationCatalog.Text("ModRepairing"), new SolidColorBrush(Colors.DodgerBlue));
        });
        synchronization.RepairFinished = () => Dispatcher.Invoke(() =>
        {
            // Clears activeWork only if it still reads "content", so a marker for other work set
            // in the meantime survives.
            if (activeWork == "content") activeWork = "";
            ApplyContentPolicy();
            RenderMods();
            PublishStatus();
        });
        // Repair of a manifest is allowed only when its content policy is not paused and installed
        // files may be replaced. Both checks run on the UI thread.
        synchronization.AllowsRepair = manifest => Dispatcher.Invoke(() => !contentPolicy.Paused(manifest) && CanReplaceInstalledFiles());
        // Unlike its neighbours, this check runs on the caller's thread without the dispatcher.
        synchronization.MayRepair = () => !IsFlightRunning();
        // The percentage is the default value when done is 0, and otherwise done*100/max(1,total).
        // For example, 3 of 12 gives 25, and a total of 0 divides by 1.
        synchronization.RepairProgress = (done, total) => Dispatcher.Invoke(() => SetContent(string.Format(TranslationCatalog.Text("ModRepairingProgress"), done, total), new SolidColorBrush(Colors.DodgerBlue), done == 0 ? new() : done * 100D / Math.Max(1, total)));
        synchronization.StagingProgress = ContentInspection;
        // Preparation progress reuses the application handler with an empty package id.
        synchronization.PreparationProgress = (done, total) => ContentApplication("", done, total);
        content.RefreshAuthorization = identity.RefreshOnlineAuthorizationAsync;
        content.NetworkBytesReceived = bytes =>
        {
            // Each byte report first calls TrackDownload with empty ids and zeros. It then stores
            // the count under telemetryGate, clamped so that a negative value is stored as 0.
            TrackDownload("", "", 0, 0);
            lock (telemetryGate) DownloadReceived = Math.Max(0, bytes);
        };
        content.DownloadRequired = manifest => Dispatcher.Invoke(() => { workProgress = AddManifestWork(workProgress, manifest, ContentWorkPhase.Preparing, true); });
        // Written under the same lock as DownloadReceived, so both telemetry values are read
        // consistently.
        content.NetworkTransferActive = active => { lock (telemetryGate) contentNetworkActive = active; };
    }

}
