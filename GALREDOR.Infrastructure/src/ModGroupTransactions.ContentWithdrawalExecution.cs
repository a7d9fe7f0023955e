/*
 * Drives a crash-resumable content withdrawal, and every step is gated on journals in the shared
 * state store. ContinueContentWithdrawal checks the reservation, the review plan, the child
 * journals and the sync queue, and pins every target. It then runs the mod withdrawal work and
 * removes liveries one at a time, saving CompletedLiveries after each queue write.
 * FinalizeContentWithdrawal runs only after that point: it builds or rereads a finalization plan
 * bound to the registry file's identity, retires evidence, drops the liveries from the queue and
 * completes the registry. CompleteWorkspaceRecovery moves a Prepared workspace recovery journal to
 * Completed once its files and stored evidence match. Phases advance Queued, Executing,
 * ContentsReturned, Finalizing, EvidenceRetired, Completed, with the checkpoint callback invoked
 * between writes.
 */
using System.Globalization;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// Accepts the recovery only if the binding still lies in a selected root (compared
    /// case-insensitively), the manifest passes the allowed predicate and the journal is still
    /// Prepared.
    /// </summary>
    private void CompleteWorkspaceRecovery(StateStore registry,string groupId,ContentWorkspaceRecovery j,IReadOnlyCollection<string> selected,Func<ContentManifest,bool> allowed,CancellationToken ct)
    {
        var expected=ReadRecoveryGroup(groupId);var content=Validate(expected);
        // Single throws unless exactly one package in the group carries the journal's operation.
        var binding=expected.Packages.Single(p=>p.Operation==j.Binding.Operation);
        if(!EqualRepair(binding,j.Binding)||!selected.Contains(binding.TargetRoot,StringComparer.OrdinalIgnoreCase)||!allowed(content.Packages.ReadManifest(binding.PackageId)))throw new IOException("Workspace recovery scope changed");
        ValidateBoundChild(j.Before,expected,binding,content);
        ValidateWorkspaceStage(j.StageBefore,j.Before,binding,content.Packages.ReadManifest(binding.PackageId));
        // Builds the only acceptable After value, which is Before with the stage, backup and
        // target identities taken from j.After. The EqualRepair checks below then reject a journal
        // whose After or StageAfter differs in any other field.
        var safeAfter=Wire.DecodeMetadata<ModOverlayJournal>(Wire.Encode(j.Before));safeAfter.StageIdentity=j.After.StageIdentity;
        safeAfter.BackupIdentity=j.After.BackupIdentity;safeAfter.TargetIdentity=j.After.TargetIdentity;
        var safeStageAfter=Wire.DecodeMetadata<PackageEvidence>(Wire.Encode(j.StageBefore));safeStageAfter.RootIdentity=j.After.StageIdentity;
        if(!EqualRepair(safeAfter,j.After)||!EqualRepair(safeStageAfter,j.StageAfter)||j.Phase!="Prepared")
            throw new IOException("Workspace recovery changes file authority");
        // Every pin added below is released when this using scope ends, after the final journal
        // write.
        using var pins=new OverlayPins();pins.Add(new ConfirmedModTarget(registry,binding.TargetRoot));
        var stage=SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/new");
        var backup=SafePaths.Resolve(binding.WorkRoot,binding.Operation+"/originals");
        PinReadyDirectory(stage,j.After.StageIdentity,pins,FailureStep.OverlayStaged);
        PinReadyDirectory(backup,j.After.BackupIdentity,pins,FailureStep.OverlayBackedUp);
        var target=SafePaths.Resolve(binding.TargetRoot,content.Packages.ReadManifest(binding.PackageId).Root);
        // When PinRepairAbsence returns true, no ready target is pinned. After must then keep
        // Before's target identity, because there is no directory to back a new one.
        if(!PinRepairAbsence(target,pins))PinReadyDirectory(target,j.After.TargetIdentity,pins,FailureStep.OverlayInstalled);
        else if(j.After.TargetIdentity!=j.Before.TargetIdentity)throw new IOException("Recreated workspace target disappeared");
        ValidateWorkspaceFiles(stage,j.StageBefore.Files,false,pins,ct);
        // Backup files are named by entry index as eight digits, so entry 12 is checked as
        // "00000012". Reused entries and entries without an Original have no backup.
        ValidateWorkspaceFiles(backup,j.Before.Entries.Select((e,i)=>(e,i)).Where(x=>!x.e.Reused&&x.e.Original!=null)
            .Select(x=>{var evidence=Wire.DecodeMetadata<FileEvidence>(Wire.Encode(x.e.Original!));
                evidence.Path=x.i.ToString("D8",CultureInfo.InvariantCulture);return evidence;}),false,pins,ct);
        // Pins each installed file, unless it is absent, and each backup copy, so their contents
        // cannot change between validation and the journal writes.
        for(int i=0;i<j.Before.Entries.Count;i++)
        {
            var entry=j.Before.Entries[i];var path=SafePaths.Resolve(target,entry.Path);
            if(!PinRepairAbsence(path,pins))PinReadyFile(path,entry.Installed,pins,null,ct);
            if(!entry.Reused&&entry.Original!=null)PinReadyFile(SafePaths.Resolve(backup,i.ToString("D8",CultureInfo.InvariantCulture)),entry.Original,pins,null,ct);
        }
        var key=PackageStaging.Key(binding.TargetRoot,binding.PackageId)+".overlay";
        var latest=state.Read<ModOverlayJournal>(key);var latestStage=state.Read<PackageEvidence>(binding.Operation+".stage");
        // Stored values may equal either Before or After. A run that wrote the stage or overlay
        // and then stopped before the recovery journal reached Completed must still pass this
        // check on retry.
        if((!EqualRepair(latest,j.Before)&&!EqualRepair(latest,j.After))||(!EqualRepair(latestStage,j.StageBefore)&&!EqualRepair(latestStage,j.StageAfter)))
            throw new IOException("Workspace evidence changed");
        // Last cancellation point; the three writes below run without another check.
        ct.ThrowIfCancellationRequested();
        // Writes go stage evidence, then overlay journal, then the Completed recovery journal.
        // After a partial run, each earlier write matches the After value accepted above.
        state.Write(binding.Operation+".stage",j.StageAfter);checkpoint?.Invoke("WorkspaceStageSaved");
        state.Write(key,j.After);checkpoint?.Invoke("WorkspaceOverlaySaved");
        j.Phase="Completed";state.Write(WorkspaceRecoveryName,j);checkpoint?.Invoke("WorkspaceCompleted");
    }

    /// <summary>Returns completed liveries and runs selected mod uninstall before content-directory destruction.</summary>
    public void ContinueContentWithdrawal(string operation)
    {
        AdministrationRules.Hash(operation);
        // Both gates and the state-root pin are held until the method returns.
        using var _=new SynchronizationGate(stateRoot,operation);using var __=new OverlayGate(stateRoot,operation);
        using var ___=NativeFiles.PinAncestors(stateRoot);
        var record=state.Read<ContentWithdrawalReservation>(operation+".contentwithdraw")
            ??throw new IOException("Missing content withdrawal");ContentWithdrawalSafety.Validate(record,operation);RequireReservedReview(record);
        // Schema 3 is only set when finalization starts, so such a record belongs to
        // FinalizeContentWithdrawal.
        if(record.Schema==3)throw new IOException("Continue the content finalization instead");
        if(record.Phase=="Cancelled")throw new IOException("Content withdrawal was cancelled");
        var plan=state.Read<ContentWithdrawalReview>(operation+".contentreview")!.Plan;
        // Progress invariant. With 3 liveries, CompletedLiveries 4 throws, and so does
        // ContentsReturned with CompletedLiveries 2.
        if(record.CompletedLiveries>plan.Liveries.Count||record.Phase=="ContentsReturned"&&record.CompletedLiveries!=plan.Liveries.Count)
            throw new IOException("Invalid content withdrawal progress");
        // Already returned, so a repeated call does nothing.
        if(record.Phase=="ContentsReturned")return;
        if(record.Phase=="Queued")RevalidateContentWithdrawalCore(operation);
        using var versions=new VersionScope(stateRoot,operation,plan.RequiredTargets.Select(t=>t.Path),game);
        using var exposure=new ContentExecutionPermit(stateRoot,operation,plan.RequiredTargets.Select(t=>t.Path));
        using var exclusiveTargets=new OverlayPins();
        // Each required target must still have the directory identity recorded in the plan while
        // it is pinned.
        foreach(var t in plan.RequiredTargets)
        {exclusiveTargets.Add(NativeFiles.PinAncestors(t.Path));
            if(exclusiveTargets.Add(new DirectoryPin(t.Path))
                .Identity!=t.Identity)throw new IOException("Withdrawal target was replaced");}
        // Validate every bound child and queue identity before first child mutation.
        foreach(var b in plan.Versions)
        {
            // RequireContentEqual compares by hash of the Wire encoding, so any change to a bound
            // version-switch journal stops the run.
            RequireContentEqual(state.Read<ModVersionChangeJournal>(b.SwitchId+".modswitch"),b);ReadBaselines(b);
        }
        foreach(var childWithdrawal in plan.PreviousWithdrawals)
            RequireContentEqual(state.Read<ModWithdrawalJournal>(childWithdrawal.Operation+".modwithdraw"),childWithdrawal);
        // A missing child journal is created in memory with schema 1 when there are no standalone
        // mods, otherwise schema 2. It is saved only after every check passes.
        var withdrawal=state.Read<ModWithdrawalJournal>(operation+".modwithdraw")??new ModWithdrawalJournal
        {Schema=plan.Mods.Standalone.Count==0?1:2,Operation=operation,Plan=plan.Mods};
        ValidateWithdrawal(withdrawal);RequireContentEqual(withdrawal.Plan,plan.Mods);
        // While the reservation is still Queued, the child withdrawal must not have moved past
        // Requested.
        if(withdrawal.Operation!=operation||(record.Phase=="Queued"&&withdrawal.Phase!="Requested"))
            throw new IOException("Unexpected child withdrawal");
        var queue=state.Read<SynchronizationState>("sync.state")??new SynchronizationState();
        if(queue.Items==null||queue.Items.Count>ContentDependencyPlan.MaximumPackages)
            throw new IOException("Invalid withdrawal queue");
        // Each livery must match exactly one queue item. The returned objects are the live queue
        // entries, so later state changes write through to queue.
        var queueItems=plan.Liveries.Select(l=>FindWithdrawalItem(queue,l)).ToList();
        // A removal journal may exist only once execution has started, the mod withdrawal is
        // Completed and the index is at most CompletedLiveries. With CompletedLiveries 2, a
        // journal for index 3 throws.
        for(int i=0;i<plan.Liveries.Count;i++)
        {
            var livery=plan.Liveries[i];var removal=ReadContentRemoval(operation,livery);
            if(removal==null)
            {
                if(i<record.CompletedLiveries)throw new IOException("Missing completed removal");
                continue;
            }
            if(record.Phase!="Executing"||withdrawal.Phase!="Completed"||i>record.CompletedLiveries)
                throw new IOException("Removal precedes confirmed mod completion");
            // An unfinished removal, Prepared or Committed, is recovered before any new work
            // starts.
            if(removal.Phase=="Prepared"||removal.Phase=="Committed")
                ContentRemoval(operation,livery).RecoverForContentWithdrawal(
                    exposure,livery.Item.TargetRoot,livery.Ownership.PackageId);
            // Liveries already counted as done must be fully removed and marked Unmanaged in the
            // queue.
            if(i<record.CompletedLiveries)RequireReturnedLivery(operation,livery,queueItems[i]);
        }
        ContentMutationSafety.RequireNoPendingFiles(state);
        ContentMutationSafety.RequireNoPendingRemoval(state);
        if(withdrawal.Phase=="Completed")RequireReturnedMods(withdrawal);
        foreach(var target in withdrawal.Plan.RequiredTargets)
            RequireNoVersionChange(state,target,operation,true,default);
        foreach(var group in withdrawal.Plan.Groups)
            RequireNoGroupVersionChange(state,group.GroupId,operation,default);
        // Withdrawal work is prepared under the target pins before any mutation.
        var workItems=PrepareWithdrawalWork(withdrawal,exclusiveTargets);
        var liveryTargets=new List<OverlayPins>();
        // One pin set per livery is created even for finished ones, so liveryTargets[i] lines up
        // with plan.Liveries[i] in the removal loop. The sets sit inside exclusiveTargets, so they
        // are also disposed with it.
        for(int i=0;i<plan.Liveries.Count;i++)
        {
            var targetPins=exclusiveTargets.Add(new OverlayPins());
            liveryTargets.Add(targetPins);
            if(i<record.CompletedLiveries)continue;
            var livery=plan.Liveries[i];
            // The removal finished but the queue write did not, as after a stop between the
            // removal and the queue save. So the queue state is not required yet.
            if(ReadContentRemoval(operation,livery)is{Phase:"Completed"})
            {
                RequireReturnedLivery(operation,livery,queueItems[i],false);
                continue;
            }
            if(queueItems[i].State!="Installed")throw new IOException("Unreturned livery queue changed");
            RequireContentEqual(state.Read<PackageEvidence>(
                PackageStaging.Key(livery.Item.TargetRoot,livery.Ownership.PackageId)+".package"),
                livery.Ownership);
            targetPins.Add(NativeFiles.PinAncestors(livery.Ownership.TargetPath));
            if(targetPins.Add(new DirectoryPin(livery.Ownership.TargetPath)).Identity
                !=livery.Ownership.RootIdentity)throw new IOException("Livery root was replaced");
            // Only files marked InstalledByOPS are pinned, the same subset ReadContentRemoval
            // expects in the removal evidence.
            foreach(var expected in livery.Ownership.Files.Where(f=>f.InstalledByOPS))
            {
                var path=SafePaths.Resolve(livery.Ownership.TargetPath,expected.Path);
                targetPins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(path)!));
                targetPins.Add(new OwnedFilePin(path,expected));
            }
        }
        // First execution switches Queued to Executing under schema 2 before anything is removed.
        if(record.Phase=="Queued")
        {
            record.Schema=2;record.Phase="Executing";SaveContentExecution(record);
            checkpoint?.Invoke("ContentExecutionStarted");
        }
        // The child journal is saved only if no stored copy exists, so a stored one is not
        // overwritten.
        if(state.Read<ModWithdrawalJournal>(operation+".modwithdraw")==null)SaveWithdrawal(withdrawal);
        ApplyWithdrawalWork(withdrawal,workItems);
        for(int i=record.CompletedLiveries;i<plan.Liveries.Count;i++)
        {
            // This livery's pins are released just before its removal, so no validation pin stays
            // on files being deleted.
            var livery=plan.Liveries[i];liveryTargets[i].Dispose();
            if(ReadContentRemoval(operation,livery)
                is not {Phase:"Completed"})ContentRemoval(operation,livery).RemoveForContentWithdrawal(
                exposure,livery.Item.TargetRoot,livery.Ownership);
            RequireReturnedLivery(operation,livery,queueItems[i],false);
            // The queue item is marked Unmanaged before CompletedLiveries advances. A stop between
            // the two leaves a Completed removal that the earlier loop accepts with queueCommitted
            // false.
            queueItems[i].State="Unmanaged";
            state.Write("sync.state",queue);
            checkpoint?.Invoke("ContentExecutionQueue:"+i);
            record.CompletedLiveries=i+1;SaveContentExecution(record);
            checkpoint?.Invoke("ContentExecutionLivery:"+i);
        }
        record.Phase="ContentsReturned";SaveContentExecution(record);
        checkpoint?.Invoke("ContentExecutionReturned");
    }

    /// <summary>
    /// Every reservation write is validated first, so an inconsistent phase or count is never
    /// persisted.
    /// </summary>
    private void SaveContentExecution(ContentWithdrawalReservation record)
    {
        ContentWithdrawalSafety.Validate(record,record.Operation);
        state.Write(record.Operation+".contentwithdraw",record);
    }

    /// <summary>
    /// A null actual value always fails. Otherwise equality means equal hashes of the Wire
    /// encodings.
    /// </summary>
    private static void RequireContentEqual<T>(T? actual,T expected) where T:class
    {
        if(actual==null||Wire.Hash(Wire.Encode(actual))!=Wire.Hash(Wire.Encode(expected)))
            throw new IOException("Content execution evidence changed");
    }

    /// <summary>
    /// Requires exactly one queue item for the livery's target root and operation, in state
    /// Installed or Unmanaged. It is compared to the bound item with State ignored, by copying the
    /// bound State onto a decoded copy.
    /// </summary>
    private static PendingLivery FindWithdrawalItem(SynchronizationState queue,LiveryWithdrawalBinding livery)
    {
        var matches=queue.Items.Where(i=>i.TargetRoot==livery.Item.TargetRoot&&i.Operation==livery.Item.Operation).ToList();
        if(matches.Count!=1||matches[0].State!="Installed"&&matches[0].State!="Unmanaged")
            throw new IOException("Withdrawal queue context changed");
        var expected=Wire.DecodeMetadata<PendingLivery>(Wire.Encode(matches[0]));
        expected.State=livery.Item.State;RequireContentEqual(expected,livery.Item);
        return matches[0];
    }

    private static string ContentRemovalWork(LiveryWithdrawalBinding livery)
        =>SafePaths.Resolve(livery.Item.WorkRoot,"content-removals");
    /// <summary>
    /// Resumes in the directory that holds an existing removal journal's work folder; otherwise
    /// starts under content-removals in the livery's WorkRoot.
    /// </summary>
    private OwnedRemoval ContentRemoval(string operation,LiveryWithdrawalBinding livery)
    {
        var journal=ReadContentRemoval(operation,livery);
        return new(stateRoot,journal==null?ContentRemovalWork(livery):Path.GetDirectoryName(journal.Work)!,
            game,p=>checkpoint?.Invoke("ContentExecutionRemoval:"+livery.Ownership.PackageId+":"+p));
    }

    /// <summary>
    /// Accepts a removal journal from two places: content-removals with this operation, or
    /// content-withdrawal/operation with an empty or matching operation. Finished journals from
    /// elsewhere are ignored, and unfinished ones stop the run.
    /// </summary>
    private RemovalJournal? ReadContentRemoval(string operation,LiveryWithdrawalBinding livery)
    {
        var journal=state.Read<RemovalJournal>(PackageStaging.Key(livery.Item.TargetRoot,livery.Ownership.PackageId)+".removal");
        if(journal==null)return null;
        var workParent=Path.GetDirectoryName(journal.Work);
        bool mod=workParent==ContentRemovalWork(livery)&&journal.ContentWithdrawalOperation==operation;
        bool parent=workParent==SafePaths.Resolve(livery.Item.WorkRoot,"content-withdrawal/"+operation)
            &&(string.IsNullOrEmpty(journal.ContentWithdrawalOperation)||journal.ContentWithdrawalOperation==operation);
        if(!mod&&!parent)
        {
            if(journal.Phase is "Completed" or "RolledBack")return null;
            throw new IOException("Unrelated removal requires recovery");
        }
        AdministrationRules.Hash(Path.GetFileName(journal.Work));
        if(journal.TargetRoot!=livery.Item.TargetRoot||journal.Phase
            is not "Prepared" and not "Committed" and not "Completed" and not "RolledBack")
            throw new IOException("Invalid content removal child");
        // Expected evidence is the livery ownership with its file list reduced to InstalledByOPS
        // entries.
        var expected=Wire.DecodeMetadata<PackageEvidence>(Wire.Encode(livery.Ownership));
        expected.Files=expected.Files.Where(f=>f.InstalledByOPS).ToList();
        RequireContentEqual(journal.Evidence,expected);
        return journal;
    }

    /// <summary>
    /// By default the queue item must also be Unmanaged. Package evidence must equal a bare record
    /// holding only id, path, root identity and InstalledByOPS, with every other field at its
    /// default.
    /// </summary>
    private void RequireReturnedLivery(string operation,LiveryWithdrawalBinding livery,PendingLivery item,bool queueCommitted=true)
    {
        if(ReadContentRemoval(operation,livery)?.Phase !="Completed"||queueCommitted&&item.State!="Unmanaged")
            throw new IOException("Livery removal has not committed");
        var absent=new PackageEvidence{PackageId=livery.Ownership.PackageId,
            TargetPath=livery.Ownership.TargetPath,RootIdentity=livery.Ownership.RootIdentity,
            InstalledByOPS=true};
        RequireContentEqual(state.Read<PackageEvidence>(PackageStaging.Key(
            livery.Item.TargetRoot,livery.Ownership.PackageId)+".package"),absent);
    }

    /// <summary>
    /// Every group and standalone mod in the request must still match its plan and be Inactive.
    /// </summary>
    private void RequireReturnedMods(ModWithdrawalJournal request)
    {
        foreach(var expectedGroup in request.Plan.Groups)
        {
            var group=state.Read<ModGroupJournal>(expectedGroup.GroupId+".modgroup")
                ??throw new IOException("Missing returned group");
            RequireSameGroup(group,expectedGroup);
            if(group.Phase!="Inactive")throw new IOException("Completed withdrawal group is active");
        }
        foreach(var expected in request.Plan.Standalone)
        {
            var binding=ValidateStandalone(expected);
            var journal=state.Read<ModOverlayJournal>(PackageStaging.Key(
                expected.Overlay.TargetRoot,binding.Id)+".overlay")
                ??throw new IOException("Missing returned standalone mod");
            RequireSameStandalone(journal,expected);
            if(journal.Phase!="Inactive")throw new IOException("Completed standalone withdrawal is active");
        }
    }

    /// <summary>Fences true root death until the selected child registry and queues are committed once.</summary>
    public void FinalizeContentWithdrawal(string operation,string databasePath)
    {
        // Canonicalizes the database path before it is used to build or check the finalization
        // plan.
        AdministrationRules.Hash(operation);databasePath=CanonicalReviewPath(databasePath);
        using var _=new SynchronizationGate(stateRoot,operation);using var __=new OverlayGate(stateRoot,operation);
        using var ___=NativeFiles.PinAncestors(stateRoot);
        var record=state.Read<ContentWithdrawalReservation>(operation+".contentwithdraw")??throw new IOException("Missing content withdrawal");
        ContentWithdrawalSafety.Validate(record,operation);RequireReservedReview(record);
        if(record.Phase=="Completed")return;
        // Finalization may start or resume only after every livery has been returned.
        if(record.Phase is not "ContentsReturned" and not "Finalizing" and not "EvidenceRetired")
            throw new IOException("Content return must finish before finalization");
        var plan=state.Read<ContentWithdrawalReview>(operation+".contentreview")!.Plan;
        if(record.CompletedLiveries!=plan.Liveries.Count)throw new IOException("Incomplete livery return");
        using var versions=new VersionScope(stateRoot,operation,plan.RequiredTargets.Select(t=>t.Path),game);
        using var pins=new OverlayPins();
        foreach(var t in plan.RequiredTargets){pins.Add(NativeFiles.PinAncestors(t.Path));
            if(pins.Add(new DirectoryPin(t.Path)).Identity!=t.Identity)throw new IOException("Finalization target was replaced");}
        pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(databasePath)!));
        // The registry is opened read-only but shares write access, and the ledger must own the
        // handle. Its identity is then bound into the finalization plan.
        var registry=pins.Add(new FileStream(databasePath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite));
        if(!new LocalFileLedger(Path.GetDirectoryName(databasePath)!).Owns(registry.SafeFileHandle))throw new IOException("Unowned withdrawal registry");
        var registryIdentity=NativeFiles.Identity(registry.SafeFileHandle);
        using var sqlite=new StateStore(databasePath);
        var finalization=state.Read<ContentFinalizationPlan>(operation+".contentfinalize");
        // A plan is built only at ContentsReturned; later phases need the stored one.
        if(finalization==null)
        {
            if(record.Phase!="ContentsReturned")throw new IOException("Missing finalization evidence");
            finalization=BuildContentFinalization(record,plan,databasePath,registryIdentity,sqlite);
        }
        // A plan stored before the record reached Finalizing must still equal a freshly built one.
        if(record.Phase=="ContentsReturned"&&state.Read<ContentFinalizationPlan>(operation+".contentfinalize")!=null)
            RequireContentEqual(finalization,BuildContentFinalization(record,plan,databasePath,registryIdentity,sqlite));
        ValidateContentFinalization(finalization,record,plan,databasePath,registryIdentity);
        var finalizationHash=Wire.Hash(Wire.Encode(finalization));
        // Schema 3 records carry the plan hash saved when finalization started.
        if(record.Schema==3&&record.FinalizationHash!=finalizationHash)
            throw new IOException("Finalization evidence changed");
        // Resumes after the queue rewrite and EvidenceRetired save: only the registry completion
        // and the Completed save remain.
        if(record.Phase=="EvidenceRetired")
        {
            RequireFinalizationRetired(finalization);
            ReconcilePreparationWithdrawal(plan,finalization,false,true);
            sqlite.CompleteContentWithdrawal(operation,finalizationHash,
                finalization.RegistryTargets,checkpoint);
            record.Phase="Completed";SaveContentExecution(record);
            checkpoint?.Invoke("ContentFinalizationCompleted");return;
        }
        ReconcilePreparationWithdrawal(plan,finalization,false,false);
        ContentMutationSafety.RequireNoPendingFiles(state);
        ContentMutationSafety.RequireNoPendingRemoval(state);
        RequireNoRetirement(state,operation);
        var queue=state.Read<SynchronizationState>("sync.state")??new SynchronizationState();
        // Expected final queue is QueueBefore without each livery's item.
        var expectedQueue=Wire.DecodeMetadata<SynchronizationState>(Wire.Encode(finalization.QueueBefore));
        foreach(var livery in plan.Liveries)expectedQueue.Items.Remove(FindWithdrawalItem(expectedQueue,livery));
        // If the queue already equals that result, the rewrite happened, which is allowed only
        // while Finalizing with every final file and record gone. With no liveries both queues are
        // identical, so that case falls through to the QueueBefore check.
        if(Wire.Hash(Wire.Encode(queue))==Wire.Hash(Wire.Encode(expectedQueue))&&plan.Liveries.Count!=0)
        {
            if(record.Phase!="Finalizing"||finalization.Files.Concat(finalization.Records)
                .Any(f=>File.Exists(f.Path)||Directory.Exists(f.Path)))
                throw new IOException("Premature queue retirement");
            RequireFinalizationRetired(finalization);
        }
        else RequireContentEqual(queue,finalization.QueueBefore);
        // Without a stored retirement journal, one is decoded from the copy held in the plan.
        var authority=state.Read<ModRetirementJournal>(operation+".modretire")
            ??Wire.DecodeMetadata<ModRetirementJournal>(Wire.Encode(finalization.ModRetirement));
        RequireBoundRetirement(authority,finalization.ModRetirement);

        using(var evidencePins=new OverlayPins())
        {
            var finalFiles=PinContentFinalization(finalization,plan,evidencePins,record.Phase!="ContentsReturned");
            using(var childPins=new OverlayPins())
            {
                // A Completed retirement needs no child pins.
                var childFiles=authority.Phase=="Completed"?new List<OwnedFilePin>()
                    :PinRetirement(authority,childPins,finalization.Records);
                // First entry stores the plan, then moves to schema 3, the plan hash and
                // Finalizing before any evidence is retired or deleted.
                if(record.Phase=="ContentsReturned")
                {
                    if(authority.Phase!="Prepared")throw new IOException("Premature mod evidence retirement");
                    if(state.Read<ContentFinalizationPlan>(operation+".contentfinalize")==null)
                        state.Write(operation+".contentfinalize",finalization);
                    record.Schema=3;record.FinalizationHash=finalizationHash;record.Phase="Finalizing";
                    SaveContentExecution(record);checkpoint?.Invoke("ContentFinalizationStarted");
                }
                if(authority.Phase!="Completed")ApplyRetirement(authority,childFiles);
            }
            // Each final file is deleted while still pinned, then released, with an indexed
            // checkpoint per file.
            for(int i=0;i<finalFiles.Count;i++){finalFiles[i].Delete();finalFiles[i].Dispose();
                checkpoint?.Invoke("ContentFinalizationDeleted:"+i);}
        }
        ReconcilePreparationWithdrawal(plan,finalization,true,false);
        // Queue rewrite, EvidenceRetired, registry completion and Completed follow in that order,
        // so each stop point has a matching resume branch above.
        queue=expectedQueue;state.Write("sync.state",queue);checkpoint?.Invoke("ContentFinalizationQueue");
        record.Phase="EvidenceRetired";SaveContentExecution(record);
        checkpoint?.Invoke("ContentFinalizationEvidenceRetired");
        sqlite.CompleteContentWithdrawal(operation,finalizationHash,finalization.RegistryTargets,checkpoint);
        record.Phase="Completed";SaveContentExecution(record);
        checkpoint?.Invoke("ContentFinalizationCompleted");
    }
}
