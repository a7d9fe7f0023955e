/*
 * Defines the data contracts that clients and the publishing service exchange, and the static
 * checks that reject malformed ones, mostly by throwing InvalidDataException.
 * AdministrationRules.Status checks a client's status report and Manifest checks a content
 * manifest. Draft runs Manifest and, for an application, also requires a matching release, which
 * ApplicationContract.RequireRelease checks. For schema 2 releases,
 * AutomaticUpdateContract.Require also checks fixed marker files, whose expected size and hash
 * come from byte constants defined here. ContentCapacity computes its limits once, from the memory
 * the runtime reports, and those limits bound the status and manifest checks.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using GALREDOR.Core;

namespace GALREDOR.Protocol;

public static class AccountNames
{
    /// <summary>
    /// Returns "" for null or whitespace input. Otherwise it removes control characters, the
    /// bidirectional embedding and override marks U+202A to U+202E, and the isolates U+2066 to
    /// U+2069, then trims and caps the result at 100 UTF-16 units.
    /// </summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }
        var filtered = new string(value.Where(c =>
            !char.IsControl(c) &&
            !(c >= '\u202A' && c <= '\u202E') &&
            !(c >= '\u2066' && c <= '\u2069')).ToArray()).Trim();
        if (filtered.Length <= 100)
        {
            return filtered;
        }
        // Cutting at 100 would leave a lone high surrogate when a surrogate pair sits at indices
        // 99 and 100, so the cut moves back to 99. For example, 98 letters followed by an emoji
        // pair and one more letter gives 101 units, and the result keeps only the 98 letters plus
        // one more unit, or 99 units in all.
        var length = char.IsHighSurrogate(filtered[99]) ? 99 : 100;
        return filtered[..length];
    }
}
public sealed class InstalledContent
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Profile { get; set; } = "";
}

/// <summary>
/// A status report from a client, checked by AdministrationRules.Status. Schema 1 is the legacy
/// form, which allows fewer sync states and no rollout.
/// </summary>
public sealed class ClientStatus
{
    public int Schema { get; set; } = 1;
    /// <summary>
    /// Properties marked WhenWritingNull are left out of the JSON entirely when null. Unmarked
    /// nullable properties, such as ModulesReceivedUtc, are written out as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ContentWorkReport? ContentWork { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ModuleConfiguration? Modules { get; set; }
    public long? ModulesReceivedUtc { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long? RolloutObservedUtc { get; set; }
    public long Sequence { get; set; }
    public double? DownloadPercent { get; set; }
    public long? RemainingBytes { get; set; }
    public long? LastSuccessfulSyncUtc { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ClientRollout? Rollout { get; set; }
    public string SessionId { get; set; } = "";
    public string OPSVersion { get; set; } = "";
    public List<InstalledContent> ContentVersions { get; set; } = new();
    public string SyncState { get; set; } = "Idle";
    public string ErrorCode { get; set; } = "";
}

public sealed class DeviceStatusView
{
    public bool Disabled { get; set; }
    public long? LastSeenUtc { get; set; }
    public ClientStatus? Status { get; set; }
    public string DiscordId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Starts out true, so a view counts as stale unless something sets it otherwise.
    /// </summary>
    public bool Stale { get; set; } = true;
}

public sealed class DevicePage
{
    public int? NextOffset { get; set; }
    public List<DeviceStatusView> Items { get; set; } = new();
}

public sealed class StatusSession
{
    public string SessionId { get; set; } = "";
}

public sealed class DraftRequest
{
    /// <summary>
    /// Evidence is checked by ContentRightsRules.Evidence only when present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? RightsEvidence { get; set; }
    public long BaseRevision { get; set; }
    /// <summary>
    /// Must be set for an Application manifest and must be null for any other type; see
    /// AdministrationRules.Draft.
    /// </summary>
    public AppRelease? Release { get; set; }
    public string Id { get; set; } = "";
    public ContentManifest Manifest { get; set; } = new();
}

public sealed class DraftView
{
    public int MaximumChunkBytes { get; set; }
    public bool Published { get; set; }
    public DraftRequest Request { get; set; } = new();
    public string Owner { get; set; } = "";
    public List<BlobProgress> Blobs { get; set; } = new();
}

public sealed class BlobProgress
{
    public long Offset { get; set; }
    public bool Complete { get; set; }
    public string Hash { get; set; } = "";
}

public sealed class Withdrawal
{
    public long BaseRevision { get; set; }
    public bool Application { get; set; }
    public string Id { get; set; } = "";
    public string PackageId { get; set; } = "";
}

public sealed class Publication
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ContentPack? Pack { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Name { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Type { get; set; }
    public SignedDocument? Document { get; set; }
    public bool Application { get; set; }
    public long Revision { get; set; }
    public long PublishedUtc { get; set; }
    public string Action { get; set; } = "Published";
    public string RequestId { get; set; } = "";
    public string Actor { get; set; } = "";
    public string PackageId { get; set; } = "";
    public string Version { get; set; } = "";
}

public sealed class PublisherStorageStatus
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long? CheckedUtc { get; set; }
    public long? UsedBytes { get; set; }
    public long? StagingBytes { get; set; }
    public long? AvailableBytes { get; set; }
    public long MaximumContentBytes { get; set; }
    public long MaximumStagingBytes { get; set; }
    public long MinimumFreeBytes { get; set; }
    public string State { get; set; } = "Unavailable";
}

public sealed class RepositoryView
{
    public long Revision { get; set; }
    /// <summary>
    /// Left out of the JSON when null, unlike Catalog, which defaults to an empty list.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<SignedDocument>? RolloutCatalog { get; set; }
    public SignedDocument? Release { get; set; }
    public PublisherStorageStatus? Storage { get; set; }
    public bool HistoryPaged { get; set; }
    public int? HistoryNextOffset { get; set; }
    public int Schema { get; set; } = 1;
    public List<SignedDocument> Catalog { get; set; } = new();
    public List<Publication> History { get; set; } = new();
    public List<DistributionReceipt> Distributions { get; set; } = new();
    public int StorageFormat { get; set; } = 1;
    public string HistoryHead { get; set; } = "";
    public Dictionary<string, string> LatestVersions { get; set; } = new();
}

/// <summary>
/// Each method returns normally when its input passes and throws on the first rule the input
/// breaks, so callers treat a return as acceptance.
/// </summary>
public static class AdministrationRules
{
    /// <summary>
    /// Allowed SyncState values for schema 1 reports. Schema 2 uses SyncStates, which adds Waiting,
    /// Checking and Paused.
    /// </summary>
    private static readonly string[] LegacySyncStates = { "Idle", "Downloading", "WaitingForDcs", "Installing", "Complete", "Error" };
    private static readonly string[] SyncStates = { "Idle", "Waiting", "Checking", "Downloading", "WaitingForDcs", "Installing", "Complete", "Paused", "Error" };
    private static readonly string[] ErrorCodes = { "sync_failed", "content_conflict", "cancelled", "connection_failed" };
    private static readonly string[] ReleaseCategories = { "Optional", "Recommended", "Required" };

    /// <summary>
    /// Accepts 1 to 100 characters: an ASCII letter or digit first, then letters, digits, dot,
    /// underscore or hyphen. \A and \z anchor the whole string, so a trailing newline is rejected.
    /// </summary>
    public static void Id(string? id)
    {
        if (id == null || !Regex.IsMatch(id, "\\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,99}\\z"))
        {
            throw new InvalidDataException("Invalid identifier");
        }
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex digits. Uppercase hex fails.
    /// </summary>
    public static void Hash(string? hash)
    {
        if (hash == null || !Regex.IsMatch(hash, "\\A[0-9a-f]{64}\\z"))
        {
            throw new InvalidDataException("Invalid hash");
        }
    }

    /// <summary>
    /// False for loopback, private, shared (100.64/10), link-local, unspecified, multicast and
    /// reserved ranges; IPv4-mapped IPv6 addresses are judged as IPv4.
    /// </summary>
    public static bool IsPublicAddress(System.Net.IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (System.Net.IPAddress.IsLoopback(address)) return false;
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return !(b[0] is 0 or 10 or >= 224 || b[0] == 100 && (b[1] & 0xC0) == 64 || b[0] == 169 && b[1] == 254 ||
                b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168);
        }
        var v6 = address.GetAddressBytes();
        // IPv6None is the unspecified address ::. The last test matches fc00::/7 unique local
        // addresses, whose first byte is 0xFC or 0xFD.
        return !(address.Equals(System.Net.IPAddress.IPv6None) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal ||
            address.IsIPv6Multicast || (v6[0] & 0xFE) == 0xFC);
    }

    /// <summary>
    /// Enforces the report rules in a fixed order: content work, presence, module schema, session
    /// id hash, schema and states, progress ranges, error code, per-package entries, then rollout
    /// rules. Only schema 2 reaches RolloutRules.Status.
    /// </summary>
    public static void Status(ClientStatus? s, long now)
    {
        ContentWorkReport.Validate(s?.ContentWork);
        if (s == null)
        {
            throw new InvalidDataException("Missing status");
        }
        if (s.Modules != null && s.Modules.Schema != 1)
        {
            throw new InvalidDataException("Invalid area configuration");
        }
        Hash(s.SessionId);
        // The state list is chosen before the schema is checked, but any schema other than 1 or 2
        // is rejected in the same condition below.
        var states = s.Schema == 1 ? LegacySyncStates : SyncStates;
        if ((s.Schema != 1 && s.Schema != 2) ||
            s.Sequence < 1 ||
            !Version.TryParse(s.OPSVersion, out _) ||
            s.ContentVersions == null ||
            s.ContentVersions.Count > ContentCapacity.MaximumPackages ||
            !states.Contains(s.SyncState))
        {
            throw new InvalidDataException("Invalid status");
        }
        // On nullable values a comparison with null is false in C#, so a missing RemainingBytes or
        // LastSuccessfulSyncUtc passes. A sync time may be at most 60 beyond now. For example,
        // with now = 1000, 1060 passes and 1061 fails.
        if ((s.DownloadPercent is double percent &&
             (double.IsNaN(percent) || double.IsInfinity(percent) || percent < 0 || percent > 100)) ||
            s.RemainingBytes < 0 ||
            s.LastSuccessfulSyncUtc < 0 ||
            s.LastSuccessfulSyncUtc > now + 60)
        {
            throw new InvalidDataException("Invalid progress");
        }
        // An empty ErrorCode means no error. Any other value must come from the fixed ErrorCodes
        // list.
        if (s.ErrorCode != "" && !ErrorCodes.Contains(s.ErrorCode))
        {
            throw new InvalidDataException("Invalid error code");
        }
        foreach (var content in s.ContentVersions)
        {
            if (content == null)
            {
                throw new InvalidDataException("Missing content status");
            }
            Id(content.Id);
            Id(content.Profile);
            if (!Version.TryParse(content.Version, out _))
            {
                throw new InvalidDataException("Invalid content version");
            }
        }
        if (s.Schema == 1)
        {
            if (s.Rollout != null)
            {
                throw new InvalidDataException("Legacy report cannot claim a distribution");
            }
        }
        else
        {
            RolloutRules.Status(s);
        }
    }

    /// <summary>
    /// Checks the manifest's shape, then its target, rights and pack, then file-level rules:
    /// normalized unique paths, blob equal to hash, consistent sizes, an application size cap, and
    /// no file that is also a directory of another file.
    /// </summary>
    public static void Manifest(ContentManifest? m)
    {
        if (m == null)
        {
            throw new InvalidDataException("Missing manifest");
        }
        Id(m.Id);
        if ((m.Schema != 1 && m.Schema != 2 && m.Schema != 3) ||
            string.IsNullOrWhiteSpace(m.Name) ||
            m.Name.Length > 200 ||
            !Version.TryParse(m.Version, out _) ||
            m.Files == null ||
            m.Files.Count == 0 ||
            m.Files.Count > (m.Type == "Application" ? 10000 : ContentCapacity.MaximumFiles) ||
            m.Dependencies == null ||
            m.Conflicts == null)
        {
            throw new InvalidDataException("Invalid manifest");
        }
        ContentTargetRules.Validate(m);
        if (m.Rights != null)
        {
            ContentRightsRules.Validate(m.Rights);
        }
        if (m.Pack != null)
        {
            if (m.Type == "Application")
            {
                throw new InvalidDataException("Application cannot be a content pack member");
            }
            ContentPackRules.Validate(m.Pack);
        }
        if (m.Files.Any(f => f == null))
        {
            throw new InvalidDataException("Missing manifest file");
        }
        if ((m.Type == "Livery" || m.Type == "Mission") && (m.Dependencies.Count != 0 || m.Conflicts.Count != 0))
        {
            throw new InvalidDataException("Liveries and missions cannot declare mod relationships");
        }
        // An application must use the fixed id and ship GALREDOR.exe at the package root.
        if (m.Type == "Application" && (m.Id != "cyvato-ops-app" || !m.Files.Any(f => f.Path == "GALREDOR.exe")))
        {
            throw new InvalidDataException("Invalid application package");
        }
        foreach (var related in m.Dependencies.Concat(m.Conflicts))
        {
            Id(related);
        }
        // Paths are compared case-insensitively, so "Data/a.lua" and "data/A.lua" count as
        // duplicates and also take part in the directory collision test below.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        foreach (var file in m.Files)
        {
            if (ContentPath.Normalize(file.Path) != file.Path || !paths.Add(file.Path) || file.Size < 0)
            {
                throw new InvalidDataException("Invalid file");
            }
            Hash(file.Sha256);
            if (file.Blob != file.Sha256)
            {
                throw new InvalidDataException("Invalid blob");
            }
            // The checked addition throws OverflowException, not InvalidDataException, if the
            // sizes sum past long.MaxValue.
            totalBytes = checked(totalBytes + file.Size);
        }
        // Since Blob must equal Sha256, this rejects two files with the same hash but different
        // sizes.
        if (m.Files.GroupBy(f => f.Blob).Any(g => g.Select(f => f.Size).Distinct().Count() != 1))
        {
            throw new InvalidDataException("Conflicting blob sizes");
        }
        // 107374182400 bytes is 100 GiB, which caps the total size of an application package's
        // files.
        if (m.Type == "Application" && totalBytes > 107374182400L)
        {
            throw new InvalidDataException("Application exceeds preview limit");
        }
        // For each path, every proper prefix of its segments is looked up as a file. With "maps"
        // and "maps/a.miz" both present, the prefix "maps" is found, so one name would have to be
        // both a file and a directory.
        foreach (var path in paths)
        {
            var segments = path.Split('/');
            for (var i = 1; i < segments.Length; i++)
            {
                if (paths.Contains(string.Join("/", segments.Take(i))))
                {
                    throw new InvalidDataException("File directory collision");
                }
            }
        }
    }

    /// <summary>
    /// The draft id must be in hash form and the base revision must be at least 0 before the
    /// manifest is checked. Rights evidence is checked only when present.
    /// </summary>
    public static void Draft(DraftRequest? d)
    {
        if (d == null)
        {
            throw new InvalidDataException("Missing draft");
        }
        Hash(d.Id);
        if (d.BaseRevision < 0)
        {
            throw new InvalidDataException("Invalid revision");
        }
        Manifest(d.Manifest);
        if (d.RightsEvidence != null)
        {
            ContentRightsRules.Evidence(d.RightsEvidence);
        }
        if (d.Manifest.Type == "Application")
        {
            var release = d.Release;
            if (release == null ||
                release.Assignment != null ||
                (release.Schema != 1 && release.Schema != 2) ||
                release.Version != d.Manifest.Version ||
                !ReleaseCategories.Contains(release.Category) ||
                string.IsNullOrWhiteSpace(release.Changelog) ||
                release.Changelog.Length > 16000 ||
                Wire.Hash(Wire.Encode<ContentManifest>(release.Package)) != Wire.Hash(Wire.Encode<ContentManifest>(d.Manifest)))
            {
                throw new InvalidDataException("Invalid app release");
            }
            ApplicationContract.RequireRelease(release);
        }
        else if (d.Release != null)
        {
            throw new InvalidDataException("Release requires application");
        }
        if (d.Manifest.Type == "Application")
        {
            ReleaseInformationContract.Require(d.Manifest);
        }
    }
}

public sealed class AppAssignment
{
    public long Revision { get; set; }
    public string? Version { get; set; }
    public long ChangedUtc { get; set; }
    public string Subject { get; set; } = "";
    public string Actor { get; set; } = "";
}

public sealed class AppAssignmentProof
{
    public long Revision { get; set; }
    public string? PinnedVersion { get; set; }
    public long IssuedUtc { get; set; }
    public long ExpiresUtc { get; set; }
    public string Subject { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

public sealed class AppVersionChoice
{
    public bool Available { get; set; }
    public bool Assignable { get; set; }
    public string Version { get; set; } = "";
    public string Reason { get; set; } = "";
}

public sealed class AppAssignmentPage
{
    public string CurrentVersion { get; set; } = "";
    public List<AppVersionChoice> Versions { get; set; } = new();
    public List<AppAssignment> Assignments { get; set; } = new();
}

public static class AppAssignmentRules
{
    public static readonly Version MinimumVersion = new(0, 3, 75);

    /// <summary>
    /// A release without an assignment proof passes. A proof needs a subject and device, a revision
    /// and issue time of at least 0, and an expiry after issue but no more than 3600 later. For
    /// example, issued 1000 with expiry 4600 passes, and expiry 4601 fails.
    /// </summary>
    public static void Require(AppRelease release)
    {
        var proof = release.Assignment;
        if (proof == null)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(proof.Subject) ||
            string.IsNullOrWhiteSpace(proof.DeviceId) ||
            proof.Revision < 0 ||
            proof.IssuedUtc < 0 ||
            proof.ExpiresUtc <= proof.IssuedUtc ||
            proof.ExpiresUtc - proof.IssuedUtc > 3600 ||
            (proof.PinnedVersion != null &&
             (proof.PinnedVersion != release.Version || new Version(release.Version) < MinimumVersion)))
        {
            throw new InvalidDataException("Invalid application assignment");
        }
    }
}

public sealed class ApplicationCompatibility
{
    public int Schema { get; set; }
    public int HelperProtocol { get; set; }
    public string DataProfile { get; set; } = "";
    public string ProbeProtocol { get; set; } = "";
}

public static class ApplicationContract
{
    /// <summary>
    /// Names of marker files an application package carries. The *Bytes properties below give their
    /// exact expected contents.
    /// </summary>
    public const string SetupMarkerName = "GALREDOR.setup";
    public const string HelperSetupMarkerName = "CYVATO_Bootstrap.setup";
    public const string StartupMarkerName = "GALREDOR.startup";
    public const string MarkerName = "GALREDOR.compatibility";
    public const string DataProfile = "ops-personal-20261001-v3";
    public const int HelperProtocol = 1;
    public const string ProbeProtocol = "IsolatedStartupV1";

    /// <summary>
    /// Each of these properties returns a new array on every access, so a caller that changes the
    /// bytes affects no other caller.
    /// </summary>
    public static byte[] SetupMarkerBytes => System.Text.Encoding.UTF8.GetBytes("GALREDOR isolated setup probe 1\n");

    public static byte[] HelperSetupMarkerBytes => System.Text.Encoding.UTF8.GetBytes("GALREDOR isolated helper probe 1\n");

    public static byte[] StartupMarkerBytes => System.Text.Encoding.UTF8.GetBytes("GALREDOR isolated startup 1\n");

    public static byte[] MarkerBytes => System.Text.Encoding.UTF8.GetBytes(
        "GALREDOR application contract 1\ndata=ops-personal-20261001-v3\nhelper=1\nprobe=IsolatedStartupV1\n");

    /// <summary>
    /// Builds the compatibility record that RequireRelease demands: schema 1 plus this class's
    /// profile and protocol constants.
    /// </summary>
    public static ApplicationCompatibility Current()
    {
        return new ApplicationCompatibility
        {
            Schema = 1,
            DataProfile = DataProfile,
            HelperProtocol = HelperProtocol,
            ProbeProtocol = ProbeProtocol
        };
    }

    public static void RequireRelease(AppRelease release)
    {
        var compatibility = release.Compatibility;
        // Every field must equal this build's constants exactly. A release declaring any other
        // data profile or protocol is refused.
        if (compatibility == null ||
            compatibility.Schema != 1 ||
            compatibility.DataProfile != DataProfile ||
            compatibility.HelperProtocol != HelperProtocol ||
            compatibility.ProbeProtocol != ProbeProtocol)
        {
            throw new InvalidDataException("Release requires an unsupported application/data contract");
        }
        RequireManifest(release.Package);
        if (release.Schema == 2)
        {
            AutomaticUpdateContract.Require(release.Package);
        }
    }

    /// <summary>
    /// Requires the fixed application id, root and target, no null files, and exactly one startup
    /// marker and one compatibility marker whose size and hash match the bytes defined here.
    /// </summary>
    public static void RequireManifest(ContentManifest? manifest)
    {
        if (manifest?.Files == null ||
            manifest.Type != "Application" ||
            manifest.Id != "cyvato-ops-app" ||
            manifest.Root != "app" ||
            manifest.Target != "Application" ||
            manifest.Files.Any(f => f == null))
        {
            throw new InvalidDataException("Missing application contract payload");
        }
        // The lookup ignores case, but the check below requires the exact-case name. A file named
        // differently only in case is found, fails that check and rejects the package, rather than
        // being skipped.
        var startup = manifest.Files
            .Where(f => string.Equals(f.Path, StartupMarkerName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (startup.Length != 1 ||
            startup[0].Path != StartupMarkerName ||
            startup[0].Size != StartupMarkerBytes.Length ||
            startup[0].Sha256 != Wire.Hash(StartupMarkerBytes))
        {
            throw new InvalidDataException("Application payload lacks the declared startup protocol");
        }
        var markers = manifest.Files
            .Where(f => string.Equals(f.Path, MarkerName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (markers.Length != 1 || !Matches(markers[0].Path, markers[0].Size, markers[0].Sha256))
        {
            throw new InvalidDataException("Application payload does not declare the supported data/helper contract");
        }
    }

    /// <summary>
    /// Checks a file against the compatibility marker by exact path, byte length of MarkerBytes and
    /// Wire.Hash of those bytes.
    /// </summary>
    public static bool Matches(string path, long size, string hash)
    {
        return path == MarkerName && size == MarkerBytes.Length && hash == Wire.Hash(MarkerBytes);
    }
}

public static class AutomaticUpdateContract
{
    public const string Marker = "GALREDOR.autoupdate";
    public const string HelperDirectory = "update-helper";

    private static readonly string[] HelperRuntimeFiles =
    {
        "CYVATO_Bootstrap.exe",
        "CYVATO_Bootstrap.dll",
        "CYVATO_Bootstrap.deps.json",
        "CYVATO_Bootstrap.runtimeconfig.json",
        "coreclr.dll",
        "hostfxr.dll",
        "hostpolicy.dll",
        "System.Private.CoreLib.dll"
    };

    public static byte[] MarkerBytes => System.Text.Encoding.UTF8.GetBytes(
        "GALREDOR automatic update 1\nhelper=update-helper\nrecovery=installed-bootstrap\n");

    /// <summary>
    /// Runs the full application manifest and release information checks first. It then requires
    /// the auto-update marker, every helper runtime file under update-helper/ with a nonzero size,
    /// and the helper setup probe with its exact contents.
    /// </summary>
    public static void Require(ContentManifest manifest)
    {
        ApplicationContract.RequireManifest(manifest);
        ReleaseInformationContract.Require(manifest);
        // SingleOrDefault throws InvalidOperationException if more than one file has this path.
        var marker = manifest.Files.SingleOrDefault(f => f.Path == Marker);
        if (marker == null || marker.Size != MarkerBytes.Length || marker.Sha256 != Wire.Hash(MarkerBytes))
        {
            throw new InvalidDataException("Missing automatic update contract");
        }
        foreach (var name in HelperRuntimeFiles)
        {
            if (!manifest.Files.Any(f => f.Path == HelperDirectory + "/" + name && f.Size > 0))
            {
                throw new InvalidDataException("Missing bundled helper runtime");
            }
        }
        var probe = manifest.Files.SingleOrDefault(f => f.Path == HelperDirectory + "/" + ApplicationContract.HelperSetupMarkerName);
        if (probe == null ||
            probe.Size != ApplicationContract.HelperSetupMarkerBytes.Length ||
            probe.Sha256 != Wire.Hash(ApplicationContract.HelperSetupMarkerBytes))
        {
            throw new InvalidDataException("Missing helper probe capability");
        }
    }
}

public static class ContentCapacity
{
    /// <summary>
    /// Computed once, when the class is first used, from the memory the runtime reports at that
    /// moment. All the limits below derive from it.
    /// </summary>
    public static readonly int MetadataBytes = Budget(PhysicalMemory());

    public static int Budget(ulong physicalBytes)
    {
        // One 128th of memory, clamped between 4 MiB and one byte under 128 MiB. For example, 8
        // GiB gives 67108864, 16 GiB hits the cap at 134217727, and 256 MiB rises to the floor of
        // 4194304. The ulong-to-long clamp keeps the cast from overflowing.
        return (int)Math.Max(4194304L, Math.Min(134217727L, (long)Math.Min(physicalBytes / 128, (ulong)long.MaxValue)));
    }

    public static int ProtectedMetadataBytes => checked(MetadataBytes + 1048576);

    /// <summary>
    /// Derived from MetadataBytes. With 8 GiB of memory, packages and files are capped at 524288,
    /// entries at 4194304 and relations at 8388608.
    /// </summary>
    public static int MaximumPackages => MetadataBytes / 128;

    public static int MaximumFiles => MetadataBytes / 128;

    public static int MaximumEntries => MetadataBytes / 16;

    public static int MaximumRelations => MetadataBytes / 8;

    private static ulong PhysicalMemory()
    {
        // The GC's figure for available memory may be a container or process limit rather than
        // installed RAM. A negative value is treated as 0, which gives the 4 MiB floor.
        return (ulong)Math.Max(0L, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
    }
}

/// <summary>
/// An immutable snapshot of one manifest's planning fields, together with a hash supplied by the
/// caller.
/// </summary>
public sealed class PlannedContent
{
    public string Id { get; }
    public string Version { get; }
    public string Type { get; }
    public string Target { get; }
    public string Root { get; }
    public string ManifestHash { get; }
    public bool Required { get; }
    public IReadOnlyList<string> Dependencies { get; }

    internal PlannedContent(ContentManifest manifest, string hash)
    {
        Id = manifest.Id;
        Version = manifest.Version;
        Type = manifest.Type;
        Target = manifest.Target;
        Root = manifest.Root;
        Required = manifest.Required;
        ManifestHash = hash;
        // The dependency list is copied into a new array, so later edits to the manifest do not
        // change the snapshot. The manifest's Dependencies must not be null, as Manifest
        // validation requires.
        Dependencies = Array.AsReadOnly(manifest.Dependencies.ToArray());
    }
}
