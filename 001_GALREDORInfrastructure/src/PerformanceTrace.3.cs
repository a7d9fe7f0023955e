using System.Collections.Concurrent;

namespace GALREDOR.Infrastructure;

public enum PerformanceState{
    Idle,Checking,Downloading,Preparing,Installing,Verifying,Uploading,Publishing,
    Waiting,Complete,Error,Paused
}

public enum PerformanceChannel
{
    Content,Publisher,Update
}

/// <summary>
/// Named timing points recorded by the performance trace; Download steps split one transfer into
/// its phases.
/// </summary>
public enum PerformanceStep
{
    QueueValidation,CacheVerification,ExistingFileVerification,Download,StageFiles,
    StageSourceVerification,StageCopy,StageFileVerification,StageEvidenceWrite,
    PreparedStageVerification,PrivateStateWrite,OwnershipLedgerRead,OwnershipLedgerWrite,
    AtomicStateReplace,FileEvidenceVerification,PrivateStateRead,PrivateStateLockWait,OwnershipLockWait,
    DownloadResponseHeaders,DownloadReceive,DownloadLocalWrite,DownloadProgressCallback,DownloadFlush,
    /// <summary>
    /// Reads are counted separately at or below 16 KiB and above it.
    /// </summary>
    DownloadServerPreparation,DownloadFirstByte,DownloadReadUpTo16KiB,DownloadReadOver16KiB,
    DownloadHttp11,DownloadHttp2OrLater
}
