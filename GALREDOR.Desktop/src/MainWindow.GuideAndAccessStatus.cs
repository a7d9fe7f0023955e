/*
 * Opens the embedded user or admin guide, keeps a hidden preloaded guide view ready for reuse,
 * turns the account lease into access texts, and records window lifecycle diagnostics. Opening a
 * guide moves the shown viewer into the preload host, fetches bytes from the server for admins or
 * from an embedded resource for members, and reuses the hidden view when its role and document
 * hash match. The preload fields (view, load task, cancellation source, requested flag, generation
 * counter) are shared by the open, schedule, preload, take, park and clear methods. Each clear or
 * take increments the generation, so a running preload drops its result. Lifecycle code hooks
 * window messages and uses a timer thread to sample how long the UI dispatcher takes to answer.
 */
using Microsoft.Win32;
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Mb = System.Windows.MessageBox;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private async Task OpenGuideCore()
    {
        // A call made while a guide is already opening, or while the window is waiting to close,
        // does nothing.
        if (guideOpening || waitingToClose)
        {
            return;
        }
        // A null operation means entry was refused, so nothing is opened. The using statement
        // releases the operation on every exit, including early returns.
        using var operation = applicationOperations.TryEnter();
        if (operation is null)
        {
            return;
        }
        // The flag is set before the first await, so a second call made during the fetch stops at
        // the check above. The finally block clears it.
        guideOpening = true;
        AccountMenu.Visibility = Visibility.Collapsed;
        try
        {
            string openedStatus = "Benutzeranleitung geöffnet.";
            // The role is decided once and captured together with adminEpoch, so a change of
            // rights during the server fetch can be detected afterwards.
            bool admin = adminAllowed && !signingOut && identity is not null && configuration is not null;
            long epoch = adminEpoch;
            SelectSection(admin ? "Admin-Anleitung" : "Benutzeranleitung");
            if (!IsGuideSection(CurrentSection))
            {
                return;
            }
            // The shown viewer is moved to the preload host, or disposed, before a new viewer
            // takes GuideHost. If its hash still matches, TakePreloadedGuide below can reuse it.
            ParkGuide();
            var viewer = new GuideView(admin);
            embeddedGuide = viewer;
            GuideHost.Content = viewer;
            byte[] data;
            if (admin)
            {
                try
                {
                    Status = "Die Admin-Anleitung wird mit deiner aktuellen Berechtigung abgerufen …";
                    using var api = new ServerApi(configuration!, identity!);
                    // When guideTransport is set, it replaces the server request. Both paths get
                    // the closing token, so shutting the window cancels the download.
                    data = guideTransport is not null
                        ? await guideTransport(closing.Token)
                        : await api.Bytes("GET", "/api/v1/admin/help", null, closing.Token);
                    // If the epoch changed or admin rights were lost while awaiting, the fetched
                    // admin data is discarded. Throwing here routes the case into the
                    // identity-failure fallback below.
                    if (epoch != adminEpoch || !adminAllowed || signingOut)
                    {
                        throw new UnauthorizedAccessException();
                    }
                    openedStatus = "Admin-Anleitung geöffnet.";
                }
                catch (Exception ex) when (IsIdentityFailure(ex) && !closing.IsCancellationRequested)
                {
                    // Only a 401 or 403 hides administration. The viewer is swapped for a member
                    // viewer only if it is still the shown one, so a newer open is not
                    // overwritten.
                    if (ex is ServerApiException server && server.Status is 401 or 403)
                    {
                        bool wasVisible = ReferenceEquals(embeddedGuide, viewer);
                        HideAdministration();
                        if (wasVisible && !waitingToClose)
                        {
                            SelectSection("Benutzeranleitung");
                            viewer = new GuideView(false);
                            embeddedGuide = viewer;
                            GuideHost.Content = viewer;
                        }
                    }
                    admin = false;
                    data = MemberGuide();
                    openedStatus = "Benutzeranleitung geöffnet. Für die Admin-Anleitung ist eine aktuelle Online-Freigabe erforderlich.";
                }
            }
            else
            {
                data = MemberGuide();
            }
            // Cancellation here or in the awaits above is silent while the window closes.
            // Otherwise it ends in the "guide closed" status.
            closing.Token.ThrowIfCancellationRequested();
            // A newer open or close replaced embeddedGuide during the fetch, so this call yields
            // to it.
            if (viewer is not null && !ReferenceEquals(embeddedGuide, viewer))
            {
                return;
            }
            NativeGuide.Read(data, admin);
            // The preloaded view is reused only for the same role and the same document hash.
            // Otherwise the preload is cleared, so no stale hidden view stays alive.
            var preloaded = TakePreloadedGuide(admin, Wire.Hash(data), out var preloadedReady);
            if (preloaded is not null)
            {
                CloseGuide();
                viewer = preloaded;
                embeddedGuide = viewer;
                GuideHost.Content = viewer;
            }
            else
            {
                ClearPreloadedGuide();
            }
            // Handles a mismatch such as an admin fetch that failed without 401/403. In that case
            // admin is now false but the admin viewer is still shown, so it is replaced by a
            // member viewer.
            if (viewer.RequiresAdmin != admin)
            {
                CloseGuide();
                SelectSection("Benutzeranleitung");
                viewer = new GuideView(false);
                embeddedGuide = viewer;
                GuideHost.Content = viewer;
            }
            // A reused view only needs its pending load awaited, while a fresh viewer loads the
            // bytes now. On failure the viewer is closed only if it is still shown, and the
            // exception is rethrown.
            try
            {
                if (preloaded is not null)
                {
                    await preloadedReady;
                }
                else
                {
                    await viewer.LoadAsync(data);
                }
            }
            catch
            {
                if (ReferenceEquals(embeddedGuide, viewer))
                {
                    CloseGuide();
                }
                throw;
            }
            viewer.Chapters.Focus();
            Status = openedStatus;
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            Status = "Anleitung geschlossen.";
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is Win32Exception or COMException or NotSupportedException or ArgumentException)
        {
            // For the listed failure types, the guide area is replaced by the status text as plain
            // wrapped text and the failure is recorded. Other exception types propagate to the
            // caller.
            Status = "Die Anleitung konnte nicht angezeigt werden. Bitte erneut versuchen oder ein Diagnosepaket erstellen.";
            if (IsGuideSection(CurrentSection))
            {
                CloseGuide();
                GuideHost.Content = new TextBlock
                {
                    Text = Status,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(7, 0, 7, 0)
                };
            }
            RecordFailure("guide-open-failed", ex);
        }
        finally
        {
            // Cleared on every exit, including the early returns inside the try block.
            guideOpening = false;
        }
    }

    /// <summary>
    /// Copies the embedded member guide into a byte array. A missing resource throws
    /// FileNotFoundException, which is an IOException and therefore passes the IsIdentityFailure
    /// filters of the callers.
    /// </summary>
    private static byte[] MemberGuide()
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("GALREDOR.MemberGuide.json")
            ?? throw new System.IO.FileNotFoundException("Member guide missing");
        using var mem = new System.IO.MemoryStream();
        stream.CopyTo(mem);
        return mem.ToArray();
    }

    /// <summary>
    /// Preloading is enabled only when discovery is null. The preload is scheduled after the window
    /// has loaded and cleared when it closes.
    /// </summary>
    private void InitializeGuidePreload()
    {
        guidePreloadingEnabled = discovery is null;
        Loaded += (_, _) => ScheduleGuidePreload();
        Closed += (_, _) => ClearPreloadedGuide();
    }

    /// <summary>
    /// Incrementing the generation makes any running PreloadGuideCore ignore its result and
    /// failures. The view is detached from its host before it is disposed.
    /// </summary>
    private void ClearPreloadedGuide()
    {
        guidePreloadGeneration++;
        guidePreloadRequested = false;
        guidePreloadCancellation?.Cancel();
        guidePreloadCancellation?.Dispose();
        guidePreloadCancellation = null;
        var retired = preloadedGuide;
        preloadedGuide = null;
        guidePreloadTask = null;
        GuidePreloadHost.Content = null;
        retired?.Dispose();
    }

    /// <summary>
    /// Skips the preload when the shown guide already matches the current role or a preload for
    /// that role is already requested. It also skips during the back-off after a failed preload,
    /// because &amp;&amp; binds before ||.
    /// </summary>
    private void ScheduleGuidePreload()
    {
        if (!guidePreloadingEnabled || waitingToClose || closing.IsCancellationRequested || !IsLoaded)
        {
            return;
        }
        bool admin = adminAllowed && !signingOut && identity is not null && configuration is not null;
        if (embeddedGuide is not null && embeddedGuide.RequiresAdmin == admin)
        {
            return;
        }
        if (guidePreloadRequested && guidePreloadAdmin == admin || DateTime.UtcNow < guidePreloadRetryUtc)
        {
            return;
        }
        ClearPreloadedGuide();
        guidePreloadRequested = true;
        guidePreloadAdmin = admin;
        // The token source is linked to closing, so shutting the window also cancels the preload.
        // The current generation is passed along so that a later clear invalidates this run.
        guidePreloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        guidePreloadOperation = PreloadGuideCore(admin, adminEpoch, guidePreloadGeneration, guidePreloadCancellation.Token);
    }

    private async Task PreloadGuideCore(bool admin, long epoch, long generation, CancellationToken token)
    {
        try
        {
            // Waits 750 ms before fetching, so a clear made in that time cancels the preload
            // before any request or file read.
            await Task.Delay(750, token);
            byte[] data;
            if (admin)
            {
                using var api = new ServerApi(configuration!, identity!);
                // Admin fetches get an extra 15-second deadline. A timeout raises
                // OperationCanceledException while token itself stays uncancelled, so it reaches
                // the second catch and starts the back-off.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                data = guideTransport is not null
                    ? await guideTransport(deadline.Token)
                    : await api.Bytes("GET", "/api/v1/admin/help", null, deadline.Token);
            }
            else
            {
                data = await Task.Run(MemberGuide, token);
            }
            token.ThrowIfCancellationRequested();
            // The result is dropped if a clear or take incremented the generation. For admin, it
            // is also dropped if the epoch or the rights changed in the meantime.
            if (generation != guidePreloadGeneration || (admin && (epoch != adminEpoch || !adminAllowed || signingOut)))
            {
                return;
            }
            NativeGuide.Read(data, admin);
            var view = new GuideView(admin);
            preloadedGuide = view;
            GuidePreloadHost.Content = view;
            // The load task is stored before awaiting, so TakePreloadedGuide can hand the running
            // load to OpenGuideCore. It becomes a completed task only if this view is still the
            // preloaded one.
            guidePreloadTask = view.LoadAsync(data);
            await guidePreloadTask;
            if (ReferenceEquals(preloadedGuide, view))
            {
                guidePreloadTask = Task.CompletedTask;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is Win32Exception or COMException or NotSupportedException or ArgumentException or OperationCanceledException)
        {
            // Failures from a superseded generation are ignored. Otherwise the preload is cleared
            // and not retried for five minutes.
            if (generation != guidePreloadGeneration)
            {
                return;
            }
            ClearPreloadedGuide();
            guidePreloadRetryUtc = DateTime.UtcNow.AddMinutes(5);
            // A 401 or 403 for the current epoch hides administration instead of recording a
            // failure.
            if (admin && ex is ServerApiException { Status: 401 or 403 } && epoch == adminEpoch)
            {
                HideAdministration();
                return;
            }
            RecordFailure("guide-preload-failed", ex);
        }
    }

    /// <summary>
    /// Returns null unless role and DocumentHash match, and also when the load has finished without
    /// setting Ready. ready receives the running load task or a completed task. Ownership passes to
    /// the caller: the host and fields are released without disposing the view, and the
    /// cancellation source is disposed but not cancelled.
    /// </summary>
    private GuideView? TakePreloadedGuide(bool admin, string hash, out Task ready)
    {
        ready = Task.CompletedTask;
        if (preloadedGuide is null || preloadedGuide.RequiresAdmin != admin || preloadedGuide.DocumentHash != hash)
        {
            return null;
        }
        if (guidePreloadTask?.IsCompleted == true && !preloadedGuide.Ready)
        {
            return null;
        }
        var view = preloadedGuide;
        ready = guidePreloadTask ?? Task.CompletedTask;
        GuidePreloadHost.Content = null;
        preloadedGuide = null;
        guidePreloadTask = null;
        guidePreloadGeneration++;
        guidePreloadRequested = false;
        guidePreloadCancellation?.Dispose();
        guidePreloadCancellation = null;
        return view;
    }

    /// <summary>
    /// A viewer that is not Ready, or an admin viewer after admin rights were lost or during
    /// sign-out, is disposed. Otherwise it replaces any preload as a finished one, so reopening
    /// with the same hash shows it without loading again.
    /// </summary>
    private void ParkGuide()
    {
        var current = embeddedGuide;
        if (current is null)
        {
            return;
        }
        embeddedGuide = null;
        GuideHost.Content = null;
        if (!current.Ready || (current.RequiresAdmin && (!adminAllowed || signingOut)))
        {
            current.Dispose();
            return;
        }
        ClearPreloadedGuide();
        preloadedGuide = current;
        guidePreloadTask = Task.CompletedTask;
        guidePreloadRequested = true;
        guidePreloadAdmin = current.RequiresAdmin;
        GuidePreloadHost.Content = current;
    }
    public string AccessLabel { get => accessLabel; private set { accessLabel = value; PropertyChanged?.Invoke(this, new(nameof(AccessLabel))); } }
    /// <summary>
    /// While the account is not authorized, each new status text is also reported to readiness as
    /// an account problem. Its title depends on whether the identity has a device.
    /// </summary>
    public string IdentityStatus
    {
        get => identityStatus;
        private set
        {
            identityStatus = value;
            if (!accountAuthorized)
            {
                readiness.Problem("account", identity?.HasDevice == true ? "Zugriff gesperrt" : "Anmeldung erforderlich", value, "");
            }
            PropertyChanged?.Invoke(this, new(nameof(IdentityStatus)));
            RefreshAccountPresentation();
        }
    }
    /// <summary>
    /// Returns false for any exception other than DeviceClockSkewException. Otherwise it sets
    /// identityClockAhead, which ShowAccess uses to keep the clock message while there is no lease.
    /// </summary>
    private bool ShowClockProblem(Exception ex)
    {
        if (ex is not DeviceClockSkewException)
        {
            return false;
        }
        identityClockAhead = true;
        IdentityStatus = "Die PC-Uhr läuft der Serverzeit voraus. Bitte unter Windows → Zeit und Sprache → Datum und Uhrzeit → Jetzt synchronisieren die Uhr abgleichen. Die Gerätefreigabe bleibt erhalten; OPS prüft sie danach erneut.";
        readiness.Problem("account", "PC-Uhr synchronisieren", IdentityStatus, "");
        return true;
    }
    /// <summary>
    /// OperationCanceledException is included, so callers check separately whether a cancellation
    /// came from closing.
    /// </summary>
    private static bool IsIdentityFailure(Exception e) => e is RemoteTimeoutException or IOException or InvalidDataException or
        UnauthorizedAccessException or CryptographicException or HttpRequestException or JsonException or ArgumentException or
        InvalidOperationException or OperationCanceledException or FormatException;
    /// <summary>
    /// Computed from the current UTC time on every read and not cached, so ShowAccess raises
    /// PropertyChanged for it and for its hint.
    /// </summary>
    public bool CanManageContent => identity?.HasFeature("mod-management", DateTimeOffset.UtcNow) == true;
    public string ContentAccessHint => CanManageContent
        ? "Modmanagement freigeschaltet · Liveries und offizielle Mods"
        : "Für deinen Account noch nicht freigeschaltet";
    private void ShowAccess()
    {
        ObserveOfficialAccess();
        var lease = identity?.CurrentLease(DateTimeOffset.UtcNow, false);
        // Getting a lease proves the clock is accepted again, so the skew flag is reset.
        if (lease is not null)
        {
            identityClockAhead = false;
        }
        UpdateAccount(lease);
        // Without backup permission, backup points, message and preview are reset only after
        // backup has been initialized. With permission, only a leftover access message is cleared.
        if (!BackupAllowed() && backupInitialized)
        {
            RefreshBackupPoints([]);
            BackupAccessMessage("Anmeldung und Freigabe erforderlich.");
            InvalidateBackupPreview();
        }
        if (BackupAllowed() && backupAccessMessage)
        {
            BackupMessage("");
        }
        // The diagnostic upload owner is recomputed under diagnosticGate, because other code reads
        // it under the same lock.
        lock (diagnosticGate)
        {
            diagnosticOwner = DiagnosticUploadOwner();
        }
        if (lease is null)
        {
            HideAdministration();
        }
        PropertyChanged?.Invoke(this, new(nameof(CanManageContent)));
        PropertyChanged?.Invoke(this, new(nameof(ContentAccessHint)));
        AccessLabel = lease is null ? "Zugriff gesperrt" : "Mitgliedschaft bestätigt";
        // Clock skew takes precedence over the lock reasons. With a lease, the status shows
        // CheckedAt, read as Unix seconds and formatted as local short date and time.
        if (lease is null && identityClockAhead)
        {
            ShowClockProblem(new DeviceClockSkewException());
        }
        else if (lease is null && identity?.LockReason == "MembershipRevoked")
        {
            IdentityStatus = "Dein Konto wird derzeit nicht als aktives CYVATO_Mitglied geführt. OPS ist gesperrt. Serververteilte Inhalte werden entfernt. Bei einem Irrtum wende dich an die Geschwaderleitung.";
        }
        else if (lease is null && identity?.LockReason == "GraceExpired")
        {
            IdentityStatus = "Seit sieben Tagen konnte die Mitgliedschaft nicht erneut bestätigt werden. OPS ist bis zur erfolgreichen Prüfung gesperrt. Bereits installierte Inhalte bleiben erhalten.";
        }
        else
        {
            IdentityStatus = lease is null ? "Bitte melde dich mit Discord an. Bereits installierte Inhalte bleiben erhalten." : "Letzte Bestätigung: " + DateTimeOffset.FromUnixTimeSeconds(lease.CheckedAt).LocalDateTime.ToString("g") + ".";
        }
    }
    private async void IdentityTick(object? sender, EventArgs e)
    {
        try
        {
            // In this async void handler, only the filtered exception types are reported, and only
            // while the window is neither closing nor signing out. Any other exception is raised
            // on the dispatcher.
            await RunMaintenance();
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is Microsoft.Data.Sqlite.SqliteException or Win32Exception)
        {
            if (!closing.IsCancellationRequested && !signingOut)
            {
                WorkFailed("content", ex);
                RecordFailure("background-cycle-failed", ex);
                MaintenanceStatus = "Automatischer Abgleich nicht abgeschlossen. Bitte Einrichtung oder Zugriff prüfen.";
            }
        }
    }
    private void Recheck(object sender, RoutedEventArgs e)
    {
        // Queues both maintenance runs with a null argument, then also runs one cycle directly.
        authorizationMaintenance?.RequestRun(null);
        contentMaintenance?.RequestRun(null);
        IdentityTick(sender, e);
    }
    private async void RecheckAuthorization(object sender, RoutedEventArgs e)
    {
        Status = "Die aktuelle Freigabe wird online geprüft …";
        // Only queues the runs. Awaiting the completed task adds no actual asynchrony.
        authorizationMaintenance?.RequestRun();
        contentMaintenance?.RequestRun();
        await Task.CompletedTask;
    }
    private void CloseIdentity()
    {
        HideAdministration();
        statusTimer.Stop();
        identityTimer.Stop();
        featureConnection?.Cancel();
        // closing is cancelled last. Its cancellation makes pending guide loads and preloads end
        // quietly through their cancellation filters.
        closing.Cancel();
    }
    private static string PackageRightsText(LiveryItem package)
    {
        var rights = package.Rights;
        // Packages without rights data get a fixed notice. Otherwise creator, source, distribution
        // basis and notice follow name and version.
        return package.Name + " · Version " + package.Version + Environment.NewLine + Environment.NewLine +
            (rights is null ? "Für dieses Paket wurden noch keine Rechteangaben hinterlegt." :
                "Urheber / Rechteinhaber: " + rights.Creator + Environment.NewLine +
                "Quelle: " + rights.Source + Environment.NewLine +
                "Verteilungsgrundlage: " + rights.DistributionBasis + Environment.NewLine +
                Environment.NewLine + rights.Notice);
    }
    private void ShowInformation(string title, string text)
    {
        // Opens a modeless dialog owned by this window. The theme is merged into the dialog's own
        // resources, and the text is read-only but can be selected.
        var dialog = new Window
        {
            Title = title,
            Owner = this,
            Width = 780,
            Height = 620,
            MinWidth = 420,
            MinHeight = 300,
            Background = new SolidColorBrush(Color.FromRgb(0x20, 0x24, 0x27)),
            Foreground = (Brush)FindResource("JgText"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/GALREDOR;component/Theme.xaml", UriKind.Relative) });
        WindowAppearance.Attach(dialog, "GALREDOR");
        dialog.Content = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(18),
            Background = dialog.Background,
            Foreground = dialog.Foreground,
            BorderThickness = new Thickness(0)
        };
        dialog.Show();
    }
    private void InitializeLifecycle()
    {
        // The tray health check and the window message hook are set up in every case. The
        // diagnostic events and the stall sampler are added only when a session id exists.
        trayHealthTimer.Tick += (_, _) => CheckTrayHealth();
        Closed += (_, _) => trayHealthTimer.Stop();
        SourceInitialized += (_, _) =>
        {
            System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)
                ?.AddHook(LifecycleMessage);
        };
        if (LifecycleDiagnostics.SessionId.Length == 0)
        {
            return;
        }
        Loaded += (_, _) => LifecycleDiagnostics.Write(LifecycleEvent.WindowLoaded);
        ContentRendered += (_, _) => LifecycleDiagnostics.Write(LifecycleEvent.WindowRendered, visible: IsVisible);
        IsVisibleChanged += (_, _) => RecordWindowLifecycle();
        StateChanged += (_, _) => RecordWindowLifecycle();
        // Runs on a thread-pool timer, immediately and then every 10 seconds. If a probe is still
        // pending, it reports the time since the probe was posted, for example 3,000,000 ticks at
        // a frequency of 10,000,000 gives 300 ms. Otherwise it reports the last measured delay.
        lifecycleTimer = new Timer(_ => {
            long frequency = Stopwatch.Frequency;
            var pending = Volatile.Read(ref lifecycleProbePending) != 0;
            long end = Stopwatch.GetTimestamp();
            long started = Interlocked.Read(ref lifecycleUiTick);
            double delay = pending ? (end - started) * 1000.0 / frequency : Interlocked.Read(ref lifecycleUiDelay);
            LifecycleDiagnostics.Write(LifecycleEvent.ForegroundStallSample, uiDelay: delay);
            // Only one probe may be outstanding. If one is pending, no second probe is queued.
            if (Interlocked.CompareExchange(ref lifecycleProbePending, 1, 0) != 0)
            {
                return;
            }
            Interlocked.Exchange(ref lifecycleUiTick, Stopwatch.GetTimestamp());
            try
            {
                // At Background priority the probe runs only after higher-priority dispatcher
                // work, so the measured milliseconds reflect how busy the UI thread is.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    Interlocked.Exchange(ref lifecycleUiDelay, (long)((Stopwatch.GetTimestamp() - Interlocked.Read(ref lifecycleUiTick)) * 1000.0 / Stopwatch.Frequency));
                    Interlocked.Exchange(ref lifecycleProbePending, 0);
                }));
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke failed, so the flag is reset and the next tick can queue a fresh
                // probe.
                Interlocked.Exchange(ref lifecycleProbePending, 0);
            }
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
        Closed += (_, _) =>
        {
            lifecycleTimer?.Dispose();
            lifecycleTimer = null;
        };
    }
    private void RecordWindowLifecycle()
    {
        LifecycleDiagnostics.Write(
            LifecycleEvent.WindowState,
            visible: IsVisible,
            taskbar: ShowInTaskbar,
            tray: trayIcon?.Visible == true,
            windowState: (int)WindowState);
    }
    private nint LifecycleMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // taskbarCreated holds the registered taskbar-created message id, and zero means none is
        // registered. When that message arrives and a tray icon exists, the tray health timer is
        // started.
        if (taskbarCreated != 0 && message == taskbarCreated)
        {
            LifecycleDiagnostics.Write(
                LifecycleEvent.ShellCreated,
                tray: trayIcon?.Visible == true);
            if (trayIcon is not null)
            {
                trayHealthTimer.Start();
            }
        }
        // Returns 0 without setting handled, so every message continues to normal processing.
        return 0;
    }
    private void RecordTrayShellProbe()
    {
        ProbeTrayShell(true);
    }
}
