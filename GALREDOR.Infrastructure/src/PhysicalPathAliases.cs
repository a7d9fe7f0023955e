/*
 * Groups paths by the physical file they open, so one executable reached through several paths is
 * handled once. Ordinary paths are processed first. Paths that pass through reparse points are
 * then accepted only if they resolve to a file already found through an ordinary path.
 * LockExecutables holds exclusive handles and ancestor pins in the caller's list. Distinct only
 * reports the paths that are not duplicates.
 */
using Microsoft.Win32.SafeHandles;
using static GALREDOR.Infrastructure.NativeFiles;

namespace GALREDOR.Infrastructure;

public static class PhysicalPathAliases
{
    /// <summary>Opens each executable exclusively, locking paths that share one physical identity only once.
    /// Paths through reparse points are not opened themselves; each must resolve to an identity already
    /// locked through an ordinary path, otherwise locking fails.</summary>
    internal static void LockExecutables(IEnumerable<string> paths, List<IDisposable> held)
    {
        var unmatchedLinks = new List<string>();
        var ordinaryIdentities = new HashSet<string>(StringComparer.Ordinal);
        // Paths are made absolute and deduplicated case-insensitively before any identity is read.
        foreach(var path in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try { SafePaths.EnsureNoReparsePoints(path); }
            catch(IOException) { unmatchedLinks.Add(path); continue; }
            // Every pin and stream goes into the caller's list before any later check can throw,
            // so the caller disposes of them even when locking fails.
            held.Add(PinAncestors(Path.GetDirectoryName(path),true));
            var identity = TryIdentity(path);
            // An identity already locked through an earlier ordinary path needs no second handle.
            if(identity is not null && ordinaryIdentities.Contains(identity)) continue;
            var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.None);
            held.Add(stream);
            // The opened handle is rejected if its attributes have the 0x400 bit set, even though
            // the path passed the reparse check.
            if((Info(stream.SafeFileHandle).Attributes & 0x400) != 0) throw new IOException("Unsafe executable handle");
            ordinaryIdentities.Add(Identity(stream.SafeFileHandle));
        }
        // A linked path must resolve to an identity locked above. If it cannot be resolved, or
        // resolves elsewhere, the whole lock fails.
        foreach(var link in unmatchedLinks)
            if(!ordinaryIdentities.Contains(TryIdentity(link) ?? string.Empty))
                throw new IOException("Unmatched linked executable");
    }
    public static IReadOnlyList<string> Distinct(IEnumerable<string> paths)
    {
        // Returns paths in input order. Ordinary paths come first and linked paths are appended
        // after them.
        var ordered=paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var kept = new List<string>();
        var unresolved = new List<string>();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach(var path in ordered)
        {
            try { SafePaths.EnsureNoReparsePoints(path); }
            catch(IOException) { unresolved.Add(path); continue; }
            var identity = TryIdentity(path);
            // A path whose identity cannot be read is always kept, because it cannot be shown to
            // be a duplicate.
            if(identity is null || identities.Add(identity)) kept.Add(path);
        }
        foreach(var path in unresolved)
        {
            var identity = TryIdentity(path);
            // Linked paths are dropped only when they alias an ordinary path. They are not
            // compared with each other. For example, C:\a.exe and a link to it give just C:\a.exe.
            if(identity is null || !identities.Contains(identity)) kept.Add(path);
        }
        return kept;
    }
    static string? TryIdentity(string path)
    {
        try
        {
            // Returns null instead of throwing when the file cannot be opened, so callers treat an
            // unknown identity as not matching anything.
            using var handle = CreateFile(path,0,7,0,3,0x02000000,0);
            return handle.IsInvalid ? null : Identity(handle);
        }
        catch(Exception error) when(error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        { return null; }
    }
}
