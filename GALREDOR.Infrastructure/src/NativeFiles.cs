/*
 * Wraps Win32 file calls behind extended-length paths: opening files, renaming through an open
 * handle, reading volume-and-index identity, and holding handles on chains of directories.
 * CreateFile and Rename fall back to ContentFileAccess when Windows returns access denied (error
 * 5) and ContentFileAccess.Candidate accepts the path. PinAncestors and PinOrCreateAncestors open
 * a DirectoryPin on each directory from the volume root downward. They return the pins as a
 * HandleGroup, which releases them deepest first. DirectoryPin refuses any handle that is not a
 * plain directory.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

#pragma warning disable CA1060, CA1845, CA1866
#pragma warning disable S2187, S3879, S4005, S4070
namespace GALREDOR.Infrastructure;

public static class NativeFiles
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
    private static extern SafeFileHandle CreateFileNative(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetLastError")]
    private static extern void RestoreLastError(uint error);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandle")]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleInfo info);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "SetFileInformationByHandle")]
    internal static extern bool SetFileInformationByHandle(SafeFileHandle file, int info, nint buffer, uint size);
    internal static SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template)
    {
        var handle = CreateFileNative(ExtendedPath(name), access, share, security, creation, flags, template);
        if (!handle.IsInvalid)
        {
            return handle;
        }
        // The error is read at once, because the calls that follow may overwrite the thread's last
        // error.
        var error = Marshal.GetLastWin32Error();
        // 0x80010000 is GENERIC_READ | DELETE, so only that exact access request takes the
        // fallback.
        if (error == 5 && access == 0x80010000u &&
            ContentFileAccess.Candidate(name))
        {
            handle.Dispose();
            return ContentFileAccess.OpenExisting(name, access, share, creation, flags);
        }

        // Restores the original error so that a caller checking Marshal.GetLastWin32Error after an
        // invalid handle, such as DirectoryPin, sees the open failure rather than a value left by
        // Candidate.
        RestoreLastError(unchecked((uint)error));
        return handle;
    }
    /// <summary>
    /// Same open as CreateFile, but it never takes the ContentFileAccess fallback and leaves the
    /// last error as set by the native call.
    /// </summary>
    internal static SafeFileHandle OpenUnbrokered(string name, uint access, uint share, uint creation, uint flags)
    {
        return CreateFileNative(ExtendedPath(name), access, share, 0, creation, flags, 0);
    }
    /// <summary>
    /// Examples: C:\a becomes \\?\C:\a, \\srv\share\x becomes \\?\UNC\srv\share\x, and a path that
    /// already starts with \\?\ is kept as is.
    /// </summary>
    private static string ExtendedPath(string name)
    {
        var full = Path.GetFullPath(name);
        if (!full.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            full = full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..] : @"\\?\" + full;
        }
        return full;
    }
    internal static void Rename(SafeFileHandle handle, string destination)
    {
        try
        {
            RenameLocal(handle, destination);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 5 &&
                                               ContentFileAccess.Candidate(destination))
        {
            ContentFileAccess.Rename(handle, destination);
        }
    }
    /// <summary>
    /// Builds a FILE_RENAME_INFO block by hand: a flag, a root handle, the name length in bytes,
    /// and then the UTF-16 name with a terminating null. For \\?\C:\d (8 chars, 16 bytes) on
    /// 64-bit, the buffer is 20 + 16 + 2 = 38 bytes.
    /// </summary>
    internal static void RenameLocal(SafeFileHandle handle, string destination)
    {
        var name = System.Text.Encoding.Unicode.GetBytes(ExtendedPath(destination));
        // Class 3 is FileRenameInfo.
        const int fileNameInfo = 3;
        var header = nint.Size == 8 ? 20 : 12;
        var buffer = Marshal.AllocHGlobal(header + name.Length + sizeof(char));
        try
        {
            // Zeroing leaves ReplaceIfExists false and RootDirectory null, so the name is taken as
            // absolute and an existing destination is not replaced.
            for (var i = 0; i < header + name.Length + sizeof(char); ++i)
            {
                Marshal.WriteByte(buffer, i, 0);
            }

            // FileNameLength sits at offset 16 on 64-bit and 8 on 32-bit, after the
            // pointer-aligned root handle, and does not count the terminator.
            Marshal.WriteInt32(buffer, nint.Size == 8 ? 16 : 8, name.Length);
            Marshal.Copy(name, 0, nint.Add(buffer, header), name.Length);
            var size = checked(header + name.Length + sizeof(char));
            if (!SetFileInformationByHandle(handle, fileNameInfo, buffer, checked((uint)size)))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Mirrors BY_HANDLE_FILE_INFORMATION field for field; the order and types must not change, or
    /// the marshalled values shift.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ByHandleInfo
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation;
        public System.Runtime.InteropServices.ComTypes.FILETIME Access;
        public System.Runtime.InteropServices.ComTypes.FILETIME Write;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }
    public static ByHandleInfo Info(SafeFileHandle handle)
    {
        return GetFileInformationByHandle(handle, out var info)
            ? info
            : throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    /// <summary>
    /// Formats the volume serial and the 64-bit file index as hex. For example, volume 0x1a2b with
    /// index 0:5 gives "00001a2b:0000000000000005". The same file opened through different paths
    /// yields the same string.
    /// </summary>
    public static string Identity(SafeFileHandle handle)
    {
        var info = Info(handle);
        return $"{info.Volume:x8}:{info.IndexHigh:x8}{info.IndexLow:x8}";
    }
    public static IDisposable PinOrCreateAncestors(string path)
    {
        // Walks up until it reaches an existing directory. For C:\a\b\c where only C:\a exists,
        // the stack holds c then b, so b is popped and created first.
        var missing = new Stack<string>();
        var current = Path.GetFullPath(path);
        while (!Directory.Exists(current))
        {
            missing.Push(current);
            current = Path.GetDirectoryName(current)!;
            if (string.IsNullOrEmpty(current))
            {
                throw new IOException("No existing volume root");
            }
        }

        var handles = new List<IDisposable>();
        try
        {
            // The existing chain is pinned before anything is created, and each new directory is
            // pinned right after it is made.
            handles.Add(PinAncestors(current));
            while (missing.Count > 0)
            {
                var directory = missing.Pop();
                CreateDirectory(directory);
                handles.Add(new DirectoryPin(directory));
            }
            return new HandleGroup(handles);
        }
        catch
        {
            new HandleGroup(handles).Dispose();
            throw;
        }
    }
    /// <summary>
    /// Falls back to ContentFileAccess only when access is denied and the path is a candidate;
    /// other failures propagate.
    /// </summary>
    internal static void CreateDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (UnauthorizedAccessException) when (ContentFileAccess.Candidate(path))
        {
            ContentFileAccess.CreateDirectory(path);
        }
    }
    public static IDisposable PinAncestors(string path, bool lockIdentity = false)
    {
        var full = Path.GetFullPath(path);
        var chain = new Stack<string>();
        // Pushes from the full path up to the root, so popping opens the root first and each child
        // while its parent is already held.
        for (var cursor = full; !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor)!)
        {
            chain.Push(cursor);
        }

        var handles = new List<IDisposable>();
        try
        {
            while (chain.Count > 0)
            {
                var cursor = chain.Pop();
                if (!Directory.Exists(cursor))
                {
                    throw new DirectoryNotFoundException(cursor);
                }

                handles.Add(new DirectoryPin(cursor, lockIdentity: lockIdentity));
            }
            return new HandleGroup(handles);
        }
        catch
        {
            new HandleGroup(handles).Dispose();
            throw;
        }
    }
}

/// <summary>
/// Disposes in reverse order of addition, so the deepest handle goes first. Callers also use it to
/// clean up partly built lists.
/// </summary>
internal sealed class HandleGroup(List<IDisposable> handles) : IDisposable
{
    public void Dispose()
    {
        for (var i = handles.Count - 1; i >= 0; --i)
        {
            handles[i].Dispose();
        }
    }
}
public sealed class DirectoryPin : IDisposable
{
    private readonly SafeFileHandle _handle;
    public string Identity => NativeFiles.Identity(_handle);
    /// <summary>
    /// Access is 0 unless canRename adds DELETE (0x10000), which renaming by handle requires, or
    /// lockIdentity adds 0x1. Share mode 3 is read and write without delete, so others cannot
    /// delete or rename the directory while it is held. Creation 3 is OPEN_EXISTING. The flags
    /// combine backup semantics, needed to open a directory, with open-reparse-point, so a link is
    /// opened itself and not followed.
    /// </summary>
    public DirectoryPin(string path, bool canRename = false, bool lockIdentity = false)
    {
        _handle = NativeFiles.CreateFile(Path.GetFullPath(path),
            (uint)((canRename ? 0x00010000 : 0) | (lockIdentity ? 0x00000001 : 0)),
            0x00000003, 0, 0x00000003, 0x02200000,
            0);
        if (_handle.IsInvalid)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            var info = NativeFiles.Info(_handle);
            const uint directory = 0x00000010, reparsePoint = 0x00000400;
            // Rejects reparse points and anything that is not a directory. The handle is disposed
            // before rethrowing, so a failed constructor leaks nothing.
            if ((info.Attributes & reparsePoint) != 0 || (info.Attributes & directory) == 0)
            {
                throw new IOException("Unsafe directory handle.");
            }
        }
        catch
        {
            _handle.Dispose();
            throw;
        }
    }

    public void RenameTo(string destination) => NativeFiles.Rename(_handle, destination);

    public void Dispose()
    {
        _handle.Dispose();
    }
}
