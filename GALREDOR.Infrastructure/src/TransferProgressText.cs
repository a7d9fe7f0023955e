/*
 * Builds German-language progress strings for transfers: amounts done and left, an optional rate,
 * elapsed time and an estimated finish time. Timing's output starts with a separator, so it can be
 * appended directly after Format's. Sizes use binary units with two decimals in de-DE formatting.
 */
using System.Globalization;
namespace GALREDOR.Infrastructure;
public static class TransferProgressText
{
    public static string Format(long completed, long total, double? bytesPerSecond = null, bool showRate = false)
    {
        // Remaining is clamped at zero, so a completed count above the total shows "noch 0 B".
        var result = $"{Size(completed)} von {Size(total)} · noch {Size(Math.Max(0, total - completed))}";
        return showRate ? $"{result} · {(bytesPerSecond is {} rate ? $"{Size((long)rate)}/s" : "Übertragungsrate wird ermittelt …")}" : result;
    }
    public static string Timing(TimeSpan elapsed, long completed, long total, double? bytesPerSecond, TimeSpan measured, bool includeElapsed = true, string activity = "Übertragung")
    {
        var result = includeElapsed ? $" · Laufzeit {Duration(elapsed)}" : "";
        // No estimate appears until the rate has been measured for at least 3 seconds and is
        // finite and positive, and only while work remains.
        if (total > completed && completed >= 0 && measured.TotalSeconds >= 3 && bytesPerSecond is > 0 and not double.NaN and not double.PositiveInfinity)
        {
            double remaining = (total - completed) / bytesPerSecond.Value;
            // The bound keeps TimeSpan.FromSeconds from overflowing on a tiny rate. Seconds are
            // rounded up, so 2.1 s left shows 00:03.
            if (remaining <= TimeSpan.MaxValue.TotalSeconds - 1) result += $" · {activity} fertig in ca. {Duration(TimeSpan.FromSeconds(Math.Ceiling(remaining)))}";
        }
        return result;
    }
    public static string Duration(TimeSpan duration)
    {
        long seconds = Math.Max(0, (long)duration.TotalSeconds);
        // Under an hour the format is mm:ss, so 75 s gives 01:15. From an hour on it is hh:mm:ss,
        // so 3725 s gives 01:02:05. Negative durations show 00:00.
        return seconds < 3600 ? $"{seconds / 60:00}:{seconds % 60:00}" : $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}";
    }
    /// <summary>
    /// Below 1024 the raw byte count is shown. Larger values use the de-DE decimal comma, so 1536
    /// gives "1,50 KiB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1024
        ? bytes >= 1024*1024 ? bytes < 1024L*1024*1024 ? string.Create(CultureInfo.GetCultureInfo("de-DE"), $"{bytes/(1024.0*1024):F2} MiB") : string.Create(CultureInfo.GetCultureInfo("de-DE"), $"{bytes/(1024.0*1024*1024):F2} GiB") : string.Create(CultureInfo.GetCultureInfo("de-DE"), $"{bytes/1024.0:F2} KiB")
        : $"{bytes} B";
}
