using System.Text;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Exclusive hold of one data folder across processes, so the client, the launcher and setup never
/// work in the same data at once. It is a machine-wide mutex keyed by the folder's full path; no
/// file is written into the folder, which may not exist yet. Dispose it on the thread that took it.
/// </summary>
public sealed class ApplicationDataLease : IDisposable
{
    private readonly Mutex mutex;
    private bool released;

    public ApplicationDataLease(string dataRoot)
    {
        mutex = new Mutex(false, "Global\\GALREDOR.DataLease." + Wire.Hash(Encoding.UTF8.GetBytes(
            Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant())));
        bool locked;
        // A holder that ended without releasing leaves the mutex abandoned, which still grants it.
        try { locked = mutex.WaitOne(TimeSpan.FromSeconds(2)); } catch (AbandonedMutexException) { locked = true; }
        if (!locked)
        {
            mutex.Dispose();
            throw new IOException("The data folder is in use by another GALREDOR process");
        }
    }

    public void Dispose()
    {
        if (released) return;
        released = true;
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
