/*
 * Holds data about an observed DCS session: the process snapshot, the chosen installation and
 * profile paths, and the tracking state that wraps them. Validate first checks the stored
 * metadata, then checks both paths on disk with DcsDiscovery.IsPlausible and
 * SafePaths.EnsureNoReparsePoints.
 */
namespace GALREDOR.Infrastructure;
public sealed class DcsProcessSnapshot {
    public string Executable { get; set; } = "";
    public string CommandLine { get; set; } = "";
    public int ProcessId { get; set; }
    public long StartedUtcTicks { get; set; }
}
public sealed class DcsSessionSelection {
    public string Id { get; set; } = "";
    public string Installation { get; set; } = "";
    public string SavedGames { get; set; } = "";
    public long StartedUtcTicks { get; set; }
    public DcsCandidate[] Targets() => [new(Installation, DcsPathKind.Installation, "Aktuelle DCS-Sitzung"), new(SavedGames, DcsPathKind.SavedGames, "Aktuelle DCS-Sitzung")];
    /// <summary>
    /// Metadata errors throw InvalidDataException, while a target that fails on disk throws
    /// IOException.
    /// </summary>
    public void Validate() { ValidateMetadata(); foreach (var target in Targets()) { if (!DcsDiscovery.IsPlausible(target.Path, target.Kind)) throw new System.IO.IOException("Observed DCS target is unavailable"); SafePaths.EnsureNoReparsePoints(target.Path); } }
    public void ValidateMetadata() {
        Protocol.AdministrationRules.Hash(Id);
        if (StartedUtcTicks <= 0 || StartedUtcTicks > DateTime.MaxValue.Ticks) throw new InvalidDataException("Invalid DCS session time");
        // Only drive-letter paths pass, such as "C:\D" (at least four characters, ':' as the
        // second character, no control characters); UNC paths are rejected.
        foreach (var path in new[] { Installation, SavedGames }) if (string.IsNullOrWhiteSpace(path) || !System.IO.Path.IsPathRooted(path) || path.Length < 4 || path[1] != ':' || path.Any(char.IsControl)) throw new InvalidDataException("Invalid observed DCS path");
    }
}
/// <summary>
/// Schema 1 is the only version accepted, and Eligible requires a Selection. Only the selection's
/// metadata is checked here, not its paths on disk.
/// </summary>
public sealed class DcsSessionTracking { public int Schema { get; set; } = 1; public DcsSessionSelection? Selection { get; set; } public bool Eligible { get; set; } public void Validate() { if (Schema != 1 || (Eligible && Selection is null)) throw new InvalidDataException("Invalid DCS observation state"); Selection?.ValidateMetadata(); } }
public sealed class DcsSessionResult { public string State { get; set; } = "Idle"; public bool Running { get; set; } public DcsSessionSelection? Selection { get; set; } }
