using System.Collections.Concurrent;

namespace GALREDOR.Infrastructure;

/// <summary>
/// State names reach the report through ToString, so each alias follows the value it names.
/// </summary>
public enum PerformanceState{
    Idle,Checking,Starting=Checking,Downloading,Transferring=Downloading,Network=Downloading,Preparing,
    Installing,Committing=Installing,Verifying,Uploading,Publishing,
    Waiting,Complete,Completed=Complete,Done=Complete,Error,Interrupted=Error,Paused,Busy,Contended,Attention,Unknown
}

public enum PerformanceChannel
{
    Content,ApplicationState=Content,Publisher,Update,ClientWork,Synchronization,Preparation=Synchronization
}

/// <summary>
/// Named timing points recorded by the performance trace; Download steps split one transfer into
/// its phases. The report names steps by ToString; each alias stands where its value still reads
/// as the original name.
/// </summary>
public enum PerformanceStep
{
    QueueValidation,ProtectedStateRead=QueueValidation,CacheVerification,CacheRead=CacheVerification,
    CacheOpen=CacheVerification,Locked=CacheVerification,ExistingFileVerification,LocalCopy=ExistingFileVerification,
    Request=Download,Download=3,Staging=StageFiles,StageFiles=4,
    StageSourceVerification,StageCopy,FileRead=StageCopy,StageFileVerification,StageEvidenceWrite,CheckpointWrite=StageEvidenceWrite,
    PreparedStageVerification,OverlaySize=PreparedStageVerification,PrivateStateWrite,LocalState=OwnershipLedgerRead,
    OwnershipLedgerRead=11,LocalLedgerWrite=OwnershipLedgerWrite,OwnershipLedgerWrite=12,
    AtomicFileReplacement=AtomicStateReplace,AtomicStateReplace=13,FileHash=FileEvidenceVerification,
    FileEvidenceVerification=14,LocalProtection=FileEvidenceVerification,PrivateStateRead,
    PrivateStateLockWait,LatchWait=PrivateStateLockWait,OwnershipLockWait,LocalLockWait=OwnershipLockWait,
    DownloadResponseHeaders,RequestHeaders=DownloadResponseHeaders,ResponseReceive=DownloadReceive,DownloadReceive=19,
    LocalWrite=DownloadLocalWrite,DownloadLocalWrite=20,ProcessingCallback=DownloadProgressCallback,
    DownloadProgressCallback=21,DownloadFlush,Durable=DownloadFlush,
    /// <summary>
    /// Reads are counted separately at or below 16 KiB and above it.
    /// </summary>
    DownloadServerPreparation,Preparation=DownloadServerPreparation,DownloadFirstByte,FirstByte=DownloadFirstByte,
    DownloadReadUpTo16KiB,SmallRead=DownloadReadUpTo16KiB,DownloadReadOver16KiB,LargeRead=DownloadReadOver16KiB,
    DownloadHttp11,Version11=DownloadHttp11,DownloadHttp2OrLater,Version2=DownloadHttp2OrLater
}
