/*
 * Holds one maintenance job's fixed definition: a name, a positive interval, a run delegate that
 * returns success, and a stop-on-failure flag. It also carries internal scheduling and result
 * fields that other code updates. The constructor rejects a blank name, a non-positive interval or
 * a null delegate.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class MaintenanceJob
{
    internal long Revision;
    internal int Failures;
    internal TimeSpan NotBefore;
    internal TimeSpan ServerNotBefore;
    internal TimeSpan StartedAt;
    public string Name { get; }
    public TimeSpan Interval { get; }
    public bool StopOnFailure { get; }
    internal Func<CancellationToken, Task<bool>> Run { get; }
    public TimeSpan NextDue { get; internal set; }
    /// <summary>
    /// Starts at -1 while Revision starts at 0, so the two differ before any completion is
    /// recorded.
    /// </summary>
    internal long CompletedRevision = -1;
    internal MaintenanceJobEvidence Evidence = new();
    public string State { get; internal set; } = "Unknown";

    public MaintenanceJob(string name, TimeSpan interval, Func<CancellationToken, Task<bool>> run, bool stopOnFailure = false)
    {
        if (string.IsNullOrWhiteSpace(name) || interval <= TimeSpan.Zero)
            throw new ArgumentException("Invalid maintenance job");
        Name = name;
        Interval = interval;
        Run = run ?? throw new ArgumentNullException(nameof(run));
        StopOnFailure = stopOnFailure;
    }
}
