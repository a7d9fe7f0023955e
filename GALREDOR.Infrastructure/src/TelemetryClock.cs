/*
 * Pairs a server Date sample with a local monotonic time so client-reported completion times can
 * be bounded by the server clock. Observe records samples, and Completion accepts values only
 * against a fresh, usable sample.
 */
using System;
using System.Diagnostics;
using System.Net.Http.Headers;

namespace GALREDOR.Infrastructure;

internal sealed class TelemetryClock
{
    private readonly Func<double> seconds;
    private readonly object gate=new();
    private DateTimeOffset? sample;
    private double sampledAt;

    internal TelemetryClock(Func<double> seconds=null)
        => this.seconds=seconds??(()=>Stopwatch.GetTimestamp()/(double)Stopwatch.Frequency);

    internal void Observe(DateTimeOffset? date,TimeSpan? age)
    {
        lock(gate)
        {
            // A missing or pre-epoch date, or a nonzero Age header, clears the sample.
            sample=date==null || date.Value.ToUnixTimeSeconds()<0 || (age.HasValue && age.Value!=TimeSpan.Zero)
                ? (DateTimeOffset?)null
                : date.Value;
            sampledAt=seconds();
        }
    }

    internal long? Completion(long? value)
    {
        lock(gate)
        {
            // Example: sample 1000 taken 20 seconds ago keeps values up to 1025 and nulls 1026;
            // samples older than 300 seconds null everything.
            double remote=seconds()-sampledAt;
            return value.HasValue && value.Value>=0 && sample.HasValue &&
                   remote>=0 && remote<=300 && !double.IsNaN(remote) && !double.IsInfinity(remote)
                   ? (value.Value>sample.Value.ToUnixTimeSeconds()+remote+5 ? null : value)
                   : null;
        }
    }
}
