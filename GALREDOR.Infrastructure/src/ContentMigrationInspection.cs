/*
 * Checks the direct children of content-state that the personal path list claims, loading sync
 * queues, package and stage evidence, file and history journals, and removal journals through
 * PersistedFormat.ReadOwned with the overlay pins. Each record is validated as it is read and kept
 * in a dictionary for its kind, keyed by its hex stem. Once all are loaded, they are cross-checked
 * against each other. Every violation becomes one InvalidDataException, while softer outcomes are
 * added to the report as findings.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using GALREDOR.Core;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
/// <summary>Reads exact local content metadata without granting it semantic ownership proof.</summary>
internal static class ContentMigrationInspection {
    /// <summary>
    /// Parse, decode and crypto failures from the checks below become the same InvalidDataException
    /// that Invalid builds, so callers see one failure type; other exceptions, such as IO errors,
    /// pass through unchanged.
    /// </summary>
    internal static HashSet<string> Inspect(string dataRoot, IEnumerable<string> personalPaths, OverlayPins pins, InstallationMigrationReport report) { try { return InspectCore(dataRoot, personalPaths, pins, report); } catch (Exception ex) when (ex is ArgumentException or FormatException or JsonException or InvalidOperationException or CryptographicException) { throw Invalid(); } }
    static HashSet<string> InspectCore(string dataRoot, IEnumerable<string> personalPaths, OverlayPins pins, InstallationMigrationReport report) {
        var reviewed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A file named content-state is rejected, while a missing folder means there is nothing to
        // review and yields an empty set.
        string folder = Path.Combine(dataRoot, "content-state"); if (File.Exists(folder)) throw Invalid(); if (!Directory.Exists(folder)) return reviewed;
        var claimed = personalPaths.Where(p => p.StartsWith("content-state/", StringComparison.OrdinalIgnoreCase)).ToArray();
        var packages = new Dictionary<string, PackageEvidence>(StringComparer.OrdinalIgnoreCase);
        var stages = new Dictionary<string, PackageEvidence>(StringComparer.OrdinalIgnoreCase);
        var files = new Dictionary<string, FileJournal>(StringComparer.OrdinalIgnoreCase);
        var history = new Dictionary<string, FileJournal>(StringComparer.OrdinalIgnoreCase);
        var removals = new Dictionary<string, RemovalJournal>(StringComparer.OrdinalIgnoreCase);
        SynchronizationState? queue = null; OPSConfiguration? config = null; bool pending = false;
        foreach (string path in claimed) {
            // Only direct children are inspected; a nested path such as content-state/a/b.package
            // is skipped and so later counts as unreviewed.
            string relative = path["content-state/".Length..]; if (relative.Contains('/')) continue;
            string extension = Path.GetExtension(relative), stem = Path.GetFileNameWithoutExtension(relative);
            if (relative == "sync.state") {
                queue = PersistedFormat.ReadOwned<SynchronizationState>(folder, relative, pins); if (queue.Items == null || queue.Items.Count > ContentDependencyPlan.MaximumPackages) throw Invalid();
                if (File.Exists(Path.Combine(dataRoot, "connection.json"))) config = Wire.Decode<OPSConfiguration>(File.ReadAllBytes(Path.Combine(dataRoot, "connection.json")));
                // A non-empty queue needs connection.json to validate its manifests; without it
                // the queue stays out of the reviewed set and the cross-checks after the loop are
                // skipped.
                if (queue.Items.Count != 0 && config == null) { report.Findings.Add("ContentConfigurationMissing"); continue; }
                // Any item not yet Installed or Unmanaged, such as one still Prepared, marks an
                // operation as pending.
                ValidateQueue(queue, config); pending |= queue.Items.Any(i => i.State != "Installed" && i.State != "Unmanaged");
            } else if (extension is ".package" or ".stage") {
                if (!Hex(stem)) throw Invalid(); var evidence = PersistedFormat.ReadOwned<PackageEvidence>(folder, relative, pins); ValidateEvidence(evidence);
                if (extension == ".stage") {
                    // A stage must sit at <stem>/new under the folder two levels above its own
                    // target path, must carry a version and may list only InstalledByOPS files.
                    if (evidence.TargetPath != Child(Path.GetDirectoryName(Path.GetDirectoryName(evidence.TargetPath)), stem + "/new") || evidence.Version == "" || evidence.Files.Any(f => !f.InstalledByOPS)) throw Invalid();
                    stages.Add(stem, evidence);
                } else packages.Add(stem, evidence);
            } else if (extension is ".files" or ".history") {
                if (!Hex(stem)) throw Invalid(); var journal = PersistedFormat.ReadOwned<FileJournal>(folder, relative, pins); ValidateJournal(journal);
                if (extension == ".files") { if (PackageStaging.Key(journal.TargetRoot, journal.After.PackageId) != stem) throw Invalid(); files.Add(stem, journal); }
                else { if (journal.Operation != stem) throw Invalid(); history.Add(stem, journal); }
                pending |= journal.Phase is not "Committed" and not "RolledBack";
            } else if (extension == ".removal") {
                if (!Hex(stem)) throw Invalid(); var journal = PersistedFormat.ReadOwned<RemovalJournal>(folder, relative, pins);
                if (journal.Phase is not ("Prepared" or "Committed" or "Completed" or "RolledBack") || journal.ContentWithdrawalOperation == null || (journal.ContentWithdrawalOperation != "" && !Hex(journal.ContentWithdrawalOperation))) throw Invalid();
                ValidateEvidence(journal.Evidence); LocalPath(journal.TargetRoot); LocalPath(journal.Work);
                // The removed package must lie strictly below the journal's target root, and the
                // last segment of the work folder must be a hex id.
                if (!Below(journal.TargetRoot, journal.Evidence.TargetPath) || !Hex(Path.GetFileName(journal.Work)) || PackageStaging.Key(journal.TargetRoot, journal.Evidence.PackageId) != stem || journal.Evidence.Files.Any(f => !f.InstalledByOPS)) throw Invalid();
                removals.Add(stem, journal); pending |= journal.Phase is not "Completed" and not "RolledBack";
            } else continue; reviewed.Add(path); report.ContentMetadataFiles++;
        }
        // Cross-checks wait until every record is loaded, because a queue item may refer to
        // package or stage files that come later in the claimed list.
        if (queue != null && config != null) foreach (var item in queue.Items) {
            var manifest = ContentClient.ValidateLivery(item.Manifest!, config); string packageKey = PackageStaging.Key(item.TargetRoot!, manifest.Id);
            // An Installed item needs package evidence under its staging key whose version, target
            // folder and file set equal the manifest, with each file matched on path, size and
            // case-insensitive hash.
            if (item.State == "Installed" && (!packages.TryGetValue(packageKey, out var package) || package.Version != manifest.Version || package.TargetPath != Child(item.TargetRoot!, manifest.Root!) || package.Files.Count != manifest.Files.Count || manifest.Files.Any(f => !package.Files.Any(e => e.Path == f.Path && e.Size == f.Size && e.Hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))))) throw Invalid();
            // Prepared or Applying items are instead matched against the stage keyed by their
            // operation id, located at <work root>/<operation>/new.
            if ((item.State == "Prepared" || item.State == "Applying") && (!stages.TryGetValue(item.Operation!, out var stage) || stage.PackageId != manifest.Id || stage.Version != manifest.Version || stage.TargetPath != Child(item.WorkRoot!, item.Operation + "/new") || stage.Files.Count != manifest.Files.Count || manifest.Files.Any(f => !stage.Files.Any(e => e.Path == f.Path && e.Size == f.Size && e.Hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))))) throw Invalid();
        }
        // Each .files journal needs a .history copy for its operation; while their phases differ
        // the operation is pending, and once they are equal the two must encode identically. A
        // Committed journal must match the current package, unless a Completed removal left an
        // empty tombstone with the same id, target and root identity.
        foreach (var kv in files) { var journal = kv.Value; if (!history.TryGetValue(journal.Operation, out var copy) || copy.TargetRoot != journal.TargetRoot || copy.After.PackageId != journal.After.PackageId) throw Invalid(); if (copy.Phase != journal.Phase) pending = true; else if (!Same(copy, journal)) throw Invalid(); if (journal.Phase == "Committed" && (!packages.TryGetValue(kv.Key, out var current) || !Same(current, journal.After))) { if (current == null || !removals.TryGetValue(kv.Key, out var completed) || completed.Phase != "Completed" || current.Version != "" || current.Files.Count != 0 || current.PackageId != completed.Evidence.PackageId || current.TargetPath != completed.Evidence.TargetPath || current.RootIdentity != completed.Evidence.RootIdentity) throw Invalid(); } }
        // The .ops-files entry counts as reviewed whenever any metadata file passed, so on its own
        // it does not trigger the semantic review finding.
        if (reviewed.Count > 0) reviewed.Add("content-state/.ops-files"); if (pending) report.Findings.Add("PendingContentOperation"); if (claimed.Any(p => !reviewed.Contains(p))) report.Findings.Add("ContentEvidenceNeedsSemanticReview");
        report.ContentKind = claimed.Length == 0 ? "Empty" : claimed.Any(p => !reviewed.Contains(p)) ? "PartiallyReviewed" : "KnownMetadata";
        return reviewed;
    }
    /// <summary>
    /// Each item needs a hex operation id, a known state and a work root of &lt;target
    /// root&gt;\.GALREDOR\staging. Its manifest must validate and its base64 payload must decode.
    /// No two items may share a staging key.
    /// </summary>
    static void ValidateQueue(SynchronizationState queue, OPSConfiguration config) { var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var item in queue.Items) { if (item == null || !Hex(item.Operation) || item.State is not ("Prepared" or "Applying" or "Installed" or "RemovalRequested" or "Unmanaged")) throw Invalid(); LocalPath(item.TargetRoot); if (item.WorkRoot != Child(item.TargetRoot!, ".GALREDOR/staging")) throw Invalid(); var manifest = ContentClient.ValidateLivery(item.Manifest!, config); _ = PersistedFormat.Decode<ContentManifest>(Convert.FromBase64String(item.Manifest!.Payload)); if (!seen.Add(PackageStaging.Key(item.TargetRoot, manifest.Id))) throw Invalid(); } }
    /// <summary>
    /// The after evidence must lie below the target root, and any before evidence must describe the
    /// same package, target and root identity.
    /// </summary>
    static void ValidateJournal(FileJournal? value) { if (value == null || !Hex(value.Operation) || value.Phase is not ("Prepared" or "Committed" or "RollbackRequested" or "RolledBack") || value.Changes == null || value.Changes.Count > ContentCapacity.MaximumEntries) throw Invalid(); LocalPath(value.TargetRoot); ValidateEvidence(value.After); if (!Below(value.TargetRoot, value.After.TargetPath)) throw Invalid(); if (value.Before != null) { ValidateEvidence(value.Before); if (value.Before.PackageId != value.After.PackageId || value.Before.TargetPath != value.After.TargetPath || value.Before.RootIdentity != value.After.RootIdentity) throw Invalid(); }
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase); string? backupParent = null;
        // Each change must name an InstalledByOPS file that is listed in the matching evidence,
        // and its target must be unique. Backups are numbered by change index, so change 3 of
        // operation X backs up to <root>\X\previous-files\00000003. Here root is three levels up
        // and is shared by all changes. Added or updated files are staged at <root>\X\new\<path>,
        // and deletions have an empty staged path.
        for (int i = 0; i < value.Changes.Count; i++) { var change = value.Changes[i] ?? throw Invalid(); if (change.After == null && change.Before == null) throw Invalid(); var expected = change.After ?? change.Before!; ValidateFile(expected); if (!expected.InstalledByOPS) throw Invalid(); if (change.Before != null) { ValidateFile(change.Before); if (!change.Before.InstalledByOPS || change.Before.Path != expected.Path || value.Before == null || !value.Before.Files.Any(f => Same(f, change.Before))) throw Invalid(); } if (change.After != null && !value.After.Files.Any(f => Same(f, change.After))) throw Invalid(); if (change.Target != Child(value.After.TargetPath, expected.Path) || !targets.Add(change.Target)) throw Invalid(); LocalPath(change.Backup); string backupRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(change.Backup)))!; if (change.Backup != Child(backupRoot, value.Operation + "/previous-files/" + i.ToString("D8", CultureInfo.InvariantCulture)) || (backupParent != null && backupRoot != backupParent)) throw Invalid(); backupParent = backupRoot; if (change.After != null ? change.Staged != Child(backupParent, value.Operation + "/new/" + expected.Path) : change.Staged != "") throw Invalid(); } }
    /// <summary>
    /// Rejects duplicate paths or identities, a total size that would overflow long, files on an
    /// empty version, and any file path that is also a parent folder of another, such as a and
    /// a/b.txt.
    /// </summary>
    static void ValidateEvidence(PackageEvidence value) { if (value == null || !value.InstalledByOPS || string.IsNullOrWhiteSpace(value.PackageId) || value.PackageId.Length > 128 || value.Version == null || value.Version.Length > 128 || string.IsNullOrEmpty(value.RootIdentity) || value.RootIdentity.Length > 128 || value.Files == null || value.Files.Count > ContentCapacity.MaximumFiles) throw Invalid(); LocalPath(value.TargetPath); var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var identities = new HashSet<string>(StringComparer.Ordinal); long total = 0; foreach (var file in value.Files) { ValidateFile(file); if (!paths.Add(file.Path) || !identities.Add(file.Identity) || file.Size > long.MaxValue - total) throw Invalid(); total += file.Size; } if (value.Version == "" && value.Files.Count != 0) throw Invalid(); foreach (string path in paths) for (string? parent = Path.GetDirectoryName(path.Replace('/', Path.DirectorySeparatorChar)); !string.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent)) if (paths.Contains(parent.Replace('\\', '/'))) throw Invalid(); }
    static void ValidateFile(FileEvidence value) { if (value == null || value.Path == null || ContentPath.Normalize(value.Path) != value.Path || string.IsNullOrEmpty(value.Identity) || value.Identity.Length > 128 || !Hex(value.Hash) || value.Size < 0) throw Invalid(); }
    /// <summary>
    /// Accepts only fully normalized drive-letter paths such as C:\Games, with no further colon
    /// after the drive prefix and at most 32767 characters.
    /// </summary>
    static void LocalPath(string? path) { if (path == null || path.Length < 4 || path.Length > 32767 || path[1] != ':' || path[2] != '\\' || !char.IsLetter(path[0]) || ModOverlayTransactions.NormalizeRoot(path) != path || path.IndexOf(':', 2) >= 0) throw Invalid(); }
    static string Child(string? root, string relative) { LocalPath(root); return Path.GetFullPath(Path.Combine(root!, ContentPath.Normalize(relative).Replace('/', Path.DirectorySeparatorChar))); }
    /// <summary>
    /// The appended backslash keeps C:\Ab\x from counting as below C:\A, and a root is never below
    /// itself.
    /// </summary>
    static bool Below(string root, string path) => path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only exactly 64 lowercase hex characters pass, so uppercase digits are rejected.
    /// </summary>
    static bool Hex(string? value) => value != null && value.Length == 64 && value.All(c => "0123456789abcdef".Contains(c));
    static bool Same<T>(T left, T right) => Wire.Hash(Wire.Encode(left)) == Wire.Hash(Wire.Encode(right));
    static InvalidDataException Invalid() => new("Content state requires separate review");
}
