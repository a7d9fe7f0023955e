using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GALREDOR.Admin;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Reads the publisher's local state under "administration" (distribution jobs, batches and
/// pending uploads) in its exact persisted format, without granting it semantic ownership proof.
/// </summary>
internal static class PublisherMigrationInspection
{
    /// <summary>The publisher store protects its files with this entropy; it is not the client's private state.</summary>
    static readonly byte[] entropy = Encoding.UTF8.GetBytes("CYVATO.Admin.State.v1");

    /// <summary>
    /// Every parse, format, JSON or crypto failure surfaces as the same InvalidDataException, so
    /// callers see one outcome: the publisher state needs separate review.
    /// </summary>
    internal static HashSet<string> Inspect(string dataRoot, IEnumerable<string> personalPaths, OverlayPins pins, InstallationMigrationReport report)
    {
        try { return InspectCore(dataRoot, personalPaths, pins, report); }
        catch (Exception ex) when (ex is ArgumentException or FormatException or JsonException or InvalidOperationException or CryptographicException) { throw Invalid(); }
    }

    static HashSet<string> InspectCore(string dataRoot, IEnumerable<string> personalPaths, OverlayPins pins, InstallationMigrationReport report)
    {
        var reviewed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string folder = Path.Combine(dataRoot, "administration");
        if (File.Exists(folder)) throw Invalid();
        if (!Directory.Exists(folder)) return reviewed;
        var claimed = personalPaths.Where(p => p.StartsWith("administration/", StringComparison.OrdinalIgnoreCase)).ToArray();
        bool pending = false;
        foreach (string path in claimed)
        {
            // Only direct children are inspected; nested paths stay unreviewed.
            string name = path["administration/".Length..];
            if (name.Contains('/')) continue;
            switch (name)
            {
                case "distribution-job.json":
                    var job = Read<DistributionJob>(folder, name, pins);
                    if (job.Schema != 1) throw Invalid();
                    pending |= job.Phase is not ("Completed" or "Discarded");
                    break;
                case "distribution-batch.json":
                    var batch = Read<BatchJob>(folder, name, pins);
                    if (batch.Schema != 1 || batch.Baseline is null || batch.Sources is null) throw Invalid();
                    pending |= batch.Phase is not ("Completed" or "Reset");
                    break;
                case "pending-upload.json":
                    // An empty record is what a finished upload leaves behind.
                    pending |= Read<PendingUpload>(folder, name, pins).Source != "";
                    break;
                case "distribution-batch-rollout.json":
                    if (Read<BatchRolloutIntent>(folder, name, pins).Choices is null) throw Invalid();
                    pending = true;
                    break;
                case "distribution-batch-reset.json":
                    Read<BatchResetIntent>(folder, name, pins);
                    pending = true;
                    break;
                case "distribution.lock":
                    // The lock file carries no content.
                    if (pins.Add(ReadOnlyFilePin.Open(Path.Combine(folder, name))).Length != 0) throw Invalid();
                    break;
                default:
                    continue;
            }
            reviewed.Add(path);
            report.PublisherMetadataFiles++;
        }
        if (pending) report.Findings.Add("PendingPublisherOperation");
        if (claimed.Any(p => !reviewed.Contains(p))) report.Findings.Add("PublisherEvidenceNeedsSemanticReview");
        report.PublisherKind = claimed.Length == 0 ? "Empty" : claimed.Any(p => !reviewed.Contains(p)) ? "PartiallyReviewed" : "KnownMetadata";
        return reviewed;
    }

    /// <summary>The file is pinned, size-checked and decoded through the strict persisted-shape check.</summary>
    static T Read<T>(string folder, string name, OverlayPins pins)
    {
        var file = pins.Add(ReadOnlyFilePin.Open(SafePaths.Resolve(folder, name)));
        if (file.Length > ContentCapacity.ProtectedMetadataBytes) throw Invalid();
        var bytes = new byte[checked((int)file.Length)];
        file.ReadExactly(bytes);
        var plain = ProtectedData.Unprotect(bytes, entropy, DataProtectionScope.CurrentUser);
        try { return PersistedFormat.Decode<T>(plain) ?? throw Invalid(); }
        finally { Array.Clear(plain, 0, plain.Length); }
    }

    static InvalidDataException Invalid() => new("Publisher state requires separate review");
}
