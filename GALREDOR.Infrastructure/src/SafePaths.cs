namespace GALREDOR.Infrastructure;
using GALREDOR.Core;

/// <summary>Confines explicit client paths and rejects reparse-point alternate routes.</summary>
public static class SafePaths
{
    /// <summary>Fails if the explicit path or any existing ancestor is a reparse point.</summary>
    public static void EnsureNoReparsePoints(string path)
    {
        // Checks the target itself and then each ancestor up to the volume root.
        var current = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Reparse points are not writable targets."); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
            var parent = Path.GetDirectoryName(current);
            // At the root GetDirectoryName returns null or the same value; either ends the walk.
            if (parent == current) break;
            current = parent!;
        }
    }

    /// <summary>Resolves a safe relative path below an existing installation/data root.</summary>
    public static string Resolve(string root, string relative)
    {
        var safe = ContentPath.Normalize(relative);
        // The trailing separator stops a sibling such as "C:\\app2" from passing the prefix test
        // for "C:\\app".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(rootFull,
            safe.Replace('/', Path.DirectorySeparatorChar)));
        // Case-insensitive because Windows paths are; GetFullPath has already collapsed any ".."
        // segments.
        if (!target.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Path escaped content root.");
        EnsureNoReparsePoints(target);
        return target;
    }
}
