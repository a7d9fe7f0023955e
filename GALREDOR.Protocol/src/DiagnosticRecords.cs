using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GALREDOR.Protocol;

/// <summary>Marks a failure that only postpones the work; it is logged as deferred, not as a fault.</summary>
public interface IDiagnosticDeferred { }

/// <summary>
/// What the server said about a failed request. Status stays null until a response was seen, and
/// ResponseCode stays null unless the server named one.
/// </summary>
public sealed class RemoteFailureEvidence
{
    public string RequestId { get; set; } = "";
    public string ServerCode { get; set; } = "";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ResponseCode { get; set; }
    public string Phase { get; set; } = "";
    public int? Status { get; set; }
    public long? MaintenanceObservedStartUtc { get; set; }
    public long? MaintenanceObservedEndUtc { get; set; }
    public int? RetryAfterSeconds { get; set; }
}

/// <summary>One diagnostic event; Id, Utc and Context are filled when the record is created.</summary>
public sealed class DiagnosticRecord
{
    public int Schema { get; set; } = 1;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string OperationId { get; set; } = "";
    public long Utc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public DiagnosticLevel Level { get; set; }
    public DiagnosticWorkflow Workflow { get; set; }
    public DiagnosticAction Action { get; set; }
    public DiagnosticFailure Failure { get; set; }
    public int HResult { get; set; }
    public int? HttpStatus { get; set; }
    public List<string> Frames { get; set; } = new List<string>();
    public DiagnosticContext Context { get; set; } = new DiagnosticContext();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RemoteFailureEvidence? Remote { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LocalFailureEvidence? LocalEvidence { get; set; }
}

/// <summary>A diagnostic event as the administration sees it, with the reporting member and device.</summary>
public sealed class PilotDiagnostic
{
    public string Subject { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public long Sequence { get; set; }
    public string EventHash { get; set; } = "";
    public DiagnosticRecord Event { get; set; } = new DiagnosticRecord();
}

public sealed class DiagnosticPackageInfo
{
    public string Id { get; set; } = "";
    public string Subject { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string OPSVersion { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Bytes { get; set; }
    public long CreatedMilliseconds { get; set; }
    public long ReceivedUtc { get; set; }
}

public sealed class DiagnosticHandlingItem
{
    public string Subject { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string EventId { get; set; } = "";
    public string EventHash { get; set; } = "";
}
