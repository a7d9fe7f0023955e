/*
 * Drains the persisted user work queue one item per loop pass until a wait condition, an empty
 * queue or a failure ends the pass. Each pass re-reads the queue and picks an item: the signed-in
 * subject's Update first, otherwise the head. A disabled pick can be replaced by an earlier
 * enabled item, and a run of leading local items can be redirected to a following Pause. The
 * chosen item must pass ownership and busy checks, then runs inside a user operation and is
 * completed through a kind-specific queue call. Shared fields carry the state: durableProcessing
 * blocks reentry, durableRetry holds a 30-second backoff, durableHandled reports success and
 * durableStatus holds the visible text.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using GALREDOR.Admin;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Microsoft.Data.Sqlite;
namespace GALREDOR.Desktop;
public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>Processes queued work item by item and refreshes the visible queue afterwards.</summary>
    private async Task ProcessDurableWork()
    {
        // No await lies between this check and setting durableProcessing, so two calls on the UI
        // thread cannot both pass; an unexpired durableRetry also blocks entry.
        if (preparedApplicationRoot != null || automaticUpdatePending
            || durableProcessing || durableDiscarding || durableAdmissions != 0
            || !CanBeginUserOperation || DateTime.UtcNow < durableRetry) return;
        durableProcessing = true;
        try
        {
            // This command is the single serialized owner of retained-work processing.
            UserWorkQueue queue = await WorkQueue();
            while (!durableDiscarding && CanBeginUserOperation)
            {
                // These checks repeat around the awaited List because an update can become pending
                // while awaiting.
                if (preparedApplicationRoot != null || automaticUpdatePending) return;
                queuedWork = await queue.List();
                if (durableDiscarding) return;
                if (preparedApplicationRoot != null || automaticUpdatePending) return;
                if (queuedWork.Length == 0)
                {
                    deferredLocalWorkId = null;
                    durableStatus = "";
                    return;
                }
                string subject = identity?.CurrentLease(DateTimeOffset.UtcNow, false)?.Subject;
                // Example: for a queue of Mod by A and Update by B, with B signed in, Update(B) is
                // chosen even though it is not first.
                UserWork work = queuedWork.FirstOrDefault(p => p.Kind == "Update" && p.Subject == subject)
                    ?? queuedWork[0];
                bool releaseOnly = false;
                if (!moduleConfiguration.AllowsWork(work.Kind))
                {
                    // Disabled content must not block other work; only items ordered
                    // before the selected one are considered.
                    UserWork alternative = queuedWork.TakeWhile(p => p != work).FirstOrDefault(p => moduleConfiguration.AllowsWork(p.Kind));
                    // The alternative can only exist when an out-of-order Update was picked; if
                    // the disabled item is the head, TakeWhile yields nothing. Example: for Mod
                    // (enabled) followed by Update (disabled), Mod runs.
                    if (alternative == null)
                    {
                        durableStatus = "Gespeicherte Aufträge warten auf die Aktivierung ihres Bereichs.";
                        return;
                    }
                    work = alternative;
                    // releaseOnly routes completion through CompleteEnabled.
                    releaseOnly = true;
                }
                // Leading local items followed by a pause of the same user are handled
                // through that pause.
                if (IsLocalWork(work))
                {
                    // With releaseOnly, disabled items are removed first so they do not break the
                    // leading local run.
                    UserWork[] active = releaseOnly
                        ? queuedWork.Where(p => moduleConfiguration.AllowsWork(p.Kind)).ToArray() : queuedWork;
                    UserWork[] locals = active.TakeWhile(IsLocalWork).ToArray();
                    // pause is null when every active item is local; the null-conditional check
                    // then leaves work unchanged.
                    UserWork pause = active.Skip(locals.Length).FirstOrDefault();
                    if (pause?.Kind == "Pause" && locals.All(p => p.Subject == pause.Subject)) work = pause;
                }
                // Only Update items may run without content management rights.
                if (work.Kind != "Update" && !CanManageContent) return;
                // Results belong to the user that requested them.
                if (work.Subject != identity?.CurrentLease(DateTimeOffset.UtcNow, false)?.Subject)
                {
                    durableStatus = "Gespeicherte Aufträge warten auf die Anmeldung ihres ursprünglichen Benutzers.";
                    return;
                }
                if (IsLocalWork(work) && (backgroundWorkBusy || identityBusy || modeSwitchBusy || authorizationCheckBusy))
                {
                    durableStatus = "Lokales Paket wartet auf den sicheren Abschluss des laufenden Vorgangs.";
                    if (deferredLocalWorkId != work.Id)
                    {
                        deferredLocalWorkId = work.Id;
                        // Do not emit a diagnostic for every retry of the same wait;
                        // each new identifier records one actual deferral.
                        DiagnosticTrace.Write(DiagnosticWorkflow.WorkQueue, DiagnosticAction.Delay,
                            level: DiagnosticLevel.Informational);
                    }
                    return;
                }
                deferredLocalWorkId = null;
                durableStatus = $"{queuedWork.Length} gespeicherte Aufträge";
                durableActiveId = work.Id;
                DiagnosticJourney.Write(JourneyWork.Queue, JourneyKind.Start, work.Id);
                using IDisposable operation = await BeginUserOperation(WorkLabel(work));
                // Conditions are rechecked because they can change while BeginUserOperation is
                // awaited; a null operation means it could not start.
                if (operation == null || !moduleConfiguration.AllowsWork(work.Kind)
                    || work.Kind != "Update" && !CanManageContent) return;
                // Pause and Refresh set this directly. For other kinds it stays false unless the
                // awaited call sets it, and an unknown Kind always leaves it false, which leads to
                // the retry path.
                durableHandled = false;
                switch (work.Kind)
                {
                    case "Official":
                        await SetOfficialActivationCore(work.Target, work.Value);
                        break;
                    case "Mod":
                        await ChangeModSelectionCore(work.Target, work.Value);
                        break;
                    case "Pause":
                        if (work.Target == "Installation")
                            contentPolicy.PauseInstallation = work.Value;
                        else contentPolicy.PauseSavedGames = work.Value;
                        SavePolicy();
                        durableHandled = true;
                        contentMaintenance?.RequestRun();
                        break;
                    case "Local": await ChangeLocalCore(work.Target, work.Value, false); break;
                    case "RemoveLocal": await ChangeLocalCore(work.Target, work.Value, true); break;
                    case "Import": await ImportLocalCore(work); break;
                    case "Clean":
                        await SwitchMode(work.Value);
                        break;
                    case "Refresh":
                        contentMaintenance?.RequestRun();
                        durableHandled = true;
                        break;
                    case "Update": await CheckApplicationUpdateCore(); break;
                }
                if (!durableHandled)
                {
                    // Operational failures keep the ordered item for retry after the delay.
                    durableStatus = "Auftrag bleibt gespeichert und wird erneut geprüft. " + Status;
                    // The entry guard compares against this time, so the same item is not
                    // attempted again for 30 seconds.
                    durableRetry = DateTime.UtcNow.AddSeconds(30);
                    return;
                }
                // Each kind owns its completion so one item cannot complete a neighboring item.
                if (work.Kind == "Update") await queue.CompleteUpdate(work.Id, work.Subject);
                else if (releaseOnly) await queue.CompleteEnabled(work.Id, work.Subject, moduleConfiguration);
                else if (work.Kind == "Pause") await queue.CompletePauseAheadOfLocal(work.Id);
                else await queue.Complete(work.Id);
                // The liveWork entry is dropped only after the queue has recorded the completion.
                liveWork.Remove(work.Id);
                DiagnosticJourney.Write(JourneyWork.Queue, JourneyKind.End, work.Id);
                durableActiveId = null;
                // Refresh immediately after completion so successful work disappears without
                // requiring a person to wait for a background timer.
                await RefreshQueuedWork(queue);
            }
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is SqliteException or Win32Exception)
        {
            // Leave transient queue or service failures visible and retryable.
            RecordFailure("queue-processing-failed", ex);
            // Queue database, Win32 and identity failures use the same 30-second backoff as an
            // unhandled item.
            durableStatus = "Gespeicherter Auftrag wartet auf einen sicheren erneuten Versuch.";
            durableRetry = DateTime.UtcNow.AddSeconds(30);
        }
        finally
        {
            // Runs on every exit, including early returns, so a later call is not blocked and the
            // visible queue is refreshed.
            durableActiveId = null;
            durableProcessing = false;
            RefreshUserQueue();
        }
    }
}
