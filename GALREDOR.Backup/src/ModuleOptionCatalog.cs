/*
 * Decides which module option keys and section option keys may be kept, using JSON catalogs
 * embedded in the assembly. Module fields come from a current list and a legacy map of field to
 * expected value kind; either can admit a key, and only the legacy map constrains value kinds. All
 * catalogs load once in static initialisers, so a missing or malformed resource fails on first use
 * of the class.
 */
using System.Text.Json;

namespace GALREDOR.Backup;
internal static class ModuleOptionCatalog
{
    /// <summary>
    /// Maps each module name to its legacy fields and the value kind each field is expected to
    /// hold.
    /// </summary>
    static IReadOnlyDictionary<string, Dictionary<string, string>> LoadLegacy()
    {
        using var stream = typeof(ModuleOptionCatalog).Assembly.GetManifestResourceStream("GALREDOR.Backup.LegacyModuleFields.json")!;
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("Modules").EnumerateObject().ToDictionary(
            p => p.Name,
            p => p.Value.EnumerateObject().ToDictionary(f => f.Name, f => f.Value.GetString()!, StringComparer.Ordinal),
            StringComparer.Ordinal);
    }
    static readonly IReadOnlyDictionary<string, HashSet<string>> Fields = Load();
    static readonly IReadOnlyDictionary<string, HashSet<string>> Sections = LoadSections();
    static readonly IReadOnlyDictionary<string, Dictionary<string, string>> Legacy = LoadLegacy();
    static IReadOnlyDictionary<string, HashSet<string>> Load()
    {
        using var stream = typeof(ModuleOptionCatalog).Assembly.GetManifestResourceStream("GALREDOR.Backup.ModuleFields.json")
            ?? throw new InvalidDataException("Missing module field catalog");
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("Modules").EnumerateObject().ToDictionary(
            p => p.Name, p => p.Value.EnumerateArray().Select(k => k.GetString()!).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
    }
    /// <summary>
    /// A key listed in either catalog is still refused when its name contains password, token or
    /// secret in any casing.
    /// </summary>
    internal static bool Allows(string module, string key)
        => (Fields.TryGetValue(module, out var allowed) && allowed.Contains(key)
            || Legacy.TryGetValue(module, out var legacy) && legacy.ContainsKey(key))
            && !key.Contains("password", StringComparison.OrdinalIgnoreCase)
            && !key.Contains("token", StringComparison.OrdinalIgnoreCase)
            && !key.Contains("secret", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The kind check applies only when the legacy map lists both the module and the key; other
    /// allowed keys accept any value kind.
    /// </summary>
    internal static bool Accepts(string module, string key, LuaValue value)
        => Allows(module, key) && (!Legacy.TryGetValue(module, out var legacy) || !legacy.TryGetValue(key, out var type) || type == value.Kind);
    static IReadOnlyDictionary<string, HashSet<string>> LoadSections()
    {
        using var stream = typeof(ModuleOptionCatalog).Assembly.GetManifestResourceStream("GALREDOR.Backup.ModuleFields.json")!;
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("Sections").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.EnumerateArray().Select(k => k.GetString()!).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
    }
    /// <summary>
    /// The section name miscellaneous is looked up under the catalog entry misc.
    /// </summary>
    internal static bool Option(string section, string key)
        => Sections.TryGetValue(section == "miscellaneous" ? "misc" : section, out var allowed) && allowed.Contains(key);
}
