/*
 * Validates version changes between mod group journals and queues confirmed withdrawals, all
 * through the shared `state` store rooted at `stateRoot`. Bound child overlay journals and
 * baselines are read back and checked against the signed manifests of a verified plan. Old and new
 * package layouts are compared path by path, and candidate staging is re-hashed against the stage
 * evidence and the manifest. Saved switch journals are validated by schema and phase, and any
 * switch that is neither Committed nor RolledBack blocks other work on its group or targets.
 * Withdrawal is two calls: PreviewWithdrawal, then QueueWithdrawal with that same reviewed plan.
 */
using System.Globalization;
using GALREDOR.Protocol;
using static GALREDOR.Protocol.ContentCapacity;
namespace GALREDOR.Infrastructure;
public sealed partial class ModGroupTransactions
{
    /// <summary>
    /// The overlay journal is looked up under the staging key for the binding's target root and
    /// package id plus ".overlay". It is validated before it is returned, so callers never receive
    /// an unchecked child.
    /// </summary>
    ModOverlayJournal ReadBoundChild(ModGroupJournal group,ModGroupBinding binding,VerifiedContentPlan plan)
    {
        ModOverlayJournal j=state.Read<ModOverlayJournal>(PackageStaging.Key(binding.TargetRoot,binding.PackageId)+".overlay") ?? throw new IOException("Missing bound package evidence");
        ValidateBoundChild(j,group,binding,plan);return j;
    }
    /// <summary>
    /// The child's signed document is verified with the group keys and its manifest is re-hashed.
    /// That hash must equal the ManifestHash of the plan entry with the same id. The id match here
    /// is exact, unlike the case-insensitive lookups elsewhere, and Single throws if the id is
    /// absent or repeated.
    /// </summary>
    internal static void ValidateBoundChild(ModOverlayJournal child,ModGroupJournal group,ModGroupBinding binding,VerifiedContentPlan plan)
    {
        var m=Wire.Verify<ContentManifest>(child.Document,group.Keys);ModOverlayTransactions.JournalManifest(child);
        if(child.GroupId!=group.GroupId||child.Operation!=binding.Operation||child.TargetRoot!=binding.TargetRoot||child.TargetRootIdentity!=binding.TargetIdentity||Wire.Hash(Wire.Encode(m))!=
            plan.Packages.ActivationOrder.Single(p=>p.Id==binding.PackageId).ManifestHash)throw new IOException("Package evidence differs from the version plan");
    }
    /// <summary>
    /// With instances set, the comparison goes to MatchInstanceLayout, which needs set changes or
    /// migration to be allowed. Otherwise every new binding is checked against every previous
    /// binding for reused operations, identity spelling, root moves and path overlaps.
    /// </summary>
    static void MatchLayout(ModGroupJournal previous,VerifiedContentPlan oldPlan,List<ModGroupBinding> selected,VerifiedContentPlan newPlan,bool allowSetChanges,bool migration,bool instances=false)
    {if(instances){if(!allowSetChanges&&!migration)throw new IOException("Instance target change needs an explicit instance migration plan");MatchInstanceLayout(previous,oldPlan,selected,newPlan,migration,false);return;}
        // When set changes are not allowed, the ids must match exactly in count and membership.
        // For example, previous {A,B} with selected {A,C} is rejected.
        if(!allowSetChanges&&(selected.Count!=previous.Packages.Count||selected.Any(b=>!previous.Packages.Any(p=>p.PackageId==b.PackageId))))throw new IOException("Schema 1 cannot describe package-set changes");
        // The dictionaries ignore case, so ToDictionary throws if two plan ids differ only in
        // case.
        var oldSelection=oldPlan.Packages.ActivationOrder.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
        var newSelection=newPlan.Packages.ActivationOrder.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
        foreach(var b in selected)
        {
            // A new binding may not reuse any previous operation name, so old staging directories
            // are never shared with the candidate.
            if(previous.Packages.Any(p=>p.Operation==b.Operation))throw new IOException("Version change needs fresh staging");var next=newSelection[b.PackageId];
            // Paths are given forward slashes before any Overlaps call, so both sides compare in
            // one form.
            var newPath=SafePaths.Resolve(b.TargetRoot,next.Root).Replace('\\','/');
            foreach(var a in previous.Packages)
            {
                var old=oldSelection[a.PackageId];var path=SafePaths.Resolve(a.TargetRoot,old.Root).Replace('\\','/');
                // This check runs for every pair, not only for the same package. Without
                // migration, two entries with the same plan Target but different target roots are
                // rejected.
                if(!migration&&old.Target==next.Target&&!a.TargetRoot.Equals(b.TargetRoot,StringComparison.OrdinalIgnoreCase))throw new IOException("Target migration requires a separate migration plan");
                if(a.PackageId.Equals(b.PackageId,StringComparison.OrdinalIgnoreCase))
                {
                    // Ids that match ignoring case but not exactly are rejected. For example,
                    // "ModA" against "moda" fails here.
                    if(a.PackageId!=b.PackageId)throw new IOException("Package identity spelling must stay unchanged");
                    // `same` needs exact equality of root, target and target root. Any difference
                    // counts as a migration, even a change only in case.
                    bool same=old.Root==next.Root&&old.Target==next.Target&&a.TargetRoot==b.TargetRoot;if(!same&&!migration)throw new IOException("Retained roots and targets need an explicit migration");
                    // A migrated package's new location must not overlap its old one, or moving
                    // the content would overwrite its own source.
                    if(!same&&ContentClient.Overlaps(newPath,path))throw new IOException("Migrated source and destination must not overlap");
                }else if(ContentClient.Overlaps(newPath,path))throw new IOException("Cross-version package root takeover is not supported");
                // Each side's staging work root must stay clear of the other side's content path.
                if(ContentClient.Overlaps(newPath,a.WorkRoot.Replace('\\','/'))||ContentClient.Overlaps(path,b.WorkRoot.Replace('\\','/')))throw new IOException("Cross-version staging overlaps a content target");
            }
        }}
    /// <summary>
    /// The checks repeat at the physical level, using locations captured with the pins rather than
    /// path text. Old and new content may not alias, destinations may not overlap each other, and
    /// no content may touch a work root or `stateRoot`.
    /// </summary>
    void RequireSeparateMigrationLocations(ModGroupJournal previous,VerifiedContentPlan oldPlan,List<ModGroupBinding> selected,VerifiedContentPlan newPlan,OverlayPins pins)
    {
        var old=previous.Packages.Select(b=>MigrationLocation.Capture(SafePaths.Resolve(b.TargetRoot,oldPlan.Packages.ReadManifest(b.PackageId).Root),pins)).ToList();
        var next=selected.Select(b=>MigrationLocation.Capture(SafePaths.Resolve(b.TargetRoot,newPlan.Packages.ReadManifest(b.PackageId).Root),pins)).ToList();
        var protectedState=previous.Packages.Concat(selected).Select(b=>b.WorkRoot).Concat([stateRoot]).Distinct(StringComparer.OrdinalIgnoreCase).Select(p=>MigrationLocation.Capture(p,pins)).ToList();
        // Index i of `old` lines up with previous.Packages[i] because Select keeps order. A pair
        // is exempt only when it is the same package id at an identical Path.
        for(int i=0;i<old.Count;i++)for(int j=0;j<next.Count;j++)if(!(previous.Packages[i].PackageId==selected[j].PackageId&&old[i].Path==next[j].Path)&&old[i].Overlaps(next[j]))
                throw new IOException("Migration locations alias or overlap physically");
        // ReferenceEquals only skips comparing a capture with itself. Two separate captures of one
        // path still overlap and are rejected.
        foreach(var a in next)foreach(var b in next)if(!ReferenceEquals(a,b)&&a.Overlaps(b))throw new IOException("Migration destinations overlap physically");
        foreach(var location in old.Concat(next))if(protectedState.Any(location.Overlaps))throw new IOException("Migration content overlaps private state or staging physically");
    }
    void VerifyCandidateStaging(ModGroupJournal candidate,VerifiedContentPlan plan)
    {
        // Progress counts files: the total is the sum of manifest file counts over all candidate
        // bindings, and it goes up by one per verified file.
        int done=0,total=candidate.Packages.Sum(b=>plan.Packages.ReadManifest(b.PackageId).Files.Count);
        ReportApplication("VerifyStaging",done,total);
        var selection=
            plan.Packages.ActivationOrder.ToDictionary(p=>p.Id,StringComparer.OrdinalIgnoreCase);
        // Every target is checked against private state before any staging directory is opened.
        foreach(var bind in candidate.Packages)if(ContentClient.Overlaps(SafePaths.Resolve(bind.TargetRoot,selection[bind.PackageId].Root).Replace('\\','/'),stateRoot.Replace('\\','/')))
                throw new IOException("Candidate target overlaps private state");
        foreach(var bind in candidate.Packages)
        {var m=plan.Packages.ReadManifest(bind.PackageId);var path=SafePaths.Resolve(bind.WorkRoot,bind.Operation+"/new");var original=SafePaths.Resolve(bind.WorkRoot,bind.Operation+"/originals");
            // An existing originals entry, file or directory, means the operation has already gone
            // past staging.
            if(Directory.Exists(original)||File.Exists(original))throw new IOException("Candidate operation already used");
            // Work and target roots must share a path root, compared ignoring case.
            if(!string.Equals(Path.GetPathRoot(bind.WorkRoot),Path.GetPathRoot(bind.TargetRoot),StringComparison.OrdinalIgnoreCase))throw new IOException("Candidate staging must be on the target volume");
            // The ancestors and the new directory stay pinned for this binding, so the root
            // identity compared below is the identity of the pinned directory.
            using var ancestorPins=NativeFiles.PinAncestors(path);using var root=new DirectoryPin(path);
            // The stage proof is stored as the operation name plus ".stage". Without it there is
            // nothing to verify against, and the failure records the expected file count.
            var r=state.Read<PackageEvidence>(bind.Operation+".stage") ?? throw new ContentEvidenceException(new Protocol.LocalFailureEvidence{Kind="StageProofMissing",PackageId=bind.PackageId,ExpectedFiles=m.Files.Count});
            // The proof must claim ownership and match the package, version, exact staging path,
            // pinned identity and file count. Each flag in the evidence records which of these
            // differed.
            if(!r.InstalledByOPS||r.PackageId!=bind.PackageId||r.Version!=m.Version||r.TargetPath!=path||r.RootIdentity!=root.Identity||r.Files.Count!=m.Files.Count)throw new ContentEvidenceException(new Protocol.LocalFailureEvidence{Kind="StageMetadataMismatch",
                PackageId=bind.PackageId,ExpectedFiles=m.Files.Count,ActualFiles=r.Files.Count,OwnershipMissing=!r.InstalledByOPS,PackageMismatch=r.PackageId!=bind.PackageId,VersionMismatch=r.Version!=m.Version,TargetMismatch=r.TargetPath!=path,
                IdentityMismatch=r.RootIdentity!=root.Identity});
            // The file and its parent chain are pinned before comparing. The pinned evidence must
            // match both the stage proof and the manifest hash and size.
            foreach(var file in m.Files){var full=SafePaths.Resolve(path,file.Path);
                {using var parents=NativeFiles.PinAncestors(Path.GetDirectoryName(full));using var pin=new OverlayFilePin(full,file.Path,true);
                // SingleOrDefault throws if the proof lists the same path twice. A missing record
                // sets FileProofMissing and also IdentityMismatch.
                var p=r.Files.SingleOrDefault(x=>x.Path==file.Path);if(p==null||!p.InstalledByOPS||pin.Evidence.Identity!=p.Identity||pin.Evidence.Hash!=p.Hash||pin.Evidence.Size!=p.Size||
                    pin.Evidence.Hash!=file.Sha256||pin.Evidence.Size!=file.Size)
                    throw new ContentEvidenceException(new Protocol.LocalFailureEvidence{Kind="StageBytesMismatch",PackageId=bind.PackageId,
                    FileKey=Wire.Hash(System.Text.Encoding.UTF8.GetBytes(file.Path)),ExpectedSize=file.Size,ActualSize=pin.Evidence.Size,ExpectedHash=file.Sha256.ToLowerInvariant(),ActualHash=pin.Evidence.Hash.ToLowerInvariant(),
                    OwnershipMissing=p!=null&&!p.InstalledByOPS,FileProofMissing=p==null,IdentityMismatch=p==null||pin.Evidence.Identity!=p.Identity});}
                ReportApplication("VerifyStaging",++done,total);}}
    }
    /// <summary>
    /// The index is padded to four invariant digits. For example, switch "s1" with i=7 gives
    /// "s1.0007.modbaseline".
    /// </summary>
    static string BaselineName(string switchId,int i)=>switchId+"."+i.ToString("D4",CultureInfo.InvariantCulture)+".modbaseline";
    /// <summary>
    /// Baseline i belongs to Previous.Packages[i]. Each one must exist, hash to its marker, be
    /// Active, match the binding, and carry the manifest hash from the previous plan.
    /// </summary>
    List<ModOverlayJournal> ReadBaselines(ModVersionChangeJournal journal)
    {
        var result=new List<ModOverlayJournal>();var plan=Validate(journal.Previous);
        for(int i=0;i<journal.Baselines.Count;i++)
        {
            var marker=journal.Baselines[i];var binding=journal.Previous.Packages[i];
            var ov=state.Read<ModOverlayJournal>(BaselineName(journal.SwitchId,i)) ?? throw new IOException("Missing immutable baseline");
            if(Wire.Hash(Wire.Encode(ov))!=marker.Hash||ov.Phase!="Active"||ov.GroupId!=journal.Previous.GroupId||ov.Operation!=binding.Operation||ov.TargetRoot!=binding.TargetRoot||ov.TargetRootIdentity!=binding.TargetIdentity||
                Wire.Hash(Wire.Encode(Wire.Verify<ContentManifest>(ov.Document,journal.Previous.Keys)))!=plan.Packages.ActivationOrder.Single(p=>p.Id==binding.PackageId).ManifestHash)
                throw new IOException("Immutable baseline was changed");result.Add(ov);
        }return result;
    }
    /// <summary>
    /// After validating `actual`, the schema and group id are compared directly, and snapshot,
    /// packages and keys are compared by the hashes of their encodings.
    /// </summary>
    static void RequireSameGroup(ModGroupJournal actual,ModGroupJournal expected)
    {Validate(actual);if(actual.Schema!=expected.Schema||actual.GroupId!=expected.GroupId||Wire.Hash(Wire.Encode(actual.Snapshot))!=Wire.Hash(Wire.Encode(expected.Snapshot))||
        Wire.Hash(Wire.Encode(actual.Packages))!=Wire.Hash(Wire.Encode(expected.Packages))||Wire.Hash(Wire.Encode(actual.Keys))!=Wire.Hash(Wire.Encode(expected.Keys)))throw new IOException("Version group differs from saved switch");}
    static void ValidateSwitch(ModVersionChangeJournal journal)
    {
        // Schemas 11 to 14 go to ValidateDeltaSelection. Everything else must be schema 1 to 10
        // and in one of the five listed phases.
        AdministrationRules.Hash(journal.SwitchId);if(journal.Schema is 11 or 12 or 13 or 14){ValidateDeltaSelection(journal);return;}if((journal.Schema is <1 or >10)||((string[])["Prepared","PreviousReturned","RollingBack","Committed","RolledBack"]).Contains(journal.Phase)==false)throw new IOException("Unknown version change state");
        var previous=Validate(journal.Previous);var candidate=Validate(journal.Candidate);
        // Switch schema 8 or newer must go with a schema-5 candidate, and a schema-5 previous
        // needs switch schema 8 or newer. For example, switch 9 with a schema-4 candidate fails.
        if((journal.Schema >=8)!=(journal.Candidate.Schema==5)||(journal.Previous.Schema==5&&journal.Schema<8))throw new IOException("Shared content needs its own switch schema");
        // An empty previous or candidate package set is allowed only from schema 3.
        if(journal.Previous.Packages.Count==0||journal.Candidate.Packages.Count==0){if(journal.Schema<3)throw new IOException("Empty version states require schema 3 or newer");}
        // The relocation schemas 5, 6, 7, 9 and 10 skip the rule that the candidate revision must
        // be greater. There must be one baseline per previous package.
        if(journal.Previous.Phase!="Active"||journal.Candidate.Phase!="Activating"||journal.Previous.GroupId==journal.Candidate.GroupId||
           ((journal.Schema!=5 && journal.Schema!=6 && journal.Schema!=7 && journal.Schema!=9 && journal.Schema!=10)&& candidate.Revision<=previous.Revision)||journal.Baselines==null||journal.Baselines.Count!=journal.Previous.Packages.Count)throw new IOException("Invalid version change plan");
        // Relocations keep the exact signed snapshot and keys. Schema 5 is a local move, 6 and 9
        // change the selection, and 7 and 10 move instances with candidate schema 4 or 5.
        if(journal.Schema is 5 or 6 or 7 or 9 or 10)
        {
            if(Wire.Hash(Wire.Encode(journal.Previous.Snapshot))!=Wire.Hash(Wire.Encode(journal.Candidate.Snapshot))||
               Wire.Hash(Wire.Encode(journal.Previous.Keys))!=Wire.Hash(Wire.Encode(journal.Candidate.Keys)))throw new IOException("Local relocation must retain the exact signed snapshot and trust evidence");
            if(journal.Schema==5)RequireLocalMove(journal.Previous,journal.Candidate.Packages);else if(journal.Schema==6||journal.Schema==9)RequireSelectionChange(journal.Previous,journal.Candidate.Packages);
            else{if(journal.Candidate.Schema!=(journal.Schema==10?5:4))throw new IOException("Instance relocation requires its matching instance candidate");RequireLocalInstanceMove(journal.Previous,journal.Candidate.Packages);}
        }
        // Set changes are allowed for schema 2 or newer except 5. Migration is allowed for 4, 5, 7
        // and 10. The instance path is taken when either group has schema 4 or newer.
        MatchLayout(journal.Previous,previous,journal.Candidate.Packages,candidate,journal.Schema >=2&&!(journal.Schema==5),journal.Schema is 4 or 5 or 7 or 10,(journal.Previous.Schema>= 4)||! (journal.Candidate.Schema<4));
        // Markers must follow the previous package order exactly, and each hash is passed through
        // AdministrationRules.Hash.
        for(int i=0;i<journal.Baselines.Count;i++){var marker=journal.Baselines[i];AdministrationRules.Hash(marker.Hash);if(marker.PackageId!=journal.Previous.Packages[i].PackageId)throw new IOException("Baseline order differs");}
    }
    static void RequireSelectionChange(ModGroupJournal previous,List<ModGroupBinding> selected)
    {
        // Set equality ignores case, so {A,B} against {b,a} counts as unchanged and is rejected.
        if(new HashSet<string>(previous.Packages.Select(p=>p.PackageId),StringComparer.OrdinalIgnoreCase).SetEquals(selected.Select(p=>p.PackageId)))
            throw new IOException("Selection change requires a different active package set");
    }
    static void RequireLocalMove(ModGroupJournal previous,List<ModGroupBinding> selected)
    {
        // The set must be nonempty and match exactly. At least one binding must then change its
        // target root, compared ignoring case.
        if(previous.Packages.Count==0||selected.Count!=previous.Packages.Count||selected.Any(b=>!previous.Packages.Any(p=>p.PackageId==b.PackageId)))
            throw new IOException("Local relocation requires the exact nonempty active package set");
        if(!selected.Any(b=>!previous.Packages.Single(p=>p.PackageId==b.PackageId).TargetRoot.Equals(b.TargetRoot,StringComparison.OrdinalIgnoreCase))) throw new IOException("Local relocation requires a different confirmed target");
    }
    static void RequireNoGroupVersionChange(ProtectedLocalState state,string groupId,string? allowed=null,CancellationToken ct=default)
    {
        // Every stored switch is validated, so a malformed one also blocks the group. A switch
        // blocks when it is open, is not the allowed one, and names this group as previous or
        // candidate.
        ct.ThrowIfCancellationRequested();RequireNoLocationRecovery(state);RequireNoWithdrawal(state,null,groupId,allowed);
        foreach(var j in state.ReadAll<ModVersionChangeJournal>(".modswitch")){ct.ThrowIfCancellationRequested();ValidateSwitch(j);if(j.SwitchId!=allowed&&j.Phase!="Committed"&&j.Phase!="RolledBack"&&(j.Previous.GroupId==groupId||j.Candidate.GroupId==groupId))throw new IOException("Group awaits version change recovery");}
    }
    internal static void RequireNoVersionChange(ProtectedLocalState state,string root,string? allowed=null,bool checkLegacy=true,CancellationToken ct=default)
    {
        // Matching is by target path overlap rather than group. With checkLegacy, pending file and
        // removal records under the root block as well.
        ct.ThrowIfCancellationRequested();RequireNoWithdrawal(state,root,null,allowed);
        if(checkLegacy){ContentMutationSafety.RequireNoPendingFiles(state,root);ContentMutationSafety.RequireNoPendingRemoval(state,root);}
        foreach(var j in state.ReadAll<ModVersionChangeJournal>(".modswitch")){ct.ThrowIfCancellationRequested();ValidateSwitch(j);if(j.SwitchId!=allowed&&j.Phase!="Committed"&&j.Phase!="RolledBack"&&j.Previous.Packages.Concat(j.Candidate.Packages).Any(b=>ContentClient.Overlaps(b.TargetRoot.Replace('\\','/'),root.Replace('\\','/'))))throw new IOException("Target awaits version change recovery");}
    }
    void SaveSwitch(ModVersionChangeJournal journal)
    {ValidateSwitch(journal);if(Wire.Encode(journal).Length>MetadataBytes)throw new IOException("Version change journal exceeds recovery limit");state.Write(journal.SwitchId+".modswitch",journal);}
    /// <summary>
    /// The plan is built while holding the overlay gate with the state root's ancestors pinned.
    /// </summary>
    public ModWithdrawalPlan PreviewWithdrawal(IEnumerable<string> targets,string purpose){using(new OverlayGate(stateRoot))using(NativeFiles.PinAncestors(stateRoot)) return BuildWithdrawalPlan(targets,purpose);}
    public void QueueWithdrawal(string operation,ModWithdrawalPlan reviewed,bool confirmed)
    {
        // The reviewed plan is round-tripped through encode and decode, so it is compared in its
        // normalized form.
        if(!confirmed)throw new InvalidOperationException("Management withdrawal requires explicit confirmation");AdministrationRules.Hash(operation);reviewed=Wire.DecodeMetadata<ModWithdrawalPlan>(Wire.Encode(reviewed));
        using(new OverlayGate(stateRoot)){using var parent=NativeFiles.PinAncestors(stateRoot);
            RequireUnretiredWithdrawal(state,operation);
            if(state.Read<ModWithdrawalJournal>(operation+".modwithdraw")!=null)throw new IOException("Withdrawal operation already exists; resume it instead");
            // The plan is rebuilt from the reviewed targets and purpose. Any difference in its
            // hash means state changed since the preview.
            var current=BuildWithdrawalPlan(reviewed.RequestedTargets,reviewed.Purpose);
            if(Wire.Hash(Wire.Encode(current))!=Wire.Hash(Wire.Encode(reviewed)))throw new IOException("Mod state changed since preview; review the new scope");
            if(current.RequiredTargets.Any(p=>!current.RequestedTargets.Contains(p,StringComparer.OrdinalIgnoreCase)))throw new IOException("Dependent group spans additional targets; explicit scope confirmation is required");
            // Schema 1 is used when the plan has no standalone entries, and 2 otherwise.
            SaveWithdrawal(new ModWithdrawalJournal{Schema=current.Standalone.Count==0?1:2,
                Operation=operation,Plan=current});}}
}
