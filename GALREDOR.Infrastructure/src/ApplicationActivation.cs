using System.Text;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Hands a second start over to the running client of the same program folder. The running client
/// waits on a named event; a second start (the client itself or the launcher) signals it to show
/// its window. The key is the folder's full path without a trailing separator, in upper case.
/// </summary>
public sealed class ApplicationActivation : IDisposable
{
    private readonly EventWaitHandle signal;
    private readonly RegisteredWaitHandle registration;

    public ApplicationActivation(string appDirectory, Action onActivated)
    {
        signal = new EventWaitHandle(false, EventResetMode.AutoReset, Name(appDirectory));
        registration = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => onActivated(), null, Timeout.Infinite, false);
    }

    /// <summary>
    /// True when a client of this folder is running; it is asked to show its window only when
    /// showWindow is set, so an automatic start leaves it as it is.
    /// </summary>
    public static bool TryRequest(string appDirectory, bool showWindow)
    {
        if (!EventWaitHandle.TryOpenExisting(Name(appDirectory), out var running)) return false;
        using (running) if (showWindow) running.Set();
        return true;
    }

    private static string Name(string appDirectory) => "Local\\CYVATO.Activation." + Wire.Hash(Encoding.UTF8.GetBytes(
        Path.GetFullPath(appDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant()));

    public void Dispose()
    {
        registration.Unregister(null);
        signal.Dispose();
    }
}
