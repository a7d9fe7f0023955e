/*
 * Repairs the files missing from one package of an active mod group, checks and retires retained
 * mod group state, and records each durable step so an interrupted run can resume.
 * RepairMissingContent holds the state and target gates and pins every directory and file it
 * relies on. It writes a repair journal before it touches any content, then copies each missing
 * file from an existing stage copy or from the supplied source stream. Only then does it rewrite
 * the stage and overlay records and mark the journal Completed. RetireCore loads or builds a
 * retirement journal, and ApplyRetirement deletes the pinned files and saves each phase, with a
 * checkpoint callback after each save.
 */
using System.ComponentModel;
using System.IO;
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
public sealed partial class ModGroupTransactions {
	internal void RepairMissingContent(StateStore registry,MissingContentPackage requested,Func<ManifestFile,Stream> source,CancellationToken ct,Action<int>? progress=null) {
		using var stateScope=new OverlayGate(stateRoot);
		using var targetScope=new OverlayGate(requested.Binding.TargetRoot);
		// The relocation guard is taken instead of the game lock only when the package has a
		// recreated root identity and lists no missing files.
		using var hold=requested.RecreatedRootIdentity!=""&&requested.Missing.Count==0?new RelocationBorrowedGuard().Acquire():game.Acquire();
		using var pins=new OverlayPins();
		pins.Add(NativeFiles.PinAncestors(stateRoot));
		var key=RepairName(requested.GroupId);
		var journal=ReadRepair(requested.GroupId);
		// With no journal, or only a completed one, a new repair is planned from a fresh
		// inspection; any other journal is resumed, but the request must still match its stored
		// package.
		if(journal==null||journal.Phase=="Completed") {
			var found=new List<MissingContentPackage>();
			InspectActiveCore(registry,requested.GroupId,found,requested.Binding.Operation,true,ct);
			var current=found.SingleOrDefault(p=>p.Binding.Operation==requested.Binding.Operation);
			// If the inspection no longer reports missing content for this operation, there is
			// nothing to repair and the method returns without writing anything.
			if(current==null)
				return;
			RequireContentEqual(current,requested);
			var before=state.Read<ModOverlayJournal>(PackageStaging.Key(current.Binding.TargetRoot,current.Binding.PackageId)+".overlay");
			var stageBefore=state.Read<PackageEvidence>(current.Binding.Operation+".stage")
				??throw new IOException("Missing repair stage evidence");
			// Schema 1 means no recreated root and schema 2 means one exists; Files holds one
			// record for each missing manifest index, and each record's Replacement starts empty.
			journal=new ContentRepairJournal {
				Schema=current.RecreatedRootIdentity==""?1:2,
				Package=current,
				Before=before,
				StageBefore=stageBefore,
				Files=[.. current.Missing.Select(i=>new ContentRepairFile{Index=i})]
			};
			ct.ThrowIfCancellationRequested();
			ValidateRepair(journal,requested.GroupId);
			// The journal is saved before any file is created, so a restart finds the plan and
			// resumes it instead of planning again.
			state.Write(key,journal);
			checkpoint?.Invoke("RepairPrepared");
		}
		ValidateRepair(journal,requested.GroupId);
		RequireContentEqual(journal.Package,requested);
		var group=state.Read<ModGroupJournal>(requested.GroupId+".modgroup")??throw new IOException("Missing repair group");
		var plan=Validate(group);
		if(group.Phase!="Active"||!group.ActivationCompleted||!group.Packages.Any(b=>Wire.Hash(Wire.Encode(b))==Wire.Hash(Wire.Encode(requested.Binding))))
			throw new IOException("Repair group changed");
		RequireNoGroupVersionChange(state,group.GroupId,null,default);
		var target=pins.Add(new ConfirmedModTarget(registry,requested.Binding.TargetRoot));
		if(target.Identity!=requested.Binding.TargetIdentity)
			throw new IOException("Repair target changed");
		var active=ReadBoundChild(group,requested.Binding,plan);
		var stage=state.Read<PackageEvidence>(requested.Binding.Operation+".stage")??throw new IOException("Missing repair stage");
		var repairedOverlay=RepairedOverlay(journal);
		var repairedStage=RepairedStage(journal);
		// Either the pre-repair or the repaired form is accepted, because a run interrupted after
		// RepairStageSaved but before RepairOverlaySaved leaves only one of the two records
		// updated.
		if((!EqualRepair(active,journal.Before)&&!EqualRepair(active,repairedOverlay))||(!EqualRepair(stage,journal.StageBefore)&&!EqualRepair(stage,repairedStage)))
			throw new IOException("Repair evidence changed");
		var packageRoot=SafePaths.Resolve(target.Path,journal.Package.Manifest.Root);
		var stage0=journal.StageBefore.TargetPath;
		PinReadyDirectory(stage0,journal.Before.StageIdentity,pins,FailureStep.VerifyStage);
		var originals=SafePaths.Resolve(requested.Binding.WorkRoot,requested.Binding.Operation+"/originals");
		PinReadyDirectory(originals,journal.Before.BackupIdentity,pins,FailureStep.CreateBackup);
		// An empty TargetIdentity means the package directory has not been pinned yet; its
		// identity is recorded once, and later resumes must find that same directory.
		if(journal.TargetIdentity=="") {
			if(journal.Package.RecreatedRootIdentity!="")
				PinReadyDirectory(packageRoot,journal.Package.RecreatedRootIdentity,pins,FailureStep.InstallFile);
			else if(!journal.Package.RootMissing)
				PinReadyDirectory(packageRoot,journal.Before.TargetIdentity,pins,FailureStep.InstallFile);
			else {
				// When the package root is missing, every path the overlay expects under it must
				// still be absent before the ancestors are created.
				foreach(var e in journal.Before.Entries)
					if(!PinRepairAbsence(SafePaths.Resolve(packageRoot,e.Path),pins))
						throw new IOException("New content appeared in missing directory");
				pins.Add(NativeFiles.PinOrCreateAncestors(packageRoot));
			}
			journal.TargetIdentity=pins.Add(new DirectoryPin(packageRoot)).Identity;
			state.Write(key,journal);
			checkpoint?.Invoke("RepairDirectory");
		} else
			PinReadyDirectory(packageRoot,journal.TargetIdentity,pins,FailureStep.InstallFile);
		// Files that are not missing are pinned with their installed evidence, and the backed-up
		// originals are pinned by index in eight-digit form, so index 3 becomes "00000003".
		for(var i=0;i<journal.Before.Entries.Count;i++) {
			ct.ThrowIfCancellationRequested();
			var entry=journal.Before.Entries[i];
			if(!journal.Package.Missing.Contains(i))
				PinReadyFile(SafePaths.Resolve(packageRoot,entry.Path),entry.Installed,pins,null,ct);
			if(!entry.Reused&&entry.Original!=null)
				PinReadyFile(SafePaths.Resolve(originals,i.ToString("D8",System.Globalization.CultureInfo.InvariantCulture)),entry.Original,pins,null,ct);
		}
		var completed=0;
		foreach(var record in journal.Files) {
			ct.ThrowIfCancellationRequested();
			var file=journal.Package.Manifest.Files[record.Index];
			var install=SafePaths.Resolve(packageRoot,file.Path);
			pins.Add(NativeFiles.PinOrCreateAncestors(Path.GetDirectoryName(install)));
			// A null Replacement means this file has not been prepared yet; a resumed run skips
			// straight to installing a file that was already prepared.
			if(record.Replacement==null) {
				if(!PinRepairAbsence(install,pins))
					throw new IOException("Repair preserves newly appeared private file");
				var copy0=SafePaths.Resolve(stage0,file.Path);
				// A copy already present in the stage directory is reused with its evidence from
				// StageBefore; Single throws unless exactly one stage file has that path.
				if(!PinRepairAbsence(copy0,pins)) {
					var same=journal.StageBefore.Files.Single(f=>f.Path==file.Path);
					using(new OwnedFilePin(copy0,same))
						record.Replacement=same;
				} else {
					// Otherwise the source is streamed into a new temporary file in the stage
					// directory, named with a random id that is stored in the record.
					record.Temporary=Wire.RandomId();
					var tmp=SafePaths.Resolve(stage0,".ops-repair-"+record.Temporary);
					using(var input=source(file)) {
						using var output=ContentFileAccess.CreateNew(tmp,false);
						// The budget counts down from the signed size: with Size 100000, reads of
						// 65536 and then 34464 bytes leave 0. A longer source throws on the read
						// that overruns, and a shorter one leaves a nonzero budget.
						var buffer=new byte[1<<16];var budget=file.Size;int n;
						while((n=input.Read(buffer))!=0) {
							ct.ThrowIfCancellationRequested();
							if(n>budget)
								throw new InvalidDataException("Repair source exceeds signed size");
							output.Write(buffer,0,n);budget-=n;
						}
						output.Flush(true);var e=LocalFileLedger.Evidence(output);e.Path=file.Path;
						if(budget!=0||e.Hash!=file.Sha256)
							throw new InvalidDataException("Repair source differs from signed file");
						record.Replacement=e;
					}
				}
				// Replacement and Temporary are saved before the rename, so a resume knows which
				// stage file to move and what its evidence should be.
				ValidateRepair(journal,requested.GroupId);state.Write(key,journal);checkpoint?.Invoke("RepairFilePrepared");
			}
			// An empty Temporary means the reused stage copy is the source; otherwise the source
			// is the temporary file written above.
			var source0=SafePaths.Resolve(stage0,record.Temporary==""?file.Path:".ops-repair-"+record.Temporary);
			// If the install path is still empty, the prepared file is renamed into it. If a file
			// is already there, a previous run did the rename, so the source must be gone; if both
			// exist, the run cannot tell which one is the real copy and stops.
			if(PinRepairAbsence(install,pins)) {
				using(var owned=new OwnedFilePin(source0,record.Replacement!))
					owned.Rename(install);
				checkpoint?.Invoke("RepairFileInstalled");
			}else {
				using(var owned=new OwnedFilePin(install,record.Replacement!)) {}
				if(!PinRepairAbsence(source0,pins))
					throw new IOException("Ambiguous repair copy");
			}
			pins.Add(new OwnedFilePin(install,record.Replacement!));
			completed++;
			// Exceptions from the progress callback are swallowed so that reporting cannot abort a
			// repair that is half done.
			try { progress?.Invoke(completed); } catch { }
		}
		ct.ThrowIfCancellationRequested();
		// The stage record is written first, then the overlay record, then the Completed phase;
		// the checks near the top accept each partial state this order can leave behind.
		state.Write(requested.Binding.Operation+".stage",RepairedStage(journal));
		checkpoint?.Invoke("RepairStageSaved");
		state.Write(PackageStaging.Key(target.Path,requested.Binding.PackageId)+".overlay",RepairedOverlay(journal));
		checkpoint?.Invoke("RepairOverlaySaved");
		journal.Phase="Completed";
		state.Write(key,journal);
		checkpoint?.Invoke("RepairCompleted");
	}
	/// <summary>
	/// Values count as equal when their Wire encodings hash the same, so any encoded field
	/// difference counts as a change.
	/// </summary>
	static bool EqualRepair<T>(T a,T b)=>Wire.Hash(Wire.Encode(a))==Wire.Hash(Wire.Encode(b));
	/// <summary>
	/// Returns null whenever the overlay, its group or the signed manifest no longer match a
	/// retained inactive selection. On success it returns a copy of the binding, made by an encode
	/// and decode round trip.
	/// </summary>
	internal ModGroupBinding? FindRetainedSelection(VerifiedContentPlan plan,string targetRoot,string packageId,bool gateHeld=false) {
		// Callers that already hold the state gate pass gateHeld, so the gate is not entered a
		// second time.
		using var taken=gateHeld?null:new OverlayGate(stateRoot);
		using var pins=NativeFiles.PinAncestors(stateRoot);
		var child=state.Read<ModOverlayJournal>(PackageStaging.Key(targetRoot,packageId)+".overlay");
		if(child==null||child.Phase!="Inactive"||child.GroupId.Length==0)
			return null;
		var group=state.Read<ModGroupJournal>(child.GroupId+".modgroup");
		if(group==null||group.Phase!="Inactive"||!group.ActivationCompleted)
			return null;
		var grouped=Validate(group);
		var binding=group.Packages.SingleOrDefault(b=>b.PackageId==packageId&&b.TargetRoot==targetRoot&&b.Operation==child.Operation);
		if(binding==null)
			return null;
		ValidateBoundChild(child,group,binding,grouped);
		if(Wire.Hash(Wire.Encode(grouped.Packages.ReadManifest(packageId)))!=Wire.Hash(Wire.Encode(plan.Packages.ReadManifest(packageId))))
			return null;
		RequireNoGroupVersionChange(state,group.GroupId,null,default);
		// Reactivation is prepared only as a probe and is disposed at once; I/O, access and Win32
		// failures make the selection unusable, and other exceptions still propagate.
		try {
			using var reactivation=Engine(binding,group.Keys).PrepareReactivation(binding.TargetRoot,binding.PackageId,group.GroupId,binding.Operation,null,null);
		}catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException||ex is Win32Exception) {
			return null;
		}
		return Wire.Decode<ModGroupBinding>(Wire.Encode(binding));
	}
	/// <summary>
	/// Throws if any binding is no longer retained, or is retained in a form whose encoding
	/// differs.
	/// </summary>
	internal void InspectRetainedSelections(VerifiedContentPlan plan,IEnumerable<ModGroupBinding> bindings) {
		foreach(var binding in bindings) {
			var actual=FindRetainedSelection(plan,binding.TargetRoot,binding.PackageId);
			if(actual==null||Wire.Hash(Wire.Encode(actual))!=Wire.Hash(Wire.Encode(binding)))
				throw new IOException("Retained selection changed before application");
		}
	}
	static void ValidateReplays(ModVersionChangeJournal journal,VerifiedContentPlan plan) {
		// Schema 11 must carry no replay entries and schema 12 must carry at least one.
		if(journal.Schema==11&&journal.ReplayEntries.Count!=0||journal.Schema==12&&journal.ReplayEntries.Count==0)
			throw new IOException("Invalid retained replay state");
		var seen=new HashSet<string>(StringComparer.Ordinal);
		foreach(var replay in journal.ReplayEntries) {
			if(replay==null||replay.Overlay==null)
				throw new IOException("Missing retained replay evidence");
			var child=replay.Overlay;
			AdministrationRules.Hash(child.GroupId);
			var binding=DeltaAdded(journal).SingleOrDefault(b=>b.Operation==child.Operation);
			// Each replay must map to a distinct added binding with a matching target and an
			// inactive phase, and must belong to a group other than the candidate and the previous
			// group.
			if(binding==null||!seen.Add(child.Operation)||child.Phase!="Inactive"||child.TargetRoot!=binding.TargetRoot||
				child.TargetRootIdentity!=binding.TargetIdentity||child.GroupId==journal.Candidate.GroupId||child.GroupId==journal.Previous.GroupId)
				throw new IOException("Replay is not an exact returned instance");
			var manifest=ModOverlayTransactions.JournalManifest(child);
			if(manifest.Id!=binding.PackageId||manifest.Type!="Mod"||Wire.Hash(Wire.Encode(manifest))!=Wire.Hash(Wire.Encode(plan.Packages.ReadManifest(binding.PackageId)))||
				child.Entries==null||child.Entries.Count!=manifest.Files.Count)
				throw new IOException("Retained replay differs from signed selection");
			// Entries are checked pairwise by index against the manifest files, which the count
			// check above has made equal in number.
			for(var i=0;i<child.Entries.Count;i++) ModOverlayTransactions.ValidateEntry(child.Entries[i],manifest.Files[i]);
		}
	}
	public void RetireWithdrawnState(string operation)
		=>RetireCore(operation,null);
	public void RetireWithdrawals(string operation,IEnumerable<string> withdrawals)
		=>RetireCore(operation,RetirementSelection(withdrawals));
	void RetireCore(string operation,List<string>? selected) {
		AdministrationRules.Hash(operation);
		using var stateScope=new OverlayGate(stateRoot);
		using var pins=NativeFiles.PinAncestors(stateRoot);
		RequireNoRetirement(state,operation);
		var journal=state.Read<ModRetirementJournal>(operation+".modretire");
		if(journal!=null) {
			ValidateRetirement(journal);
			// A null selection must match a journal whose schema is not 3. A given selection
			// requires schema 3 and the same withdrawal operations in the same order.
			if(journal.Operation!=operation||(selected==null?journal.Schema==3:journal.Schema!=3||
				!journal.WithdrawalOperations.SequenceEqual(selected)))
				throw new IOException("Retirement identity or selection differs");
			// A completed retirement returns at once, so calling it again with the same arguments
			// does nothing.
			if(journal.Phase=="Completed")
				return;
		}
		ContentMutationSafety.RequireNoPendingFiles(state);
		ContentMutationSafety.RequireNoPendingRemoval(state);
		// A new retirement is built only when no saved journal exists; a saved one is resumed as
		// it was stored.
		journal??=BuildRetirement(operation,selected);
		using var version=new VersionScope(stateRoot,operation,journal.Targets,game);
		using var summary=new OverlayPins();
		var prepared=PinRetirement(journal,summary);
		ApplyRetirement(journal,prepared);
	}
	/// <summary>
	/// Saves the journal if it was not yet stored, marks it Cleaning, then deletes and releases
	/// each prepared file, with a checkpoint naming the index after every deletion.
	/// </summary>
	void ApplyRetirement(ModRetirementJournal journal,List<OwnedFilePin> prepared) {
		var key=journal.Operation;
		if(state.Read<ModRetirementJournal>(key+".modretire")==null) {
			SaveRetirement(journal);
			checkpoint?.Invoke("RetirementPrepared");
		}
		journal.Phase="Cleaning";
		SaveRetirement(journal);
		checkpoint?.Invoke("RetirementCleaning");
		for(var index=0;index<prepared.Count;index++) {
			prepared[index].Delete();
			prepared[index].Dispose();
			checkpoint?.Invoke("RetirementDeleted:"+index);
		}
		journal.Phase="Completed";
		// The path lists are cleared before saving Completed, so the finished journal no longer
		// lists any file or directory.
		journal.Files.Clear();journal.Records.Clear();journal.Directories.Clear();journal.Targets.Clear();journal.RetainedRecords.Clear();journal.ProtectedPaths.Clear();
		SaveRetirement(journal);
		checkpoint?.Invoke("RetirementCompleted");
	}
}
