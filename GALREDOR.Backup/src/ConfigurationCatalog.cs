using System.Text;
using GALREDOR.Core;

namespace GALREDOR.Backup;

/// <summary>
/// Classifies one captured file below the profile and adapts it into backup parts. Only data the
/// parsers and whitelists accept is kept; anything else becomes an issue instead of being copied
/// blindly. Config/options.lua is split into one part per section, named options/&lt;section&gt;.lua,
/// each a bare "return {[section]={...}}" table.
/// </summary>
internal static class ConfigurationCatalog
{
    const string OptionsAdapter = "dcs-options-section-1", InputAdapter = "dcs-input-1",
        LayoutAdapter = "dcs-monitor-layout-1", DataAdapter = "dcs-lua-data-1", TextAdapter = "dcs-text-1";
    /// <summary>
    /// Sections of options.lua that are backed up; others (and scalars such as "format") stay as
    /// they are in the live file.
    /// </summary>
    static readonly Dictionary<string, (BackupCategory Category, RestoreClass Restore)> Sections = new(StringComparer.Ordinal)
    {
        ["difficulty"] = (BackupCategory.Gameplay, RestoreClass.Compatible),
        ["miscellaneous"] = (BackupCategory.Gameplay, RestoreClass.Compatible),
        ["graphics"] = (BackupCategory.Graphics, RestoreClass.EnvironmentChoice),
        ["views"] = (BackupCategory.Views, RestoreClass.Compatible),
        ["sound"] = (BackupCategory.Audio, RestoreClass.HardwareBound),
        ["VR"] = (BackupCategory.VR, RestoreClass.HardwareBound),
        ["plugins"] = (BackupCategory.ModuleOptions, RestoreClass.Compatible),
    };

    internal static AdaptedConfiguration Adapt(string relativePath, byte[] content)
    {
        var path = ContentPath.Normalize(relativePath);
        var result = new AdaptedConfiguration();
        if (path.Equals("Config/options.lua", StringComparison.OrdinalIgnoreCase)) Options(path, content, result);
        else if (path.Equals("Config/lang.cfg", StringComparison.OrdinalIgnoreCase)) Language(path, content, result);
        else if (path.Equals("Config/pluginsEnabled.lua", StringComparison.OrdinalIgnoreCase))
            Data(path, content, BackupCategory.ModuleOptions, result, d => d.Value.Fields.All(f => f.Value.Kind == "boolean"));
        else if (path.Equals("Config/SRSConfig.lua", StringComparison.OrdinalIgnoreCase))
            Data(path, content, BackupCategory.ModuleOptions, result, SpecialSettingsData.Srs);
        else if (Under(path, "Config/Input/")) Input(path, content, result);
        else if (Under(path, "Config/InputUserProfiles/")) Data(path, content, BackupCategory.Input, result);
        else if (Under(path, "Config/View/")) Data(path, content, BackupCategory.Views, result);
        else if (Under(path, "Config/MonitorSetup/")) Layout(path, content, result);
        else if (Under(path, "Config/OptionsPresets/") || Under(path, "Config/RouteToolPresets/") || Under(path, "Config/DynamicRadios/"))
            Data(path, content, BackupCategory.Presets, result);
        else result.Issues.Add(new BackupIssue("unsupported-file", path));
        return result;
    }

    static bool Under(string path, string folder) => path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only parse and decode failures count as unsupported data; other exceptions propagate.
    /// </summary>
    static LuaDocument? Parse(string path, byte[] content, BackupCategory? category, AdaptedConfiguration result)
    {
        try { return LuaData.Parse(content); }
        catch (Exception error) when (error is InvalidDataException or DecoderFallbackException)
        { result.Issues.Add(new BackupIssue("unsupported-syntax", path, category)); return null; }
    }

    static int Values(LuaValue value) => value.Kind == "table" ? value.Fields.Values.Sum(Values) : 1;

    /// <summary>
    /// A Lua data file is kept byte for byte when it parses and passes the optional check.
    /// </summary>
    static void Data(string path, byte[] content, BackupCategory category, AdaptedConfiguration result,
        Func<LuaDocument, bool>? accepts = null)
    {
        if (!path.EndsWith(".lua", StringComparison.OrdinalIgnoreCase))
        { result.Issues.Add(new BackupIssue("unsupported-file", path, category)); return; }
        var document = Parse(path, content, category, result);
        if (document is null) return;
        if (accepts is not null && !accepts(document))
        { result.Issues.Add(new BackupIssue("unsupported-setting", path, category)); return; }
        result.Parts.Add(new ConfigurationPart(path, category, RestoreClass.Compatible, DataAdapter, content));
        result.SettingValues = checked(result.SettingValues + Values(document.Value));
    }

    /// <summary>
    /// lang.cfg holds one short language code such as "en"; a trailing line break is allowed.
    /// </summary>
    static void Language(string path, byte[] content, AdaptedConfiguration result)
    {
        string text;
        try { text = new UTF8Encoding(false, true).GetString(content); }
        catch (DecoderFallbackException) { text = "\0"; }
        var code = text.TrimEnd('\r', '\n');
        if (code.Length is 0 or > 16 || !code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        { result.Issues.Add(new BackupIssue("unsupported-syntax", path, BackupCategory.Gameplay)); return; }
        result.Parts.Add(new ConfigurationPart(path, BackupCategory.Gameplay, RestoreClass.Compatible, TextAdapter, content));
        result.SettingValues = 1;
    }

    static void Layout(string path, byte[] content, AdaptedConfiguration result)
    {
        var count = path.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) ? MonitorLayoutData.Count(content) : -1;
        if (count < 0) { result.Issues.Add(new BackupIssue("unsupported-monitor-layout", path, BackupCategory.MonitorLayouts)); return; }
        result.Parts.Add(new ConfigurationPart(path, BackupCategory.MonitorLayouts, RestoreClass.EnvironmentChoice, LayoutAdapter, content));
        result.SettingValues = count;
    }

