using System.IO;
using GALREDOR.Protocol;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GALREDOR.Infrastructure;

/// <summary>
/// "content-verification.cache": verified file hashes bound to one group state (the context). A
/// stored hash is reused only while identity, size and change stamp still match; with
/// RequireCached a file that would need hashing fails instead. Commit writes only a changed cache.
/// </summary>
internal sealed class ContentVerificationCache
{
    const string Name = "content-verification.cache";
    readonly string root;
    readonly Receipt? previous;
    readonly Receipt next;
    bool changed;
    internal bool RequireCached { get; init; }
    internal int Hashed { get; private set; }
    internal int Reused { get; private set; }

    internal ContentVerificationCache(string stateRoot, string context)
    {
        AdministrationRules.Hash(context);
        root = stateRoot;
        next = new() { Context = context };
        try
        {
            using var pins = new OverlayPins();
            // A cache for another group state, another schema or an unreadable one is ignored.
            if (ReadOnlyFilePin.ReadOwned<Receipt>(root, Name, pins) is { Schema: 1, Files: { } } receipt && receipt.Context == context)
            {
                previous = receipt;
                next.Files = new(receipt.Files, StringComparer.Ordinal);
            }
        }
        catch (Exception e) when (OptionalFailure(e)) { }
    }

    /// <summary>Keys are upper-cased full paths, as the relocation rekeying expects.</summary>
    static string Key(string path) => Path.GetFullPath(path).ToUpperInvariant();

    internal void Verify(string path, FileStream file, FileEvidence evidence, CancellationToken ct, OverlayHashCache? overlay = null)
    {
        ct.ThrowIfCancellationRequested();
        var stamp = FileChangeStamp.ReadMetadata(file.SafeFileHandle);
        if (stamp is not null && previous is not null && previous.Files.TryGetValue(Key(path), out var old) && old is not null &&
            old.Identity == evidence.Identity && old.Size == file.Length && old.Stamp == stamp && old.Hash == evidence.Hash)
        {
            Reused++;
            return;
        }
        if (RequireCached) throw new IOException("Content verification needs a full check");
        string hash;
        if (overlay is null) { Hashed++; hash = Hash(file, ct); }
        else
        {
            // The overlay cache may itself reuse a hash; only a fresh read counts as hashed.
            var before = overlay.Reused;
            hash = overlay.ReadHash(path, file, evidence.Identity, ct);
            if (overlay.Reused == before) Hashed++; else Reused++;
        }
        if (hash != evidence.Hash) throw new IOException("Active mod file or original evidence changed");
        // Stored only when the stamp did not move during the read.
        if (stamp is not null && stamp == FileChangeStamp.ReadMetadata(file.SafeFileHandle))
        {
            var key = Key(path);
            if (next.Files.TryGetValue(key, out var current) && current is not null && current.Identity == evidence.Identity &&
                current.Size == file.Length && current.Hash == hash && current.Stamp == stamp) return;
            next.Files[key] = new() { Identity = evidence.Identity, Size = file.Length, Hash = hash, Stamp = stamp };
            changed = true;
        }
    }

    internal void Commit()
    {
        if (!changed) return;
        try { new ProtectedLocalState(root).Write(Name, next); changed = false; }
        catch (Exception e) when (OptionalFailure(e)) { }
    }

    /// <summary>SHA-256 of the whole stream from its start, in lowercase hex.</summary>
    internal static string Hash(FileStream file, CancellationToken ct)
    {
        file.Position = 0;
        using var sha = SHA256.Create();
        var buffer = new byte[1024 * 1024]; int n;
        while ((n = file.Read(buffer, 0, buffer.Length)) != 0) { ct.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, n, buffer, 0); }
        sha.TransformFinalBlock([], 0, 0);
        return Wire.Hex(sha.Hash!);
    }

    static bool OptionalFailure(Exception e) => e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or CryptographicException or ArgumentException;

    internal sealed class Receipt
    {
        public int Schema { get; set; } = 1;
        public string Context { get; set; } = "";
        public Dictionary<string, OverlayHashCache.Entry> Files { get; set; } = [];
    }
}

/// <summary>
/// The file's last-write and change times read from its open handle. Null when the system cannot
/// report them, in which case callers hash instead of trusting a cache.
/// </summary>
internal static class FileChangeStamp
{
    [StructLayout(LayoutKind.Sequential)]
    struct BasicInfo { public long Creation, LastAccess, LastWrite, Change; public uint Attributes; }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, out BasicInfo info, uint size);

    internal static string? ReadMetadata(SafeFileHandle handle)
    {
        try
        {
            // Class 0 is FileBasicInfo; ChangeTime also moves on metadata changes that keep the
            // write time.
            if (!GetFileInformationByHandleEx(handle, 0, out var info, (uint)Marshal.SizeOf<BasicInfo>())) return null;
            return info.LastWrite.ToString("x16") + ":" + info.Change.ToString("x16");
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }
}
