/*
 * Mutable data shapes for the local backup vault. Their defaults of "" and empty lists mean a new
 * object holds no null strings or lists. A LocalManifest carries a SnapshotDefinition, which lists
 * the parts, coverage issues and missing adapters. LocalEnvelope wraps a typed payload with
 * schema, vault id and kind.
 */
namespace GALREDOR.Backup;

/// <summary>
/// Mirrors BackupScope field for field; BackupScope.Data builds one and BackupScope.Same compares
/// against it.
/// </summary>
internal sealed class ScopeData
{
    public string Owner { get; set; } = "";
    public string Device { get; set; } = "";
    public string Profile { get; set; } = "";
    public string Lineage { get; set; } = "";
    public string Epoch { get; set; } = "";
}
internal sealed class VaultHeader
{
    /// <summary>
    /// Schema starts at 1 here and in LocalEnvelope.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string VaultId { get; set; } = "";
    public string RootIdentity { get; set; } = "";
    public string SourceIdentity { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Device { get; set; } = "";
    public string Profile { get; set; } = "";
}
internal sealed class LocalEnvelope<T> where T : class
{
    public int Schema { get; set; } = 1;
    public string VaultId { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Data is nullable, so readers must handle an envelope without a payload.
    /// </summary>
    public T? Data { get; set; }
}
internal sealed class PartData
{
    public string Path { get; set; } = "";
    public BackupCategory Category { get; set; }
    public string Adapter { get; set; } = "";
    public string Hash { get; set; } = "";
    public RestoreClass RestoreClass { get; set; }
    /// <summary>
    /// LocalBackupInfo.Bytes is the sum of this value over all parts.
    /// </summary>
    public long Size { get; set; }
}
internal sealed class CoverageData
{
    public string Code { get; set; } = "";
    /// <summary>
    /// Category is nullable, so an issue need not belong to a category.
    /// </summary>
    public BackupCategory? Category { get; set; }
    public string Path { get; set; } = "";
    public int Count { get; set; }
}
internal sealed class SnapshotDefinition
{
    public ScopeData Scope { get; set; } = new();
    public string Adapter { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public bool FullRecoveryCoverage { get; set; }
    public int InputContexts { get; set; }
    public int Commands { get; set; }
    public int Controllers { get; set; }
    public int Settings { get; set; }
    public List<PartData> Parts { get; set; } = [];
    public List<CoverageData> Issues { get; set; } = [];
    public List<BackupCategory> MissingAdapters { get; set; } = [];
}
internal sealed class LocalManifest
{
    public string Id { get; set; } = "";
    public long Sequence { get; set; }
    /// <summary>
    /// LocalBackupInfo exposes this as CapturedUtc and passes Sequence through unchanged.
    /// </summary>
    public long CreatedUtc { get; set; }
    public string DefinitionHash { get; set; } = "";
    /// <summary>
    /// LocalBackupInfo takes its content hash, scope, parts and coverage flag from this definition.
    /// </summary>
    public SnapshotDefinition Definition { get; set; } = new();
}
internal sealed class BlobData
{
    public string Hash { get; set; } = "";
    public byte[] Content { get; set; } = [];
}
internal sealed class VaultLease
{
    public string RootIdentity { get; set; } = "";
}
internal sealed class AbandonedData
{
    public string Id { get; set; } = "";
    public string DefinitionHash { get; set; } = "";
}
