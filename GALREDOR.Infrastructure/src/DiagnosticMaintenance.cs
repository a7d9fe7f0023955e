using System.Diagnostics;
namespace GALREDOR.Infrastructure;

/// <summary>Timing and counts recorded for one bounded cleanup action.</summary>
public sealed class SupportMaintenance
{
    public long Utc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); public DiagnosticMaintenanceKind Kind { get; set; }
    public bool Completed { get; set; }
    public int RemovedFiles { get; set; }
    public long RemovedBytes { get; set; }
    /// <summary>Referenced, necessarily unverified bytes examined by an unreferenced-file cleanup; never a cleanup target.</summary>
    public long ReferencedBytes { get; set; }
    public long UnreferencedBytes { get; set; }
    public int PreservedUnverifiedFiles { get; set; }
    public int NotDueFiles { get; set; }
    public double Milliseconds { get; set; }
    public int? HResult { get; set; }
    public string Deferred { get; set; } = "";
}

/// <summary>Runs a cleanup action and reports its record.</summary>
public static class DiagnosticMaintenance
{
    /// <summary>Runner-installed metrics hook; never part of cleanup behavior.</summary>
    public static Action<SupportMaintenance>? Sink { get; set; }
    /// <summary>
    /// Each removal callback increments RemovedFiles, so the count reflects the callbacks rather
    /// than the returned value.
    /// </summary>
    public static int Run(DiagnosticMaintenanceKind kind, Func<Action, int> action) => RunDetailed(kind, record => action(() => record.RemovedFiles++));
    public static int RunDetailed(DiagnosticMaintenanceKind kind, Func<SupportMaintenance, int> action)
    {
        var record = new SupportMaintenance { Kind = kind }; var clock = Stopwatch.StartNew();
        // Completed is set only when the action returns; a thrown exception records its HResult
        // and is rethrown unchanged.
        try { var removed = action(record); record.Completed = true; return removed; }
        catch (Exception catchValue) { record.HResult = catchValue.HResult; throw; }
        finally { record.Milliseconds = clock.Elapsed.TotalMilliseconds; try { Sink?.Invoke(record); } catch (Exception catchValue) when (catchValue is not OutOfMemoryException) { } }
    }
}
