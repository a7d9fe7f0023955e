using System.IO;
using GALREDOR.Protocol;
using System.Text;

namespace GALREDOR.Infrastructure;

/// <summary>Another operation holds a local gate this one needs; the caller retries later.</summary>
public sealed class LocalOperationBusyException() : IOException("Another local operation is in progress"), IDiagnosticDeferred;

/// <summary>
/// Machine-wide named gate. The mutex name is the prefix plus a hash of the uppercased normalized
/// root (or of a directory identity), so every process working on the same place serializes.
/// Held until Dispose, on the thread that took it; a gate still held elsewhere after two seconds
/// is reported as busy.
/// </summary>
sealed class LocalOperationGate : IDisposable
{
    readonly Mutex mutex;
    bool held;

    public LocalOperationGate(string prefix, string root)
        : this(prefix + Wire.Hash(Encoding.UTF8.GetBytes(ModOverlayTransactions.NormalizeRoot(root).ToUpperInvariant()))) { }

    LocalOperationGate(string name)
    {
        mutex = new Mutex(false, name);
        // An abandoned mutex still grants ownership; the work it guarded is durable and recovered
        // by its own journals.
        try { held = mutex.WaitOne(TimeSpan.FromSeconds(2)); } catch (AbandonedMutexException) { held = true; }
        if (!held) { mutex.Dispose(); throw new LocalOperationBusyException(); }
    }

    /// <summary>Keys the gate by a pinned directory identity instead of a path spelling.</summary>
    public static LocalOperationGate ForIdentity(string prefix, string identity)
    {
        if (string.IsNullOrEmpty(identity)) throw new IOException("Missing directory identity");
        return new(prefix + Wire.Hash(Encoding.UTF8.GetBytes(identity)));
    }

    public void Dispose()
    {
        if (held) { held = false; mutex.ReleaseMutex(); }
        mutex.Dispose();
    }
}

/// <summary>
/// The queue twin of OverlayGate: the machine-wide sync-queue gate, a check that no other content
/// withdrawal is pending and, when a guard is given, the game guard. On failure everything taken
/// is released before the exception propagates.
/// </summary>
sealed class SynchronizationGate : IDisposable
{
    readonly LocalOperationGate gate;
    readonly IDisposable? game;

    public SynchronizationGate(string stateRoot, string? operation = null, IGameGuard? game = null)
    {
        gate = new("Global\\GALREDOR.SyncQueue.", stateRoot);
        try
        {
            ContentWithdrawalSafety.RequireNoPending(stateRoot, operation);
            this.game = game?.Acquire();
        }
        catch { gate.Dispose(); throw; }
    }

    public void Dispose() { game?.Dispose(); gate.Dispose(); }
}

/// <summary>Checks the "*.contentwithdraw" reservations of a state root.</summary>
internal static class ContentWithdrawalSafety
{
    static readonly string[] Phases = ["Queued", "Cancelled", "Executing", "ContentsReturned", "Finalizing", "EvidenceRetired", "Completed"];

    /// <summary>
    /// Any reservation that is neither Cancelled nor Completed blocks the caller, unless it belongs
    /// to the operation passed as allowed.
    /// </summary>
    internal static void RequireNoPending(string stateRoot, string? allowedOperation = null)
    {
        if (!Directory.Exists(stateRoot)) return;
        using var pins = new OverlayPins();
        foreach (var file in Directory.EnumerateFiles(stateRoot, "*.contentwithdraw"))
        {
            // The pinned ledger-checked read keeps a replaced reservation from hiding the
            // withdrawal.
            var record = ReadOnlyFilePin.ReadOwned<ContentWithdrawalReservation>(stateRoot, Path.GetFileName(file), pins)
                ?? throw new IOException("Missing content withdrawal reservation");
            Validate(record, Path.GetFileNameWithoutExtension(file));
            if (record.Phase is "Cancelled" or "Completed" || record.Operation == allowedOperation) continue;
            // The reservation binds the state root it was made in; a swapped root is refused.
            using (var pinned = new DirectoryPin(stateRoot, false, false))
                if (pinned.Identity != record.StateIdentity) throw new IOException("Withdrawal state root was replaced");
            throw new IOException("A confirmed content withdrawal must finish first");
        }
    }

    /// <summary>
    /// Schema 1 is a queued or cancelled reservation, schema 2 an executing one and schema 3 one
    /// bound to its finalization hash. The header must name the operation of its file.
    /// </summary>
    internal static void Validate(ContentWithdrawalReservation record, string operation)
    {
        AdministrationRules.Hash(operation);
        if (record is null || record.Operation != operation || !Phases.Contains(record.Phase) ||
            string.IsNullOrEmpty(record.StateIdentity) || record.CompletedLiveries < 0 ||
            record.Schema switch
            {
                1 => record.Phase is not ("Queued" or "Cancelled") || record.CompletedLiveries != 0 || record.FinalizationHash != "",
                2 => record.Phase is not ("Executing" or "ContentsReturned") || record.FinalizationHash != "",
                3 => record.Phase is not ("Finalizing" or "EvidenceRetired" or "Completed"),
                _ => true
            })
            throw new IOException("Invalid content withdrawal reservation");
        AdministrationRules.Hash(record.ReviewHash);
        if (record.Schema == 3) AdministrationRules.Hash(record.FinalizationHash);
    }
}
