/*
 * Wraps the group transaction engine and a target registry database to end or enable management of
 * targets. Two static helpers guard application changes: one checks that no repair or location
 * recovery is pending, and one returns pins that the update holds. Ending management runs preview,
 * then confirm, which queues the withdrawal, then resume, which continues and finalizes each
 * pending item. Mapping and enabling take the sync-queue gate and then the overlay gate before
 * writing the registry.
 */
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class PendingContentWithdrawal
{
    public string Operation { get; set; } = "";
    /// <summary>
    /// Resume treats "Queued" and "Executing" as still needing execution before finalizing.
    /// </summary>
    public string Phase { get; set; } = "";
    public string Purpose { get; set; } = "";
    public List<string> Targets { get; set; } = [];
}

/// Client-side administration facade. It only exposes exact prepared actions and sends no new overlay root as a request field.
public sealed class ContentManagement
{
    private readonly ModGroupTransactions engine;
    private readonly string database;
    private readonly string stateRoot;
    /// <summary>
    /// The engine receives the raw state root while the field keeps the normalized one; the
    /// database path is made absolute.
    /// </summary>
    public ContentManagement(string stateRoot, string database, IReadOnlyDictionary<string, PublicKey> keys, IGameGuard guard)
    { this.stateRoot = ModOverlayTransactions.NormalizeRoot(stateRoot); engine = new(stateRoot, keys, guard); this.database = Path.GetFullPath(database); }
    /// <summary>
    /// Returns at once when no content-state directory exists. Otherwise both gates are taken in
    /// the same order as the registry writers before the checks run.
    /// </summary>
    public static void RequireNoPendingForApplicationChange(string dataRoot)
    {
        var root = Path.Combine(Path.GetFullPath(dataRoot), "content-state");
        if (!Directory.Exists(root)) return;
        using var queueFence = new SynchronizationGate(root);
        using var fence = new OverlayGate(root);
        var state = new ProtectedLocalState(root);
        ModGroupTransactions.RequireNoPendingRepair(state);
        ModGroupTransactions.RequireNoLocationRecovery(state);
    }
    public IReadOnlyList<PendingContentWithdrawal> Pending() => engine.PendingContentWithdrawals();
    /// Pins every fixed client content state operation against the registerless installer.
    /// Lifetime ownership stays with the application update/uninstall operation exactly
    /// like management administration. No overlay root is accepted here.
    public static IDisposable HoldForApplicationUpdate(string dataRoot)
    {
        // Any failing step disposes the pins collected so far. On success the caller owns the
        // returned pins and must dispose them.
        var pins = new OverlayPins();
        try
        {
            var stateRoot = Path.Combine(Path.GetFullPath(dataRoot), "content-state");
            pins.Add(new LocalOperationGate("Global\\GALREDOR.SyncQueue.", stateRoot));
            pins.Add(new LocalOperationGate("Global\\GALREDOR.Overlay.", stateRoot));
            pins.Add(NativeFiles.PinAncestors(dataRoot, false));
            // The state root is pinned only when it exists, while the data root is always pinned.
            if (Directory.Exists(stateRoot)) pins.Add(NativeFiles.PinAncestors(stateRoot, false));
            return pins;
        }
        catch { pins.Dispose(); throw; }
    }
    public void RequireIdle()
    {
        if (Pending().Count != 0) throw new IOException("A confirmed content withdrawal must finish first");
    }
    /// <summary>
    /// The target must be registered as managed; false and null both throw. A second preview over
    /// the first plan's required targets widens the closure once, and every required target must be
    /// registered.
    /// </summary>
    public ContentWithdrawalPlan PreviewEndManagement(string target)
    {
        RequireIdle(); RequireDatabase();
        using (var store = new StateStore(database)) if (store.IsManaged(target) != true) throw new IOException("Target is not managed");
        var first = engine.PreviewContentWithdrawal([target], "EndManagement");
        var complete = engine.PreviewContentWithdrawal(first.RequiredTargets.Select(t => t.Path), "EndManagement");
        RequireRegistered(complete); return complete;
    }
    /// Starts the fixed overlay replacement only after the complete reviewed closure is confirmed.
    public string ConfirmEndManagement(ContentWithdrawalPlan reviewed, bool confirmed)
    {
        if (!confirmed) throw new InvalidOperationException("Management withdrawal requires confirmation");
        if (reviewed.Purpose != "EndManagement") throw new IOException("Wrong management purpose");
        RequireIdle(); RequireRegistered(reviewed);
        var operation = Wire.RandomId(); engine.ConfirmContentWithdrawal(operation, reviewed, true); engine.QueueContentWithdrawal(operation); return operation;
    }
    public int ResumeEndManagement() => DiagnosticTrace.Run(DiagnosticWorkflow.ContentManagement, ResumeEndManagementCore);
    /// <summary>
    /// A pending item with any other purpose throws and stops the loop, leaving later items
    /// untouched. The result counts finalized items.
    /// </summary>
    private int ResumeEndManagementCore()
    {
        var work = Pending(); int count = 0;
        foreach (var item in work)
        {
            if (item.Purpose != "EndManagement") throw new IOException("Uninstall withdrawal must be resumed by the uninstaller");
            RequireDatabase();
            if (item.Phase == "Queued" || item.Phase == "Executing") engine.ContinueContentWithdrawal(item.Operation);
            engine.FinalizeContentWithdrawal(item.Operation, database); count++;
        }
        return count;
    }
    /// The separate administration shim confirms reviewed candidates before enabling management.
    public void ConfirmMapping(IEnumerable<DcsCandidate> targets) => DiagnosticTrace.Run(DiagnosticWorkflow.InstallationTargets, () => ConfirmMappingCore(targets));
    private void ConfirmMappingCore(IEnumerable<DcsCandidate> targets)
    {
        using var queueFence = new SynchronizationGate(stateRoot); using var fence = new OverlayGate(stateRoot);
        using var store = new StateStore(database); store.ConfirmMapping(targets);
    }
    /// <summary>
    /// Both gates are held before the database check, so a missing registry throws while they are
    /// held.
    /// </summary>
    public void EnableManagement(string target)
    {
        using var queueFence = new SynchronizationGate(stateRoot); using var fence = new OverlayGate(stateRoot);
        RequireDatabase();
        using var store = new StateStore(database); store.SetManaged(target, true);
    }
    /// <summary>
    /// Only unregistered targets (IsManaged null) fail; registered but unmanaged targets pass.
    /// </summary>
    private void RequireRegistered(ContentWithdrawalPlan plan)
    {
        RequireDatabase();
        using var store = new StateStore(database);
        foreach (var target in plan.RequiredTargets) if (store.IsManaged(target.Path) == null) throw new IOException("Connected target is not registered");
    }
    private void RequireDatabase() { if (!File.Exists(database)) throw new IOException("Missing target registry"); }
}
