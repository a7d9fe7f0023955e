/*
 * Finds DCS installation folders and Saved Games profile folders on Windows. Each search step
 * collects DcsCandidate hints and then passes them through Search, which keeps only available
 * candidates and removes duplicates. SearchWindows runs the steps in a fixed order: registry and
 * Steam hints, then an optional full-drive scan, then common install folders, then Saved Games
 * roots. Because Search keeps the first copy of a duplicate path, that order decides which source
 * label survives. Recoverable file-system and registry errors become German warning strings rather
 * than exceptions, but cancellation is not caught and reaches the caller.
 */
namespace GALREDOR.Infrastructure;
public sealed class DcsCandidate {
    public string Path { get; }
    public DcsPathKind Kind { get; }
    public string Source { get; }
    public bool ExplicitSelection { get; }
    /// <summary>
    /// A candidate the user picked explicitly only has to exist; any other candidate must pass the
    /// layout check in IsPlausible.
    /// </summary>
    public bool IsAvailable => ExplicitSelection ? Directory.Exists(Path) : DcsDiscovery.IsPlausible(Path, Kind);
    public string Label => Kind == DcsPathKind.Installation ? "DCS-Installation" : "Saved-Games-Profil";
    public DcsCandidate(string path, DcsPathKind kind, string source, bool explicitSelection = false) {
        // The path is made absolute here, so duplicate checks and comparisons elsewhere always
        // work on full paths.
        Path = System.IO.Path.GetFullPath(path); Kind = kind; Source = source; ExplicitSelection = explicitSelection;
    }
}
public sealed class DiscoveryResult {
    public List<DcsCandidate> Candidates { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Set only by the full-drive scan; other searches leave it at zero.
    /// </summary>
    public int ExaminedDirectories { get; set; }
    public bool ExtendedSearchComplete { get; set; } = true;
}
public static class DcsDiscovery {
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);
    private static readonly string[] SkippedDirectories = ["$Recycle.Bin", "System Volume Information", ".git", "node_modules", ".GALREDOR"];
    /// <summary>
    /// An installation needs bin\DCS.exe or bin-mt\DCS.exe, plus Scripts and Mods folders. A
    /// profile needs a Config folder plus one of Config\options.lua, Logs or Missions.
    /// </summary>
    public static bool IsPlausible(string path, DcsPathKind kind) => Directory.Exists(path) && (kind == DcsPathKind.Installation
        ? (File.Exists(System.IO.Path.Combine(path, "bin", "DCS.exe")) || File.Exists(System.IO.Path.Combine(path, "bin-mt", "DCS.exe")))
          && Directory.Exists(System.IO.Path.Combine(path, "Scripts")) && Directory.Exists(System.IO.Path.Combine(path, "Mods"))
        : Directory.Exists(System.IO.Path.Combine(path, "Config")) && (File.Exists(System.IO.Path.Combine(path, "Config", "options.lua")) || Directory.Exists(System.IO.Path.Combine(path, "Logs")) || Directory.Exists(System.IO.Path.Combine(path, "Missions"))));
    /// <summary>
    /// Every public search funnels its hints through here, so this is where unavailable and
    /// duplicate entries are removed.
    /// </summary>
    public static DiscoveryResult Search(IEnumerable<DcsCandidate> hints) {
        var result = new DiscoveryResult();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in hints) try {
                // Paths are compared ignoring case and trailing backslashes, so "C:\DCS\" and
                // "c:\dcs" count as one and the earlier hint wins. A hint that throws while being
                // checked is dropped, and a warning is recorded instead.
                if (candidate.IsAvailable && seen.Add(candidate.Path.TrimEnd('\\'))) result.Candidates.Add(candidate);
            } catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or System.Security.SecurityException) { result.Warnings.Add("Ein vorgeschlagener Pfad konnte nicht geprüft werden."); }
        foreach (var kind in new[] { DcsPathKind.Installation, DcsPathKind.SavedGames }) {
            // For each kind separately, any candidate whose path is not among those returned by
            // PhysicalPathAliases.Distinct is removed.
            var kept = new HashSet<string>(PhysicalPathAliases.Distinct(result.Candidates.Where(c => c.Kind == kind).Select(c => c.Path)), StringComparer.OrdinalIgnoreCase);
            result.Candidates.RemoveAll(c => c.Kind == kind && !kept.Contains(c.Path));
        }
        return result;
    }
    /// <summary>
    /// A null kind searches for both kinds; extended adds the slow breadth-first scan of every
    /// ready fixed drive.
    /// </summary>
    public static DiscoveryResult SearchWindows(DcsPathKind? kind = null, CancellationToken cancellation = default, bool extended = false) {
        var hints = new List<DcsCandidate>(); var warnings = new List<string>(); int examined = 0; bool complete = true;
        cancellation.ThrowIfCancellationRequested();
        // Searches two hives, both registry views and two subkeys, so one installation can be
        // reported several times; Search later merges the duplicates.
        if (kind != DcsPathKind.SavedGames)
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
                foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                    try {
                        using var hk = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                        foreach (var subkey in new[] { @"Software\Eagle Dynamics\DCS World", @"Software\Eagle Dynamics\DCS World OpenBeta" }) {
                            using var key = hk.OpenSubKey(subkey);
                            Add(hints, key?.GetValue("Path") as string, DcsPathKind.Installation, "DCS-Registrierung");
                        }
                        using var steamKey = hk.OpenSubKey(@"Software\Valve\Steam");
                        // SteamPath is preferred, and InstallPath is used only when SteamPath is
                        // missing or not a string.
                        var steam = steamKey?.GetValue("SteamPath") as string ?? steamKey?.GetValue("InstallPath") as string;
                        if (!string.IsNullOrWhiteSpace(steam)) AddSteamLibraries(hints, steam!);
                    } catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { warnings.Add("Eine Installationsquelle konnte nicht gelesen werden."); }
        if (kind != DcsPathKind.SavedGames) {
            var drives = new List<string>();
            // Only fixed drives that report ready are searched; a drive that throws while being
            // checked is skipped with a warning.
            foreach (var drive in DriveInfo.GetDrives()) { try { if (drive.DriveType == DriveType.Fixed && drive.IsReady) drives.Add(drive.RootDirectory.FullName); } catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { warnings.Add("Ein Laufwerk konnte nicht geprüft werden."); } }
            var common = SearchCommonInstallations(drives);
            // The direct scan's hints are added before the common-folder hints, so on a duplicate
            // the "Erweiterte Laufwerksuche" source is the one kept.
            if (extended) { var direct = SearchDirectories(drives, kind, cancellation); hints.AddRange(direct.Candidates); warnings.AddRange(direct.Warnings); examined += direct.ExaminedDirectories; complete &= direct.ExtendedSearchComplete; }
            hints.AddRange(common.Candidates); warnings.AddRange(common.Warnings);
        }
        if (kind != DcsPathKind.Installation) {
            var savedRoots = new List<string>();
            // GetSavedGamesFolder throws on a failing HRESULT. That exception is an
            // ExternalException, which this filter catches, and the UserProfile-based path below
            // is still tried.
            try { savedRoots.Add(GetSavedGamesFolder()); } catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException) { warnings.Add("Der Windows-Pfad für Saved Games konnte nicht gelesen werden; der Standardpfad wird zusätzlich geprüft."); }
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(roaming)) savedRoots.Add(System.IO.Path.Combine(roaming, "Saved Games"));
            var saved = SearchSavedGameProfiles(savedRoots); hints.AddRange(saved.Candidates); warnings.AddRange(saved.Warnings);
        }
        // When only profiles are wanted, the drive scan is not run in the installation block
        // above, so it runs here instead.
        if (extended && kind == DcsPathKind.SavedGames) {
            var drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName);
            var direct = SearchDirectories(drives, kind, cancellation); hints.AddRange(direct.Candidates); warnings.AddRange(direct.Warnings); examined += direct.ExaminedDirectories; complete &= direct.ExtendedSearchComplete;
        }
        cancellation.ThrowIfCancellationRequested();
        // Warnings collected here are de-duplicated; those already in the result from Search are
        // added before them.
        var result = Search(hints); result.ExaminedDirectories = examined; result.ExtendedSearchComplete = complete; result.Warnings.AddRange(warnings.Distinct()); return result;
    }
    public static DiscoveryResult SearchCommonInstallations(IEnumerable<string> driveRoots) {
        var hints = new List<DcsCandidate>(); var warnings = new List<string>(); var scanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The empty suffix means the drive root itself is treated as a parent folder.
        foreach (var root in driveRoots) foreach (var suffix in new[] { "", "Program Files", "Program Files (x86)", "Programme", "Games", "Spiele", "Eagle Dynamics", "Program Files/Eagle Dynamics", "Program Files (x86)/Eagle Dynamics", "Programme/Eagle Dynamics", "Games/Eagle Dynamics", "Spiele/Eagle Dynamics" })
            try {
                var parent = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, suffix.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                if (!scanned.Add(parent) || !Directory.Exists(parent)) continue;
                // Both the parent and its children are added without any layout check; Search
                // throws out those that fail IsPlausible.
                Add(hints, parent, DcsPathKind.Installation, "Installationsordner");
                int entries = 0;
                // At most 256 children are taken per parent; the 257th child stops the loop and
                // adds the warning.
                foreach (var child in Directory.EnumerateDirectories(parent)) { if (++entries > 256) { warnings.Add("Eine große Ordnerliste wurde begrenzt durchsucht. Weitere Pfade können manuell ausgewählt werden."); break; } Add(hints, child, DcsPathKind.Installation, "Installationsordner"); }
            } catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { warnings.Add("Ein Installationsordner konnte nicht gelesen werden."); }
        var result = Search(hints); result.Warnings.AddRange(warnings.Distinct()); return result;
    }
    /// <summary>
    /// Breadth-first scan from the given roots. The scan stops descending at any folder that looks
    /// like an installation or a profile, and it skips reparse points, the Windows folder and names
    /// in SkippedDirectories.
    /// </summary>
    public static DiscoveryResult SearchDirectories(IEnumerable<string> roots, DcsPathKind? kind = null, CancellationToken cancellation = default, int maximumDirectories = 250000) {
        if (maximumDirectories < 1) throw new ArgumentOutOfRangeException(nameof(maximumDirectories));
        var hints = new DiscoveryResult(); var queue = new Queue<string>(roots.Select(System.IO.Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)); var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int examined = 0; bool incomplete = false;
        while (queue.Count > 0) {
            cancellation.ThrowIfCancellationRequested(); var directory = queue.Dequeue();
            // The limit is checked after a directory is counted: with maximumDirectories = 2, the
            // third dequeued directory makes examined 3, adds the warning and ends the loop.
            if (!visited.Add(directory.TrimEnd('\\'))) continue; if (++examined > maximumDirectories) { hints.Warnings.Add("Die erweiterte Pfadsuche ist noch unvollständig: Das Verzeichnislimit wurde erreicht."); break; }
            try {
                // The handle is held while this directory is checked and listed, and disposed when
                // the iteration ends.
                using var ancestors = NativeFiles.PinAncestors(directory);
                // A reparse point is neither reported nor entered.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                bool install = IsPlausible(directory, DcsPathKind.Installation);
                // This profile test is stricter than IsPlausible: the folder name must also start
                // with "DCS", or the folder must contain Logs\dcs.log.
                bool saved = IsPlausible(directory, DcsPathKind.SavedGames) && (System.IO.Path.GetFileName(directory).StartsWith("DCS", StringComparison.OrdinalIgnoreCase) || File.Exists(System.IO.Path.Combine(directory, "Logs", "dcs.log")));
                if (install && kind != DcsPathKind.SavedGames) hints.Candidates.Add(new DcsCandidate(directory, DcsPathKind.Installation, "Erweiterte Laufwerksuche"));
                if (saved && kind != DcsPathKind.Installation) hints.Candidates.Add(new DcsCandidate(directory, DcsPathKind.SavedGames, "Erweiterte Laufwerksuche"));
                if (install || saved) continue;
                foreach (var child in Directory.EnumerateDirectories(directory)) {
                    cancellation.ThrowIfCancellationRequested(); var name = System.IO.Path.GetFileName(child);
                    // The queue is never allowed to grow past maximumDirectories; when it is full,
                    // the scan is marked incomplete and stops listing this folder.
                    if (!child.Equals(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase) && !SkippedDirectories.Contains(name, StringComparer.OrdinalIgnoreCase)) { if (queue.Count >= maximumDirectories) { incomplete = true; break; } queue.Enqueue(child); }
                }
            } catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or System.Security.SecurityException) { incomplete = true; }
        }
        if (incomplete) hints.Warnings.Add("Einige Verzeichnisse konnten bei der erweiterten Pfadsuche nicht geprüft werden.");
        // ExaminedDirectories is capped at the limit. The scan counts as complete only if the
        // queue emptied, nothing failed and the limit was never passed.
        var result = Search(hints.Candidates); result.ExaminedDirectories = Math.Min(examined, maximumDirectories); result.ExtendedSearchComplete = queue.Count == 0 && !incomplete && examined <= maximumDirectories; result.Warnings.AddRange(hints.Warnings); return result;
    }
    public static DiscoveryResult SearchSavedGameProfiles(IEnumerable<string> roots) {
        var hints = new List<DcsCandidate>(); var warnings = new List<string>();
        // A child folder is a profile hint if its name starts with "DCS" or it has Logs\dcs.log.
        // At most 1024 children are taken per root.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase)) try { if (!Directory.Exists(root)) continue; int profiles = 0; foreach (var child in Directory.EnumerateDirectories(root)) { if (++profiles > 1024) { warnings.Add("Die Profilanzahl wurde begrenzt. Weitere Profile können manuell ausgewählt werden."); break; } if (System.IO.Path.GetFileName(child).StartsWith("DCS", StringComparison.OrdinalIgnoreCase) || File.Exists(System.IO.Path.Combine(child, "Logs", "dcs.log"))) Add(hints, child, DcsPathKind.SavedGames, "Windows Saved Games"); } } catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { warnings.Add("Ein Saved-Games-Ordner konnte nicht gelesen werden."); }
        var result = Search(hints); result.Warnings.AddRange(warnings.Distinct()); return result;
    }
    private static void Add(List<DcsCandidate> hints, string? path, DcsPathKind kind, string source) {
        // Empty and relative paths are dropped, so the DcsCandidate constructor never turns a
        // relative path into one based on the current directory.
        if (!string.IsNullOrWhiteSpace(path) && System.IO.Path.IsPathRooted(path!)) hints.Add(new DcsCandidate(path!, kind, source));
    }
    private static void AddSteamLibraries(List<DcsCandidate> hints, string steam) {
        // The Steam folder itself always counts as a library, even when libraryfolders.vdf is
        // missing or too large.
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { steam };
        string vdf = System.IO.Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        // Files of 2 MiB (2097152 bytes) or more are not read; only rooted "path" values are added
        // as libraries.
        if (File.Exists(vdf) && new FileInfo(vdf).Length < 2097152)
            foreach (string value in ReadVdfValues(File.ReadAllText(vdf), "path")) if (System.IO.Path.IsPathRooted(value)) libraries.Add(value);
        foreach (string library in libraries) {
            string manifest = System.IO.Path.Combine(library, "steamapps", "appmanifest_223750.acf");
            if (!File.Exists(manifest) || new FileInfo(manifest).Length > 2097152) continue;
            // Only the first installdir value in the manifest is used; the install path is built
            // as <library>\steamapps\common\<installdir>.
            string? installDir = ReadVdfValues(File.ReadAllText(manifest), "installdir").FirstOrDefault();
            if (string.IsNullOrWhiteSpace(installDir)) continue;
            // A name that Core.ContentPath.Normalize rejects with ArgumentException is skipped
            // without a warning.
            try { string folder = Core.ContentPath.Normalize(installDir!); Add(hints, System.IO.Path.Combine(library, "steamapps", "common", folder), DcsPathKind.Installation, "Steam-Bibliothek"); } catch (ArgumentException) { }
        }
    }
    /// <summary>
    /// Matches "key" followed by whitespace and a quoted value that may contain escapes, with the
    /// key compared ignoring case and a one-second regex timeout. For example, "path" "D:\\Steam"
    /// yields D:\Steam.
    /// </summary>
    public static IEnumerable<string> ReadVdfValues(string text, string key) => System.Text.RegularExpressions.Regex
        .Matches(text, "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*\"((?:\\\\.|[^\"\\\\])*)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1))
        .Select(m => m.Groups[1].Value.Replace(@"\\", @"\").Replace("\\\"", "\""));
    public static string? GetSavedGamesFolder() {
        Guid id = new("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4");
        // The buffer the shell allocates for the path is freed with FreeCoTaskMem in the finally
        // block below, even if converting it to a string fails.
        int result = SHGetKnownFolderPath(ref id, 0x00004000, nint.Zero, out nint path);
        System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(result);
        try { return System.Runtime.InteropServices.Marshal.PtrToStringUni(path); } finally { System.Runtime.InteropServices.Marshal.FreeCoTaskMem(path); }
    }
}
