/*
 * Pairs a settings area with the backup point and the decoded document that a restore should take
 * that area from.
 */
namespace GALREDOR.Backup;

using GALREDOR.Protocol;

public sealed class BackupAreaSource {
    public DcsSettingsArea Area { get; }
    public BackupPoint Point { get; }
    public BackupDocument Document { get; }
    public BackupAreaSource(DcsSettingsArea area, BackupPoint point, BackupDocument document) {
        Area = area;
        Point = point;
        Document = document;
    }
}
