using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Startup stage in which a failure occurred; stored as a number, so the client's and the
/// launcher's names for an existing stage are aliases.
/// </summary>
public enum StartupFailureStage { Launch, StartLauncher = Launch, Binding, DataLease = Binding, Configuration, Window, WindowConstruction = Window, Runtime, Unhandled = Runtime, Activation, DuplicateInstance = Activation, UpdateRecovery, Unknown }
