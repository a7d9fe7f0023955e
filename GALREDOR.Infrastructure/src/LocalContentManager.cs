using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using GALREDOR.Core;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

/// <summary>
/// Personal packages under "&lt;data&gt;/local-content": a protected index (index.json) of
/// LocalContentRecord, one state folder per record holding its group journals and stored source
/// copies, and a local signing key (LocalContentKey). Each record's packages are signed locally and
/// activated as one shared-content group on the selected targets. Requests only change the record's
/// phase; Resume and Reconcile carry them out. The index is guarded by the overlay gate of the
/// local-content folder, the same gate target reassignment takes.
/// </summary>
public sealed class LocalContentManager
{
    const string IndexName = "index.json", KeyName = "signing.key", KeyId = "local";
    readonly string roots, database;
    readonly IGameGuard game;

    /// <summary>Narrows the registered targets to the ones the user selected.</summary>
    public Func<IReadOnlyList<DcsCandidate>, IReadOnlyList<DcsCandidate>> SelectTargets { get; init; } = targets => targets;
    /// <summary>A record whose work may run now; others keep their phase until a later pass.</summary>
    public Func<LocalContentRecord, bool> CanApply { get; init; } = _ => true;

    public LocalContentManager(string dataRoot, IGameGuard game)
    {
        var data = Path.GetFullPath(dataRoot);
        roots = Path.Combine(data, "local-content");
        database = Path.Combine(data, "state", "ops.db");
        this.game = game;
    }

    /// <summary>Visible records as a copy; changing them changes nothing stored.</summary>
    public IReadOnlyList<LocalContentRecord> List()
    {
        // The index is replaced atomically, so a read without the gate sees one consistent state and
        // never waits for running work.
        if (!Directory.Exists(roots)) return [];
        return [.. ReadIndex().Packages.Where(p => !p.Hidden).Select(Copy)];
    }

