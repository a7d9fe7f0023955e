/*
 * Reacts to server-pushed change flags, manages the window's startup mode and tray icon, and wires
 * background storage and support diagnostics. QueueServerChanges merges flags into
 * pendingServerChanges and starts ApplyServerChanges only when the previous drain loop has
 * completed; that loop renews the session, refreshes access, updates, content, passwords and
 * backups, and requeues on identity failures. InitializeWindowStartup picks the store, reads the
 * saved mode and subscribes the minimize handler that ShowForStartup and the tray code depend on.
 * MinimizeToTray, ShowForManualStart and DisposeTrayIcon share trayIcon, trayImage, the health
 * timer and the waitingToClose and exitWhenReady flags.
 */
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using Drawing = System.Drawing;
using Windows = System.Windows.Forms;

namespace GALREDOR.Desktop;

public partial class MainWindow
{
    void QueueServerChanges(ClientChanges changes)
    {
        // Flags are ORed in, so repeated notifications collapse into one pass; a running loop
        // picks up new bits on its next iteration instead of starting a second worker.
        pendingServerChanges |= changes;
        if (serverChangesWorker.IsCompleted) serverChangesWorker = ApplyServerChanges();
    }
    async Task ApplyServerChanges()
    {
        // Yielding first returns control to QueueServerChanges, so serverChangesWorker is assigned
        // the new task before any change is processed.
        await Task.Yield();
        while (pendingServerChanges != 0 && !closing.IsCancellationRequested && !signingOut)
        {
            // The flags are taken and cleared together, so bits queued during the awaits below
            // survive for the next iteration.
            ClientChanges changes = pendingServerChanges;
            pendingServerChanges = 0;
            var session = identity;
            // With no session the loop ends and the flags just taken are not restored.
            if (session is null) return;
            try
            {
                if ((changes & ClientChanges.Authorization) != 0)
                {
                    await session.RenewAsync(closing.Token);
                    // Turning an unsuccessful renewal into an exception hands it to the catch
                    // below, which requeues the flags when IsIdentityFailure accepts the error.
                    if (!session.LastRenewalSucceeded) throw new IOException("Authorization recheck pending");
                }
                // The awaits above can outlast a sign-out or an identity swap; continuing would
                // apply changes to a session that is no longer current.
                if (!ReferenceEquals(identity, session) || signingOut) break;
                if ((changes & (ClientChanges.Authorization | ClientChanges.Profile)) != 0)
                {
                    // Features are refreshed here only for a Profile change without Authorization,
                    // and only while CurrentLease returns a lease for the current time.
                    if ((changes & ClientChanges.Authorization) == 0 && session.CurrentLease(DateTimeOffset.UtcNow, true) is not null)
                        await session.RefreshFeaturesAsync(closing.Token);
                    ShowAccess();
                    if ((changes & ClientChanges.Authorization) != 0) await CheckAdministration();
                }
                if ((changes & ClientChanges.AdministrationData) != 0)
                {
                    automaticUpdatePolling?.RequestRun();
                    contentMaintenance?.RequestRun("updates");
                    // When other background work is already busy, the polling tick is awaited
                    // directly instead of only being requested.
                    if (backgroundWorkBusy && automaticUpdatePolling is not null) await automaticUpdatePolling.TickAsync(closing.Token);
                }
                if ((changes & ClientChanges.LessonContent) != 0)
                {
                    // Resetting to DateTime.MinValue makes the next flight preparation due
                    // immediately.
                    nextFlightPreparation = DateTime.MinValue;
                    contentMaintenance?.RequestRun("content");
                }
                if ((changes & ClientChanges.PasswordCredential) != 0)
                {
                    // DateTimeOffset.MinValue marks password sync as due; the direct update runs
                    // only when no password work is in flight and BackupAllowed returns true.
                    passwordNextSync = DateTimeOffset.MinValue;
                    if (!passwordBusy && BackupAllowed()) await UpdatePasswords();
                }
                if ((changes & ClientChanges.LessonReport) != 0)
                {
                    backupPushPending = true;
                    // Clearing the last attempt time lets the immediate BackupTick call push the
                    // reports without waiting for its interval.
                    backupAttempt = DateTimeOffset.MinValue;
                    BackupTick(null, EventArgs.Empty);
                }
                if (administration is not null)
                {
                    administration.PushConnected = serverEventsConnected;
                    await administration.NotifyServerChanges(changes);
                }
                // Maintenance runs inline only when neither background nor identity work is busy.
                if ((changes & (ClientChanges.AdministrationData | ClientChanges.LessonContent)) != 0 && !backgroundWorkBusy && !identityBusy) await RunMaintenance();
            }
            catch (Exception error) when (IsIdentityFailure(error))
            {
                if (closing.IsCancellationRequested) return;
                // The failed flags are merged back with any that arrived meanwhile, and the loop
                // retries after five seconds unless closing cancels the delay.
                pendingServerChanges |= changes;
                RecordFailure("server-change-refresh-failed", error);
                try { await Task.Delay(TimeSpan.FromSeconds(5), closing.Token); }
                catch (OperationCanceledException) when (closing.IsCancellationRequested) { break; }
            }
        }
    }
    /// <summary>
    /// Bound status text for the startup and tray options; the setter raises the change
    /// notification so the UI updates.
    /// </summary>
    public string WindowStartupStatus
    {
        get => windowStartupStatus;
        private set
        {
            windowStartupStatus = value;
            Changed(nameof(WindowStartupStatus));
        }
    }
    void InitializeWindowStartup(IWindowStartupStore store)
    {
        DirectoryInfo app = new(AppDomain.CurrentDomain.BaseDirectory);
        // Without an injected store, a registry store is used only when the base directory is
        // named app and a sibling bootstrap folder holds the bootstrap executable; otherwise the
        // option stays disabled.
        windowStartupStore = store ?? (app.Name == "app" && File.Exists(Path.Combine(app.Parent!.FullName, "bootstrap", "CYVATO_Bootstrap.exe")) ? new RegistryWindowStartupStore(app.Parent!.FullName) : null);
        StartupModeOption.IsEnabled = windowStartupStore is not null;
        if (windowStartupStore is not null)
            try
            {
                windowStartupMode = windowStartupStore.Read();
                // An undefined stored value is raised as an IOException so it takes the same
                // fallback path as a failed read when AutostartFailure accepts it.
                if (!Enum.IsDefined(windowStartupMode)) throw new IOException("Unrecognized window startup mode");
            }
            catch (Exception error) when (AutostartFailure(error))
            {
                windowStartupMode = WindowStartupMode.Normal;
                StartupModeOption.IsEnabled = false;
                WindowStartupStatus = "Startverhalten konnte nicht gelesen werden.";
                RecordFailure("window-startup-read-failed", error);
            }
        // windowStartupReady is set only after the radios are selected, so Checked events raised
        // while selecting them return early in ChangeWindowStartup instead of writing back.
        SelectStartupRadio();
        windowStartupReady = true;
        StateChanged += WindowStartupStateChanged;
        Closed += (_, _) => DisposeTrayIcon();
    }
    /// <summary>
    /// Checks exactly one radio button, the one matching windowStartupMode.
    /// </summary>
    void SelectStartupRadio()
    {
        StartupNormal.IsChecked = windowStartupMode == WindowStartupMode.Normal;
        StartupMinimized.IsChecked = windowStartupMode == WindowStartupMode.Minimized;
        StartupTray.IsChecked = windowStartupMode == WindowStartupMode.Tray;
    }
    void ChangeWindowStartup(object sender, RoutedEventArgs e)
    {
        if (!windowStartupReady || !StartupModeOption.IsEnabled || windowStartupStore is null) return;
        // Each radio button's Tag holds the numeric enum value as a string, which is parsed and
        // cast here.
        WindowStartupMode next = (WindowStartupMode)int.Parse((string)((System.Windows.Controls.RadioButton)sender).Tag);
        if (!Enum.IsDefined(next)) return;
        try
        {
            // The store is written before the field changes, so a failed write leaves
            // windowStartupMode at the last saved value.
            windowStartupStore.Write(next);
            windowStartupMode = next;
            WindowStartupStatus = "";
        }
        catch (Exception error) when (AutostartFailure(error))
        {
            RecordFailure("window-startup-write-failed", error);
            WindowStartupStatus = "Startverhalten konnte nicht gespeichert werden. Bitte erneut versuchen.";
            // Clearing the ready flag while the radios are reset keeps their Checked events from
            // triggering another write.
            windowStartupReady = false;
            SelectStartupRadio();
            windowStartupReady = true;
        }
    }
    public void ShowForStartup(bool automaticStart = false)
    {
        LifecycleDiagnostics.Write(LifecycleEvent.RestoreRequested, LifecycleReason.WindowStartupMode, null, (int)windowStartupMode);
        InitializeStartupUpdateCheck(automaticStart);
        // Any non-normal mode, or a pending exit, starts the window minimized and without taking
        // focus.
        if (exitWhenReady || windowStartupMode != WindowStartupMode.Normal)
        {
            ShowActivated = false;
            WindowState = WindowState.Minimized;
        }
        // Tray mode and pending exits hide the window only after Loaded, once it has been shown.
        if (exitWhenReady || windowStartupMode == WindowStartupMode.Tray) Loaded += HideAfterStartup;
        Show();
    }
    void HideAfterStartup(object sender, RoutedEventArgs e)
    {
        // The handler removes itself so it runs once per startup.
        Loaded -= HideAfterStartup;
        MinimizeToTray();
    }
    void WindowStartupStateChanged(object sender, EventArgs e)
    {
        // restoringFromTray keeps the restore in ShowForManualStart from being sent straight back
        // to the tray.
        if (!waitingToClose && !restoringFromTray && WindowState == WindowState.Minimized && windowStartupMode == WindowStartupMode.Tray)
            Dispatcher.BeginInvoke(() =>
            {
                // The deferred check repeats the conditions because the window may have been
                // restored or closed before the dispatcher runs it.
                if (!waitingToClose && IsVisible && WindowState == WindowState.Minimized && windowStartupMode == WindowStartupMode.Tray) MinimizeToTray();
            });
    }
    void MinimizeToTray()
    {
        try
        {
            if (trayIcon is null)
            {
                LifecycleDiagnostics.Write(LifecycleEvent.TrayCreationStarted, LifecycleReason.None);
                using var iconStream = WpfApplication.GetResourceStream(new Uri("pack://application:,,,/GALREDOR;component/Assets/GALREDOR.ico"))!.Stream;
                using Drawing::Icon source = new(iconStream, Windows::SystemInformation.SmallIconSize);
                // The icon is cloned so the stream and source icon can be disposed right away; the
                // clone lives in trayImage until DisposeTrayIcon.
                trayImage = (Drawing::Icon)source.Clone();
                trayIcon = new() { Icon = trayImage, Text = "" };
                Windows::ContextMenuStrip menu = new();
                menu.Items.Add("GALREDOR öffnen", null, (_, _) => ShowForManualStart());
                menu.Items.Add("Beenden", null, (_, _) => Close());
                trayIcon.ContextMenuStrip = menu;
                trayIcon.MouseClick += (_, e) => { if (e.Button == Windows::MouseButtons.Left) ShowForManualStart(); };
            }
            // While waiting to close, the first menu item is relabelled and every item is
            // disabled.
            if (waitingToClose)
            {
                trayIcon.Text = "";
                trayIcon.ContextMenuStrip!.Items[0].Text = "Wird beendet …";
                foreach (Windows::ToolStripItem item in trayIcon.ContextMenuStrip.Items) item.Enabled = false;
            }
            else trayIcon.Text = "";
            trayIcon.Visible = true;
            LifecycleDiagnostics.Write(LifecycleEvent.TrayCreated, LifecycleReason.Tray, null, null, null, null, null, trayIcon.Visible);
            RecordTrayShellProbe();
            // Resetting the missing-probe counter and starting the health timer begin a fresh
            // check of the newly shown icon.
            trayMissingProbes = 0;
            trayHealthTimer.Start();
            ShowInTaskbar = false;
            LifecycleDiagnostics.Write(LifecycleEvent.TrayFallbackScheduled, LifecycleReason.Tray);
            Hide();
        }
        catch (Exception error) when (AutostartFailure(error) || error is System.ComponentModel.Win32Exception || error is ArgumentException)
        {
            LifecycleDiagnostics.Write(LifecycleEvent.TrayFailed, LifecycleReason.None, null, null, error);
            DisposeTrayIcon();
            // For a pending exit the window is shown directly, because ShowForManualStart returns
            // early while waiting to close and would cancel a deferred exit.
            if (waitingToClose || exitWhenReady)
            {
                ShowInTaskbar = true;
                Show();
                WindowState = WindowState.Normal;
            }
            else ShowForManualStart();
            WindowStartupStatus = "Das Tray-Symbol konnte nicht angezeigt werden. OPS bleibt als Fenster geöffnet.";
            RecordFailure("window-tray-failed", error);
        }
    }
    public void ShowForManualStart()
    {
        LifecycleDiagnostics.Write(LifecycleEvent.RestoreRequested, LifecycleReason.Requested);
        // During close the window stays hidden.
        if (waitingToClose) return;
        // Removing the Loaded handler keeps a restore that happens before Loaded from being undone
        // by HideAfterStartup.
        Loaded -= HideAfterStartup;
        CancelDeferredExit();
        restoringFromTray = true;
        try
        {
            ShowInTaskbar = true;
            ShowActivated = true;
            Show();
            // A maximized window keeps its state; only a minimized one is set back to Normal.
            if (WindowState != WindowState.Maximized) WindowState = WindowState.Normal;
            Activate();
            LifecycleDiagnostics.Write(LifecycleEvent.RestoreCompleted, LifecycleReason.None, null, null, null, IsVisible, ShowInTaskbar, null, (int)WindowState);
            // The tray icon is removed only after the window has been shown and activated.
            DisposeTrayIcon();
        }
        finally { restoringFromTray = false; }
    }
    /// <summary>
    /// Can be called repeatedly; with no icon it only stops the timer and resets the counter.
    /// </summary>
    void DisposeTrayIcon()
    {
        trayHealthTimer.Stop();
        trayMissingProbes = 0;
        if (trayIcon is not null)
        {
            // The icon is hidden before disposal so it leaves the notification area at once.
            trayIcon.Visible = false;
            LifecycleDiagnostics.Write(LifecycleEvent.TrayDisposed, LifecycleReason.None, null, null, null, null, null, false);
            trayIcon.ContextMenuStrip?.Dispose();
            trayIcon.Dispose();
            trayIcon = null;
        }
        trayImage?.Dispose();
        trayImage = null;
    }
    void ScheduleStorageDiagnostics(bool force = false)
    {
        // Skips when stopped, closing, a previous scan is still running, or the next scan time has
        // not arrived; force bypasses only the time check.
        if (storageDiagnosticsStopped || closing.IsCancellationRequested || !supportStorageWork.IsCompleted || !force && DateTimeOffset.UtcNow < nextStorageScan) return;
        // The install root is the parent of the base directory, for example …\GALREDOR for
        // …\GALREDOR\app\. If there is no parent, the base directory is used.
        string install = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName ?? AppDomain.CurrentDomain.BaseDirectory;
        // The scan runs on the thread pool, and its task is kept so the IsCompleted check above
        // can detect an overlap.
        supportStorageWork = Task.Run(() => EnsureSupportStorageAsync(install));
    }
    void StopStorageDiagnostics()
    {
        // The flag blocks new scans; disposal waits for the current task to finish, whatever its
        // outcome.
        storageDiagnosticsStopped = true;
        supportStorageWork.ContinueWith(_ =>
        {
            supportStorage?.Dispose();
            supportStorage = null;
        }, TaskScheduler.Default);
    }
    /// <summary>
    /// Runs installation storage maintenance once after the initial update, retrying every five
    /// seconds while the workflow policy defers it, the operation gate is taken, or the maintenance
    /// reports LocalOperationBusyException.
    /// </summary>
    internal async Task MaintainInstallationStorage(ApplicationInstallationLease binding, string installation)
    {
        try
        {
            await WaitForInitialUpdate();
            while (!closing.IsCancellationRequested)
            {
                if (ClientWorkflowPolicy.DeferStorageMaintenance(ObserveWorkflow())) { await Task.Delay(5000, closing.Token); continue; }
                var operation = applicationOperations.TryEnter();
                if (operation is null) { await Task.Delay(5000, closing.Token); continue; }
                bool retry = false;
                using (operation)
                using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token))
                {
                    // The linked source is kept in a field while the run lasts so this run can be
                    // cancelled separately from closing.
                    installationMaintenanceCancellation = cancellation;
                    installationStorageMaintenanceBusy = true;
                    try { await ApplicationStorageMaintenance.RunAsync(binding, installation, dataRoot, cancellation.Token); }
                    catch (LocalOperationBusyException) { retry = true; }
                    finally
                    {
                        installationStorageMaintenanceBusy = false;
                        installationMaintenanceCancellation = null;
                        // After each attempt, content maintenance is requested unless the window
                        // is closing.
                        if (!closing.IsCancellationRequested) contentMaintenance?.RequestRun();
                    }
                }
                if (!retry) return;
                await Task.Delay(5000, closing.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { RecordFailure("installation-storage-maintenance-failed", error); }
    }
    void InitializeSupportDiagnostics()
    {
        supportDiagnostics = new(Path.Combine(dataRoot, "logs", "support"),
                typeof(MainWindow).Assembly.GetName().Version!.ToString(), () => performanceSession?.Snapshot());
        DiagnosticTrace.LocalFailure = supportDiagnostics.Failure;
        DiagnosticTrace.LocalCompletion = supportDiagnostics.WorkflowCompleted;
        DiagnosticRequests.Sink = supportDiagnostics.Request;
        DiagnosticMaintenance.Sink = supportDiagnostics.Maintenance;
        DiagnosticJourney.Sink = supportDiagnostics.Journey;
        WorkTimeEstimate.Evidence = supportDiagnostics.TimingCompleted;
        DiagnosticJourney.TransferSink = supportDiagnostics.JourneyTransfer;
        // The archive is queued for final automatic diagnostics even when saving it throws.
        flushSupportFailure = () =>
        {
            SupportArchive archive = supportDiagnostics.Snapshot();
            try { supportDiagnostics.Save(archive); }
            finally { QueueFinalAutomaticDiagnostics(PerformanceReport(), archive); }
        };
        // The lambda is kept in flushSupportFailure so DetachSupportDiagnostics can compare
        // against the same instance.
        DiagnosticTrace.FlushLocalFailure = flushSupportFailure;
        try { supportDiagnostics.LoadHistory(); }
        // An unreadable history file must never prevent OPS from starting.
        catch (Exception error) when (error is not OutOfMemoryException) { supportDiagnostics.Failure(DiagnosticWorkflow.Diagnostics, "", error); }
        CaptureSupportSample();
    }
    void DetachSupportDiagnostics()
    {
        if (supportDiagnostics is null) return;
        // Delegate equality compares target and method, so each static hook is cleared only while
        // it still points at this instance's handler, leaving hooks replaced by others intact.
        if (DiagnosticTrace.LocalFailure == new Action<DiagnosticWorkflow, string, Exception>(supportDiagnostics.Failure)) DiagnosticTrace.LocalFailure = null;
        if (DiagnosticTrace.LocalCompletion == new Action<DiagnosticWorkflow, string>(supportDiagnostics.WorkflowCompleted)) DiagnosticTrace.LocalCompletion = null;
        if (DiagnosticRequests.Sink == new Action<DiagnosticRequest>(supportDiagnostics.Request)) DiagnosticRequests.Sink = null;
        if (DiagnosticMaintenance.Sink == new Action<SupportMaintenance>(supportDiagnostics.Maintenance)) DiagnosticMaintenance.Sink = null;
        if (WorkTimeEstimate.Evidence == new Action<OperationTimeRecord>(supportDiagnostics.TimingCompleted)) WorkTimeEstimate.Evidence = null;
        if (DiagnosticJourney.Sink == new Action<JourneyWork, JourneyKind, string>(supportDiagnostics.Journey)) DiagnosticJourney.Sink = null;
        if (DiagnosticJourney.TransferSink == new Action<JourneyTransfer, long>(supportDiagnostics.JourneyTransfer)) DiagnosticJourney.TransferSink = null;
        if (DiagnosticTrace.FlushLocalFailure == flushSupportFailure) DiagnosticTrace.FlushLocalFailure = null;
    }
}
