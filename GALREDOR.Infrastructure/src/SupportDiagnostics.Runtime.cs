/*
 * Records this process's diagnostic history in one SupportReport whose lists are bounded, and
 * persists it beside earlier sessions. Each recording method takes the gate lock, appends, and
 * once a cap is passed removes the oldest entry and bumps the matching Omitted counter.
 * LoadHistory fills the earlier sessions that Snapshot and TimingHistory read, so it must run
 * first for them to appear. Snapshot returns a decoded copy trimmed to a byte budget, and Save
 * merges such an archive into the stored file under a named mutex through Locked. The static
 * helpers describe folders, exceptions and the machine by kinds, codes and volume facts, leaving
 * out paths and message text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Bounded support history of this process: samples, failure chains, requests, maintenance,
/// timings and journeys. It is filled through the process-wide diagnostic sinks and persisted with
/// up to eight sessions of the last 14 days in "support-history.json".
/// </summary>
public sealed class SupportDiagnostics
{
    const string FileName = "support-history.json";
    /// <summary>
    /// Caps on each list of the current report. HistoryBytes is 4,194,304 bytes (4 MiB) and
    /// RetentionSeconds is 1,209,600 (14 days). Sessions counts the current session too, so at most
    /// seven earlier ones are loaded.
    /// </summary>
    const int Sessions = 8, Samples = 180, Failures = 64, FailureGroups = 32, Requests = 128, FailedRequests = 64,
        MaintenanceRuns = 64, Timings = 32, ChainDepth = 8, FrameLimit = 12, HistoryBytes = 4 << 20, RetentionSeconds = 14 * 86400;
    /// <summary>
    /// Full path of the history folder. It keys the cross-process mutex, roots ProtectedLocalState,
    /// and its grandparent is taken as the data folder for lifecycle history.
    /// </summary>
    readonly string directory;
    readonly Func<PerformanceReport?>? performance;
    /// <summary>
    /// Guards current and history within this process; the file itself is guarded by the mutex in
    /// Locked.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Started at construction, so every ElapsedMilliseconds value is relative to the creation of
    /// this instance.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// This session's report; it is mutated only while gate is held.
    /// </summary>
    readonly SupportReport current;
    /// <summary>
    /// Replaced as a whole by LoadHistory and only read elsewhere.
    /// </summary>
    List<SupportReport> history = [];

    public SupportDiagnostics(string directory, string version, Func<PerformanceReport?>? performance = null)
    {
        // Resolving to a full path makes different relative spellings of one folder produce the
        // same mutex name.
        this.directory = Path.GetFullPath(directory); this.performance = performance;
        // The lifecycle session names the report when one is running; the generated id is the fallback.
        current = new SupportReport { OPSVersion = version, Environment = CaptureEnvironment() };
        // The pattern accepts only a non-null, non-empty session id.
        if (LifecycleDiagnostics.SessionId is { Length: > 0 } session) current.Session = session;
    }

    /// <summary>Describes a target folder by role and volume facts only, never by its path.</summary>
    public static SupportTarget Target(string kind, string path)
    {
        // The role is set before anything can fail, so a failing path still yields a target
        // carrying its role.
        var target = new SupportTarget { Role = kind };
        try
        {
            var full = Path.GetFullPath(path);
            // Trailing separators are trimmed first, or a path ending in a separator would give an
            // empty name and be classed as "Other".
            var name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            target.ProfileFolderKind = name.Equals("DCS", StringComparison.OrdinalIgnoreCase) ? "DCS"
                : name.Equals("DCS.openbeta", StringComparison.OrdinalIgnoreCase) ? "DCS.openbeta" : "Other";
            target.Exists = Directory.Exists(full);
            // The reparse flag is read only for an existing folder; otherwise it keeps its
            // default.
            if (target.Exists) target.ReparsePoint = new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint);
            var drive = new DriveInfo(Path.GetPathRoot(full)!);
            target.DriveType = drive.DriveType.ToString();
            if (drive.IsReady)
            {
                target.FileSystem = drive.DriveFormat; target.AvailableBytes = drive.AvailableFreeSpace; target.TotalBytes = drive.TotalSize;
                // Available is true only when the drive is ready and the folder exists.
                target.Available = target.Exists;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        // After one of the caught exceptions, the fields filled before the failure are kept and
        // the rest stay at their defaults.
        return target;
    }

    /// <summary>Reads the stored sessions of earlier runs; this session's own entry is left out.</summary>
    public void LoadHistory()
    {
        // A history that reads as null becomes a default archive, which still has to pass the
        // schema check below.
        var archive = Locked(state => state.Read<SupportArchive>(FileName)) ?? new SupportArchive();
        if (archive.Schema != 1 || archive.Sessions is null) throw new InvalidDataException("Invalid support history");
        var floor = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - RetentionSeconds;
        // Keeps sessions other than this one that started strictly after the floor, newest first,
        // at most seven. A session started exactly 1,209,600 seconds ago is dropped.
        lock (gate) history = archive.Sessions.Where(s => s is not null && s.Session != current.Session && s.StartedUtc > floor)
            .OrderByDescending(s => s.StartedUtc).Take(Sessions - 1).ToList();
    }

    /// <summary>
    /// This session first, then the earlier ones, with the lifecycle history of the same data folder
    /// (the folder is "&lt;data&gt;/logs/support"); all entries are copies.
    /// </summary>
    public SupportArchive Snapshot(bool closed = false, SupportOperation? operation = null)
    {
        // The performance callback runs before the lock is taken, so it never runs while gate is
        // held.
        var report = performance?.Invoke();
        // For a directory of "<data>/logs/support", two GetDirectoryName calls yield "<data>".
        var lifecycle = LifecycleDiagnostics.Read(Path.GetDirectoryName(Path.GetDirectoryName(directory))!);
        // The lifecycle bytes are reserved first. If lifecycle encodes to 100,000 bytes, the
        // sessions may take up to 4,094,304.
        var budget = HistoryBytes - Wire.Encode(lifecycle).Length;
        lock (gate)
        {
            if (operation is not null) current.Current = operation;
            current.Performance = report;
            current.SnapshotUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Sequence counts snapshots, so a later snapshot of the same session can be told
            // apart.
            current.Sequence++;
            current.ClosedNormally = closed;
            // Earlier sessions are left out from the oldest on while the archive exceeds 4 MiB, the
            // bound a diagnostic package accepts.
            var sessions = new List<SupportReport> { current };
            sessions.AddRange(history);
            var bytes = Wire.Encode(new SupportArchive { Sessions = sessions });
            // History is ordered newest first, so removing from the end drops the oldest. The
            // current session is always kept, even when it alone exceeds the budget.
            while (bytes.Length > budget && sessions.Count > 1) { sessions.RemoveAt(sessions.Count - 1); bytes = Wire.Encode(new SupportArchive { Sessions = sessions }); }
            // Decoding the encoded bytes builds new objects, so later recording into current does
            // not change the returned archive.
            var archive = Wire.DecodeMetadata<SupportArchive>(bytes)!;
            archive.Lifecycle = lifecycle;
            // The journey summary is computed over the sessions that survived trimming and is
            // stored only on the first, the current one.
            archive.Sessions[0].JourneySummary = SupportJourneys.Summarize(archive.Sessions);
            return archive;
        }
    }

    /// <summary>
    /// Merges the archive's sessions into the stored history, replacing entries of the same session,
    /// dropping sessions older than 14 days and the oldest past eight or past 4 MiB.
    /// </summary>
    public void Save(SupportArchive archive)
    {
        var floor = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - RetentionSeconds;
        Locked<object?>(state =>
        {
            SupportArchive stored;
            try { stored = state.Read<SupportArchive>(FileName) ?? new SupportArchive(); }
            // An unreadable history is replaced rather than blocking every later save.
            catch (Exception error) when (error is InvalidDataException or System.Text.Json.JsonException or CryptographicException) { stored = new SupportArchive(); }
            // Sessions present in the incoming archive replace stored entries with the same
            // session id.
            var names = archive.Sessions.Select(s => s.Session).ToHashSet(StringComparer.Ordinal);
            // The incoming sessions come first, then the remaining stored ones. All are filtered
            // by age and reordered newest first before the cap of eight applies.
            var merged = new SupportArchive
            {
                Sessions = archive.Sessions.Concat((stored.Sessions ?? []).Where(s => s is not null && !names.Contains(s.Session)))
                    .Where(s => s.StartedUtc > floor).OrderByDescending(s => s.StartedUtc).Take(Sessions).ToList()
            };
            while (merged.Sessions.Count > 1 && Wire.Encode(merged).Length > HistoryBytes) merged.Sessions.RemoveAt(merged.Sessions.Count - 1);
            // The write happens inside Locked, so a concurrent saver cannot interleave between
            // this read and this write.
            state.Write(FileName, merged);
            return null;
        });
    }

    /// <summary>Records one failure chain without message text; the delegate shape of DiagnosticTrace.LocalFailure.</summary>
    public void Failure(DiagnosticWorkflow workflow, string operationId, Exception error)
    {
        // Recording must not disturb the failing workflow, so every exception except
        // OutOfMemoryException is swallowed.
        try
        {
            var failure = new SupportFailure
            {
                OriginId = FailureOrigin.Id(error), Workflow = workflow.ToString(), OperationId = operationId,
                ElapsedMilliseconds = clock.Elapsed.TotalMilliseconds, Deferred = error is IDiagnosticDeferred
            };
            // Follows only InnerException, at most eight levels; deeper causes are not recorded.
            var depth = 0;
            for (Exception? item = error; item is not null && depth < ChainDepth; item = item.InnerException, depth++)
                failure.Exceptions.Add(Describe(item));
            lock (gate)
            {
                // The failure is stamped with the operation state last set by Sample or Snapshot.
                var state = current.Current;
                failure.ContentState = state.ContentState; failure.PublisherState = state.PublisherState; failure.UpdateHealth = state.UpdateHealth;
                failure.Operation = new SupportFaultOperation
                {
                    Phase = state.ContentPhase, PackageId = state.ActivePackageId, ObservedUtc = failure.Utc, PreparedFiles = state.PreparedFiles,
                    PreparationFiles = state.PreparationFiles, QueuedOperations = state.QueuedOperations, InstallationStage = state.InstallationStage,
                    RecoveryFailures = state.AutomaticRecoveryFailures, AdministratorRequired = state.AdministratorRequired
                };
                current.TotalFailures++;
                current.Failures.Add(failure);
                // Only the newest 64 failures are kept, but TotalFailures keeps counting every
                // one.
                if (current.Failures.Count > Failures) { current.Failures.RemoveAt(0); current.OmittedFailures++; }
                var reason = failure.Exceptions.FirstOrDefault()?.Reason ?? "Unclassified";
                // Groups are keyed by workflow and the outermost exception's reason, for example
                // "Install|Storage".
                var key = failure.Workflow + "|" + reason;
                var group = current.FailureGroups.FirstOrDefault(g => g.Key == key);
                if (group is null)
                {
                    // With 32 groups already present, a new key is only counted as omitted and the
                    // method returns. The failure stays in the Failures list.
                    if (current.FailureGroups.Count >= FailureGroups) { current.OmittedFailureGroupEvents++; return; }
                    current.FailureGroups.Add(group = new SupportFailureGroup { Key = key, Workflow = failure.Workflow, Reason = reason, FirstUtc = failure.Utc });
                }
                // Existing groups count every repeat and move LastUtc forward.
                group.Count++; group.LastUtc = failure.Utc;
            }
        }
        catch (Exception recording) when (recording is not OutOfMemoryException) { }
    }

    /// <summary>Marks earlier failures of the workflow as followed by a success; they keep their own label.</summary>
    public void WorkflowCompleted(DiagnosticWorkflow workflow, string operationId)
    {
        // Failures of the same operation id are not marked, and a failure keeps the first later
        // success it is given.
        var name = workflow.ToString(); var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (gate)
            foreach (var failure in current.Failures.Where(f => f.Workflow == name && f.OperationId != operationId && f.LaterWorkflowSuccessUtc is null))
            { failure.LaterWorkflowSuccessUtc = now; failure.LaterWorkflowOperationId = operationId; }
    }

    /// <summary>Keeps recent requests and, apart from them, the unexpected failures; a success marks earlier failures it follows.</summary>
    public void Request(DiagnosticRequest request)
    {
        lock (gate)
        {
            // A completed request marks earlier failed requests with the same endpoint and method.
            if (request.Completed)
                foreach (var failed in current.FailedRequests.Where(f => f.Endpoint == request.Endpoint && f.Method == request.Method))
                {
                    // The ??= keeps the first later success rather than the latest.
                    failed.LaterEndpointSuccessUtc ??= request.Utc;
                    // The same logical request succeeded on a later attempt.
                    if (request.Observation is { GroupId.Length: > 0 } done && failed.Observation?.GroupId == done.GroupId && failed.LaterAttemptSuccessUtc is null)
                    { failed.LaterAttemptSuccessUtc = request.Utc; failed.SuccessfulClientRequestId = done.ClientRequestId; }
                }
            current.Requests.Add(request);
            if (current.Requests.Count > Requests) { current.Requests.RemoveAt(0); current.OmittedRequests++; }
            // Successful requests and expected denials stay only in Requests, never in
            // FailedRequests.
            if (request.Completed || request.ExpectedDenial) return;
            current.FailedRequests.Add(request);
            if (current.FailedRequests.Count > FailedRequests) { current.FailedRequests.RemoveAt(0); current.OmittedFailedRequests++; }
        }
    }

    public void Maintenance(SupportMaintenance run)
    {
        lock (gate)
        {
            current.Maintenance.Add(run);
            // Keeps the newest 64 maintenance runs.
            if (current.Maintenance.Count > MaintenanceRuns) { current.Maintenance.RemoveAt(0); current.OmittedMaintenance++; }
        }
    }

    /// <summary>The key arrives hashed from DiagnosticJourney.</summary>
    public void Journey(JourneyWork work, JourneyKind kind, string key)
    {
        lock (gate)
        {
            current.JourneyEvents.Add(new JourneyEvent { Utc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ElapsedMilliseconds = clock.Elapsed.TotalMilliseconds, Key = key, Kind = kind, Work = work });
            // The journey cap comes from SupportJourneys, so it matches the limit the summarizer
            // uses.
            if (current.JourneyEvents.Count > SupportJourneys.MaximumEvents) { current.JourneyEvents.RemoveAt(0); current.OmittedJourneyEvents++; }
        }
    }

    public void JourneyTransfer(JourneyTransfer kind, long bytes)
    {
        lock (gate)
        {
            // The list gains at most one entry per transfer kind; Count and Bytes accumulate
            // across calls.
            var total = current.JourneyTransfers.FirstOrDefault(t => t.Kind == kind);
            if (total is null) current.JourneyTransfers.Add(total = new JourneyTransferTotal { Kind = kind });
            total.Count++; total.Bytes += bytes;
        }
    }

    /// <summary>Running timings are updated in place by id, so active and finished ones share the list.</summary>
    public void TimingCompleted(OperationTimeRecord record)
    {
        lock (gate)
        {
            var index = current.Timings.FindIndex(t => t.Id == record.Id);
            // A replaced record keeps its original position, so trimming removes timings in order
            // of first arrival.
            if (index >= 0) { current.Timings[index] = record; return; }
            current.Timings.Add(record);
            if (current.Timings.Count > Timings) { current.Timings.RemoveAt(0); current.OmittedTimings++; }
        }
    }

    /// <summary>Finished timings of this and earlier sessions, newest first, as the basis of estimates.</summary>
    public IEnumerable<OperationTimeRecord> TimingHistory()
    {
        // Only completed timings count. The encode and decode round trip returns copies, and
        // ToList builds them while the lock is still held.
        lock (gate)
            return current.Timings.Concat(history.SelectMany(s => s.Timings)).Where(t => t.Outcome == "Completed")
                .OrderByDescending(t => t.StartedUtc).Select(t => Wire.Decode<OperationTimeRecord>(Wire.Encode(t))!).ToList();
    }

    /// <summary>One resource sample with the operation state; the delay is how late the sampling tick ran.</summary>
    public void Sample(SupportOperation operation, double dispatcherDelayMilliseconds)
    {
        // Process and runtime readings are taken before the lock so the lock is held only for the
        // list update.
        var sample = new SupportSample { ElapsedMilliseconds = clock.Elapsed.TotalMilliseconds, DispatcherDelayMilliseconds = dispatcherDelayMilliseconds, Operation = operation };
        // The Process object is disposed to release its handle after reading.
        using (var process = Process.GetCurrentProcess())
        {
            sample.CpuMilliseconds = process.TotalProcessorTime.TotalMilliseconds; sample.WorkingSetBytes = process.WorkingSet64;
            sample.PrivateBytes = process.PrivateMemorySize64; sample.Threads = process.Threads.Count; sample.Handles = process.HandleCount;
        }
        // Passing false reads managed memory without forcing a collection.
        sample.ManagedBytes = GC.GetTotalMemory(false);
        ThreadPool.GetAvailableThreads(out var workers, out var ports);
        sample.AvailableWorkerThreads = workers; sample.AvailableCompletionPortThreads = ports;
        sample.Gen0Collections = GC.CollectionCount(0); sample.Gen1Collections = GC.CollectionCount(1); sample.Gen2Collections = GC.CollectionCount(2);
        sample.NetworkAvailable = NetworkInterface.GetIsNetworkAvailable();
        lock (gate)
        {
            // Each sample also becomes the current operation state that later failures copy.
            current.Current = operation;
            current.Samples.Add(sample);
            if (current.Samples.Count > Samples) { current.Samples.RemoveAt(0); current.OmittedSamples++; }
        }
    }

    /// <summary>The previous inventory's last report is kept beside the new one so the two can be compared.</summary>
    public void Storage(SupportStorageReport report)
    {
        lock (gate)
        {
            // A report with a new inventory id moves the old one into PreviousStorage; the same id
            // only overwrites. Reports A1, A2 and B1 leave PreviousStorage at A2 and Storage at
            // B1.
            if (current.Storage?.InventoryId != report.InventoryId) current.PreviousStorage = current.Storage;
            current.Storage = report;
            if (report.Finished) current.LastStorageFinishedUtc = report.SnapshotUtc;
        }
    }

    /// <summary>
    /// Inspects the installation's update state and records the update journey: an update that became
    /// healthy completes it, a rolled back one fails it.
    /// </summary>
    public Task InspectAsync(string installation, IReadOnlyDictionary<string, PublicKey> keys, CancellationToken ct) => Task.Run(() =>
    {
        var update = new ApplicationUpdater(Path.Combine(installation, "bootstrap-state"), installation, Path.Combine(installation, "updates"),
            new ApplicationProcessGuard(Array.Empty<string>()), keys).Inspect();
        // Inspect takes no token, so cancellation is checked only after it returns.
        ct.ThrowIfCancellationRequested();
        // Without an update record or operation id there is no journey to record.
        if (update is null || update.Operation == "") return;
        // Any phase other than the three listed is recorded as Started.
        var kind = update.Phase switch { "Healthy" => JourneyKind.Completed, "RolledBack" => JourneyKind.Failed, "Prepared" => JourneyKind.Prepared, _ => JourneyKind.Started };
        // The operation id is hashed before use, like the keys that reach Journey.
        Journey(JourneyWork.ApplicationUpdate, kind, Wire.Hash(Encoding.UTF8.GetBytes(update.Operation)));
    }, ct);

    /// <summary>Runs work on the stored history under a mutex shared by every process writing this folder.</summary>
    T Locked<T>(Func<ProtectedLocalState, T> work)
    {
        using Mutex mutex = new(false, "Local\\CYVATO.Support." + Wire.Hash(Encoding.UTF8.GetBytes(directory.ToUpperInvariant())));
        bool locked;
        // Waits up to five seconds; an abandoned mutex still grants ownership.
        try { locked = mutex.WaitOne(TimeSpan.FromSeconds(5)); } catch (AbandonedMutexException) { locked = true; }
        if (!locked) throw new IOException("Support history is busy");
        // The mutex is released in finally, whether the work returns or throws.
        try { return work(new ProtectedLocalState(directory)); }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Captures type, HResult, reason, status codes and typed evidence, but never the message text.
    /// Evidence is copied through an encode and decode round trip.
    /// </summary>
    static SupportException Describe(Exception error)
    {
        var item = new SupportException
        {
            Type = error.GetType().FullName ?? "", HResult = error.HResult, Reason = Reason(error),
            HttpStatus = (error as ServerApiException)?.Status ?? (error as RemoteRequestException)?.Status,
            NativeError = (error as Win32Exception)?.NativeErrorCode,
            Remote = error is IRemoteDiagnosticFailure remote ? Wire.Decode<RemoteFailureEvidence>(Wire.Encode(remote.Evidence)) : null,
            LocalEvidence = error is ILocalDiagnosticFailure local ? Wire.Decode<LocalFailureEvidence>(Wire.Encode(local.Evidence)) : null,
            Context = error is IFailureContext context ? Wire.Decode<FailureContext>(Wire.Encode(context.Context)) : null
        };
        // Only frames of the application's own types, with the IL offset and the module build id.
        foreach (var frame in new StackTrace(error, false).GetFrames() ?? [])
        {
            var method = frame.GetMethod(); var type = method?.DeclaringType;
            // Frames without a method or declaring type are skipped, as are those outside the
            // GALREDOR namespace.
            if (type?.FullName is not { } name || !name.StartsWith("GALREDOR.", StringComparison.Ordinal)) continue;
            item.Frames.Add(new SupportFrame { Symbol = name + "." + method!.Name, IlOffset = frame.GetILOffset(), BuildId = method.Module.ModuleVersionId.ToString("N") });
            // Stops at twelve frames.
            if (item.Frames.Count == FrameLimit) break;
        }
        return item;
    }
    /// <summary>
    /// Arms are tried in order, so a TaskCanceledException reports Cancelled and a
    /// FileNotFoundException reports Storage. The Sqlite exception is matched by its type name.
    /// </summary>
    static string Reason(Exception error) => error switch
    {
        OperationCanceledException => "Cancelled",
        UnauthorizedAccessException => "AccessDenied",
        CryptographicException => "Cryptography",
        InvalidDataException or ArgumentException or System.Text.Json.JsonException => "InvalidData",
        HttpRequestException or ServerApiException or AuthorizationUnavailableException => "Network",
        TimeoutException => "Timeout",
        IOException => "Storage",
        Win32Exception => "Windows",
        _ when error.GetType().FullName == "Microsoft.Data.Sqlite.SqliteException" => "Database",
        _ => "Unclassified"
    };

    static SupportEnvironment CaptureEnvironment()
    {
        // Math.Max keeps a negative memory figure from wrapping around when cast to ulong.
        var environment = new SupportEnvironment
        {
            WindowsVersion = Environment.OSVersion.Version.ToString(), RuntimeVersion = Environment.Version.ToString(),
            Culture = CultureInfo.CurrentCulture.Name, UICulture = CultureInfo.CurrentUICulture.Name,
            OperatingSystem64Bit = Environment.Is64BitOperatingSystem, Process64Bit = Environment.Is64BitProcess,
            LogicalProcessors = Environment.ProcessorCount, UtcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes,
            PhysicalMemoryBytes = (ulong)Math.Max(0, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes), StopwatchFrequency = Stopwatch.Frequency
        };
        // Elevation is checked only on Windows; a security or access failure leaves Elevated at
        // its default.
        if (OperatingSystem.IsWindows())
            try { using var user = System.Security.Principal.WindowsIdentity.GetCurrent(); environment.Elevated = new System.Security.Principal.WindowsPrincipal(user).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch (Exception error) when (error is SecurityException or UnauthorizedAccessException) { }
        // Lists assemblies loaded at construction time whose names start with GALREDOR, plus
        // CYVATO_Bootstrap, each with its module version id as build id.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name?.StartsWith("GALREDOR", StringComparison.Ordinal) == true || a.GetName().Name == "CYVATO_Bootstrap"))
            environment.Components.Add(new SupportComponent { Name = assembly.GetName().Name!, Version = assembly.GetName().Version?.ToString() ?? "", BuildId = assembly.ManifestModule.ModuleVersionId.ToString("N") });
        // Only link type and speed; names and addresses stay out.
        try
        {
            // At most eight interfaces that are up and not loopback are listed.
            foreach (var link in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Take(8))
                environment.NetworkLinks.Add(new SupportNetworkLink { Type = link.NetworkInterfaceType.ToString(), SpeedBitsPerSecond = link.Speed });
        }
        catch (NetworkInformationException) { }
        return environment;
    }
}
