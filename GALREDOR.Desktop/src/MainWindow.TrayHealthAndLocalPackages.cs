/*
 * Keeps the notification-area icon alive and handles personal content packages. A periodic check
 * probes the shell for the icon, tries to re-add it twice, and on the third consecutive failure
 * shows the window minimized in the taskbar and disposes the icon. Imports from the picker or a
 * drop are queued as durable "Import" work and run by ImportLocalCore; ChangeLocalCore requests
 * activation changes, and ResumeLocalContentCore resumes pending work. These share the
 * identityBusy flag, an applicationOperations lease and durableHandled, and each ends by
 * rebuilding LocalPackages. The rest derives bound update properties from readiness work and the
 * offered update.
 */
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Microsoft.Win32;
using IOPath = System.IO.Path;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
namespace GALREDOR.Desktop;
public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Returns null when there is no icon, when its identifier or window cannot be read, or on any
    /// error other than OutOfMemoryException; otherwise returns the integer from trayProbeOverride
    /// or Shell_NotifyIconGetRect. A probe is logged only when record is true or the result differs
    /// from lastTrayProbe, so repeated identical results stay out of the log.
    /// </summary>
    private int? ProbeTrayShell(bool record = false)
    {
        if (trayIcon == null) return null;
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        try
        {
            Type type = trayIcon.GetType();
            // The icon's id and owning window are read from non-public instance fields, trying the
            // underscored name first and then the plain one.
            object? id = (type.GetField("_id", flags) ?? type.GetField("id", flags))?.GetValue(trayIcon);
            object? windowValue = (type.GetField("_window", flags) ?? type.GetField("window", flags))?.GetValue(trayIcon);
            // A missing field logs a probe without a result and yields null, which CheckTrayHealth
            // counts as healthy.
            if (id == null || windowValue is not Forms.NativeWindow window)
            {
                LifecycleDiagnostics.Write(LifecycleEvent.TrayProbe, LifecycleReason.None);
                return null;
            }
            // Size must carry the struct size so the shell accepts the identifier; Window and Id
            // together select the icon.
            NotifyIdentifier identifier = new()
            {
                Size = (uint)Marshal.SizeOf(typeof(NotifyIdentifier)),
                Window = window.Handle,
                Id = Convert.ToUInt32(id)
            };
            int? result = trayProbeOverride != null
                ? trayProbeOverride()
                : Shell_NotifyIconGetRect(ref identifier, out _);
            if (record || result != lastTrayProbe)
                LifecycleDiagnostics.Write(LifecycleEvent.TrayProbe, LifecycleReason.None, null, result, null, null, null, trayIcon.Visible);
            lastTrayProbe = result;
            return result;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            LifecycleDiagnostics.Write(LifecycleEvent.TrayProbe, LifecycleReason.None, null, null, exception);
            return null;
        }
    }

    /// <summary>
    /// A null or non-negative probe resets the counter. Negative probes count up: 1 and 2 each
    /// toggle Visible to re-add the icon, and 3 gives up on the tray.
    /// </summary>
    private void CheckTrayHealth()
    {
        // With no icon or during shutdown the timer stops, so no later ticks probe.
        if (trayIcon == null || closing.IsCancellationRequested)
        {
            trayHealthTimer.Stop();
            return;
        }
        int? state = ProbeTrayShell();
        if (state is null or >= 0)
        {
            trayMissingProbes = 0;
            return;
        }
        if (++trayMissingProbes <= 2)
        {
            try
            {
                // Turning Visible off and on asks the shell to add the icon again; failures are
                // logged and the next tick probes again.
                trayIcon.Visible = false;
                trayIcon.Visible = true;
            }
            catch (Exception exception) when (AutostartFailure(exception) || exception is System.ComponentModel.Win32Exception or ArgumentException)
            {
                LifecycleDiagnostics.Write(LifecycleEvent.TrayRecovery, LifecycleReason.None, null, null, exception);
            }
            return;
        }
        LifecycleDiagnostics.Write(LifecycleEvent.TrayRecovery, LifecycleReason.None, null, state);
        // restoringFromTray is true only while the window is being shown and is reset in finally
        // even if Show throws.
        restoringFromTray = true;
        try
        {
            // The window is shown without taking focus and minimized into the taskbar, so the app
            // stays reachable once the tray icon is disposed.
            ShowActivated = false;
            ShowInTaskbar = true;
            Show();
            WindowState = WindowState.Minimized;
            DisposeTrayIcon();
        }
        finally { restoringFromTray = false; }
    }
    /// <summary>
    /// Kinds are matched as exact strings; a row of any other kind appears in none of these lists.
    /// </summary>
    public IEnumerable<LocalPackageRow> LocalMods => LocalPackages.Where(p => p.Kind == "Mod");
    public IEnumerable<LocalPackageRow> LocalLiveries => LocalPackages.Where(p => p.Kind == "Livery");
    public IEnumerable<LocalPackageRow> LocalMissions => LocalPackages.Where(p => p.Kind == "Mission");
    /// <summary>
    /// Combines official ModPacks with local mods; NoOfficialMissions looks only at official packs.
    /// </summary>
    public bool NoModPackages => ModPacks.Count == 0 && !LocalMods.Any();
    public bool NoOfficialMissions => MissionPacks.Count == 0;
    public bool NoLiveryPackages => LiveryPacks.Count == 0 && !LocalLiveries.Any();
    /// <summary>
    /// Each call builds a new manager. CanApply blocks a record if any source targets a paused
    /// target, and in clean mode also blocks installation packages whose phase is Activate or
    /// Active.
    /// </summary>
    private LocalContentManager LocalContent() => new(dataRoot, new DeferredContentGuard(CreateContentGuard))
    {
        SelectTargets = targets => contentPolicy.Targets(targets),
        CanApply = record => !record.Sources.Any(p => contentPolicy.Paused(p.Manifest.Target)) &&
            (!contentPolicy.CleanMode || !IsInstallationPackage(record) || (record.Phase != "Activate" && record.Phase != "Active"))
    };

    /// <summary>
    /// Throws without a server configuration. With no accepted queue only the displayed manifests
    /// are returned; otherwise the verified plan's manifests in activation order come first,
    /// followed by the displayed ones.
    /// </summary>
    private ContentManifest[] OfficialLocalTargets()
    {
        if (configuration == null) throw new IOException("Serverkonfiguration fehlt.");
        var queue = new ContentSynchronization(IOPath.Combine(dataRoot, "content-state"), IOPath.Combine(dataRoot, "state", "ops.db"), configuration, () => CanManageContent, new DeferredContentGuard(CreateContentGuard)).InspectQueue();
        if (queue.Accepted == null) return displayedManifests.ToArray();
        var plan = VerifiedContentPlan.Verify(queue.Accepted, queue.Keys, 0, null);
        return plan.Packages.ActivationOrder.Select(p => plan.Packages.ReadManifest(p.Id)).Concat(displayedManifests).ToArray();
    }

    /// <summary>
    /// Does nothing when the local-content folder is missing, keeping the existing rows. Example: a
    /// record in phase "Activate" with no error becomes Active, offers "Deaktivieren", counts as
    /// Pending and reads "In Bearbeitung" plus a pause or flight suffix. A non-empty Error always
    /// shows "Wartet · " and the error.
    /// </summary>
    private void RefreshLocalPackages()
    {
        if (!Directory.Exists(IOPath.Combine(dataRoot, "local-content"))) return;
        var records = LocalContent().List();
        LocalPackages.Clear();
        foreach (var p in records)
            LocalPackages.Add(new LocalPackageRow { Id = p.Id, Name = p.Name, Kind = p.Kind,
                Active = p.Phase == "Active" || p.Phase == "Activate",
                Action = p.Phase == "Active" || p.Phase == "Activate" ? "Deaktivieren" : "Aktivieren",
                Pending = p.TargetChange != null || p.Error != "" || (p.Phase != "Active" && p.Phase != "Inactive"),
                State = p.Error != "" ? "Wartet · " + p.Error : p.Phase == "Active" ? "Aktiv"
                    : p.Phase == "Inactive" ? "Inaktiv" : "In Bearbeitung" +
                        (p.Sources.Any(s => contentPolicy.Paused(s.Manifest.Target)) ? " · Synchronisation pausiert"
                            : IsFlightRunning() ? " · Wartet auf DCS-Ende" : "") });
        // The filtered lists and flags are computed properties, so bindings see the rebuilt rows
        // only through these notifications.
        Changed("LocalMissions"); Changed("LocalMods"); Changed("LocalLiveries"); Changed("NoModPackages"); Changed("NoLiveryPackages");
    }

    /// <summary>
    /// With official content disabled, green, content- or management-sourced, and idle yellow views
    /// without a source collapse to a green ready view. A green view then turns yellow when any row
    /// is pending or the current lease subject has queued local work.
    /// </summary>
    private ReadinessView PresentLocalFeedback(ReadinessView current)
    {
        if (!OfficialContentEnabled && (current.Color == "Green" || current.Source is "content" or "management" || (current.Source.Length == 0 && !current.IsWorking && current.Color == "Yellow")))
            current = new ReadinessView { Color = "Green", Title = "Einsatzbereit", Detail = "Alle Inhalte sind aktuell." };
        if (!ModmanagementEnabled || current.Color != "Green") return current;
        // Without a lease the subject is null, no queued work matches, and only pending rows can
        // turn the view yellow.
        string? subject = identity?.CurrentLease(DateTimeOffset.UtcNow)?.Subject;
        if (!LocalPackages.Any(p => p.Pending) && !queuedWork.Any(w => subject != null && w.Subject == subject && IsLocalWork(w)))
            return current;
        return new ReadinessView { Color = "Yellow", Source = "local", Title = "Persönliches Paket wartet",
            Detail = "Ein persönlicher Auftrag ist noch nicht abgeschlossen. Bereits aktive Inhalte bleiben erhalten." };
    }

    /// <summary>
    /// The sender's Tag carries the package kind string used for both the permission check and the
    /// picker.
    /// </summary>
    private async void ImportLocal(object sender, RoutedEventArgs e)
    {
        string kind = (string)((FrameworkElement)sender).Tag;
        if (!CanEditKind(kind)) return;
        var paths = GALREDOR.Presentation.PackageSourcePicker.Show(this, kind);
        if (paths != null) await ChooseLocalImport(kind, paths);
    }

    /// <summary>
    /// Accepts only file drops of 1 to 200 paths; a single path the picker rejects for this kind
    /// rejects the whole drop.
    /// </summary>
    private static string[]? LocalDropPaths(IDataObject data, string kind)
    {
        if (!data.GetDataPresent(DataFormats.FileDrop) ||
            data.GetData(DataFormats.FileDrop) is not string[] paths ||
            paths.Length == 0 || paths.Length > 200) return null;
        return paths.All(p => GALREDOR.Presentation.PackageSourcePicker.Accepts(p, kind)) ? paths : null;
    }

    /// <summary>
    /// Copy is offered only when the kind is editable and the drop would be accepted; Handled keeps
    /// the default drag handling from overriding the effect.
    /// </summary>
    private void LocalDragOver(object sender, DragEventArgs e)
    {
        e.Effects = CanEditKind((string)((FrameworkElement)sender).Tag) &&
                LocalDropPaths(e.Data, (string)((FrameworkElement)sender).Tag) != null
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void LocalDrop(object sender, DragEventArgs e)
    {
        // Marked handled first, so even refused drops do not bubble further.
        e.Handled = true;
        if (!CanEditKind((string)((FrameworkElement)sender).Tag)) return;
        var paths = LocalDropPaths(e.Data, (string)((FrameworkElement)sender).Tag);
        if (paths == null) { Status = "Bitte Paketordner oder ZIP-Dateien ablegen."; return; }
        await ChooseLocalImport((string)((FrameworkElement)sender).Tag, paths);
    }

    /// <summary>
    /// Mods target the DCS installation and other kinds Saved Games. Each path is queued separately
    /// with Extra such as "Livery|SavedGames", and durable work is processed once after all are
    /// queued.
    /// </summary>
    private async Task ChooseLocalImport(string kind, string[] paths)
    {
        if (!CanEditKind(kind)) return;
        string mode = kind == "Mod" ? "DcsInstallation" : "SavedGames";
        foreach (string path in paths)
            await QueueChange("Import", path, false, kind + "|" + mode);
        await ProcessDurableWork();
    }

    /// <summary>
    /// Import is handed kind and mode from Extra. durableHandled is set as soon as the import
    /// returns, before Resume. During a flight Resume is skipped and the package stays pending.
    /// </summary>
    private async Task ImportLocalCore(UserWork work)
    {
        identityBusy = true; RefreshAccountPresentation();
        try
        {
            // Holding the lease keeps an app update from starting mid-import; if none is
            // available, the work stops with an IOException.
            using var lease = applicationOperations.TryEnter() ?? throw new IOException("App-Update wird vorbereitet.");
            var manager = LocalContent();
            var official = OfficialLocalTargets();
            string[] details = work.Extra.Split('|');
            Status = "Persönliches Paket wird lokal vorbereitet …";
            var imported = await Task.Run(() => manager.Import(work.Target, details[0], details[1], official, closing.Token, work.Id), closing.Token);
            durableHandled = true;
            if (!IsFlightRunning()) await Task.Run(() => manager.Resume(official), closing.Token);
            Status = LocalOperationStatus(manager, imported.Id);
        }
        catch (Exception exception) when (IsIdentityFailure(exception) || exception is System.ComponentModel.Win32Exception)
        {
            // The failure code depends only on whether Extra starts with "Mod|".
            RecordFailure(work.Extra.StartsWith("Mod|", StringComparison.Ordinal) ? "local-mod-import-failed" : "local-content-import-failed", exception);
            Status = "Persönliches Paket nicht abgeschlossen: " + exception.Message;
        }
        finally { identityBusy = false; RefreshLocalPackages(); RefreshAccountPresentation(); }
    }

    /// <summary>
    /// Both handlers share one path; the flag says whether the package is removed or toggled.
    /// </summary>
    private async void ToggleLocal(object sender, RoutedEventArgs e) => await ToggleLocalPackageAsync(sender, false);
    private async void RemoveLocal(object sender, RoutedEventArgs e) => await ToggleLocalPackageAsync(sender, true);

    /// <summary>
    /// Records the requested change and applies it immediately unless a flight is running.
    /// </summary>
    private async Task ChangeLocalCore(string id, bool active, bool remove)
    {
        identityBusy = true; RefreshAccountPresentation();
        try
        {
            using var operation = applicationOperations.TryEnter() ?? throw new IOException("App-Update wird vorbereitet.");
            var official = OfficialLocalTargets();
            var manager = LocalContent();
            // An unknown id counts as done for a removal, since the package is already gone, but a
            // toggle of an unknown id leaves the work unhandled.
            if (!manager.List().Any(p => p.Id == id)) { if (remove) durableHandled = true; return; }
            manager.Request(id, active, remove);
            durableHandled = true;
            if (!IsFlightRunning()) await Task.Run(() => manager.Resume(official), closing.Token);
            Status = LocalOperationStatus(manager, id);
        }
        catch (Exception exception) when (IsIdentityFailure(exception) || exception is System.ComponentModel.Win32Exception)
        {
            Status = "Änderung noch nicht abgeschlossen. Eigene Dateien bleiben erhalten. " + exception.Message;
        }
        finally { identityBusy = false; RefreshLocalPackages(); RefreshAccountPresentation(); }
    }

    /// <summary>
    /// Checked in order: missing record means removed, then Active, Inactive, paused sync, running
    /// flight, and otherwise a plain queued message.
    /// </summary>
    private string LocalOperationStatus(LocalContentManager manager, string id)
    {
        var record = manager.List().FirstOrDefault(p => p.Id == id);
        if (record == null) return "Persönliches Paket entfernt.";
        if (record.Phase == "Active") return "Persönliches Paket ist aktiv.";
        if (record.Phase == "Inactive") return "Persönliches Paket ist deaktiviert.";
        if (record.Sources.Any(p => contentPolicy.Paused(p.Manifest.Target))) return "Änderung vorgemerkt. Sie folgt, sobald du die Synchronisation fortsetzt.";
        return IsFlightRunning() ? "Änderung vorgemerkt. Sie folgt nach DCS-Ende." : "Änderung ist vorgemerkt.";
    }

    private Task ResumeLocalContent() => ResumeLocalContentCore(false);
    /// <summary>
    /// Skips when mod management is off, no local-content folder exists, a flight runs, content
    /// cannot be managed, or another operation holds identityBusy; background runs also yield to a
    /// pending user operation.
    /// </summary>
    private async Task ResumeLocalContentCore(bool background)
    {
        if (!ModmanagementEnabled || background && userOperationPending ||
            !Directory.Exists(IOPath.Combine(dataRoot, "local-content")) || IsFlightRunning() || !CanManageContent || identityBusy) return;
        identityBusy = true;
        // Background runs get their own linked token source so they can be cancelled without
        // cancelling the whole app.
        if (background) { backgroundWorkBusy = true; synchronizationCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token); }
        try
        {
            using var operation = applicationOperations.TryEnter() ?? throw new IOException("App-Update wird vorbereitet.");
            var official = OfficialLocalTargets();
            // A background cancellation while an automatic update is pending and the app is not
            // closing ends quietly without a status message.
            var token = background ? synchronizationCancellation!.Token : closing.Token;
            await Task.Run(() => LocalContent().Resume(official, token), token);
        }
        catch (OperationCanceledException) when (background && automaticUpdatePending && !closing.IsCancellationRequested) { return; }
        catch (Exception exception) when (IsIdentityFailure(exception) || exception is System.ComponentModel.Win32Exception)
        { Status = "Persönlicher Auftrag wartet: " + exception.Message; }
        finally
        {
            // The linked source is disposed and cleared so a later background run creates a fresh
            // one.
            if (background) { synchronizationCancellation?.Dispose(); synchronizationCancellation = null; backgroundWorkBusy = false; }
            identityBusy = false; RefreshLocalPackages(); RefreshAccountPresentation();
        }
    }
    /// <summary>
    /// Triggers network recovery for updates once per authorization revision. Switching to a
    /// different DeviceClient resets the remembered revision to -1, so the new client's first
    /// valid, renewed and Authorized revision triggers again.
    /// </summary>
    private void ResumeUpdateAfterAuthorization()
    {
        DeviceClient? deviceClient = identity;
        if (deviceClient == null) return;
        AuthorizationEvidence evidence = deviceClient.AuthorizationDiagnostics;
        if (!ReferenceEquals(updateAuthorizationIdentity, deviceClient)) { updateAuthorizationIdentity = deviceClient; updateAuthorizationRevision = -1; }
        if (!evidence.OnlineValid || !evidence.LastRenewalSucceeded || evidence.Outcome != "Authorized" || evidence.Revision == updateAuthorizationRevision) return;
        updateAuthorizationRevision = evidence.Revision;
        contentMaintenance?.RequestNetworkRecovery("updates");
        automaticUpdatePolling?.RequestNetworkRecovery("update-offer");
    }
    public string MaintenanceStatus
    {
        get => maintenanceStatus;
        // Setting the text also refreshes the account presentation.
        private set { maintenanceStatus = value; Changed(nameof(MaintenanceStatus)); RefreshAccountPresentation(); }
    }
    public string UpdateStatus
    {
        get => updateStatus;
        // Raises UpdateStatusVisibility too, since it is derived from this text, and refreshes
        // readiness.
        private set { updateStatus = value; Changed(nameof(UpdateStatus)); Changed(nameof(UpdateStatusVisibility)); RefreshReadiness(); }
    }
    public Visibility UpdateStatusVisibility => string.IsNullOrEmpty(UpdateStatus) ? Visibility.Collapsed : Visibility.Visible;
    public string InstalledVersion => "Installierte Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
    public string UpdateButtonLabel => "GALREDOR updaten";
    /// <summary>
    /// All three progress values come from the readiness work entry "update"; a null Progress shows
    /// an indeterminate bar with value 0.
    /// </summary>
    public Visibility UpdateProgressVisibility => readiness.ReadWork("update") == null ? Visibility.Collapsed : Visibility.Visible;
    public double UpdateProgress => readiness.ReadWork("update")?.Progress ?? 0;
    public bool UpdateIndeterminate => readiness.ReadWork("update")?.Progress == null;
    /// <summary>
    /// Falls back to check or request messages when no update work detail exists, or to an empty
    /// string.
    /// </summary>
    public string UpdateProgressDetail => GALREDOR.Infrastructure.CompactProgressText.Format(readiness.ReadWork("update")?.Detail ?? (updateChecking ? "Updateangebot wird geprüft …" : updateRequestPending ? "Updateprüfung angefordert …" : ""), true);
    /// <summary>
    /// Empty while checking or requesting, or when no queued work is of kind "Update".
    /// </summary>
    public string UpdateQueueStatus => updateChecking || updateRequestPending || !queuedWork.Any(w => w.Kind == "Update") ? "" : UserOperationStatus;
    /// <summary>
    /// Hidden while update feedback is shown and the Modmanagement section is open.
    /// </summary>
    public Visibility UpdateVisibility => accountAuthorized && offeredUpdate != null && (!updateFeedback || currentSection != "Modmanagement") ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Any category other than Required or Recommended is labeled optional.
    /// </summary>
    public string UpdateHeadline => offeredUpdate == null ? "" : "Version " + offeredUpdate.Version + " · " + (offeredUpdate.Category == "Required" ? "Erforderliches Update" : offeredUpdate.Category == "Recommended" ? "Empfohlenes Update" : "Optionales Update");
    /// <summary>
    /// A null changelog yields an empty string, and longer notes are cut to their first 2000
    /// characters.
    /// </summary>
    public string UpdateNotes => offeredUpdate == null ? "" : (offeredUpdate.Changelog ?? "")[..Math.Min(2000, (offeredUpdate.Changelog ?? "").Length)];
}
