/*
 * Turns a startup failure stage, exception and exit code into a German user message plus the
 * redacted setup diagnostic envelope. The message is stored with the process id and Unix time in
 * protected local state. A later invocation can ask whether a fresh record exists for a given
 * process id. Describe reuses SetupFailureReport.Reason, so startup and setup share one reason
 * vocabulary.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO;
using GALREDOR.Core;

namespace GALREDOR.Infrastructure;
/// <summary>Persists a redacted startup result for the next public executable invocation.</summary>
public static class StartupFailure
{
    /// <summary>
    /// Per-user local application data, used by Record when no root is given and always used by
    /// RecordedFor.
    /// </summary>
    static string reportRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GALREDOR_Diagnose");
    public static string DefaultRoot => reportRoot;
    public static string Describe(StartupFailureStage stage, Exception? error, int exitCode)
    {
        // The innermost exception is used for both the reason and the envelope, so wrapper
        // exceptions do not hide the cause.
        error = error?.GetBaseException();
        // Stages not listed fall to the start-helper label.
        var area = stage switch
        {
            StartupFailureStage.Binding => "Installationszuordnung",
            StartupFailureStage.Configuration => "OPS-Konfiguration",
            StartupFailureStage.Window => "Anwendungsfenster",
            StartupFailureStage.Runtime => "Laufende Anwendung",
            StartupFailureStage.Activation => "Bereits laufende Anwendung",
            StartupFailureStage.UpdateRecovery => "Update-Wiederherstellung",
            _ => "Starthelfer"
        };
        var reason = SetupFailureReport.Reason(error);
        // Reasons without their own text fall through fixed type checks: missing file, bad image,
        // exit code 2 at Binding, crypto, JSON or invalid data, Activation stage, then a generic
        // line; for example a null error at Binding with exit code 2 gives the invalid-arguments
        // text.
        var detail = reason switch
        {
            "Busy" => "Ein anderer OPS-Vorgang verwendet die Installation noch.",
            "BoundDirectoryMissing" => "Ein zugeordneter Programm- oder Datenordner fehlt.",
            "PendingRemoval" => "Eine bestätigte Deinstallation ist noch nicht abgeschlossen.",
            "PendingUpdate" => "Ein unterbrochenes Update muss noch wiederhergestellt werden.",
            "PendingSetup" => "Eine unterbrochene Installation muss noch wiederhergestellt werden.",
            "ProgramBindingMissing" or "DataBindingMissing" =>
                "Der gespeicherte Zuordnungsbeleg für Programm und Daten fehlt.",
            "AccessDenied" => "Windows verweigert den Zugriff auf eine benötigte OPS-Datei.",
            "BindingChanged" or "BindingIdentityMismatch" or "BindingConflict" =>
                "Die gespeicherte Installationszuordnung stimmt nicht mit den vorhandenen Ordnern überein.",
            _ => error is DllNotFoundException or FileNotFoundException
                ? "Eine benötigte Programm- oder Laufzeitdatei fehlt."
                : error is BadImageFormatException
                    ? "Windows konnte eine Programm- oder Laufzeitdatei nicht laden."
                    : exitCode == 2 && stage == StartupFailureStage.Binding
                        ? "Der Startauftrag enthält keine gültigen Programmargumente."
                        : error is System.Security.Cryptography.CryptographicException
                            ? "Geschützte OPS-Daten konnten nicht gelesen werden."
                            : error is JsonException or InvalidDataException
                                ? "Eine gespeicherte OPS-Einstellung oder ein Installationsbeleg ist ungültig."
                                : stage == StartupFailureStage.Activation
                                    ? "OPS läuft bereits, antwortet aber nicht auf die Anforderung zum Öffnen."
                                    : "OPS konnte diesen Schritt nicht abschließen."
        };
        // The exit code appears in decimal and as eight hex digits, followed by an envelope where
        // only Error is set and every other field stays at its default.
        return "OPS konnte nicht gestartet oder weiter ausgeführt werden.\r\n\r\n" +
            "Schritt: " + area + "\r\n" + detail + "\r\nRückgabecode: " +
            exitCode.ToString(CultureInfo.InvariantCulture) + " (0x" +
            exitCode.ToString("X8", CultureInfo.InvariantCulture) + ")\r\n\r\n" +
            new SetupFailureReport { Error = error }.Format();
    }

    /// <summary>
    /// Preserves a redacted, current-user diagnostic for the next invocation.
    /// The file intentionally contains a bounded diagnostic, never arbitrary exception payloads.
    /// </summary>
    public static void Record(StartupFailureStage stage, Exception? error, int exitCode,
        string? root = null)
    {
        // The record is written as startup-last.json under the chosen root with the current
        // process id and time in Unix seconds.
        new ProtectedLocalState(root ?? DefaultRoot).Write("startup-last.json", new StartupFailureRecord
        {
            ProcessId = Process.GetCurrentProcess().Id,
            CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Stage = stage,
            ExitCode = exitCode, Diagnostic = Describe(stage, error, exitCode)
        });
    }

    /// <summary>True only for a fresh private record from exactly this returning process id.</summary>
    public static bool RecordedFor(int processId)
    {
        // Any read failure except OutOfMemoryException returns false, as does a missing record.
        try
        {
            var record = new ProtectedLocalState(DefaultRoot).Read<StartupFailureRecord>("startup-last.json");
            // A record counts as fresh if it was created within the last two minutes; with now at
            // 1000 s, 880 passes and 879 does not.
            var delta = TimeSpan.FromMinutes(2);
            return record?.ProcessId == processId
                && record.CreatedUtc >= DateTimeOffset.UtcNow.Add(-delta).ToUnixTimeSeconds();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }
}
