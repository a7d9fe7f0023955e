namespace GALREDOR.Backup;

/// <summary>
/// Names this product's section of the backend API, as in /api/v1/{Brand}/client/backups.
/// </summary>
public static class BackendComposition
{
    public const string Brand = "galredor";
}
