using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Diagnostics of a process without the client window (launcher, setup, update, uninstall). While a
/// session is open, traced records go to the data folder's journal (logs), tagged with the update
/// phase, and failures, requests, maintenance, journeys and timings to its support history
/// (logs/support). Only hooks nobody else holds are taken, and they are given back on Dispose.
/// </summary>
public sealed class DiagnosticSession : IDisposable
{
    private static readonly object gate = new();
    private static DiagnosticSession? active;
    private readonly DiagnosticJournal journal;
    private readonly SupportDiagnostics support;
    private readonly DiagnosticContext context;
    private readonly string owner;
    private readonly Action<DiagnosticRecord> sink;
    private readonly Action<DiagnosticWorkflow, string, Exception> failure;
    private readonly Action<DiagnosticWorkflow, string> completion;
    private readonly Action<DiagnosticRequest> request;
    private readonly Action<SupportMaintenance> maintenance;
    private readonly Action<JourneyWork, JourneyKind, string> journey;
    private readonly Action<JourneyTransfer, long> transfer;
    private readonly Action<OperationTimeRecord> timing;

    private DiagnosticSession(string dataRoot, string phase)
    {
        var logs = Path.Combine(dataRoot, "logs");
        journal = LocalDiagnostics.Open(logs);
        var version = typeof(DiagnosticSession).Assembly.GetName().Version!.ToString();
        support = new SupportDiagnostics(Path.Combine(logs, "support"), version);
        try { support.LoadHistory(); } catch (Exception error) when (error is not OutOfMemoryException) { }
        context = new DiagnosticContext { OPSVersion = version, WindowsVersion = Environment.OSVersion.Version.ToString(), UpdateState = phase };
        DiagnosticRules.Context(context);
        owner = Owner(dataRoot);
        sink = Append; failure = support.Failure; completion = support.WorkflowCompleted; request = support.Request;
        maintenance = support.Maintenance; journey = support.Journey; transfer = support.JourneyTransfer; timing = support.TimingCompleted;
        DiagnosticTrace.Sink ??= sink;
        DiagnosticTrace.LocalFailure ??= failure;
        DiagnosticTrace.LocalCompletion ??= completion;
        DiagnosticRequests.Sink ??= request;
        DiagnosticMaintenance.Sink ??= maintenance;
        DiagnosticJourney.Sink ??= journey;
        DiagnosticJourney.TransferSink ??= transfer;
        WorkTimeEstimate.Evidence ??= timing;
    }

    /// <summary>
    /// Opens a session for the phase ("Unknown", "Applying", "Healthy", "RollingBack"). Returns null
    /// when the data folder is missing or unreadable, or when a session is already open; diagnostics
    /// never stop the work they describe.
    /// </summary>
    public static DiagnosticSession? TryOpen(string dataRoot, string phase)
    {
        try
        {
            lock (gate)
            {
                if (active is not null || !Directory.Exists(dataRoot)) return null;
                return active = new DiagnosticSession(Path.GetFullPath(dataRoot), phase);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Records a failure of the launcher on a bound installation and its data. It never throws,
    /// because it runs inside catch blocks before rollback and before the error dialog.
    /// </summary>
    public static void ReportBoundFailure(string installation, string dataRoot, DiagnosticWorkflow workflow, Exception error)
    {
        try
        {
            using var session = TryOpen(dataRoot, UpdatePhase(installation));
            DiagnosticTrace.Write(workflow, DiagnosticAction.Failed, error);
        }
        catch (Exception reporting) when (reporting is not OutOfMemoryException) { }
    }

    /// <summary>The installation's update phase in the journal's vocabulary.</summary>
    private static string UpdatePhase(string installation)
    {
        try
        {
            var phase = new ApplicationUpdater(Path.Combine(installation, "bootstrap-state"), installation, Path.Combine(installation, "updates"),
                new ApplicationProcessGuard(Array.Empty<string>()), new Dictionary<string, PublicKey>()).Inspect()?.Phase;
            return phase switch { "Prepared" or "Applying" or "Healthy" or "RolledBack" => phase, "AwaitingHealth" => "Applying", _ => "Unknown" };
        }
        catch (Exception error) when (error is not OutOfMemoryException) { return "Unknown"; }
    }

    /// <summary>The approved owner of the device signed in on this data, so the client can deliver the records later.</summary>
    private static string Owner(string dataRoot)
    {
        try
        {
            var identity = Path.Combine(dataRoot, "identity");
            if (!File.Exists(Path.Combine(identity, "identity.dat")) || !File.Exists(Path.Combine(identity, "session.dat"))) return "";
            var configuration = Wire.Decode<OPSConfiguration>(File.ReadAllBytes(Path.Combine(dataRoot, "connection.json")))!;
            using var device = new DeviceClient(new ProtectedLocalState(identity), configuration, null);
            return device.ApprovedDiagnosticOwner;
        }
        catch (Exception error) when (error is not OutOfMemoryException) { return ""; }
    }

    private void Append(DiagnosticRecord record)
    {
        record.Context = Wire.Decode<DiagnosticContext>(Wire.Encode(context))!;
        journal.Append(record, owner);
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (active != this) return;
            active = null;
            // Delegates compare by target and method, so only this session's hooks are cleared.
            if (DiagnosticTrace.Sink == sink) DiagnosticTrace.Sink = null;
            if (DiagnosticTrace.LocalFailure == failure) DiagnosticTrace.LocalFailure = null;
            if (DiagnosticTrace.LocalCompletion == completion) DiagnosticTrace.LocalCompletion = null;
            if (DiagnosticRequests.Sink == request) DiagnosticRequests.Sink = null;
            if (DiagnosticMaintenance.Sink == maintenance) DiagnosticMaintenance.Sink = null;
            if (DiagnosticJourney.Sink == journey) DiagnosticJourney.Sink = null;
            if (DiagnosticJourney.TransferSink == transfer) DiagnosticJourney.TransferSink = null;
            if (WorkTimeEstimate.Evidence == timing) WorkTimeEstimate.Evidence = null;
            try { support.Save(support.Snapshot(closed: true)); }
            catch (Exception error) when (error is not OutOfMemoryException) { }
        }
    }
}
