using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>The diagnostics.json entry of a diagnostic package: the context and the selected events.</summary>
public sealed class DiagnosticBundle
{
    public long CreatedUtc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public DiagnosticContext Context { get; set; } = new();
    public List<DiagnosticRecord> Events { get; set; } = [];
}
