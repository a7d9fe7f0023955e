/*
 * Validates and builds the retirement journals that delete staging directories, files and state
 * records left by completed withdrawals, and runs staging compaction. ValidateRetirement checks
 * every stored or saved journal and, when a signed snapshot is present, returns its verified
 * content plan. SelectRetirement narrows the group, withdrawal, version and overlay journals to
 * the chosen withdrawals. ProtectRetainedRetirement then records which paths and state files must
 * survive. CompactCompletedStaging derives a stable journal identity, defers while synchronization
 * or recovery is pending, and otherwise pins and applies the journal.
 */
using System.Security.Cryptography; using System.Text; using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
public sealed partial class ModGroupTransactions
{
  /// <summary>
  /// Schema 3 allows any number of standalone operations; for older schemas, schema 2 requires at
  /// least one and schema 1 requires none. The encoded journal must also fit within the metadata
  /// capacity.
  /// </summary>
  static VerifiedContentPlan? ValidateRetirement(ModRetirementJournal journal){ AdministrationRules.Hash(journal.Operation); if((journal.Schema is not(1 or 2 or 3))||!new[]{"Prepared","Cleaning","Completed"}.Contains(journal.Phase)||String.IsNullOrEmpty(journal.StateIdentity)||journal.Groups is null||journal.Switches is null||journal.StandaloneOperations is null||!(journal.Schema==3||(journal.Schema==2)==(journal.StandaloneOperations.Count!=0))||journal.Targets is null||journal.Directories is null||journal.Files is null||journal.Records is null||Wire.Encode(journal).Length>ContentCapacity.MetadataBytes) throw new IOException("Invalid retirement record");
   // ValidateRetirementSelection runs first because it null-checks RetainedRecords and
   // ProtectedPaths, which the Completed check on the next line reads.
   ValidateRetirementSelection(journal); foreach(var id in journal.Groups.Concat(journal.Switches).Concat(journal.StandaloneOperations)) AdministrationRules.Hash(id); if(journal.StandaloneOperations.Distinct().Count()!=journal.StandaloneOperations.Count||journal.Groups.Distinct().Count()!=journal.Groups.Count||journal.Switches.Distinct().Count()!=journal.Switches.Count) throw new IOException("Duplicate retired identity");
   // A Completed journal is kept only as a historical seal, so it must carry no remaining deletion
   // or protection work.
   if(journal.Phase=="Completed"&&journal.Targets.Count+journal.Directories.Count+journal.Files.Count+journal.Records.Count+journal.RetainedRecords.Count+journal.ProtectedPaths.Count!=0) throw new IOException("Completed retirement retains deletion instructions");
   // A path counts as canonical only if GetFullPath leaves it unchanged, so relative paths and
   // ".." segments are rejected.
   foreach(string path in journal.Targets.Concat(journal.Directories.Select(d=>d.Path))) if(!Path.IsPathRooted(path)||Path.GetFullPath(path)!=path) throw new IOException("Invalid retirement directory path");
   // Each directory must end in "new" when it is staging and "originals" otherwise, and its parent
   // folder name must pass the same hash check as operation ids. Directories are compared
   // case-insensitively, so two paths differing only in case count as duplicates.
   foreach(var d in journal.Directories){ if(String.IsNullOrEmpty(d.Identity)||Path.GetFileName(d.Path)!=(d.Staging?"new":"originals"))throw new IOException("Invalid retirement directory binding"); AdministrationRules.Hash(Path.GetFileName(Path.GetDirectoryName(d.Path))??throw new IOException("Missing retirement operation directory")); } if(journal.Directories.Select(d=>d.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=journal.Directories.Count) throw new IOException("Duplicate retirement directory"); foreach(var f in journal.Files.Concat(journal.Records)){AdministrationRules.Hash(f.Hash); if(!f.InstalledByOPS||String.IsNullOrEmpty(f.Identity)||f.Size<0||!Path.IsPathRooted(f.Path)||Path.GetFullPath(f.Path)!=f.Path)throw new IOException("Invalid retirement file evidence");}
   // Each file to delete must lie strictly inside a staging directory; the separator suffix stops
   // "…\new2\x" from matching "…\new".
   if(journal.Files.Select(f=>f.Path).Concat(journal.Records.Select(f=>f.Path)).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=journal.Files.Count+journal.Records.Count||journal.Files.Any(f=>!journal.Directories.Any(d=>d.Staging&&f.Path.StartsWith(d.Path+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))))throw new IOException("Retirement file exceeds staging scope");
   // Without a snapshot, the journal may only carry withdrawal records (".modwithdraw") unless it
   // retires standalone operations, and it then has no plan to return.
   if(journal.Snapshot is null){if(journal.Groups.Count+journal.Switches.Count!=0||journal.Keys.Count!=0||(journal.StandaloneOperations.Count==0&&(journal.Targets.Count+journal.Directories.Count+journal.Files.Count!=0||journal.Records.Any(f=>Path.GetExtension(f.Path)!=".modwithdraw"))))throw new IOException("Grouped content requires signed revision history");return null;}
   return VerifiedContentPlan.Verify(journal.Snapshot,journal.Keys,0);
  }
  /// <summary>
  /// Validation runs before the write, so an invalid journal is never persisted.
  /// </summary>
  void SaveRetirement(ModRetirementJournal journal){ ValidateRetirement(journal); state.Write(journal.Operation+".modretire",journal); }
  /// <summary>
  /// Any retirement other than `allowed` that is not Completed blocks the caller. A Completed one
  /// still blocks when `identity` appears among its retired groups, switches or standalone
  /// operations, so retired ids are never reused.
  /// </summary>
  internal static void RequireNoRetirement(ProtectedLocalState state,string? allowed=null,string? identity=null){ foreach(var journal in state.ReadAll<ModRetirementJournal>(".modretire")){ ValidateRetirement(journal); if(journal.Operation!=allowed&&(journal.Phase!="Completed"||(identity is not null&&(journal.Groups.Contains(identity)||journal.Switches.Contains(identity)||journal.StandaloneOperations.Contains(identity))))) throw new IOException("Retirement requires recovery or seals this historical identity"); } }
  /// <summary>
  /// Taking MaximumPackages+1 items detects an oversized selection without enumerating the whole
  /// input. The result is ordinally sorted, which lets ValidateRetirementSelection compare a stored
  /// list against this canonical form.
  /// </summary>
  static List<string> RetirementSelection(IEnumerable<string>? selected){ if(selected is null) throw new IOException("Missing retirement selection"); var ids=selected.Take(ContentDependencyPlan.MaximumPackages+1).ToList(); if(ids.Count==0||ids.Count>ContentDependencyPlan.MaximumPackages||ids.Distinct().Count()!=ids.Count) throw new IOException("Invalid retirement selection"); foreach(string id in ids) AdministrationRules.Hash(id); return ids.OrderBy(id=>id,StringComparer.Ordinal).ToList(); }
  static void SelectRetirement(List<string> selected,ref List<ModGroupJournal> groups,ref List<ModWithdrawalJournal> withdrawals,ref List<ModVersionChangeJournal> versions,ref List<ModOverlayJournal> overlays){
   // Every journal is validated before any filtering, so an invalid unselected journal still
   // aborts the selection.
   foreach(var group in groups) Validate(group); foreach(var withdrawal in withdrawals) ValidateWithdrawal(withdrawal); foreach(var version in versions) ValidateSwitch(version); foreach(var overlay in overlays) ModOverlayTransactions.JournalManifest(overlay);
   foreach(string id in selected) if(withdrawals.Count(w=>w.Operation==id)!=1) throw new IOException("Selected withdrawal is missing or duplicated");
   withdrawals=withdrawals.Where(w=>selected.Contains(w.Operation)).ToList(); var groupIds=withdrawals.SelectMany(w=>w.Plan.Groups).Select(g=>g.GroupId).ToList(); var singles=withdrawals.SelectMany(w=>w.Plan.Standalone).Select(s=>s.Overlay.Operation).ToList();
   // Only version switches that touch a selected group on either side are kept.
   versions=versions.Where(v=>groupIds.Contains(v.Previous.GroupId)||groupIds.Contains(v.Candidate.GroupId)).ToList();
   // An unselected group on a kept switch is tolerated only on the Candidate side of a RolledBack
   // switch with no live group journal; retiring the rest would leave history dangling. Example: a
   // switch whose Candidate is unselected and whose Phase is RolledBack passes, but the same
   // switch in any other phase throws.
   foreach(var version in versions) foreach(var group in new[]{version.Previous,version.Candidate}) if(!groupIds.Contains(group.GroupId)&&(groups.Any(actual=>actual.GroupId==group.GroupId)||group.GroupId==version.Previous.GroupId||version.Phase!="RolledBack")) throw new IOException("Connected version history requires all of its completed withdrawals");
   // Overlays with an empty GroupId belong to standalone withdrawals and match by operation; the
   // rest match by group.
   groups=groups.Where(g=>groupIds.Contains(g.GroupId)).ToList(); overlays=overlays.Where(o=>o.GroupId==""?singles.Contains(o.Operation):groupIds.Contains(o.GroupId)).ToList();
  }
  void ProtectRetainedRetirement(ModRetirementJournal journal,HashSet<string> removed,RetirementInventory inventory){
   // The retired operations are the names of the folders that hold the staging "new" directories.
   var retiredOperations=journal.Directories.Where(d=>d.Staging).Select(d=>Path.GetFileName(Path.GetDirectoryName(d.Path)!)).ToList(); var protectedPaths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   // Bind fails if retained content points at a staging operation being deleted; otherwise it
   // protects that binding's target root and operation work directory.
   void Bind(ModGroupBinding b){if(retiredOperations.Contains(b.Operation))throw new IOException("Staging operation is still referenced by retained content");protectedPaths.Add(b.TargetRoot);protectedPaths.Add(SafePaths.Resolve(b.WorkRoot,b.Operation));}
   foreach(var group in inventory.Groups.Where(g=>!journal.Groups.Contains(g.GroupId)))foreach(var binding in group.Packages)Bind(binding);
   foreach(var version in inventory.Versions.Where(v=>!journal.Switches.Contains(v.SwitchId)))foreach(var group in new[]{version.Previous,version.Candidate})foreach(var binding in group.Packages)Bind(binding);
   // A retained withdrawal that still names a selected group makes the retirement inconsistent, so
   // it aborts rather than protecting the group.
   foreach(var withdrawal in inventory.Withdrawals.Where(w=>!journal.WithdrawalOperations.Contains(w.Operation))){foreach(var group in withdrawal.Plan.Groups){if(journal.Groups.Contains(group.GroupId))throw new IOException("Another withdrawal still refers to selected group");foreach(var binding in group.Packages)Bind(binding);}foreach(var standalone in withdrawal.Plan.Standalone)Bind(new ModGroupBinding{Operation=standalone.Overlay.Operation,TargetRoot=standalone.Overlay.TargetRoot,WorkRoot=standalone.WorkRoot});}
   // An overlay survives unless its state file name (package key plus ".overlay") is in `removed`.
   foreach(var overlay in inventory.Overlays.Where(o=>!removed.Contains(PackageStaging.Key(o.TargetRoot,ModOverlayTransactions.JournalManifest(o).Id)+".overlay"))){if(retiredOperations.Contains(overlay.Operation))throw new IOException("Retained overlay still needs selected staging");protectedPaths.Add(overlay.TargetRoot);}
   foreach(string extension in new[]{".stage",".package",".overlay",".modgroup",".modswitch",".modbaseline",".modwithdraw",".modretire"}) foreach(string path in Directory.EnumerateFiles(stateRoot,"*"+extension)){ string name=Path.GetFileName(path); if(!removed.Contains(name)){
    // A ".stage" record must target "<operation>\new", and the operation folder name must equal
    // the record's file name without extension; the whole operation folder is then protected. A
    // ".package" record protects only its target path.
    if(extension is ".stage" or ".package"){var package=state.Read<PackageEvidence>(name)??throw new IOException("Missing retained package evidence");if(!Path.IsPathRooted(package.TargetPath)||Path.GetFullPath(package.TargetPath)!=package.TargetPath)throw new IOException("Invalid retained package path");if(extension==".stage"){string operation=Path.GetDirectoryName(package.TargetPath)!;if(Path.GetFileName(package.TargetPath)!="new"||Path.GetFileName(operation)!=Path.GetFileNameWithoutExtension(name))throw new IOException("Retained stage path differs from its operation");protectedPaths.Add(operation);}else protectedPaths.Add(package.TargetPath);}
    if(extension==".modbaseline"){var baseline=state.Read<ModOverlayJournal>(name)??throw new IOException("Missing retained baseline");ModOverlayTransactions.JournalManifest(baseline);if(retiredOperations.Contains(baseline.Operation))throw new IOException("Retained archive still references selected operation");protectedPaths.Add(baseline.TargetRoot);}
    // Every surviving state file gets ownership evidence with its path resolved under stateRoot.
    // ValidateRetirementSelection later rejects any overlap between these and the removed records.
    var evidence=new LocalFileLedger(stateRoot).EvidenceFor(name);evidence.Path=SafePaths.Resolve(stateRoot,name);journal.RetainedRecords.Add(evidence);
   }}
   // Sorting case-insensitively keeps the stored journal deterministic for the same inputs.
   journal.ProtectedPaths=protectedPaths.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToList();
  }
  /// <summary>
  /// Only schema 3 carries selective-retirement data. The stored withdrawal list must already be in
  /// RetirementSelection's canonical form: non-empty, unique, within the limit and ordinally
  /// sorted.
  /// </summary>
  static void ValidateRetirementSelection(ModRetirementJournal journal){if(journal.WithdrawalOperations is null||journal.RetainedRecords is null||journal.ProtectedPaths is null)throw new IOException("Missing retirement scope evidence");if(journal.Schema!=3){if(journal.WithdrawalOperations.Count+journal.RetainedRecords.Count+journal.ProtectedPaths.Count!=0)throw new IOException("Selective retirement requires schema 3");return;}if(!RetirementSelection(journal.WithdrawalOperations).SequenceEqual(journal.WithdrawalOperations))throw new IOException("Invalid stored retirement selection");foreach(string path in journal.ProtectedPaths)if(!Path.IsPathRooted(path)||Path.GetFullPath(path)!=path)throw new IOException("Invalid retained content path");foreach(var evidence in journal.RetainedRecords){AdministrationRules.Hash(evidence.Hash);if(!evidence.InstalledByOPS||String.IsNullOrEmpty(evidence.Identity)||evidence.Size<0||!Path.IsPathRooted(evidence.Path)||Path.GetFullPath(evidence.Path)!=evidence.Path)throw new IOException("Invalid retained ownership proof");}if(journal.RetainedRecords.Select(r=>r.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=journal.RetainedRecords.Count||journal.RetainedRecords.Any(r=>journal.Records.Concat(journal.Files).Any(d=>d.Path.Equals(r.Path,StringComparison.OrdinalIgnoreCase))))throw new IOException("Retained and removed evidence overlap");}
  /// <summary>
  /// Each journal is validated first, so a withdrawal id found in any retirement journal, whether
  /// finished or not, can never be reused.
  /// </summary>
  static void RequireUnretiredWithdrawal(ProtectedLocalState local,string operation){foreach(var journal in local.ReadAll<ModRetirementJournal>(".modretire")){ValidateRetirement(journal);if(journal.WithdrawalOperations.Contains(operation))throw new IOException("Withdrawal identity was retired");}}
  public StagingRetentionResult CompactCompletedStaging(string activeGroup,CancellationToken ct=default){
   if(activeGroup!="")AdministrationRules.Hash(activeGroup);
   // The gates and ancestor pins are held until the method returns, covering both the checks and
   // the deletion.
   using var gate=new SynchronizationGate(stateRoot);using var mods=new OverlayGate(stateRoot);using var pin=NativeFiles.PinAncestors(stateRoot);
   // The identity depends only on the active group and the sorted list of ".modsync" names. A
   // rerun with the same state therefore finds and resumes the same journal. Example: group ""
   // with a.modsync and b.modsync hashes "GALREDOR.CompletedStaging.v2::a.modsync\nb.modsync".
   string inventory=String.Join("\n",Directory.EnumerateFiles(stateRoot,"*.modsync").Select(Path.GetFileName).OrderBy(n=>n,StringComparer.Ordinal));string identity=Wire.Hash(Encoding.UTF8.GetBytes("GALREDOR.CompletedStaging.v2:"+activeGroup+":"+inventory));ct.ThrowIfCancellationRequested();
   // A Completed journal with this identity means the same state was already compacted.
   ModRetirementJournal? existing=state.Read<ModRetirementJournal>(identity+".modretire");if(existing is not null){ValidateRetirement(existing);if(existing.Operation!=identity)throw new IOException("Staging retirement identity differs");if(existing.Phase=="Completed")return new StagingRetentionResult{Deferred="AlreadyCompacted"};}
   // Passing `identity` as the allowed operation lets an unfinished journal of this same
   // compaction resume, while any other pending retirement blocks.
   RequireNoRetirement(state,identity);ContentMutationSafety.RequireNoPendingFiles(state);ContentMutationSafety.RequireNoPendingRemoval(state);
   // Compaction is deferred while either sync state is pending or names a different active group.
   foreach(string name in new[]{"content-sync.state","mod-sync.state"}){var sync=state.Read<ModSyncState>(name);if(sync?.Pending is not null||sync is not null&&sync.ActiveGroup!=""&&sync.ActiveGroup!=activeGroup)return new StagingRetentionResult{Deferred="SynchronizationPending"};}
   foreach(string extension in new[]{".modwithdraw",".contentwithdraw",".contentreview",".contentfinalize"})if(Directory.EnumerateFiles(stateRoot,"*"+extension).Any())return new StagingRetentionResult{Deferred="RecoveryHistory"};
   // An existing journal is reused as-is, so an interrupted run continues with the same deletion
   // list. A null build result defers instead of compacting.
   var retirement=existing??BuildStagingRetirement(identity,activeGroup);if(retirement is null)return new StagingRetentionResult{Deferred="RetainedOrIncompleteHistory"};
   // Target gates are taken in case-insensitive sorted order, giving every caller a consistent
   // acquisition order.
   using var targets=new OverlayPins();using var operations=new OverlayPins();foreach(string target in retirement.Targets.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase))targets.Add(new OverlayGate(target,null));
   // Removed bytes are counted before ApplyRetirement deletes the files, and only for files still
   // present, so a resumed run does not count bytes already removed. Cancellation is checked for
   // the last time before deletion begins.
   var pins=PinRetirement(retirement,operations,null,ct); var result=new StagingRetentionResult{RemovedFiles=pins.Count};result.RemovedBytes=retirement.Files.Where(f=>File.Exists(f.Path)).Sum(f=>f.Size);ct.ThrowIfCancellationRequested();ApplyRetirement(retirement,pins);return result;
  }
}
