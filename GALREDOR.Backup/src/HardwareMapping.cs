/*
 * Decides, for each saved controller, whether a currently attached controller can take its place.
 * Match tries an exact instance id first, then a unique stable id, and Compatible checks stable id
 * and capability hash on that candidate. Plan runs Match for every saved controller. It then
 * demotes to ConfirmationRequired every saved controller whose chosen device was also chosen by
 * another.
 */
using System.Collections.ObjectModel;

namespace GALREDOR.Backup;

public sealed class BackupController
{
    public string InstanceId { get; }
    public string StableId { get; }
    public string CapabilityHash { get; }
    public string DisplayName { get; }
    public BackupController(string instanceId, string stableId, string capabilityHash, string displayName)
    {
        // Only the instance id is required. The other values turn null into "", which the matching
        // code treats as absent.
        InstanceId = instanceId ?? throw new ArgumentNullException(nameof(instanceId));
        StableId = stableId ?? ""; CapabilityHash = capabilityHash ?? ""; DisplayName = displayName ?? "";
    }
}
public sealed class HardwareMatch
{
    public HardwareMatchKind Kind { get; }
    public string? CurrentInstanceId { get; }
    /// <summary>
    /// CurrentInstanceId is set only when Compatible accepts a device.
    /// </summary>
    internal HardwareMatch(HardwareMatchKind kind, string? current = null)
    { Kind = kind; CurrentInstanceId = current; }
}
public static class HardwareMapping
{
    public static IReadOnlyDictionary<string, HardwareMatch> Plan(
        IEnumerable<BackupController> saved, IEnumerable<BackupController> current)
    {
        if (saved == null || current == null) throw new ArgumentNullException();
        BackupController[] source = saved.ToArray(), available = current.ToArray();
        // Null entries, blank ids, or ids equal ignoring case throw, since the ids become
        // case-insensitive dictionary keys.
        if (source.Any(x => x == null || string.IsNullOrWhiteSpace(x.InstanceId))
            || source.Select(x => x.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != source.Length)
            throw new ArgumentException("Ambiguous saved controller inventory");
        var result = source.ToDictionary(x => x.InstanceId, x => Match(x, available),
            StringComparer.OrdinalIgnoreCase);
        // ToArray finishes the grouping before result is modified; changing the dictionary during
        // enumeration would throw. If two saved controllers both match current "x", both become
        // ConfirmationRequired.
        foreach (var claimed in result.Where(x => x.Value.CurrentInstanceId != null)
            .GroupBy(x => x.Value.CurrentInstanceId!, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1).ToArray())
            foreach (var x in claimed)
                result[x.Key] = new HardwareMatch(HardwareMatchKind.ConfirmationRequired);
        return new ReadOnlyDictionary<string, HardwareMatch>(result);
    }
    public static HardwareMatch Match(BackupController saved, IEnumerable<BackupController> current)
    {
        if (saved == null || current == null) throw new ArgumentNullException();
        BackupController[] inventory = current.ToArray();
        if (inventory.Any(x => x == null)) throw new ArgumentException("Invalid controller inventory");
        // A blank or duplicated id returns ConfirmationRequired instead of throwing. With unique
        // ids, the exact lookup below finds at most one device.
        if (string.IsNullOrWhiteSpace(saved.InstanceId) || inventory.Any(x => string.IsNullOrWhiteSpace(x.InstanceId))
            || inventory.Select(x => x.InstanceId).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != inventory.Length) return new HardwareMatch(HardwareMatchKind.ConfirmationRequired);
        BackupController[] exact = inventory.Where(x => x.InstanceId.Equals(
            saved.InstanceId, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (exact.Length == 1) return Compatible(saved, exact[0], HardwareMatchKind.ExactIdentity);
        // Stable ids compare case-sensitively, and a saved controller without one never matches
        // here.
        BackupController[] stable = inventory.Where(x => saved.StableId.Length > 0
            && x.StableId == saved.StableId).ToArray();
        if (stable.Length == 1) return Compatible(saved, stable[0], HardwareMatchKind.UniqueStableIdentity);
        // Several stable matches, or any device with the same display name, need a user decision.
        // With neither, the controller is Missing.
        return stable.Length > 1 || inventory.Any(x => x.DisplayName == saved.DisplayName)
            ? new HardwareMatch(HardwareMatchKind.ConfirmationRequired)
            : new HardwareMatch(HardwareMatchKind.Missing);
    }
    static HardwareMatch Compatible(BackupController saved, BackupController current, HardwareMatchKind kind)
    {
        // A valid hash is exactly 64 lower-case hex characters, so upper-case hex fails.
        static bool Hash(string value) => value.Length == 64
            && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        // This runs first, so a malformed hash gives ConfirmationRequired even when the stable ids
        // differ.
        if (!Hash(saved.CapabilityHash) || !Hash(current.CapabilityHash))
            return new HardwareMatch(HardwareMatchKind.ConfirmationRequired);
        // Differing stable ids count only when both sides have one.
        if (saved.StableId.Length > 0 && current.StableId.Length > 0 && saved.StableId != current.StableId)
            return new HardwareMatch(HardwareMatchKind.Incompatible);
        if (saved.CapabilityHash != current.CapabilityHash)
            return new HardwareMatch(HardwareMatchKind.Incompatible);
        return new HardwareMatch(kind, current.InstanceId);
    }
}
