/*
 * Opens files read-only through a native handle that rejects hard-linked files and files with
 * certain attribute bits, checks stored evidence against its ledger entry before reading it, and
 * builds a pinned inventory of a directory tree. ReadOnlyTree walks the tree in its constructor,
 * adding every directory and file handle to the shared OverlayPins and recording ordered entry
 * markers plus identity, size and hash proofs. RequireUnchanged later walks again without
 * capturing and compares only the marker list, while Fingerprint hashes the captured proofs.
 */
using GALREDOR.Protocol;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GALREDOR.Infrastructure;

internal static class ReadOnlyFilePin {
    internal static FileStream Open(string path) {
        var full = Path.GetFullPath(path);
        var handle = NativeFiles.CreateFile(full, 0x80000000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
        // The Win32 error is read before Dispose so that a later native call cannot replace it.
        if (handle.IsInvalid) { var e = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(e); }
        try {
            var info = NativeFiles.Info(handle);
            if (info.Links != 1 || (info.Attributes & 0x410) != 0) throw new IOException("Unsafe inspection file");
            // The FileStream takes over the handle; the catch disposes the handle only when the
            // checks or the stream constructor fail.
            return new FileStream(handle, FileAccess.Read);
        } catch { handle.Dispose(); throw; }
    }

    /// <summary>
    /// Returns null when the file is absent, but throws when a directory stands in its place; a
    /// present file must match its ledger identity, size and hash before ProtectedLocalState reads
    /// it.
    /// </summary>
    internal static T? ReadOwned<T>(string root, string name, OverlayPins pins) where T : class {
        var path = SafePaths.Resolve(root, name);
        if (Directory.Exists(path)) throw new IOException("Private evidence replaced by a directory");
        if (!File.Exists(path)) return null;
        var stream = pins.Add(Open(path));
        var expected = new LocalFileLedger(root).EvidenceFor(name);
        // Short-circuit order matters: a file over the metadata cap is rejected before its
        // identity is compared or its content hashed.
        if (stream.Length > ContentCapacity.ProtectedMetadataBytes || NativeFiles.Identity(stream.SafeFileHandle) != expected.Identity || stream.Length != expected.Size || Wire.Hash(stream) != expected.Hash)
            throw new IOException("Changed inspection evidence");
        return new ProtectedLocalState(root).Read<T>(name);
    }
}

internal sealed class ReadOnlyTree {
    /// <summary>
    /// The whole capture walk runs inside the constructor, so a constructed tree already holds all
    /// its pins, counts and proofs.
    /// </summary>
    public ReadOnlyTree(string root, OverlayPins pins, bool omitBinding = false) {
        this.root = root; this.pins = pins; this.omitBinding = omitBinding; Walk(root, 0, true, new());
    }
    private readonly string root;
    private readonly OverlayPins pins;
    private readonly bool omitBinding;
    public readonly List<string> Paths = new();
    public int Files;
    public long Bytes;
    private int directories;
    /// <summary>
    /// Proofs are encoded in walk order, so the same tree with the same identities, sizes and
    /// hashes gives the same fingerprint.
    /// </summary>
    public string Fingerprint => Wire.Hash(Wire.Encode(proofs));
    private readonly List<string> entries = new();
    private readonly List<object> proofs = new();
    /// <summary>
    /// Compares only names and the directory or file kind of each entry, not sizes or hashes, using
    /// ordinal equality.
    /// </summary>
    public void RequireUnchanged() { var observed = new List<string>(); Walk(root, 0, false, observed); if (!entries.SequenceEqual(observed, StringComparer.Ordinal)) throw new IOException("Inventory changed during inspection"); }
    private void Walk(string folder, int depth, bool capture, List<string> observed) {
        // The root has depth 0, so nesting down to depth 32 is allowed and depth 33 throws.
        if (depth > 32) throw new IOException("Inventory nesting limit");
        SafePaths.EnsureNoReparsePoints(folder);
        DirectoryPin? pin = null;
        if (capture) {
            if (++directories > ContentCapacity.MaximumEntries) throw new IOException("Inventory directory resources exhausted");
            pins.Add(NativeFiles.PinAncestors(folder, true));
            pin = pins.Add(new DirectoryPin(folder));
            proofs.Add(new { Path = folder, Identity = pin.Identity });
        }
        // Taking one more than the limit detects an overfull directory without enumerating all of
        // it; ordinal sorting makes the capture walk and the recheck walk list entries in the same
        // order.
        var children = Directory.EnumerateFileSystemEntries(folder).Take(ContentCapacity.MaximumEntries + 1).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        if (children.Length > ContentCapacity.MaximumEntries) throw new IOException("Inventory entry resources exhausted");
        foreach (var child in children) {
            // Skips the top-level "installation-binding" entry, in any letter case, only when
            // omitBinding is set.
            if (omitBinding && depth == 0 && string.Equals(Path.GetFileName(child), "installation-binding", StringComparison.OrdinalIgnoreCase)) continue;
            // Strips the root and one separator, e.g. root "C:\r" and child "C:\r\a\b.txt" give
            // "a/b.txt".
            var relative = child[(root.Length + 1)..].Replace('\\', '/');
            var attributes = File.GetAttributes(child);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Inventory contains redirected entry");
            var directory = (attributes & FileAttributes.Directory) != 0;
            var marker = (directory ? "D:" : "F:") + relative;
            if (capture) entries.Add(marker); else observed.Add(marker);
            // Counts entries across the whole tree, not per directory; only the list for the
            // current walk mode grows.
            if (entries.Count > ContentCapacity.MaximumEntries || observed.Count > ContentCapacity.MaximumEntries) throw new IOException("Inventory entry resources exhausted");
            if (directory) Walk(child, depth + 1, capture, observed);
            else if (capture) {
                if (++Files > ContentCapacity.MaximumFiles) throw new IOException("Inventory file resources exhausted");
                var stream = pins.Add(ReadOnlyFilePin.Open(child)); if (NativeFiles.Info(stream.SafeFileHandle).Links != 1) throw new IOException("Inventory contains multiply linked file");
                // Checked before the addition so that Bytes cannot overflow.
                if (stream.Length > long.MaxValue - Bytes) throw new IOException("Inventory byte overflow");
                Bytes += stream.Length;
                Paths.Add(relative);
                proofs.Add(new { Path = relative, Identity = NativeFiles.Identity(stream.SafeFileHandle), Size = stream.Length, Hash = Wire.Hash(stream) });
            }
        }
    }
}
