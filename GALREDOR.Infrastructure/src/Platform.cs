/*
 * Holds the records an update uses for health probes, update progress, migration baselines and
 * runner staging. It also provides a helper that replaces a file atomically only after confirming
 * both files are unchanged. Replace re-captures the identity, size and hash of the staged source
 * and of the existing destination before every File.Replace attempt, and retries only on a few
 * transient error codes.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class UpdateHealth
{
    public int ProcessId { get; set; }
    public string ProbeProtocol { get; set; } = "";
    public string Nonce { get; set; } = "";
}

public sealed class UpdateState
{
    public string Version { get; set; } = "";
    public string PreviousVersion { get; set; } = "";
    public long? AssignmentRevision { get; set; }
    public string Operation { get; set; } = "";
    public string Phase { get; set; } = "";
    public string HealthNonce { get; set; } = "";
}

internal sealed class MigrationBaseline
{
    public string Profile { get; set; } = "Unknown";
    public string Version { get; set; } = "";
    public string UpdatePhase { get; set; } = "None";
    public string Fingerprint { get; set; } = "";
}

internal sealed class ApplicationRunner
{
    public int Schema { get; set; } = 1;
    public string InstallationId { get; set; } = "";
    public string UpdateOperation { get; set; } = "";
    public string Stage { get; set; } = "";
    public string SourceVersion { get; set; } = "";
}

public sealed class VerifiedUpdateRunner : IDisposable
{
    /// <summary>
    /// The pins passed in are disposed together with the runner, and Executable is always a fixed
    /// file name inside Directory.
    /// </summary>
    private readonly IDisposable pins;
    public string Directory { get; }
    public string Executable => Path.Combine(Directory, "CYVATO_Bootstrap.exe");
    internal VerifiedUpdateRunner(string path, IDisposable pins) { Directory = path; this.pins = pins; }
    public void Dispose() => pins.Dispose();
}

internal static class AtomicStateReplacement
{
    internal static FileEvidence Capture(string path)
    {
        using var stream = ReadOnlyFilePin.Open(path);
        // Hashing time is traced with the file length as its size.
        using var measured = PerformanceTrace.Measure(PerformanceStep.FileHash, stream.Length);
        return new FileEvidence
        {
            Identity = NativeFiles.Identity(stream.SafeFileHandle),
            Size = stream.Length,
            Hash = Wire.Hash(stream)
        };
    }

    private static void Verify(string path, FileEvidence expected)
    {
        var current = Capture(path);
        // A difference in identity, size or hash means the file is no longer the one captured.
        if (current.Identity != expected.Identity || current.Size != expected.Size
            || current.Hash != expected.Hash)
            throw new IOException("Private metadata changed while awaiting atomic replacement");
    }

    private static bool Retryable(Exception error)
    {
        // For exceptions other than Win32Exception, the code is taken from the low 16 bits of
        // HResult.
        var code = error is System.ComponentModel.Win32Exception win32 ? win32.NativeErrorCode
            : error.HResult & 0xFFFF;
        // Only an IOException or Win32Exception with code 32, 33 or 1175 is retried, and
        // everything else propagates at once.
        return error is IOException or System.ComponentModel.Win32Exception &&
            code is 32 or 33 or 1175;
    }

    internal static void Replace(string source, string destination,
        FileEvidence staged, FileEvidence previous)
    {
        using var measured = PerformanceTrace.Measure(PerformanceStep.AtomicFileReplacement, 0);
        const int attempts = 5;
        // Example: with attempts at 5, failures on attempts 0 to 4 retry after sleeping 50, 100,
        // 150, 200 and 250 ms. A sixth failure propagates, after about 750 ms of waiting in all.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Verify(source, staged);
                Verify(destination, previous);
                // No backup file is made, and the destination is replaced in a single call.
                File.Replace(source, destination, null);
                return;
            }
            catch (Exception ex) when (attempt < attempts && Retryable(ex))
            {
                // Other readers can transiently share the file. Re-verify the exact staged
                // and previous identities before retrying; never switch to a non-atomic copy.
                Thread.Sleep(50 * (attempt + 1));
            }
        }
    }
}
