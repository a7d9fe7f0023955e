namespace GALREDOR.Backup;

public static class LocalBackupStore
{
    /// <summary>
    /// Scope ids are 64 lowercase hex characters, as BackupFormat.Id checks.
    /// </summary>
    public static void RequireId(string value)
    {
        if (!BackupFormat.Id(value)) throw new ArgumentException("Invalid local backup id");
    }
}
