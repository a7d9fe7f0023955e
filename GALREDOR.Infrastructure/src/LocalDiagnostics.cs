/*
 * Keeps a bounded local diagnostic journal, removes old legacy event files and builds a ZIP
 * diagnostic package in memory that can be written to a new file. PurgeLegacy runs inside
 * DiagnosticMaintenance.RunDetailed, which supplies the record whose counters each examined file
 * updates. Open wraps a BoundedState, which reads and writes only "diagnostic-ring.json" and caps
 * its size. CreatePackage validates the context and events and writes JSON and text entries for
 * events, coverage, performance and support history. It then checks the archive size and returns
 * its bytes. Export calls CreatePackage before creating the target file.
 */
using System.IO.Compression;
using System.ComponentModel;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
public static class LocalDiagnostics
{
    /// <summary>
    /// The journal is built over a BoundedState for the given directory, with null passed as its
    /// second argument.
    /// </summary>
    public static DiagnosticJournal Open(string directory) =>
        new(new BoundedState(directory), null);
    /// <summary>
    /// Returns the number of files deleted; RunDetailed hands PurgeLegacyCore the
    /// SupportMaintenance record that collects the per-file counts.
    /// </summary>
    public static int PurgeLegacy(string directory, long now) =>
        DiagnosticMaintenance.RunDetailed(DiagnosticMaintenanceKind.DiagnosticEvents, record => PurgeLegacyCore(directory, now, record));
    private static int PurgeLegacyCore(string directory, long now, SupportMaintenance maintenance)
    {
        // A missing directory counts as nothing to purge, so no maintenance counters change.
        if (!Directory.Exists(directory)) return 0;
        var removed = 0;
        // Held for the whole loop, so it spans every file read and delete below.
        using var paths = NativeFiles.PinAncestors(directory, false);
        // At most 20,000 "*.event" files are examined per run; any beyond that wait for a later
        // run.
        foreach (var file in Directory.EnumerateFiles(directory, "*.event").Take(20_000))
        {
            // Only names that are a 32-digit GUID in "N" format are eligible; any other file is
            // left in place and counted as preserved.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out _)) { maintenance.PreservedUnverifiedFiles++; continue; }
            try
            {
                // A file with no ledger evidence, or whose recorded size is over 64 KiB, is kept
                // rather than read.
                var evidence = new LocalFileLedger(directory).EvidenceFor(Path.GetFileName(file));
                if (evidence is null || evidence.Size > 64 * 1024) { maintenance.PreservedUnverifiedFiles++; continue; }
                using var pin = new OwnedFilePin(file, evidence);
                // The Utc field must parse in round-trip "o" format; an unparsable stamp keeps the
                // file.
                if (!DateTimeOffset.TryParseExact(ProtectedLocalState.DecodeProtected<LegacyEvent>(pin.ReadBytes(64 * 1024))!.Utc, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var stamp))
                { maintenance.PreservedUnverifiedFiles++; continue; }
                // 1,209,600 seconds is 14 days; with now = 2,000,000 the cutoff is 790,400, and a
                // stamp at or before it is deleted.
                if (stamp.ToUnixTimeSeconds() <= now - 1_209_600) { pin.Delete(); removed++; maintenance.RemovedFiles++; }
                else maintenance.NotDueFiles++;
            }
            catch (Exception ex) when (ex is IOException or Win32Exception or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException) { maintenance.PreservedUnverifiedFiles++; }
        }
        return removed;
    }
    /// <summary>
    /// Only the Utc field of a legacy event is decoded, so that one field is all that decides its
    /// age.
    /// </summary>
    private sealed class LegacyEvent { public string Utc { get; set; } = ""; }
    /// <summary>
    /// Limits the journal's storage to one file name and caps the size read and written; writes go
    /// through ProtectedLocalState and reads check ledger evidence first.
    /// </summary>
    private sealed class BoundedState : IPrivateState
    {
        private readonly string directory;
        private readonly ProtectedLocalState inner;
        public BoundedState(string directory)
        {
            // Normalised once so that path resolution, the ledger and the inner state all use the
            // same absolute directory.
            this.directory = Path.GetFullPath(directory);
            inner = new(this.directory);
        }
        public T? Read<T>(string name) where T : class
        {
            RequireName(name);
            using var paths = NativeFiles.PinAncestors(directory, false);
            var path = SafePaths.Resolve(directory, name);
            // A ring file that does not exist yet reads as null, not as an error.
            if (!File.Exists(path)) return null;
            // A file that exists without ledger evidence is left in place and the read fails with
            // an IOException.
            var evidence = new LocalFileLedger(directory).EvidenceFor(name)
                ?? throw new IOException("Unknown diagnostic file preserved");
            // 10 << 20 is 10 MiB; the same bound limits the bytes read from the pin.
            if (evidence.Size > (10 << 20)) throw new InvalidDataException("Diagnostic file too large");
            using var pin = new OwnedFilePin(path, evidence);
            return ProtectedLocalState.DecodeProtected<T>(pin.ReadBytes(10 << 20));
        }
        public void Write<T>(string name, T value)
        {
            RequireName(name);
            // 9 << 20 is 9 MiB, measured on the Wire encoding before the value reaches the inner
            // write.
            if (Wire.Encode(value).Length > (9 << 20)) throw new InvalidDataException("Diagnostic file too large");
            inner.Write(name, value);
        }
        private static void RequireName(string name)
        {
            // Any name other than exactly "diagnostic-ring.json" is rejected, for reads and writes
            // alike.
            if (name is not "diagnostic-ring.json")
                throw new InvalidDataException("Unexpected diagnostic file");
        }
    }
    /// <summary>
    /// The package is built fully in memory first, so a validation or size error throws before any
    /// file is created; the same bytes are returned.
    /// </summary>
    public static byte[] Export(string path, DiagnosticContext context, IEnumerable<DiagnosticRecord> events, PerformanceReport? performance = null, PerformanceReport? previousPerformance = null, SupportArchive? support = null, UpdateDiagnosticArchive? updates = null)
    {
        var bytes = CreatePackage(context, events, performance, previousPerformance, support, updates);
        var target = Path.GetFullPath(path);
        using var paths = NativeFiles.PinAncestors(Path.GetDirectoryName(target), false);
        // CreateNew throws if the target already exists, so an earlier export is never
        // overwritten.
        using var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(bytes, 0, bytes.Length);
        // Flush(true) asks the OS to write the bytes through to disk before returning.
        file.Flush(true);
        return bytes;
    }
    public static byte[] CreatePackage(DiagnosticContext context, IEnumerable<DiagnosticRecord> events, PerformanceReport? performance = null, PerformanceReport? previousPerformance = null, SupportArchive? support = null, UpdateDiagnosticArchive? updates = null)
    {
        // UpdateDiagnostics is set on the decoded result of an encode/decode round trip of
        // support, not on the caller's reference; with no support, a new archive carries the
        // updates.
        if (updates is not null)
        {
            support = support is null ? new SupportArchive() : Wire.Decode<SupportArchive>(Wire.Encode(support))!;
            support.UpdateDiagnostics = updates;
        }
        // Runs before any entry is written, so context rejected here yields no package.
        DiagnosticRules.Context(context);
        // Uses the caller's report, else a live snapshot, else a placeholder marked unavailable,
        // so a performance value is always present after this line.
        performance ??= PerformanceTrace.Snapshot() ?? new PerformanceReport { Available = false, OPSVersion = context.OPSVersion };
        // Takes 513 records, one over the 512 limit, so an overflowing sequence is detected
        // without enumerating it fully.
        var records = events.Take((1 << 9) + 1).ToList();
        if (records.Count > (1 << 9)) throw new InvalidDataException("Too many diagnostic events");
        foreach (var record in records) DiagnosticRules.Validate(record);
        var bundle = new DiagnosticBundle { Context = context, Events = records };
        var data = Wire.Encode(bundle);
        using var stream = new MemoryStream();
        // leaveOpen is true so the MemoryStream survives disposing the archive; the archive must
        // be disposed at the end of this block before the length is read.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            using (var entry = zip.CreateEntry("diagnostics.json").Open()) entry.Write(data, 0, data.Length);
            // The coverage entry records the limits and the actual count. OldestUtc and NewestUtc
            // are null when no events were given. StorageBasis is "Unavailable" when the first
            // session has no storage, "FinishedSeeScopeGaps" when it finished, otherwise
            // "PartialLowerBound".
            var coverage = Wire.Encode(new {
                Schema = 1,
                bundle.CreatedUtc,
                EventsLimit = 512,
                EventsReturned = records.Count,
                OldestUtc = records.Count == 0 ? (long?)null : records.Min(e => e.Utc),
                NewestUtc = records.Count == 0 ? (long?)null : records.Max(e => e.Utc),
                RetentionDays = DiagnosticRules.RetentionDays,
                context.ServerReports,
                ActiveWindow = 8,
                ActiveBytes = 4 << 20,
                SupportSessions = support?.Sessions.Count ?? 0,
                SupportSessionsLimit = 64,
                SupportFailures = 64,
                Storage = support?.Sessions.FirstOrDefault()?.Storage is { } s ? new { s.Schema, s.InventoryId, s.SnapshotUtc, s.Finished, s.Complete, s.AllocationComplete, s.UniqueLogicalBytes, s.AllocatedBytes, s.UnmeasuredFiles, s.KnownRoots, s.OmittedInstalledEvidence } : null,
                StorageBasis = support?.Sessions.FirstOrDefault()?.Storage is null ? "Unavailable" : support.Sessions[0].Storage.Finished ? "FinishedSeeScopeGaps" : "PartialLowerBound",
                Bound = "Bounded snapshots; no claim of complete history. Missing evidence is not evidence of no failures."
            });
            using (var entry = zip.CreateEntry("diagnostic-coverage.json").Open()) entry.Write(coverage, 0, coverage.Length);
            // Text entries use UTF-8 without a byte-order mark; each event becomes one
            // "u"-formatted UTC time, level, operation id and description line.
            using (var entry = zip.CreateEntry("events.txt").Open()) using (var writer = new StreamWriter(entry, new System.Text.UTF8Encoding(false)))
                foreach (var item in records)
                    writer.WriteLine($"{DateTimeOffset.FromUnixTimeSeconds(item.Utc):u} | {item.Level} | {item.OperationId} | {DiagnosticRules.Description(item)}");
            if (performance is not null)
            {
                var perf = Wire.Encode(performance);
                // 1 << 20 caps each encoded performance report at 1 MiB.
                if (perf.Length > (1 << 20)) throw new InvalidDataException("Performance report too large");
                using (var entry = zip.CreateEntry("performance.json").Open()) entry.Write(perf, 0, perf.Length);
                using (var entry = zip.CreateEntry("performance.txt").Open()) using (var writer = new StreamWriter(entry, new System.Text.UTF8Encoding(false)))
                    writer.Write(LocalPerformanceRecording.Describe(performance));
            }
            // The previous report is added only when its session differs from the current
            // report's, so one session is not written twice.
            if (previousPerformance is not null && previousPerformance.Session != performance?.Session)
            {
                var previous = Wire.Encode(previousPerformance);
                if (previous.Length > (1 << 20)) throw new InvalidDataException("Previous performance report too large");
                using (var entry = zip.CreateEntry("performance-previous.json").Open()) entry.Write(previous, 0, previous.Length);
                using (var entry = zip.CreateEntry("performance-previous.txt").Open()) using (var writer = new StreamWriter(entry, new System.Text.UTF8Encoding(false)))
                    writer.Write(LocalPerformanceRecording.Describe(previousPerformance));
            }
            if (support is not null)
            {
                // The lifecycle entries are written first, then the whole support archive, capped
                // at 4 << 20 = 4 MiB once encoded.
                LifecyclePackage.Write(zip, support.Lifecycle);
                var data2 = Wire.Encode(support);
                if (data2.Length > (4 << 20)) throw new InvalidDataException("Support report too large");
                using (var entry = zip.CreateEntry("support-history.json").Open()) entry.Write(data2, 0, data2.Length);
                // Sessions[0] is treated as the current session; its environment and current
                // operation state get their own entries.
                if (support.Sessions.Count > 0)
                {
                    var current = support.Sessions[0];
                    using (var entry = zip.CreateEntry("system.json").Open()) { var json = Wire.Encode(current.Environment); entry.Write(json, 0, json.Length); }
                    using (var entry = zip.CreateEntry("operation-state.json").Open()) { var json = Wire.Encode(current.Current); entry.Write(json, 0, json.Length); }
                }
                // The summary starts with fixed explanatory text for the support fields, then one
                // line per session, then text on byte counters and storage inventory.
                using (var entry = zip.CreateEntry("support-summary.txt").Open()) using (var writer = new StreamWriter(entry, new System.Text.UTF8Encoding(false)))
                {
                    writer.WriteLine("Lokale Diagnosehistorie: bis zu acht Sitzungen innerhalb von 14 Tagen, insgesamt höchstens 4 MiB. Pro Sitzung die letzten 180 Ressourcenmessungen (normalerweise zehn Sekunden Abstand) und 64 Fehlerketten. Ausgelassene Einträge sind gezählt. ClosedNormally=false kann einen laufenden Prozess oder eine unterbrochene Sitzung bedeuten. CPU-Zeit ist kumulierte Prozesszeit, nicht Prozent; DispatcherDelayMilliseconds ist die Verzögerung des Speichertakts gegenüber zehn Sekunden, keine durchgehende Messung der Oberfläche. Keine zusätzlichen Netzwerktests oder Inhaltsprüfungen. Begrenzte Dateimetadateninventur ist im Speicherbericht getrennt ausgewiesen.");
                    writer.WriteLine("FailedRequests enthält die letzten 64 unerwartet fehlgeschlagenen Anfragen unabhängig von erfolgreichen Anfragen; OmittedFailedRequests zählt verdrängte Einträge. ResponseCode enthält ausschließlich bekannte technische 503-Fehlercodes, niemals den Antworttext. RecoveryIssues enthält begrenzte Fehlerarten und numerische Fehlercodes; ProfileFolderKind unterscheidet DCS, DCS.openbeta und Other ohne Pfadnamen. Fehlende Felder älterer Pakete bedeuten unbekannt. Diese Angaben beweisen keine Wiederherstellung.");
                    writer.WriteLine("UpdateHealth: AuthorizationEvidence zeigt den aktuellen Nachweis. AuthorizationJob, UpdateJob und OfferJob zeigen getrennt den letzten Wartungsversuch mit Versuch-ID, Zeitpunkten, Dauer, Fehlerursache und verbleibender Wiederholungs-/Serverfrist. WaitingForPush bedeutet Warten nach Erfolg. RecoveryRequestedUtc bedeutet nur angeforderte Wiederaufnahme. LaterEndpointSuccessUtc belegt nur einen Erfolg derselben Endpunktgruppe und HTTP-Methode, nicht desselben Auftrags.");
                    writer.WriteLine("Anfragen: Observation bzw. Attempts enthalten Gruppe, ClientRequestId je Versuch, Zeitpunkte und beobachtete Netzwerkphasen. Maximal acht Versuche und 24 Phasen; OmittedPhases zählt weitere. Unknown bedeutet nicht beobachtbar. RetryScheduled ist eine Planung, keine Ausführung. HttpDeadline ist kein CallerToken-Abbruch. OriginId verbindet dieselbe weitergereichte Ausnahme. LaterAttemptSuccessUtc belegt eine erfolgreiche Wiederholung derselben Anfrage; LaterWorkflowSuccessUtc nur einen späteren Erfolg im selben Arbeitsablauf, keine bestätigte Reparatur. Wartungszeitpunkte sind beobachtete Grenzen innerhalb einer Serverlaufzeit. Fehlende Felder älterer Pakete bleiben unbekannt.");
                    writer.WriteLine("Timings: bounded operation IDs, estimate timestamps, measured durations and outcomes. ActualSeconds only for Completed; ElapsedSeconds also for interrupted or waiting attempts. Estimate error = predicted total minus actual duration. Content is end-to-end; ContentPreparation, Download and PublisherUpload are phase scopes. Unknown ETA remains null. At most 32 records per session and 120 estimate points per record; omitted entries are counted.");
                    writer.WriteLine("UpdateDiagnostics in support-history.json: dauerhafter Updateverlauf (128 Einträge / 14 Tage). Interrupted bezeichnet einen fehlenden Abschlussnachweis, keine bewiesene Absturzursache. Prüfphase, Ergebnis, Dauer, Zeitlimit, Rückgabecode und bereinigte Fehlerdaten unterscheiden die Ursachen. Altfälle ohne Nachweis bleiben unbekannt.");
                    // Each line gives version, session, start time in Unix seconds, whether it
                    // closed normally, sample and failure counts, and omitted counts.
                    foreach (var item in support.Sessions)
                        writer.WriteLine(item.OPSVersion + " | " + item.Session + " | " + item.StartedUtc + " UTC Unix | regulär beendet: " + item.ClosedNormally + " | Messpunkte: " + item.Samples.Count + " | Fehler: " + item.Failures.Count + " | ausgelassen: " + item.OmittedSamples + " / " + item.OmittedFailures);
                    writer.WriteLine("DownloadedBytes/DownloadTotalBytes beziehen sich auf einmalig gezählte benötigte Blobs im aktuellen Vorbereitungsumfang (DownloadByteScope). Darin enthaltene bereits vorhandene Daten sind keine Netzwerkübertragung. SessionNetworkReceivedBytes zählt ausschließlich empfangene Nutzdaten seit Prozessstart, einschließlich Wiederholungen und ohne vorhandene Resume-Präfixe. Netzwerkbytes nicht mit verfügbarer Inhaltsmenge gleichsetzen. Ältere Einträge ohne DownloadByteScope haben noch die vorherige Zählerbedeutung und sind nicht nachträglich korrigiert. Aktive Transfers, konfigurierte Parallelität und Lesepuffer stehen am Vorgang; NetworkLinks enthält nur Verbindungstyp und gemeldete Linkgeschwindigkeit, keine Namen, Adressen oder MAC-Kennungen.");
                    writer.WriteLine("Speicherbestand: Storage/PreviousStorage in support-history.json und diagnostic-coverage.json. Schema 2 zählt eindeutige Dateigrößen und per Windows-Dateimetadaten zugewiesene Datenbytes, einschließlich komprimierter und dünn belegter Dateien; keine Verzeichnismetadaten. Überlappende bekannte Wurzeln und harte Dateiverknüpfungen werden nicht mehrfach zur Gesamtsumme addiert. Versions-/Kopiengruppen trennen aktuelle Programme, vorbereitete Updates und Rückfallkopien; Unknown bleibt unbekannt. Scopes weist fehlende, unlesbare und unvollständige Bereiche ausdrücklich aus; unvollständige Werte sind Untergrenzen. Verknüpfungen werden nicht verfolgt. Alte Dateien und gemessene Belegung sind kein Löschurteil. Originalinhalte werden nicht gelesen. Automatische Pakete warten auf die Inventur; bei Programmende bleibt der letzte erreichbare Stand ausdrücklich als solcher erhalten.");
                }
            }
            // README is written in every package, whatever optional parts were supplied.
            using (var entry = zip.CreateEntry("README.txt").Open()) using (var writer = new StreamWriter(entry, new System.Text.UTF8Encoding(false)))
                writer.WriteLine("GALREDOR Diagnosepaket. Performanceberichte werden automatisch aufgenommen, bei vorhandener vorheriger Sitzung auch deren letzter Bericht. Enthält ausschließlich begrenzte strukturierte OPS-Ereignisse und Statusfelder. Keine Tokens, Originaldateien, absoluten Profilpfade oder rohen Exceptiontexte. Profilkennungen sind lokale Pseudonyme. Zeitangaben: UTC.");
        }
        stream.Flush();
        // 8 << 20 caps the finished archive at 8 MiB, which also keeps the int cast below in
        // range.
        if (stream.Length > (8 << 20)) throw new InvalidDataException("Diagnostic ZIP too large");
        // Rewound because the archive writes left the position at the end.
        stream.Position = 0;
        var bytes = new byte[(int)stream.Length];
        for (var offset = 0; offset < bytes.Length;)
        {
            // Read may return fewer bytes than asked, so it loops until the buffer is full; a zero
            // read before then throws.
            var read = stream.Read(bytes, offset, bytes.Length - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return bytes;
    }
}
