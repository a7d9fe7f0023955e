/*
 * Defines the mutable data shapes that make up a support diagnostic archive. A SupportArchive
 * holds SupportReport sessions plus optional update and lifecycle archives. Each report nests an
 * environment snapshot, the current SupportOperation, periodic SupportSample records, failures
 * with their exceptions and frames, failure groups, requests, maintenance, storage, timings and
 * journey data. None of the types contain logic: every property has a public getter and setter and
 * a default, so a new instance already holds empty strings, empty lists, zeros or "Unknown" before
 * anything is assigned.
 */
using System.Runtime.InteropServices;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Describes the machine and process. PhysicalMemoryBytes and Elevated are nullable, so "could not
/// be determined" stays distinct from a real zero or false.
/// </summary>
public sealed class SupportEnvironment
{
    public string WindowsVersion { get; set; } = "";
    public string RuntimeVersion { get; set; } = "";
    public string Culture { get; set; } = "";
    public string UICulture { get; set; } = "";
    public bool OperatingSystem64Bit { get; set; }
    public bool Process64Bit { get; set; }
    public int LogicalProcessors { get; set; }
    /// <summary>
    /// A whole number of minutes, so fractional offsets still fit; an offset of five and a half
    /// hours ahead is stored as 330.
    /// </summary>
    public int UtcOffsetMinutes { get; set; }
    public ulong? PhysicalMemoryBytes { get; set; }
    public bool? Elevated { get; set; }
    public long StopwatchFrequency { get; set; }
    /// <summary>
    /// Both lists start as empty collections, so callers can add entries without a null check.
    /// </summary>
    public List<SupportComponent> Components { get; set; } = [];
    public List<SupportNetworkLink> NetworkLinks { get; set; } = [];
}

/// <summary>
/// Speed is a long because fast links overflow int: 10 Gbit/s is 10,000,000,000, well above
/// int.MaxValue of 2,147,483,647.
/// </summary>
public sealed class SupportNetworkLink { public string Type { get; set; } = ""; public long SpeedBitsPerSecond { get; set; } }
public sealed class SupportComponent { public string Name { get; set; } = ""; public string Version { get; set; } = ""; public string BuildId { get; set; } = ""; }
public sealed class SupportSample
{
    /// <summary>
    /// Defaults to the construction time in whole Unix seconds, so a sample that is never stamped
    /// explicitly still records when it was created; anything below one second is truncated.
    /// </summary>
    public long Utc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public double ElapsedMilliseconds { get; set; }
    public double CpuMilliseconds { get; set; }
    public long WorkingSetBytes { get; set; }
    public long PrivateBytes { get; set; }
    public long ManagedBytes { get; set; }
    public int Threads { get; set; }
    public int Handles { get; set; }
    /// <summary>
    /// The four I/O counters are nullable, so a sample with no I/O reading is not confused with one
    /// that measured zero bytes or operations.
    /// </summary>
    public ulong? ReadBytes { get; set; }
    public ulong? WrittenBytes { get; set; }
    public ulong? ReadOperations { get; set; }
    public ulong? WriteOperations { get; set; }
    public int AvailableWorkerThreads { get; set; }
    public int AvailableCompletionPortThreads { get; set; }
    public int Gen0Collections { get; set; }
    public int Gen1Collections { get; set; }
    public int Gen2Collections { get; set; }
    public bool NetworkAvailable { get; set; }
    public double DispatcherDelayMilliseconds { get; set; }
    /// <summary>
    /// Starts as a fresh SupportOperation, so each sample owns its own instance and the property is
    /// never null on a new sample.
    /// </summary>
    public SupportOperation Operation { get; set; } = new();
}

