/*
 * Creates and repairs .lnk shortcuts for the installation through the WScript.Shell COM object,
 * called late-bound by reflection. A new shortcut is saved under a temporary name in its
 * destination folder and then moved into place, so an existing file is never overwritten. Refresh
 * retargets existing shortcuts that already point at the bootstrap or the launcher with the exact
 * --launch-bound argument, or at the executable with no arguments for taskbar pins. They are
 * repointed to ApplicationUpdater.ResolveLauncher's result and given the current icon. Paths
 * containing reparse points are skipped or rejected, and the Shell is notified of each change.
 */
using System.Runtime.InteropServices;

namespace GALREDOR.Infrastructure;

public static class WindowsShortcutBranding
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint eventId, uint flags, string item, nint second);

    public static bool CreateDesktopShortcut(string install)
    {
        return CreateShortcut(install, Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GALREDOR.lnk"));
    }

    /// <summary>
    /// Returns false, leaving the file alone, when a file already exists at path, and true once a
    /// new shortcut is in place.
    /// </summary>
    public static bool CreateShortcut(string install, string path)
    {
        // Trimming matters because a trailing backslash inside the quoted --launch-bound argument
        // would escape the closing quote. It also makes the path comparisons in RefreshCore line
        // up.
        install = Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar);
        path = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(path);
        if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(directory) || !PlainPath(directory))
        {
            throw new IOException("Invalid shortcut destination");
        }
        if (File.Exists(path))
        {
            return false;
        }
        if (Directory.Exists(path))
        {
            throw new IOException("Shortcut destination is occupied");
        }
        var executable = Path.Combine(install, "app", "GALREDOR.exe");
        var bootstrap = Path.Combine(install, "bootstrap", "CYVATO_Bootstrap.exe");
        if (!File.Exists(executable) || !File.Exists(bootstrap))
        {
            throw new IOException("Installed application is unavailable");
        }
        var launcher = ApplicationUpdater.ResolveLauncher(install);
        var icon = CurrentIcon(Path.GetDirectoryName(executable)!, executable);
        // The temporary name sits in the same directory, so the move is a rename. File.Move throws
        // if path appeared in the meantime, and the finally block then deletes the temporary file.
        var temporary = Path.Combine(directory!, $".GALREDOR-{Guid.NewGuid():N}.lnk");
        object? shell = null;
        object? link = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!);
            link = Call(shell!, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, temporary);
            _ = Call(link!, "TargetPath", System.Reflection.BindingFlags.SetProperty, launcher);
            _ = Call(link!, "Arguments", System.Reflection.BindingFlags.SetProperty, $"--launch-bound \"{install}\"");
            _ = Call(link!, "WorkingDirectory", System.Reflection.BindingFlags.SetProperty, install);
            _ = Call(link!, "Description", System.Reflection.BindingFlags.SetProperty, "GALREDOR");
            // ",0" selects the first icon resource of the file.
            _ = Call(link!, "IconLocation", System.Reflection.BindingFlags.SetProperty, icon + ",0");
            _ = Call(link!, "Save", System.Reflection.BindingFlags.InvokeMethod);
            File.Move(temporary, path);
            const uint itemUpdated = 0x00002000;
            const uint pathFlags = 0x00002005;
            // 0x2000 is SHCNE_UPDATEITEM; it makes the Shell reload the new shortcut's icon.
            SHChangeNotify(itemUpdated, pathFlags, path, 0);
            return true;
        }
        finally
        {
            // The COM objects are released whether or not creation succeeded, and a leftover
            // temporary .lnk is removed.
            if (link is not null && Marshal.IsComObject(link))
            {
                _ = Marshal.FinalReleaseComObject(link);
            }
            if (shell is not null && Marshal.IsComObject(shell))
            {
                _ = Marshal.FinalReleaseComObject(shell);
            }
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    public static void RefreshInstalled(string install)
    {
        // The desktop and Start menu shortcuts use the launcher rules. Every .lnk in the taskbar
        // pin folder is also tried with the pinned rules, but only when that folder's path has no
        // reparse point.
        Refresh(install, [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "GALREDOR.lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "GALREDOR", "GALREDOR.lnk")
        ]);
        var quickLaunch = Path.Combine([
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer",
            "Quick Launch", "User Pinned", "TaskBar"
        ]);
        if (Directory.Exists(quickLaunch) && PlainPath(quickLaunch))
        {
            _ = RefreshPinnedIcons(install, Directory.GetFiles(quickLaunch, "*.lnk"));
        }
    }

    public static int Refresh(string install, IEnumerable<string> shortcuts)
    {
        return RefreshCore(install, shortcuts, false);
    }

    public static int RefreshPinnedIcons(string install, IEnumerable<string> shortcuts)
    {
        return RefreshCore(install, shortcuts, true);
    }

    /// <summary>
    /// Returns how many shortcuts were rewritten, or 0 without touching anything when the bootstrap
    /// or executable is missing.
    /// </summary>
    private static int RefreshCore(string install, IEnumerable<string> shortcuts, bool pinned)
    {
        install = Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar);
        var bootstrap = Path.Combine(install, "bootstrap", "CYVATO_Bootstrap.exe");
        var executable = Path.Combine(install, "app", "GALREDOR.exe");
        var launcher = ApplicationUpdater.ResolveLauncher(install);
        if (!File.Exists(bootstrap) || !File.Exists(executable))
        {
            return 0;
        }
        var icon = CurrentIcon(Path.GetDirectoryName(executable)!, executable);
        var refreshed = 0;
        object? shell = null;
        try
        {
            foreach (var candidate in shortcuts)
            {
                if (!File.Exists(candidate) || !PlainPath(candidate))
                {
                    continue;
                }
                // The Shell object is created once, only when there is a real candidate, and is
                // shared by all later candidates.
                shell ??= Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true)!);
                object? link = null;
                string Read(string name)
                {
                    return (string)Call(link!, name, System.Reflection.BindingFlags.GetProperty)!;
                }
                try
                {
                    link = Call(shell!, "CreateShortcut", System.Reflection.BindingFlags.InvokeMethod,
                        Path.GetFullPath(candidate));
                    var target = Read("TargetPath");
                    // Only taskbar pins may point straight at the executable, and only with empty
                    // arguments; such pins keep their target.
                    var directLaunch = pinned && target.Equals(executable, StringComparison.OrdinalIgnoreCase) &&
                        Read("Arguments") == "";
                    // Any other shortcut must target the bootstrap or the launcher and carry
                    // exactly the --launch-bound argument for this install; otherwise it is left
                    // alone. The continue still runs the finally block, which releases link.
                    if (!directLaunch && !target.Equals(bootstrap, StringComparison.OrdinalIgnoreCase) &&
                        !target.Equals(launcher, StringComparison.OrdinalIgnoreCase) ||
                        !directLaunch && Read("Arguments") != $"--launch-bound \"{install}\"")
                    {
                        continue;
                    }
                    var existingIcon = Read("IconLocation");
                    // A custom icon the user chose is kept. Only an empty icon, ",0", the
                    // bootstrap, the executable, or a managed GALREDOR-*.ico may be replaced.
                    if (existingIcon != "" && existingIcon != ",0" && !existingIcon.Equals(bootstrap + ",0", StringComparison.OrdinalIgnoreCase) &&
                        !existingIcon.Equals(executable + ",0", StringComparison.OrdinalIgnoreCase) &&
                        !ManagedIcon(existingIcon, Path.GetDirectoryName(executable)!))
                    {
                        continue;
                    }
                    // Already current, so skip it. A shortcut that targets the bootstrap is still
                    // rewritten even when its icon matches, because it must be retargeted to the
                    // launcher.
                    if ((directLaunch || target.Equals(launcher, StringComparison.OrdinalIgnoreCase)) &&
                        existingIcon.Equals(icon + ",0", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (!directLaunch)
                    {
                        _ = Call(link!, "TargetPath", System.Reflection.BindingFlags.SetProperty, launcher);
                    }
                    _ = Call(link!, "IconLocation", System.Reflection.BindingFlags.SetProperty, icon + ",0");
                    _ = Call(link!, "Save", System.Reflection.BindingFlags.InvokeMethod);
                    const uint itemUpdated = 0x00002000;
                    const uint pathFlags = 0x00002005;
                    SHChangeNotify(itemUpdated, pathFlags, Path.GetFullPath(candidate), 0);
                    ++refreshed;
                }
                finally
                {
                    if (link is not null && Marshal.IsComObject(link))
                    {
                        _ = Marshal.FinalReleaseComObject(link);
                    }
                }
            }
        }
        finally
        {
            if (shell is not null && Marshal.IsComObject(shell))
            {
                _ = Marshal.FinalReleaseComObject(shell);
            }
        }
        return refreshed;
    }

    /// <summary>
    /// 77 characters is "GALREDOR-" (9) plus 64 lowercase hex characters plus ".ico" (4). Uppercase
    /// hex fails.
    /// </summary>
    private static bool ManagedIcon(string location, string directory)
    {
        if (!location.EndsWith(",0", StringComparison.Ordinal))
        {
            return false;
        }
        var path = location[..^2];
        if (!string.Equals(Path.GetDirectoryName(path), directory, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var name = Path.GetFileName(path);
        return name.Length == 77 &&
               name.StartsWith("GALREDOR-", StringComparison.Ordinal) &&
               name.EndsWith(".ico", StringComparison.Ordinal) &&
               name.Substring(9, 64).All(
                   c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// With no GALREDOR-*.ico, the executable itself is the icon. More than one match, or a badly
    /// formed name, throws rather than picking one.
    /// </summary>
    private static string CurrentIcon(string directory, string fallback)
    {
        var icons = Directory.GetFiles(directory, "GALREDOR-*.ico");
        if (icons.Length == 0)
        {
            return fallback;
        }
        if (icons.Length != 1 || !ManagedIcon(icons[0] + ",0", directory))
        {
            throw new IOException("Ambiguous installed shortcut icon");
        }
        SafePaths.EnsureNoReparsePoints(icons[0]);
        // The file is read through ReadOnlyFilePin and hashed with Wire.Hash, and the result must
        // equal the 64 hex characters in its name.
        using var stream = ReadOnlyFilePin.Open(icons[0]);
        var identity = GALREDOR.Protocol.Wire.Hash(stream);
        if (identity != Path.GetFileName(icons[0]).Substring(9, 64))
        {
            throw new IOException("Installed shortcut icon differs from its identity");
        }
        return icons[0];
    }

    /// <summary>
    /// Late-bound InvokeMember lets the code drive WScript.Shell without a compiled interop type.
    /// </summary>
    private static object? Call(object target, string name, System.Reflection.BindingFlags action, params object?[] args)
    {
        return target.GetType().InvokeMember(name, action, null, target, args);
    }

    /// <summary>
    /// Checks every component from the full path up to the root. File.GetAttributes throws if any
    /// component is missing.
    /// </summary>
    private static bool PlainPath(string path)
    {
        for (var cursor = Path.GetFullPath(path); !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor)!)
        {
            if ((File.GetAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
        }
        return true;
    }
}
