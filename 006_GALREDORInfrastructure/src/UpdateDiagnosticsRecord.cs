namespace GALREDOR.Infrastructure;

/// <summary>
/// Update step a diagnostic result belongs to.
/// </summary>
public enum UpdateDiagnosticStage { Apply, HelperProbe, ClientProbe, Confirm, Registration, Launch, Recovery, Binding, Dependencies, ReleaseInformation, Render, HealthReceipt, Instance }
/// <summary>
/// Outcomes of an update step, including receipt and identity mismatches.
/// </summary>
public enum UpdateDiagnosticResult { Started, Passed, Failed, Timeout, StartFailed, ExitFailed, ReceiptMissing, ReceiptUnreadable, ProtocolMismatch, NonceMismatch, ProcessMismatch, Interrupted, RolledBack, RecoveryFailed, RetrySuppressed }
public enum UpdatePreparationPhase { CheckingInstalled, CopyingUpdate, CheckingHelperSource, CopyingHelper, CheckingHelper, CheckingPrepared }
