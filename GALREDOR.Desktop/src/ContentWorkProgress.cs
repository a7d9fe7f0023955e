using System.IO;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File owner: byte and file progress of one content pass, counted against the files of its manifests.
public sealed class ContentWorkProgress
{
    private readonly Dictionary<string, long> sizes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> done = new(StringComparer.Ordinal);

    public ContentWorkProgress(IEnumerable<ContentManifest> manifests)
    {
        foreach (var manifest in manifests)
            foreach (var file in manifest.Files) sizes[manifest.Id + "/" + file.Path] = Math.Max(0, file.Size);
    }

    public long TotalBytes => sizes.Values.Sum();
    public long CompletedBytes => done.Values.Sum();
    public int TotalFiles => sizes.Count;
    public int CompletedFiles => done.Count(p => sizes.TryGetValue(p.Key, out var size) && p.Value >= size);
    /// <summary>Null while there is nothing to measure, so callers show an indeterminate bar.</summary>
    public double? Percent => TotalBytes == 0 ? null : Math.Min(100d, CompletedBytes * 100d / TotalBytes);

    /// <summary>Files outside the manifests are ignored; a file never moves backwards.</summary>
    public void Report(string package, string file, long current, long total)
    {
        var key = package + "/" + file;
        if (!sizes.TryGetValue(key, out var size)) return;
        done[key] = Math.Max(done.GetValueOrDefault(key), Math.Min(size, Math.Max(0, current)));
    }

    /// <summary>A verified package counts as complete, whatever was reported for it.</summary>
    public void Verified(ContentManifest manifest)
    {
        foreach (var file in manifest.Files)
            if (sizes.TryGetValue(manifest.Id + "/" + file.Path, out var size)) done[manifest.Id + "/" + file.Path] = size;
    }
}
