/*
 * Two transport exceptions: one carries a fixed German user message about the PC clock running
 * ahead of server time, and the other wraps an HTTP failure with a FailureContext while keeping
 * the inner exception.
 */
namespace GALREDOR.Infrastructure;


public sealed class DeviceClockSkewException : IOException
{
    public const string UserMessage = "Die PC-Uhr läuft der Serverzeit voraus. Bitte unter Windows → Zeit und Sprache → Datum und Uhrzeit → Jetzt synchronisieren die Uhr abgleichen. Die Gerätefreigabe bleibt erhalten; OPS prüft sie danach erneut.";
    public DeviceClockSkewException() : base(UserMessage) => HResult = -1585970687;
}

/// <summary>Transport failure with final diagnostic context, preserving the original type chain.</summary>
public sealed class ContextHttpException : HttpRequestException, IFailureContext
{
    public FailureContext Context { get; }
    public ContextHttpException(FailureContext context, Exception inner) : base("HTTP transport failed.", inner) => Context = context;
}
