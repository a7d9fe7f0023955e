namespace GALREDOR.Infrastructure;

/// <summary>
/// Milestones of a user journey.
/// </summary>
public enum JourneyKind { Recognized, Started, Prepared, Deferred, Completed, Failed, Cancelled, VerifiedRepair, RepairStarted, UploadConfirmed, ActionRequested, ActionAdmitted, AutomaticRecognized }
/// <summary>
/// How the data of a transfer was obtained or reused.
/// </summary>
public enum JourneyTransfer { VerifiedCache, VerifiedLocalReuse, ResumeAccepted, RangeRestart, DamagedCache, NetworkReceived }
public enum JourneyWork { Other, ApplicationUpdate, Content, Backup, Restore, Publisher, Discovery, Authentication, Management, Diagnostics, UserAction, Repair }
/// <summary>
/// Categories of diagnostic data that maintenance may clean up.
/// </summary>
public enum DiagnosticMaintenanceKind { DiagnosticEvents, OwnedArtifacts, StagingHistory, DownloadCache }
