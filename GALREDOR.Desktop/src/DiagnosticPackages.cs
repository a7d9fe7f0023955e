using System.IO;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File owner: diagnostic packages waiting for upload. Each package is stored as <id>.zip (id = SHA-256 of
// the bytes) with <id>.pending holding its PendingDiagnosticPackage record, so a package is sent only for its
// owner. The automatic diagnostic state shares the folder under its own name.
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
            File.WriteAllBytes(Path.Combine(directory, id + ".pending"), Wire.Encode(new PendingDiagnosticPackage { Id = id, Sha256 = id, Owner = owner, CreatedMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));
        }
    }

    /// <summary>The oldest package of this owner with its payload, or null.</summary>
    internal PendingDiagnosticPackage? Next(string owner)
    {
        lock (gate)
        {
            if (!Directory.Exists(directory)) return null;
            var entry = Directory.GetFiles(directory, "*.pending").Select(p => Wire.Decode<PendingDiagnosticPackage>(File.ReadAllBytes(p)))
                .Where(e => e is not null && e.Owner == owner && File.Exists(Path.Combine(directory, e.Id + ".zip")))
                .OrderBy(e => e!.CreatedMilliseconds).FirstOrDefault();
            if (entry is not null) entry.Payload = File.ReadAllBytes(Path.Combine(directory, entry.Id + ".zip"));
            return entry;
        }
    }

    internal void Remove(string id)
    {
        lock (gate)
        {
            File.Delete(Path.Combine(directory, id + ".pending"));
            File.Delete(Path.Combine(directory, id + ".zip"));
        }
    }
}

// File owner: sends the queued packages of one owner, either through the approved device upload or
// through the reporting API of a signed-in lease.
public sealed class DiagnosticPackageUploader
{
    private readonly DiagnosticPackageQueue queue;
    private readonly Func<string, long, byte[], CancellationToken, Task<DiagnosticPackageReceipt>> upload;
    private readonly SemaphoreSlim gate = new(1, 1);
    private DateTimeOffset next;
    private int failures;

    public DiagnosticPackageUploader(DiagnosticPackageQueue queue, Func<string, long, byte[], CancellationToken, Task<DiagnosticPackageReceipt>> upload)
    {
        this.queue = queue;
        this.upload = upload;
    }

    public DiagnosticPackageUploader(DiagnosticPackageQueue queue, ServerApi api)
        : this(queue, async (id, created, bytes, ct) => Wire.Decode<DiagnosticPackageReceipt>(
            await api.Bytes("POST", "/api/v1/client/diagnostic-packages/" + id + "?created=" + created, bytes, ct))!) { }

    /// <summary>
    /// True when at least one package was stored on the server; false while another send runs or
    /// during the backoff. A failure leaves the rest queued and delays the next try (10 s doubling
    /// up to 300 s, as in DiagnosticReporter).
    /// </summary>
    public async Task<bool> TrySend(string owner, DateTimeOffset now, CancellationToken ct)
    {
        if (!await gate.WaitAsync(0, ct).ConfigureAwait(false)) return false;
        try
        {
            if (now < next) return false;
            bool sent = false;
            while (!ct.IsCancellationRequested && queue.Next(owner) is { } package)
            {
                var receipt = await upload(package.Id, package.CreatedMilliseconds, package.Payload, ct);
                if (receipt.Id != package.Id && !receipt.Superseded) throw new InvalidDataException("Diagnostic package receipt mismatch");
                queue.Remove(package.Id);
                sent = true;
            }
            failures = 0;
            return sent;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            next = now.AddSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(++failures, 6))));
            throw;
        }
        finally { gate.Release(); }
    }
}
