/*
 * Plain data classes with settable properties and non-null defaults, shaped for System.Text.Json,
 * which the attributes here reference. They hold no logic. BatchJob can nest another BatchJob
 * through DeferredDraft.
 */
using System.Collections.Generic;
using System.Text.Json;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed class PendingUpload
{
    public DraftRequest Request { get; set; } = new();
    public string Source { get; set; } = "";
    public bool SimpleImport { get; set; }
}
public sealed class BatchJob
{
    /// <summary>
    /// New instances start at Schema 1, and JSON that omits the field also keeps 1, because the
    /// initializer runs before deserialized properties are set.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string Origin { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>
    /// Phase is a free string and nothing here limits its values.
    /// </summary>
    public string Phase { get; set; } = "Editing";
    public DistributionDraftRequest Request { get; set; } = new();
    public List<SignedDocument> Baseline { get; set; } = new();
    public Dictionary<string, string> Sources { get; set; } = new();
    /// <summary>
    /// A null SupersededRequest or DeferredDraft is left out of written JSON, while Receipt has no
    /// such attribute.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public DistributionDraftRequest? SupersededRequest { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public BatchJob? DeferredDraft { get; set; }
    public DistributionReceipt? Receipt { get; set; }
    public int RetainedStagingFiles { get; set; }
}
public sealed class DistributionJob
{
    public int Schema { get; set; } = 1;
    public string Origin { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>
    /// Unlike BatchJob, this phase starts at "Approved".
    /// </summary>
    public string Phase { get; set; } = "Approved";
    public string Source { get; set; } = "";
    public DraftRequest Request { get; set; } = new();
    public Publication? Receipt { get; set; }
}
/// <summary>
/// Rollout choices changed after approval, keyed by pack; stored as distribution-batch-rollout.json.
/// </summary>
public sealed class BatchRolloutIntent
{
    public string Id { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Subject { get; set; } = "";
    public Dictionary<string, bool> Choices { get; set; } = new();
}
/// <summary>
/// A reset requested while the approved batch uploads; stored as distribution-batch-reset.json.
/// </summary>
public sealed class BatchResetIntent
{
    public string Id { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Subject { get; set; } = "";
}
