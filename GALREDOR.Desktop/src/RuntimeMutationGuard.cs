using System.IO;
using System.Text;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File owner: whether a content operation may be rewriting files under a DCS profile right now.
internal static class RuntimeMutationGuard
{
    /// <summary>
    /// A marker is an overlay journal for a target under the profile that is neither Active nor
    /// Inactive, i.e. an overlay between its steps. A lock is the content overlay gate of the data
    /// root held by another operation (the gate name follows LocalOperationGate).
    /// </summary>
    internal static bool HasMarkerOrLock(string profile, string dataRoot)
    {
        var stateRoot = Path.Combine(dataRoot, "content-state");
        var root = Path.GetFullPath(profile).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (Directory.Exists(stateRoot) && new ProtectedLocalState(stateRoot).ReadAll<ModOverlayJournal>(".overlay")
                .Any(j => j.Phase is not ("Active" or "Inactive")
                    && (Path.GetFullPath(j.TargetRoot) + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase)))
            return true;
        var name = "Global\\GALREDOR.Overlay." + Wire.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(stateRoot).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant()));
        if (!Mutex.TryOpenExisting(name, out var gate)) return false;
        using (gate)
        {
            try
            {
                if (!gate.WaitOne(0)) return true;
                gate.ReleaseMutex();
                return false;
            }
            catch (AbandonedMutexException) { gate.ReleaseMutex(); return false; }
        }
    }
}
