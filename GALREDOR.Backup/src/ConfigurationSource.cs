/*
 * Captures DCS personal configuration files under a profile into a ConfigurationSnapshot. ReadCore
 * pins the profile's ancestors and every listed directory, then lists the files with Inventory and
 * reads and adapts each one through ConfigurationCatalog. It then lists again and rereads every
 * file, throwing ConfigurationCaptureBusyException if the listing, a length or a hash has changed.
 * Directory pins and open file streams share one list, which is disposed in reverse order when
 * ReadCore ends.
 */
namespace GALREDOR.Backup;

using GALREDOR.Protocol;
using GALREDOR.Infrastructure;
using GALREDOR.Core;

/// <summary>
/// Thrown when the file listing or a file's contents differ between the capture passes.
/// </summary>
public sealed class ConfigurationCaptureBusyException : IOException, IDiagnosticDeferred {
    public ConfigurationCaptureBusyException()
        : base("Configuration changed during capture") {
    }
}

public sealed class ConfigurationCapture {
    /// <summary>
    /// Limits: 4096 files, 2048 directories and 128 MiB in total (128 &lt;&lt; 20). Each file is
    /// also capped at 4194304 bytes in ReadCore and ReadAll.
    /// </summary>
    public const int MaxFiles = 4096;
    public const int MaxDirectories = 2048;
    public const long MaxTotalBytes = 128L << 20;
    /// <summary>
    /// Optional callback, invoked with each file's relative path after it is adapted, and with
    /// "BeforeInventoryVerification" before the second listing.
    /// </summary>
    private readonly Action<string> checkpoint;
    public ConfigurationCapture(Action<string> checkpoint = null) {
        this.checkpoint = checkpoint;
    }
    public ConfigurationSnapshot Read(string confirmedProfile,
        CancellationToken cancellation = default)
        => ReadCore(confirmedProfile, cancellation, false);
    /// <summary>
    /// Reads while DCS may hold the files open: each file is released at once and the listing is
    /// checked again after the reread.
    /// </summary>
    public ConfigurationSnapshot ReadLive(string confirmedProfile,
        CancellationToken cancellation = default)
        => ReadCore(confirmedProfile, cancellation, true);
    private ConfigurationSnapshot ReadCore(string confirmedProfile,
        CancellationToken cancellation, bool live) {
        string profile = Path.GetFullPath(confirmedProfile);
        // Holds the ancestor pin, every directory pin and, outside live mode, every open file. The
        // finally block disposes them newest first.
        List<IDisposable> pins = new();
        try {
            pins.Add(NativeFiles.PinAncestors(profile, false));
            List<string> before = Inventory(profile, pins,
                cancellation);
            List<ConfigurationPart> parts = new();
            List<BackupIssue> issues = new();
            HashSet<string> contexts = new(StringComparer.Ordinal);
            HashSet<string> controllers = new(StringComparer.Ordinal);
            Dictionary<string, (long Length, string Hash)>
                observed = new(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            int commands = 0;
            int settings = 0;
            // Outside live mode, every file stays open with read-only sharing until the capture
            // ends, so opens for writing fail meanwhile.
            foreach (string relative in before) {
                cancellation.ThrowIfCancellationRequested();
                FileStream input = Open(Path.Combine(profile,
                    relative.Replace('/', Path.DirectorySeparatorChar)),
                    live);
                // Added before the size check so that a rejected file is still closed by the
                // finally block.
                pins.Add(input);
                if (input.Length > 4194304L)
                    throw new InvalidDataException(
                        "Backup data limit");
                // ReadAll enforces the per-file cap again, since the file may have grown after
                // Length was read.
                byte[] bytes = ReadAll(input, cancellation);
                if (live) {
                    input.Dispose();
                    pins.Remove(input);
                }
                // The running total uses checked arithmetic and fails past 128 MiB.
                if ((total = checked(total + bytes.Length)) >
                    MaxTotalBytes)
                    throw new InvalidDataException("Backup data limit");
                // Keys ignore case, so two listed paths that differ only by case make Add throw
                // ArgumentException.
                observed.Add(relative, (bytes.Length,
                    Wire.Hash(bytes)));
                AdaptedConfiguration adapted =
                    ConfigurationCatalog.Adapt(relative, bytes);
                parts.AddRange(adapted.Parts);
                issues.AddRange(adapted.Issues);
                commands = checked(commands +
                    adapted.BindingCommands);
                settings = checked(settings + adapted.SettingValues);
                // Contexts and devices are counted only for files that yield binding commands, and
                // a name seen in several files counts once.
                if (adapted.Context is not null &&
                    adapted.BindingCommands > 0)
                    contexts.Add(adapted.Context);
                if (adapted.Device is not null &&
                    adapted.BindingCommands > 0)
                    controllers.Add(adapted.Device);
                checkpoint?.Invoke(relative);
            }
            cancellation.ThrowIfCancellationRequested();
            checkpoint?.Invoke("BeforeInventoryVerification");
            List<string> after = Inventory(profile, pins, cancellation);
            // Both listings are sorted ordinally, so any added, removed or renamed file makes them
            // unequal.
            if (!before.SequenceEqual(after, StringComparer.Ordinal))
                throw new ConfigurationCaptureBusyException();
            // Each file is opened again and its length and hash must match the first read.
            foreach (string relative in before) {
                cancellation.ThrowIfCancellationRequested();
                using FileStream input = Open(Path.Combine(profile,
                    relative.Replace('/', Path.DirectorySeparatorChar)),
                    live);
                (long Length, string Hash) item = observed[relative];
                if (input.Length != item.Length ||
                    Wire.Hash(ReadAll(input, cancellation)) !=
                        item.Hash)
                    throw new ConfigurationCaptureBusyException();
            }
            // Live mode lists a third time, because files were released between passes.
            if (live && !before.SequenceEqual(Inventory(profile, pins,
                    cancellation), StringComparer.Ordinal))
                throw new ConfigurationCaptureBusyException();
            // The first entry is the profile directory's own identity.
            IReadOnlyList<string> sourceAncestors =
                BackupFiles.AncestorIdentities(profile);
            return new ConfigurationSnapshot(parts, issues,
                contexts.Count, commands, controllers.Count,
                settings, sourceAncestors[0], sourceAncestors);
        } finally {
            for (int i = pins.Count - 1; i >= 0; i--) pins[i].Dispose();
        }
    }

    /// <summary>
    /// Lists configuration files as forward-slash relative paths, sorted ordinally. It walks seven
    /// Config areas and checks four single files, and adds a pin for each directory it visits to
    /// the caller's list.
    /// </summary>
    private static List<string> Inventory(string profile,
        List<IDisposable> pins, CancellationToken cancellation) {
        List<string> files = new();
        int count = 0;
        void Walk(string directory, string relative, int depth) {
            cancellation.ThrowIfCancellationRequested();
            // Depth is measured from each area root, but the directory count is shared across all
            // areas; a 25th nested level or a 2049th directory fails.
            if (depth > 24 || ++count > MaxDirectories)
                throw new InvalidDataException("Backup inventory limit");
            pins.Add(new DirectoryPin(directory, false, false));
            foreach (string path in Directory.EnumerateFileSystemEntries(
                directory)) {
                cancellation.ThrowIfCancellationRequested();
                FileAttributes attributes = File.GetAttributes(path);
                // Any reparse point under an area aborts the capture instead of being skipped.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked configuration source");
                string name = Path.GetFileName(path);
                string child = ContentPath.Normalize(relative + "/" + name);
                if ((attributes & FileAttributes.Directory) != 0)
                    Walk(path, child, depth + 1);
                else {
                    // The check runs before each add, so the walks alone stop at 4096 files.
                    if (files.Count >= MaxFiles)
                        throw new InvalidDataException(
                            "Backup inventory limit");
                    files.Add(child);
                }
            }
        }
        string config = Path.Combine(profile, "Config");
        // Without a Config directory the list is empty and the snapshot has no parts.
        if (!ExistingDirectory(config)) return files;
        pins.Add(new DirectoryPin(config, false, false));
        foreach (string area in new[] { "Config/Input", "Config/View",
            "Config/MonitorSetup", "Config/InputUserProfiles",
            "Config/OptionsPresets", "Config/RouteToolPresets",
            "Config/DynamicRadios" }) {
            string directory = Path.Combine(profile, area
                .Replace('/', Path.DirectorySeparatorChar));
            if (ExistingDirectory(directory)) Walk(directory, area, 0);
        }
        // Each single file is included when present, and throws if it is a directory or a reparse
        // point.
        FileAttributes? globalOptions = Attributes(Path.Combine(
            profile, "Config/options.lua".Replace('/',
                Path.DirectorySeparatorChar)));
        if (globalOptions is not null) {
            if ((globalOptions.Value & (FileAttributes.Directory |
                    FileAttributes.ReparsePoint)) != 0)
                throw new IOException(
                    "Invalid configuration source");
            files.Add("Config/options.lua");
        }
        var language = Attributes(Path.Combine(
            config, "lang.cfg"));
        if (language is not null) {
            if ((language.Value & (FileAttributes.Directory |
                    FileAttributes.ReparsePoint)) != 0)
                throw new IOException(
                    "Invalid language source");
            files.Add("Config/lang.cfg");
        }
        var plugins = Attributes(Path.Combine(config,
            "pluginsEnabled.lua"));
        if (plugins is not null) {
            if ((plugins.Value & (FileAttributes.Directory |
                    FileAttributes.ReparsePoint)) != 0)
                throw new IOException(
                    "Invalid plugin preference source");
            files.Add("Config/pluginsEnabled.lua");
        }
        var srs = Attributes(Path.Combine(config,
            "SRSConfig.lua"));
        if (srs is not null) {
            if ((srs.Value & (FileAttributes.Directory |
                    FileAttributes.ReparsePoint)) != 0)
                throw new IOException(
                    "Invalid SRS preference source");
            files.Add("Config/SRSConfig.lua");
        }
        // The four single files are added after the walks and can push the count past MaxFiles.
        if (files.Count > MaxFiles)
            throw new InvalidDataException("Backup inventory limit");
        // The ordinal sort fixes the read order and lets listings be compared element by element.
        files.Sort(StringComparer.Ordinal);
        return files;
    }
    private static FileAttributes? Attributes(string path) {
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    /// <summary>
    /// Returns false only when the path is missing; a path that is a reparse point or not a
    /// directory throws.
    /// </summary>
    private static bool ExistingDirectory(string path) {
        FileAttributes? attributes = Attributes(path);
        if (attributes is null) return false;
        if ((attributes.Value & FileAttributes.ReparsePoint) != 0 ||
            (attributes.Value & FileAttributes.Directory) == 0)
            throw new IOException("Invalid configuration directory");
        return true;
    }

    internal static byte[] ReadAll(FileStream input,
        CancellationToken cancellation) {
        using MemoryStream output = new();
        byte[] buffer = new byte[65536];
        int read;
        // Reads in 64 KiB blocks and checks cancellation after each block.
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
            cancellation.ThrowIfCancellationRequested();
            // Fails as soon as the bytes read pass 4 MiB, even if the earlier Length check passed.
            if (output.Length + read > 4194304L)
                throw new InvalidDataException(
                    "Backup data limit");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Never opens exclusively; live only widens sharing.
    /// </summary>
    private static FileStream Open(string path, bool live = false)
        => BackupFiles.Read(path, false, live);
}
