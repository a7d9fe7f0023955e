using System.IO;
namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Adds to versions every settled version change whose previous or candidate group is one of
    /// groupIds and binds the operation, so its switch record and baselines stay with that
    /// operation's evidence. Changes already listed are not added twice.
    /// </summary>
    private void AddOrphanEvidence(List<ModVersionChangeJournal> versions, string operation, HashSet<string> groupIds)
    {
        foreach (var change in state.ReadAll<ModVersionChangeJournal>(".modswitch"))
        {
            if (versions.Any(v => v.SwitchId == change.SwitchId)) continue;
            if (!new[] { change.Previous, change.Candidate }.Any(g => groupIds.Contains(g.GroupId) && g.Packages.Any(b => b.Operation == operation))) continue;
            ValidateSwitch(change);
            // An unsettled change is not evidence; it defers retirement through its own check.
            if (change.Phase is not ("Committed" or "RolledBack")) throw new IOException("Interrupted version change holds retired evidence");
            versions.Add(change);
        }
    }
}
