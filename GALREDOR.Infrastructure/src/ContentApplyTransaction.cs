/*
 * Provides the file-level pieces of a content apply transaction: pinning overlay files, gating
 * overlay work on a target, the sync request and state records, and timing estimates.
 * OverlayFilePin opens a file through a native handle, rejects linked or flagged files, and
 * records its identity, hash and size as FileEvidence; it can then rename the file through that
 * same handle. OverlayPins owns a set of pins and disposes them together. OverlayGate holds a
 * named local gate for a target only while no withdrawal is pending and the livery handoff is
 * stable. OperationTiming turns progress reports and past completed runs into remaining-time
 * estimates.
 */
using GALREDOR.Core;
using GALREDOR.Protocol;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace GALREDOR.Infrastructure;

sealed class OverlayFilePin : IDisposable
{
    readonly FileStream stream;
    readonly OverlayHashCache? cache;
    /// <summary>
    /// Not readonly because Rename moves the pin, and later cache updates need the current
    /// location.
    /// </summary>
    string path;

    public FileEvidence Evidence { get; }

    public OverlayFilePin(string path, string relative, bool owned, OverlayHashCache? cache = null)
    {
        this.path = path;
        this.cache = cache;
        // Reparse points are checked before the handle is opened, so the handle is taken on the
        // path that passed the check.
        SafePaths.EnsureNoReparsePoints(path);
        SafeFileHandle handle = NativeFiles.CreateFile(Path.GetFullPath(path), 0x80010000u, 1u, nint.Zero, 3u, 0x00200000u, nint.Zero);
        // The invalid handle is disposed before throwing; the exception carries the native
        // last-error code.
        if (handle.IsInvalid) { handle.Dispose(); throw new Win32Exception(Marshal.GetLastWin32Error()); }
        try
        {
            NativeFiles.ByHandleInfo info = NativeFiles.Info(handle);
            // Files with a link count other than one, or with any attribute in this mask, are
            // refused. Evidence for such a file could describe content that is also reachable
            // through another path.
            if (info.Links != 1 || (info.Attributes & 0x410) != 0) throw new IOException("Linked overlay files are unsupported");
            stream = new FileStream(handle, FileAccess.Read);
            string identity = NativeFiles.Identity(handle);
            // With a cache, the hash lookup is keyed by path, open stream and file identity;
            // without one, the whole stream is hashed directly.
            Evidence = new FileEvidence { Path = relative, Identity = identity, Hash = cache is null ? Wire.Hash(stream) : cache.ReadHash(path, stream, identity, default), Size = stream.Length, InstalledByOPS = owned };
        }
        catch { stream?.Dispose(); handle.Dispose(); throw; }
    }

    public void Rename(string destination)
    {
        // The rename goes through the open handle, so it moves the pinned file itself rather than
        // whatever the path now names.
        NativeFiles.Rename(stream.SafeFileHandle, destination);
        // The cache is told about the move while the field still holds the old path, before that
        // field is updated.
        cache?.Moved(path, destination, stream, Evidence);
        path = destination;
    }

    public void Dispose() => stream.Dispose();
}

sealed class OverlayPins : IDisposable
{
    readonly List<IDisposable> items = [];
    public T Add<T>(T item) where T : IDisposable { items.Add(item); return item; }
    /// <summary>
    /// Items are disposed in reverse order of addition, so later pins are released before the ones
    /// added earlier.
    /// </summary>
    public void Dispose() { for (int i = items.Count - 1; i >= 0; i--) items[i].Dispose(); }
}

sealed class OverlayGate : IDisposable
{
    readonly LocalOperationGate gate;

    public OverlayGate(string target, string? withdrawal = null, string? handoff = null)
    {
        // The gate is taken before the safety checks, so no withdrawal or handoff can start
        // between a passed check and the overlay work.
        gate = new("Global\\GALREDOR.Overlay.", target);
        try
        {
            ContentWithdrawalSafety.RequireNoPending(target, withdrawal);
            LiveryHandoffSafety.RequireStable(target, handoff);
        }
        catch { gate.Dispose(); throw; }
    }

