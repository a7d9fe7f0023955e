using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Exposes structured context about where and why an operation failed.
/// </summary>
public interface IFailureContext
{
    FailureContext Context { get; }
}

public enum FailureCause
{
    Unknown,OnlineProofUnavailable,MembershipUnavailable,IdentityChanged,Missing,
    AccessDenied,SharingViolation,DiskFull,Dns,Connection,Tls,Timeout,Cancelled,ProcessRunning
}

/// <summary>
/// The operation stage at which a failure happened, paired with a FailureCause.
/// </summary>
public enum FailureStep
{
    Unknown,Authorization,HttpSendAndBuffer,TargetDirectory,StageDirectory,OriginalDirectory,Handoff,UpdateWatchdog
}
