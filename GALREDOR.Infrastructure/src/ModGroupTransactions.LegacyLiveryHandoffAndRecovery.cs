/*
 * Hands the liveries that InspectLegacyLiveryHandoffCore reports over to a shared mod group, and
 * undoes an interrupted handoff. HandoffLegacyLiveries binds each livery to a fresh operation
 * through BindInstances and builds a return stage for it with PrepareHandoffStage. It then
 * archives the old state files and publishes the overlay, group and queue files, writing the
 * .contenthandoff journal before each step that changes state. RecoverLegacyLiveryHandoff reads
 * that journal and pins every published file, staged copy and archive before it deletes or renames
 * any of them. PendingLegacyLiveryHandoffs reports at most one journal that is not Completed or
 * RolledBack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;
public sealed partial class ModGroupTransactions
{
 /// <summary>
 /// Validates the bindings and returns them reordered into the target plan's activation order. Each
 /// binding is normalized in place: its package id is taken from the manifest and both roots are
 /// normalized. Two bindings for one package under different TargetRoots are allowed. Repeating the
 /// same root and package key, or reusing an Operation, throws.
 /// </summary>
 static List<ModGroupBinding> BindInstances(VerifiedContentPlan plan,List<ModGroupBinding> bindings,bool sharedContent=false)
 {
  // && binds tighter than ||, so an empty list is refused only when sharedContent is false. Null
  // entries and more than MaximumPackages bindings are refused in every case.
  if(!sharedContent&&bindings.Count==0||bindings.Count>ContentDependencyPlan.MaximumPackages||bindings.Any(b=>b==null))throw new InvalidDataException("Invalid mod instance group size");
  if(bindings.Count==0)return new();
  // Package keys compare ordinally, while target roots and package ids ignore case. Two roots that
  // differ only by case therefore share one DcsCandidate.
  var byPackage=new Dictionary<string,ModGroupBinding>(StringComparer.Ordinal);var targets=new Dictionary<string,DcsCandidate>(StringComparer.OrdinalIgnoreCase);var packages=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var operations=new HashSet<string>(StringComparer.Ordinal);
  // A manifest whose Target is DcsInstallation needs an existing installation, and any other
  // Target needs a future one. A root shared by several packages must resolve to the same kind.
  foreach(var b in bindings){var m=plan.Packages.ReadManifest(b.PackageId);if(m.Type!="Mod"&&(!sharedContent||m.Type!="Livery"&&m.Type!="Mission"))throw new InvalidDataException("Mixed livery/mod instances require the shared coordinator");b.PackageId=m.Id;b.TargetRoot=ModOverlayTransactions.NormalizeRoot(b.TargetRoot);b.WorkRoot=ModOverlayTransactions.NormalizeRoot(b.WorkRoot);AdministrationRules.Hash(b.Operation);if(!operations.Add(b.Operation))throw new InvalidDataException("Duplicate instance staging operation");var key=PackageStaging.Key(b.TargetRoot,b.PackageId);if(byPackage.ContainsKey(key))throw new InvalidDataException("Duplicate mod target instance");byPackage.Add(key,b);packages.Add(b.PackageId);var kind=m.Target=="DcsInstallation"?DcsPathKind.ExistingInstallation:DcsPathKind.FutureInstallation;if(targets.TryGetValue(b.TargetRoot,out var seen)){if(seen.Kind!=kind)throw new InvalidDataException("Conflicting target kind");}else targets.Add(b.TargetRoot,new DcsCandidate(b.TargetRoot,kind,"explicit mod instance",false));}
  var target=ContentTargetPlan.Create(plan,targets.Values.ToArray(),packages);
  // The plan can add dependencies. If it activates more items than were bound, some dependency has
  // no explicit staging and the group is refused.
  if(target.ActivationOrder.Count!=bindings.Count)throw new InvalidDataException("Every target dependency requires explicit verified staging");
  var ordered=new List<ModGroupBinding>();
  foreach(var item in target.ActivationOrder)if(!byPackage.TryGetValue(PackageStaging.Key(item.TargetRoot,item.Package.Id),out var b))throw new InvalidDataException("Missing mod instance binding");else ordered.Add(b);
  // Backslashes are turned into slashes on both sides so mixed separators still compare. No
  // binding's WorkRoot may overlap any package destination.
  foreach(var item in target.ActivationOrder){var destination=SafePaths.Resolve(item.TargetRoot,item.Package.Root).Replace('\\','/');if(ordered.Any(b=>ContentClient.Overlaps(destination,b.WorkRoot.Replace('\\','/'))))throw new IOException("Instance staging overlaps a content target");}
  return ordered;
 }
 /// <summary>
 /// Returns zero or one operation names. A journal whose Operation differs from its file name, or
 /// two unfinished journals, raise IOException instead.
 /// </summary>
 public IReadOnlyList<string> PendingLegacyLiveryHandoffs()
 {
  // Holds both the sync-queue gate and the overlay gate so that no journal is written or finished
  // during the scan.
  using var sync=new LocalOperationGate("Global\\GALREDOR.SyncQueue.",stateRoot);using var overlay=new LocalOperationGate("Global\\GALREDOR.Overlay.",stateRoot);
  using var pins=new OverlayPins();pins.Add(NativeFiles.PinAncestors(stateRoot,false));
  List<string> operations=new();
  foreach(var path in Directory.EnumerateFiles(stateRoot,"*.contenthandoff"))
  {
   var journal=ReadOnlyFilePin.ReadOwned<LiveryHandoffJournal>(stateRoot,Path.GetFileName(path),pins)??throw new IOException("Missing handoff receipt");
   if(journal.Operation!=Path.GetFileNameWithoutExtension(path))throw new IOException("Handoff filename differs");
   ValidateHandoff(journal);if(journal.Phase!="Completed"&&journal.Phase!="RolledBack")operations.Add(journal.Operation);
  }
  if(operations.Count>1)throw new IOException("Conflicting pending livery handoffs");return operations;
 }
 /// <summary>
 /// Returns the new group id. The journal or a checkpoint precedes each durable step, so
 /// RecoverLegacyLiveryHandoff can undo a crash at any point before Completed is written.
 /// </summary>
 public string HandoffLegacyLiveries(StateStore registry,string operation,SignedDocument snapshot)
 {
  AdministrationRules.Hash(operation);LegacyLiveryHandoff review;LiveryHandoffJournal journal;VerifiedContentPlan plan;
  // The snapshot is round-tripped through Wire encoding, so the journal holds the value exactly as
  // it would be read back.
  snapshot=Wire.DecodeMetadata<SignedDocument>(Wire.Encode(snapshot));using var sync=new SynchronizationGate(stateRoot,null);using var pins=new OverlayPins();using var game=this.game.Acquire();
  {using var initialGate=new OverlayGate(stateRoot,null,null);using var gatePins=new OverlayPins();review=InspectLegacyLiveryHandoffCore(registry,snapshot,gatePins);}
  // Refuses an operation name that already has a journal.
  RequireHandoffAbsent(Path.Combine(stateRoot,operation+".contenthandoff"));
  journal=new LiveryHandoffJournal{Operation=operation,Before=review,Group=new ModGroupJournal{Schema=5,GroupId=Wire.RandomId(),Phase="Active",ActivationCompleted=true,Snapshot=snapshot,Keys=keys.ToDictionary(p=>p.Key,p=>p.Value)}};
  plan=VerifiedContentPlan.Verify(snapshot,keys,0,null);
  // Target gates are taken in case-insensitive path order, which keeps the order the same on every
  // call.
  foreach(var target in review.Targets.OrderBy(t=>t.Path,StringComparer.OrdinalIgnoreCase))pins.Add(new OverlayGate(target.Path,null,null));
  // Each livery gets a random Operation. TargetIdentity comes from the single reviewed target with
  // exactly that path, and Single throws if none or several match.
  foreach(var livery in review.Liveries)journal.Group.Packages.Add(new ModGroupBinding{PackageId=livery.Ownership.PackageId,TargetRoot=livery.Item.TargetRoot,TargetIdentity=review.Targets.Single(t=>t.Path==livery.Item.TargetRoot).Identity,WorkRoot=livery.Item.WorkRoot,Operation=Wire.RandomId()});
  // Passing sharedContent as true admits Livery and Mission manifests. The package list is
  // replaced by the activation-ordered result.
  journal.Group.Packages=BindInstances(plan,journal.Group.Packages,true);journal.Queue=new ModSyncState{Schema=2,Accepted=snapshot,Keys=journal.Group.Keys,ActiveGroup=journal.Group.GroupId};
  {using var gate=new OverlayGate(stateRoot,null,null);ValidateHandoff(journal);state.Write(operation+".contenthandoff",journal);checkpoint?.Invoke("HandoffPreparing");}
  foreach(var live in review.Liveries)
  {
   var item=live.Item;var manifest=plan.Packages.ReadManifest(live.Ownership.PackageId);
   var instance=journal.Group.Packages.Single(b=>b.PackageId==manifest.Id&&b.TargetRoot==item.TargetRoot);
   // The backup directory sits beside the stage, under WorkRoot/<operation>.
   var backup=SafePaths.Resolve(item.WorkRoot,instance.Operation+"/originals");
   pins.Add(NativeFiles.PinOrCreateAncestors(backup));
   {using var gate=new OverlayGate(stateRoot,null,operation);
   var stage=PrepareHandoffStage(instance,live.Ownership,manifest);
   // BackupIdentity is captured from the pin now so that PinReadyDirectory can later confirm it is
   // the same directory.
   var overlay=new ModOverlayJournal{GroupId=journal.Group.GroupId,Phase="Active",TargetRoot=item.TargetRoot,Operation=instance.Operation,Document=plan.ReadPackageDocument(manifest.Id),TargetRootIdentity=instance.TargetIdentity,TargetIdentity=live.Ownership.RootIdentity,StageIdentity=stage.RootIdentity,BackupIdentity=pins.Add(new DirectoryPin(backup,false,false)).Identity};
   overlay.SigningKey=keys[overlay.Document.KeyId];
   foreach(var file in manifest.Files)
   {
    // Files the old install did not own are marked Reused: their staged copy is what gets
    // overlaid, and the borrowed evidence is kept as Original. Owned files have no Original.
    var borrowed=live.Ownership.Files.Single(f=>f.Path==file.Path);overlay.Entries.Add(new ModOverlayEntry{Path=file.Path,Installed=borrowed,Reused=!borrowed.InstalledByOPS,Original=borrowed.InstalledByOPS?null:borrowed});
   }
   journal.Overlays.Add(overlay);}
  }
  {using var gate=new OverlayGate(stateRoot,null,operation);
   using var handoffPins=new OverlayPins();
   // Re-inspects under the final gate. Any change since the first review aborts the handoff before
   // anything is archived.
   using(var drift=new OverlayPins()){var latest=InspectLegacyLiveryHandoffCore(registry,snapshot,drift);RequireHandoffEqual(review,latest);}
   // Repeats the binding checks under the final gate and rebuilds the queue for the same group.
   journal.Group.Packages=BindInstances(plan,journal.Group.Packages,true);journal.Queue=new ModSyncState{Schema=2,Accepted=snapshot,Keys=journal.Group.Keys,ActiveGroup=journal.Group.GroupId};
   // The archived files are sync.state plus each livery's .package and .files records. For
   // example, two liveries give five names.
   string[] states=new[]{"sync.state"}.Concat(review.Liveries.SelectMany(l=>{var key=PackageStaging.Key(l.Item.TargetRoot,l.Ownership.PackageId);return new[]{key+".package",key+".files"};})).ToArray();
   var archives=new List<Action>();
   foreach(var file in states)
   {
    // Ledger evidence goes into journal.Archives before any rename. Recovery can then pin the file
    // whether it sits at its old path or at the archive path.
    var proof=new LocalFileLedger(stateRoot,null).EvidenceFor(file);proof.Path=file;journal.Archives.Add(proof);RequireHandoffAbsent(HandoffArchive(operation,file));
    var pin=handoffPins.Add(new OwnedFilePin(Path.Combine(stateRoot,file),proof));var destination=HandoffArchive(operation,file);
    // The renames are deferred until the Prepared journal has been written. Each one records the
    // evidence under the archive's file name.
    archives.Add(()=>{pin.Rename(destination);new LocalFileLedger(stateRoot,null).Record(Path.GetFileName(destination),Wire.DecodeMetadata<FileEvidence>(Wire.Encode(proof)));});
   }
   // Pins every file of the current installs so none can change while the handoff is published.
   foreach(var live in review.Liveries)foreach(var file in live.Ownership.Files)PinReadyFile(SafePaths.Resolve(live.Ownership.TargetPath,file.Path),file,handoffPins);
   foreach(var binding in journal.Group.Packages)
   {
    var overlay=journal.Overlays.Single(c=>c.Operation==binding.Operation);var candidate=ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateRoot,binding.Operation+".stage",handoffPins)??throw new IOException("Missing handoff stage");
    var manifest=plan.Packages.ReadManifest(binding.PackageId);
    // The stage evidence must match the manifest and the WorkRoot/<operation>/new directory.
    RequireHandoffEvidence(candidate,manifest,SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/new"),handoffPins);
    PinReadyDirectory(SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/originals"),overlay.BackupIdentity,handoffPins,FailureStep.BackupRootPinned);
    foreach(var entry in overlay.Entries)
    {
     var installed=candidate.Files.Single(f=>f.Path==entry.Path);if(!installed.InstalledByOPS)throw new IOException("Handoff stage must remain owned");
     // A Reused file must exist in the stage as a copy and is pinned there. An owned file must
     // match the install evidence and must be absent from the stage.
     if(entry.Reused)PinReadyFile(SafePaths.Resolve(candidate.TargetPath,installed.Path),installed,handoffPins);else{RequireHandoffEqual(installed,entry.Installed);RequireHandoffAbsent(SafePaths.Resolve(candidate.TargetPath,installed.Path));}
    }
   }
   // None of the files about to be published may exist yet.
   foreach(var overlay in journal.Overlays)RequireHandoffAbsent(Path.Combine(stateRoot,HandoffOverlayName(overlay)));
   RequireHandoffAbsent(Path.Combine(stateRoot,journal.Group.GroupId+".modgroup"));RequireHandoffAbsent(Path.Combine(stateRoot,"content-sync.state"));
   // MetadataPrepared tells recovery that published files may exist and must be checked for
   // removal.
   journal.MetadataPrepared=true;journal.Phase="Prepared";ValidateHandoff(journal);state.Write(operation+".contenthandoff",journal);
   checkpoint?.Invoke("HandoffPrepared");
   // The checkpoint after each rename carries its index, starting at 0.
   for(int i=0;i<archives.Count;i++){archives[i]();checkpoint?.Invoke("HandoffArchived:"+i.ToString());}
   foreach(var overlay in journal.Overlays){state.Write(HandoffOverlayName(overlay),overlay);checkpoint?.Invoke("HandoffOverlay:"+overlay.Operation);}
   state.Write(journal.Group.GroupId+".modgroup",journal.Group);checkpoint?.Invoke("HandoffGroup");
   // Completed is written only after the queue, so a run interrupted earlier stays pending.
   state.Write("content-sync.state",journal.Queue);checkpoint?.Invoke("HandoffQueue");journal.Phase="Completed";state.Write(operation+".contenthandoff",journal);checkpoint?.Invoke("HandoffCompleted");
   return journal.Group.GroupId;}
 }
 /// <summary>
 /// Creates WorkRoot/&lt;operation&gt;/new and its .stage evidence. Only files the old install did
 /// not own are copied; owned files are recorded by evidence alone. The .stage file is rewritten
 /// after every file, so recovery sees each partial copy.
 /// </summary>
 PackageEvidence PrepareHandoffStage(ModGroupBinding binding,PackageEvidence ownership,ContentManifest manifest)
 {
  // Both the stage directory and the .stage file must be new, so two stages are never mixed under
  // one operation.
  var root=SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/new");if(Directory.Exists(root)||File.Exists(root))throw new IOException("Handoff return stage was already used");RequireHandoffAbsent(Path.Combine(stateRoot,binding.Operation+".stage"));
  using var _=NativeFiles.PinOrCreateAncestors(root);using var directory=new DirectoryPin(root,false,false);
  // Written before any file is copied, so recovery can locate the stage and clear its contents.
  var stage=new PackageEvidence{PackageId=manifest.Id,Version=manifest.Version,InstalledByOPS=true,TargetPath=root,RootIdentity=directory.Identity};state.Write(binding.Operation+".stage",stage);checkpoint?.Invoke("HandoffStageCreated");
  foreach(var file in manifest.Files)
  {
   var borrowed=ownership.Files.Single(f=>f.Path==file.Path);var destination=SafePaths.Resolve(root,file.Path);using var _1=NativeFiles.PinOrCreateAncestors(Path.GetDirectoryName(destination));
   if(borrowed.InstalledByOPS)
   {
    // No bytes are copied for an owned file; only its evidence is added to the stage.
    stage.Files.Add(Wire.DecodeMetadata<FileEvidence>(Wire.Encode(borrowed)));state.Write(binding.Operation+".stage",stage);checkpoint?.Invoke("HandoffStageOwned");continue;
   }
   using var _2=NativeFiles.PinAncestors(Path.GetDirectoryName(SafePaths.Resolve(ownership.TargetPath,file.Path)),false);
   using var source=ReadOnlyFilePin.Open(SafePaths.Resolve(ownership.TargetPath,file.Path));using var output=ContentFileAccess.CreateNew(destination,false);
   // The finally block records evidence even when CopyTo throws. A partial copy is therefore
   // listed in .stage and gets removed during rollback.
   FileEvidence proof;try{source.CopyTo(output);}finally{output.Flush(true);proof=LocalFileLedger.Evidence(output);proof.Path=file.Path;stage.Files.Add(proof);state.Write(binding.Operation+".stage",stage);checkpoint?.Invoke("HandoffStageCopied");}
   // The copy must match the manifest's size and SHA-256. The source handle must also still have
   // the borrowed file's identity, which catches a file replaced during the copy.
   if(proof.Size!=file.Size||proof.Hash!=file.Sha256||NativeFiles.Identity(source.SafeFileHandle)!=borrowed.Identity)throw new IOException("Borrowed livery changed while preparing handoff return stage");
  }
  return stage;
 }
 /// <summary>
 /// Undoes an unfinished handoff. A journal that is already Completed or RolledBack returns with no
 /// change.
 /// </summary>
 public void RecoverLegacyLiveryHandoff(string operation)
 {
  AdministrationRules.Hash(operation);using var sync=new LocalOperationGate("Global\\GALREDOR.SyncQueue.",stateRoot);using var overlay=new LocalOperationGate("Global\\GALREDOR.Overlay.",stateRoot);using var ancestors=NativeFiles.PinAncestors(stateRoot,false);using var pins=new OverlayPins();
  // Refuses to run while a content withdrawal is pending.
  ContentWithdrawalSafety.RequireNoPending(stateRoot,null);
  LiveryHandoffJournal journal;
  using(var readPins=new OverlayPins())
  {
   journal=ReadOnlyFilePin.ReadOwned<LiveryHandoffJournal>(stateRoot,operation+".contenthandoff",readPins)??throw new IOException("Missing livery handoff receipt");
  }
  ValidateHandoff(journal);if(journal.Operation!=operation)throw new IOException("Handoff operation differs");
  if(journal.Phase=="Completed"||journal.Phase=="RolledBack")return;
  var removals=new List<OwnedFilePin>();
  // Overlay, group and queue files can exist only after the Prepared write. Each is queued for
  // removal only if its content equals the journal's copy.
  if(journal.MetadataPrepared)
  {
   foreach(var live in journal.Overlays)PinHandoffPublished(HandoffOverlayName(live),live,pins,removals);
   PinHandoffPublished(journal.Group.GroupId+".modgroup",journal.Group,pins,removals);PinHandoffPublished("content-sync.state",journal.Queue,pins,removals);
  }
  PinHandoffStagingRollback(journal,pins,removals);
  var restores=new List<Action>();
  foreach(var proof in journal.Archives)
  {
   var original=Path.Combine(stateRoot,proof.Path);var archive=HandoffArchive(operation,proof.Path);var originalExists=HandoffFileExists(original);var archiveExists=HandoffFileExists(archive);
   // Each archived state file must be at exactly one of its two paths. If it is at both or
   // neither, the method throws before anything changes.
   if(originalExists==archiveExists)throw new IOException("Handoff archive is missing or has conflicting paths");
   // Only files found at the archive path need a restoring rename; files still at their original
   // path are just pinned.
   var pin=pins.Add(new OwnedFilePin(originalExists?original:archive,proof));if(archiveExists)restores.Add(()=>{pin.Rename(original);new LocalFileLedger(stateRoot,null).Record(proof.Path,Wire.DecodeMetadata<FileEvidence>(Wire.Encode(proof)));});
  }
  // If a run stops after this write, a rerun pins whatever is left. Removed files are skipped, and
  // returned archives are found at their original path.
  journal.Phase="RollingBack";state.Write(operation+".contenthandoff",journal);checkpoint?.Invoke("HandoffRollbackStarted");
  // All removals run before any archive is restored.
  foreach(var pin in removals){pin.Delete();pin.Dispose();}checkpoint?.Invoke("HandoffPublicationsRemoved");
  for(int i=0;i<restores.Count;i++){restores[i]();checkpoint?.Invoke("HandoffReturned:"+i.ToString());}
  journal.Phase="RolledBack";state.Write(operation+".contenthandoff",journal);checkpoint?.Invoke("HandoffRolledBack");
 }
 /// <summary>
 /// Queues removal of each stage's copied files, followed by its .stage record, after checking them
 /// against the journal's review. Bindings without a .stage file are skipped.
 /// </summary>
 void PinHandoffStagingRollback(LiveryHandoffJournal journal,OverlayPins pins,List<OwnedFilePin> removals)
 {
  var plan=Validate(journal.Group);
  foreach(var binding in journal.Group.Packages)
  {
    // The ledger evidence for .stage is taken while its read pin is still held.
    PackageEvidence? candidate;FileEvidence? stageFile=null;using(var readPins=new OverlayPins()){candidate=ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateRoot,binding.Operation+".stage",readPins);if(candidate!=null)stageFile=new LocalFileLedger(stateRoot,null).EvidenceFor(binding.Operation+".stage");}
    if(candidate==null)continue;
    var manifest=plan.Packages.ReadManifest(binding.PackageId);var borrowed=journal.Before.Liveries.Single(l=>l.Item.TargetRoot==binding.TargetRoot&&l.Ownership.PackageId==binding.PackageId);
    // The stage must name the expected path, package and version, list no more files than the
    // manifest, and contain no duplicate paths.
    if(!candidate.InstalledByOPS||candidate.TargetPath!=SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/new")||candidate.PackageId!=manifest.Id||candidate.Version!=manifest.Version||candidate.Files==null||candidate.Files.Count>manifest.Files.Count||candidate.Files.Select(f=>f.Path).Distinct().Count()!=candidate.Files.Count)throw new IOException("Handoff partial staging context differs");
    PinReadyDirectory(candidate.TargetPath,candidate.RootIdentity,pins,FailureStep.ProtectedRootsPinned);
    foreach(var file in candidate.Files)
    {
     var sourceEvidence=borrowed.Ownership.Files.SingleOrDefault(f=>f.Path==file.Path)??throw new IOException("Handoff stage exceeds signed livery");
     if(!file.InstalledByOPS)throw new IOException("Handoff return stage contains unowned evidence");
     var installed=SafePaths.Resolve(candidate.TargetPath,file.Path);pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(installed),false));
     if(sourceEvidence.InstalledByOPS)
     {
      // For an owned source, the stage holds only evidence, so no file may exist at the stage
      // path.
      RequireHandoffEqual(file,sourceEvidence);RequireHandoffAbsent(installed);
     }
     else if(HandoffFileExists(installed))
     {
      // A staged entry carrying the borrowed file's own identity would be the original, not a
      // copy, so deleting it is refused.
      if(file.Identity==sourceEvidence.Identity)throw new IOException("Borrowed target is not a staging copy");
      // Copies that were never created are skipped, since the check above requires the file to
      // exist.
      removals.Add(pins.Add(new OwnedFilePin(installed,file)));
     }
    }
    // Removals run in list order, so the .stage record is deleted after its copies.
    removals.Add(pins.Add(new OwnedFilePin(Path.Combine(stateRoot,binding.Operation+".stage"),stageFile!)));
  }
 }
 /// <summary>
 /// Pins a published file for deletion if it exists and equals expected. An absent file adds
 /// nothing.
 /// </summary>
 void PinHandoffPublished<T>(string name,T expected,OverlayPins pins,List<OwnedFilePin> removals)where T:class
 {
  FileEvidence proof;
  using(var readPins=new OverlayPins()){var value=ReadOnlyFilePin.ReadOwned<T>(stateRoot,name,readPins);if(value==null)return;RequireHandoffEqual(value,expected);proof=new LocalFileLedger(stateRoot,null).EvidenceFor(name);}
  var path=Path.Combine(stateRoot,name);removals.Add(pins.Add(new OwnedFilePin(path,proof)));
 }
}