    /// <summary>
    /// Config/Input/&lt;context&gt;/&lt;device kind&gt;/&lt;device&gt;.diff.lua holds the bindings of one
    /// device in one aircraft or UI context; joystick files carry the device GUID and so are bound
    /// to the hardware. modifiers.lua and disabled.lua sit directly in the context folder.
    /// </summary>
    static void Input(string path, byte[] content, AdaptedConfiguration result)
    {
        var segments = path.Split('/');
        var name = segments[^1];
        if (segments.Length == 5 && name.EndsWith(".diff.lua", StringComparison.OrdinalIgnoreCase))
        {
            var document = Parse(path, content, BackupCategory.Input, result);
            if (document is null) return;
            var joystick = segments[3].Equals("joystick", StringComparison.OrdinalIgnoreCase);
            result.Parts.Add(new ConfigurationPart(path, BackupCategory.Input,
                joystick ? RestoreClass.HardwareBound : RestoreClass.Compatible, InputAdapter, content));
            // Each entry under keyDiffs, axisDiffs or ffDiffs is one command; its added, removed
            // and changed lists are the bindings.
            foreach (var group in new[] { "keyDiffs", "axisDiffs", "ffDiffs" })
                if (document.Value.Fields.TryGetValue(group, out var commands) && commands.Kind == "table")
                    foreach (var command in commands.Fields.Values.Where(c => c.Kind == "table"))
                    {
                        result.BindingCommands = checked(result.BindingCommands + 1);
                        foreach (var list in new[] { "added", "removed", "changed" })
                            if (command.Fields.TryGetValue(list, out var entries) && entries.Kind == "table")
                                result.BindingEntries = checked(result.BindingEntries + entries.Fields.Count);
                    }
            result.Context = segments[2];
            result.Device = name[..^".diff.lua".Length];
            return;
        }
        if (segments.Length == 4 && (name.Equals("modifiers.lua", StringComparison.OrdinalIgnoreCase)
            || name.Equals("disabled.lua", StringComparison.OrdinalIgnoreCase)))
        {
            var document = Parse(path, content, BackupCategory.Input, result);
            if (document is null) return;
            result.Parts.Add(new ConfigurationPart(path, BackupCategory.Input, RestoreClass.Compatible, InputAdapter, content));
            result.SettingValues = document.Value.Fields.Count;
            result.Context = segments[2];
            return;
        }
        Data(path, content, BackupCategory.Input, result);
    }

    static void Options(string path, byte[] content, AdaptedConfiguration result)
    {
        var document = Parse(path, content, null, result);
        if (document is null) return;
        if (document.Variable != "options") { result.Issues.Add(new BackupIssue("unsupported-options", path)); return; }
        foreach (var (section, value) in document.Value.Fields.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            if (value.Kind != "table" || !Sections.TryGetValue(section, out var kind)) continue;
            var kept = section == "plugins" ? Plugins(value, path, result) : Section(section, value);
            if (kept.Fields.Count == 0) continue;
            var part = "options/" + section + ".lua";
            var table = document.Value.WithFields(new Dictionary<string, LuaValue>(StringComparer.Ordinal) { [section] = kept });
            result.Parts.Add(new ConfigurationPart(part, kind.Category, kind.Restore, OptionsAdapter,
                Encoding.UTF8.GetBytes("return " + table.Canonical() + "\n")));
            result.SettingValues = checked(result.SettingValues + (section == "plugins" ? kept.Fields.Values.Sum(m => m.Fields.Count) : kept.Fields.Count));
        }
    }

    /// <summary>
    /// Keeps the keys the section catalog lists; the rest is left to the live file.
    /// </summary>
    static LuaValue Section(string section, LuaValue value)
        => value.WithFields(value.Fields.Where(f => ModuleOptionCatalog.Option(section, f.Key))
            .ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal));

    /// <summary>
    /// Module options pass the module catalog; Tacview and Twitch2DCS go through their own lists,
    /// where credentials are never kept and a known key with an unexpected value is an issue.
    /// </summary>
    static LuaValue Plugins(LuaValue plugins, string path, AdaptedConfiguration result)
    {
        var modules = new Dictionary<string, LuaValue>(StringComparer.Ordinal);
        foreach (var (module, options) in plugins.Fields)
        {
            if (options.Kind != "table") continue;
            var kept = new Dictionary<string, LuaValue>(StringComparer.Ordinal);
            foreach (var (key, value) in options.Fields)
            {
                if (SpecialSettingsData.Credential(module, key)) continue;
                if (SpecialSettingsData.Known(module, key))
                {
                    if (SpecialSettingsData.Accepts(module, key, value)) kept.Add(key, value);
                    else result.Issues.Add(new BackupIssue("unsupported-special-setting", path, BackupCategory.ModuleOptions));
                }
                else if (ModuleOptionCatalog.Accepts(module, key, value)) kept.Add(key, value);
            }
            if (kept.Count > 0) modules.Add(module, options.WithFields(kept));
        }
        return plugins.WithFields(modules);
    }
}
