/*
 * Builds a per-controller restore plan from the joystick input files in a backup, and rewrites
 * those files for the controllers attached now. Rows reads the device id from the "{GUID}" at the
 * end of each file name. It pairs that id with a current device, first by instance id, then by
 * product plus capability hash. Target and References use a mapping from saved id to current
 * device. Target renames joystick files, and References renames device entries inside
 * modifiers.lua and disabled.lua. Both rely on DeviceName for the actual rename.
 */
using System.Text;
using System.Text.RegularExpressions;
using GALREDOR.Core;

namespace GALREDOR.Backup;

public sealed class ControllerRestoreRow
{
    public string Instance { get; set; } = "";
    public string SavedName { get; set; } = "";
    public BackupHardwareDevice? Suggested { get; set; }
    public string Match { get; set; } = "";
}

public static class ControllerRestorePlan
{
    /// <summary>
    /// Matches a braced GUID at the very end of a name, optionally followed by ".diff.lua". Group 1
    /// is the GUID without braces, so a name ending "}.lua" does not match.
    /// </summary>
    internal static readonly Regex Suffix = new(
        @"\{([A-Fa-f0-9]{8}-[A-Fa-f0-9]{4}-[A-Fa-f0-9]{4}-[A-Fa-f0-9]{4}-[A-Fa-f0-9]{12})\}(?:\.diff\.lua)?\z",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<ControllerRestoreRow> Rows(BackupDocument document,
        IEnumerable<BackupHardwareDevice> current)
    {
        var inventory = current.ToArray();
        // Keyed by the lower-case "D" form of the GUID. A device's full file and its ".diff.lua"
        // file therefore yield one row, taken from whichever part comes first.
        var result = new Dictionary<string, ControllerRestoreRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in document.Parts.Where(p => p.Path.StartsWith("Config/Input/",
            StringComparison.OrdinalIgnoreCase) && p.Path.IndexOf("/joystick/",
            StringComparison.OrdinalIgnoreCase) >= 0))
        {
            var name = Path.GetFileName(part.Path);
            Match suffix = Suffix.Match(name);
            if (!suffix.Success) continue;
            // The regex already fixed the GUID's shape, so Parse succeeds. "D" gives lower case
            // with hyphens and no braces.
            var id = Guid.Parse(suffix.Groups[1].Value).ToString("D");
            if (result.ContainsKey(id)) continue;
            // SingleOrDefault throws if more than one saved controller, or more than one current
            // device, has this id.
            var saved = document.Controllers.SingleOrDefault(d => d.Instance.Equals(id,
                StringComparison.OrdinalIgnoreCase));
            var exact = inventory.SingleOrDefault(d => d.Instance.Equals(id,
                StringComparison.OrdinalIgnoreCase));
            // SavedName is the text before the brace: "Throttle {…}.diff.lua" gives "Throttle".
            // The row starts as not connected and skipped, and the checks below may upgrade it.
            var row = new ControllerRestoreRow { Instance = id,
                SavedName = name[..suffix.Index].TrimEnd(),
                Match = "Nicht angeschlossen · wird übersprungen" };
            // The device with the same instance id is accepted when there is no saved record. With
            // a saved record, the product must match and the saved hash must be empty or equal.
            // Otherwise the fallback below still runs.
            if (exact is not null && (saved is null ||
                (saved.Product == exact.Product && (saved.CapabilityHash == ""
                || saved.CapabilityHash == exact.CapabilityHash))))
            { row.Suggested = exact; row.Match = "Gerät und Fähigkeiten stimmen überein"; }
            else if (saved is not null)
            {
                // The fallback looks for current devices with the same product and the same
                // non-empty hash. Exactly one becomes the suggestion. Two or more mark the row
                // ambiguous with no suggestion. None keeps the not-connected text.
                var candidates = inventory.Where(d => d.Product == saved.Product
                    && d.CapabilityHash != "" && d.CapabilityHash == saved.CapabilityHash).ToArray();
                if (candidates.Length == 1)
                { row.Suggested = candidates[0]; row.Match = "Gleiches Produkt, neue Gerätekennung"; }
                else if (candidates.Length > 1)
                    row.Match = "Nicht eindeutig zugeordnet · wird übersprungen";
            }
            result.Add(id, row);
        }
        return [.. result.Values];
    }

