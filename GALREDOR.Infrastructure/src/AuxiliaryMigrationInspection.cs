/*
 * Checks leftover auxiliary state files of an installation before migration, given their paths
 * relative to a root with '/' separators. Each recognised path is read through the shared pins and
 * validated by a rule chosen from its directory and name. Accepted paths are returned and counted
 * in the report, and unknown paths are left out without error. Failures of the listed parse and
 * validation kinds surface as one InvalidDataException, and other exceptions such as IOException
 * pass through unchanged.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

internal static class AuxiliaryMigrationInspection
{
    internal static HashSet<string> Inspect(string root, IEnumerable<string> paths,
        OverlayPins pins, InstallationMigrationReport report)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var relative in paths)
        {
            // For a single-level path only that folder is the directory. For example,
            // "logs/x.event" gives directory "logs" and name "x.event".
            var directory = Path.GetDirectoryName(relative.Replace('/', Path.DirectorySeparatorChar))!;
            var name = Path.GetFileName(relative);
            var fullDirectory = Path.Combine(root, directory);
            // Ledger files are accepted only directly inside one of these directories. Nested ones
            // fall to the switch and, unmatched there, are skipped.
            if (name == ".ops-files" && new[] { "installation-binding", "state",
                "content-state", "identity", "logs", "telemetry", "content-cache",
                "content-preferences", "preferences" }.Contains(directory, StringComparer.OrdinalIgnoreCase))
            {
                new LocalFileLedger(fullDirectory, null).InspectFormat();
                // Ledgers are returned, but the continue keeps them out of AuxiliaryMetadataFiles.
                result.Add(relative);
                continue;
            }
            else switch (relative)
            {
                // Literal cases compare the whole relative path exactly and case-sensitively, with
                // forward slashes.
                case "preferences/areas.json":
                    if (PersistedFormat.ReadOwned<ModuleConfiguration>(fullDirectory, name, pins).Schema != 1)
                        throw Invalid();
                    break;
                case "content-preferences/policy.json":
                    PersistedFormat.ReadOwned<ClientContentPolicy>(fullDirectory, name, pins).Validate();
                    break;
                case "content-preferences/dcs-session.json":
                    PersistedFormat.ReadOwned<DcsSessionTracking>(fullDirectory, name, pins).Validate();
                    break;
                case "telemetry/profile-secret.json":
                    // Hash is called only for its checks on the stored value, and its result is
                    // discarded.
                    AdministrationRules.Hash(PersistedFormat.ReadOwned<ProfileSecret>(
                        fullDirectory, name, pins).Value);
                    break;
                case "telemetry/last-sync.json":
                    var sync = PersistedFormat.ReadOwned<ClientStatus>(fullDirectory, name, pins);
                    // The status is rebuilt with only the timestamp. Equal hashes of both
                    // encodings then mean no other field holds a non-default value.
                    var normalized = new ClientStatus { LastSuccessfulSyncUtc = sync.LastSuccessfulSyncUtc };
                    // The timestamp upper bound is the same value as MaxUnixSeconds in the
                    // authentication inspection.
                    if (sync.LastSuccessfulSyncUtc is < 0 or > 253402300799 ||
                        (Wire.Hash(Wire.Encode(sync)) !=
                        Wire.Hash(Wire.Encode(normalized)))) throw Invalid();
                    break;
                case var _ when directory == "logs" && name == "diagnostic-ring.json":
                    var journal = PersistedFormat.ReadOwned<DiagnosticJournalState>(
                        fullDirectory, name, pins);
                    // Schema must be 1, and the entry count may not exceed
                    // DiagnosticJournal.Capacity.
                    if (journal.Schema != 1 || journal.Entries is null ||
                        journal.Entries.Count > DiagnosticJournal.Capacity)
                        throw Invalid();
                    foreach (var entry in journal.Entries)
                    {
                        if (entry is null || entry.RecordedUtc is < 0 or > 253402300799 ||
                            entry.Owner is null) throw Invalid();
                        // An empty owner is allowed, but a non-empty one must pass the hash
                        // checks.
                        if (entry.Owner.Length > 0) AdministrationRules.Hash(entry.Owner);
                        DiagnosticRules.Validate(entry.Event);
                    }
                    // Event ids must be unique under ordinal comparison, and a single duplicate
                    // rejects the whole journal.
                    if (journal.Entries.Select(static v => v.Event.Id).Distinct(StringComparer.Ordinal).Count()
                        != journal.Entries.Count) throw Invalid();
                    break;
                case var _ when directory == "logs" && name.EndsWith(".event", StringComparison.Ordinal):
                    // The file stem must be a GUID in "N" form: 32 hex digits with no hyphens.
                    if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(name), "N", out _))
                        throw Invalid();
                    var diagnostic = PersistedFormat.ReadOwned<Diagnostic>(
                        fullDirectory, name, pins);
                    // Utc must parse in the round-trip "o" format. Code must be 1 to 100 letters,
                    // digits or hyphens. ErrorType must be 1 to 128 letters, digits, underscores
                    // or backticks.
                    if (!DateTimeOffset.TryParseExact(diagnostic.Utc, "o",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ||
                        string.IsNullOrEmpty(diagnostic.Code) || diagnostic.Code.Length > 100 ||
                        diagnostic.Code.Any(static c => !char.IsLetterOrDigit(c) && c != '-') ||
                        string.IsNullOrEmpty(diagnostic.ErrorType) || diagnostic.ErrorType.Length > 128 ||
                        diagnostic.ErrorType.Any(static c => !char.IsLetterOrDigit(c)
                            && c != '_' && c != '`')) throw Invalid();
                    break;
                case var _ when directory == "content-cache" && name.EndsWith(".blob", StringComparison.Ordinal):
                    // Example: "abc.recovery.blob" yields the stem "abc.recovery", which is
                    // trimmed to the expected hash "abc".
                    var hash = Path.GetFileNameWithoutExtension(name);
                    if (hash.EndsWith(".recovery", StringComparison.Ordinal))
                        hash = hash[..^".recovery".Length];
                    AdministrationRules.Hash(hash);
                    // The opened stream is handed to pins, and that same handle is hashed and has
                    // its identity compared below.
                    var blob = pins.Add(ReadOnlyFilePin.Open(Path.Combine(fullDirectory, name)));
                    var actual = Wire.Hash(blob);
                    // A content hash that differs from the file name is still accepted when the
                    // ledger records the file as installed by OPS with exactly this hash, size and
                    // file identity.
                    if (actual != hash)
                    {
                        var evidence = new LocalFileLedger(fullDirectory, null).EvidenceFor(name);
                        if (!evidence.InstalledByOPS || evidence.Hash != actual
                            || evidence.Size != blob.Length
                            || evidence.Identity != NativeFiles.Identity(blob.SafeFileHandle))
                            throw Invalid();
                    }
                    // Blobs count toward CacheFiles here, and the break also lets them count
                    // toward AuxiliaryMetadataFiles after the switch.
                    report.CacheFiles++;
                    break;
                default:
                    // Unrecognised paths are neither returned nor counted.
                    continue;
            }
            result.Add(relative);
            report.AuxiliaryMetadataFiles++;
        }
        return result;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or
            System.Text.Json.JsonException or InvalidOperationException or
            System.Security.Cryptography.CryptographicException)
        {
            // The caught exception is dropped, so callers see only the uniform review message.
            throw Invalid();
        }
    }

    private sealed class ProfileSecret { public string Value { get; set; } = ""; }

    private sealed class Diagnostic
    {
        public string Utc { get; set; } = "";
        public string Code { get; set; } = "";
        public string ErrorType { get; set; } = "";
    }

    private static InvalidDataException Invalid() =>
        new("Auxiliary state requires separate review");
}
