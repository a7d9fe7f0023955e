/*
 * Immutable result of one configuration capture. It holds the parts sorted by relative path, the
 * issues, the counts and the source directory identities. Its content hash is computed over the
 * part list alone.
 */
namespace GALREDOR.Backup;

using GALREDOR.Protocol;
using System.Text;

public sealed class ConfigurationSnapshot {
    public string Adapter => "dcs-personal-preview-1";
    public string ContentHash { get; }
    public IReadOnlyList<ConfigurationPart> Parts { get; }
    public IReadOnlyList<BackupIssue> Issues { get; }
    public IReadOnlyList<BackupCategory> MissingAdapters { get; }
    public int InputContexts { get; }
    public int ConfiguredCommands { get; }
    public int ControllerProfiles { get; }
    public int SettingValues { get; }
    internal string SourceIdentity { get; }
    internal IReadOnlyList<string> SourceAncestors { get; }
    public bool HasPersonalInput => ConfiguredCommands > 0;
    /// <summary>
    /// MissingAdapters is always empty here, so coverage is full when there are commands or setting
    /// values and no issues.
    /// </summary>
    public bool FullRecoveryCoverage => (ConfiguredCommands > 0 ||
        SettingValues > 0) && Issues.Count == 0 &&
        MissingAdapters.Count == 0;
    internal ConfigurationSnapshot(List<ConfigurationPart> parts,
        List<BackupIssue> issues, int contexts, int commands,
        int devices, int settings, string sourceIdentity,
        IReadOnlyList<string> sourceAncestors) {
        // An ordinal sort by path makes the content hash independent of the order in which parts
        // were captured.
        Parts = parts.OrderBy(x => x.RelativePath, StringComparer.Ordinal)
            .ToList().AsReadOnly();
        Issues = issues.AsReadOnly();
        MissingAdapters = Array.Empty<BackupCategory>();
        InputContexts = contexts;
        ConfiguredCommands = commands;
        ControllerProfiles = devices;
        SettingValues = settings;
        SourceIdentity = sourceIdentity;
        SourceAncestors = sourceAncestors;
        // The hash input is the adapter name, then one line per part with path, category, adapter
        // and Sha256 joined by tabs. Counts and issues do not affect it.
        ContentHash = Wire.Hash(Encoding.UTF8.GetBytes(
            Adapter + "\n" + String.Join("\n", Parts.Select(x =>
                x.RelativePath + "\t" + x.Category + "\t" +
                x.Adapter + "\t" + x.Sha256))));
    }
}
