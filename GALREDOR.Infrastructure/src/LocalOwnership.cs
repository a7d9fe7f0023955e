/*
 * Holds a root identity, a ledger identity and file evidence records.
 */
namespace GALREDOR.Infrastructure;
public sealed class LocalOwnership
{
    public string RootIdentity { get; set; } = "";
    public string LedgerIdentity { get; set; } = "";
    public List<FileEvidence> Files { get; set; } = [];
}
