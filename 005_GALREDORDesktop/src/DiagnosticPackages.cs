using System.IO;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File owner: diagnostic packages waiting for upload. Each package is stored as <id>.zip (id = SHA-256 of
// the bytes) with <id>.json naming its owner and creation time, so a package is sent only for its owner.
public sealed class DiagnosticPackageQueue
{
    private readonly string directory;
    private readonly object gate = new();

    public DiagnosticPackageQueue(string directory) => this.directory = directory;

    public void Enqueue(string owner, byte[] bytes)
    {
        if (bytes.Length > DiagnosticPackageLimits.ZipBytes) throw new InvalidDataException("Diagnostic package too large");
        var id = Wire.Hash(bytes);
        lock (gate)
        {
            Directory.CreateDirectory(directory);
            // The payload is written before its record, so a listed record always has its bytes.
            File.WriteAllBytes(Path.Combine(directory, id + ".zip"), bytes);
            File.WriteAllBytes(Path.Combine(directory, id + ".json"), Wire.Encode(new Entry { Id = id, Owner = owner, Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));
        }
    }

    /// <summary>The oldest package of this owner, or null.</summary>
    internal (Entry Entry, byte[] Bytes)? Next(string owner)
    {
        lock (gate)
        {
            if (!Directory.Exists(directory)) return null;
            var entry = Directory.GetFiles(directory, "*.json").Select(p => Wire.Decode<Entry>(File.ReadAllBytes(p)))
                .Where(e => e is not null && e.Owner == owner && File.Exists(Path.Combine(directory, e.Id + ".zip")))
                .OrderBy(e => e!.Created).FirstOrDefault();
            return entry is null ? null : (entry, File.ReadAllBytes(Path.Combine(directory, entry.Id + ".zip")));
        }
    }

    internal void Remove(string id)
    {
        lock (gate)
        {
            File.Delete(Path.Combine(directory, id + ".json"));
            File.Delete(Path.Combine(directory, id + ".zip"));
        }
    }

    internal sealed class Entry
    {
        public string Id { get; set; } = "";
        public string Owner { get; set; } = "";
        public long Created { get; set; }
    }
}

// File owner: sends the queued packages of one owner, either through the approved device upload or
// through the reporting API of a signed-in lease.
public sealed class DiagnosticPackageUploader
{
    private readonly DiagnosticPackageQueue queue;
    private readonly Func<string, long, byte[], CancellationToken, Task<DiagnosticPackageReceipt>> upload;

    public DiagnosticPackageUploader(DiagnosticPackageQueue queue, Func<string, long, byte[], CancellationToken, Task<DiagnosticPackageReceipt>> upload)
    {
        this.queue = queue;
        this.upload = upload;
    }

    public DiagnosticPackageUploader(DiagnosticPackageQueue queue, ServerApi api)
        : this(queue, async (id, created, bytes, ct) => Wire.Decode<DiagnosticPackageReceipt>(
            await api.Bytes("POST", "/api/v1/client/diagnostic-packages/" + id + "?created=" + created, bytes, ct))!) { }

    /// <summary>True when at least one package was stored on the server; a failure leaves the rest queued.</summary>
    public async Task<bool> TrySend(string owner, DateTimeOffset now, CancellationToken ct)
    {
        bool sent = false;
        while (!ct.IsCancellationRequested && queue.Next(owner) is { } next)
        {
            var receipt = await upload(next.Entry.Id, next.Entry.Created, next.Bytes, ct);
            if (receipt.Id != next.Entry.Id && !receipt.Superseded) return sent;
            queue.Remove(next.Entry.Id);
            sent = true;
        }
        return sent;
    }
}
