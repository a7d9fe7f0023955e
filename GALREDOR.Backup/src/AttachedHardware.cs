/*
 * Describes the hardware attached to this machine and uses it to trim a backup before it is
 * restored. AttachedHardware collects controllers, audio devices, display modes, desktop size, VR
 * availability and add-on plugin ids. Fingerprint hashes only the parts that belong to the chosen
 * settings areas. AttachedRestoreFilter.Filter copies a BackupDocument part by part and drops the
 * joystick files, input entries, option values and monitor layouts that the current hardware
 * cannot use. It records each omission in the caller's skipped set and returns a validated copy
 * with fresh part hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using System.Text.RegularExpressions;

namespace GALREDOR.Backup;

public sealed class AttachedHardware
{
    public IReadOnlyList<BackupHardwareDevice> Controllers { get; set; } = [];
    public ISet<string> AudioDevices { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public ISet<string> DisplayModes { get; } = new HashSet<string>(StringComparer.Ordinal);
    public int DesktopWidth { get; set; }
    public int DesktopHeight { get; set; }
    public bool VrAvailable { get; set; }
    /// <summary>
    /// Plugin ids of the installed add-ons, as the plugins table of options.lua names them.
    /// </summary>
    public ISet<string> Applications { get; } = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Captures the id in the first declare_plugin call whose first argument is a single- or
    /// double-quoted string of 1 to 128 characters without quotes or line breaks; the one-second
    /// timeout makes a pathological file raise RegexMatchTimeoutException instead of hanging.
    /// </summary>
    static readonly Regex Plugin = new(@"declare_plugin\s*\(\s*[""']([^""'\r\n]{1,128})[""']",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Adds the plugins declared in &lt;root&gt;/Mods/&lt;kind&gt;/&lt;name&gt;/entry.lua, the layout of
    /// both a DCS installation and a Saved Games profile; a missing Mods folder adds nothing.
    /// </summary>
    internal void ReadPlugins(string root)
    {
        var mods = Path.Combine(root, "Mods");
        if (!Directory.Exists(mods)) return;
        // Scanning stops after 64 kind folders and 4096 modules per kind, so at most 262,144
        // entry.lua files are read.
        foreach (var kind in Directory.EnumerateDirectories(mods).Take(64))
            foreach (var module in Directory.EnumerateDirectories(kind).Take(4096))
            {
                var entry = Path.Combine(module, "entry.lua");
                // Files larger than LuaData.MaxBytes are skipped before being read whole into
                // memory.
                if (!File.Exists(entry) || new FileInfo(entry).Length > LuaData.MaxBytes) continue;
                var m = Plugin.Match(File.ReadAllText(entry));
                // Only the first match counts; a file without a declare_plugin call adds nothing,
                // and the set ignores repeated ids.
                if (m.Success) Applications.Add(m.Groups[1].Value);
            }
    }
    /// <summary>
    /// Hashes a canonical description of the hardware restricted to the given areas: an area that
    /// is not selected contributes an empty list, zero or false, so a device change only alters the
    /// fingerprint when its area is selected. Every collection is sorted ordinally first, so the
    /// same devices enumerated in a different order give the same hash.
    /// </summary>
    internal string Fingerprint(ISet<DcsSettingsArea> areas)
    {
        IReadOnlyList<BackupHardwareDevice> controllers =
            areas.Contains(DcsSettingsArea.JoystickProfiles) ? Controllers : [];
        var c = controllers.OrderBy(d => d.Instance, StringComparer.Ordinal)
            .Select(d => new { instance = d.Instance, product = d.Product, hash = d.CapabilityHash });
        ISet<string> audio = areas.Contains(DcsSettingsArea.AudioDevices)
            ? AudioDevices : new HashSet<string>();
        string[] a = audio.OrderBy(s => s, StringComparer.Ordinal).ToArray();
        ISet<string> displays = areas.Contains(DcsSettingsArea.DisplayResolution)
            ? DisplayModes : new HashSet<string>();
        string[] d = displays.OrderBy(s => s, StringComparer.Ordinal).ToArray();
        return Wire.Hash(Wire.Encode(new
        {
            c,
            a,
            d,
            w = areas.Contains(DcsSettingsArea.DisplayResolution) ? DesktopWidth : 0,
            h = areas.Contains(DcsSettingsArea.DisplayResolution) ? DesktopHeight : 0,
            vr = areas.Contains(DcsSettingsArea.VirtualReality) && VrAvailable
        }));
    }
}

static class AttachedRestoreFilter
{
    /// <summary>
    /// Matches a name ending in a braced 36-character GUID, optionally followed by .diff.lua, e.g.
    /// "Stick {00000000-0000-0000-0000-000000000001}.diff.lua"; group 1 is the GUID text.
    /// </summary>
    static readonly Regex Suffix = new(@"\{([A-Fa-f0-9-]{36})\}(?:\.diff\.lua)?\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Decides whether an input entry's device name still has hardware: Keyboard and Mouse always
    /// pass; otherwise the name must carry a GUID suffix whose D form is either a key in map or the
    /// instance of a currently attached controller, both compared case-insensitively.
    /// </summary>
    static bool Available(string name, IReadOnlyDictionary<string, BackupHardwareDevice> map,
        AttachedHardware hardware)
    {
        if (name.Equals("Keyboard", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Mouse", StringComparison.OrdinalIgnoreCase)) return true;
        Match m = Suffix.Match(name);
        return m.Success && Guid.TryParse(m.Groups[1].Value, out Guid id) &&
            (map.ContainsKey(id.ToString("D")) || hardware.Controllers.Any(d =>
                d.Instance.Equals(id.ToString("D"), StringComparison.OrdinalIgnoreCase)));
    }
    /// <summary>
    /// Returns a filtered deep copy of document; skipped receives a label for each dropped file or
    /// value, and mapping receives the backed-up instance to attached device pairs the copy relies
    /// on.
    /// </summary>
    internal static BackupDocument Filter(BackupDocument document, AttachedHardware hardware,
        string profile, ISet<string> skipped,
        out IReadOnlyDictionary<string, BackupHardwareDevice> mapping)
    {
        BackupFormat.Validate(document);
        // Only rows with a suggested attached device enter the map, keyed by backed-up instance.
        Dictionary<string, BackupHardwareDevice> map = ControllerRestorePlan.Rows(document, hardware.Controllers)
            .Where(r => r.Suggested is not null)
            .ToDictionary(r => r.Instance, r => r.Suggested!, StringComparer.OrdinalIgnoreCase);
        // If two backed-up instances are suggested for the same attached controller, both are
        // removed, so neither joystick file is restored; e.g. A→X and B→X leaves no entry for X.
        // ToArray materialises the ids before the loop mutates the map.
        foreach (string id in map.GroupBy(p => p.Value.Instance, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).SelectMany(g => g.Select(p => p.Key)).ToArray())
            map.Remove(id);
        mapping = map;
        // Round-tripping through the wire encoding gives an independent copy whose Parts can be
        // cleared and refilled without touching the source document.
        var result = BackupFormat.Decode<BackupDocument>(Wire.Encode(document));
        result.Area = null; result.Parts.Clear();
        foreach (BackupPayload source in document.Parts)
        {
            BackupPayload payload = BackupFormat.Decode<BackupPayload>(Wire.Encode(source));
            // Joystick files survive only when the GUID in their file name is a key in map; an
            // attached controller without a unique mapping does not qualify here, unlike in
            // Available.
            if (payload.Path.IndexOf("/joystick/", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Match m = Suffix.Match(Path.GetFileName(payload.Path));
                if (!m.Success || !Guid.TryParse(m.Groups[1].Value, out Guid id) ||
                    !map.ContainsKey(id.ToString("D"))) { skipped.Add(Path.GetFileName(payload.Path)); continue; }
            }
            if (payload.Path.EndsWith("/modifiers.lua", StringComparison.OrdinalIgnoreCase) ||
                payload.Path.EndsWith("/disabled.lua", StringComparison.OrdinalIgnoreCase))
            {
                LuaDocument luaDocument = LuaData.Parse(payload.Content);
                // In disabled.lua each field key is the device name, while in modifiers.lua the
                // device name is read from the entry's device field.
                var entries = luaDocument.Value.Fields.Where(f => Available(
                    payload.Path.EndsWith("/disabled.lua", StringComparison.OrdinalIgnoreCase)
                        ? f.Key : f.Value.Fields["device"].Scalar, map, hardware))
                    .ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
                // When entries were dropped, the profile's current file is opened with an
                // exclusive lock and its fields whose keys are not already kept are added, so
                // local entries survive the restore; backup entries win on equal keys.
                if (entries.Count != luaDocument.Value.Fields.Count)
                {
                    skipped.Add("Nicht angeschlossene Eingabegeräte");
                    string active = SafePaths.Resolve(profile, payload.Path);
                    if (File.Exists(active))
                        using (FileStream stream = BackupFiles.Read(active, exclusive: true))
                            foreach (KeyValuePair<string, LuaValue> field in
                                LuaData.Parse(ConfigurationRestore.ReadForFilter(stream)).Value.Fields)
                                if (!entries.ContainsKey(field.Key)) entries.Add(field.Key, field.Value);
                    // A result with no fields leaves the file out of the restore.
                    if (entries.Count == 0) continue;
                    // The file is rewritten in its parsed form: an assignment to the parsed
                    // variable, or a plain return statement when there was none.
                    payload.Content = Encoding.UTF8.GetBytes((luaDocument.Variable == "" ? "return " :
                        luaDocument.Variable + " = ") + luaDocument.Value.WithFields(entries)
                        .Canonical() + "\n");
                }
            }
            if (payload.Path.StartsWith("options/", StringComparison.Ordinal))
            {
                LuaDocument doc = LuaData.Parse(payload.Content);
                Dictionary<string, LuaValue> fields = doc.Value.Fields.ToDictionary(
                    f => f.Key, f => f.Value, StringComparer.Ordinal);
                // The VR section is dropped wholesale when no headset is available.
                if (fields.ContainsKey("VR") && !hardware.VrAvailable)
                { fields.Remove("VR"); skipped.Add("VR-Hardware"); }
                if (fields.TryGetValue("sound", out LuaValue? sound))
                {
                    var sf = sound.Fields.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
                    // An empty or "default" device name is kept; any other string name absent from
                    // AudioDevices, compared case-insensitively, is removed.
                    foreach (string key in new[] { "main_output_device", "HP_output_device",
                        "microphone_input_device" })
                        if (sf.TryGetValue(key, out LuaValue? value) && value.Kind == "string" &&
                            value.Scalar != "" && value.Scalar != "default" &&
                            !hardware.AudioDevices.Contains(value.Scalar))
                        { sf.Remove(key); skipped.Add("Audiogerät: " + value.Scalar); }
                    fields["sound"] = sound.WithFields(sf);
                }
                if (fields.TryGetValue("graphics", out LuaValue? graphics))
                {
                    var gf = graphics.Fields.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal);
                    // Display modes are stored as width x height, e.g. 2560 and 1440 give
                    // "2560x1440"; an unknown mode removes the size together with aspect and
                    // fullScreen.
                    if (gf.TryGetValue("width", out LuaValue? width) &&
                        gf.TryGetValue("height", out LuaValue? height) &&
                        !hardware.DisplayModes.Contains(width.Scalar + "x" + height.Scalar))
                    {
                        foreach (string key in new[] { "width", "height", "aspect", "fullScreen" })
                        { gf.Remove(key); skipped.Add("Nicht verfügbare Bildschirmauflösung"); }
                    }
                    // A multi-monitor setup other than 1camera is kept only if the backup also
                    // carries a monitor layout part whose file name without extension matches it
                    // and which fits the current desktop size.
                    if (gf.TryGetValue("multiMonitorSetup", out LuaValue? layout) &&
                        layout.Scalar != "1camera" && !document.Parts.Any(layoutPart =>
                            layoutPart.Category == BackupCategory.MonitorLayouts &&
                            Path.GetFileNameWithoutExtension(layoutPart.Path).Equals(
                                layout.Scalar, StringComparison.OrdinalIgnoreCase) &&
                            LayoutFits(layoutPart, hardware)))
                    { gf.Remove("multiMonitorSetup"); skipped.Add("Individuelle Bildschirmkonfiguration"); }
                    fields["graphics"] = graphics.WithFields(gf);
                }
                if (fields.Count == 0) continue;
                // An options file whose remaining top-level values all have no subfields is left
                // out too.
                if (fields.All(f => f.Value.Fields.Count == 0)) continue;
                payload.Content = Encoding.UTF8.GetBytes("return " +
                    doc.Value.WithFields(fields).Canonical() + "\n");
            }
            // Monitor layout parts that do not fit the current desktop width and height are
            // dropped.
            if (payload.Category == BackupCategory.MonitorLayouts && !LayoutFits(payload, hardware))
            { skipped.Add("Bildschirmlayout: " + Path.GetFileName(payload.Path)); continue; }
            // The hash is recomputed because the content may have been rewritten above.
            payload.Hash = Wire.Hash(payload.Content); result.Parts.Add(payload);
        }
        BackupFormat.Validate(result); return result;
    }
    static bool LayoutFits(BackupPayload p, AttachedHardware hardware)
    { return DcsSettingsAreas.MonitorFits(p.Content, hardware.DesktopWidth, hardware.DesktopHeight); }
}
