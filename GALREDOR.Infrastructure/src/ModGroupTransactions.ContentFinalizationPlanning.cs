/*
 * Builds, checks and pins the plan that finishes a content withdrawal once mod returns are done.
 * The plan holds the state records, stage directories and backup files of withdrawn liveries and
 * completed handoffs to delete, plus a list of paths cleanup must leave alone.
 * BuildContentFinalization checks each journal against the reviewed plan, then passes every livery
 * history to AddLiveryHistoryFinalization, and the Add helpers fill the plan's Directories, Files
 * and Records. ValidateContentFinalization rechecks a stored plan, PinContentFinalization holds
 * its directories and files before cleanup, and RequireFinalizationRetired confirms the mod
 * retirement receipt finished.
 */
namespace GALREDOR.Infrastructure;
using System.Collections.Generic; using System.IO; using System.Linq;
using GALREDOR.Protocol; using System.Diagnostics; using System.Text.Json.Serialization; using System.Text.RegularExpressions; using static GALREDOR.Protocol.AdministrationRules;
public sealed partial class ModGroupTransactions {
    /// <summary>
    /// Any difference between current state and the review throws IOException, so no partial plan
    /// is returned. The database path and identity are copied as given, and registry targets are
    /// captured only for the review's required target paths.
    /// </summary>
    ContentFinalizationPlan BuildContentFinalization(ContentWithdrawalReservation record, ContentWithdrawalPlan review, string database, string identity, StateStore registry) {
        var mod=state.Read<ModWithdrawalJournal>(record.Operation+".modwithdraw")??throw new IOException("Missing completed mod return");
        // The mod return must match the reviewed mod plan and be in phase "Completed" before any
        // content is scheduled for removal.
        ValidateWithdrawal(mod); RequireContentEqual(mod.Plan,review.Mods); if(mod.Phase!="Completed") throw new IOException("Mod return incomplete"); RequireReturnedMods(mod);
        // Earlier withdrawals and version switches named by the review are read again and
        // compared, so a journal changed since the review stops the plan.
        foreach(var previous in review.PreviousWithdrawals) RequireContentEqual(state.Read<ModWithdrawalJournal>(previous.Operation+".modwithdraw"),previous);
        foreach(var version in review.Versions) RequireContentEqual(state.Read<ModVersionChangeJournal>(version.SwitchId+".modswitch"),version);
        // The retirement covers every earlier withdrawal operation plus this one, in the order
        // RetirementSelection returns; ValidateContentFinalization recomputes the same selection
        // later.
        var plan=new ContentFinalizationPlan{Schema=review.Schema,Operation=record.Operation,ReviewHash=record.ReviewHash,DatabasePath=database,DatabaseIdentity=identity,RegistryTargets=registry.CaptureWithdrawalTargets(review.RequiredTargets.Select(t=>t.Path)),ModRetirement=BuildRetirement(record.Operation,RetirementSelection(review.PreviousWithdrawals.Select(w=>w.Operation).Concat(new[]{record.Operation})))};
        // Missing sync state counts as an empty queue. The snapshot is stored as QueueBefore and
        // decides below which queue items stay protected.
        var before=state.Read<SynchronizationState>("sync.state")??new SynchronizationState(); plan.QueueBefore=before;
        foreach(var livery in review.Liveries) {
            RequireReturnedLivery(record.Operation,livery,FindWithdrawalItem(before,livery),true);
            var target=PackageStaging.Key(livery.Item.TargetRoot,livery.Ownership.PackageId);
            var history=state.Read<FileJournal>(target+".files")??throw new IOException("Missing livery installation history");
            // The package key's .files, .package and .removal records are scheduled;
            // AddFinalizationRecord throws if the same record path is added twice.
            AddLiveryHistoryFinalization(plan,livery,history); AddFinalizationRecord(plan,target+".files"); AddFinalizationRecord(plan,target+".package"); AddFinalizationRecord(plan,target+".removal");
        }
        // Completed handoffs of the retiring groups add the liveries they held before transfer,
        // and each group journal must still match its handoff.
        foreach(var handoff in CompletedHandoffs(plan.ModRetirement.Groups)) {
            RequireSameGroup(state.Read<ModGroupJournal>(handoff.Group.GroupId+".modgroup")??throw new IOException("Missing transferred group during cleanup review"),handoff.Group);
            foreach(var livery in handoff.Before.Liveries) {
                var target=PackageStaging.Key(livery.Item.TargetRoot,livery.Ownership.PackageId); using var held=new OverlayPins();
                // The history comes from the handoff's archived copy of the .files record, read
                // under a pin that is released when the iteration ends.
                var current=ReadOnlyFilePin.ReadOwned<FileJournal>(stateRoot,Path.GetFileName(HandoffArchive(handoff.Operation,target+".files")),held)??throw new IOException("Missing transferred livery history");
                AddLiveryHistoryFinalization(plan,livery,current);
            }
            // Each archived metadata file must keep the identity, hash and size the handoff
            // recorded; any difference throws before the archive is scheduled for deletion.
            foreach(var evidence in handoff.Archives) { var path=Path.GetFileName(HandoffArchive(handoff.Operation,evidence.Path)); var actual=new LocalFileLedger(stateRoot,null).EvidenceFor(path); if(actual.Identity!=evidence.Identity||actual.Hash!=evidence.Hash||actual.Size!=evidence.Size) throw new IOException("Transferred metadata archive changed before cleanup"); AddFinalizationRecord(plan,path); }
        }
        AddPreparationFinalization(plan,review);
        // The database folder, the state root and every directory the mod retirement plans are
        // protected from this cleanup.
        plan.ProtectedPaths.Add(Path.GetDirectoryName(database)!); plan.ProtectedPaths.Add(stateRoot); plan.ProtectedPaths.AddRange(plan.ModRetirement.Directories.Select(d=>d.Path));
        // Queue items not being withdrawn, matched by operation and target root, keep their work
        // directories protected.
        foreach(var item in before.Items.Where(i=>!review.Liveries.Any(l=>l.Item.Operation==i.Operation&&l.Item.TargetRoot==i.TargetRoot))) plan.ProtectedPaths.Add(SafePaths.Resolve(item.WorkRoot,item.Operation));
        // Every mod group still in state keeps its installed package roots and its per-operation
        // work directories protected.
        foreach(var group in state.ReadAll<ModGroupJournal>(".modgroup")) foreach(var c in group.Packages) { plan.ProtectedPaths.Add(SafePaths.Resolve(c.TargetRoot,Validate(group).Packages.ReadManifest(c.PackageId).Root)); plan.ProtectedPaths.Add(SafePaths.Resolve(c.WorkRoot,c.Operation)); }
        foreach(var standalone in review.Mods.Standalone) plan.ProtectedPaths.Add(SafePaths.Resolve(standalone.Overlay.TargetRoot,ValidateStandalone(standalone).Root));
        // A .stage record not already scheduled for deletion keeps the parent of its staged
        // directory protected, and its evidence must be readable.
        foreach(var stageFile in Directory.EnumerateFiles(stateRoot,"*.stage"))
            if(!plan.Records.Any(f=>f.Path.Equals(stageFile,StringComparison.OrdinalIgnoreCase))) plan.ProtectedPaths.Add(Path.GetDirectoryName(CanonicalReviewPath((state.Read<PackageEvidence>(Path.GetFileName(stageFile))??throw new IOException("Missing retained stage")).TargetPath))!);
        // Duplicates are dropped ignoring case, keeping the first spelling seen.
        plan.ProtectedPaths=plan.ProtectedPaths.Distinct(StringComparer.OrdinalIgnoreCase).ToList(); return plan;
    }
    /// <summary>
    /// Schedules every committed history of the same package at the same target root, not only the
    /// current one: its stage directory and files, the previous-files directory, backed-up
    /// originals, and its .stage and .history records.
    /// </summary>
    void AddLiveryHistoryFinalization(ContentFinalizationPlan plan,LiveryWithdrawalBinding livery,FileJournal current) {
        if(current.Operation!=livery.Item.Operation||current.Phase!="Committed") throw new IOException("Livery history differs from review"); RequireContentEqual(current.After,livery.Ownership);
        // Histories match by target root and package id, and the current operation must be among
        // the matches.
        var candidates=state.ReadAll<FileJournal>(".history").Where(j=>j.TargetRoot==livery.Item.TargetRoot&&j.After.PackageId==livery.Ownership.PackageId).ToList();
        if(!candidates.Any(j=>j.Operation==current.Operation)) throw new IOException("Missing current livery history");
        foreach(var history in candidates) {
            // A matching history that is not committed or names another target path or root
            // identity throws, so such histories are never removed.
            Hash(history.Operation); if(history.Phase!="Committed"||history.After.TargetPath!=livery.Ownership.TargetPath||history.After.RootIdentity!=livery.Ownership.RootIdentity) throw new IOException("Unresolved livery history preserved");
            if(history.Operation==current.Operation) RequireContentEqual(history,current);
            var stage=state.Read<PackageEvidence>(history.Operation+".stage")??throw new IOException("Missing historical staging proof");
            if(history.Operation==livery.Item.Operation) RequireContentEqual(stage,livery.Staging);
            // Stage and installed inventories must share version and file count, and stage paths
            // must be unique ignoring case, so the per-file check below pairs equal-sized sets.
            if(stage.Version!=history.After.Version||stage.Files.Count!=history.After.Files.Count||stage.Files.Select(f=>f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=stage.Files.Count) throw new IOException("Historical stage inventory differs");
            foreach(var proof in stage.Files) {
                // Each staged file must be owned and have the installed file's hash and size.
                var installed=history.After.Files.SingleOrDefault(f=>f.Path==proof.Path); if(installed==null||!proof.InstalledByOPS||proof.Hash!=installed.Hash||proof.Size!=installed.Size) throw new IOException("Historical stage bytes differ from installation");
            }
            // The stage directory is always WorkRoot/<operation>/new, and the stage record must
            // name exactly that path.
            var stageDirectory=SafePaths.Resolve(livery.Item.WorkRoot,history.Operation+"/new");
            if(!stage.InstalledByOPS||stage.PackageId!=livery.Ownership.PackageId||stage.TargetPath!=stageDirectory) throw new IOException("Historical stage binding differs");
            AddFinalizationDirectory(plan,stageDirectory,stage.RootIdentity); foreach(var proof in stage.Files) AddFinalizationFile(plan,SafePaths.Resolve(stageDirectory,proof.Path),proof);
            var previousBackups=SafePaths.Resolve(livery.Item.WorkRoot,history.Operation+"/previous-files");
            // The backup directory's identity is taken from a pin at planning time;
            // PinContentFinalization later compares it with the directory then present.
            using(var pin=new DirectoryPin(previousBackups)) AddFinalizationDirectory(plan,previousBackups,pin.Identity);
            for(var index=0;index<history.Changes.Count;index++) {
                var change=history.Changes[index];var path=(change.After??change.Before??throw new IOException("Empty history change")).Path;
                // Paths are derived from the change's After path, else its Before path. For index
                // 3 the backup must be previous-files/00000003; only changes with an After state
                // need a staged path.
                if(change.Target!=SafePaths.Resolve(history.After.TargetPath,path)||change.Backup!=Path.Combine(previousBackups,index.ToString("D8"))||(change.After!=null&&change.Staged!=SafePaths.Resolve(stageDirectory,path)))throw new IOException("Invalid history paths");
                // Only changes whose file existed beforehand have a backup to schedule.
                if(change.Before!=null) AddFinalizationFile(plan,change.Backup,change.Before);
            }
            AddFinalizationRecord(plan,history.Operation+".stage"); AddFinalizationRecord(plan,history.Operation+".history");
        }
    }
    /// <summary>
    /// Every .contenthandoff receipt's header is checked, even when unselected; only completed
    /// receipts for the wanted groups are returned, and two for one group throw.
    /// </summary>
    List<LiveryHandoffJournal> CompletedHandoffs(IEnumerable<string> groups) {
        var wanted=new HashSet<string>(groups,StringComparer.Ordinal); var result=new List<LiveryHandoffJournal>();
        using(var held=new OverlayPins()) foreach(var path in Directory.EnumerateFiles(stateRoot,"*.contenthandoff")) {
            var value=ReadOnlyFilePin.ReadOwned<LiveryHandoffJournal>(stateRoot,Path.GetFileName(path),held)??throw new IOException("Missing handoff receipt");
            LiveryHandoffSafety.ValidateHeader(value,Path.GetFileNameWithoutExtension(path)); if(value.Phase=="Completed"&&wanted.Contains(value.Group.GroupId)) { ValidateHandoff(value); result.Add(value); }
        }
        if(result.Select(h=>h.Group.GroupId).Distinct().Count()!=result.Count) throw new IOException("Duplicate handoff provenance"); return result;
    }
    /// <summary>
    /// Records are resolved under the state root with fresh ledger evidence; a path already in
    /// Records throws.
    /// </summary>
    void AddFinalizationRecord(ContentFinalizationPlan plan,string name) {
        var evidence=new LocalFileLedger(stateRoot,null).EvidenceFor(name);evidence.Path=SafePaths.Resolve(stateRoot,name);
        if(plan.Records.Any(f=>f.Path==evidence.Path))throw new IOException("Duplicate cleanup record");plan.Records.Add(evidence);
    }
    /// <summary>
    /// Directory duplicates are compared ignoring case.
    /// </summary>
    static void AddFinalizationDirectory(ContentFinalizationPlan plan,string path,string identity) {
        if(plan.Directories.Any(d=>d.Path.Equals(path,StringComparison.OrdinalIgnoreCase)))throw new IOException("Duplicate cleanup directory");plan.Directories.Add(new ContentReviewTarget{Path=path,Identity=identity});
    }
    static void AddFinalizationFile(ContentFinalizationPlan plan,string path,FileEvidence evidence) {
        // Files already gone are skipped, so a partly cleaned history still plans; a file that
        // exists must be marked InstalledByOPS.
        if(!File.Exists(path)&&!Directory.Exists(path))return;if(!evidence.InstalledByOPS)throw new IOException("Unowned historical file preserved");
        // The evidence is decoded again from its encoded form and then given the resolved path.
        var historical=Wire.DecodeMetadata<FileEvidence>(Wire.Encode(evidence));historical.Path=path;plan.Files.Add(historical);
    }
    /// <summary>
    /// Compares a stored retirement journal with the planned one, ignoring phase. Once Completed,
    /// it is compared as if its files, records, directories, targets, retained records and
    /// protected paths were empty.
    /// </summary>
    static void RequireBoundRetirement(ModRetirementJournal actual,ModRetirementJournal expected) {
        ValidateRetirement(actual);var comparableExpected=Wire.DecodeMetadata<ModRetirementJournal>(Wire.Encode(expected));comparableExpected.Phase=actual.Phase;
        if(actual.Phase=="Completed") {comparableExpected.Files.Clear();comparableExpected.Records.Clear();comparableExpected.Directories.Clear();comparableExpected.Targets.Clear();comparableExpected.RetainedRecords.Clear();comparableExpected.ProtectedPaths.Clear();}
        RequireContentEqual(actual,comparableExpected);
    }
	void ValidateContentFinalization(ContentFinalizationPlan plan,ContentWithdrawalReservation record,ContentWithdrawalPlan review,string database,string identity) {
        // A stored plan with any missing collection is rejected before other checks run.
        if(plan.RegistryTargets==null||plan.QueueBefore==null||plan.QueueBefore.Items==null||plan.ModRetirement==null||plan.Directories==null||plan.Files==null||plan.Records==null||plan.ProtectedPaths==null)throw new IOException("Missing finalization collections");
        // The encoded plan must also fit within ContentCapacity.MetadataBytes.
        if(plan.Schema!=review.Schema||plan.Operation!=record.Operation||plan.ReviewHash!=record.ReviewHash||plan.DatabasePath!=database||plan.DatabaseIdentity!=identity||Wire.Encode(plan).Length>ContentCapacity.MetadataBytes)throw new IOException("Invalid finalization context");
	// Registry targets must list the required target paths in the same order, ignoring case.
	if(!plan.RegistryTargets.Select(t=>t.Path).SequenceEqual(review.RequiredTargets.Select(t=>t.Path),StringComparer.OrdinalIgnoreCase)) throw new IOException("Finalization registry scope differs");
        // The retirement must still be Prepared, schema 3, for this operation, with the same
        // selection BuildContentFinalization computes.
        ValidateRetirement(plan.ModRetirement);if(plan.ModRetirement.Operation!=record.Operation||plan.ModRetirement.Phase!="Prepared"||plan.ModRetirement.Schema!=3||!plan.ModRetirement.WithdrawalOperations.SequenceEqual(RetirementSelection(review.PreviousWithdrawals.Select(w=>w.Operation).Concat(new[]{record.Operation}))))throw new IOException("Finalization mod selection differs");
        foreach(var directory in plan.Directories) { CanonicalReviewPath(directory.Path);if(string.IsNullOrEmpty(directory.Identity))throw new IOException("Missing cleanup directory identity"); }
        foreach(var evidence in plan.Files.Concat(plan.Records)) { CanonicalReviewPath(evidence.Path);Hash(evidence.Hash);if(!evidence.InstalledByOPS||evidence.Size<0||string.IsNullOrEmpty(evidence.Identity))throw new IOException("Invalid cleanup ownership"); }
        // Files and records together may not repeat a path, ignoring case.
        if(plan.Files.Concat(plan.Records).Select(f=>f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=plan.Files.Count+plan.Records.Count)throw new IOException("Duplicate cleanup paths");
        // Each file must lie strictly inside a planned directory; adding the separator keeps
        // "work/a" from covering "work/ab/x".
        foreach(var evidence in plan.Files) if(!plan.Directories.Any(d=>evidence.Path.StartsWith(d.Path+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))throw new IOException("Cleanup exceeds owned work");
		// Records must sit directly in the state root with a listed extension, or be a .modsync
		// record named by one of the review's preparation queues.
		foreach(var evidence in plan.Records)if(Path.GetDirectoryName(evidence.Path)!=stateRoot||(!new[]{".stage",".history",".files",".package",".removal",".handoffarchive"}.Contains(Path.GetExtension(evidence.Path))&&!(Path.GetExtension(evidence.Path)==".modsync"&&review.Preparations?.Queues.Any(q=>q.Name==Path.GetFileName(evidence.Path))==true)))throw new IOException("Cleanup exceeds state records");
    }
    /// <summary>
    /// Pins everything the plan will delete and returns the file pins; allowMissing controls
    /// whether absent files and records are tolerated or throw.
    /// </summary>
    List<OwnedFilePin> PinContentFinalization(ContentFinalizationPlan plan,ContentWithdrawalPlan review,OverlayPins held,bool allowMissing) {
	var protectedTargets=review.RequiredTargets.Select(t=>MigrationLocation.Capture(t.Path,held)).ToList();
    // Liveries carried by completed handoffs also count as claiming a private staging work root.
    var liveries=review.Liveries.Concat(CompletedHandoffs(plan.ModRetirement.Groups).SelectMany(h=>h.Before.Liveries)).ToList();
    // Each reviewed livery's installed target path joins the plan's protected paths.
    var planProtected=plan.ProtectedPaths.Concat(review.Liveries.Select(l=>l.Ownership.TargetPath)).Select(p=>MigrationLocation.Capture(p,held)).ToList();
	// A cleanup directory may overlap a managed target only inside that target's
	// ".GALREDOR/staging" work area, and only when a livery or preparation stage claims that
	// exact work root; any other overlap, or a directory whose pinned identity differs from the
	// planned one, stops the cleanup.
	foreach(var directory in plan.Directories) { var location=MigrationLocation.Capture(directory.Path,held);if(planProtected.Any(location.Overlaps))throw new IOException("Livery work overlaps protected content");foreach(var target in protectedTargets.Where(location.Overlaps)){var privateWork=SafePaths.Resolve(target.Path,".GALREDOR/staging");if(directory.Path.StartsWith(privateWork+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&&(liveries.Any(l=>l.Item.TargetRoot.Equals(target.Path,StringComparison.OrdinalIgnoreCase)&&l.Item.WorkRoot.Equals(privateWork,StringComparison.OrdinalIgnoreCase))||review.Preparations?.Stages.Any(s=>s.Binding.TargetRoot.Equals(target.Path,StringComparison.OrdinalIgnoreCase)&&s.Evidence.TargetPath==directory.Path)==true))continue;throw new IOException("Livery work overlaps a managed target outside its reserved staging area");}if(held.Add(new DirectoryPin(directory.Path)).Identity!=directory.Identity)throw new IOException("Cleanup directory replaced"); }
		// Ancestors are pinned even for absent paths, and only existing paths get an OwnedFilePin
		// checked against the planned evidence.
		var pins=new List<OwnedFilePin>();foreach(var evidence in plan.Files.Concat(plan.Records)){held.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(evidence.Path)!));if(!File.Exists(evidence.Path)&&!Directory.Exists(evidence.Path)){if(!allowMissing)throw new IOException("Cleanup evidence disappeared before start");}else pins.Add(held.Add(new OwnedFilePin(evidence.Path,evidence)));}return pins;
    }
    /// <summary>
    /// The retirement receipt must exist, match the planned retirement, and be Completed before
    /// finalization continues.
    /// </summary>
    void RequireFinalizationRetired(ContentFinalizationPlan plan) { var retirement=state.Read<ModRetirementJournal>(plan.Operation+".modretire");if(retirement==null)throw new IOException("Missing retirement receipt");RequireBoundRetirement(retirement,plan.ModRetirement);if(retirement.Phase!="Completed")throw new IOException("Mod cleanup incomplete");}
	/// <summary>
	/// Gates are taken in order: synchronization, overlay, then the state root's ancestors, all
	/// held while the plan is built from a copy of keys.
	/// </summary>
	public ContentWithdrawalPlan PreviewContentWithdrawal(IEnumerable<string> targets,string purpose) { using(new SynchronizationGate(stateRoot)) using(new OverlayGate(stateRoot)) using(NativeFiles.PinAncestors(stateRoot)) return BuildContentWithdrawal(targets,purpose,keys.ToDictionary(p=>p.Key,p=>p.Value)); }
}
