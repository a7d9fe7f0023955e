namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Adds to versions every saved version change whose previous or candidate group is one of
    /// groupIds and binds the operation, so its switch record and baselines count as known
    /// evidence. Groups sharing the operation need the same ownership lineage explicit retirement
    /// requires. Changes already listed are not added twice.
    /// </summary>
    private void AddOrphanEvidence(List<ModVersionChangeJournal> versions, string operation, HashSet<string> groupIds)
    {
        var saved = state.ReadAll<ModVersionChangeJournal>(".modswitch").ToList();
        RequireDeltaOwnershipLineage(saved, operation, groupIds);
        foreach (var change in saved)
            if (!versions.Any(v => v.SwitchId == change.SwitchId) &&
                new[] { change.Previous, change.Candidate }.Any(g => groupIds.Contains(g.GroupId) && g.Packages.Any(b => b.Operation == operation)))
                versions.Add(change);
    }
}
