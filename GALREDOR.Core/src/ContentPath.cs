/*
 * Validates a relative content path and returns it with backslashes turned into forward slashes,
 * throwing ArgumentException at the first rule a segment breaks.
 */
using System.Text.RegularExpressions;

namespace GALREDOR.Core;

public static class ContentPath
{
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 220) throw new ArgumentException("Invalid content path.");
        // Separators are unified before splitting, so a leading, trailing or doubled slash of
        // either kind yields an empty segment and is rejected.
        var normalized = path.Replace('\\', '/');
        foreach (var segment in normalized.Split('/'))
        {
            if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(".") || segment.EndsWith(" "))
                throw new ArgumentException("Unsafe path segment.");
            foreach (var character in segment)
                if (character < ' ' || "<>:\"|?*".IndexOf(character) >= 0) throw new ArgumentException("Invalid path character.");
            // Only the text before the first dot counts, so "nul.txt" gives the stem NUL and is
            // refused.
            var stem = segment.Split('.')[0].ToUpperInvariant();
            if (stem is "CON" or "PRN" or "AUX" or "NUL" || Regex.IsMatch(stem, @"^(COM|LPT)[1-9¹²³]$"))
                throw new ArgumentException("Reserved device name.");
        }
        return normalized;
    }
}
