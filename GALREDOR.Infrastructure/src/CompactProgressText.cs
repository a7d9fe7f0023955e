/*
 * Rewrites a German progress line whose parts are joined by " · " into a compact, ordered line.
 * Parts starting with "noch " are dropped and binary units become decimal ones. Each kept part is
 * sorted by kind: counts, sizes, rates, duration, remaining time, and plain activity text last.
 */
using System.Text.RegularExpressions;

namespace GALREDOR.Infrastructure;

public static class CompactProgressText
{
  static readonly System.Globalization.CultureInfo German = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

  /// <summary>
  /// Uses decimal steps and German formatting. For example, 1_500_000 takes scale 1_000_000 and
  /// gives "1,50 MB", and 512 gives "512 B".
  /// </summary>
  public static string Size(double bytes)
  {
    var scale = bytes >= 1_000_000_000 ? 1_000_000_000d : bytes >= 1_000_000 ? 1_000_000d : bytes >= 1_000 ? 1_000d : 1d;
    var value = bytes / scale;
    return value.ToString(scale == 1 ? "F0" : "F2", German) + (scale == 1 ? " B" : scale == 1_000 ? " KB" : scale == 1_000_000 ? " MB" : " GB");
  }

  /// <summary>
  /// Takes m:s or h:m:s. For "1:05:30", m is 65 and the result is "1 Stunde 5 Minuten", because
  /// seconds are dropped at an hour or more. For "0:45" the result is "45 Sekunden".
  /// </summary>
  static string Clock(string value)
  {
    var p = value.Split(':').Select(x => long.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    long m = p.Length == 3 ? p[0] * 60 + p[1] : p[0], s = p[^1];
    if (m >= 60) return m / 60 + (m / 60 == 1 ? " Stunde" : " Stunden") + (m % 60 == 0 ? "" : " " + m % 60 + (m % 60 == 1 ? " Minute" : " Minuten"));
    if (m != 0) return m + (m == 1 ? " Minute" : " Minuten") + (s == 0 ? "" : " " + s + (s == 1 ? " Sekunde" : " Sekunden"));
    return s + (s == 1 ? " Sekunde" : " Sekunden");
  }

  public static string Format(string detail, bool keepActivity = false)
  {
    var facts = new List<(int Order, string Text)>();
    foreach (var part in detail.Split(" · ", StringSplitOptions.RemoveEmptyEntries))
    {
      var text = part.Trim();
      if (text.StartsWith("noch ", StringComparison.Ordinal)) continue;
      text = Regex.Replace(text, "^Upload:\\s*", "");
      // For example, "1,5 MiB" becomes 1.5 × 1_048_576 = 1_572_864 bytes, which prints as "1,57
      // MB".
      text = Regex.Replace(text, "(?:\\bUpload:\\s*)?(\\d+(?:,\\d+)?) (GiB|MiB|KiB)\\b", m => Size(double.Parse(m.Groups[1].Value, German) * (m.Groups[2].Value == "GiB" ? 1_073_741_824d : m.Groups[2].Value == "MiB" ? 1_048_576d : 1024)));
      // The \2 backreference needs the same unit on both sides, so "3,00 MB von 10,00 MB" becomes
      // "3,00/10,00 MB".
      text = Regex.Replace(text, "(\\d+(?:,\\d+)?) (GB|MB|KB|B) von (\\d+(?:,\\d+)?) \\2\\b", "$1/$3 $2");
      var count = Regex.Match(text, "(\\d+)(?: von |/)(\\d+) (Dateien|Pakete|Ziele)(?: vorbereitet| geprüft| wiederhergestellt)?");
      if (count.Success) facts.Add((0, $"{count.Groups[1].Value}/{count.Groups[2].Value} {count.Groups[3].Value}"));
      else if (Regex.IsMatch(text, "^(?:Laufzeit|Dauer) \\d+:")) facts.Add((3, "Dauer " + Clock(text[(text.IndexOf(' ') + 1)..])));
      else
      {
        var eta = Regex.Match(text, "(?:fertig in ca\\.|Rest ca\\.) (\\d+:\\d+(?::\\d+)?)");
        if (eta.Success) facts.Add((4, "Rest ca. " + Clock(eta.Groups[1].Value)));
        else if (text.StartsWith("Dauer ", StringComparison.Ordinal)) facts.Add((3, text));
        else if (text.StartsWith("Rest ca. ", StringComparison.Ordinal)) facts.Add((4, text));
        else if (Regex.IsMatch(text, "\\b(?:GB|MB|KB|B)/s\\b") || text.Contains("rate wird ermittelt")) facts.Add((2, text));
        else if (Regex.IsMatch(text, "\\b(?:GB|MB|KB|B)\\b")) facts.Add((1, text));
        else if (text.Contains("Rest wird ermittelt") || text.StartsWith("Restzeit der Prüfung/Vorbereitung wird ermittelt")) facts.Add((4, "Rest wird ermittelt …"));
        else facts.Add((5, text));
      }
    }
    // Plain activity text (order 5) is dropped once any measured fact is present, unless
    // keepActivity is set. OrderBy is stable, so parts of equal order keep their input order.
    var measured = facts.Any(f => f.Order < 5);
    return string.Join(" · ", facts.Where(f => keepActivity || !measured || f.Order < 5).OrderBy(f => f.Order).Select(f => f.Text));
  }
}
