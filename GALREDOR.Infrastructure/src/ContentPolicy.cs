/*
 * User content preferences hold the preferred DCS folders and their history, removed, disabled and
 * locally restored packages, pause flags and clean mode. The data is validated on load and before
 * save, and stored as policy.json under content-preferences. Session observation moves the
 * preferred paths into per-kind location history.
 */
using GALREDOR.Protocol;
using System.Text.Json;
namespace GALREDOR.Infrastructure;
public sealed class ClientContentPolicy
{
  public string Installation { get; set; } = "";
  public string SavedGames { get; set; } = "";
  public List<DcsManagedLocation> DcsLocations { get; set; } = new();
  public string LastDcsSession { get; set; } = "";
  public List<string> RemovedPacks { get; set; } = new();
  public List<string> RemovedPackages { get; set; } = new();
  public List<string> DisabledPackages { get; set; } = new();
  public List<string> RestoreLocal { get; set; } = new();
  /// <summary>
  /// A package counts as removed when either its pack key or its id is listed, ignoring case.
  /// </summary>
  public bool Removed(ContentManifest m) => RemovedPacks.Contains(ContentPackRules.Key(m), StringComparer.OrdinalIgnoreCase) || RemovedPackages.Contains(m.Id, StringComparer.OrdinalIgnoreCase);
  public bool PauseInstallation { get; set; }
  public bool PauseSavedGames { get; set; }
  public bool CleanMode { get; set; }
  /// <summary>
  /// Any target other than "DcsInstallation" reads the Saved Games pause flag.
  /// </summary>
  public bool Paused(string target) => target == "DcsInstallation" ? PauseInstallation : PauseSavedGames;
  /// <summary>
  /// When a kind has history, only registered targets matching an active location pass. Without
  /// history, the single preferred path filters, and an empty preference lets every target of that
  /// kind pass.
  /// </summary>
  public IReadOnlyList<DcsCandidate> Targets(IEnumerable<DcsCandidate> registered) => registered.Where(t => DcsLocations.Any(l => l.Kind == t.Kind) ? DcsLocations.Any(l => l.Kind == t.Kind && l.Active && SamePath(l.Path, t.Path)) : string.IsNullOrEmpty(t.Kind == DcsPathKind.Installation ? Installation : SavedGames) || SamePath(t.Path, t.Kind == DcsPathKind.Installation ? Installation : SavedGames)).ToArray();
  /// <summary>
  /// Two paths match when their full forms agree, ignoring case and trailing backslashes.
  /// </summary>
  static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
  public void ObserveDcsSession(DcsSessionSelection session)
  {
    session.Validate();
    Validate();
    // A session already observed changes nothing, so repeated calls with the same id are harmless.
    if (LastDcsSession == session.Id) return;
    foreach (var target in session.Targets())
    {
      var prior = target.Kind == DcsPathKind.Installation ? Installation : SavedGames;
      // The prior single path is first kept in history as an active location, so switching does
      // not lose it.
      if (prior != "" && !DcsLocations.Any(l => l.Kind == target.Kind && SamePath(l.Path, prior))) DcsLocations.Add(new() { Kind = target.Kind, Path = prior, Active = true });
      var existing = DcsLocations.SingleOrDefault(l => l.Kind == target.Kind && SamePath(l.Path, target.Path));
      if (existing is null)
      {
        // Only a newly added location deactivates the prior path. For example, with Installation
        // "C:\DCS" and a target "D:\DCS", "C:\DCS" becomes inactive and "D:\DCS" active. Choosing
        // a path already in history only reactivates it.
        foreach (var old in DcsLocations.Where(l => l.Kind == target.Kind && prior != "" && SamePath(l.Path, prior))) old.Active = false;
        existing = new DcsManagedLocation { Kind = target.Kind, Path = target.Path };
        DcsLocations.Add(existing);
      }
      existing.Active = true;
      if (target.Kind == DcsPathKind.Installation) Installation = target.Path; else SavedGames = target.Path;
    }
    LastDcsSession = session.Id;
    Validate();
  }
  public void Remove(IEnumerable<ContentManifest> packages)
  {
    foreach (var m in packages)
    {
      if (!RemovedPacks.Contains(ContentPackRules.Key(m))) RemovedPacks.Add(ContentPackRules.Key(m));
      if (!RemovedPackages.Contains(m.Id)) RemovedPackages.Add(m.Id);
    }
  }
  public void Restore(IEnumerable<ContentManifest> packages)
  {
    foreach (var m in packages)
    {
      // This removes every entry matching the pack key or id, ignoring case.
      RemovedPacks.RemoveAll(p => p.Equals(ContentPackRules.Key(m), StringComparison.OrdinalIgnoreCase));
      RemovedPackages.RemoveAll(p => p.Equals(m.Id, StringComparison.OrdinalIgnoreCase));
    }
  }
  public void Validate()
  {
    // Each list may hold at most 100000 entries, each non-blank, at most 256 characters and
    // without control characters.
    if (Installation is null || SavedGames is null || RemovedPacks is null || RemovedPackages is null || DisabledPackages is null || RestoreLocal is null || DcsLocations is null || LastDcsSession is null || new[] { RemovedPacks, RemovedPackages, DisabledPackages, RestoreLocal }.Any(list => list.Count > 100000 || list.Any(v => string.IsNullOrWhiteSpace(v) || v.Length > 256 || v.Any(char.IsControl)))) throw new InvalidDataException("Invalid content preferences");
    // History may hold at most 128 locations with at most 32 active, and no two entries may share
    // a kind and path, ignoring case and trailing backslashes.
    if (DcsLocations.Count > 128 || DcsLocations.Count(l => l is not null && l.Active) > 32 || DcsLocations.Any(l => l is null || string.IsNullOrWhiteSpace(l.Path) || (l.Kind != DcsPathKind.Installation && l.Kind != DcsPathKind.SavedGames)) || DcsLocations.GroupBy(l => l.Kind + "\n" + l.Path.TrimEnd('\\'), StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidDataException("Invalid DCS target history");
    // The result is discarded, so only the call's checks on the session id matter here.
    if (LastDcsSession != "") AdministrationRules.Hash(LastDcsSession);
    // Every non-empty path must be rooted with a drive letter and be at least four characters
    // long, so "C:\" alone is rejected.
    foreach (var p in new[] { Installation, SavedGames }.Concat(DcsLocations.Select(l => l.Path)).Where(p => p != "")) if (!Path.IsPathRooted(p) || p.Length < 4 || p[1] != ':') throw new InvalidDataException("Invalid preferred target");
  }
  /// <summary>
  /// A null read falls back to default preferences, which are then validated like stored ones.
  /// </summary>
  public static ClientContentPolicy Load(string dataRoot) { var p = new ProtectedLocalState(Path.Combine(dataRoot, "content-preferences")).Read<ClientContentPolicy>("policy.json") ?? new(); p.Validate(); return p; }
  /// <summary>
  /// Validating first keeps invalid preferences from being written.
  /// </summary>
  public void Save(string dataRoot) { Validate(); new ProtectedLocalState(Path.Combine(dataRoot, "content-preferences")).Write("policy.json", this); }
}
/// <summary>
/// One remembered DCS folder of a given kind. Active decides whether Targets includes it.
/// </summary>
public sealed class DcsManagedLocation
{
  public DcsPathKind Kind { get; set; }
  public string Path { get; set; } = "";
  public bool Active { get; set; }
}