    /// <summary>
    /// Copies a package folder, ZIP or mission into local storage, signs its manifests locally and
    /// records it for activation. The work id names the record, so a repeated import of the same
    /// work returns the stored record instead of importing twice; an interrupted one starts over.
    /// </summary>
    public LocalContentRecord Import(string source, string kind, string mode, IEnumerable<ContentManifest> official, CancellationToken ct, string id)
    {
        AdministrationRules.Hash(id);
        if (!(kind == "Mod" && mode == "DcsInstallation" || kind is "Livery" or "Mission" && mode == "SavedGames"))
            throw new ContentImportProblem("Ungültige Paketart.");
        NativeFiles.PinOrCreateAncestors(roots).Dispose();
        using var gate = new OverlayGate(roots);
        var index = ReadIndex();
        var record = index.Packages.SingleOrDefault(p => p.Id == id);
        if (record is not null && record.Phase != "Preparing") return Copy(record);
        var child = ChildRoot(id);
        var sources = SafePaths.Resolve(child, "sources");
        var staging = SafePaths.Resolve(child, "import");
        // Copies left by an interrupted attempt are unproved and start over.
        foreach (var partial in new[] { sources, staging }) if (Directory.Exists(partial)) Directory.Delete(partial, true);
        if (record is null)
        {
            record = new LocalContentRecord { Id = id, Kind = kind, Name = Path.GetFileNameWithoutExtension(Path.TrimEndingDirectorySeparator(source)) };
            index.Packages.Add(record);
            WriteIndex(index);
        }
        using var rsa = SigningKey();
        var keys = Keys(rsa);
        // An empty local repository: ids and versions derive from the package layout alone.
        var repository = new RepositoryView();
        var packages = kind == "Mission" ? PublisherContentImport.Missions(source, staging, repository, keys, ct)
            : Directory.Exists(source) ? PublisherContentImport.Folder(source, kind, repository, keys, ct, null, staging)
            : PublisherContentImport.Zip(source, staging, kind, repository, keys, ct);
        if (packages.Count == 0 || packages.Any(p => p.Manifest.Target != mode))
            throw new ContentImportProblem("Das Paket passt nicht zum gewählten Zielbereich.");
        var manifests = packages.Select(p => p.Manifest).ToArray();
        RequireFree(manifests, official, "ein offizielles Paket");
        foreach (var other in index.Packages.Where(p => p.Id != id && !p.Hidden))
            RequireFree(manifests, other.Sources.Select(s => s.Manifest), "das persönliche Paket „" + other.Name + "“");
        // The verified files are copied into the record's own storage, so activation and repair
        // never depend on the chosen source staying in place.
        var stored = new List<ImportedContentPackage>();
        for (int i = 0; i < packages.Count; i++)
        {
            var package = packages[i];
            var folder = SafePaths.Resolve(sources, i.ToString("D4", System.Globalization.CultureInfo.InvariantCulture));
            foreach (var file in package.Manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var destination = SafePaths.Resolve(folder, file.Path);
                using (NativeFiles.PinOrCreateAncestors(Path.GetDirectoryName(destination)!))
                using (var input = ReadOnlyFilePin.Open(SafePaths.Resolve(package.Source, file.Path)))
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    input.CopyTo(output);
                    output.Flush(true);
                    if (output.Length != file.Size || ContentVerificationCache.Hash(output, ct) != file.Sha256)
                        throw new ContentImportProblem("Die Paketdateien wurden während der Übernahme geändert.");
                }
            }
            stored.Add(new ImportedContentPackage { BaseRevision = package.BaseRevision, Source = folder, Manifest = package.Manifest });
        }
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        var snapshot = new ContentSetSnapshot { Revision = 1, Catalog = [.. manifests.Select(m => Wire.Sign(m, KeyId, rsa))] };
        record.Snapshot = Wire.Sign(snapshot, KeyId, rsa);
        // The signed set must verify as one plan before the record leaves Preparing.
        VerifiedContentPlan.Verify(record.Snapshot, keys);
        record.Sources = stored;
        record.Name = ContentPackRules.Name(manifests[0]);
        record.Error = "";
        record.Phase = "Activate";
        WriteIndex(index);
        return Copy(record);
    }

    /// <summary>Records the wanted state; Resume carries it out.</summary>
    public void Request(string id, bool active, bool remove)
    {
        using var gate = new OverlayGate(roots);
        var index = ReadIndex();
        var record = index.Packages.SingleOrDefault(p => p.Id == id && !p.Hidden) ?? throw new IOException("Persönliches Paket fehlt.");
        // An import still being prepared can only be removed.
        if (record.Phase == "Preparing" && !remove) throw new IOException("Das Paket wird noch vorbereitet.");
        record.Phase = remove ? "Remove"
            : active ? (record.Phase == "Active" && record.TargetChange is null ? "Active" : "Activate")
            : (record.Phase == "Inactive" ? "Inactive" : "Deactivate");
        record.Error = "";
        WriteIndex(index);
    }

    /// <summary>Carries out every pending request the policy allows, including target corrections.</summary>
    public void Resume(IEnumerable<ContentManifest> official, CancellationToken ct = default) => Run(official.ToArray(), false, ct);

    /// <summary>Carries out only pending deactivations and removals; nothing is installed.</summary>
    public void Reconcile() => Run([], true, CancellationToken.None);

    /// <summary>Refuses official content that would share a content folder with a personal package still on disk.</summary>
    public void RequireNoOverlap(IEnumerable<ContentManifest> official)
    {
        var manifests = official.ToArray();
        foreach (var record in List().Where(p => p.Phase != "Inactive"))
            RequireFree(manifests, record.Sources.Select(s => s.Manifest), "das persönliche Paket „" + record.Name + "“");
    }

    /// <summary>True when a personal package is bound, or moving, to one of these targets.</summary>
    public bool UsesTargets(IEnumerable<string> targets)
    {
        var wanted = targets.Select(ModOverlayTransactions.NormalizeRoot).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return List().Any(p => p.Bindings.Concat(p.TargetChange?.Bindings ?? []).Any(b => wanted.Contains(ModOverlayTransactions.NormalizeRoot(b.TargetRoot))));
    }

    /// <summary>
    /// Returns every personal package's files from the DCS targets before uninstall, whatever the
    /// policy says. With removeRecords the records and their stored copies are dropped as well.
    /// </summary>
    public void RemoveForUninstall(bool removeRecords)
    {
        if (!Directory.Exists(roots)) return;
        using var gate = new OverlayGate(roots);
        var index = ReadIndex();
        foreach (var record in index.Packages.ToList())
        {
            Return(record);
            record.Phase = "Inactive";
            if (removeRecords) { Retire(record); DropSources(record); index.Packages.Remove(record); }
            WriteIndex(index);
        }
    }

    void Run(ContentManifest[] official, bool returnOnly, CancellationToken ct)
    {
        if (!Directory.Exists(roots)) return;
        using var gate = new OverlayGate(roots);
        var index = ReadIndex();
        foreach (var record in index.Packages.Where(p => !p.Hidden).ToList())
        {
            ct.ThrowIfCancellationRequested();
            if (!CanApply(record)) continue;
            try
            {
                switch (record.Phase)
                {
                    case "Remove":
                        Return(record);
                        DropSources(record);
                        index.Packages.Remove(record);
                        break;
                    case "Deactivate":
                        Return(record);
                        record.Phase = "Inactive";
                        break;
                    case "Activate" when !returnOnly:
                        Apply(record, official, index, ct);
                        break;
                    case "Active" when !returnOnly:
                        // A changed target selection moves the package; an unchanged one is left alone.
                        Apply(record, official, index, ct);
                        break;
                    default:
                        continue;
                }
                record.Error = "";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException or Win32Exception)
            {
                // The request stays recorded and is retried by the next pass.
                record.Error = error.Message;
            }
            WriteIndex(index);
        }
    }

    /// <summary>
    /// Brings the record's group onto the currently selected targets: a finished or retained group
    /// is reused, otherwise the packages are staged and a new group is activated. A move between
    /// targets is recorded as TargetChange first, so an interruption resumes the same move.
    /// </summary>
    void Apply(LocalContentRecord record, ContentManifest[] official, LocalContentIndex index, CancellationToken ct)
    {
        var manifests = record.Sources.Select(s => s.Manifest).ToArray();
        RequireFree(manifests, official, "ein offizielles Paket");
        using var rsa = SigningKey();
        var keys = Keys(rsa);
        var plan = VerifiedContentPlan.Verify(record.Snapshot, keys);
        using var registry = new StateStore(database);
        var targets = ContentTargetPlan.Create(plan, SelectTargets(registry.GetTargets(true)), manifests.Select(m => m.Id));
        // Without any selected target an active package stays where it is.
        if (targets.ActivationOrder.Count == 0)
        {
            if (record.Phase == "Active" && record.TargetChange is null) return;
            throw new IOException("Kein passender DCS-Zielordner ist ausgewählt.");
        }
        var wanted = targets.ActivationOrder.Select(p => PackageStaging.Key(p.TargetRoot, p.Package.Id)).ToHashSet(StringComparer.Ordinal);
        var child = ChildRoot(record.Id);
        var state = new ProtectedLocalState(child);
        var transactions = new ModGroupTransactions(child, keys, game);
        var current = state.Read<ModGroupJournal>(record.GroupId + ".modgroup");
        if (record.Phase == "Active" && record.TargetChange is null)
        {
            if (current is null || current.Phase != "Active" || SameInstances(current.Packages, wanted)) return;
            record.TargetChange = new LocalTargetChange { Previous = record.GroupId, Candidate = Wire.RandomId(), Bindings = Bindings(targets) };
            WriteIndex(index);
        }
        if (record.TargetChange is { } change)
        {
            // The previous group leaves its targets before the candidate arrives.
            ReturnGroup(state, transactions, change.Previous);
            var candidate = state.Read<ModGroupJournal>(change.Candidate + ".modgroup");
            if (candidate is not null && candidate.Phase != "Active")
            {
                // An interrupted candidate is returned and replaced by a fresh one.
                ReturnGroup(state, transactions, change.Candidate);
                change.Candidate = Wire.RandomId(); change.Bindings = Bindings(targets);
                WriteIndex(index);
                candidate = null;
            }
            if (candidate is null) Activate(record, transactions, registry, change.Candidate, change.Bindings, plan, ct);
            record.ActiveGroup = change.Candidate;
            record.Bindings = Read(state, change.Candidate).Packages;
            record.TargetChange = null;
            record.Phase = "Active";
            return;
        }
        // Phase Activate.
        if (current is not null && current.Phase is not ("Active" or "Inactive"))
        {
            ReturnGroup(state, transactions, record.GroupId);
            current = Read(state, record.GroupId);
        }
        // A finished group on the same instances is reactivated, or kept as it is when active.
        if (current is { Phase: "Inactive", ActivationCompleted: true } && SameInstances(current.Packages, wanted))
            transactions.Reactivate(registry, record.GroupId);
        else if (current is not { Phase: "Active" } || !SameInstances(current.Packages, wanted))
        {
            if (current is { Phase: "Active" }) ReturnGroup(state, transactions, record.GroupId);
            // Group ids are single-use: the first group takes the record id, later ones a fresh id.
            // The bindings are kept with the group id, so an interrupted staging resumes them.
            var fresh = current is not null || record.Bindings.Count == 0 || !SameInstances(record.Bindings, wanted);
            if (current is not null) record.ActiveGroup = Wire.RandomId();
            if (fresh) record.Bindings = Bindings(targets);
            WriteIndex(index);
            Activate(record, transactions, registry, record.GroupId, record.Bindings, plan, ct);
        }
        record.Bindings = Read(state, record.GroupId).Packages;
        record.Phase = "Active";
    }

    /// <summary>Stages every package from the stored copies, then activates the group.</summary>
    void Activate(LocalContentRecord record, ModGroupTransactions transactions, StateStore registry, string groupId,
        List<ModGroupBinding> bindings, VerifiedContentPlan plan, CancellationToken ct)
    {
        var child = ChildRoot(record.Id);
        foreach (var binding in bindings)
        {
            ct.ThrowIfCancellationRequested();
            var manifest = plan.Packages.ReadManifest(binding.PackageId);
            var stored = record.Sources.Single(s => s.Manifest.Id.Equals(binding.PackageId, StringComparison.OrdinalIgnoreCase));
            Stream Open(ManifestFile file) => ReadOnlyFilePin.Open(SafePaths.Resolve(stored.Source, file.Path));
            var staging = new PackageStaging(child, binding.WorkRoot);
            // A stage begun by an interrupted pass resumes from its evidence.
            if (Directory.Exists(SafePaths.Resolve(binding.WorkRoot, binding.Operation + "/new")))
                staging.Resume(binding.Operation, manifest, Open, null, ct);
            else staging.Stage(binding.Operation, manifest, Open, null, ct);
        }
        transactions.ActivateContentInstances(registry, groupId, record.Snapshot, bindings);
    }

    /// <summary>Returns the files of every group the record may still have on its targets.</summary>
    void Return(LocalContentRecord record)
    {
        var child = ChildRoot(record.Id);
        if (!Directory.Exists(child)) { record.TargetChange = null; return; }
        var state = new ProtectedLocalState(child);
        using var rsa = SigningKey();
        var transactions = new ModGroupTransactions(child, Keys(rsa), game);
        var groups = new[] { record.TargetChange?.Candidate, record.TargetChange?.Previous, record.GroupId }.OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        foreach (var group in groups) ReturnGroup(state, transactions, group);
        // The newest existing group stays the record's group, so a later activation can reuse it.
        var last = groups.FirstOrDefault(g => state.Read<ModGroupJournal>(g + ".modgroup") is not null);
        if (last is not null)
        {
            record.ActiveGroup = last == record.Id ? "" : last;
            record.Bindings = Read(state, last).Packages;
        }
        else { record.ActiveGroup = ""; record.Bindings = []; }
        record.TargetChange = null;
    }

    /// <summary>An active group is deactivated; an interrupted one is recovered to Inactive.</summary>
    static void ReturnGroup(ProtectedLocalState state, ModGroupTransactions transactions, string groupId)
    {
        var group = state.Read<ModGroupJournal>(groupId + ".modgroup");
        if (group is null || group.Phase == "Inactive") return;
        if (group.Phase == "Active") transactions.Deactivate(groupId);
        else transactions.Recover(groupId);
    }

    /// <summary>
    /// Withdraws the record's returned groups and retires their journals, overlays and staging, so
    /// no mod state stays in its folder. An interrupted pass resumes its own operation.
    /// </summary>
    void Retire(LocalContentRecord record)
    {
        var child = ChildRoot(record.Id);
        if (!Directory.Exists(child)) return;
        var state = new ProtectedLocalState(child);
        using var rsa = SigningKey();
        var transactions = new ModGroupTransactions(child, Keys(rsa), game);
        var operation = state.ReadAll<ModRetirementJournal>(".modretire").FirstOrDefault(r => r.Phase != "Completed")?.Operation;
        if (operation is null)
        {
            if (!state.ReadAll<ModGroupJournal>(".modgroup").Any()) return;
            operation = state.ReadAll<ModWithdrawalJournal>(".modwithdraw").FirstOrDefault()?.Operation;
            if (operation is null)
            {
                // The uninstall scope takes every group; the second preview names the targets they span.
                operation = Wire.RandomId();
                var targets = transactions.PreviewWithdrawal([], "Uninstall").RequiredTargets;
                transactions.QueueWithdrawal(operation, transactions.PreviewWithdrawal(targets, "Uninstall"), true);
            }
            transactions.ContinueWithdrawal(operation);
        }
        transactions.RetireWithdrawnState(operation);
    }

    static ModGroupJournal Read(ProtectedLocalState state, string groupId) =>
        state.Read<ModGroupJournal>(groupId + ".modgroup") ?? throw new IOException("Missing personal group proof");

    /// <summary>One binding per planned instance, staged under the target's own staging folder.</summary>
    static List<ModGroupBinding> Bindings(ContentTargetPlan targets) => [.. targets.ActivationOrder.Select(p => new ModGroupBinding
    {
        PackageId = p.Package.Id, TargetRoot = p.TargetRoot,
        WorkRoot = SafePaths.Resolve(p.TargetRoot, ".GALREDOR/staging"), Operation = Wire.RandomId()
    })];

    static bool SameInstances(IEnumerable<ModGroupBinding> bindings, HashSet<string> wanted) =>
        bindings.Select(b => PackageStaging.Key(b.TargetRoot, b.PackageId)).ToHashSet(StringComparer.Ordinal).SetEquals(wanted);

    /// <summary>
    /// Two packages collide when they share an id, or when their content folders on the same
    /// target kind contain one another.
    /// </summary>
    static void RequireFree(IEnumerable<ContentManifest> packages, IEnumerable<ContentManifest> others, string owner)
    {
        var list = others.ToArray();
        foreach (var package in packages)
            foreach (var other in list)
                if (package.Id.Equals(other.Id, StringComparison.OrdinalIgnoreCase) || package.Target == other.Target &&
                    ContentClient.Overlaps(ContentPath.Normalize(package.Root), ContentPath.Normalize(other.Root)))
                    throw new ContentImportProblem("„" + ContentPackRules.Name(package) + "“ belegt denselben Zielordner wie " + owner + ".");
    }

    void DropSources(LocalContentRecord record)
    {
        var sources = SafePaths.Resolve(ChildRoot(record.Id), "sources");
        if (Directory.Exists(sources)) Directory.Delete(sources, true);
    }

    string ChildRoot(string id)
    {
        AdministrationRules.Hash(id);
        return SafePaths.Resolve(roots, id);
    }

    LocalContentIndex ReadIndex() => new ProtectedLocalState(roots).Read<LocalContentIndex>(IndexName) ?? new LocalContentIndex();

    void WriteIndex(LocalContentIndex index) => new ProtectedLocalState(roots).Write(IndexName, index);

    /// <summary>The local signing key, created once; it never leaves protected local state.</summary>
    RSA SigningKey()
    {
        var store = new ProtectedLocalState(roots);
        var key = store.Read<LocalContentKey>(KeyName);
        var rsa = RSA.Create();
        try
        {
            if (key is null)
            {
                rsa.KeySize = 3072;
                store.Write(KeyName, new LocalContentKey { Xml = rsa.ToXmlString(true) });
            }
            else rsa.FromXmlString(key.Xml);
            return rsa;
        }
        catch { rsa.Dispose(); throw; }
    }

    static IReadOnlyDictionary<string, PublicKey> Keys(RSA rsa) => new Dictionary<string, PublicKey>(StringComparer.Ordinal) { [KeyId] = PublicKey.From(rsa) };

    static LocalContentRecord Copy(LocalContentRecord record) => Wire.DecodeMetadata<LocalContentRecord>(Wire.Encode(record))!;
}
