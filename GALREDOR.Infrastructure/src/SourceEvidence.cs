/*
 * Holds plain records for an installation's paths and identities, for recovery of missing data or
 * program, and for setup state, beside ApplicationOperations, a lock-guarded gate. The gate lets
 * any number of ordinary operations run together, or grants one exclusive handoff only while none
 * are running. Both kinds of entry return a disposable lease, and disposing it releases that entry
 * once.
 */
using System.Security.Cryptography;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class InstallationBinding
{
    public int Schema { get; set; }
    public string DataProfile { get; set; } = "";
    public string InstallationId { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public string DataPath { get; set; } = "";
    public string InstallIdentity { get; set; } = "";
    public string DataIdentity { get; set; } = "";
    public string InstallStoreIdentity { get; set; } = "";
    public string DataStoreIdentity { get; set; } = "";
}

/// <summary>
/// A new record starts in the Prepared phase with an empty Before binding, and After stays null
/// until assigned.
/// </summary>
internal sealed class MissingDataRecovery
{
    public int Schema { get; set; } = 1;
    public string Operation { get; set; } = "";
    public string Phase { get; set; } = "Prepared";
    public string ParentIdentity { get; set; } = "";
    public InstallationBinding Before { get; set; } = new();
    public InstallationBinding? After { get; set; }
    public DataAdoption? PreviousAdoption { get; set; }
}

internal sealed class MissingProgramRecovery
{
    public int Schema { get; set; } = 1;
    public string Operation { get; set; } = "";
    public string Phase { get; set; } = "Prepared";
    public string ParentIdentity { get; set; } = "";
    public InstallationBinding Before { get; set; } = new();
    public InstallationBinding? After { get; set; }
}

public sealed class ApplicationOperations
{
    /// <summary>
    /// One lock covers both fields, so each check and its matching update happen together.
    /// </summary>
    private readonly object gate = new();
    private int active;
    private bool handoff;

    /// <summary>
    /// Returns null while a handoff lease is held; otherwise it counts one more active operation.
    /// </summary>
    public IDisposable? TryEnter()
    {
        lock (gate)
        {
            if (handoff) return null;
            ++active;
            return new Lease(this, false);
        }
    }

    /// <summary>
    /// Succeeds only with zero active operations and no handoff, for example never while two
    /// entered leases remain undisposed. Afterwards every TryEnter returns null until this lease is
    /// disposed.
    /// </summary>
    public IDisposable? TryHandoff()
    {
        lock (gate)
        {
            if (handoff || active != 0) return null;
            handoff = true;
            return new Lease(this, true);
        }
    }

    public int ActiveCount { get { lock (gate) return active; } }
    public bool IsHandingOff { get { lock (gate) return handoff; } }

    /// <summary>
    /// An exclusive lease clears the handoff flag, and any other lease lowers the active count.
    /// </summary>
    private void Release(bool exclusive)
    {
        lock (gate)
        {
            if (exclusive) handoff = false;
            else --active;
        }
    }

    private sealed class Lease(ApplicationOperations owner, bool exclusive) : IDisposable
    {
        private ApplicationOperations? owner = owner;
        public void Dispose()
        {
            // Swapping owner to null means only the first Dispose, even among concurrent calls,
            // reaches Release, so the count cannot drop twice for one lease.
            var current = Interlocked.Exchange(ref owner, null);
            current?.Release(exclusive);
        }
    }
}

internal sealed class ActiveSetupGeneration
{
    public int Schema { get; set; } = 1;
    public string InstallationId { get; set; } = "";
    public string Generation { get; set; } = "";
}

internal sealed class ApplicationSetupState
{
    public int Schema { get; set; } = 1;
    public string InstallationId { get; set; } = "";
    public string Phase { get; set; } = "Preparing";
    public string AppOperation { get; set; } = "";
    public string HelperOperation { get; set; } = "";
    public PackageEvidence? PreviousApp { get; set; }
    public PackageEvidence? PreviousHelper { get; set; }
    public ContentManifest App { get; set; } = new();
    public ContentManifest Helper { get; set; } = new();
    public string HealthNonce { get; set; } = "";
}
