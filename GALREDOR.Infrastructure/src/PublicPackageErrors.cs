using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Exposes structured context about where and why an operation failed.
/// </summary>
public interface IFailureContext
{
    FailureContext Context { get; }
}

/// <summary>
/// Aliases follow the value they name (DnsResolution is Dns, Socket is Connection), so ToString
/// keeps the original name that the retry checks compare.
/// </summary>
public enum FailureCause
{
    Unknown,OnlineProofUnavailable,MembershipUnavailable,IdentityChanged,ExternalRaceDetected=IdentityChanged,Missing,
    AccessDenied,SharingViolation,DiskFull,Dns,DnsResolution=Dns,Connection,Socket=Connection,Tls,Timeout,
    StalledExternal=Timeout,Cancelled,ProcessRunning,Blocked=ProcessRunning
}

/// <summary>
/// The operation stage at which a failure happened, paired with a FailureCause. The pin steps of
/// the overlay transactions are aliases of the directory they pin.
/// </summary>
public enum FailureStep
{
    Unknown,Authorization,HttpSendAndBuffer,
    TargetDirectory,PinTarget=TargetDirectory,OverlayInstalled=TargetDirectory,InstallFile=TargetDirectory,
    ProtectedRootsPinned=TargetDirectory,DetachedContentStructure=TargetDirectory,
    StageDirectory,PinStage=StageDirectory,OverlayStaged=StageDirectory,VerifyStage=StageDirectory,WriteStage=StageDirectory,
    BeforeInstallationStamp=StageDirectory,WorkspaceOperationBinding=StageDirectory,
    OriginalDirectory,PinBackup=OriginalDirectory,OverlayBackedUp=OriginalDirectory,CreateBackup=OriginalDirectory,
    WriteOriginal=OriginalDirectory,BeforeBackupStamp=OriginalDirectory,BackupRootPinned=OriginalDirectory,
    OriginalBackupBinding=OriginalDirectory,
    Handoff,ModificationBegan=Handoff,UpdateWatchdog,Update=UpdateWatchdog,ResolveCoordination,Transfer
}
