/*
 * Finds processes in the current session whose main module is the bootstrap or application
 * executable of a given installation. IsLegacySetupClosing reports whether such a bootstrap was
 * launched to close the installation for setup or uninstall. CloseInstalledApplication posts
 * WM_CLOSE, with a marker in wParam, to each matching application's titled window and waits for it
 * to exit. Both resolve the expected executable path through SafePaths.Resolve and compare it
 * ignoring case.
 */
namespace GALREDOR.Infrastructure;
using System.Runtime.InteropServices;
using System.Text;

using GALREDOR.Core;
/// <summary>Detects and requests the graceful close of the OPS instance owned by an active setup.</summary>
public static class SetupApplicationControl
{
    /// <summary>
    /// The standard Win32 WM_CLOSE message value.
    /// </summary>
    const uint WmClose = 0x0010;
    /// <summary>
    /// Passed as wParam with the WM_CLOSE posted by CloseHiddenOpsWindow.
    /// </summary>
    public const int SetupCloseMarker = 0x4F5053;
    /// <summary>
    /// Returns true only for a live bootstrap with exactly three arguments: the second is one of
    /// the two close flags and the third names the same directory after full-path normalisation and
    /// trailing-separator trimming, ignoring case.
    /// </summary>
    public static bool IsLegacySetupClosing(string installation)
    {
        var bootstrap = SafePaths.Resolve(installation, "bootstrap/CYVATO_Bootstrap.exe");
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("CYVATO_Bootstrap"))
        {
            // Every Process is disposed, matched or not; errors while reading a process are caught
            // below and only skip that process.
            using (process)
            try
            {
                if (process.SessionId != current.SessionId
                    || !string.Equals(process.MainModule?.FileName, bootstrap, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The start time is read before the command line and compared again afterwards,
                // together with HasExited.
                var started = process.StartTime;
                var launch = DcsSessionDiscovery.Arguments(DcsSessionDiscovery.ReadCommandLine(process.Id));
                if (launch.Length == 3 && (launch[1] == "--close-for-setup" || launch[1] == "--close-for-uninstall")
                    && string.Equals(Path.GetFullPath(launch[2]).TrimEnd('\\', '/'),
                        Path.GetFullPath(installation).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                    && !process.HasExited && process.StartTime == started) return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                or IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        // Also reached when every candidate threw while being inspected.
        return false;
    }
    public static bool CloseInstalledApplication(string installation, int waitMilliseconds = 10000)
    {
        // The wait is per process and must be 0..300000 ms; with several matches the total wait
        // can be a multiple of it.
        if (waitMilliseconds < 0 || waitMilliseconds > 300000) throw new ArgumentOutOfRangeException(nameof(waitMilliseconds));
        var application = SafePaths.Resolve(installation, "app/GALREDOR.exe");
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        // Starts true, so no matching process counts as success.
        var exited = true;
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("GALREDOR"))
        {
            using (process)
            {
                try
                {
                    if (process.SessionId != current.SessionId
                        || !string.Equals(process.MainModule?.FileName, application, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // If no window took the close request, the method does not wait and the
                    // process counts as not exited.
                    if (!process.HasExited && (!CloseHiddenOpsWindow(process.Id) || !process.WaitForExit(waitMilliseconds)))
                        exited = false;
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException counts as failure only while the process is
                    // still running.
                    if (!process.HasExited) exited = false;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Unlike IsLegacySetupClosing, a Win32 error while inspecting a process, such
                    // as a denied module read, makes the result false instead of skipping the
                    // process.
                    exited = false;
                }
            }
        }
        return exited;
    }
    /// <summary>Finds the process's hidden OPS message window without restoring or focusing it.</summary>
    static bool CloseHiddenOpsWindow(int processId)
    {
        var requested = false;
        // EnumWindows stops as soon as the callback returns false, so at most one successful post
        // is made; if a post fails, later matching windows are still tried.
        EnumWindows((window, parameter) =>
        {
            GetWindowThreadProcessId(window, out var windowProcess);
            if ((int)windowProcess != processId) return true;
            // Titles longer than the 256-character buffer come back truncated and cannot match.
            var title = new StringBuilder(256);
            GetWindowText(window, title, title.Capacity);
            if (title.ToString() != "GALREDOR" && title.ToString() != "GALREDOR wird beendet") return true;
            // PostMessage returns without waiting for the window to handle the close.
            requested = PostMessage(window, WmClose, new IntPtr(SetupCloseMarker), IntPtr.Zero);
            return !requested;
        }, IntPtr.Zero);
        return requested;
    }

    /// <summary>
    /// Matches the EnumWindowsProc callback signature; a return of true continues the enumeration.
    /// </summary>
    delegate bool WindowVisitor(IntPtr window, IntPtr parameter);

    [DllImport("user32.dll")]
    static extern bool EnumWindows(WindowVisitor visitor, IntPtr parameter);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetWindowText(IntPtr window, StringBuilder title, int maximum);

    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
}
