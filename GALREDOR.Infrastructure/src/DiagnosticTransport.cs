/*
 * Validates backend configuration and keeps a persisted ring of diagnostic records that a reporter
 * delivers to the server. DiagnosticJournal reloads and fully validates its JSON state under one
 * lock on every call, pruning entries older than 14 days. DiagnosticReporter takes its owner's
 * oldest unacknowledged warning or error and posts it. On a matching receipt it acknowledges the
 * record and stores the server's delivery window, while failures push the next attempt back
 * exponentially.
 */
namespace GALREDOR.Infrastructure;

using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GALREDOR.Protocol;

public sealed class OPSConfiguration
{
    public string BackendOrigin { get; set; } = "";
    public Dictionary<string, PublicKey> TrustedKeys { get; set; } = new();
    /// <summary>
    /// Requires an absolute https origin with no user info, a bare root path and no query or
    /// fragment, plus at least one trusted key. Fingerprint is computed for each key and the result
    /// discarded, so any exception it throws escapes Validate.
    /// </summary>
    public void Validate()
    {
        if (!Uri.TryCreate(BackendOrigin, UriKind.Absolute, out var uri)
            || uri.Scheme != "https" || uri.UserInfo != "" || uri.AbsolutePath != "/"
            || uri.Query != "" || uri.Fragment != "" || TrustedKeys.Count == 0)
            throw new InvalidDataException("Configure HTTPS origin and trusted public keys.");
        foreach (var key in TrustedKeys.Values) key.Fingerprint();
    }
}

/// <summary>Persisted state of the local diagnostic journal.</summary>
public sealed class DiagnosticJournalState
{
    public int Schema { get; set; } = 1;
    public List<DiagnosticJournalEntry> Entries { get; set; } = new();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<DiagnosticDeliveryWindow>? DeliveryWindows { get; set; }
}

public sealed class DiagnosticDeliveryWindow
{
    public string Owner { get; set; } = "";
    public DiagnosticWindow Window { get; set; } = new();
}

public sealed class DiagnosticJournalEntry
{
    public long RecordedUtc { get; set; }
    public bool Acknowledged { get; set; }
    public string Owner { get; set; } = "";
    public DiagnosticRecord Event { get; set; } = new();
}

/// <summary>
/// Keeps no cached state: every public method takes the gate lock and reloads the file.
/// </summary>
public sealed class DiagnosticJournal
{
    public const int Capacity = 512;
    public const string FileName = "diagnostic-ring.json";
    private readonly IPrivateState state;
    private readonly Func<long> now;
    private readonly object gate = new();

