namespace GALREDOR.Backup;

using GALREDOR.Protocol;

/// <summary>
/// Another process holds a file this operation needs exclusively; the caller retries later.
/// </summary>
public sealed class LocalOperationBusyException : IOException, IDiagnosticDeferred {
    public LocalOperationBusyException()
        : base("Another local operation is in progress") {
    }
}
