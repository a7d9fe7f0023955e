/*
 * Turns one livery folder, or a ZIP holding exactly one, into a PreparedContent publication whose
 * manifest lists each file by relative path, size and SHA-256. Zip validates all entries before
 * writing anything and extracts them into a fresh random directory under the staging root. It then
 * hands the extracted livery folder to Folder, so both routes end in the same catalog checks and
 * hashing. Folder verifies the repository catalog to reuse an existing package's identity and
 * raise its version through Next. PrivateState rejects paths that pass through reparse points and
 * stores per-user encrypted state files; the last types format upload progress and status colours.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GALREDOR.Core;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Admin
{
    /// <summary>
    /// Prepares a single DCS Livery folder as an official SavedGames content
    /// publication.
    /// </summary>
    internal static class LiveryImport
    {
        // Use the shared per-Livery capacity. Files are processed one at a
        // time, so the total byte count is not limited here.
        private static int MaxFiles => ContentCapacity.MaximumFiles;
        /// <summary>
        /// The ZIP size test compares the running uncompressed total against this value.
        /// </summary>
        private const long MaxBytes = long.MaxValue;

        /// <summary>
        /// Validates the folder's position, derives or reuses the package id and version from the
        /// catalog and history, then walks the tree and hashes every file. The returned manifest is
        /// checked by AdministrationRules before it is handed back.
        /// </summary>
        internal static PreparedContent Folder(string source, RepositoryView repository, IReadOnlyDictionary<string, PublicKey> keys, CancellationToken ct)
        {
            // Trimming the trailing separator makes source.Length + 1 land exactly on the first
            // character of each relative path cut out further down.
            source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
            PrivateState.Check(source);
            var folder = new DirectoryInfo(source);
            // The folder must sit two levels below a directory named Liveries, for example
            // Liveries/Plane/MyLivery, and must contain description.lua.
            if (!folder.Exists || folder.Parent?.Parent == null || !folder.Parent.Parent.Name.Equals("Liveries", StringComparison.OrdinalIgnoreCase) || !File.Exists(Path.Combine(source, "description.lua")))
                throw new ImportProblem("Bitte einen einzelnen Livery-Ordner unter Liveries / Flugzeug / Livery auswählen. Er muss description.lua enthalten. Gemischte Modpacks sind in diesem Import noch nicht unterstützt.");
            // The catalog root is Liveries/<parent folder>/<folder>, so the same folder maps to
            // the same root on every import.
            var target = ContentPath.Normalize("Liveries/" + folder.Parent.Name + "/" + folder.Name);
            // Every catalog document is verified against the supplied keys before any of it is
            // trusted; AdministrationRules then checks each manifest.
            var catalog = repository.Catalog.Select(d => Wire.Verify<ContentManifest>(d, keys)).ToArray();
            foreach (var manifest in catalog) AdministrationRules.Manifest(manifest);
            // SingleOrDefault throws if two SavedGames manifests claim this root, and the
            // comparison ignores case.
            var matching = catalog.SingleOrDefault(m => m.Target == "SavedGames" && m.Root.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (matching != null && matching.Type != "Livery") throw new ImportProblem("Dieses Ziel wird bereits von einem anderen Inhalt verwaltet.");
            // Besides the exact match, no other SavedGames root may contain this target or lie
            // inside it. For example, a root Liveries/Plane would block Liveries/Plane/MyLivery.
            if (catalog.Where(m => m.Target == "SavedGames" && !ReferenceEquals(m, matching)).Any(m => target.StartsWith(m.Root + "/", StringComparison.OrdinalIgnoreCase) || m.Root.StartsWith(target + "/", StringComparison.OrdinalIgnoreCase)))
                throw new ImportProblem("Das Livery-Ziel überschneidet sich mit einer bestehenden Veröffentlichung.");
            // A new package gets "livery-" plus the first 32 characters of Wire.Hash over the
            // lower-cased target. Because of the lower-casing, targets that differ only in case
            // get the same id.
            var id = matching?.Id ?? "livery-" + Wire.Hash(Encoding.UTF8.GetBytes(target.ToLowerInvariant())).Substring(0, 32);
            // A new target whose derived id already exists under another root is refused instead
            // of being moved.
            if (matching == null && catalog.Any(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase))) throw new ImportProblem("Die Paketkennung gehört bereits zu einem anderen Ziel. Keine automatische Zielmigration.");
            // Candidate versions come from history, the latest-version map and the matching
            // manifest. Version.Parse throws on a malformed entry.
            var versions = repository.History.Where(p => p.PackageId.Equals(id, StringComparison.OrdinalIgnoreCase)).Select(p => Version.Parse(p.Version))
                .Concat(repository.LatestVersions.Where(p => p.Key.Equals(id, StringComparison.OrdinalIgnoreCase)).Select(p => Version.Parse(p.Value)))
                .Concat(matching == null ? Enumerable.Empty<Version>() : new[] { Version.Parse(matching.Version) }).ToArray();
            // A first publication starts at 1.0.0. Otherwise the highest known version is raised,
            // so history entries newer than the catalog are never reused.
            var version = versions.Length == 0 ? new Version(1, 0, 0) : Next(versions.Max());
            // An existing package keeps its name, root, flags, compatibility and copies of its
            // dependency lists. Only the version and file list change.
            var prepared = new PreparedContent {
                Source = source, BaseRevision = repository.Revision,
                Manifest = new ContentManifest {
                    Id = id, Name = matching?.Name ?? folder.Name, Version = version.ToString(),
                    Root = matching?.Root ?? target, Required = matching?.Required ?? true, DcsCompatibility = matching?.DcsCompatibility ?? "",
                    Dependencies = matching == null ? new List<string>() : new List<string>(matching.Dependencies),
                    Conflicts = matching == null ? new List<string>() : new List<string>(matching.Conflicts)
                }
            };
            // An explicit stack walks the tree depth first, so deep folders do not grow the call
            // stack.
            long bytes = 0; var files = new List<string>(); int entries = 0; var pending = new Stack<string>(); pending.Push(source);
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var current = pending.Pop();
                // Each popped directory is checked again, so a link created during the walk is
                // still rejected.
                PrivateState.Check(current);
                foreach (var item in Directory.EnumerateFileSystemEntries(current))
                {
                    ct.ThrowIfCancellationRequested();
                    PrivateState.Check(item);
                    // Account for every directory and file. Without this,
                    // an oversized Livery could perform an unbounded metadata
                    // scan instead of the ordinary capacity error.
                    if (++entries > MaxFiles * 2) throw new ImportProblem("Der Import enthält zu viele Ordner oder Dateien.");
                    var rel = item.Substring(source.Length + 1).Replace('\\', '/');
                    // The normalized value is discarded; the call matters only for the checks
                    // Normalize performs on the relative path.
                    ContentPath.Normalize(rel);
                    // At most 32 path segments: "a/b/c" splits into 3.
                    if (rel.Split('/').Length > 32) throw new ImportProblem("Die Ordnerstruktur ist zu tief.");
                    if (Directory.Exists(item)) { pending.Push(item); continue; }
                    // Do this before sizing another candidate, then report
                    // the capacity error.
                    if (files.Count >= MaxFiles) throw new ImportProblem("Für diese Dateiliste reicht der verfügbare Arbeitsspeicher nicht aus.");
                    // checked makes a size total that overflows a long throw instead of wrapping.
                    bytes = checked(bytes + new FileInfo(item).Length); files.Add(item);
                }
            }
            // Hash one file at a time. Do not retain a second complete copy
            // of the Livery while building the manifest.
            foreach (var file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                ct.ThrowIfCancellationRequested();
                PrivateState.Check(file);
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                string hash = Hash(stream, ct);
                // Size is read after hashing from the open stream. Blob reuses the hash, so the
                // stored blob name follows the content.
                prepared.Manifest.Files.Add(new ManifestFile { Path = file.Substring(source.Length + 1).Replace('\\', '/'), Size = stream.Length, Sha256 = hash, Blob = hash });
            }
            AdministrationRules.Manifest(prepared.Manifest);
            return prepared;
        }

        internal static Version Next(Version version)
        {
            if (version.Revision >= 0 && version.Revision < int.MaxValue) return new Version(version.Major, version.Minor, version.Build, version.Revision + 1);
            if (version.Revision < 0 && version.Build < int.MaxValue) return new Version(version.Major, version.Minor, Math.Max(0, version.Build) + 1);
            if (version.Minor < int.MaxValue) return new Version(version.Major, version.Minor + 1, 0);
            if (version.Major < int.MaxValue) return new Version(version.Major + 1, 0, 0);
            throw new ImportProblem("Es kann keine weitere interne Version erzeugt werden.");
        }

        /// <summary>
        /// Nothing is written to disk until every entry has passed the path, type, layout and size
        /// checks and the free space is confirmed.
        /// </summary>
        internal static PreparedContent Zip(string archivePath, string stagingRoot, RepositoryView repository, IReadOnlyDictionary<string, PublicKey> keys, CancellationToken ct)
        {
            PrivateState.Check(archivePath); PrivateState.Check(stagingRoot);
            if (!Path.GetExtension(archivePath).Equals(".zip", StringComparison.OrdinalIgnoreCase)) throw new ImportProblem("Dieser Import unterstützt ZIP-Dateien. Andere Archivformate bitte vorher in einen separaten Ordner entpacken.");
            using var input = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var archive = new ZipArchive(input, ZipArchiveMode.Read);
            var entries = new List<Tuple<ZipArchiveEntry, string>>();
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long bytes = 0;
            string prefix = null;
            // Limit the total metadata scan.
            if (archive.Entries.Count > MaxFiles * 2) throw new ImportProblem("Das ZIP enthält zu viele Einträge.");
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Directory entries are recognised only by a trailing slash; their paths are
                // stored without it.
                bool dir = entry.FullName.EndsWith("/", StringComparison.Ordinal);
                var path = entry.FullName.TrimEnd('/');
                if (path.Length == 0 || path.Contains("\\")) throw new ImportProblem("Ungültiger ZIP-Pfad.");
                // Paths must already be in normalized form, and the case-insensitive set rejects
                // duplicates such as "A/x" and "a/x".
                if (ContentPath.Normalize(path) != path || !all.Add(path)) throw new ImportProblem("Das ZIP enthält ungültige oder doppelte Pfade.");
                // The high 16 bits of the external attributes hold the Unix mode. The mask keeps
                // the file type: 0x8000 is a regular file and 0x4000 a directory.
                var attr = (entry.ExternalAttributes >> 16) & 0xF000;
                // Rejects other Unix types such as symlinks, the low-order reparse-point attribute
                // 0x400, directory-typed entries whose name lacks a trailing slash, and directory
                // entries with content.
                if (attr != 0 && attr != 0x8000 && attr != 0x4000 || (entry.ExternalAttributes & 0x400) != 0 || attr == 0x4000 && !dir || dir && entry.Length != 0)
                    throw new ImportProblem("Verknüpfungen und spezielle ZIP-Einträge sind nicht erlaubt.");
                if (!dir)
                {
                    // An optional leading "Bazar" segment shifts the layout by one. For
                    // "Bazar/Liveries/Plane/Skin/a.dds", offset is 1 and the livery folder is the
                    // first four segments.
                    var parts = path.Split('/'); int offset = parts[0].Equals("Bazar", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    // Requiring offset + 4 segments means every file lies inside a livery folder,
                    // never directly beside it.
                    if (parts.Length < offset + 4 || !parts[offset].Equals("Liveries", StringComparison.OrdinalIgnoreCase)) throw new ImportProblem("Das ZIP muss genau eine Livery unter Liveries / Flugzeug / Livery enthalten. DCS-Installationsmods und gemischte Pakete gehören nicht in diesen Import.");
                    string folder = string.Join("/", parts.Take(offset + 3));
                    // Every file must belong to the same livery folder as the first file, compared
                    // without case.
                    if (prefix != null && !prefix.Equals(folder, StringComparison.OrdinalIgnoreCase)) throw new ImportProblem("Bitte für den ersten Import ein ZIP mit genau einer Livery wählen.");
                    prefix = folder;
                    if (parts.Length > 32 || entries.Count >= MaxFiles) throw new ImportProblem("Das ZIP überschreitet die Strukturgrenzen.");
                    bytes = checked(bytes + entry.Length);
                    // Entries larger than 1 MiB are refused when their uncompressed size exceeds
                    // 1000 times the compressed size. Math.Max avoids dividing by zero for
                    // stored-empty data.
                    if (bytes > MaxBytes || (entry.Length > 1048576 && entry.Length / Math.Max(1, entry.CompressedLength) > 1000)) throw new ImportProblem("Das ZIP überschreitet die Größen- oder Kompressionsgrenzen.");
                    entries.Add(Tuple.Create(entry, path)); files.Add(path);
                }
            }
            // The description.lua must sit directly in the single livery folder.
            if (prefix == null || !files.Contains(prefix + "/description.lua")) throw new ImportProblem("Im ZIP fehlt eine eindeutig zugeordnete description.lua.");
            // A path whose ancestor is itself a file entry is refused. For example, file "a/b"
            // together with "a/b/c" would make extraction fail halfway.
            foreach (var p in all) { var parts = p.Split('/'); for (int i = 1; i < parts.Length; i++) if (files.Contains(string.Join("/", parts.Take(i)))) throw new ImportProblem("Datei und Ordner kollidieren im ZIP."); }
            Directory.CreateDirectory(stagingRoot); PrivateState.Check(stagingRoot);
            // At least 64 MiB beyond the uncompressed total must stay free on the staging drive.
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(stagingRoot))).AvailableFreeSpace - (64L << 20) < bytes) throw new ImportProblem("Zu wenig freier Speicher für die sichere ZIP-Vorbereitung.");
            // Each import extracts into its own new random directory, so earlier staged files are
            // never overwritten.
            string staging = Path.Combine(stagingRoot, Wire.RandomId()); if (Directory.Exists(staging)) throw new IOException("Staging collision"); Directory.CreateDirectory(staging);
            foreach (var pair in entries)
            {
                ct.ThrowIfCancellationRequested();
                // Resolve keeps each destination inside the staging directory. CreateNew refuses a
                // file that already exists.
                var destination = Resolve(staging, pair.Item2); Directory.CreateDirectory(Path.GetDirectoryName(destination)); PrivateState.Check(destination);
                using (var source = pair.Item1.Open()) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[65536]; long copied = 0; int n;
                    // Stops as soon as an entry yields more bytes than its header declares, before
                    // writing them.
                    while ((n = source.Read(buffer, 0, buffer.Length)) != 0) { ct.ThrowIfCancellationRequested(); copied = checked(copied + n); if (copied > pair.Item1.Length) throw new ImportProblem("Die entpackte Größe stimmt nicht mit dem ZIP überein."); output.Write(buffer, 0, n); }
                    // A short read is refused too, and Flush(true) pushes the file to disk before
                    // it is hashed.
                    if (copied != pair.Item1.Length) throw new ImportProblem("Das ZIP ist unvollständig."); output.Flush(true);
                }
            }
            // Returns the Folder result for the extracted livery, which sits under a Liveries
            // directory exactly as Folder requires.
            return Folder(Resolve(staging, prefix), repository, keys, ct);
        }

        /// <summary>
        /// Maps a slash-separated relative path under root and refuses results that leave it. The
        /// trailing separator stops a sibling such as "root2" from matching "root".
        /// </summary>
        private static string Resolve(string root, string relative)
        {
            var normalized = ContentPath.Normalize(relative);
            var full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var combined = Path.GetFullPath(Path.Combine(full, normalized.Replace('/', Path.DirectorySeparatorChar)));
            if (!combined.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new ImportProblem("Ungültiger Zielpfad.");
            PrivateState.Check(combined); return combined;
        }

        /// <summary>
        /// Streams the input through SHA-256 in 64 KiB blocks, checking for cancellation between
        /// blocks, and returns Wire.Hex of the digest.
        /// </summary>
        internal static string Hash(Stream input, CancellationToken ct)
        {
            using var h = SHA256.Create(); byte[] buffer = new byte[65536]; int n;
            while ((n = input.Read(buffer, 0, buffer.Length)) != 0) { ct.ThrowIfCancellationRequested(); h.TransformBlock(buffer, 0, n, buffer, 0); } h.TransformFinalBlock(new byte[0], 0, 0); return Wire.Hex(h.Hash);
        }
    }

    internal sealed class PrivateState : IPrivateState
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; data written with it cannot be read
        /// back with other entropy.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CYVATO.Admin.State.v1");
        private readonly string root; private readonly object gate = new object();
        public PrivateState(string root) { this.root = Path.GetFullPath(root); Check(this.root); Directory.CreateDirectory(this.root); }
        /// <summary>
        /// Walks from the full path up through every ancestor to the drive root and throws if any
        /// existing one is a reparse point. Paths that do not exist yet are skipped.
        /// </summary>
        public static void Check(string path) { for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) if ((Directory.Exists(p) || File.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked private state is not allowed"); }
        /// <summary>
        /// Accepts only a bare file name with no directory part, no colon and no dot entries, so
        /// state stays directly in root.
        /// </summary>
        private string Resolve(string name) { if (Path.GetFileName(name) != name || name.Contains(":") || name == "." || name == "..") throw new ArgumentException(); string p = Path.Combine(root, name); Check(p); return p; }
        /// <summary>
        /// A missing file yields null. Otherwise the bytes are decrypted for the current Windows
        /// user and decoded.
        /// </summary>
        public T Read<T>(string name) where T : class { lock (gate) { string path = Resolve(name); if (!File.Exists(path)) return default(T); return Wire.DecodeMetadata<T>(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser)); } }
        /// <summary>
        /// The encrypted data goes to a new temporary file first and is flushed to disk, then
        /// replaces or becomes the target. The lock keeps calls on one instance from interleaving.
        /// </summary>
        public void Write<T>(string name, T value) { lock (gate) { string path = Resolve(name), temp = Resolve(Wire.RandomId() + ".tmp"); byte[] data = ProtectedData.Protect(Wire.EncodeMetadata(value), Entropy, DataProtectionScope.CurrentUser); using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } }
    }

}
namespace GALREDOR.Admin
{
    /// <summary>Protocol counters and a measured speed next to the byte progress bar.</summary>
    public sealed class PublicationTransferProgress
    {
        public long CompletedBytes { get; internal set; }
        public long TotalBytes { get; internal set; }
        public int? CompletedFiles { get; internal set; }
        public int? TotalFiles { get; internal set; }
        /// <summary>Overall average speed since the upload started, not a noisy instantaneous rate.</summary>
        public double? BytesPerSecond { get; internal set; }
        public TimeSpan Elapsed { get; internal set; }
        public string EstimateDetail { get; internal set; }
        internal GALREDOR.Infrastructure.WorkTimeEstimate EstimateReader { get; set; }
        internal Func<TimeSpan> ElapsedReader { get; set; }
        /// <summary>
        /// The file counts appear only when a total is known. The live readers are used when set,
        /// so the text keeps advancing after the sample was taken.
        /// </summary>
        public string Detail => (TotalFiles.HasValue ? CompletedFiles + " von " + TotalFiles + " Dateien · " : "") +
            "Upload: " + GALREDOR.Infrastructure.TransferProgressText.Format(CompletedBytes, TotalBytes, BytesPerSecond, true) +
            " · Laufzeit " + GALREDOR.Infrastructure.TransferProgressText.Duration(ElapsedReader?.Invoke() ?? Elapsed) +
            (EstimateReader?.Detail("Übertragung") ?? (EstimateDetail ?? GALREDOR.Infrastructure.TransferProgressText.Timing(Elapsed, CompletedBytes, TotalBytes, BytesPerSecond, Elapsed, false, "Übertragung")));
    }

    /// <summary>Meters every request this particular upload itself sends.</summary>
    internal sealed class PublicationTransferMeter
    {
        /// <summary>
        /// Starts at construction and is the default clock when none is injected.
        /// </summary>
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        private readonly Func<TimeSpan> elapsedTime;
        private readonly GALREDOR.Infrastructure.WorkTimeEstimate estimate;
        /// <summary>
        /// Running sum of the bytes passed to Sample; it drives the average speed.
        /// </summary>
        private long transferred;
        internal Func<ValueTuple<int, int>> FileCounts { get; set; }
        internal PublicationTransferMeter(Func<TimeSpan> elapsedTime = null) {
            this.elapsedTime = elapsedTime ?? (() => elapsed.Elapsed);
            estimate = new GALREDOR.Infrastructure.WorkTimeEstimate(() => this.elapsedTime().TotalSeconds, "PublisherUpload");
        }

        /// <summary>
        /// Calls with bytes left at 0 refresh position and estimate without adding traffic.
        /// Example: 10,000,000 bytes reported over 4 seconds gives 2,500,000 bytes per second.
        /// </summary>
        internal PublicationTransferProgress Sample(long completed, long total, int bytes = 0) {
            transferred += bytes;
            var current = elapsedTime();
            estimate.Report(completed, total, transferred, 0d);
            var counts = FileCounts?.Invoke();
            return new PublicationTransferProgress {
                CompletedBytes = completed, TotalBytes = total, CompletedFiles = counts?.Item1, TotalFiles = counts?.Item2,
                Elapsed = current, EstimateDetail = estimate.Detail("Übertragung"), EstimateReader = estimate, ElapsedReader = elapsedTime,
                BytesPerSecond = transferred <= 0 || current.TotalSeconds <= 0 ? null : transferred / current.TotalSeconds
            };
        }
    }

    /// <summary>
    /// One shared traffic-light palette for success/warning/error statuses.
    /// </summary>
    public static class StatusPalette
    {
        public static System.Windows.Media.Color SuccessColor => System.Windows.Media.Color.FromRgb(54, 179, 126);
        public static System.Windows.Media.Color WarningColor => System.Windows.Media.Color.FromRgb(217, 170, 26);
        public static System.Windows.Media.Color ErrorColor => System.Windows.Media.Color.FromRgb(224, 82, 82);
        /// <summary>
        /// A frozen brush cannot change and may be used from any thread, so one instance serves the
        /// whole application.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(System.Windows.Media.Color color) { var brush = new System.Windows.Media.SolidColorBrush(color); brush.Freeze(); return brush; }
        public static System.Windows.Media.Brush Success { get; } = Frozen(SuccessColor);
        public static System.Windows.Media.Brush Warning { get; } = Frozen(WarningColor);
        public static System.Windows.Media.Brush Error { get; } = Frozen(ErrorColor);
    }
}
