/*
 * Reuses decoded objects across calls in a process-wide least-recently-used cache guarded by one
 * lock and bounded by 8192 entries and 192 MiB of estimated size. Keys combine a domain with
 * either the source hash or an upper-cased slot name. A slot entry whose fingerprint no longer
 * matches is replaced. Decoding runs outside the lock, so concurrent misses may decode twice, and
 * the later caller receives the cached value.
 */
using GALREDOR.Infrastructure;
using static GALREDOR.Protocol.Wire;

namespace GALREDOR.Infrastructure;

/// <summary>Immutable ClientHello/session metadata reuse keyed by its protected source bytes.</summary>
internal static class DecodedMetadataCache
{
    private sealed class Entry { internal string Key = "", Fingerprint = ""; internal object? Value; internal long Bytes; }
    private static readonly object gate = new();
    private static readonly Dictionary<string, LinkedListNode<Entry>> entries = new(StringComparer.Ordinal);
    private static readonly LinkedList<Entry> order = new();
    private const long MaximumBytes = 192L * 1024 * 1024;
    private const int MaximumEntries = 8192;
    private static long retainedBytes;

    internal static T Read<T>(string domain, byte[] protectedBytes, Func<T> decode, int expansion = 1, string? slot = null) where T : class
    {
        var fingerprint = Hash(protectedBytes); var key = domain + (slot == null ? ":H:" + fingerprint : ":S:" + slot.ToUpperInvariant());
        lock (gate) if (entries.TryGetValue(key, out var node) && node.Value.Fingerprint == fingerprint) { order.Remove(node); order.AddLast(node); return (T)node.Value.Value!; }
        // The estimate is source length times `expansion`, at least 1; a value larger than the
        // whole budget is returned without being cached.
        var decoded = decode(); var bytes = Math.Max(1L, (long)protectedBytes.Length * expansion); if (bytes > MaximumBytes) return decoded;
        lock (gate)
        {
            if (entries.TryGetValue(key, out var existing))
            {
                if (existing.Value.Fingerprint == fingerprint) return (T)existing.Value.Value!;
                order.Remove(existing); entries.Remove(key); retainedBytes -= existing.Value.Bytes;
            }
            // Evicts from the front of `order`, the least recently used entry, until both limits
            // leave room.
            while ((entries.Count >= MaximumEntries || retainedBytes + bytes > MaximumBytes) && order.First != null) { var evicted = order.First; order.RemoveFirst(); entries.Remove(evicted.Value.Key); retainedBytes -= evicted.Value.Bytes; }
            var node = order.AddLast(new Entry { Key = key, Fingerprint = fingerprint, Value = decoded, Bytes = bytes }); entries.Add(key, node); retainedBytes += bytes;
        }
        return decoded;
    }
}
