using System.IO;
using GALREDOR.Protocol;
using System.Text;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Places the selected packages and their dependencies on the selected targets: one instance per
/// package and matching target, in the plan's activation order. The target kind follows the
/// manifest Target (DcsInstallation or SavedGames).
/// </summary>
public sealed class ContentTargetPlan
{
    public IReadOnlyList<PlannedContentInstance> ActivationOrder { get; }

    ContentTargetPlan(List<PlannedContentInstance> order) => ActivationOrder = Array.AsReadOnly(order.ToArray());

    public static ContentTargetPlan Create(VerifiedContentPlan plan, IEnumerable<DcsCandidate> targets, IEnumerable<string> packageIds)
    {
        // Roots are normalized and taken once per kind, whatever their spelling.
        var roots = new Dictionary<string, List<string>>(StringComparer.Ordinal) { ["DcsInstallation"] = [], ["SavedGames"] = [] };
        foreach (var target in targets)
        {
            string? kind = target.Kind == DcsPathKind.Installation ? "DcsInstallation" : target.Kind == DcsPathKind.SavedGames ? "SavedGames" : null;
            if (kind is null) continue;
            var root = ModOverlayTransactions.NormalizeRoot(target.Path);
            if (!roots[kind].Contains(root, StringComparer.OrdinalIgnoreCase)) roots[kind].Add(root);
        }
        var placed = new Dictionary<string, List<PlannedContentInstance>>(StringComparer.OrdinalIgnoreCase);
        var order = new List<PlannedContentInstance>();
        // ForActivation adds dependencies and keeps each one ahead of its dependents.
        foreach (var package in plan.Packages.ForActivation(packageIds))
        {
            // A package whose target kind is not selected has no instance.
            if (!roots.TryGetValue(package.Target, out var candidates) || candidates.Count == 0) continue;
            var instances = new List<PlannedContentInstance>();
            foreach (var root in candidates)
            {
                var dependencies = new List<string>();
                foreach (var dependency in package.Dependencies)
                {
                    if (!placed.TryGetValue(dependency, out var provided))
                        throw new InvalidDataException("Content dependency has no selected target");
                    // A dependency on the same target kind binds to the instance on this root;
                    // one on the other kind binds to all of its instances.
                    var same = provided.Where(p => p.TargetRoot.Equals(root, StringComparison.OrdinalIgnoreCase)).ToArray();
                    dependencies.AddRange((same.Length != 0 ? same : provided.ToArray()).Select(p => p.Id));
                }
                var instance = new PlannedContentInstance(package, root, TargetId(root), dependencies);
                instances.Add(instance); order.Add(instance);
            }
            placed.Add(package.Id, instances);
        }
        return new(order);
    }

    /// <summary>The target id hashes the uppercased root, so spellings of one folder share it.</summary>
    static string TargetId(string root) => Wire.Hash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()));
}
