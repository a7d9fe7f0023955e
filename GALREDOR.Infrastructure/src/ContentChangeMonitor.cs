/*
 * Watches each distinct root recursively and records changed paths that touch a package folder,
 * each stamped with a rising revision. Callers take a Snapshot, act on it, then Confirm that
 * revision so only newer entries remain. A watcher error or an overflow marks the change list as
 * lost.
 */
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
public sealed class ContentChangeMonitor : IDisposable
{
  readonly object gate = new();
  readonly List<FileSystemWatcher> watchers = new();
  readonly string[] packages;
  readonly Dictionary<string, long> changes = new(StringComparer.OrdinalIgnoreCase);
  long revision, lost;
  bool failed;
  public bool Healthy { get { lock (gate) return !failed; } }
  public ContentChangeMonitor(IEnumerable<string> roots, IEnumerable<string> packages)
  {
    this.packages = packages.Select(Path.GetFullPath).ToArray();
    try
    {
      foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
      {
        var watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime };
        watchers.Add(watcher);
        watcher.Changed += (_, e) => Changed(e.FullPath);
        watcher.Created += (_, e) => Changed(e.FullPath);
        watcher.Deleted += (_, e) => Changed(e.FullPath);
        watcher.Renamed += (_, e) => { Changed(e.OldFullPath); Changed(e.FullPath); };
        // Once a watcher reports an error, Healthy stays false for this instance, because failed
        // is only ever set to true.
        watcher.Error += (_, _) => { lock (gate) { lost = ++revision; failed = true; } };
        watcher.EnableRaisingEvents = true;
      }
    }
    catch
    {
      Dispose();
      throw;
    }
  }
  static bool Within(string path, string root) =>
    path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
    path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
  void Changed(string path)
  {
    // Matches in both directions, so a change inside a package counts, and so does a change to one
    // of its parent folders, such as a rename.
    if (!packages.Any(root => Within(path, root) || Within(root, path))) return;
    // At 4096 distinct paths the list is cleared and the loss is recorded, so Snapshot returns
    // null until that revision is confirmed.
    lock (gate) { if (changes.Count >= 4096) { changes.Clear(); lost = ++revision; } changes[path] = ++revision; }
  }
  /// <summary>
  /// A null change list means entries may have been missed and the caller cannot rely on the list.
  /// </summary>
  public (long Revision, string[]? Changes) Snapshot() { lock (gate) return (revision, lost == 0 ? changes.Keys.ToArray() : null); }
  /// <summary>
  /// Drops only the entries stamped at or before observed. Changes that arrive after the snapshot,
  /// and a newer loss, survive.
  /// </summary>
  public void Confirm(long observed) { lock (gate) { foreach (var path in changes.Where(p => p.Value <= observed).Select(p => p.Key).ToArray()) changes.Remove(path); if (lost <= observed) lost = 0; } }
  public void Dispose() { foreach (var watcher in watchers) watcher.Dispose(); watchers.Clear(); }
}
