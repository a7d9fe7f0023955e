namespace GALREDOR.Infrastructure;

/// <summary>One redacted startup result kept for the next invocation.</summary>
public sealed class StartupFailureRecord
{
    /// <summary>
    /// Compared with the returning process id so only that process's failure is reported.
    /// </summary>
    public int ProcessId { get; set; }
    /// <summary>
    /// Unix seconds in UTC, checked against a two-minute freshness window.
    /// </summary>
    public long CreatedUtc { get; set; }
    public StartupFailureStage Stage { get; set; }
    public int ExitCode { get; set; }
    /// <summary>
    /// Holds only the text built by Describe.
    /// </summary>
    public string Diagnostic { get; set; } = "";
}
