/*
 * Wraps a WorkTimeEstimate labeled "LocalPreparation", feeding it completed and total counts and
 * exposing its detail text for the check and preparation phase.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class LocalWorkEstimate
{
    readonly WorkTimeEstimate estimate;
    public LocalWorkEstimate(Func<double>? monotonicSeconds = null) => estimate = new(monotonicSeconds, "LocalPreparation");
    public void Reset() => estimate.Reset();
    public void Report(long completed, long count) => estimate.Report(completed, count, null, 0.01);
    public string? Detail => estimate.Detail("Prüfung/Vorbereitung");
}
