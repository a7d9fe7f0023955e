using System.Diagnostics;

namespace GALREDOR.Desktop;

// File owner: network download rate over the last seconds of an active transfer.
public sealed class DownloadRateMeter
{
    private const double Window = 5;
    private readonly Func<double> seconds;
    private readonly object gate = new();
    private readonly Queue<(double At, long Bytes)> samples = new();
    private bool active;
    private double activeSince;

    public DownloadRateMeter(Func<double>? monotonicSeconds)
    {
        var clock = Stopwatch.StartNew();
        seconds = monotonicSeconds ?? (() => clock.Elapsed.TotalSeconds);
    }

    /// <summary>Switching on or off starts a new measurement.</summary>
    public void SetActive(bool value)
    {
        lock (gate)
        {
            if (active == value) return;
            active = value;
            activeSince = seconds();
            samples.Clear();
        }
    }

    public void Received(long bytes)
    {
        if (bytes <= 0) return;
        lock (gate)
        {
            if (!active) return;
            samples.Enqueue((seconds(), bytes));
        }
    }

    /// <summary>Null while inactive or before the first second of a transfer.</summary>
    public double? BytesPerSecond
    {
        get
        {
            lock (gate)
            {
                var now = seconds();
                while (samples.Count > 0 && samples.Peek().At < now - Window) samples.Dequeue();
                var span = Math.Min(Window, now - activeSince);
                return !active || span < 1 ? null : samples.Sum(s => s.Bytes) / span;
            }
        }
    }
}
