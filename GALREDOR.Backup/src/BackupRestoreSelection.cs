/*
 * Builds one restore document from per-area sources. Each source's document is validated, must
 * match its point's area and content hash, and gives only its own area's parts. The result is
 * validated and round-tripped through Wire encoding and BackupFormat decoding.
 */
namespace GALREDOR.Backup;

using GALREDOR.Protocol;

public static class BackupRestoreSelection {
    public static BackupDocument Compose(
        IEnumerable<BackupAreaSource> sources) {
        BackupAreaSource[] chosen = sources.ToArray();
        // Between one and seven sources are allowed, and no area may appear twice.
        if (chosen.Length == 0 || chosen.Length > 7 ||
            chosen.Select(s => s.Area).Distinct().Count() != chosen.Length)
            throw new InvalidDataException("Invalid area selection");
        BackupDocument result = new();
        foreach (BackupAreaSource source in chosen) {
            if (!Enum.IsDefined(source.Area) ||
                !BackupFormat.Id(source.Point.Id))
                throw new InvalidDataException("Invalid source point");
            BackupFormat.Validate(source.Document);
            // When the point names an area, it must equal both the requested area and the
            // document's area. A point with a null area skips this check.
            if (source.Point.Area is not null &&
                (source.Point.Area != source.Area ||
                    source.Document.Area != source.Point.Area))
                throw new InvalidDataException(
                    "Selected source area differs");
            // Encoding the document again must reproduce the content hash recorded on the point.
            if (Wire.Hash(Wire.Encode(source.Document)) !=
                    source.Point.ContentHash)
                throw new InvalidDataException(
                    "Source document differs from selected point");
            BackupPayload[] parts = source.Document.Parts.Where(p =>
                DcsSettingsAreas.Area(p) == source.Area).ToArray();
            // A source whose document has no part for its area is refused, not skipped.
            if (parts.Length == 0)
                throw new InvalidDataException(
                    "Selected point has no data for area");
            result.Parts.AddRange(parts);
            // Controllers are copied only from the Input source; without one, the result keeps
            // what a new document starts with.
            if (source.Area == DcsSettingsArea.Input)
                result.Controllers = source.Document.Controllers;
        }
        BackupFormat.Validate(result);
        return BackupFormat.Decode<BackupDocument>(Wire.Encode(result));
    }
}
