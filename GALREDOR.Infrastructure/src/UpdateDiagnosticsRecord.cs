namespace GALREDOR.Infrastructure;

/// <summary>
/// Update step a diagnostic result belongs to.
/// </summary>
public enum UpdateDiagnosticStage { Apply, HelperProbe, HelperContentVerification = HelperProbe, ClientProbe, ClientGuardedStartup = ClientProbe, Confirm, HealthConfirmation = Confirm, Registration, WindowsRegistration = Registration, Launch, ClientLaunch = Launch, Recovery, Binding, InstallerLog = Binding, Dependencies, RuntimeContract = Dependencies, Configuration = Dependencies, ReleaseInformation, ClientStartup = ReleaseInformation, Render, LayoutRenderer = Render, HealthReceipt, BootstrapExecution = HealthReceipt, Instance, DuplicateProbe = Instance, Inspect, InvalidArguments }
/// <summary>
/// Outcomes of an update step, including receipt and identity mismatches. None is the outcome
/// not yet known, which is Started; the launcher's names are aliases, so Accepted is the Passed
/// that UpdateDiagnostics.Receipt returns.
/// </summary>
public enum UpdateDiagnosticResult { Started, None = Started, Passed, Accepted = Passed, Failed, Timeout, TimedOut = Timeout, StartFailed, LaunchFailed = StartFailed, ExitFailed, ReceiptMissing, ReceiptUnreadable, ReceiptVerificationFailed = ReceiptUnreadable, ProtocolMismatch, NonceMismatch, ProcessMismatch, Interrupted, RolledBack, RecoveryFailed, RetrySuppressed }
public enum UpdatePreparationPhase { CheckingInstalled, PreparingPrevious = CheckingInstalled, CopyingUpdate, CopyingCandidate = CopyingUpdate, CheckingHelperSource, PreparingHelper = CheckingHelperSource, CopyingHelper, RepairingHelper = CopyingHelper, CheckingHelper, CheckingPrepared, VerifyingCandidate = CheckingPrepared }
