/*
 * Activates a group of mod packages against a signed content snapshot and later restores them,
 * keeping progress in a per-group journal so an interrupted run can be finished or rolled back.
 * Activation verifies the snapshot and bindings, takes gates on the state root, each target root
 * and the game, prepares every package overlay, saves the journal, then applies the overlays and
 * marks the journal Active. Restore reads that journal back, validates it, prepares child restores
 * in reverse binding order and moves the phase through Restoring to Inactive. Validate and Bind
 * are shared checks, and ReadRevisionHistory derives the highest accepted snapshot revision from
 * every stored journal.
 */
using GALREDOR.Infrastructure;
using GALREDOR.Core;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
 private void ActivateLoggedCore(StateStore registry,string groupId,SignedDocument snapshot,IReadOnlyCollection<ModGroupBinding> bindings,bool instances,bool sharedContent)
 {
  AdministrationRules.Hash(groupId);
  // Round-trips the snapshot through its wire encoding, so the checks below see it in the form it
  // will be read back from the journal.
  snapshot=Wire.DecodeMetadata<SignedDocument>(Wire.Encode(snapshot));
  // An empty binding list is accepted only when a switch scope is present, and the list may not
  // exceed the package cap.
  if(bindings==null||bindings.Count>ContentDependencyPlan.MaximumPackages||bindings.Count==0&&switchScope==null)throw new InvalidDataException("Invalid group size");
  var decoded=Wire.DecodeMetadata<List<ModGroupBinding>>(Wire.Encode(bindings));
  using(AcquireGate(stateRoot))using(NativeFiles.PinAncestors(stateRoot))using(var held=new OverlayPins())
  {
   // Group IDs are single-use: any stored journal for this ID blocks activation, even an Inactive
   // one.
   if(state.Read<ModGroupJournal>(groupId+".modgroup") is not null)throw new IOException("Group ID was already used");
   RequireNoGroupVersionChange(state,groupId,switchScope?.SwitchId);
   var plan=VerifyIncoming(snapshot,groupId);
   var lookup=Wire.Verify<ContentSetSnapshot>(snapshot,keys).Catalog.ToDictionary(d=>Wire.Verify<ContentManifest>(d,keys).Id,StringComparer.OrdinalIgnoreCase);
   // Bind permits an empty selection only when the switch scope allows it; instance bindings go
   // through BindInstances instead.
   var verifiedBindings=instances?BindInstances(plan,decoded,sharedContent):Bind(plan,decoded,switchScope?.AllowsEmptySelection??false);
   // Roots are sorted case-insensitively so their gates are taken in the same order that Restore
   // uses.
   var roots=verifiedBindings.Select(b=>b.TargetRoot).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase);
   // Paths are compared with forward slashes; any overlay journal that is not Inactive and
   // overlaps this root blocks the group.
   foreach(var root in roots){held.Add(AcquireGate(root));RequireUnreserved(state,root,switchScope?.SwitchId);if(state.ReadAll<ModOverlayJournal>(".overlay").Any(j=>j.Phase!="Inactive"&&ContentClient.Overlaps(j.TargetRoot.Replace('\\','/'),root.Replace('\\','/'))))throw new IOException("Resolve existing active overlays before starting a group");}
   held.Add(AcquireGame());
   // The confirmed target kind must equal the signed manifest target: Installation maps to
   // "DcsInstallation", anything else to "SavedGames".
   foreach(var binding in verifiedBindings){var guarded=held.Add(new ConfirmedModTarget(registry,binding.TargetRoot));var manifest=plan.Packages.ReadManifest(binding.PackageId);string targetKind=guarded.Kind==DcsPathKind.Installation?"DcsInstallation":"SavedGames";if(manifest.Target!=targetKind)throw new IOException("Group manifest does not match confirmed target");binding.TargetIdentity=guarded.Identity;}
   // Schema records how the bindings were made: shared content is 5, instances 4, zero bindings 3
   // when the switch allows an empty selection and 2 otherwise, and any other group 1. Validate
   // later rebinds by this number and requires schemas 2 and 3 to have no packages unless the
   // schema is 5.
   var journal=new ModGroupJournal{Schema=sharedContent?5:instances?4:verifiedBindings.Count==0?switchScope?.AllowsEmptySelection??false?3:2:1,GroupId=groupId,Snapshot=snapshot,Packages=verifiedBindings,Keys=keys.ToDictionary(k=>k.Key,k=>k.Value,StringComparer.Ordinal)};
   var prepared=new List<PreparedOverlay>();
   // Progress spans all packages: with 10 and 5 files, totalFiles is 15 and the second package
   // reports 10+done of 15.
   int totalFiles=verifiedBindings.Sum(b=>plan.Packages.ReadManifest(b.PackageId).Files.Count);int offset=0;
   ReportApplication("PrepareFileChecks",0,totalFiles);
   foreach(var binding in verifiedBindings)
   {
    var manifest=plan.Packages.ReadManifest(binding.PackageId);
    var engine=Engine(binding,keys);
    int packageOffset=offset;
    prepared.Add(held.Add(engine.PrepareActivation(binding.TargetRoot,binding.Operation,lookup[binding.PackageId],manifest.Target,binding.TargetIdentity,groupId,sharedContent,(done,_)=>ReportApplication("PrepareFileChecks",packageOffset+done,totalFiles),(done,_)=>ReportApplication("InstallFileEntries",packageOffset+done,totalFiles))));
    offset+=manifest.Files.Count;
   }
   // The journal is written after every overlay is prepared and before any is applied, so a crash
   // while applying leaves a record that Recover can roll back.
   Save(journal);
   checkpoint?.Invoke("GroupPrepared");
   ReportApplication("InstallFileEntries",0,totalFiles);
   // Overlays are applied in binding order, with a checkpoint after each package.
   for(int i=0;i<prepared.Count;i++)
   {
    prepared[i].Apply();
    checkpoint?.Invoke("PackageActive:"+verifiedBindings[i].PackageId);
   }
   // Validate rejects an Active or Reactivating journal without ActivationCompleted, so both
   // fields change together in one save.
   journal.ActivationCompleted=true;
   journal.Phase="Active";
   Save(journal);
   checkpoint?.Invoke("GroupActive");
  }
 }
 /// <summary>
 /// Deactivate restores an Active group; Recover passes false and so leaves an Active group in
 /// place.
 /// </summary>
 public void Deactivate(string groupId)=>DiagnosticTrace.Run(DiagnosticWorkflow.SimulationSync,()=>Restore(groupId,true));
 public void Recover(string groupId)=>DiagnosticTrace.Run(DiagnosticWorkflow.SimulationSync,()=>Restore(groupId,false));
 private void Restore(string groupId,bool requested)
 {
  AdministrationRules.Hash(groupId);
  using(AcquireGate(stateRoot))using(NativeFiles.PinAncestors(stateRoot))using(var held=new OverlayPins())
  {
   // A missing journal means there is nothing to restore, and the call returns quietly.
   var journal=state.Read<ModGroupJournal>(groupId+".modgroup");if(journal is null)return;
   if(journal.GroupId!=groupId)throw new IOException("Group identity mismatch");
   var plan=Validate(journal);
   RequireNoGroupVersionChange(state,groupId,switchScope?.SwitchId);
   // Every distinct target is counted here, even when the phase check below returns without
   // restoring.
   RestoreTargetsChecked=0;
   foreach(var root in journal.Packages.Select(p=>p.TargetRoot).Distinct(StringComparer.OrdinalIgnoreCase)){RequireNoVersionChange(state,root,switchScope?.SwitchId);RestoreTargetsChecked++;}
   // Inactive groups need nothing; Recover only rolls back groups caught in Activating,
   // Reactivating or Restoring.
   if(journal.Phase=="Inactive"||!requested&&journal.Phase=="Active")return;
   foreach(var root in journal.Packages.Select(p=>p.TargetRoot).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase))held.Add(AcquireGate(root));
   held.Add(AcquireGame());
   var prepared=PrepareGroupRestore(journal,plan,held);
   // Restoring is saved before any child is applied, so an interruption here is picked up again by
   // Recover.
   journal.Phase="Restoring";Save(journal);checkpoint?.Invoke("GroupRestoring");
   ReportApplication("ReturnPrevious",0,prepared.Count);
   for(int i=0;i<prepared.Count;i++){prepared[i].Apply();ReportApplication("ReturnPrevious",i+1,prepared.Count);}
   // DeactivationCompleted is true only if activation had finished before the restore.
   journal.DeactivationCompleted=journal.ActivationCompleted;journal.Phase="Inactive";Save(journal);checkpoint?.Invoke("GroupInactive");
  }
 }
 /// <summary>
 /// Walks the bindings in reverse activation order, checking that each target directory still has
 /// its recorded identity and that the child overlay journal belongs to this group before preparing
 /// its restore.
 /// </summary>
 private List<PreparedOverlay> PrepareGroupRestore(ModGroupJournal journal,VerifiedContentPlan plan,OverlayPins held)
 {
  var prepared=new List<PreparedOverlay>();
  foreach(var binding in journal.Packages.AsEnumerable().Reverse())
  {
   held.Add(NativeFiles.PinAncestors(binding.TargetRoot));
   using(var target=new DirectoryPin(binding.TargetRoot))if(target.Identity!=binding.TargetIdentity)throw new IOException("Group target was replaced");
   var record=state.Read<ModOverlayJournal>(PackageStaging.Key(binding.TargetRoot,binding.PackageId)+".overlay");
   // A null record also enters this branch, since the null-conditional GroupId differs from the
   // group's ID.
   if(record?.GroupId!=journal.GroupId||record.Operation!=binding.Operation)
   {
    // A package without a matching record is skipped only if activation never finished and no
    // other active record exists; this covers packages never applied before an interruption.
    if(journal.ActivationCompleted||(record is not null&&record.Phase!="Inactive"))throw new IOException("Missing or conflicting group ownership journal");
    continue;
   }
   var verified=Wire.Verify<ContentManifest>(record.Document,journal.Keys);
   // The child's manifest must hash to the committed plan entry and use the same target identity;
   // an Active group also needs each child Active.
   if(Wire.Hash(Wire.Encode(verified))!=plan.Packages.ActivationOrder.Single(p=>p.Id==binding.PackageId).ManifestHash||record.TargetRootIdentity!=binding.TargetIdentity||(journal.Phase=="Active")&&record.Phase!="Active")throw new IOException("Group child evidence differs from committed plan");
   var preparedChild=Engine(binding,journal.Keys).PrepareRestore(binding.TargetRoot,binding.PackageId,true,journal.GroupId,binding.Operation);
   // A null result adds nothing to the restore list.
   if(preparedChild is not null)prepared.Add(held.Add(preparedChild));
  }
  return prepared;
 }
 /// <summary>
 /// The child engine's checkpoint names are prefixed with the package ID so group checkpoints stay
 /// distinct.
 /// </summary>
 private ModOverlayTransactions Engine(ModGroupBinding binding,IReadOnlyDictionary<string,PublicKey> trusted)=>new(stateRoot,binding.WorkRoot,trusted,game,p=>checkpoint?.Invoke(binding.PackageId+":"+p));
 /// <summary>
 /// Returns the bindings in the plan's activation order, with roots normalized in place, operations
 /// unique and no overlapping content or staging paths.
 /// </summary>
 private static List<ModGroupBinding> Bind(VerifiedContentPlan plan,List<ModGroupBinding> bindings,bool allowEmptySelection=false)
 {
  if(bindings.Any(p=>p is null))throw new InvalidDataException("Missing group binding");
  if(!allowEmptySelection&&bindings.Count==0&&plan.Packages.ActivationOrder.Any(p=>p.Type=="Mod"))throw new InvalidDataException("Empty mod state requires a signed catalog without mods");
  // The plan must yield exactly one activation entry per binding; a count mismatch means a package
  // or dependency is unbound.
  var metadataList=plan.Packages.ForActivation(bindings.Select(p=>p.PackageId));if(metadataList.Count!=bindings.Count)throw new InvalidDataException("Every dependency needs explicit staging and target binding");
  var map=bindings.ToDictionary(p=>p.PackageId,StringComparer.OrdinalIgnoreCase);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var ordered=new List<ModGroupBinding>();
  foreach(var item in metadataList)
  {
   if(item.Type!="Mod")throw new InvalidDataException("Mixed livery/mod groups require the shared content coordinator");
   // The binding object is rewritten in place: its ID takes the plan's casing and both roots are
   // normalized.
   var b=map[item.Id];b.PackageId=item.Id;b.TargetRoot=ModOverlayTransactions.NormalizeRoot(b.TargetRoot);b.WorkRoot=ModOverlayTransactions.NormalizeRoot(b.WorkRoot);AdministrationRules.Hash(b.Operation);
   if(!seen.Add(b.Operation))throw new InvalidDataException("Duplicate group staging operation");
   ordered.Add(b);
  }
  var metadata=metadataList.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
  // Each package's content path is its target root resolved with the manifest's root folder.
  var absolute=ordered.ToDictionary(p=>p.PackageId,p=>SafePaths.Resolve(p.TargetRoot,metadata[p.PackageId].Root).Replace('\\','/'),StringComparer.OrdinalIgnoreCase);
  for(int i=0;i<ordered.Count;i++)
  {
   var current=ordered[i];var item=metadata[current.PackageId];var a=absolute[current.PackageId];
   foreach(var other in ordered)
   {
    // Staging roots are checked against every content path, including the package's own.
    if(ContentClient.Overlaps(a,other.WorkRoot.Replace('\\','/')))throw new IOException("Group staging overlaps a content target");
    if(ReferenceEquals(current,other))continue;
    var otherMetadata=metadata[other.PackageId];var b=absolute[other.PackageId];
    if(ContentClient.Overlaps(a,b))throw new IOException("Group targets overlap");
    // Two packages of the same target kind must share one target root.
    if(item.Target==otherMetadata.Target&&!current.TargetRoot.Equals(other.TargetRoot,StringComparison.OrdinalIgnoreCase))throw new IOException("One explicit target per kind is required for a group");
   }
  }
  return ordered;
 }
 internal static VerifiedContentPlan Validate(ModGroupJournal journal)
 {
  // Rejects unknown schemas and phases, schema 2 or 3 with packages (or other schemas below 5 with
  // none), Active or Reactivating without ActivationCompleted, and Activating with it.
  if(journal.Packages is null||journal.Schema!=1&&journal.Schema!=2&&journal.Schema!=3&&journal.Schema!=4&&journal.Schema!=5||journal.Schema!=5&&(journal.Schema==2||journal.Schema==3)!=(journal.Packages.Count==0)||!new[]{"Activating","Reactivating","Active","Restoring","Inactive"}.Contains(journal.Phase)||((journal.Phase=="Active"||journal.Phase=="Reactivating")&&!journal.ActivationCompleted)||journal.Phase=="Activating"&&journal.ActivationCompleted)throw new IOException("Invalid group journal");
  AdministrationRules.Hash(journal.GroupId);
  var plan=VerifiedContentPlan.Verify(journal.Snapshot,journal.Keys);
  var decoded=Wire.DecodeMetadata<List<ModGroupBinding>>(Wire.Encode(journal.Packages));
  var verified=journal.Schema>=4?BindInstances(plan,decoded,journal.Schema==5):Bind(plan,decoded,journal.Schema==3);
  // Rebinding the stored packages must reproduce their saved order, and each package must have a
  // recorded target identity.
  if(!verified.Select(p=>PackageStaging.Key(p.TargetRoot,p.PackageId)).SequenceEqual(journal.Packages.Select(p=>PackageStaging.Key(p.TargetRoot,p.PackageId)))||journal.Packages.Any(p=>string.IsNullOrEmpty(p.TargetIdentity)))throw new IOException("Invalid group order or target evidence");
  return plan;
 }
 internal static void RequireUnreserved(ProtectedLocalState state,string root,string allowedSwitch=null)
 {
  RequireNoVersionChange(state,root,allowedSwitch);
  // Each group journal is validated first, so a malformed one blocks every target check.
  foreach(var journal in state.ReadAll<ModGroupJournal>(".modgroup"))
  {
   Validate(journal);
   if(journal.Phase!="Inactive"&&journal.Packages.Any(p=>ContentClient.Overlaps(p.TargetRoot.Replace('\\','/'),root.Replace('\\','/'))))throw new IOException("Target belongs to an active group or awaits group recovery");
  }
 }
 private VerifiedContentPlan VerifyIncoming(SignedDocument snapshot,string groupId=null)
 {
  ReadRevisionHistory(out long floor,out string hash);
  // A retained snapshot allowed by the switch scope skips the revision floor; otherwise the
  // snapshot must meet the floor and known hash.
  return switchScope?.AllowsRetainedSnapshot(groupId,snapshot)??false?VerifiedContentPlan.Verify(snapshot,keys):VerifiedContentPlan.Verify(snapshot,keys,floor,hash);
 }
 private void ReadRevisionHistory(out long floor,out string knownHash)
 {
  // The first accepted revision is taken even at zero, because knownHash starts null. Revisions 3
  // with hash A and then 5 with hash B give floor 5 and hash B, while a later 5 with hash C
  // throws.
  floor=0;knownHash=null;
  foreach(var retired in state.ReadAll<ModRetirementJournal>(".modretire"))
  {
   var accepted=ValidateRetirement(retired);
   // Retirements that ValidateRetirement rejects with null do not count toward the floor.
   if(accepted is null)continue;
   if(accepted.Revision>floor||knownHash is null){floor=accepted.Revision;knownHash=accepted.SnapshotHash;}
   else if(accepted.Revision==floor&&accepted.SnapshotHash!=knownHash)throw new IOException("Inconsistent retired content revisions");
  }
  foreach(var group in state.ReadAll<ModGroupJournal>(".modgroup"))
  {
   var accepted=Validate(group);
   if(accepted.Revision>floor||knownHash is null){floor=accepted.Revision;knownHash=accepted.SnapshotHash;}
   else if(accepted.Revision==floor&&accepted.SnapshotHash!=knownHash)throw new IOException("Inconsistent accepted content revisions");
  }
  foreach(var switchJournal in state.ReadAll<ModVersionChangeJournal>(".modswitch"))
  {
   ValidateSwitch(switchJournal);
   var accepted=Validate(switchJournal.Candidate);
   if(accepted.Revision>floor||knownHash is null){floor=accepted.Revision;knownHash=accepted.SnapshotHash;}
   else if(accepted.Revision==floor&&accepted.SnapshotHash!=knownHash)throw new IOException("Inconsistent accepted version revisions");
  }
 }
 /// <summary>
 /// Journals larger than the metadata limit are refused before writing.
 /// </summary>
 private void Save(ModGroupJournal journal){if(Wire.Encode(journal).Length>ContentCapacity.MetadataBytes)throw new IOException("Group journal exceeds recovery limit");state.Write(journal.GroupId+".modgroup",journal);}
}
