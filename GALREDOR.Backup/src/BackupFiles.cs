/*
 * Opens backup and configuration files for reading through CreateFileW, and collects directory
 * identities up a path. Read puts the path into extended-length form and opens the file without
 * following reparse points. It then refuses any file with more than one hard link, and any file
 * marked as a reparse point or a directory, so callers only get a stream on a plain single-link
 * file.
 */
namespace GALREDOR.Backup;

using System.Runtime.InteropServices;
using GALREDOR.Infrastructure;
using Microsoft.Win32.SafeHandles;

internal static class BackupFiles {
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle OpenFile(string path,
        uint access, uint share, nint security, uint creation,
        uint flags, nint template);

    internal static FileStream Read(string path,
        bool exclusive = false, bool live = false) {
        string full = Path.GetFullPath(path);
        // Full paths get the \\?\ prefix so long paths work, and a UNC path \\server\share\f
        // becomes \\?\UNC\server\share\f; a path that already has the prefix is left as it is.
        if (!full.StartsWith(@"\\?\", StringComparison.Ordinal))
            full = full.StartsWith(@"\\", StringComparison.Ordinal)
                ? @"\\?\UNC\" + full[2..]
                : @"\\?\" + full;
        // Opens an existing file for read access only, with flag 0x00200000 so that a reparse
        // point is opened itself and not its target. A live read shares read, write and delete
        // with other holders, an exclusive read shares nothing, and any other read shares with
        // readers only.
        SafeFileHandle h = OpenFile(full, 0x80000000,
            live
                ? 0x7
                : exclusive ? 0u : 0x1,
            nint.Zero,
            3, 0x00200000, nint.Zero);
        if (h.IsInvalid) {
            int e = Marshal.GetLastWin32Error();
            h.Dispose();
            // On an exclusive open, a sharing or lock violation means another process holds the
            // file, so it is reported as busy and not as a raw Win32 error.
            if (exclusive && (e == 32 || e == 33))
                throw new LocalOperationBusyException();
            throw new System.ComponentModel.Win32Exception(e);
        }
        try {
            NativeFiles.ByHandleInfo info = NativeFiles.Info(h);
            if (info.Links != 1 ||
                (info.Attributes & (0x400 | 0x10)) != 0)
                throw new IOException("Linked backup file");
            return new FileStream(h, FileAccess.Read);
        } catch {
            h.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns identities from the directory itself (index 0) up to the root, pinning each level
    /// while its identity is read. The loop ends at the root, where GetDirectoryName returns null.
    /// </summary>
    internal static IReadOnlyList<string> AncestorIdentities(string directory) {
        List<string> values = new();
        string path = Path.GetFullPath(directory);
        using (NativeFiles.PinAncestors(path, false))
            while (!String.IsNullOrEmpty(path)) {
                using DirectoryPin pin = new(path, false, false);
                values.Add(pin.Identity);
                path = Path.GetDirectoryName(path);
            }
        return values.AsReadOnly();
    }

    /// <summary>
    /// Returns null when the file or any parent directory is missing; other I/O errors propagate.
    /// </summary>
    internal static FileAttributes? Attributes(string path) {
        try { return File.GetAttributes(path); }
        catch (DirectoryNotFoundException) { return null; }
        catch (FileNotFoundException) { return null; }
    }
}