    public void Dispose() => gate.Dispose();
}

/// <summary>
/// Replayed is left out of the JSON when it is false.
/// </summary>
public sealed class ModSyncStage { public bool Ready { get; set; } public bool Retained { get; set; } [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] public bool Replayed { get; set; } public ModGroupBinding Binding { get; set; } = new(); }
public sealed class ModSyncRequest { public string Id { get; set; } = ""; public string Phase { get; set; } = ""; public string Mode { get; set; } = ""; public string Previous { get; set; } = ""; public string Candidate { get; set; } = ""; public string Switch { get; set; } = ""; public List<ModSyncStage> Stages { get; set; } = []; }
public sealed class ModSyncState { public int Schema { get; set; } public SignedDocument? Accepted { get; set; } public ModSyncRequest? Pending { get; set; } public Dictionary<string, PublicKey> Keys { get; set; } = []; public string ActiveGroup { get; set; } = ""; }
public sealed class ContentRepairWaitingException() : IOException("Content repair waits for DCS to exit");
public sealed class OperationTimeSample { public double ElapsedSeconds { get; set; } public string Phase { get; set; } = ""; public long CompletedBytes { get; set; } public double? EstimatedRemainingSeconds { get; set; } public string Basis { get; set; } = "Unknown"; }
/// <summary>
/// Each record gets a fresh GUID id and its start time in Unix seconds when it is constructed.
/// </summary>
public sealed class OperationTimeRecord { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Work { get; set; } = "Content"; public long StartedUtc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); public string Outcome { get; set; } = "Running"; public long TotalBytes { get; set; } public double ElapsedSeconds { get; set; } public double? ActualSeconds { get; set; } public double? FirstEstimatedTotalSeconds { get; set; } public double? LastEstimatedTotalSeconds { get; set; } public double? FirstEstimateErrorSeconds { get; set; } public double? LastEstimateErrorSeconds { get; set; } public double? ApplyStartedSeconds { get; set; } public double? EstimatedRemainingSeconds { get; set; } public string EstimateBasis { get; set; } = "Unknown"; public List<OperationTimeSample> Samples { get; set; } = []; public long OmittedSamples { get; set; } }
public sealed class OperationTiming(string work, IEnumerable<OperationTimeRecord> history, Func<double>? seconds = null)
{
    readonly Func<double> clock = seconds ?? (() => (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency);
    /// <summary>
    /// The start time is read once, from the same source as the clock, so elapsed time is always
    /// clock() minus this value.
    /// </summary>
    readonly double started = seconds?.Invoke() ?? (double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency;
    readonly OperationTimeRecord record = new() { Work = work };
    /// <summary>
    /// Only the first 16 completed history entries with positive duration and size are kept as
    /// estimation input.
    /// </summary>
    readonly OperationTimeRecord[] previous = [.. history.Where(r => r.Outcome == "Completed" && r.ActualSeconds > 0 && r.TotalBytes > 0).Take(16)];
    readonly object gate = new();
    double lastPublished = double.NegativeInfinity;
    public void SetWork(string work) { lock (gate) record.Work = work; }
    public void Observe(string phase, long completed, long total, double? preparationRemaining)
    {
        lock (gate)
        {
            // Once Finish has set an outcome, further observations are ignored.
            if (record.Outcome != "Running") return;
            double elapsed = Math.Max(0, clock() - started);
            record.ElapsedSeconds = elapsed; record.TotalBytes = Math.Max(0, total);
            // The apply start is captured on the first Apply or Verify report, even when that
            // report is later throttled.
            if (phase == "Apply" || phase == "Verify") record.ApplyStartedSeconds ??= elapsed;
            // Publishing is throttled to one sample per 15 seconds; the first call always
            // publishes because lastPublished starts at negative infinity.
            if (elapsed - lastPublished < 15) return;
            // Past runs qualify when they did the same work, recorded an apply start, and their
            // size is between half and double the current total.
            var matching = previous.Where(r => r.Work == record.Work && total > 0 && r.TotalBytes >= total / 2d && r.TotalBytes <= total * 2d && r.ApplyStartedSeconds.HasValue).ToArray();
            double? remaining = null; string basis = "Unknown";
            if (matching.Length > 0)
            {
                // Each past apply tail is scaled to the current size. Example: actual 300 s with
                // apply at 100 s on 1000 bytes, current total 2000 bytes, gives 200 × 2000 / 1000
                // = 400 s. Results at or above 604800 seconds are dropped.
                double[] tails = [.. matching.Select(r => (r.ActualSeconds!.Value - r.ApplyStartedSeconds!.Value) * total / r.TotalBytes).Where(v => v >= 0 && v < 604800).OrderBy(v => v)];
                if (tails.Length > 0)
                {
                    // Takes the middle of the sorted tails; with an even count this is the upper
                    // of the two middle values.
                    double tail = tails[tails.Length / 2];
                    // Example: tail 400 s, apply started at 50 s, elapsed 150 s, so 400 − 100 =
                    // 300 s remain.
                    if (record.ApplyStartedSeconds is double started) { remaining = tail - (elapsed - started); basis = "MeasuredHistoryTail"; }
                    else if (preparationRemaining is double prepared) { remaining = prepared + tail; basis = "MeasuredPreparationAndHistoryTail"; }
                }
            }
            // A null, non-positive, NaN or infinite estimate is reported as Unknown.
            if (remaining is not > 0 || double.IsNaN(remaining.Value) || double.IsInfinity(remaining.Value)) { remaining = null; basis = "Unknown"; }
            record.EstimatedRemainingSeconds = remaining; record.EstimateBasis = basis;
            if (remaining is double estimate) { record.FirstEstimatedTotalSeconds ??= elapsed + estimate; record.LastEstimatedTotalSeconds = elapsed + estimate; }
            record.Samples.Add(new OperationTimeSample { ElapsedSeconds = elapsed, Phase = phase, CompletedBytes = Math.Max(0, completed), EstimatedRemainingSeconds = remaining, Basis = basis });
            // At most 120 samples are kept; the oldest is dropped and counted in OmittedSamples.
            if (record.Samples.Count > 120) { record.Samples.RemoveAt(0); record.OmittedSamples++; }
            lastPublished = elapsed;
        }
    }
    /// <summary>
    /// The record is round-tripped through Wire encoding, so the caller gets a separate copy rather
    /// than the locked, mutable record.
    /// </summary>
    public OperationTimeRecord Snapshot() { lock (gate) { if (record.Outcome == "Running") record.ElapsedSeconds = Math.Max(0, clock() - started); return Wire.Decode<OperationTimeRecord>(Wire.Encode(record))!; } }
    public OperationTimeRecord Finish(string outcome)
    {
        lock (gate)
        {
            if (record.Outcome == "Running")
            {
                record.ElapsedSeconds = Math.Max(0, clock() - started);
                record.Outcome = outcome;
                // The error is positive when the estimate exceeded the actual time, and stays null
                // if no estimate was ever published.
                if (outcome == "Completed") { record.ActualSeconds = record.ElapsedSeconds; record.FirstEstimateErrorSeconds = record.FirstEstimatedTotalSeconds - record.ActualSeconds; record.LastEstimateErrorSeconds = record.LastEstimatedTotalSeconds - record.ActualSeconds; }
                record.EstimatedRemainingSeconds = null;
            }
            // Snapshot takes the same lock again, which is allowed because C# monitors are
            // reentrant.
            return Snapshot();
        }
    }
    /// <summary>
    /// When there is no estimate, this returns the text saying the remaining time is still being
    /// determined.
    /// </summary>
    public string Detail() { var s = Snapshot(); return s.EstimatedRemainingSeconds is double r ? " · Rest ca. " + TransferProgressText.Duration(TimeSpan.FromSeconds(r)) : " · Rest wird ermittelt …"; }
}
