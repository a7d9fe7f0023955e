namespace GALREDOR.Infrastructure;

/// <summary>
/// Update step a diagnostic result belongs to.
/// </summary>
public enum UpdateDiagnosticStage { Apply, HelperProbe, HelperContentVerification = HelperProbe, ClientProbe, ClientGuardedStartup = ClientProbe, Confirm, HealthConfirmation = Confirm, Registration, WindowsRegistration = Registration, Launch, ClientLaunch = Launch, Recovery, Binding, InstallerLog = Binding, Dependencies, RuntimeContract = Dependencies, Configuration = Dependencies, ReleaseInformation, ClientStartup = ReleaseInformation, Render, LayoutRenderer = Render, HealthReceipt, BootstrapExecution = HealthReceipt, Instance, DuplicateProbe = Instance, Inspect, InvalidArguments }
/// <summary>
/// Outcomes of an update step, including receipt and identity mismatches. None is the outcome
/// not yet known, which is Started.
/// </summary>
public enum UpdateDiagnosticResult { Started, None = Started, Passed, Failed, Timeout, StartFailed, ExitFailed, ReceiptMissing, ReceiptUnreadable, ProtocolMismatch, NonceMismatch, ProcessMismatch, Interrupted, RolledBack, RecoveryFailed, RetrySuppressed }
public enum UpdatePreparationPhase { CheckingInstalled, PreparingPrevious = CheckingInstalled, CopyingUpdate, CopyingCandidate = CopyingUpdate, CheckingHelperSource, PreparingHelper = CheckingHelperSource, CopyingHelper, RepairingHelper = CopyingHelper, CheckingHelper, CheckingPrepared, VerifyingCandidate = CheckingPrepared }
