/*
 * Lets the user switch mods on or off, tracks the DCS session the game reports so its paths can
 * later be mapped into the content policy, and runs local diagnostics. ChangeModSelectionCore
 * turns one request into a whole mod selection, saves it and starts a content synchronization.
 * Timer ticks call ObserveDcsSession, which only records a newly seen selection as eligible in
 * dcs-session.json. ApplyObservedDcsSession later maps that selection into the policy, but only
 * when no other work is busy. InitializeDiagnostics makes SaveDiagnostic the trace sink,
 * RefreshDiagnosticContext builds the context each record copies under diagnosticGate, and
 * CloseDiagnostics removes the sink.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WinForms = System.Windows.Forms;
using Convert = System.Convert;
using System.Net.Http;
using GALREDOR.Protocol;
using GALREDOR.Infrastructure;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// When activate is true, id should end up selected; otherwise it should end up off. Mods that
    /// share the chosen package's pack key switch together, and deactivation also takes along the
    /// mods that depend on them.
    /// </summary>
    async Task ChangeModSelectionCore(string id, bool activate)
    {
        // Returning here leaves identityBusy unset, so the finally block below is not needed.
        if (!CanManageContent || !await LoadActionPlan()) return;
        var plan = displayedContentPlan!;
        // The flag is set just before the try so the finally block always clears it and refreshes
        // the account view.
        identityBusy = true; RefreshAccountPresentation();
        try
        {
            var packages = plan.Packages.ActivationOrder.Select(p => plan.Packages.ReadManifest(p.Id)).ToArray();
            var selected = DefaultSelection(packages);
            // If the current membership already equals activate, the request changes nothing, but
            // durableHandled is still set.
            if (selected.Contains(id, StringComparer.OrdinalIgnoreCase) == activate)
            {
                durableHandled = true; return;
            }
            var chosen = plan.Packages.ReadManifest(id);
            // All Mod manifests whose ContentPackRules.Key equals the chosen package's key, so
            // members of one pack are added or removed as a unit.
            var pack = packages.Where(m => m.Type == "Mod" && ContentPackRules.Key(m) == ContentPackRules.Key(chosen)).Select(m => m.Id).ToArray();
            // The activation closure of the current selection plus every livery in activation
            // order, so ForDeactivation also sees packages that sit on top of the selected mods.
            var dependents = plan.Packages.ForActivation(selected.Concat(plan.Packages.ActivationOrder.Where(p => p.Type == "Livery").Select(p => p.Id))).Select(p => p.Id).ToArray();
            // When activating, the selection becomes the ForActivation closure of the current
            // selection plus the pack, keeping only Mod entries.
            if (selected.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                // Only mods are kept, because liveries are not part of the saved mod selection.
                var records = plan.Packages.ForDeactivation(dependents, pack).Where(p => p.Type == "Mod").ToArray();
                // Confirmation is asked only when more than the pack itself would be turned off.
                if (records.Any(p => !pack.Contains(p.Id)))
                {
                    // At most ten names are listed. For example, 13 records show ten names and "…
                    // und 3 weitere."
                    var message = "Diese Mods werden gemeinsam deaktiviert, weil sie voneinander abhängen:\n\n" + string.Join("\n", records.Take(10).Select(p => plan.Packages.ReadManifest(p.Id).Name)) +
                        (records.Length > 10 ? "\n… und " + (records.Length - 10) + " weitere." : "") + "\n\nEigene Originaldateien werden wiederhergestellt.";
                    // When confirmManagement is set it replaces the message box. Declining returns
                    // without saving anything.
                    if (!(confirmManagement != null ? confirmManagement(message) : MessageBox.Show(message, "Mods deaktivieren", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)) { durableHandled = true; return; }
                }
                requestedModSelection = selected.Except(records.Select(p => p.Id), StringComparer.OrdinalIgnoreCase).ToArray();
            }
            else requestedModSelection = plan.Packages.ForActivation(selected.Concat(pack)).Where(p => p.Type == "Mod").Select(p => p.Id).ToArray();
            // The selection is saved before synchronization, so it persists even if
            // synchronization fails.
            SaveSelection(packages, requestedModSelection);
            durableHandled = true;
            // Passes the ids that changed in either direction, plus whether id is now active.
            MarkPackageChange(selected.Except(requestedModSelection).Concat(requestedModSelection.Except(selected)).ToArray(), requestedModSelection.Contains(id));
            explicitContentRetry = true;
            // Linked to closing so that closing the window cancels the sync. The finally block
            // disposes it and clears the field.
            synchronizationCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            await SynchronizeContentCore(synchronizationCancellation.Token);
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is System.ComponentModel.Win32Exception)
        {
            // Only identity failures and Win32 errors are handled here. Other exceptions propagate
            // after the finally block.
            WorkFailed("content", ex); RecordFailure("mod-selection-failed", ex);
        }
        finally { synchronizationCancellation?.Dispose(); synchronizationCancellation = null; requestedModSelection = null; explicitContentRetry = false; identityBusy = false; RefreshAccountPresentation(); }
    }

    /// <summary>
    /// Each call creates a new store over the content-preferences folder, which holds
    /// dcs-session.json.
    /// </summary>
    ProtectedLocalState DcsSessionState() { return new ProtectedLocalState(Path.Combine(dataRoot, "content-preferences")); }

    /// <summary>
    /// These four properties come in inverse pairs. With zero or one path the picker is shown, and
    /// from two paths on the path list is shown instead.
    /// </summary>
    public Visibility MultipleInstallationPaths { get { return ActiveInstallationPaths.Count > 1 ? Visibility.Visible : Visibility.Collapsed; } }

    public Visibility MultipleProfilePaths { get { return ActiveProfilePaths.Count > 1 ? Visibility.Visible : Visibility.Collapsed; } }

    public Visibility InstallationPickerVisibility { get { return ActiveInstallationPaths.Count <= 1 ? Visibility.Visible : Visibility.Collapsed; } }

    public Visibility ProfilePickerVisibility { get { return ActiveProfilePaths.Count <= 1 ? Visibility.Visible : Visibility.Collapsed; } }

    /// <summary>
    /// Restores the saved tracking only when its schema is 1. Read errors other than
    /// OutOfMemoryException are ignored, and the timer still starts.
    /// </summary>
    async void InitializeDcsSessions(object sender, RoutedEventArgs e)
    {
        try
        {
            var state = DcsSessionState().Read<DcsSessionTracking>("dcs-session.json");
            if (state != null && state.Schema == 1) observedDcsSession = state;
            RefreshActivePaths();
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException)) { }
        // The session is then observed every interval of dcsSessionTimer.
        dcsSessionTimer.Tick += DcsSessionTick;
        dcsSessionTimer.Start();
        // Runs one observation at once instead of waiting for the first tick.
        await ObserveDcsSession();
    }

    /// <summary>
    /// Overlapping ticks are turned away by the dcsSessionSearching guard in ObserveDcsSession.
    /// </summary>
    async void DcsSessionTick(object sender, EventArgs e) { await ObserveDcsSession(); }

    /// <summary>
    /// Also raises DiagnosticStatusVisibility, which is derived from this value.
    /// </summary>
    public string DiagnosticStatus { get { return diagnosticStatus; } private set { diagnosticStatus = value; Changed("DiagnosticStatus"); Changed("DiagnosticStatusVisibility"); } }

    public Visibility DiagnosticStatusVisibility { get { return string.IsNullOrEmpty(DiagnosticStatus) ? Visibility.Collapsed : Visibility.Visible; } }

    void InitializeDiagnostics(object sender, RoutedEventArgs e)
    {
        // Unsubscribes itself so the setup runs only on the first Loaded.
        Loaded -= InitializeDiagnostics;
        InitializePerformanceRecording();
        // Any failure except OutOfMemoryException skips the remaining steps and only sets a
        // status. If it happens before the sink is assigned, no trace records are saved.
        try
        {
            diagnosticJournal = LocalDiagnostics.Open(Path.Combine(dataRoot, "logs"));
            diagnosticJournal.Snapshot();
            LocalDiagnostics.PurgeLegacy(Path.Combine(dataRoot, "logs"), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            RefreshDiagnosticContext();
            // Assigned after the context is built, so the first record already carries it.
            DiagnosticTrace.Sink = SaveDiagnostic;
            DiagnosticTrace.Write(DiagnosticWorkflow.General, DiagnosticAction.Start);
            diagnosticRetentionTimer.Tick += delegate { MaintainDiagnostics(); }; diagnosticRetentionTimer.Start();
        }
        catch (Exception ex) when (!(ex is OutOfMemoryException)) { DiagnosticStatus = "Lokale Diagnosen konnten nicht sicher geöffnet werden. Vorhandene Dateien bleiben erhalten."; }
    }
    /// <summary>
    /// Runs under diagnosticGate. The encode and decode round trip gives each record its own copy
    /// of the context, so trimming never alters the shared one.
    /// </summary>
    void SaveDiagnostic(DiagnosticRecord record)
    {
        lock (diagnosticGate)
        {
            record.Context = Wire.Decode<DiagnosticContext>(Wire.Encode(diagnosticContext));
            // Removes content versions from the end until the encoded record fits in 16 KiB or
            // none are left. For example, if dropping three entries is enough,
            // OmittedContentVersions grows by three beyond the value set during refresh.
            while (Wire.Encode(record).Length > 16 * 1024 && record.Context.ContentVersions.Count > 0)
            {
                record.Context.ContentVersions.RemoveAt(record.Context.ContentVersions.Count - 1);
                record.Context.OmittedContentVersions++;
            }
            diagnosticJournal?.Append(record, diagnosticOwner);
            // General and any other unmapped workflow become Unknown, and those records are not
            // written to the journey.
            var work = record.Workflow == DiagnosticWorkflow.Updates ? JourneyWork.Updates : record.Workflow == DiagnosticWorkflow.Synchronization ? JourneyWork.Synchronization : record.Workflow == DiagnosticWorkflow.IntegrationCheck ? JourneyWork.IntegrationCheck : record.Workflow == DiagnosticWorkflow.Application ? JourneyWork.Application : JourneyWork.Unknown;
            var phase = record.Action == DiagnosticAction.Start ? JourneyKind.Start : record.Action == DiagnosticAction.Success ? JourneyKind.Success : record.Action == DiagnosticAction.Failure ? JourneyKind.Failure : record.Action == DiagnosticAction.Cancel ? JourneyKind.Cancel : JourneyKind.Progress;
            // Only the five listed actions reach the journey, keyed as workflow, a pipe, then
            // operation id.
            if (work != JourneyWork.Unknown && (record.Action == DiagnosticAction.Start || record.Action == DiagnosticAction.Success || record.Action == DiagnosticAction.Failure || record.Action == DiagnosticAction.Cancel || record.Action == DiagnosticAction.Progress)) DiagnosticJourney.Write(work, phase, record.Workflow + "|" + record.OperationId);
        }
    }
    /// <summary>
    /// Called by the retention timer. A failure only sets a status and leaves the timer running.
    /// </summary>
    void MaintainDiagnostics()
    {
        try { diagnosticJournal?.Snapshot(); LocalDiagnostics.PurgeLegacy(Path.Combine(dataRoot, "logs"), DateTimeOffset.UtcNow.ToUnixTimeSeconds()); }
        catch (Exception ex) when (!(ex is OutOfMemoryException)) { DiagnosticStatus = "Diagnosewartung konnte nicht abgeschlossen werden. Nicht eindeutig zuordenbare Dateien bleiben erhalten."; }
    }
    /// <summary>
    /// Hashes the issuer, subject and device id joined by newlines. Without a lease the owner is an
    /// empty string.
    /// </summary>
    static string DiagnosticOwner(DeviceLease? lease) { return lease == null ? "" : Wire.Hash(Encoding.UTF8.GetBytes(lease.Issuer + "\n" + lease.Subject + "\n" + lease.DeviceId)); }
    /// <summary>
    /// Builds a fresh context and swaps it in under the lock, so SaveDiagnostic never sees a
    /// half-built context.
    /// </summary>
    void RefreshDiagnosticContext()
    {
        var context = new DiagnosticContext { OPSVersion = typeof(MainWindow).Assembly.GetName().Version!.ToString(), WindowsVersion = Environment.OSVersion.Version.ToString() };
        context.AuthenticationClock = identity?.AuthenticationClock;
        context.OfficialAccessRevoked = moduleConfiguration.OfficialAccessRevoked; context.OfficialAccessRemovalPending = moduleConfiguration.OfficialAccessRemovalPending;
        // Server report data is included only when the current upload owner is not empty and
        // matches the owner the reporter was created for.
        var uploadOwner = DiagnosticUploadOwner(); context.ServerReports = uploadOwner != "" && uploadOwner == diagnosticReporterOwner ? diagnosticReporter?.LastWindow : null;
        var status = Snapshot();
        context.SyncState = status.SyncState; context.Percent = status.DownloadPercent; context.RemainingBytes = status.RemainingBytes;
        // Capped at 32 entries. For example, 40 versions keep 32 and record 8 as omitted.
        context.ContentVersions = status.ContentVersions.Take(32).Select(c => new InstalledContent { Id = c.Id, Version = c.Version, Profile = c.Profile }).ToList();
        context.OmittedContentVersions = Math.Max(0, status.ContentVersions.Count - context.ContentVersions.Count);
        context.UpdateState = applicationHandoff ? "Applying" : preparedApplicationRoot != null ? "Prepared" : "Idle";
        context.CatalogRevision = displayedContentPlan?.Revision;
        context.ManifestHash = displayedContentPlan?.SnapshotHash ?? "";
        // Created lazily on the first refresh and reused after that.
        profileNames ??= new ProfilePseudonyms(new ProtectedLocalState(Path.Combine(dataRoot, "telemetry")));
        var managed = ManagedTargets();
        // Removes duplicate paths without regard to case. The first entry wins, so a candidate
        // comes before the same path from the managed targets.
        var profileTargets = Candidates.Concat(managed).GroupBy(c => c.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        context.Profiles = profileTargets.Take(32).Select(t => new DiagnosticProfile { Id = profileNames.ForPath(t.Path), Kind = t.Kind.ToString(), Managed = managed.Any(m => m.Path.Equals(t.Path, StringComparison.OrdinalIgnoreCase)) }).ToList();
        // DiagnosticRules.Context processes the context before it is published.
        context.OmittedProfiles = Math.Max(0, profileTargets.Count - context.Profiles.Count); DiagnosticRules.Context(context);
        lock (diagnosticGate) { diagnosticContext = context; diagnosticOwner = DiagnosticUploadOwner(); }
    }
    /// <summary>
    /// Swallows every failure except OutOfMemoryException and only sets a status.
    /// </summary>
    async Task ReportDiagnostics() { try { await ReportDiagnosticsCore(); } catch (Exception ex) when (!(ex is OutOfMemoryException)) { DiagnosticStatus = "Diagnoseübertragung derzeit nicht möglich. Lokale Daten bleiben erhalten; OPS versucht es erneut."; } }
    void CloseDiagnostics()
    {
        try { StopPerformanceRecording(); } catch (Exception ex) when (!(ex is OutOfMemoryException)) { }
        diagnosticRetentionTimer.Stop();
        // Removes the sink only if it is still this window's SaveDiagnostic, writing a final
        // General success record first.
        if ((Delegate?)DiagnosticTrace.Sink == (Delegate)(Action<DiagnosticRecord>)SaveDiagnostic) { DiagnosticTrace.Write(DiagnosticWorkflow.General, DiagnosticAction.Success); DiagnosticTrace.Sink = null; }
        diagnosticApi?.Dispose(); diagnosticPackageApi?.Dispose();
    }

    async Task ObserveDcsSession()
    {
        // Skips the observation while another one is running or while the window is closing or
        // handing off.
        if (dcsSessionSearching || waitingToClose || closing.IsCancellationRequested || handoffPreparing || applicationHandoff) return;
        // If no application operation slot can be entered, the observation is skipped.
        using var operation = applicationOperations.TryEnter(); if (operation == null) return;
        dcsSessionSearching = true;
        try
        {
            var database = Path.Combine(dataRoot, "state", "ops.db");
            // Without the database, discovery gets an empty list of known targets.
            var known = File.Exists(database) ? ReadRegisteredTargets(database) : [];
            // Discovery runs off the UI thread.
            var current = await Task.Run(() => DcsSessionDiscovery.Inspect(known));
            // Checked again after the await, because closing may have started meanwhile.
            if (waitingToClose || closing.IsCancellationRequested) return;
            dcsSessionState = current.State;
            // A different selection id, or a return after it was marked ineligible, stores a fresh
            // eligible tracking and persists it. Mapping is left to ApplyObservedDcsSession.
            if (current.Selection != null && (observedDcsSession.Selection?.Id != current.Selection.Id || !observedDcsSession.Eligible))
            {
                observedDcsSession = new DcsSessionTracking { Selection = current.Selection, Eligible = true };
                DcsSessionState().Write("dcs-session.json", observedDcsSession);
                return;
            }
            // The game is running but reports no selection, so the stored selection loses its
            // eligibility.
            if (current.Selection == null && current.Running && observedDcsSession.Eligible)
            {
                observedDcsSession.Eligible = false;
                DcsSessionState().Write("dcs-session.json", observedDcsSession);
            }
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is System.ComponentModel.Win32Exception)
        { dcsSessionState = "ObservationFailed"; observedDcsSession.Eligible = false; RecordFailure("dcs-session-discovery-failed", ex); }
        finally { dcsSessionSearching = false; }
    }

    /// <summary>
    /// Rebuilds both lists from the policy's targets, sorted by kind, then raises all four
    /// visibility properties.
    /// </summary>
    void RefreshActivePaths()
    {
        ActiveInstallationPaths.Clear(); ActiveProfilePaths.Clear();
        foreach (var target in contentPolicy.Targets(ManagedTargets()))
            (target.Kind == DcsPathKind.Installation ? ActiveInstallationPaths : ActiveProfilePaths).Add(target.Path);
        Changed("MultipleInstallationPaths"); Changed("MultipleProfilePaths"); Changed("InstallationPickerVisibility"); Changed("ProfilePickerVisibility");
    }

    /// <summary>
    /// Returns true only when the observed selection was written into the policy and the path
    /// mapping was saved.
    /// </summary>
    bool ApplyObservedDcsSession()
    {
        var selection = observedDcsSession.Eligible ? observedDcsSession.Selection : null;
        // An id equal to LastDcsSession has already been applied.
        if (selection == null || selection.Id == contentPolicy.LastDcsSession) return false;
        if (dcsSessionSearching || searching || identityBusy || backgroundWorkBusy || userOperationPending ||
            durableProcessing || durableAdmissions != 0 || modeSwitchBusy || handoffPreparing || applicationHandoff ||
            waitingToClose || closing.IsCancellationRequested || contentRecoveryBlocked ||
            !policyUsable || !ModmanagementEnabled || contentPolicy.PauseInstallation || contentPolicy.PauseSavedGames) return false;
        try
        {
            // Each check below defers the mapping while a target change, a queued synchronization,
            // or a package that is neither Active nor Inactive is still pending.
            if (pathsSaveRequested && HasPendingTargetChange()) return false;
            if (synchronization?.InspectQueue().Pending != null) return false;
            if (LocalContent().List().Any(p => p.TargetChange != null || (p.Phase != "Active" && p.Phase != "Inactive"))) return false;
            selection.Validate();
            var proposed = selection.Targets();
            var database = Path.Combine(dataRoot, "state", "ops.db");
            var all = File.Exists(database) ? ReadRegisteredTargets(database) : [];
            var enabled = ManagedTargets();
            // A proposed path that is registered in the database but not enabled with the same
            // kind blocks the mapping.
            if (proposed.Any(t => all.Any(a => a.Path.Equals(t.Path, StringComparison.OrdinalIgnoreCase)) && !enabled.Any(a => a.Kind == t.Kind && a.Path.Equals(t.Path, StringComparison.OrdinalIgnoreCase)))) { dcsSessionState = "DisabledTarget"; return false; }
            // Works on a deep copy, so contentPolicy stays unchanged if the save is refused.
            var updatedPolicy = Wire.Decode<ClientContentPolicy>(Wire.Encode(contentPolicy));
            updatedPolicy.ObserveDcsSession(selection);
            if (!SavePathMapping(proposed, updatedPolicy)) return false;
            // Applies an empty discovery result after the mapping has been saved.
            ApplyDiscovery(new DiscoveryResult());
            dcsSessionState = "Mapped";
            return true;
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is InvalidOperationException || ex is Microsoft.Data.Sqlite.SqliteException)
        { dcsSessionState = "MappingDeferred"; RecordFailure("dcs-session-mapping-failed", ex); return false; }
    }
}