    public DiagnosticJournal(IPrivateState state, Func<long>? clock = null)
    {
        this.state = state;
        now = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    private DiagnosticJournalState Load() => Load(out _);
    /// <summary>
    /// Invalid content throws rather than being repaired. That covers a wrong schema, over 512
    /// entries, a timestamp below zero or more than 300 s ahead, an owner neither empty nor 64
    /// lowercase hex digits, duplicate event ids, and over 32 windows or windows with empty or
    /// repeated owners.
    /// </summary>
    private DiagnosticJournalState Load(out bool pruned)
    {
        var loaded = state.Read<DiagnosticJournalState>(FileName) ?? new();
        if (loaded.Schema != 1 || loaded.Entries == null || loaded.Entries.Count > Capacity)
            throw new InvalidDataException("Invalid diagnostic journal");
        foreach (var entry in loaded.Entries)
        {
            if (entry == null || entry.RecordedUtc < 0 || entry.RecordedUtc > now() + 300 || !ValidOwner(entry.Owner))
                throw new InvalidDataException("Invalid diagnostic timestamp or owner");
            DiagnosticRules.Validate(entry.Event);
        }
        if (loaded.Entries.Select(e => e.Event.Id).Distinct(StringComparer.Ordinal).Count() != loaded.Entries.Count)
            throw new InvalidDataException("Duplicate diagnostic event");
        if (loaded.DeliveryWindows != null)
        {
            if (loaded.DeliveryWindows.Count > 32 || loaded.DeliveryWindows.Any(w => w == null || w.Owner == "" || !ValidOwner(w.Owner))
                || loaded.DeliveryWindows.Select(w => w.Owner).Distinct().Count() != loaded.DeliveryWindows.Count)
                throw new InvalidDataException("Invalid diagnostic delivery windows");
            foreach (var window in loaded.DeliveryWindows) DiagnosticEvidence.Validate(window.Window);
        }
        // Retention is 1209600 s, which is 14 × 86400, or 14 days. With now = 2,000,000 the cutoff
        // is 790,400, so an entry recorded at 790,400 is removed, as is one whose event Utc is at
        // or below it.
        pruned = loaded.Entries.RemoveAll(e => e.RecordedUtc <= now() - 1209600 || !(e.Event.Utc > now() - 1209600)) > 0;
        return loaded;
    }
    /// <summary>
    /// An empty owner passes here, so callers that need a real owner test for "" separately.
    /// </summary>
    private static bool ValidOwner(string owner) => owner != null && (owner == "" || Regex.IsMatch(owner, "\\A[a-f0-9]{64}\\z"));

    public void Append(DiagnosticRecord record, string owner = "")
    {
        DiagnosticRules.Validate(record);
        if (!ValidOwner(owner)) throw new InvalidDataException("Invalid diagnostic owner");
        var copy = Wire.Decode<DiagnosticRecord>(Wire.Encode(record));
        lock (gate)
        {
            var journal = Load();
            // A record whose id is already stored is ignored without a write.
            if (journal.Entries.Any(e => e.Event.Id == copy.Id)) return;
            journal.Entries.Add(new DiagnosticJournalEntry { RecordedUtc = now(), Event = copy, Owner = owner });
            // Load caps entries at 512, so adding one drops at most the oldest entry at the front;
            // the write also persists any pruning Load did.
            if (journal.Entries.Count > Capacity) journal.Entries.RemoveRange(0, journal.Entries.Count - Capacity);
            state.Write(FileName, journal);
        }
    }

    public List<DiagnosticRecord> Snapshot()
    {
        lock (gate)
        {
            var journal = Load(out var pruned);
            if (pruned) state.Write(FileName, journal);
            // Returns entries of every owner, acknowledged or not, oldest first.
            return journal.Entries.Select(e => Wire.Decode<DiagnosticRecord>(Wire.Encode(e.Event))).ToList();
        }
    }

    public DiagnosticRecord? NextPending(string owner)
    {
        if (owner == "" || !ValidOwner(owner)) return null;
        lock (gate)
        {
            var journal = Load(out var pruned);
            if (pruned) state.Write(FileName, journal);
            // Client/response lifecycle records are diagnostic noise, not readiness evidence. Keeping
            // one per device would create thousands of useless ACK round trips, delay warning/error
            // delivery behind FIFO, and eventually require a risky synchronous prune on every launch.
            // The local ring still retains them for user export and failure correlation.
            var entry = journal.Entries.FirstOrDefault(e => e.Owner == owner && !e.Acknowledged
                && (e.Event.Level == DiagnosticLevel.Warning || e.Event.Level == DiagnosticLevel.Error)
                && e.Event.Workflow != DiagnosticWorkflow.HttpResponse);
            // Entries are appended in order, so this is the oldest match; later records wait until
            // it is acknowledged.
            return entry == null ? null : Wire.Decode<DiagnosticRecord>(Wire.Encode(entry.Event));
        }
    }

    public DiagnosticWindow? ServerWindow(string owner)
    {
        lock (gate)
        {
            // At most one window can match because Load rejects repeated owners.
            var window = Load().DeliveryWindows?.SingleOrDefault(w => w.Owner == owner)?.Window;
            return window == null ? null : Wire.Decode<DiagnosticWindow>(Wire.Encode(window));
        }
    }

    public void Acknowledge(string id, string owner = "", DiagnosticWindow? window = null)
    {
        DiagnosticEvidence.Validate(window);
        lock (gate)
        {
            var journal = Load();
            var entry = journal.Entries.FirstOrDefault(e => e.Event.Id == id);
            // An unknown id, or an owner differing from the entry's, is a silent no-op; an empty
            // owner skips the owner check.
            if (entry == null || (owner != "" && entry.Owner != owner)) return;
            if (window != null)
            {
                if (owner == "" || !ValidOwner(owner)) throw new InvalidDataException("Missing diagnostic delivery owner");
                journal.DeliveryWindows ??= new();
                // Each owner keeps only its latest window, and a 33rd window drops the one at
                // index 0.
                journal.DeliveryWindows.RemoveAll(w => w.Owner == owner);
                journal.DeliveryWindows.Add(new() { Owner = owner, Window = Wire.Decode<DiagnosticWindow>(Wire.Encode(window)) });
                if (journal.DeliveryWindows.Count > 32) journal.DeliveryWindows.RemoveAt(0);
            }
            entry.Acknowledged = true;
            state.Write(FileName, journal);
        }
    }
}

/// <summary>Delivers pending diagnostic records to the server one at a time, backing off after failures.</summary>
public sealed class DiagnosticReporter
{
    private readonly DiagnosticJournal journal;
    private readonly string owner;
    private readonly Func<DiagnosticRecord, CancellationToken, Task<DiagnosticReceipt>> send;
    /// <summary>
    /// WaitAsync with a zero timeout makes a concurrent call return false at once instead of
    /// queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private DateTimeOffset next;
    private int failures;
    private DiagnosticWindow? lastWindow;
    public DiagnosticWindow? LastWindow
    {
        get => lastWindow == null ? null : Wire.Decode<DiagnosticWindow>(Wire.Encode(lastWindow));
        private set => lastWindow = value == null ? null : Wire.Decode<DiagnosticWindow>(Wire.Encode(value));
    }
    public DiagnosticReporter(DiagnosticJournal journal, string owner, ServerApi api)
        : this(journal, owner, (record, ct) => api.Send<DiagnosticReceipt>("POST", "/api/v1/client/diagnostics", record, ct)) { }
    public DiagnosticReporter(DiagnosticJournal journal, string owner,
        Func<DiagnosticRecord, CancellationToken, Task<DiagnosticReceipt>> send)
    {
        this.journal = journal; this.owner = owner; this.send = send;
        // Starts from the window last persisted for this owner.
        LastWindow = journal.ServerWindow(owner);
    }
    /// <summary>
    /// Returns true only when one record was sent and acknowledged. It returns false for a busy
    /// gate, a call before next, nothing pending, or any failure.
    /// </summary>
    public async Task<bool> TrySend(DateTimeOffset now, CancellationToken ct)
    {
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false)) return false;
        try
        {
            if (now < next) return false;
            var record = journal.NextPending(owner);
            if (record == null) return false;
            var receipt = await send(record, ct).ConfigureAwait(false);
            // A mismatching receipt id throws into the catch below, so nothing is acknowledged and
            // backoff applies.
            if (receipt.Id != record.Id) throw new InvalidDataException("Diagnostic receipt mismatch");
            journal.Acknowledge(record.Id, owner, receipt.Window);
            LastWindow = receipt.Window;
            failures = 0; next = now.AddSeconds(5);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The delay is 5 × 2^failures seconds, capped at 300. One failure gives 10 s, then 20,
            // 40, 80 and 160, and from the sixth on 5 × 64 = 320 is capped to 300. A cancelled
            // send also lands here and counts as a failure.
            next = now.AddSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(++failures, 6))));
            return false;
        }
        finally { gate.Release(); }
    }
}
