/*
 * Checks, measures and scopes captured settings backups, and decides which stored backup points
 * are kept. Validate is the gate for a BackupDocument: it rejects malformed structure with
 * InvalidDataException, re-adapts each payload through ConfigurationCatalog to confirm its stored
 * classification and hash, and sums a BackupCoverage. Declined compares two coverages so a poorer
 * capture can be detected before it replaces a reference. DcsSettingsAreas.Select validates and
 * then cuts a document down to one settings area, using Area, which Validate also uses.
 * BackupRetention decides which points expire, by capture age and by newest revision per device,
 * profile and area.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;
using GALREDOR.Core;
using GALREDOR.Protocol;

namespace GALREDOR.Backup;
public sealed class BackupPayload
{
    public string Path { get; set; } = "";
    public string Adapter { get; set; } = "";
    public BackupCategory Category { get; set; }
    public RestoreClass RestoreClass { get; set; }
    public string Hash { get; set; } = "";
    public byte[] Content { get; set; } = [];
}
public sealed class BackupCoverageIssue
{
    public string Code { get; set; } = "";
    public string Path { get; set; } = "";
    public BackupCategory? Category { get; set; }
}
public sealed class BackupDocument
{
    public int Schema { get; set; } = 1;
    public long CapturedUtc { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CaptureId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DcsSettingsArea? Area { get; set; }
    public string Adapter { get; set; } = "dcs-personal-preview-1";
    public string ProfileLabel { get; set; } = "";
    public string DeviceLabel { get; set; } = "";
    public List<BackupPayload> Parts { get; set; } = [];
    public List<BackupCoverageIssue> Issues { get; set; } = [];
    public List<BackupCategory> MissingAdapters { get; set; } = [];
    public List<BackupHardwareDevice> Controllers { get; set; } = [];
}
public sealed class BackupHardwareDevice
{
    public string Instance { get; set; } = "";
    public string Product { get; set; } = "";
    public string Name { get; set; } = "";
    public string CapabilityHash { get; set; } = "";
}
public sealed class BackupCoverage
{
    public int Files { get; set; }
    public int Contexts { get; set; }
    public int Commands { get; set; }
    public int Bindings { get; set; }
    public int Controllers { get; set; }
    public int Settings { get; set; }
    public int Issues { get; set; }
    public bool Complete => Issues == 0;
}
public static class BackupFormat
{
    /// <summary>
    /// Accepts exactly 64 lowercase hex digits, so null, uppercase or shorter hashes are rejected.
    /// </summary>
    public static bool Id(string? value)
        => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public static BackupCoverage Validate(BackupDocument? document)
    {
        if (document is null || document.Schema != 1 || document.Adapter != "dcs-personal-preview-1"
            || document.Parts is null || document.Issues is null || document.MissingAdapters is null
            || document.Parts.Count > 4096 || document.Issues.Count > 32768
            || document.MissingAdapters.Count > 9)
            throw new InvalidDataException("Invalid backup document");
        // The result is discarded; the call only makes capture times outside the range
        // DateTimeOffset can represent throw.
        DateTimeOffset.FromUnixTimeSeconds(document.CapturedUtc);
        if (document.CaptureId is not null && !Id(document.CaptureId))
            throw new InvalidDataException("Invalid capture identity");
        // When an area is declared it must be a defined enum value and every part must map to it
        // through Area, so a scoped document cannot carry parts of another area.
        if (document.Area is DcsSettingsArea selected
            && (!Enum.IsDefined(selected) || document.Parts.Any(p => p is null || DcsSettingsAreas.Area(p) != selected)))
            throw new InvalidDataException("Backup area differs from payload");
        // Labels may be empty but are limited to 128 characters with no control characters and
        // none of the characters backslash, slash, colon or at sign.
        foreach (var label in new[] { document.ProfileLabel, document.DeviceLabel })
            if (label is null || label.Length > 128 || label.Any(char.IsControl) || label.IndexOfAny(['\\', '/', ':', '@']) >= 0)
                throw new InvalidDataException("Invalid private backup label");
        // Each controller needs GUID instance and product strings, a name of at most 260
        // characters, and a capability hash that is empty or a valid Id; instance strings must
        // also be unique ignoring case.
        if (document.Controllers is null || document.Controllers.Count > 128 || document.Controllers.Any(d =>
            d is null || !Guid.TryParse(d.Instance, out _) || !Guid.TryParse(d.Product, out _)
            || d.Name is not { Length: <= 260 } || d.Name.Any(char.IsControl)
            || d.CapabilityHash != "" && !Id(d.CapabilityHash))
            || document.Controllers.Select(d => d.Instance).Distinct(StringComparer.OrdinalIgnoreCase).Count() != document.Controllers.Count)
            throw new InvalidDataException("Invalid controller inventory");
        // Part paths must be unique ignoring case, and each missing adapter category may appear
        // once and must be defined.
        if (document.Parts.Any(p => p is null) || document.Parts.Select(p => p.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != document.Parts.Count
            || document.MissingAdapters.Distinct().Count() != document.MissingAdapters.Count
            || document.MissingAdapters.Any(c => !Enum.IsDefined(c)))
            throw new InvalidDataException("Invalid backup inventory");
        // Issues counts listed issues plus missing adapters, so Complete is true only when both
        // lists are empty.
        var coverage = new BackupCoverage { Files = document.Parts.Count, Issues = document.Issues.Count + document.MissingAdapters.Count };
        long total = 0;
        var contexts = new HashSet<string>(StringComparer.Ordinal); var devices = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in document.Parts)
        {
            // The running total grows only after the 4 MiB per-part check passes; for example 32
            // parts of 4 MiB reach exactly 128 MiB and pass, while a 33rd part pushes the total
            // over and is rejected.
            if (part.Content is null || part.Content.Length > 4 * 1024 * 1024 || (total += part.Content.Length) > 128L * 1024 * 1024
                || ContentPath.Normalize(part.Path) != part.Path || part.Path.Contains('\\')
                || !Id(part.Hash) || Wire.Hash(part.Content) != part.Hash)
                throw new InvalidDataException("Invalid backup payload");
            var option = part.Path.StartsWith("options/", StringComparison.Ordinal);
            // Option parts are parsed as Lua data and re-wrapped as an options assignment so they
            // can be classified as the options file; other parts are adapted from their own path
            // and bytes.
            var adapted = option ? ConfigurationCatalog.Adapt("Config/options.lua", Encoding.UTF8.GetBytes("options = " + LuaData.Parse(part.Content).Value.Canonical()))
                : ConfigurationCatalog.Adapt(part.Path, part.Content);
            // Option payloads must be a bare value with no variable name, and every payload must
            // adapt to exactly one part with no issues.
            if (option && LuaData.Parse(part.Content).Variable != "" || adapted.Parts.Count != 1 || adapted.Issues.Count != 0)
                throw new InvalidDataException("Unsupported backup payload");
            var adapted1 = adapted.Parts[0];
            // The adapted hash is compared only for non-option parts, because option parts were
            // adapted from re-serialised content rather than the stored bytes.
            if (adapted1.RelativePath != part.Path || adapted1.Adapter != part.Adapter || adapted1.Category != part.Category
                || adapted1.RestoreClass != part.RestoreClass || (!option && adapted1.Sha256 != part.Hash))
                throw new InvalidDataException("Backup classification differs");
            coverage.Commands = checked(coverage.Commands + adapted.BindingCommands);
            coverage.Bindings = checked(coverage.Bindings + adapted.BindingEntries);
            coverage.Settings = checked(coverage.Settings + adapted.SettingValues);
            // Contexts and devices count only parts that actually contributed binding commands,
            // and each distinct name is counted once.
            if (adapted.Context is not null && adapted.BindingCommands > 0) contexts.Add(adapted.Context);
            if (adapted.Device is not null && adapted.BindingCommands > 0) devices.Add(adapted.Device);
        }
        foreach (var issue in document.Issues)
            if (issue is null || string.IsNullOrEmpty(issue.Code) || issue.Code.Length > 128 || ContentPath.Normalize(issue.Path) != issue.Path
                || issue.Category is { } c && !Enum.IsDefined(c))
                throw new InvalidDataException("Invalid backup coverage");
        // Controllers here counts distinct binding devices seen in payloads, not the length of the
        // document's controller inventory.
        coverage.Contexts = contexts.Count; coverage.Controllers = devices.Count; return coverage;
    }
    /// <summary>
    /// MaxEncodedBytes is 768 chunks of 256 KiB, that is 192 MiB.
    /// </summary>
    public const int ChunkBytes = 256 * 1024, MaxChunks = 768, MaxEncodedBytes = MaxChunks * ChunkBytes;
    /// <summary>
    /// Wire.Decode caps types it does not count as content at 4 MiB; backup documents and their
    /// payloads are bounded by MaxEncodedBytes instead.
    /// </summary>
    internal static T Decode<T>(byte[] bytes) where T : class => Wire.DecodeBounded<T>(bytes, MaxEncodedBytes)!;
    /// <summary>
    /// True when the candidate has fewer of any counted item or more issues; for example equal
    /// counts but 3 issues against a reference with 2 counts as declined.
    /// </summary>
    public static bool Declined(BackupCoverage candidate, BackupCoverage reference)
        => candidate.Files < reference.Files || candidate.Contexts < reference.Contexts
            || candidate.Commands < reference.Commands || candidate.Bindings < reference.Bindings
            || candidate.Controllers < reference.Controllers || candidate.Settings < reference.Settings
            || candidate.Issues > reference.Issues;
}
public sealed class BackupBranch
{
    public string Device { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Lineage { get; set; } = "";
    public string Epoch { get; set; } = "";
    public BackupCoverage? ReferenceCoverage { get; set; }
    public string Head { get; set; } = "";
    public string Reference { get; set; } = "";
    public bool RestorePending { get; set; }
    public Dictionary<DcsSettingsArea, BackupCoverage> AreaCoverage { get; set; } = [];
}
public sealed class BackupPoint
{
    public string Id { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Device { get; set; } = "";
    public string ProfileLabel { get; set; } = "";
    public string DeviceLabel { get; set; } = "";
    public string Lineage { get; set; } = "";
    public long Revision { get; set; }
    public long CapturedUtc { get; set; }
    public long CommittedUtc { get; set; }
    public string Day { get; set; } = "";
    public string ContentHash { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DcsSettingsArea? Area { get; set; }
    public BackupCoverage Coverage { get; set; } = new();
}
public sealed class BackupInventory
{
    public long Revision { get; set; }
    public List<BackupPoint> Points { get; set; } = [];
    public List<BackupBranch> Branches { get; set; } = [];
    public int InvalidPoints { get; set; }
}
public sealed class BackupBranchRequest { public string Profile { get; set; } = ""; public long Revision { get; set; } public bool KeepLocal { get; set; } }
public sealed class BackupUploadRequest
{
    public string Operation { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Lineage { get; set; } = "";
    public string Epoch { get; set; } = "";
    public long Bytes { get; set; }
    public string Hash { get; set; } = "";
    public long Revision { get; set; }
    public bool ConfirmDecline { get; set; }
    public List<string> Chunks { get; set; } = [];
}
public sealed class BackupUploadStatus
{
    public string Id { get; set; } = "";
    public List<int> Missing { get; set; } = [];
    public BackupPoint? Committed { get; set; }
}
public sealed class BackupRestoreRequest
{
    public string Operation { get; set; } = "";
    public long Revision { get; set; }
    public string Profile { get; set; } = "";
    public string Point { get; set; } = "";
}
public sealed class BackupRestoreTicket
{
    public string Operation { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Epoch { get; set; } = "";
    public string Point { get; set; } = "";
    public long Revision { get; set; }
    public BackupCoverage Coverage { get; set; } = new();
}
public static class BackupRetention
{
    /// <summary>
    /// Falls back to the Windows zone name when the IANA identifier is not found, so the same zone
    /// resolves on either naming scheme.
    /// </summary>
    static TimeZoneInfo FindZone()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time"); }
    }
    public static TimeZoneInfo Zone { get; } = FindZone();
    public static string Day(DateTimeOffset utc)
        => TimeZoneInfo.ConvertTime(utc, Zone).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns the local date 29 days before today, so together with today it spans 30 calendar
    /// days.
    /// </summary>
    public static string OldestDay(DateTimeOffset utc)
        => TimeZoneInfo.ConvertTime(utc, Zone).Date.AddDays(-29).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Keeps every point captured within the last 30 days, measured as an exact offset from now,
    /// and additionally keeps the highest revision in each device, profile and area group; the ids
    /// of all other points are returned. A null area joins the key as an empty segment, so
    /// whole-document points form their own group. Among equal revisions the first point in input
    /// order is kept.
    /// </summary>
    public static IReadOnlyList<string> Expired(IEnumerable<BackupPoint> points, DateTimeOffset now)
    {
        var items = points.ToArray();
        var oldest = now.AddDays(-30).ToUnixTimeSeconds();
        var retained = new HashSet<string>(items.Where(x => x.CapturedUtc >= oldest).Select(x => x.Id), StringComparer.Ordinal);
        foreach (var selected in items.GroupBy(x => x.Device + '\n' + x.Profile + '\n' + x.Area, StringComparer.Ordinal)
            .Select(g => g.OrderByDescending(x => x.Revision).First())) retained.Add(selected.Id);
        return items.Where(p => !retained.Contains(p.Id)).Select(p => p.Id).ToArray();
    }
}
public static class DcsSettingsAreas
{
    /// <summary>
    /// Unknown enum values throw instead of producing a label.
    /// </summary>
    public static string Name(DcsSettingsArea area) => area switch
    {
        DcsSettingsArea.System => "System",
        DcsSettingsArea.Controls => "Steuerung",
        DcsSettingsArea.Gameplay => "Spiel",
        DcsSettingsArea.Miscellaneous => "Verschiedenes",
        DcsSettingsArea.Special => "Spezial",
        DcsSettingsArea.Audio => "Audio",
        DcsSettingsArea.VR => "VR",
        _ => throw new ArgumentOutOfRangeException(nameof(area)),
    };
    public static bool MonitorFits(byte[] content, int width, int height)
        => MonitorLayoutData.Fits(content, width, height);
    /// <summary>
    /// Validates the full document first, so an invalid source never yields a scoped copy. Issues
    /// without a category are kept in every area, and controllers are carried only into the
    /// Controls area.
    /// </summary>
    public static BackupDocument Select(BackupDocument document, DcsSettingsArea area)
    {
        BackupFormat.Validate(document);
        return new BackupDocument
        {
            Area = area,
            CapturedUtc = document.CapturedUtc,
            ProfileLabel = document.ProfileLabel,
            DeviceLabel = document.DeviceLabel,
            Parts = document.Parts.Where(p => Area(p) == area).ToList(),
            Issues = document.Issues.Where(i => i.Category is null || Area(new BackupPayload { Path = i.Path, Category = i.Category.Value }) == area).ToList(),
            MissingAdapters = document.MissingAdapters.Where(c => Area(new BackupPayload { Category = c }) == area).ToList(),
            Controllers = area == DcsSettingsArea.Controls ? document.Controllers : [],
        };
    }
    /// <summary>
    /// Path rules are checked before the category, so a file under the input profiles or options
    /// presets folder gets its area from the path whatever its category; categories not listed fall
    /// back to System.
    /// </summary>
    public static DcsSettingsArea Area(BackupPayload part)
    {
        // The options path is matched exactly and case-sensitively, while the language config is
        // matched ignoring case.
        if (part.Path == "options/miscellaneous.lua" || part.Path.Equals("Config/lang.cfg", StringComparison.OrdinalIgnoreCase))
            return DcsSettingsArea.Miscellaneous;
        if (part.Path.StartsWith("Config/InputUserProfiles/", StringComparison.OrdinalIgnoreCase))
            return DcsSettingsArea.Controls;
        if (part.Path.StartsWith("Config/OptionsPresets/", StringComparison.OrdinalIgnoreCase))
            return DcsSettingsArea.System;
        return part.Category switch
        {
            BackupCategory.Input => DcsSettingsArea.Controls,
            BackupCategory.Gameplay => DcsSettingsArea.Gameplay,
            BackupCategory.Audio => DcsSettingsArea.Audio,
            BackupCategory.VR => DcsSettingsArea.VR,
            BackupCategory.ModuleOptions => DcsSettingsArea.Special,
            BackupCategory.Presets => DcsSettingsArea.Special,
            _ => DcsSettingsArea.System,
        };
    }
}
