using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// "&lt;operation&gt;.contentwithdraw": the reservation of a reviewed content withdrawal. It binds the
/// review by hash and the state root by identity; Schema 2 marks execution and Schema 3 the
/// finalization bound by FinalizationHash.
/// </summary>
internal sealed class ContentWithdrawalReservation
{
    public int Schema { get; set; } = 1;
    public string Operation { get; set; } = "";
    public string Phase { get; set; } = "Queued";
    public string ReviewHash { get; set; } = "";
    public string StateIdentity { get; set; } = "";
    public int CompletedLiveries { get; set; }
    public string FinalizationHash { get; set; } = "";
}

/// <summary>"content-workspace.state": a prepared repair of one package's stage, backup and target identities.</summary>
internal sealed class ContentWorkspaceRecovery
{
    public string Phase { get; set; } = "Prepared";
    public ModGroupBinding Binding { get; set; } = new();
    public ModOverlayJournal Before { get; set; } = new();
    public ModOverlayJournal After { get; set; } = new();
    public PackageEvidence StageBefore { get; set; } = new();
    public PackageEvidence StageAfter { get; set; } = new();
}

/// <summary>A workspace that could not be repaired, listed in "content-workspace-problems.state".</summary>
public sealed class ContentWorkspaceProblem
{
    public string PackageId { get; set; } = "";
    public string Operation { get; set; } = "";
    public string Reason { get; set; } = "";
    public int HResult { get; set; }
}

/// <summary>
/// "adoption.state": the intent to bind existing data to this installation. Written before either
/// receipt; Phase is Prepared, Completed, Cancelling or Cancelled.
/// </summary>
internal sealed class DataAdoption
{
    public int Schema { get; set; } = 1;
    public string Phase { get; set; } = "Prepared";
    /// <summary>Fingerprint of the adopted data tree when the intent was written.</summary>
    public string Snapshot { get; set; } = "";
    public InstallationBinding Binding { get; set; } = new();
}

/// <summary>
/// A personal package's move to other targets: the group to leave, the group to activate and its
/// bindings. Held on the record until the candidate is active.
/// </summary>
public sealed class LocalTargetChange
{
    public string Previous { get; set; } = "";
    public string Candidate { get; set; } = "";
    public List<ModGroupBinding> Bindings { get; set; } = [];
}

/// <summary>One status light state. A new view is the idle, unverified yellow state without source.</summary>
public sealed class ReadinessView
{
    public string Color { get; set; } = "Yellow";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Action { get; set; } = "";
    public string Source { get; set; } = "";
    public string Notice { get; set; } = "";
    public bool IsWorking { get; set; }
    public double? Progress { get; set; }
}
