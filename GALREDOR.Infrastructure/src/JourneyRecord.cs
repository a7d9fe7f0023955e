/*
 * Enumerations classifying journey events, transfer sources, kinds of work and diagnostic
 * maintenance targets; many names are aliases that share an earlier member's number, so they
 * cannot be told apart once stored.
 */
namespace GALREDOR.Infrastructure;

/// <summary>
/// Success, End, CompletionCommitted and Verified all equal Completed, so a switch cannot list any
/// two of them as separate cases.
/// </summary>
public enum JourneyKind { Recognized, Refresh = Recognized, Response = Recognized, Started, Start = Started, Synchronize = Started, Prepared, Result = Prepared, Deferred, RefreshDeferred = Deferred, Completed, Success = Completed, End = Completed, CompletionCommitted = Completed, Verified = Completed, Failed, Failure = Failed, Cancelled, Cancel = Cancelled, VerifiedRepair, RepairStarted, UploadConfirmed, ActionRequested, Waiting = ActionRequested, ActionAdmitted, AutomaticRecognized, Unknown, Progress }
public enum JourneyTransfer { VerifiedCache, VerifiedLocalReuse, ResumeAccepted, RangeRestart, DamagedCache, NetworkReceived }
public enum JourneyWork { Other, Application = Other, ApplicationUpdate, Update = ApplicationUpdate, Updates = ApplicationUpdate, Content, Rollout = Content, Transfer = Content, Synchronization = Content, Backup, Restore, BackupApply = Restore, Publisher, Discovery, Authentication, Management, Diagnostics, UserAction, UserRequest = UserAction, Queue = UserAction, DurableRead = UserAction, Repair, IntegrationCheck = Repair, Unknown }
public enum DiagnosticMaintenanceKind { DiagnosticEvents, OwnedArtifacts, StagingHistory, DownloadCache }
