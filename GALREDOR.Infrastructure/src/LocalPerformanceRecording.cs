/*
 * Saves and reloads performance reports as protected files "current.json" and "previous.json"
 * under a root, and formats them as German text. Save writes the current report through
 * ProtectedLocalState. Begin starts a new trace, then copies the last saved report into
 * "previous.json" marked as archived. Reading goes through LocalFileLedger.EvidenceFor, so a
 * report loads only when that root's ownership ledger lists it as installed by OPS, and a missing
 * file yields null. Describe and DescribeSummary are static and only format a report they are
 * given.
 */
namespace GALREDOR.Infrastructure;

using System.Globalization;
using System.IO;

public sealed class LocalPerformanceRecording
{
    /// <summary>
    /// Full path, shared by the state writer and by the ledger lookup in Read.
    /// </summary>
    readonly string root;
    readonly ProtectedLocalState state;

    public LocalPerformanceRecording(string root)
    {
        this.root = Path.GetFullPath(root);
        state = new(this.root);
    }

    T? Read<T>(string name) where T : class
    {
        // Suppressed so that loading a report adds no measurements to the running trace.
        using var suppress = PerformanceTrace.Suppress();
        var path = SafePaths.Resolve(root, name);
        if (!File.Exists(path))
            return null;
        // Throws IOException when the file has no ledger entry installed by OPS, instead of
        // returning null.
        var evidence = new LocalFileLedger(root).EvidenceFor(name);
        using var file = new OwnedFilePin(path, evidence);
        // Reads at most 1 << 20 bytes (1 MiB) from the pinned file before decoding.
        return ProtectedLocalState.DecodeProtected<T>(file.ReadBytes(1 << 20));
    }

    public PerformanceReport? Last() => Read<PerformanceReport>("current.json");

    public PerformanceReport? Previous() => Read<PerformanceReport>("previous.json");

    /// <summary>
    /// current.json stays as it is, and only a copy goes to previous.json; nothing happens when no
    /// current report loads.
    /// </summary>
    public void PreservePrevious()
    {
        using var suppress = PerformanceTrace.Suppress();
        var report = Last();
        if (report is null)
            return;
        // Marks the copy so that Describe labels it as a previous session.
        report.Archived = true;
        state.Write("previous.json", report);
    }

    public void Begin(string version)
    {
        PerformanceTrace.Start(version);
        // Runs after the trace is started and archives the report from the last Save.
        PreservePrevious();
    }

    public void Save(PerformanceReport? report)
    {
        if (report is null)
            return;
        using var suppress = PerformanceTrace.Suppress();
        // Rejects reports whose Wire encoding exceeds 1 << 20 = 1,048,576 bytes, the same figure
        // Read uses as its read limit; a null report was already ignored above.
        if (Protocol.Wire.Encode(report).Length > 1 << 20)
            throw new InvalidDataException("Performance report too large");
        state.Write("current.json", report);
    }

    public static string DescribeSummary(PerformanceReport? report)
    {
        // Returns an empty string when there is no report or it is not available.
        if (report is null || !report.Available)
            return "";
        // Shows the version, local start time and elapsed time rounded to whole seconds in the
        // current culture; for example, 65400 ms gives "65".
        return "OPS " + report.OPSVersion + " · " +
            DateTimeOffset.FromUnixTimeSeconds(report.StartedUtc).ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + Environment.NewLine +
            "Sitzungsdauer: " + (report.ElapsedMilliseconds / 1000.0).ToString("F0", CultureInfo.CurrentCulture) + " s";
    }

