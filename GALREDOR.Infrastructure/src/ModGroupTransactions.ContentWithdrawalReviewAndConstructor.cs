/*
 * Reviews and confirms content withdrawal. It builds a plan that covers every target root
 * connected to the requested ones, stores that plan under the operation, and later rebuilds it to
 * detect drift. ConfirmContentWithdrawal and RevalidateContentWithdrawal both hold the
 * synchronization gate, the overlay gate and the ancestor pins on the state root while
 * BuildContentWithdrawal runs. Each then compares wire-encoded hashes of the rebuilt plan with the
 * supplied or stored one. BuildContentWithdrawal grows the scope to a fixed point across group
 * journals, version switches, earlier withdrawals and preparation queues, then checks livery
 * ownership evidence and records directory identities. The constructor and activation entry points
 * route to ActivateLoggedCore under a diagnostic trace.
 */
namespace GALREDOR.Infrastructure;

using GALREDOR.Protocol;

public sealed partial class ModGroupTransactions {
    public void ConfirmContentWithdrawal(string operation, ContentWithdrawalPlan reviewed, bool confirmed) {
        // Confirmation is checked before any state is read or any gate is taken.
        if (!confirmed) throw new InvalidOperationException("Content withdrawal needs explicit confirmation");
        // The caller's plan is encoded and decoded, so later steps work on the wire form rather
        // than on the caller's instance.
        AdministrationRules.Hash(operation); reviewed=Wire.DecodeMetadata<ContentWithdrawalPlan>(Wire.Encode(reviewed));
        // All three disposables stay held until the method returns and are released in reverse
        // order.
        using var sync=new SynchronizationGate(stateRoot); using var gate=new OverlayGate(stateRoot); using var pins=NativeFiles.PinAncestors(stateRoot);
        // A review record is written once per operation, so a repeated operation name fails here.
        if (state.Read<ContentWithdrawalReview>(operation+".contentreview")!=null) throw new IOException("Review identity already exists");
        // The rebuild uses this instance's current keys as livery trust. A reviewed plan whose
        // LiveryKeys differ therefore encodes differently and fails the hash check below.
        ValidateContentReviewPlan(reviewed); var actual=BuildContentWithdrawal(reviewed.RequestedTargets,reviewed.Purpose,keys.ToDictionary(p=>p.Key,p=>p.Value));
        // Any change in targets, identities, liveries, versions or preparations since the preview
        // changes the encoding and rejects the confirmation.
        if (Wire.Hash(Wire.Encode(actual))!=Wire.Hash(Wire.Encode(reviewed))) throw new IOException("Content changed since preview");
        // Every required target must be among the requested ones, compared case-insensitively. For
        // example, requesting only A when a group binds A and B makes B required, so the call
        // fails until B is requested too.
        if (actual.RequiredTargets.Any(t=>!actual.RequestedTargets.Contains(t.Path,StringComparer.OrdinalIgnoreCase))) throw new IOException("Connected content needs explicit confirmation of all required targets");
        // Revalidation later demands Schema 1 and Phase "Reviewed", which this initializer does
        // not set explicitly.
        state.Write(operation+".contentreview",new ContentWithdrawalReview{Operation=operation,Plan=actual});
    }
    /// <summary>
    /// Takes the same gates as confirmation, then rebuilds the stored plan.
    /// </summary>
    public ContentWithdrawalPlan RevalidateContentWithdrawal(string operation) {
        AdministrationRules.Hash(operation); using var sync=new SynchronizationGate(stateRoot); using var gate=new OverlayGate(stateRoot); using var pins=NativeFiles.PinAncestors(stateRoot); return RevalidateContentWithdrawalCore(operation);
    }
    /// <summary>
    /// The caller must already hold the gates and pins taken by RevalidateContentWithdrawal.
    /// </summary>
    private ContentWithdrawalPlan RevalidateContentWithdrawalCore(string operation) {
        var review=state.Read<ContentWithdrawalReview>(operation+".contentreview")??throw new IOException("Missing reviewed content scope");
        if (review.Schema!=1||review.Phase!="Reviewed"||review.Operation!=operation) throw new IOException("Invalid content review");
        ValidateContentReviewPlan(review.Plan);
        // Rebuilds with the stored LiveryKeys, so a later change to the instance keys does not by
        // itself make the review stale.
        var actual=BuildContentWithdrawal(review.Plan.RequestedTargets,review.Plan.Purpose,review.Plan.LiveryKeys);
        if (actual.RequiredTargets.Any(t=>!actual.RequestedTargets.Contains(t.Path,StringComparer.OrdinalIgnoreCase))||Wire.Hash(Wire.Encode(actual))!=Wire.Hash(Wire.Encode(review.Plan))) throw new IOException("Reviewed content scope is stale");
        return actual;
    }
    private ContentWithdrawalPlan BuildContentWithdrawal(IEnumerable<string> targets,string purpose,Dictionary<string,PublicKey> trust) {
        // Withdrawal review is refused while file or removal operations are pending.
        ContentMutationSafety.RequireNoPendingFiles(state); ContentMutationSafety.RequireNoPendingRemoval(state);
        var requested=BuildWithdrawalPlan(targets,purpose).RequestedTargets; var scope=new HashSet<string>(requested,StringComparer.OrdinalIgnoreCase); var groupIds=new HashSet<string>();
        // Journals are sorted ordinally, so the plan's lists, and therefore its encoding and hash,
        // are reproducible.
        List<ModGroupJournal> groups=[.. state.ReadAll<ModGroupJournal>(".modgroup").OrderBy(g=>g.GroupId,StringComparer.Ordinal)];
        List<ModVersionChangeJournal> switches=[.. state.ReadAll<ModVersionChangeJournal>(".modswitch").OrderBy(v=>v.SwitchId,StringComparer.Ordinal)];
        List<ModWithdrawalJournal> withdrawals=[.. state.ReadAll<ModWithdrawalJournal>(".modwithdraw").OrderBy(w=>w.Operation,StringComparer.Ordinal)];
        var sync=state.Read<SynchronizationState>("sync.state")??new();
        var preparation=ReadPreparationQueues();
        // The inventory size is capped at the same limit the scope expansion uses.
        if (sync.Items==null||sync.Items.Count>ContentDependencyPlan.MaximumPackages) throw new IOException("Invalid synchronization inventory");
        foreach (var group in groups) Validate(group); foreach (var change in switches) ValidateSwitch(change);
        // Any earlier withdrawal that has not reached Completed blocks a new review.
        foreach (var withdrawal in withdrawals) { ValidateWithdrawal(withdrawal); if (withdrawal.Phase!="Completed") throw new IOException("Finish pending mod withdrawal first"); }
        List<string> pendingRoots; using(var pins=new OverlayPins()) {
            // Collects every root recorded by groups, overlays, synchronization items, earlier
            // withdrawals and preparation queues, without duplicates by case.
            pendingRoots=[.. groups.SelectMany(g=>g.Packages).Select(b=>b.TargetRoot).Concat(state.ReadAll<ModOverlayJournal>(".overlay").Select(o=>o.TargetRoot)).Concat(sync.Items.Select(i=>i.TargetRoot)).Concat(withdrawals.SelectMany(w=>w.Plan.RequiredTargets)).Concat(preparation.SelectMany(q=>QueueTargets(q,groups)))
                .Distinct(StringComparer.OrdinalIgnoreCase)];
            // A requested path that overlaps a recorded root must equal it exactly. For example,
            // requesting C:\Games\Mods\A while C:\Games\Mods is recorded throws.
            foreach (var target in requested) { var location=MigrationLocation.Capture(target,pins); foreach (var root in pendingRoots) if (!(target.Equals(root,StringComparison.OrdinalIgnoreCase))&&location.Overlaps(MigrationLocation.Capture(root,pins))) throw new IOException("Use the exact recorded target root; an alias or partial target cannot define content scope"); }
        }
        // Uninstall puts every synchronized root in scope from the start.
        if (purpose=="Uninstall") foreach (var item in sync.Items) scope.Add(CanonicalReviewPath(item.TargetRoot));
        // Repeats until neither set grows. Both sets only grow, and the size check below bounds
        // them, so the loop ends. For example, R1 pulls in group G1 with R2, and a switch tying G1
        // to G2 then pulls in G2's roots on the next pass.
        int count; do { count=scope.Count+groupIds.Count;
            foreach (var group in groups.Where(g=>purpose=="Uninstall"||groupIds.Contains(g.GroupId)||g.Packages.Any(b=>scope.Contains(b.TargetRoot)))) { groupIds.Add(group.GroupId); foreach (var binding in group.Packages) scope.Add(binding.TargetRoot); }
            // A switch touching either side brings in both its previous and candidate groups.
            foreach (var change in switches.Where(v=>purpose=="Uninstall"||new[]{v.Previous,v.Candidate}.Any(g=>groupIds.Contains(g.GroupId)||g.Packages.Any(b=>scope.Contains(b.TargetRoot))))) foreach (var group in new[]{change.Previous,change.Candidate}) { groupIds.Add(group.GroupId); foreach (var binding in group.Packages) scope.Add(binding.TargetRoot); }
            foreach (var withdrawal in withdrawals.Where(w=>purpose=="Uninstall"||w.Plan.RequiredTargets.Any(scope.Contains)||w.Plan.Groups.Any(g=>groupIds.Contains(g.GroupId)))) { foreach (var target in withdrawal.Plan.RequiredTargets) scope.Add(target); foreach (var group in withdrawal.Plan.Groups) groupIds.Add(group.GroupId); }
            foreach (var item in preparation) if (purpose=="Uninstall"||QueueTargets(item,groups).Any(scope.Contains)) foreach (var target in QueueTargets(item,groups)) scope.Add(target);
            // The cap is applied on each pass, so a runaway expansion stops early.
            if (scope.Count>ContentDependencyPlan.MaximumPackages||groupIds.Count>ContentDependencyPlan.MaximumPackages) throw new IOException("Content review scope is too large");
        } while (count!=scope.Count+groupIds.Count);
        // PreviousWithdrawals uses the same filter as the expansion loop, so it lists exactly the
        // withdrawals that fed the scope.
        var plan=new ContentWithdrawalPlan { Purpose=purpose,RequestedTargets=requested,Mods=BuildWithdrawalPlan(scope,purpose,groupIds),LiveryKeys=trust,
            PreviousWithdrawals=withdrawals.Where(w=>purpose=="Uninstall"||w.Plan.RequiredTargets.Any(scope.Contains)||w.Plan.Groups.Any(g=>groupIds.Contains(g.GroupId))).ToList(),Versions=switches.Where(v=>groupIds.Contains(v.Previous.GroupId)||groupIds.Contains(v.Candidate.GroupId)).ToList() };
        // Records the state root's directory identity so a replaced state directory gives a
        // different plan.
        using(var root=new DirectoryPin(stateRoot,false,false)) plan.StateIdentity=root.Identity;
        // Targets required by the mod plan join the scope before the livery checks and identity
        // capture.
        foreach (var target in plan.Mods.RequiredTargets) scope.Add(target);
        // Every version switch in the plan must be settled as Committed or RolledBack before its
        // baselines are read.
        foreach (var version in plan.Versions) { if (version.Phase!="Committed"&&version.Phase!="RolledBack") throw new IOException("Finish version recovery before reviewing content"); ReadBaselines(version); }
        plan.Preparations=InspectPreparations(preparation.Where(q=>purpose=="Uninstall"||QueueTargets(q,groups).Any(scope.Contains)).ToList(),groups,switches,true);
        // Schema 2 marks a plan with preparations, matching the rule in ValidateContentReviewPlan.
        if (plan.Preparations!=null) plan.Schema=2;
        var liveryContexts=new HashSet<string>(StringComparer.OrdinalIgnoreCase); var liveryTrust=new OPSConfiguration { TrustedKeys=trust };
        // Items are visited in a fixed order, so plan.Liveries is built deterministically.
        foreach (var item in sync.Items.OrderBy(i=>i.TargetRoot,StringComparer.Ordinal).ThenBy(i=>i.Operation,StringComparer.Ordinal)) {
            if (!scope.Contains(item.TargetRoot)) continue;
            CanonicalReviewPath(item.TargetRoot); CanonicalReviewPath(item.WorkRoot); AdministrationRules.Hash(item.Operation);
            if (item.State!="Installed"&&item.State!="Unmanaged") throw new IOException("Finish livery synchronization before reviewing content");
            // A malformed signature encoding is reported as invalid data, not as a format error.
            ContentManifest manifest; try{ manifest=ContentClient.ValidateLivery(item.Manifest,liveryTrust); }catch(FormatException ex){ throw new InvalidDataException("Invalid encoded livery signature",ex); }
            // Each package ownership record may back only one livery item.
            var ownershipKey=PackageStaging.Key(item.TargetRoot,manifest.Id)+".package"; if (!liveryContexts.Add(ownershipKey)) throw new IOException("Duplicate livery ownership context");
            var proof=state.Read<PackageEvidence>(ownershipKey);
            // An unmanaged item may have no ownership record, or only one that is empty.
            if (item.State=="Unmanaged") { if (proof!=null&&(proof.Version!=""||proof.Files.Count!=0)) throw new IOException("Unmanaged livery retains unresolved ownership"); }
            else {
                // Installed ownership must match the signed manifest on package, version, resolved
                // target path and file count.
                if (proof==null||!proof.InstalledByOPS||proof.PackageId!=manifest.Id||proof.Version!=manifest.Version||proof.TargetPath!=SafePaths.Resolve(item.TargetRoot,manifest.Root)||proof.Files.Count!=manifest.Files.Count) throw new IOException("Livery ownership differs from signed package");
                // The target directory's current identity must equal the identity recorded at
                // install.
                using(var pins=NativeFiles.PinAncestors(proof.TargetPath)) using(var root=new DirectoryPin(proof.TargetPath,false,false)) if (root.Identity!=proof.RootIdentity) throw new IOException("Livery target was replaced");
                // SingleOrDefault also throws if the evidence lists the same path twice.
                foreach (var file in manifest.Files) { var evidence=proof.Files.SingleOrDefault(f=>f.Path==file.Path); if (evidence==null||evidence.Size!=file.Size||evidence.Hash!=file.Sha256||String.IsNullOrEmpty(evidence.Identity)) throw new IOException("Livery file evidence differs from signed inventory"); }
                var staging=state.Read<PackageEvidence>(item.Operation+".stage")??throw new IOException("Missing livery work binding");
                // The staging record must sit at WorkRoot/<operation>/new and carry the manifest's
                // package, version and file count.
                if (!staging.InstalledByOPS||staging.PackageId!=manifest.Id||staging.Version!=manifest.Version||staging.TargetPath!=SafePaths.Resolve(item.WorkRoot,item.Operation+"/new")||staging.Files.Count!=manifest.Files.Count) throw new IOException("Livery staging context differs");
                using(var pins=NativeFiles.PinAncestors(staging.TargetPath)) using(var root=new DirectoryPin(staging.TargetPath,false,false)) if (root.Identity!=staging.RootIdentity) throw new IOException("Livery stage was replaced");
                foreach (var file in manifest.Files) { var evidence=staging.Files.SingleOrDefault(f=>f.Path==file.Path); if (evidence==null||!evidence.InstalledByOPS||evidence.Hash!=file.Sha256||evidence.Size!=file.Size||String.IsNullOrEmpty(evidence.Identity)) throw new IOException("Livery staging inventory differs from signed package"); }
                plan.Liveries.Add(new() { Item=item,Ownership=proof,Staging=staging });
            }
        }
        // Every package record in scope, or all of them for Uninstall, must have been matched by a
        // livery item above. Separators are normalized to '/' before the overlap test.
        foreach (var path in Directory.EnumerateFiles(stateRoot,"*.package")) { var proof=state.Read<PackageEvidence>(Path.GetFileName(path))??throw new IOException("Missing content ownership"); if (purpose=="Uninstall"||scope.Any(root=>ContentClient.Overlaps(root.Replace('\\','/'),proof.TargetPath.Replace('\\','/')))) if (!liveryContexts.Contains(Path.GetFileName(path))) throw new IOException("Unresolved livery ownership context"); }
        // Required targets are added in case-insensitive order, each with the identity of its
        // directory as pinned now.
        foreach (var target in scope.OrderBy(p=>p,StringComparer.OrdinalIgnoreCase)) { CanonicalReviewPath(target); using var pins=NativeFiles.PinAncestors(target); using var root=new DirectoryPin(target,false,false); plan.RequiredTargets.Add(new() { Path=target,Identity=root.Identity }); }
        // Returns the validated plan after an encode and decode round trip, so it has the same
        // form a stored plan would have.
        ValidateContentReviewPlan(plan); return Wire.DecodeMetadata<ContentWithdrawalPlan>(Wire.Encode(plan));
    }
    /// <summary>
    /// The path must be rooted and already normalized. It is returned unchanged, so callers can use
    /// it only as a check.
    /// </summary>
    private static string CanonicalReviewPath(string path) { if (!Path.IsPathRooted(path)||ModOverlayTransactions.NormalizeRoot(path)!=path) throw new IOException("Invalid content review path"); return path; }
    private static void ValidateContentReviewPlan(ContentWithdrawalPlan plan) {
        // Schema 1 requires null Preparations and Schema 2 requires non-null ones. The encoded
        // size must also fit the metadata capacity.
        if (plan==null||(plan.Schema!=1&&plan.Schema!=2)||plan.Schema==1!=(plan.Preparations==null)||String.IsNullOrEmpty(plan.StateIdentity)||(plan.Purpose!="EndManagement"&&plan.Purpose!="Uninstall")||plan.RequestedTargets==null||plan.RequiredTargets==null||plan.Mods==null||plan.PreviousWithdrawals==null||plan.Versions==null||plan.Liveries==null||plan.LiveryKeys==null||Wire.Encode(plan).Length>ContentCapacity.MetadataBytes) throw new IOException("Invalid content withdrawal review");
        if (plan.Preparations!=null) ValidatePreparations(plan.Preparations,plan.RequiredTargets);
        foreach (var target in plan.RequestedTargets) CanonicalReviewPath(target);
        foreach (var target in plan.RequiredTargets) { if (String.IsNullOrEmpty(target.Identity)) throw new IOException("Missing target identity"); CanonicalReviewPath(target.Path); }
    }
    /// <summary>
    /// Normalizes the state root and copies each key through a wire round trip into an ordinally
    /// keyed dictionary.
    /// </summary>
    public ModGroupTransactions(string stateRoot,IReadOnlyDictionary<string,PublicKey> keys,IGameGuard game,Action<string>? checkpoint=null) { this.stateRoot=ModOverlayTransactions.NormalizeRoot(stateRoot); state=new(this.stateRoot); this.keys=keys.ToDictionary(p=>p.Key,p=>Wire.DecodeMetadata<PublicKey>(Wire.Encode(p.Value)),StringComparer.Ordinal); this.game=game; this.checkpoint=checkpoint; }
    /// <summary>
    /// The two flags mean per-instance bindings and shared content. Activate sets neither,
    /// ActivateInstances sets the first, and ActivateContentInstances sets both.
    /// </summary>
    public void Activate(StateStore registry,string groupId,SignedDocument snapshot,IReadOnlyCollection<ModGroupBinding> bindings) => ActivateCore(registry,groupId,snapshot,bindings,false,false);
    public void ActivateInstances(StateStore registry,string groupId,SignedDocument snapshot,IReadOnlyCollection<ModGroupBinding> bindings) => ActivateCore(registry,groupId,snapshot,bindings,true,false);
    public void ActivateContentInstances(StateStore registry,string groupId,SignedDocument snapshot,IReadOnlyCollection<ModGroupBinding> bindings) => ActivateCore(registry,groupId,snapshot,bindings,true,true);
    /// <summary>
    /// Runs activation inside an Information-level diagnostic trace for the mod group activation
    /// workflow.
    /// </summary>
    private void ActivateCore(StateStore registry,string groupId,SignedDocument snapshot,IReadOnlyCollection<ModGroupBinding> bindings,bool instances,bool sharedContent=false) =>
        DiagnosticTrace.Run(DiagnosticWorkflow.ModGroupActivation,()=>ActivateLoggedCore(registry,groupId,snapshot,bindings,instances,sharedContent),DiagnosticLevel.Information);
}
