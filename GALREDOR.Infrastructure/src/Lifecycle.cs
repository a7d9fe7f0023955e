/*
 * Keeps a bounded, process-wide lifecycle history and stores it through ProtectedLocalState. Begin
 * opens one session per process, which writes to an early directory until Attach redirects it to
 * the data root's logs folder. Each Write appends an entry under one lock and persists the whole
 * session, merging it into an archive that a named mutex shares between processes. Link passes the
 * session and process ids to a child, whose Begin reads them back. Read merges the data-root and
 * early archives and reports coverage instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
/// <summary>Closed reasons and events; no URL, path, file names, or identifiable personal value is recorded.</summary>
/// <remarks>Launcher and client share these; their names for an existing reason are aliases, and None stays apart from Unknown.</remarks>
public enum LifecycleReason { Unknown, State, Elevation, HiddenStartup, DesktopAutostart = HiddenStartup, Autostart = HiddenStartup,
    InfrastructureFailure, BootstrapException = InfrastructureFailure, Update, UpdateRequest = Update, UpdateProbe = Update, Maintenance,
    None, ManualStart, AppShutdown, Unhandled, Tray, Requested, WindowStartupMode, TrustedNativeRequest, RecognizedDirectClose,
    ApplicationHandoffInProgress, DeferAfterPendingUpdate, DeferredAfterPendingUpdate }
/// <summary>
/// Aliases written before their target take its explicit value. ProcessStarting = 3, UiReady = 7
/// and ProcessExit = 13 fix the numbering, so CommandResult is 4 and ConfigurationLoading is 14.
/// </summary>
public enum LifecycleEvent { ProcessStarted, RequestedState, ProcessDeferred, BootstrapAppStarted = ProcessStarting, HelperStarted = ProcessStarting,
    ProcessStarting = 3, CommandResult, BindingReady, InfrastructureFailure, BootstrapFailure = InfrastructureFailure, WindowRendered = UiReady,
    UiReady = 7, ShortExit, BootstrapAppExited = ShortExit, UninstallGate, AppUpdateGate, UpdateApplyStarted = AppUpdateGate, LauncherUpdated,
    AutostartEnabled, BootstrapProcessExit = ProcessExit, ProcessExit = 13, ProcessExited = ProcessExit,
    ConfigurationLoading, ConfigurationLoaded, MainWindowConstructionStarted, MainWindowConstructorEntered, MainWindowConstructorReturned,
    MainWindowConstructionFinished, WindowLoaded, WindowState, ShellCreated, ForegroundStallSample, DuplicateInstance, ActivationRequested,
    SessionEnding, ErrorReported, FatalError, GracefulRequest, RestoreRequested, RestoreCompleted, TrayCreationStarted, TrayCreated,
    TrayFallbackScheduled, TrayFailed, TrayDisposed, TrayProbe, TrayRecovery, AutostartRepairStarted, AutostartApplying,
    AutostartRepairCompleted }
/// <summary>One entry of the bounded protected-local lifecycle history.</summary>
public sealed class LifecycleEntry
{
    /// <summary>
    /// Unix epoch milliseconds. ElapsedMilliseconds is measured from the clock that Begin restarts.
    /// </summary>
    public long UtcMilliseconds { get; set; }
    public double ElapsedMilliseconds { get; set; }
    public LifecycleEvent Event { get; set; }
    public LifecycleReason Reason { get; set; }
    public int? RelatedProcessId { get; set; }
    /// <summary>
    /// Caller-supplied numeric code. Exception data goes only into HResult and NativeError.
    /// </summary>
    public int? Code { get; set; }
    public int? HResult { get; set; }
    public int? NativeError { get; set; }
    /// <summary>Normalized version text, not a path, URL, tag text, or caller-supplied message.</summary>
    public string TargetVersion { get; set; } = "";
    public bool? Visible { get; set; }
    public bool? Taskbar { get; set; }
    public bool? TrayRequested { get; set; }
    public int? WindowState { get; set; }
    public double? UiDelayMilliseconds { get; set; }
    public bool? AutostartEnabled { get; set; }
    public bool? AutostartEntryPresent { get; set; }
}
public sealed class LifecycleSession
{
    /// <summary>
    /// 32 hex digits in the N form that Begin parses from GALREDOR_DIAGNOSTIC_PARENT.
    /// </summary>
    public string Session { get; set; } = Guid.NewGuid().ToString("N");
    public string ParentSession { get; set; } = "";
    public int ProcessId { get; set; } = Environment.ProcessId;
    public long StartedUtcMilliseconds { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public string Version { get; set; } = typeof(LifecycleSession).Assembly.GetName().Version!.ToString();
    public int? ParentProcessId { get; set; }
    public bool Launcher { get; set; }
    /// <summary>Set once the process exit event has been recorded.</summary>
    public bool ExitObserved { get; set; }
    public LifecycleWindowsReport? WindowsEvents { get; set; }
    /// <summary>
    /// Counts entries dropped by the 192-entry cap in Write.
    /// </summary>
    public long OmittedEvents { get; set; }
    public List<LifecycleEntry> Events { get; set; } = new();
}
public sealed class LifecycleArchive
{
    /// <summary>
    /// Read accepts no schema other than 1.
    /// </summary>
    public int Schema { get; set; } = 1;
    /// <summary>Available, Unavailable, or ReadFailed.</summary>
    public string Coverage { get; set; } = "Available";
    /// <summary>
    /// Accumulates failed persists carried over from earlier failed writes.
    /// </summary>
    public long PersistenceFailures { get; set; }
    public List<LifecycleSession> Sessions { get; set; } = new();
}
public static class LifecycleDiagnostics
{
    /// <summary>
    /// gate guards every static field and the session object. clock measures elapsed time since
    /// Begin.
    /// </summary>
    private static readonly object gate = new(); private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static LifecycleSession? session; private static string? root; private static bool attached;
    private static string? earlyRoot; private static long failures;
    public static string SessionId { get { lock (gate) return session?.Session ?? ""; } }

    /// <summary>
    /// Only the first call per process opens a session. Later calls are ignored, even with another
    /// directory.
    /// </summary>
    public static void Begin(bool launcher, LifecycleReason reason, string? earlyDirectory = null) { lock (gate) {
        if (session is not null) return;
        session = new LifecycleSession { Launcher = launcher }; clock.Restart();
        // Writes go here until Attach. earlyRoot keeps this directory so Read can merge its
        // history.
        string authority = earlyDirectory ?? Path.Combine(StartupFailure.DefaultRoot, "lifecycle");
        earlyRoot = authority;
        root = authority;
        // Parent values come from Link in the starting process. Malformed or non-positive values
        // are ignored.
        if (Guid.TryParseExact(Environment.GetEnvironmentVariable("GALREDOR_DIAGNOSTIC_PARENT"), "N", out Guid parent))
            session.ParentSession = parent.ToString("N");
        if (int.TryParse(Environment.GetEnvironmentVariable("GALREDOR_DIAGNOSTIC_PID"), out int pid) && pid > 0)
            session.ParentProcessId = pid;
        Write(LifecycleEvent.ProcessStarted, reason); } }

    /// <summary>Binds the already-open early history to secured data after validation succeeds.</summary>
    public static void Attach(string dataRoot) { lock (gate) { if (session is null || attached) return; attached = true;
        root = Path.Combine(dataRoot, "logs", "lifecycle"); Write(LifecycleEvent.BindingReady); if (!session.Launcher) {
            session.WindowsEvents = new LifecycleWindowsReport { Coverage = "Pending" };
            // Non-launcher processes read Windows events on a pool thread. The report replaces the
            // Pending placeholder and is persisted under the same lock.
            _ = Task.Run(() => { LifecycleWindowsReport report = LifecycleWindowsEvents.Read();
                lock (gate) { session.WindowsEvents = report; Persist(); } }); } } }
    /// <summary>
    /// Before Begin, SessionId is empty and nothing is added.
    /// </summary>
    public static void Link(ProcessStartInfo start) { if (SessionId.Length != 0) {
        start.EnvironmentVariables["GALREDOR_DIAGNOSTIC_PARENT"] = SessionId;
        start.EnvironmentVariables["GALREDOR_DIAGNOSTIC_PID"] = Environment.ProcessId.ToString(); } }

    /// <summary>Never pass a DCS path or OS message text as code; exceptions keep only HResult/NativeErrorCode.</summary>
    public static void Write(LifecycleEvent kind, LifecycleReason reason = LifecycleReason.Unknown,
        int? relatedProcessId = null, int? code = null, Exception? error = null, bool? visible = null, bool? taskbar = null,
        bool? tray = null, int? windowState = null, double? uiDelay = null, bool? autostart = null, bool? entryPresent = null,
        string? targetVersion = null) { lock (gate) { if (session is null) return;
        // TargetVersion keeps only text that parses as a Version, re-rendered, and stores anything
        // else as empty. NativeError is filled only for a Win32Exception.
        session.Events.Add(new LifecycleEntry { UtcMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ElapsedMilliseconds = clock.Elapsed.TotalMilliseconds, Event = kind, Reason = reason,
            RelatedProcessId = relatedProcessId, Code = code, HResult = error?.HResult,
            NativeError = (error as Win32Exception)?.NativeErrorCode,
            TargetVersion = Version.TryParse(targetVersion, out Version? version) ? version.ToString() : "", Visible = visible, Taskbar = taskbar,
            TrayRequested = tray, WindowState = windowState, UiDelayMilliseconds = uiDelay,
            AutostartEnabled = autostart, AutostartEntryPresent = entryPresent });
        if (kind == LifecycleEvent.ProcessExit) session.ExitObserved = true;
        // The cap of 192 deletes index 48, so the first 48 entries survive and the oldest after
        // them go. A 193rd entry removes the 49th and raises OmittedEvents to 1.
        while (session.Events.Count > 192) { session.Events.RemoveAt(48); session.OmittedEvents++; }
        Persist(); } }

    /// <summary>
    /// Called only with gate held. The mutex name hashes the upper-cased full root, so processes
    /// writing one directory share one mutex whatever the path's case.
    /// </summary>
    private static void Persist() { if (root is null || session is null) return;
        try { using Mutex gate = new(false, "Local\\CYVATO.Lifecycle." + Wire.Hash(
                System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant())));
            bool locked;
            // Waits at most 100 ms and treats an abandoned mutex as acquired. A timeout counts a
            // failure and returns without releasing.
            try { locked = gate.WaitOne(100); } catch (AbandonedMutexException) { locked = true; }
            if (!locked) { failures++; return; }
            try { ProtectedLocalState protectedLocal = new(root);
                LifecycleArchive archive = protectedLocal.Read<LifecycleArchive>("lifecycle.json") ?? new LifecycleArchive();
                // Drops any stored copy of this session and sessions started over 14 days ago,
                // adds the current session, and keeps the 16 newest by start time.
                archive.Sessions = archive.Sessions.Where(s => s.Session != session.Session &&
                        s.StartedUtcMilliseconds > DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeMilliseconds())
                    .Prepend(session).OrderByDescending(s => s.StartedUtcMilliseconds).Take(16).ToList();
                // Pending failures are folded into the archive and reset before the write.
                archive.PersistenceFailures += failures; failures = 0;
                // An archive encoding to more than 2 MiB throws. The catch below counts that as a
                // failure, and nothing is written.
                if (Wire.Encode(archive).Length > 2 * 1024 * 1024) throw new InvalidDataException("Lifecycle history limit");
                protectedLocal.Write("lifecycle.json", archive); }
            finally { gate.ReleaseMutex(); } }
        catch (Exception error) when (error is not OutOfMemoryException) { failures++; }
    }

    /// <summary>
    /// The same limits as in Persist apply: schema 1, at most 16 sessions and 192 entries each.
    /// Exceeding them yields ReadFailed.
    /// </summary>
    public static LifecycleArchive Read(string dataRoot) { try {
        string directory = Path.Combine(dataRoot, "logs", "lifecycle");
        // A missing directory or file reports Unavailable rather than failure.
        if (!Directory.Exists(directory)) return new LifecycleArchive { Coverage = "Unavailable" };
        LifecycleArchive? archive = new ProtectedLocalState(directory).Read<LifecycleArchive>("lifecycle.json");
        if (archive is null) return new LifecycleArchive { Coverage = "Unavailable" };
        if (archive.Schema != 1 || archive.Sessions.Count > 16 || archive.Sessions.Any(session => session.Events.Count > 192))
            throw new InvalidDataException("Lifecycle history limit");
        // earlyRoot is set only after Begin in this process. Its archive is merged only if it
        // passes the same limits.
        if (earlyRoot is not null && Directory.Exists(earlyRoot)) {
            LifecycleArchive? early = new ProtectedLocalState(earlyRoot).Read<LifecycleArchive>("lifecycle.json");
            if (early is not null && early.Schema == 1 && early.Sessions.Count <= 16 &&
                early.Sessions.All(session => session.Events.Count <= 192))
                archive.Sessions = archive.Sessions.Concat(early.Sessions).GroupBy(session => session.Session)
                    .Select(group => group.OrderByDescending(session => session.Events.LastOrDefault()?.UtcMilliseconds ?? 0).First())
                    .OrderByDescending(session => session.StartedUtcMilliseconds).Take(16).ToList(); }
        // The 14-day filter runs after merging, so fewer than 16 sessions may remain.
        archive.Sessions = archive.Sessions.Where(s => s.StartedUtcMilliseconds >
            DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeMilliseconds()).ToList();
        // Adds failures not yet persisted, read with Interlocked because gate is not taken here.
        archive.PersistenceFailures += Interlocked.Read(ref failures);
        return archive; } catch (Exception error) when (error is not OutOfMemoryException) {
        // Any read error other than OutOfMemoryException becomes ReadFailed, with one extra
        // failure counted.
        return new LifecycleArchive { Coverage = "ReadFailed", PersistenceFailures = Interlocked.Read(ref failures) + 1 }; }
    }
}
