/*
 * Stores typed metadata as files under one root, encrypted with DPAPI for the current user and a
 * fixed entropy string. Reads and writes share one static lock. A write encrypts the value, stages
 * it in a flushed temporary file and records that file in LocalFileLedger. It then either
 * atomically replaces an existing target whose ledger ownership and evidence were checked, or
 * moves the file into place when there is no target. The listed journal and state types go through
 * DecodedMetadataCache, and their plaintext is kept; for other types the plaintext is cleared
 * after use.
 */
using System.Security.Cryptography;
using System.Text;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>Current-user protected local state for paths and non-path administrative metadata.</summary>
public sealed class ProtectedLocalState : IPrivateState
{
    /// <summary>
    /// Static, so every instance and root in the process shares this one lock, and reads and writes
    /// never interleave.
    /// </summary>
    private static readonly object writeGate = new();
    /// <summary>
    /// Passed to both Protect and Unprotect; changing it would make every existing file
    /// undecryptable.
    /// </summary>
    private static readonly byte[] entropy = Encoding.UTF8.GetBytes("GALREDOR.PrivateState.v1");

    private readonly string root;

    /// <summary>
    /// Types routed through DecodedMetadataCache, whose plaintext buffers must stay intact instead
    /// of being zeroed.
    /// </summary>
    private static bool CacheableMetadata<T>() =>
        typeof(T) == typeof(PackageEvidence) || typeof(T) == typeof(ModSyncState) ||
        typeof(T) == typeof(ModGroupJournal) || typeof(T) == typeof(ModOverlayJournal) ||
        typeof(T) == typeof(ModVersionChangeJournal) || typeof(T) == typeof(FileJournal) ||
        typeof(T) == typeof(RemovalJournal) || typeof(T) == typeof(ModWithdrawalJournal) ||
        typeof(T) == typeof(ModRetirementJournal) || typeof(T) == typeof(ContentRepairJournal);

    /// <summary>
    /// For cacheable types, decryption runs inside the cache's factory, with slot naming the file.
    /// Other types decrypt directly, and the buffer is cleared in finally even when decoding
    /// throws.
    /// </summary>
    internal static T DecodeProtected<T>(byte[] bytes, string? slot = null) where T : class
    {
        if (CacheableMetadata<T>())
            return Wire.DecodeMetadata<T>(DecodedMetadataCache.Read("PrivateState", bytes, () =>
                ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser), slot: slot))!;
        var decoded = ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser);
        try { return Wire.DecodeMetadata<T>(decoded); }
        finally { Array.Clear(decoded, 0, decoded.Length); }
    }

    public ProtectedLocalState(string root)
    {
        this.root = Path.GetFullPath(root);
        // Creates any missing ancestors of the root; the guard is released as soon as the
        // constructor ends.
        using var guard = NativeFiles.PinOrCreateAncestors(this.root);
    }

    public T? Read<T>(string name) where T : class
    {
        using var measured = PerformanceTrace.Measure(PerformanceStep.PrivateStateRead);
        lock (writeGate)
        {
        using var guard = NativeFiles.PinAncestors(root);
        var path = SafePaths.Resolve(root, name);
        // A missing file yields null rather than an exception.
        if (!File.Exists(path)) return null;
        using var file = ReadOnlyFilePin.Open(path);
        // The size is bounded before allocating; the checked cast would throw rather than wrap
        // past int range.
        if (file.Length > ContentCapacity.ProtectedMetadataBytes) throw new InvalidDataException("Private state exceeds resource budget");
        var bytes = new byte[checked((int)file.Length)];
        var offset = 0;
        // Read may return fewer bytes than asked, so it loops; a zero return before the buffer
        // fills means the file ended early.
        while (offset < bytes.Length)
        {
            var read = file.Read(bytes, offset, bytes.Length - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return DecodeProtected<T>(bytes, path);
        }
    }

    /// <summary>
    /// Lazily enumerated, and each item takes the lock separately, so files can change between
    /// items; a file that has vanished reads as null and is skipped.
    /// </summary>
    public IEnumerable<T> ReadAll<T>(string suffix) where T : class
    {
        foreach (var file in Directory.EnumerateFiles(root, "*" + suffix))
        {
            var item = Read<T>(Path.GetFileName(file));
            if (item is not null) yield return item;
        }
    }

    public void Write<T>(string name, T value)
    {
        using var measured = PerformanceTrace.Measure(PerformanceStep.PrivateStateWrite);
        // Monitor.Enter is used instead of lock so the time spent waiting can be measured on its
        // own as LatchWait.
        using (PerformanceTrace.Measure(PerformanceStep.LatchWait))
            Monitor.Enter(writeGate);
        try { WriteCore(name, value, checkpoint: false); }
        finally { Monitor.Exit(writeGate); }
    }

    /// <summary>
    /// Unlike Write, this names the temporary file after the target, records it as a checkpoint
    /// with the prior file's identity, and skips RecordFinal.
    /// </summary>
    internal void WriteCheckpoint<T>(string name, T value)
    {
        using var measured = PerformanceTrace.Measure(PerformanceStep.PrivateStateWrite);
        using (PerformanceTrace.Measure(PerformanceStep.LatchWait))
            Monitor.Enter(writeGate);
        try { WriteCore(name, value, checkpoint: true); }
        finally { Monitor.Exit(writeGate); }
    }

    private void WriteCore<T>(string name, T value, bool checkpoint)
    {
        using var guard = NativeFiles.PinAncestors(root);
        var path = SafePaths.Resolve(root, name);
        FileEvidence? expected = null;
        if (File.Exists(path))
        {
            using var current = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // An existing file the ledger does not own is never overwritten; its evidence becomes
            // the expected state for the replacement.
            if (!new LocalFileLedger(root).Owns(current.SafeFileHandle)) throw new IOException("Unrecognized private state preserved");
            expected = LocalFileLedger.Evidence(current);
        }
        var temporary = SafePaths.Resolve(root, checkpoint ? name + "." + Wire.RandomId() + ".checkpoint.tmp" : Wire.RandomId() + ".tmp");
        var plain = Wire.EncodeMetadata(value);
        byte[] bytes;
        try { bytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser); }
        finally { if (!CacheableMetadata<T>()) Array.Clear(plain, 0, plain.Length); }
        FileEvidence evidence;
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
        {
            output.Write(bytes, 0, bytes.Length);
            // Forces the ciphertext to disk before the ledger records the file and it replaces the
            // target.
            output.Flush(true);
            evidence = LocalFileLedger.Evidence(output);
        }
        var ledger = new LocalFileLedger(root);
        if (checkpoint) ledger.RecordCheckpoint(name, Path.GetFileName(temporary), evidence, expected?.Identity);
        else ledger.Record(Path.GetFileName(temporary), evidence);
        SafePaths.EnsureNoReparsePoints(path);
        // An existing target is swapped atomically against its captured evidence; otherwise a
        // plain move places the new file.
        if (expected is not null) AtomicStateReplacement.Replace(temporary, path, evidence, expected);
        else File.Move(temporary, path);
        if (!checkpoint) ledger.RecordFinal(name, evidence);
        // Seeds the cache with the written ciphertext and its plaintext under this path's slot.
        if (CacheableMetadata<T>()) DecodedMetadataCache.Read("PrivateState", bytes, () => plain, slot: path);
    }
}
