// Repeat of LifecycleEvent/LifecycleReason, moved out of ClientLifecycleEventRecord.cs: the pair in Lifecycle.cs,
// beside LifecycleDiagnostics which records them, holds every name the launcher and the client use, so this
// client-only list stays out of the build (see GALREDOR.Infrastructure.csproj).
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Lifecycle events recorded for the client process, window, tray and activation.
/// </summary>
public enum LifecycleEvent { ProcessStarted, BindingReady, ConfigurationBegin, ConfigurationReady, WindowBegin, WindowReady, WindowLoaded, FirstContentRendered, WindowState, ShowRequested, HideRequested, TrayCreateBegin, TrayVisibleRequested, TrayRemoved, TrayFailure, ExplorerRestart, ActivationRequested, ActivationReceived, ActivationApplied, ActivationUnavailable, DuplicateInstance, AutostartObserved, CloseRequested, UpdateHandoff, ChildStarted, ChildExited, ProcessExit, Fatal, UiHeartbeat, Failure, SettingsBegin, SettingsReady, TrayShellProbe, AutostartBegin, AutostartReady, IdentityBegin, IdentityReady }
/// <summary>
/// Why a lifecycle event happened; Unknown is the default.
/// </summary>
public enum LifecycleReason { Unknown, Manual, WindowsAutostart, Update, User, WindowsSessionEnding, Setup, DeferredExit, Tray, StartupPreference, RuntimeFailure }
