/*
 * Plain mutable data holders for a storage report. One top-level SupportStorageReport carries
 * run-wide totals and flags, plus lists of per-area, per-version, per-scope and per-stage entries.
 * The classes hold no logic, so every property keeps its type default unless an initializer sets
 * it or the code that fills the report does. The lists start empty rather than null, so consumers
 * can add to or enumerate them without null checks.
 */
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
public sealed class SupportStorageReport
{
    public int Schema { get; set; } = 1;
    public string InventoryId { get; set; } = "";
    public long SnapshotUtc { get; set; }
    public bool Complete { get; set; }
    public bool Finished { get; set; }
    public double WorkMilliseconds { get; set; }
    public long VisitedEntries { get; set; }
    public long OmittedStages { get; set; }
    public int KnownRoots { get; set; }
    public int ExcludedOverlappingRoots { get; set; }
    public long UniqueLogicalBytes { get; set; }
    public long AllocatedBytes { get; set; }
    public bool AllocationComplete { get; set; }
    /// <summary>
    /// Defaults to the legacy logical-size description. Code that measures allocated space must
    /// overwrite it, or the report still claims logical sizes only.
    /// </summary>
    public string Measurement { get; set; } = "Legacy logical file sizes only";
    public long UnmeasuredFiles { get; set; }
    public long DuplicateHardlinks { get; set; }
    public long MissingInstalledFiles { get; set; }
    public long OmittedInstalledEvidence { get; set; }
    /// <summary>
    /// Stamped in Unix seconds when the object is constructed, not when any scan starts, so
    /// building the report early moves this value earlier.
    /// </summary>
    public long StartedUtc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public List<SupportStorageArea> Areas { get; set; } = new();
    public List<SupportStorageVersion> Versions { get; set; } = new();
    public List<SupportStorageScope> Scopes { get; set; } = new();
    public List<SupportStageStorage> Stages { get; set; } = new();
}
public sealed class SupportStageStorage
{
    public string Operation { get; set; } = "";
    public string ProfileId { get; set; } = "";
    /// <summary>
    /// Both recorded-state strings default to "Unknown" instead of empty, so a stage that is never
    /// filled in reads as unknown rather than blank.
    /// </summary>
    public string ProofPresence { get; set; } = "Unknown";
    public string RecordedOverlayPhase { get; set; } = "Unknown";
    public long RecordedReusedFiles { get; set; }
    public long RecordedReusedBytes { get; set; }
    public bool NewDirectory { get; set; }
    public bool OriginalsDirectory { get; set; }
    public long NewFiles { get; set; }
    public long NewBytes { get; set; }
    public long OriginalFiles { get; set; }
    public long OriginalBytes { get; set; }
}
public sealed class SupportStorageArea
{
    public string Role { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string Category { get; set; } = "";
    public bool Exists { get; set; }
    public bool Complete { get; set; }
    public long LogicalBytes { get; set; }
    public long UniqueLogicalBytes { get; set; }
    public long AllocatedBytes { get; set; }
    public long UnmeasuredFiles { get; set; }
    public long DuplicateHardlinks { get; set; }
    public long Files { get; set; }
    public long Directories { get; set; }
    public long EmptyFiles { get; set; }
    public long OldFiles { get; set; }
    public long OldBytes { get; set; }
    /// <summary>
    /// The write-time bounds are nullable, so an area with no recorded write time keeps null
    /// instead of a misleading zero.
    /// </summary>
    public long? OldestWriteUtc { get; set; }
    public long? NewestWriteUtc { get; set; }
    public long LargestFileBytes { get; set; }
    public long SkippedLinks { get; set; }
    public long Errors { get; set; }
    public long SkippedDepth { get; set; }
    public int? LastErrorHResult { get; set; }
}
