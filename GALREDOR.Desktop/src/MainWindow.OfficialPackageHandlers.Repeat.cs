// Out of the build (Compile Remove): foreign package handlers (OfficialItem, @public, PublicCatalog, ModReference, diagnostics.Record, StartUserContentOperation). SetOfficialActivationCore is built from MainWindow.ActivationAndDiagnosticUpload.cs; InstallOfficial is written against the real API in MainWindow.Members.cs; the clean-mode queue item runs SwitchMode.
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
    /// Button handler whose Tag carries the official item. It empties every pending-transfer
    /// counter, flag and collection and presents that empty progress before the deactivation
    /// starts, so the deactivation's progress is not counted on top of the previous transfer.
    /// </summary>
    private async void RemoveOfficial(object sender, RoutedEventArgs e)
    {
        // A wrong sender or a locked selection returns before anything is recorded or reset.
        if (sender is not FrameworkElement { Tag: OfficialItem official } control || !CanChangeOfficialSelection) return;
        diagnostics?.Record("package:remove_requested", new { id = official.Id, removalPending = official.RemovalPending }, "IDENTITY");
        completedTransferSeen = false;
        pendingTransferCount = pendingTransferSeenCount = pendingTransferCompleted = pendingTransferCompletedSeenCount = pendingTransferTotal = 0;
        pendingTransferFinished = false;
        pendingExportNotice = false;
        pendingActionCommitted = false;
        pendingTransferAction = "";
        transferBytesPerSecond = 0;
        pendingWithdrawals.Clear();
        pendingTransferFiles.Clear();
        pendingTransferKeys.Clear();
        explicitContentRetry = false;
        PresentTransferProgress();
        await SetOfficialActivation(official.Id, false);
    }

    /// <summary>
    /// Checkbox handler. A rejected toggle (wrong sender, locked selection or a server block
    /// reason) only calls SyncAvailable. An accepted one passes the new checked state, so a null
    /// (indeterminate) state counts as a deactivation.
    /// </summary>
    private async void ToggleLivery(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox check || check.Tag is not OfficialItem official ||
            !CanChangeOfficialSelection || synchronization.ServerContentBlockReason is not null)
        {
            SyncAvailable();
            return;
        }
        await SetOfficialActivation(official.Id, unchecked(check.IsChecked == true));
    }
    /// <summary>
    /// Applies one package's activation wish. It works out mod references for a modpack id and
    /// stops the desktop when it is unguarded, entering public content mode if the topology or that
    /// stop calls for it. It then resolves and downloads the new selection, names the tool modpack,
    /// and records the policy change. ChangeCanceled is checked after the awaits, so a window that
    /// is waiting to close stops the change before its next state update.
    /// </summary>
    async Task SetOfficialActivationCore(string id, bool activate)
    {
        if (!CanChangeOfficialSelection) return;
        // references is non-null only for ids starting with "modpack:". It is empty on the public
        // baseline; otherwise it comes from the known sensors marked as retained, or from an empty
        // list when none are known. Any other id leaves it null, and the selection below then uses
        // submittedMods.
        var references = id.StartsWith("modpack:", StringComparison.OrdinalIgnoreCase)
            ? onPublicBaseline ? Array.Empty<ModReference>() :
                await KnownSensors() is { Length: > 0 } knownSensors ? ResolvePublicIntent(knownSensors.Select(references => references with { Retained = true })) :
                ResolvePublicIntent(Array.Empty<ModReference>())
            : null;
        var desktopStopped = await synchronization.StopDesktopIfUnguarded();
        var topology = await PublicMigration();
        // Only a non-modpack id enters public content mode, and only when the topology requires it
        // or the desktop was just stopped.
        if ((topology.Required || desktopStopped) && references is null)
        {
            diagnostics?.Record("package:public_baseline_request", new { id }, "IDENTITY");
            await EnsurePublicContentMode();
        }
        // A null selection becomes an empty set. The set ignores case, so adding "A" while "a" is
        // selected keeps one entry, and removing an absent id changes nothing.
        var selectedIds = ((IEnumerable<string>?)selectedOfficial(references ?? submittedMods) ?? Array.Empty<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (activate) selectedIds.Add(id);
        else selectedIds.Remove(id);
        var resolved = await @public!.ResolveAndDownload(selectedIds);
        if (ChangeCanceled()) return;
        // The topology is read again after the download, and the access transition is verified
        // against this fresh plan rather than the one read before the await.
        topology = await PublicMigration();
        PublicCatalog.VerifyAccessTransition(topology.Plan, PublicAccess());
        // The newest manifest whose content JSON yields a non-blank preset title names the
        // modpack; if none does, the fixed default name is used.
        var modpackName = resolved.Packages.Manifests.OrderByDescending(m => m.Created)
            .Select(m => JsonSerializer.Deserialize<PublicCatalog.Preset>(m.ContentJson)?.Title)
            .FirstOrDefault(title => !string.IsNullOrWhiteSpace(title)) ?? "Neutrale OPS Perfect Modpack";
        SetToolModpack(modpackName);
        if (ChangeCanceled()) return;
        completedTransferSeen = false;
        pendingTransferCount = pendingTransferSeenCount = pendingTransferCompleted = pendingTransferCompletedSeenCount = pendingTransferTotal = 0;
        pendingTransferFinished = false;
        pendingExportNotice = false;
        pendingActionCommitted = false;
        readiness.Waiting("content", "Ziel wird vorbereitet", "OPS verifiziert zuerst Client und DCS.");
        // Setting the time an hour ahead keeps StartCleanQueued's session Blocked, because that
        // session needs a default value or a time not after its queue time. ChangeCanceled resets
        // it to default.
        selectionChangedAt = DateTimeOffset.UtcNow.AddHours(1);
        var (_, _, policyChanged) = await UpdatePolicy(() => contentPolicy.SetActive(resolved.Manifest.Id, activate));
        if (ChangeCanceled()) return;
        pendingTransferAction = activate ? "activating " + resolved.Manifest.Id : "deactivating " + resolved.Manifest.Id;
        syncError = "";
        // lastCheck is emptied when the policy actually changed or when the resolution disabled an
        // official package.
        if (policyChanged) lastCheck = "";
        if (resolved.DisabledOfficialId is not null) lastCheck = "";
        readiness.Invalidate();
        SetSyncState("Waiting");
        RefreshAccountPresentation();
        // Every activation requests a maintenance run. A deactivation does so only when the
        // resolution disabled this same id, ignoring case.
        if (activate || resolved.DisabledOfficialId?.Equals(id, StringComparison.OrdinalIgnoreCase) == true)
            contentMaintenance?.RequestRun();
        return;
        // Returns true once the window waits to close, and resets selectionChangedAt then, so the
        // hour-long hold does not outlast a canceled change.
        bool ChangeCanceled()
        {
            if (!waitingToClose) return false;
            selectionChangedAt = default;
            return true;
        }
    }

    /// <summary>
    /// Install button handler. Without an OfficialItem Tag it only refreshes availability, and
    /// under a server content block it marks the package change instead of installing. Otherwise
    /// both install controls are disabled before the activation awaits.
    /// </summary>
    async void InstallOfficial(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: OfficialItem package }) { SyncAvailable(); return; }
        if (synchronization.ServerContentBlockReason is not null)
        {
            MarkPackageChange([package.Id], true);
            SyncAvailable();
            return;
        }
        diagnostics?.Record("package:install_requested", new { id = package.Id }, "IDENTITY");
        InstallButton.IsEnabled = OfficialDownloadBox.IsEnabled = false;
        await SetOfficialActivation(package.Id, true);
    }
    /// <summary>
    /// restore chooses the heading and the mods delta text; the pending state set by makePending is
    /// otherwise the same in both directions.
    /// </summary>
    async Task StartCleanQueued(bool restore)
    {
        // now is captured once, so startState compares the selection hold with the time of
        // queueing, not the time of evaluation.
        var now = DateTimeOffset.UtcNow;
        // Observing requires a waiting policy change, no hold after now, no running content
        // operation, a ready public cache when public content is expected, and any required
        // recovery already running. Example: a selection made ten minutes before queueing has a
        // hold fifty minutes after now, so the session is Blocked.
        ContentSession startState() => syncState == "Waiting" && policyChange && (selectionChangedAt == default || selectionChangedAt <= now) &&
            !contentOperationActive && (!expectingPublicContent || PublicCacheReady()) && (!contentRecoveryRequired || contentRecoveryRunning)
            ? ContentSession.Observing
            : ContentSession.Blocked;
        await StartUserContentOperation(applyPolicy: () => contentPolicy.Save(dataRoot), session: startState, makePending: () =>
        {
            previousCleanRestore = null;
            withdrawingContent = true;
            preserveIntegrityWithdrawalDisplay = true;
            integrityWithdrawalSent = false;
            saved = false;
            installationMessageDone = false;
            integrityProgressHeading = restore ? "Mods werden wiederhergestellt" : "Mods werden deaktiviert";
            BeginContentProgress();
            completedTransferSeen = false;
            pendingTransferCount = pendingTransferSeenCount = pendingTransferCompleted = pendingTransferCompletedSeenCount = pendingTransferTotal = 0;
            // Withdrawals are rebuilt from lastRuntimePackages after the counters are zeroed, so
            // the transfer progress starts from the packages that were running.
            ResetPendingWithdrawals(lastRuntimePackages);
            pendingTransferFinished = false;
            pendingExportNotice = true;
            pendingActionCommitted = false;
            pendingTransferAction = "Modseigene Inhalte werden ohne Raw-3P-Verlust neu bewertet.";
            restartGeneration++;
            explicitContentRetry = true;
            syncError = "";
            contentChangeRequired = false;
            saving = true;
            readiness.Waiting("content", "Modseigene Inhalte werden bewertet", "Raw-digest history ist die einzige Löschquelle.");
            PresentTransferProgress();
            mods.ShowDelta(restore ? "Raw-3P-Mods wieder einblenden." : "Raw-3P-Inhalte bleiben in den Originalpfaden.");
            lastAction = syncState;
        });
    }
}
