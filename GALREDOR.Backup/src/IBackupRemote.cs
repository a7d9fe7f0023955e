namespace GALREDOR.Backup;

/// <summary>
/// The server side of backups as the coordinator sees it; BackupRemote talks to the backend.
/// </summary>
public interface IBackupRemote
{
    Task<BackupInventory> Inventory(CancellationToken ct);
    Task<BackupBranch> CreateBranch(BackupBranchRequest request, CancellationToken ct);
    Task<BackupPoint> Upload(BackupUploadRequest request, BackupDocument document, CancellationToken ct);
    Task<BackupDocument> Download(string point, CancellationToken ct);
    Task<BackupRestoreTicket> StartRestore(BackupRestoreRequest request, CancellationToken ct);
    Task<BackupBranch> FinishRestore(BackupRestoreTicket ticket, CancellationToken ct);
}
