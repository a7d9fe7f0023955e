/*
 * Decides whether a mod group change can be applied as a delta over the bindings in a schema 5
 * journal, and splits a version change journal into removed, added and retained bindings.
 * CanDeltaSelection validates the journal into the old verified plan. It tries the mission paths
 * when the signing keys are unchanged, and otherwise accepts only a Mod selection change over an
 * identical snapshot and package set. The mission checks compare plans by package ID, ignoring
 * case, and compare bindings by ordinal instance key.
 */
using GALREDOR.Protocol;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Returns true only for the cases accepted below; any other difference in schema, snapshot,
    /// manifests or selection returns false.
    /// </summary>
    internal static bool CanDeltaSelection(ModGroupJournal previous, VerifiedContentPlan desired, ContentTargetPlan targets, IReadOnlyDictionary<string, PublicKey>? currentKeys = null)
    {
        if (previous.Schema!=5) return false;
        var old=Validate(previous);
        // The target activation order becomes the candidate binding list given to both mission
        // checks.
        var selected=targets.ActivationOrder.Select(p=>new ModGroupBinding{PackageId=p.Package.Id,TargetRoot=p.TargetRoot}).ToList();
        // Keys match when the hashes of their wire encodings are equal, and with no currentKeys
        // both mission paths are skipped. An extension is tried only when the snapshot hash
        // changed.
        if (currentKeys!=null&&Wire.Hash(Wire.Encode(previous.Keys))==Wire.Hash(Wire.Encode(currentKeys))&&
            (IsMissionSetChange(previous,old,desired,selected)||
             (desired.SnapshotHash!=old.SnapshotHash&&IsMissionExtension(previous,old,desired,selected)))) return true;
        if (desired.SnapshotHash!=old.SnapshotHash) return false;
        // Compares ID and manifest hash pairs as sorted lists, so order is ignored: a:h1,b:h2 and
        // b:h2,a:h1 both sort to a:h1,b:h2 and pass.
        if (!old.Packages.ActivationOrder.Select(p=>p.Id+":"+p.ManifestHash).OrderBy(p=>p,StringComparer.Ordinal)
              .SequenceEqual(desired.Packages.ActivationOrder.Select(p=>p.Id+":"+p.ManifestHash).OrderBy(p=>p,StringComparer.Ordinal), StringComparer.Ordinal)) return false;
        var before=new HashSet<string>(previous.Packages.Select(InstanceKey),StringComparer.Ordinal);
        var beforeIds=new HashSet<string>(previous.Packages.Select(p=>p.PackageId),StringComparer.OrdinalIgnoreCase);
        var after=new HashSet<string>(targets.ActivationOrder.Select(p=>PackageStaging.Key(p.TargetRoot,p.Package.Id)),StringComparer.Ordinal);
        var afterIds=targets.ActivationOrder.Select(p=>p.Package.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When the selected package IDs equal the journal's IDs, ignoring case, this returns false
        // even if target roots differ.
        if (beforeIds.SetEquals(afterIds)) return false;
        // Every removed instance, typed from the old plan's manifest, and every added instance
        // must be a Mod.
        if (!before.SetEquals(after)&&previous.Packages.Where(b=>!after.Contains(InstanceKey(b))).All(b=>old.Packages.ReadManifest(b.PackageId).Type=="Mod")&&
            targets.ActivationOrder.Where(p=>!before.Contains(PackageStaging.Key(p.TargetRoot,p.Package.Id))).All(p=>p.Package.Type=="Mod")) return true;
        return false;
    }
    /// <summary>
    /// Identity is the staging key of target root and package ID, so one package under two roots
    /// counts as two instances.
    /// </summary>
    static string InstanceKey(ModGroupBinding b)=>PackageStaging.Key(b.TargetRoot,b.PackageId);

    static bool IsMissionSetChange(ModGroupJournal previous,VerifiedContentPlan old,VerifiedContentPlan next,IReadOnlyCollection<ModGroupBinding> selected)
    {
        // The revision may not go back, and at an equal revision the snapshot must be unchanged.
        if (previous.Schema!=5||next.Revision<old.Revision||(next.Revision==old.Revision&&next.SnapshotHash!=old.SnapshotHash)) return false;
        var before=old.Packages.ActivationOrder.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
        var after=next.Packages.ActivationOrder.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
        // Old packages may stay only with the same manifest hash, or leave only if they are
        // Missions, and new packages must be Missions.
        if (before.Any(p=>after.TryGetValue(p.Key,out var a) ? a.ManifestHash!=p.Value.ManifestHash : p.Value.Type!="Mission")||
            after.Any(p=>!before.ContainsKey(p.Key)&&p.Value.Type!="Mission")) return false;
        var oldInstances=new HashSet<string>(previous.Packages.Select(InstanceKey),StringComparer.Ordinal);
        var nextInstances=new HashSet<string>(selected.Select(InstanceKey),StringComparer.Ordinal);
        // Accepts only if some package ID or Mission instance came or went, the snapshot or
        // instance set really differs, and each removed or added instance is a Mod or Mission.
        if ((before.Keys.Any(id=>!after.ContainsKey(id))||after.Keys.Any(id=>!before.ContainsKey(id))||
             previous.Packages.Any(b=>!nextInstances.Contains(InstanceKey(b))&&before[b.PackageId].Type=="Mission")||
             selected.Any(b=>!oldInstances.Contains(InstanceKey(b))&&after[b.PackageId].Type=="Mission"))&&
            (old.SnapshotHash!=next.SnapshotHash||!oldInstances.SetEquals(nextInstances))&&
            previous.Packages.Where(b=>!nextInstances.Contains(InstanceKey(b))).All(b=>before[b.PackageId].Type is "Mod" or "Mission")&&
            selected.Where(b=>!oldInstances.Contains(InstanceKey(b))).All(b=>after[b.PackageId].Type is "Mod" or "Mission")) return true;
        return false;
    }
    static bool IsMissionExtension(ModGroupJournal previous,VerifiedContentPlan old,VerifiedContentPlan next,IReadOnlyCollection<ModGroupBinding> selected)
    {
        // An extension needs a strictly higher revision and keeps every old package with its
        // manifest hash.
        if (previous.Schema!=5||next.Revision<=old.Revision) return false;
        var before=old.Packages.ActivationOrder.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
        var after=next.Packages.ActivationOrder.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
        if (before.Any(p=>!after.TryGetValue(p.Key,out var a)||a.ManifestHash!=p.Value.ManifestHash)||
            after.Any(p=>!before.ContainsKey(p.Key)&&p.Value.Type!="Mission")) return false;
        var oldInstances=new HashSet<string>(previous.Packages.Select(InstanceKey),StringComparer.Ordinal);
        var nextInstances=new HashSet<string>(selected.Select(InstanceKey),StringComparer.Ordinal);
        // Added instances of existing packages must be Mods and those of new packages Missions;
        // removed instances must be Mods.
        return !oldInstances.SetEquals(nextInstances)&&
               previous.Packages.Where(b=>!nextInstances.Contains(InstanceKey(b))).All(b=>before[b.PackageId].Type=="Mod")&&
               selected.Where(b=>!oldInstances.Contains(InstanceKey(b))).All(b=>before.ContainsKey(b.PackageId) ? before[b.PackageId].Type=="Mod" : after[b.PackageId].Type=="Mission");
    }
    /// <summary>
    /// The three deltas match bindings by Operation equality alone, scanning the other list for
    /// each binding, and retained entries come from the candidate side.
    /// </summary>
    static List<ModGroupBinding> DeltaRemoved(ModVersionChangeJournal j)=>j.Previous.Packages.Where(b=>!j.Candidate.Packages.Any(n=>n.Operation==b.Operation)).ToList();
    static List<ModGroupBinding> DeltaAdded(ModVersionChangeJournal j)=>j.Candidate.Packages.Where(b=>!j.Previous.Packages.Any(n=>n.Operation==b.Operation)).ToList();
    static List<ModGroupBinding> DeltaRetained(ModVersionChangeJournal j)=>j.Candidate.Packages.Where(b=>j.Previous.Packages.Any(n=>n.Operation==b.Operation)).ToList();
}
