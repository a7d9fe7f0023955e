/*
 * Opens the setup zip for reading and checks that it matches the manifest exactly before any
 * content is handed out. The entry count must match, and every entry name must already be
 * normalised, must be unique and must not carry the Unix symlink type. Every manifest path must
 * also be present with the same uncompressed length. Open then serves entries by manifest path.
 */
namespace GALREDOR.Infrastructure;
using System.IO.Compression;
using GALREDOR.Core;
using GALREDOR.Protocol;

/// <summary>Stream-only, exact-file adapter for the portable setup payload.</summary>
public sealed class SetupArchiveSource : IDisposable
{
    public const string FileName = "ops-setup-payload.zip";
    readonly ZipArchive archive;
    readonly Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.Ordinal);
    public SetupArchiveSource(string path, ContentManifest manifest)
    {
        PackageStaging.Validate(manifest);
        var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // If ZipArchive rejects the stream, the stream is closed here because no archive owns it
        // yet.
        try { archive = new(stream, ZipArchiveMode.Read); } catch { stream.Dispose(); throw; }
        try
        {
            if (archive.Entries.Count != manifest.Files.Count)
                throw new InvalidDataException("Setup archive file count mismatch");
            foreach (var entry in archive.Entries)
            {
                // 0xA000 under mask 0xF000 in the high 16 attribute bits is the Unix symlink file
                // type.
                if (ContentPath.Normalize(entry.FullName) != entry.FullName || entries.ContainsKey(entry.FullName)
                    || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                    throw new InvalidDataException("Invalid setup archive entry");
                entries.Add(entry.FullName, entry);
            }
            foreach (var file in manifest.Files)
            {
                if (!entries.TryGetValue(file.Path, out var entry) || entry.Length != file.Size)
                    throw new InvalidDataException("Setup archive differs from manifest");
            }
        }
        catch { archive.Dispose(); throw; }
    }
    /// <summary>
    /// Throws KeyNotFoundException for a path not in the archive; only lengths were checked, not
    /// contents.
    /// </summary>
    public Stream Open(ManifestFile file) => entries[file.Path].Open();
    public void Dispose() => archive.Dispose();
}
