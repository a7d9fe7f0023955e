/*
 * Keeps a bounded, validated history of update steps, plus one probe-evidence record, in protected
 * local state under the install's bootstrap-state folder. Read loads and checks the archive, and
 * Coverage reports whether the history was missing, unreadable or available. Record appends one
 * entry through Read and writes the result back, trimming the oldest entries beyond 128. Probe and
 * ReadProbe pass one record from a child process to its parent, matched by nonce, and Receipt
 * turns a child's exit code and health reply into a result. Each read and write swallows every
 * failure except out-of-memory.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
public sealed class UpdateDiagnosticEntry
{
    public long Utc { get; set; }
    public string Operation { get; set; } = "";
    public string Version { get; set; } = "";
    public string PreviousVersion { get; set; } = "";
    public string PersistedPhase { get; set; } = "";
    public UpdateDiagnosticStage Stage { get; set; }
    public UpdateDiagnosticResult Result { get; set; }
    public double? ElapsedMilliseconds { get; set; }
    public int? TimeoutMilliseconds { get; set; }
    public int? ExitCode { get; set; }
    public int? HResult { get; set; }
    public int? NativeError { get; set; }
    public string ErrorKind { get; set; } = "None";
    public UpdateDiagnosticStage? ChildStage { get; set; }
    public string ChildEvidence { get; set; } = "Unavailable";
}
public sealed class UpdateDiagnosticArchive
{
    public int Schema { get; set; } = 1; public string Coverage { get; set; } = "Available"; public int Omitted { get; set; }
    public List<UpdateDiagnosticEntry> Entries { get; set; } = new();
}
public sealed class UpdateProbeEvidence
{
    public string Nonce { get; set; } = "";
    public UpdateDiagnosticStage Stage { get; set; }
    public int? HResult { get; set; }
    public int? NativeError { get; set; }
    public string ErrorKind { get; set; } = "None";
}
public static class UpdateDiagnostics
{
    public const int Capacity = 128;
    private const string FileName = "update-diagnostics.json";
    private static ProtectedLocalState State(string install) => new(Path.Combine(install, "bootstrap-state"));
    /// <summary>
    /// Maps an exception to one of the names AllowedKind accepts. The first matching type wins, so
    /// an IOException subclass such as FileNotFoundException becomes Storage.
    /// </summary>
    private static string Kind(Exception? e) => e switch { null => "None", UnauthorizedAccessException => "AccessDenied", Win32Exception => "Windows", CryptographicException => "Cryptography", JsonException => "InvalidJson", InvalidDataException => "InvalidData", IOException => "Storage", TimeoutException => "Timeout", DllNotFoundException or BadImageFormatException or TypeLoadException => "Dependency", _ => "Unexpected" };
    public static UpdateDiagnosticArchive Read(string install)
    {
        try
        {
            var archive = State(install).Read<UpdateDiagnosticArchive>(FileName);
            // A missing file is not an error: it yields an empty archive marked
            // UnavailableLegacyOrNoAttempt, which Record still writes to.
            if (archive == null) return new() { Coverage = "UnavailableLegacyOrNoAttempt" };
            // Any structural problem, or any single invalid entry below, discards the whole
            // archive as Unreadable instead of keeping the valid entries.
            if (archive.Schema != 1 || archive.Entries == null || archive.Entries.Count > Capacity || archive.Omitted < 0) throw new InvalidDataException();
            foreach (var e in archive.Entries)
            {
                // Operation must be exactly 64 lowercase hexadecimal characters, both versions
                // must parse, and every enum and string field must hold a known value.
                if (e == null || !Enum.IsDefined(typeof(UpdateDiagnosticStage), e.Stage) || !Enum.IsDefined(typeof(UpdateDiagnosticResult), e.Result) || !Version.TryParse(e.Version, out _) || !Version.TryParse(e.PreviousVersion, out _) || e.Operation == null || e.Operation.Length != 64 || e.Operation.Any(c => !"0123456789abcdef".Contains(c)) || e.Utc < 0 || (e.ElapsedMilliseconds is {} d && (double.IsNaN(d) || double.IsInfinity(d) || d < 0)) || e.TimeoutMilliseconds < 0 || !new[]{"Prepared","Applying","AwaitingHealth","Healthy","RolledBack"}.Contains(e.PersistedPhase) || !AllowedKind(e.ErrorKind) || !new[]{"Unavailable","Available","Unreadable","Mismatched"}.Contains(e.ChildEvidence) || (e.ChildStage is {} s && !Enum.IsDefined(typeof(UpdateDiagnosticStage), s))) throw new InvalidDataException();
            }
            archive.Coverage="Available";
            // Each read drops entries older than 14 days without counting them in Omitted, so the
            // next Record writes the shortened list back.
            archive.Entries = archive.Entries.Where(e => e.Utc >= DateTimeOffset.UtcNow.AddDays(-14).ToUnixTimeSeconds()).ToList();
            return archive;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return new() { Coverage = "Unreadable" }; }
    }
    private static bool AllowedKind(string? s) => new[]{"None","AccessDenied","Windows","Cryptography","InvalidJson","InvalidData","Storage","Timeout","Dependency","Unexpected"}.Contains(s);
    public static void Record(string install, UpdateState update, UpdateDiagnosticStage stage, UpdateDiagnosticResult result, Exception? error=null, double? elapsed=null, int? timeout=null, int? exit=null, UpdateProbeEvidence? child=null, string childEvidence="Unavailable")
    {
        try
        {
            var archive = Read(install);
            // An unreadable archive is left as it is instead of being replaced by a fresh one.
            if (archive.Coverage == "Unreadable") return;
            archive.Coverage="Available";
            archive.Entries.Add(new()
            {
                Utc=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),Operation=update.Operation,Version=update.Version,PreviousVersion=update.PreviousVersion,PersistedPhase=update.Phase,
                Stage=stage,Result=result,ElapsedMilliseconds=elapsed,TimeoutMilliseconds=timeout,ExitCode=exit,HResult=error?.HResult ?? child?.HResult,
                NativeError=(error as Win32Exception)?.NativeErrorCode ?? child?.NativeError,ErrorKind=error != null ? Kind(error) : (child?.ErrorKind ?? "None"),ChildStage=child?.Stage,ChildEvidence=childEvidence
            });
            // Removes entries from the front, the oldest, until 128 remain, and counts each
            // removed entry in Omitted.
            while (archive.Entries.Count > Capacity) { archive.Entries.RemoveAt(0); archive.Omitted++; }
            State(install).Write(FileName, archive);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
    public static void Probe(string install,string nonce,UpdateDiagnosticStage stage,Exception? error=null)
    {
        // One fixed file holds the probe record, so each call replaces the previous evidence.
        try{State(install).Write("update-probe-evidence.json",new UpdateProbeEvidence{Nonce=nonce,Stage=stage,HResult=error?.HResult,NativeError=(error as Win32Exception)?.NativeErrorCode,ErrorKind=Kind(error)});}catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
    public static UpdateProbeEvidence? ReadProbe(string install,string nonce,out string coverage)
    {
        try
        {
            var e=State(install).Read<UpdateProbeEvidence>("update-probe-evidence.json");
            // Coverage separates no record (missing file or empty nonce), a record from another
            // run (nonce differs) and a match. A matching record with an unknown kind or stage
            // becomes Unreadable.
            coverage = e == null || e.Nonce == "" ? "Unavailable" : e.Nonce != nonce ? "Mismatched" : "Available";
            if (e == null || e.Nonce != nonce) return null;
            if (!AllowedKind(e.ErrorKind) || !Enum.IsDefined(typeof(UpdateDiagnosticStage),e.Stage)) throw new InvalidDataException();
            return e;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { coverage="Unreadable"; return null; }
    }
    public static UpdateDiagnosticResult Receipt(UpdateHealth? health,string protocol,string nonce,int pid,int exit)
    {
        // The checks run in order, so a non-zero exit wins over a missing or mismatched receipt.
        // Only exit 0 with a matching protocol, nonce and process id passes.
        if (exit != 0) return UpdateDiagnosticResult.ExitFailed;
        if (health == null) return UpdateDiagnosticResult.ReceiptMissing;
        if (health.ProbeProtocol != protocol) return UpdateDiagnosticResult.ProtocolMismatch;
        if (health.Nonce != nonce) return UpdateDiagnosticResult.NonceMismatch;
        if (health.ProcessId != pid) return UpdateDiagnosticResult.ProcessMismatch;
        return UpdateDiagnosticResult.Passed;
    }
}
