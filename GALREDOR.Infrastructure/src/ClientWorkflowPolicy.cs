/*
 * Pure predicates over a mutable bag of flags decide whether the client waits for the first update
 * check, defers work, runs maintenance or probes for updates. The state holds no logic, and the
 * policy reads it without changing it.
 */
namespace GALREDOR.Infrastructure;

public sealed class ClientWorkflowState
{
  public bool HasDevice { get; set; }
  public bool UpdateCheckCompleted { get; set; }
  public bool UpdateCheckStarted { get; set; }
  public bool UpdateChecking { get; set; }
  public bool AuthorizationFailed { get; set; }
  public bool Closing { get; set; }
  public bool UpdatePending { get; set; }
  public bool UpdatePrepared { get; set; }
  public bool UpdateOffered { get; set; }
  public bool ActiveUpdate { get; set; }
  public bool BackgroundBusy { get; set; }
  public bool UserWork { get; set; }
  public bool DurableWork { get; set; }
  public bool UpdateRequested { get; set; }
  public bool SigningOut { get; set; }
  public bool WaitingToClose { get; set; }
  public bool FinishingClose { get; set; }
  public bool Handoff { get; set; }
  public bool PreparingHandoff { get; set; }
  public bool Online { get; set; }
  public bool ServicesReady { get; set; }
  public bool Searching { get; set; }
  public bool AutomaticSearch { get; set; }
  public bool ModeSwitch { get; set; }
  public bool SignInPending { get; set; }
}

public static class ClientWorkflowPolicy
{
  /// <summary>
  /// Because &amp;&amp; binds tighter than ||, this waits when the check has neither started nor
  /// completed, or is still running, but never after an authorization failure or while closing.
  /// </summary>
  public static bool WaitForInitialUpdate(ClientWorkflowState state) =>
    state.HasDevice && (!state.UpdateCheckCompleted && !state.UpdateCheckStarted || state.UpdateChecking)
    && !state.AuthorizationFailed && !state.Closing;

  public static bool DeferPathSearch(ClientWorkflowState state) =>
    state.Closing || state.UpdatePending || state.UpdatePrepared || state.UpdateOffered;

  /// <summary>
  /// Anything that defers path search also defers storage maintenance, and an active update defers
  /// it too.
  /// </summary>
  public static bool DeferStorageMaintenance(ClientWorkflowState state) =>
    DeferPathSearch(state) || state.ActiveUpdate;

  public static bool Stopping(ClientWorkflowState state) =>
    state.Closing || state.WaitingToClose || state.PreparingHandoff || state.Handoff || state.SigningOut;

  /// <summary>
  /// A search blocks maintenance only when it is not an automatic search.
  /// </summary>
  public static bool CanRunMaintenance(ClientWorkflowState state) =>
    !Stopping(state) && !state.FinishingClose && !state.UserWork && !state.ModeSwitch && !state.SignInPending
    && (!state.Searching || state.AutomaticSearch);

  /// <summary>
  /// This overload uses the stored Online flag as the lease check.
  /// </summary>
  public static bool CanProbeUpdate(ClientWorkflowState state) => CanProbeUpdate(state, () => state.Online);

  /// <summary>
  /// BackgroundBusy must be true. The lease delegate runs last and only when every flag test has
  /// passed, because &amp;&amp; short-circuits.
  /// </summary>
  public static bool CanProbeUpdate(ClientWorkflowState state, Func<bool> onlineLease) =>
    state.BackgroundBusy && !state.UpdatePending && !state.UserWork && !state.DurableWork && !state.UpdateChecking
    && !state.UpdateRequested && !state.ActiveUpdate && !state.UpdatePrepared && !state.SigningOut
    && !state.WaitingToClose && !state.FinishingClose && !state.Handoff && !state.PreparingHandoff
    && !state.Closing && state.ServicesReady && onlineLease();
}
