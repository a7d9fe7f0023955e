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
/// <summary>
/// Startup stage in which a failure occurred.
/// </summary>
public enum StartupFailureStage { Launch, Binding, Configuration, Window, Runtime, Activation, UpdateRecovery }
