/*
 * Tracks how many bytes of an approved rollout plan are done, counting each content blob once even
 * when several files share it. The constructor builds the report from the plan's packages in
 * activation order and indexes every manifest file by "package/path". Progress stores partial
 * positions for indexed files, Verified fills a whole package and marks it ready, and Snapshot
 * returns a copy with the summed bytes. These three share one lock over the report and the byte
 * counters.
 */
namespace GALREDOR.Infrastructure;
using GALREDOR.Core;
using GALREDOR.Protocol;

/// <summary>Thread-safe completed-byte ledger for one immutable rollout revision.</summary>
public sealed class RolloutProgress
{
    readonly VerifiedContentPlan plan;
    readonly ClientRollout report;
    readonly object gate = new();
    /// <summary>
    /// Keyed by package id + "/" + manifest path with ordinal comparison; a duplicate key makes
    /// Dictionary.Add throw in the constructor.
    /// </summary>
    readonly Dictionary<string, ManifestFile> files = new(StringComparer.Ordinal);
    /// <summary>
    /// Both keyed by blob, so two files with the same blob share one size and one counter; progress
    /// on either file moves the same counter.
    /// </summary>
    readonly Dictionary<string, long> sizes = new(StringComparer.Ordinal), completed = new(StringComparer.Ordinal);

    /// <summary>Creates one process-owned ledger from the approved exact plan.</summary>
    public RolloutProgress(VerifiedContentPlan plan, IEnumerable<RolloutTargetProfile> profiles, IEnumerable<string> active)
    {
        this.plan = plan;
        // Package ids are matched against the active set ignoring case.
        var current = new HashSet<string>(active, StringComparer.OrdinalIgnoreCase);
        report = new ClientRollout
        {
            Revision = plan.Revision,
            SnapshotHash = plan.SnapshotHash,
            Targets = Wire.Decode<List<RolloutTargetProfile>>(Wire.Encode(profiles.ToList()))
        };
        foreach (var item in plan.Packages.ActivationOrder)
        {
            report.Packages.Add(new RolloutPackageState
            {
                Id = item.Id, ManifestHash = item.ManifestHash, Active = current.Contains(item.Id)
            });
            foreach (var file in plan.Packages.ReadManifest(item.Id).Files)
            {
                files.Add(item.Id + "/" + file.Path, file);
                sizes[file.Blob] = file.Size;
                completed[file.Blob] = 0;
            }
        }
        // Fixed at construction: two 100-byte files sharing a blob plus one 50-byte file give 150.
        report.TotalBytes = sizes.Values.Sum();
    }

    /// <summary>Records an in-file advance, ignoring data paths outside the selected plan.</summary>
    public void Progress(string package, string file, long current, long total, string? sourceBlob = null)
    {
        lock (gate)
        {
            // Silently drops unknown paths, a total that differs from the manifest size, a
            // position outside 0..total, or a given blob that differs; for a 100-byte file, (40,
            // 100) is kept but (120, 100) is not.
            if (!files.TryGetValue(package + "/" + file, out var entry) || total != entry.Size || current < 0
                || current > total || sourceBlob != null && sourceBlob != entry.Blob) return;
            // Overwrites rather than adds, so a repeated report does not double count and a lower
            // position lowers the counter.
            completed[entry.Blob] = current;
        }
    }

    /// <summary>Completes all bytes for a package after its complete content hash has been verified.</summary>
    public void Verified(string package)
    {
        lock (gate)
        {
            // Single throws if the id is missing from the report or appears twice.
            report.Packages.Single(p => p.Id == package).Ready = true;
            foreach (var file in plan.Packages.ReadManifest(package).Files) completed[file.Blob] = file.Size;
        }
    }

    /// <summary>Returns a detached snapshot for the UI heartbeat.</summary>
    public ClientRollout Snapshot(double? networkRate)
    {
        lock (gate)
        {
            var copy = Wire.Decode<ClientRollout>(Wire.Encode(report));
            // CompletedBytes is only summed into the copy; the shared report never stores it.
            copy.CompletedBytes = completed.Values.Sum();
            copy.NetworkBytesPerSecond = networkRate;
            return copy;
        }
    }
}
