namespace GALREDOR.Infrastructure;

/// <summary>
/// Exclusive hold of one data folder across processes, so the client, the launcher and setup never
/// work in the same data at once. It is a machine-wide gate keyed by the folder's full path; no
/// file is written into the folder, which may not exist yet. Dispose it on the thread that took it.
/// </summary>
public sealed class ApplicationDataLease : IDisposable
{
    private readonly LocalOperationGate gate;

    public ApplicationDataLease(string dataRoot) => gate = new("Global\\GALREDOR.DataLease.", dataRoot);

    public void Dispose() => gate.Dispose();
}
