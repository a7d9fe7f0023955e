/*
 * Refuses to go on while a process named DCS is running. It checks for DCS, hands the executable
 * list to PhysicalPathAliases.LockExecutables together with a shared handle list, and then checks
 * again. A DCS process that starts between the first check and the locking is still caught. On any
 * failure, every handle collected so far is disposed in reverse order.
 */
using System.Diagnostics;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class DcsBusyException() : IOException("DCS is running; installation waits."), IDiagnosticDeferred;

public sealed class DcsMutationGuard(IEnumerable<string> executables) : IGameGuard
{
    private readonly string[] executables = executables.ToArray();

    public IDisposable Acquire()
    {
        // An empty list would leave nothing to lock, so it fails here instead of returning an
        // empty guard.
        if (executables.Length == 0)
        {
            throw new IOException("No DCS executable available for launch interlock.");
        }

        var handles = new List<IDisposable>();
        try
        {
            foreach (var process in Process.GetProcessesByName("DCS"))
            {
                process.Dispose();
                throw new DcsBusyException();
            }

            PhysicalPathAliases.LockExecutables(executables, handles);
            foreach (var process in Process.GetProcessesByName("DCS"))
            {
                process.Dispose();
                throw new DcsBusyException();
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
