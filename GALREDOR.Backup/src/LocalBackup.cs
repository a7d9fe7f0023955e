/*
 * Public result types for the local backup store: scope, generation info, problems, catalog and
 * recovery summaries, and a storage-full exception. BackupScope validates its parts when
 * constructed, and converts to and compares with ScopeData. LocalBackupInfo is read from a stored
 * manifest.
 */
namespace GALREDOR.Backup;

public sealed class BackupStorageFullException : IOException
{
    public bool QuotaReached { get; }
    /// <summary>
    /// QuotaReached separates hitting the backup quota from lack of free space. Both cases are an
    /// IOException to callers.
    /// </summary>
    internal BackupStorageFullException(bool quota) : base(quota
        ? "Local backup quota reached; existing generations preserved"
        : "Insufficient free space for local backup") => QuotaReached = quota;
}

public sealed class BackupScope
{
    public string Owner { get; }
    public string Device { get; }
    public string Profile { get; }
    public string Lineage { get; }
    public string Epoch { get; }
    public BackupScope(string owner, string device, string profile, string lineage, string epoch)
    {
        // The list pattern fails for null or empty text, so the owner must be 1 to 32 ASCII
        // digits.
        if (owner is not [_, ..] || owner.Length > 32 || !owner.All(char.IsAsciiDigit))
            throw new ArgumentException("Invalid backup owner");
        LocalBackupStore.RequireId(device);
        LocalBackupStore.RequireId(profile);
        LocalBackupStore.RequireId(lineage);
        LocalBackupStore.RequireId(epoch);
        Owner = owner; Device = device; Profile = profile; Lineage = lineage; Epoch = epoch;
    }
    internal ScopeData Data() => new() { Owner = Owner, Device = Device, Profile = Profile,
        Lineage = Lineage, Epoch = Epoch };
    /// <summary>
    /// All five parts compare ordinally, so a stored scope differing only in case is a different
    /// scope.
    /// </summary>
    internal bool Same(ScopeData value) => Owner == value.Owner && Device == value.Device
        && Profile == value.Profile && Lineage == value.Lineage && Epoch == value.Epoch;
}

public sealed class LocalBackupInfo
{
    public string Id { get; }
    public long Sequence { get; }
    public long CapturedUtc { get; }
    public string ContentHash { get; }
    public BackupScope Scope { get; }
    public int Files { get; }
    public long Bytes { get; }
    public bool FullRecoveryCoverage { get; }
    /// <summary>
    /// Both are constants: every generation described here reads as an unconfirmed local candidate.
    /// </summary>
    public bool ExternallyConfirmed => false;
    public string State => "LocalCandidate";
    internal LocalBackupInfo(LocalManifest record)
    {
        Id = record.Id;
        Sequence = record.Sequence;
        CapturedUtc = record.CreatedUtc;
        ContentHash = record.Definition.ContentHash;
        var d = record.Definition;
        // Rebuilding through the BackupScope constructor re-validates the stored scope, so a
        // manifest with a bad scope throws here.
        Scope = new(d.Scope.Owner, d.Scope.Device, d.Scope.Profile,
            d.Scope.Lineage, d.Scope.Epoch);
        Files = d.Parts.Count;
        // Bytes adds the recorded Size of each part in the definition, and Files counts those
        // parts.
        Bytes = d.Parts.Sum(x => x.Size);
        FullRecoveryCoverage = d.FullRecoveryCoverage;
    }
}

public sealed class LocalBackupProblem
{
    /// <summary>
    /// Id is nullable, so a problem need not name a generation.
    /// </summary>
    public string? Id { get; }
    public string Code { get; }
    internal LocalBackupProblem(string? id, string code) { Id = id; Code = code; }
}
public sealed class LocalBackupCatalog
{
    public IReadOnlyList<LocalBackupInfo> Generations { get; }
    public IReadOnlyList<LocalBackupProblem> Problems { get; }
    /// <summary>
    /// AsReadOnly wraps the given lists without copying, so later changes to those lists show
    /// through.
    /// </summary>
    internal LocalBackupCatalog(List<LocalBackupInfo> records, List<LocalBackupProblem> problems)
    { Generations = records.AsReadOnly(); Problems = problems.AsReadOnly(); }
}
public sealed class LocalBackupRecovery
{
    public IReadOnlyList<string> Completed { get; }
    public IReadOnlyList<string> AwaitingCapture { get; }
    public IReadOnlyList<LocalBackupProblem> Problems { get; }
    internal LocalBackupRecovery(List<string> completed, List<string> awaiting,
        List<LocalBackupProblem> problems)
    { Completed = completed.AsReadOnly(); AwaitingCapture = awaiting.AsReadOnly();
      Problems = problems.AsReadOnly(); }
}