public sealed class SupportOperation
{
    public OperationTimeRecord? Timing { get; set; }
    public JourneyObservation? Journey { get; set; }
    public UpdateHealthSnapshot? UpdateHealth { get; set; }
    public AuthorizationEvidence? Authorization { get; set; }
    public bool CleanMode { get; set; }
    public bool SavedGamesPaused { get; set; }
    public bool InstallationPaused { get; set; }
    // True only while preferences store the request for the next launch;
    // the immediate mutation pause is transient and must remain visible for authorization.
    public bool RecoveryBlocked { get; set; }
    public ContentIdentityRecoveryStatus? IdentityRecovery { get; set; }
    public int OmittedRecoveryIssues { get; set; }
    public int AutomaticRecoveryFailures { get; set; }
    public bool AdministratorRequired { get; set; }
    public int RecoveredCacheFiles { get; set; }
    public int DiscardedCacheFiles { get; set; }
    public bool DurableProcessing { get; set; }
    public int QueuedOperations { get; set; }
    public int PreparedFiles { get; set; }
    public int PreparationFiles { get; set; }
    public List<ContentWorkspaceProblem> WorkspaceProblems { get; set; } = [];
    /// <summary>
    /// Null when no percentage is available, which keeps "no progress figure" distinct from 0
    /// percent.
    /// </summary>
    public double? ContentProgressPercent { get; set; }
    public int InstallationCompleted { get; set; }
    public int InstallationTotal { get; set; }
    /// <summary>
    /// The total is nullable while DownloadedBytes is not, so received bytes can keep counting
    /// while the overall size is still unknown.
    /// </summary>
    public long? DownloadTotalBytes { get; set; }
    public long DownloadedBytes { get; set; }
    public double? DownloadBytesPerSecond { get; set; }
    public long SessionNetworkReceivedBytes { get; set; }
    public int ActiveDownloadTransfers { get; set; }
    public int MaximumDownloadConcurrency { get; set; }
    public int DownloadReadBufferBytes { get; set; }
    public long UploadCompletedBytes { get; set; }
    public long UploadTotalBytes { get; set; }
    public double? UploadBytesPerSecond { get; set; }
    public int RenderTier { get; set; }
    public double DpiX { get; set; }
    public double DpiY { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    // A stable work classification. This deliberately carries no package ids, paths,
    // prompts, warnings, or authentication evidence; detailed recovery remains summarized.
    public string ActiveWork { get; set; } = "";
    /// <summary>
    /// These state strings default to the text "Unknown" rather than an empty string, and
    /// DcsPathDetection below defaults to "Idle", so an unset value still reads as a named state.
    /// </summary>
    public string ContentState { get; set; } = "Unknown";
    public string PublisherState { get; set; } = "Unknown";
    public List<SupportRecoveryIssue> RecoveryIssues { get; set; } = [];
    public int OmittedPackages { get; set; }
    public string ActivePackageId { get; set; } = "";
    public string ContentPhase { get; set; } = "";
    public string InstallationStage { get; set; } = "";
    public bool ModmanagementEnabled { get; set; }
    public bool DcsRunning { get; set; }
    public int DiscoveryDirectories { get; set; }
    public bool? DiscoveryComplete { get; set; }
    public int DiscoveryWarnings { get; set; }
    public string DcsPathDetection { get; set; } = "Idle";
    public bool DcsPathChangePending { get; set; }
    public int ActiveInstallationTargets { get; set; }
    public int ActiveSavedGamesTargets { get; set; }
    public long? LastSuccessfulSyncUtc { get; set; }
    public string DownloadByteScope { get; set; } = "";
    public List<SupportTarget> Targets { get; set; } = [];
    public List<SupportPackage> Packages { get; set; } = [];
    /// <summary>
    /// An array rather than a list, empty by default.
    /// </summary>
    public string[] QueuedKinds { get; set; } = [];
    /// <summary>
    /// Defaults to true, so a new operation counts as having a snapshot until some code sets this
    /// to false.
    /// </summary>
    public bool SnapshotAvailable { get; set; } = true;
}

/// <summary>
/// Reason defaults to "Unknown". Both error codes are nullable because an issue may carry neither
/// an HRESULT nor a native error.
/// </summary>
public sealed class SupportRecoveryIssue
{
    public string PackageId { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string Reason { get; set; } = "Unknown";
    public int? HResult { get; set; }
    public int? NativeError { get; set; }
}

public sealed class SupportPackage
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Target { get; set; } = "";
    public int Files { get; set; }
    public long Bytes { get; set; }
    public bool Disabled { get; set; }
    public bool Removed { get; set; }
}

public sealed class SupportTarget
{
    public string Role { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public bool Exists { get; set; }
    public bool ReparsePoint { get; set; }
    /// <summary>
    /// Drive type and file system default to "Unknown". Capacity values are nullable, so an
    /// unreadable volume is not shown as zero free space.
    /// </summary>
    public string DriveType { get; set; } = "Unknown";
    public string FileSystem { get; set; } = "Unknown";
    public long? AvailableBytes { get; set; }
    public long? TotalBytes { get; set; }
    public bool Available { get; set; }
    /// <summary>
    /// Unlike the other strings in this class, DcsVersion is nullable with no default, so an absent
    /// version is null rather than "".
    /// </summary>
    public string? DcsVersion { get; set; }
    // DCS's actual root-versus-Saved Games layout cannot be inferred from a path string,
    // so this records the user-controlled persisted decision without exposing that path.
    public string ProfileFolderKind { get; set; } = "Unknown";
}

/// <summary>
/// Utc defaults to the creation time in Unix seconds. Operation and UpdateHealth are optional and
/// stay null unless they are attached.
/// </summary>
public sealed class SupportFailure
{
    public string OriginId { get; set; } = "";
    public long Utc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public string ContentState { get; set; } = "Unknown";
    public string PublisherState { get; set; } = "Unknown";
    public string Workflow { get; set; } = "";
    public string OperationId { get; set; } = "";
    public double ElapsedMilliseconds { get; set; }
    public List<SupportException> Exceptions { get; set; } = [];
    public SupportFaultOperation? Operation { get; set; }
    // The current workflow is deliberately not retroactively relabeled; this records
    // only that a later workflow for the same exact content target succeeded.
    public long? LaterWorkflowSuccessUtc { get; set; }
    public string LaterWorkflowOperationId { get; set; } = "";
    public UpdateHealthSnapshot? UpdateHealth { get; set; }
    public bool Deferred { get; set; }
}

public sealed class SupportFaultOperation
{
    public string Phase { get; set; } = "";
    public string PackageId { get; set; } = "";
    /// <summary>
    /// Has no default, so this stays 0 unless it is set, unlike SupportFailure.Utc, which is
    /// stamped on construction.
    /// </summary>
    public long ObservedUtc { get; set; }
    public int PreparedFiles { get; set; }
    public int PreparationFiles { get; set; }
    public int QueuedOperations { get; set; }
    public string InstallationStage { get; set; } = "";
    public int RecoveryFailures { get; set; }
    public bool AdministratorRequired { get; set; }
}

/// <summary>
/// Count is a long, and FirstUtc and LastUtc start at 0, so a group that is created but never
/// filled reports no occurrences and epoch bounds.
/// </summary>
public sealed class SupportFailureGroup
{
    public string Key { get; set; } = "";
    public string Workflow { get; set; } = "";
    public string Reason { get; set; } = "";
    public long Count { get; set; }
    public long FirstUtc { get; set; }
    public long LastUtc { get; set; }
}

/// <summary>
/// HResult is a plain int that is always present, while HttpStatus and NativeError are nullable.
/// Reason defaults to "Unclassified", unlike the "Unknown" default in SupportRecoveryIssue.
/// </summary>
public sealed class SupportException
{
    public string Type { get; set; } = "";
    public int HResult { get; set; }
    public int? HttpStatus { get; set; }
    public int? NativeError { get; set; }
    public string Reason { get; set; } = "Unclassified";
    public GALREDOR.Protocol.RemoteFailureEvidence? Remote { get; set; }
    public GALREDOR.Protocol.LocalFailureEvidence? LocalEvidence { get; set; }
    public FailureContext? Context { get; set; }
    public List<SupportFrame> Frames { get; set; } = [];
}

/// <summary>
/// Identifies a frame by symbol, IL offset and build id rather than by source file and line.
/// </summary>
public sealed class SupportFrame
{
    public string Symbol { get; set; } = "";
    public int IlOffset { get; set; }
    public string BuildId { get; set; } = "";
}

public sealed class SupportReport
{
    /// <summary>
    /// Defaults to 1. SupportArchive keeps its own Schema, which is set independently of this one.
    /// </summary>
    public int Schema { get; set; } = 1;
    // A report session is constructed with lifecycle-file creation. The generated
    // value is only a fallback and is not the storage session identity.
    public string Session { get; set; } = Guid.NewGuid().ToString("N");
    public string OPSVersion { get; set; } = "";
    public long StartedUtc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Unlike StartedUtc, this has no construction-time default and stays 0 until it is assigned.
    /// </summary>
    public long SnapshotUtc { get; set; }
    public long Sequence { get; set; }
    public bool ClosedNormally { get; set; }
    public SupportEnvironment Environment { get; set; } = new();
    public SupportOperation Current { get; set; } = new();
    public PerformanceReport? Performance { get; set; }
    public List<SupportSample> Samples { get; set; } = [];
    /// <summary>
    /// Each Omitted counter is a long stored separately from its list. Nothing in these types keeps
    /// a counter consistent with the length of the list beside it.
    /// </summary>
    public long OmittedSamples { get; set; }
    public List<SupportFailure> Failures { get; set; } = [];
    public long TotalFailures { get; set; }
    public long OmittedFailures { get; set; }
    public List<SupportFailureGroup> FailureGroups { get; set; } = [];
    public long OmittedFailureGroupEvents { get; set; }
    public List<DiagnosticRequest> Requests { get; set; } = [];
    public List<DiagnosticRequest> FailedRequests { get; set; } = [];
    public long OmittedRequests { get; set; }
    public long OmittedFailedRequests { get; set; }
    public List<SupportMaintenance> Maintenance { get; set; } = [];
    public SupportStorageReport? Storage { get; set; }
    /// <summary>
    /// Both storage reports are nullable, so a report can carry the current one, the previous one,
    /// neither or both.
    /// </summary>
    public SupportStorageReport? PreviousStorage { get; set; }
    public long LastStorageFinishedUtc { get; set; }
    public long OmittedMaintenance { get; set; }
    // Finished operation timings become globally ordered only after upload-time
    // serialization, so active and terminal support queries both draw from this set.
    public List<OperationTimeRecord> Timings { get; set; } = [];
    public long OmittedTimings { get; set; }
    public List<JourneyEvent> JourneyEvents { get; set; } = [];
    public long OmittedJourneyEvents { get; set; }
    public List<JourneyTransferTotal> JourneyTransfers { get; set; } = [];
    public JourneySummary? JourneySummary { get; set; }
}

/// <summary>
/// Groups several session reports with optional update-diagnostic and lifecycle data. Its Schema
/// defaults to 1 independently of the Schema on each report.
/// </summary>
public sealed class SupportArchive
{
    public int Schema { get; set; } = 1;
    public List<SupportReport> Sessions { get; set; } = [];
    public UpdateDiagnosticArchive? UpdateDiagnostics { get; set; }
    public LifecycleArchive? Lifecycle { get; set; }
}