    public static string Describe(PerformanceReport? report)
    {
        // A missing or unavailable report gets a fixed German notice instead of an empty string.
        if (report is null || !report.Available)
            return "Für diesen Prozess liegen noch keine Performancemessdaten vor.";

        var text = new System.Text.StringBuilder(
            "Performancemessung · OPS " + report.OPSVersion + " · " +
            DateTimeOffset.FromUnixTimeSeconds(report.StartedUtc).ToLocalTime().ToString("g") + Environment.NewLine);
        // The status label checks Archived before Recording, so an archived report never shows as
        // still recording.
        text.AppendLine("Messdauer: " + Seconds(report.ElapsedMilliseconds) + " s · " + (report.Archived ? "Vorherige Sitzung" : report.Recording ? "Aufzeichnung läuft" : "Aufzeichnung beendet"));
        text.AppendLine("Gemessene Laufzeit einschließlich Wartezeiten; keine CPU-Zeit. Gesamtzeiten verschachtelter/gleichzeitiger Schritte nicht addieren. Eigenzeit schließt erfasste Teilschritte aus. Bytes zählen bearbeitete Daten, auch wiederholte Prüfungen, nicht nur Netzwerkdaten.");
        text.AppendLine("DownloadResponseHeaders enthält Verbindung, Netz und Serverantwort; DownloadReceive enthält Netz- und Drosselwartezeit. DownloadLocalWrite misst lokale Schreibaufrufe, nicht garantierte physische Datenträgerzeit. DownloadProgressCallback misst Fortschrittsmeldungen. DownloadServerPreparation ist die gemeldete serverseitige Vorbereitung bis zum Beginn der Antwort. Transferphasen sind inklusive und nicht zur umschließenden Downloadzeit zu addieren.");
        text.AppendLine("DownloadFirstByte misst die erste erfolgreiche Datenleseoperation nach den Antwortheadern. DownloadReadUpTo16KiB und DownloadReadOver16KiB teilen tatsächliche Leseschritte nach ihrer Größe auf; Calls und Bytes zeigen deren Verteilung. DownloadHttp11 und DownloadHttp2OrLater zählen die verwendeten HTTP-Antwortversionen. Diese Teilmessungen nicht zu DownloadReceive addieren.");
        var server = report.ServerDownloads;
        // The server counter line is added only when ServerDownloads exists and passes Valid().
        if (server is not null && server.Valid())
        {
            text.AppendLine(
                "Server-Downloadzähler, global für alle Clients seit Prozessstart · gemeldet " +
                DateTimeOffset.FromUnixTimeSeconds(server.ObservedUtc).ToLocalTime().ToString("g") +
                ": " + server.Bytes + " Bytes · Limit " + server.LimitBytesPerSecond +
                " B/s · aktiv " + server.Active + " · abgeschlossen " + server.Completed +
                " · fehlgeschlagen " + server.Failed + " · Budgetwartezeit " +
                Seconds(server.BudgetWaitMilliseconds) + " s · Antwort-Schreibwartezeit " +
                Seconds(server.ResponseWriteMilliseconds) +
                " s · Prozesslaufzeit " + Seconds(server.ProcessElapsedMilliseconds) +
                " s. Parallele Wartezeiten überlappen; diese Zähler sind keine individuelle Downloadrate.");
        }
        // Reads the same ServerDownloads object under the same check, so the transport line
        // appears exactly when the counter line does.
        var transport = report.ServerDownloads;
        if (transport is not null && transport.Valid())
            text.AppendLine(
                "Server-Transport: " + transport.ResponseWriteCalls +
                " Schreibaufrufe · Antwortpuffer " + transport.ResponseBufferBytes +
                " Bytes · maximaler Drosselschritt " + transport.WriteQuantumBytes +
                " Bytes. Null kann bei älteren Servern fehlende Zusatzmessung bedeuten.");

        // One line per state: total seconds, completed calls and running count.
        foreach (var state in report.States)
            text.AppendLine(state.Step + ": " + Seconds(state.TotalMilliseconds) + " s · " + state.Calls + " abgeschlossen · " + state.Running + " laufend");
        text.AppendLine("Schritt | Gesamt s | Eigenzeit s | Aufrufe | Laufend | Maximum s | Bearbeitet MiB");
        // One pipe-separated row per step; bytes are shown as MiB with two decimals, so 3145728
        // bytes gives "3.00".
        foreach (var step in report.Steps)
            text.AppendLine(
                step.Step + " | " + Seconds(step.TotalMilliseconds) + " | " + Seconds(step.OwnMilliseconds) + " | " +
                step.Calls + " | " + step.Running + " | " + Seconds(step.MaximumMilliseconds) + " | " +
                (step.Bytes / 1048576.0).ToString("F2", CultureInfo.InvariantCulture));
        // The header states how many older transitions were left out of the list below.
        text.AppendLine("Zustandswechsel (Sekunden seit Messbeginn; ältere Wechsel ausgelassen: " + report.OmittedTransitions + "):");
        foreach (var transition in report.Transitions)
            text.AppendLine(Seconds(transition.AtMilliseconds) + " | " + transition.Channel + " | " + transition.State);
        return text.ToString();
    }

    /// <summary>
    /// Converts milliseconds to seconds with three decimals in the invariant culture, so 1500 gives
    /// "1.500", unlike the current-culture figures in DescribeSummary.
    /// </summary>
    static string Seconds(double milliseconds) =>
        (milliseconds / 1000.0).ToString("F3", CultureInfo.InvariantCulture);
}