    /// <summary>
    /// Turns a name whose GUID has a mapping entry into "&lt;current name&gt; {UPPER-CASE GUID}",
    /// keeping any ".diff.lua" ending; other names return unchanged. For example, "Stick
    /// {a…}.diff.lua" mapped to device "Grip" with id b… becomes "Grip {B…}.diff.lua".
    /// </summary>
    internal static string DeviceName(string value, IReadOnlyDictionary<string, BackupHardwareDevice> mapping)
    {
        Match suffix = Suffix.Match(value);
        if (!suffix.Success) return value;
        var saved = Guid.Parse(suffix.Groups[1].Value).ToString("D");
        if (!mapping.TryGetValue(saved, out BackupHardwareDevice? current)) return value;
        // The current name becomes part of a file name. A non-GUID instance id, an empty name,
        // control characters or invalid file-name characters therefore throw InvalidDataException.
        if (!Guid.TryParse(current.Instance, out Guid currentId) || string.IsNullOrEmpty(current.Name)
            || current.Name.Any(char.IsControl) || current.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidDataException("Invalid controller mapping");
        return current.Name + " {" + currentId.ToString("D").ToUpperInvariant() + "}"
            + (value.EndsWith(".diff.lua", StringComparison.OrdinalIgnoreCase) ? ".diff.lua" : "");
    }
    internal static string Target(string path, IReadOnlyDictionary<string, BackupHardwareDevice> mapping)
    {
        // Only the last segment of a joystick path is renamed; the joined path then goes through
        // ContentPath.Normalize.
        if (path.IndexOf("/joystick/", StringComparison.OrdinalIgnoreCase) < 0) return path;
        var slash = path.LastIndexOf('/') + 1;
        return ContentPath.Normalize(path[..slash] + DeviceName(path[slash..], mapping));
    }
    internal static byte[] References(string path, byte[] content,
        IReadOnlyDictionary<string, BackupHardwareDevice> mapping)
    {
        // Only these two files name devices in their content. Every other path gets its byte array
        // back as is.
        if (!path.EndsWith("/modifiers.lua", StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith("/disabled.lua", StringComparison.OrdinalIgnoreCase)) return content;
        var document = LuaData.Parse(content);
        var changed = false;
        var fields = new Dictionary<string, LuaValue>(StringComparer.Ordinal);
        foreach (var pair in document.Value.Fields)
        {
            var key = pair.Key;
            LuaValue value = pair.Value;
            // In disabled.lua the top-level keys are device names and get renamed. In
            // modifiers.lua, a table value's "device" field is renamed and its key is kept.
            if (path.EndsWith("/disabled.lua", StringComparison.OrdinalIgnoreCase))
            {
                key = DeviceName(key, mapping);
                changed |= key != pair.Key;
            }
            else if (value.Kind == "table" && value.Fields.TryGetValue("device", out LuaValue? device))
            {
                var next = DeviceName(device.Scalar, mapping);
                if (next != device.Scalar)
                {
                    // Copies the table's fields with the new device string and swaps the copy in
                    // through WithFields, leaving value.Fields untouched.
                    var child = value.Fields.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
                    child["device"] = new LuaValue("string", next, null, null);
                    value = value.WithFields(child); changed = true;
                }
            }
            // Two saved names mapped to the same current device would merge into one key, so this
            // throws rather than dropping an entry.
            if (fields.ContainsKey(key)) throw new InvalidDataException("Controller references collide");
            fields.Add(key, value);
        }
        // With nothing renamed, the original bytes come back, so the file's formatting is kept.
        if (!changed) return content;
        // Otherwise the file is written as canonical UTF-8 with a trailing newline. The prefix is
        // "return " when the file had no variable name, else "<name> = ".
        return Encoding.UTF8.GetBytes((document.Variable == "" ? "return " : document.Variable
            + " = ") + document.Value.WithFields(fields).Canonical() + "\n");
    }
}
