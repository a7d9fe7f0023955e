/*
 * Runs a resumable, phase-by-phase uninstall. CompleteUninstall saves its progress in a protected
 * record under the install root and advances it from Confirmed through ContentCompleted,
 * SettingsCompleted, ApplicationCompleted and HelperCompleted to Completed after each step, so an
 * interrupted run resumes at the first unfinished step. Managed content is withdrawn through
 * ModGroupTransactions, settings trees are cleared through each directory's LocalFileLedger, and
 * application files are removed from their package evidence. Setup and startup paths read the same
 * record, and a Completed record stops counting once a different setup generation has completed.
 * The file also holds a per-operation file hash cache and process guards that refuse to proceed
 * while certain processes run.
 */
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public static class OPSUninstall
{
    /// <summary>
    /// Record name inside the uninstall-state directory; ReadUninstall and SaveUninstall both use
    /// it.
    /// </summary>
    const string UninstallRecord = "uninstall.state";
    /// <summary>
    /// Valid phases in the order CompleteUninstall reaches them; ReadUninstall rejects a stored
    /// phase that is not in this list.
    /// </summary>
    static readonly string[] UninstallPhases = ["Confirmed", "ContentCompleted", "SettingsCompleted", "ApplicationCompleted", "HelperCompleted", "Completed"];
    /// <summary>
    /// Maps the stored phase to the next step still to run, e.g. "ContentCompleted" yields
    /// "Settings". A missing record gives a null phase, which falls to "Validate", as do Completed
    /// and any read failure other than out-of-memory.
    /// </summary>
    public static string DiagnosticPhase(string install)
    {
        try
        {
            return ReadUninstall(install)?.Phase switch
            {
                "Confirmed" => "Content",
                "ContentCompleted" => "Settings",
                "SettingsCompleted" => "App",
                "ApplicationCompleted" => "Helper",
                "HelperCompleted" => "Windows",
                _ => "Validate"
            };
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return "Validate";
        }
    }
    /// <summary>
    /// Directories under the data root that RemoveLocalSettings first inspects and then clears, in
    /// this order.
    /// </summary>
    static readonly string[] SettingsDirectories = ["content-cache", "identity", "state", "content-state", "logs", "telemetry", "content-preferences", "file-service-requests", "preferences", "presentation", "multiplayer", "administration", "user-work", "imports", "local-content"];

    /// <summary>
    /// Entry point for a user-confirmed uninstall; a false confirmed throws before any lease or
    /// state is touched.
    /// </summary>
    public static void CompleteConfirmedUninstall(string installRoot, string dataRoot, IReadOnlyDictionary<string, PublicKey> keys, IGameGuard game, bool confirmed, Action<string>? checkpoint = null, bool removeManagedHelper = false)
        => CompleteUninstall(installRoot, dataRoot, keys, game, confirmed, checkpoint, removeManagedHelper, false);

    /// <summary>
    /// Resume path for setup: it requires an existing schema-2 record and takes the helper choice
    /// from that record, not from the caller.
    /// </summary>
    public static void ResumeConfirmedRemovalForSetup(string installRoot, string dataRoot, IReadOnlyDictionary<string, PublicKey> keys, IGameGuard game, Action<string>? checkpoint = null)
        => CompleteUninstall(installRoot, dataRoot, keys, game, true, checkpoint, false, true);

    /// <summary>
    /// Each phase block runs only when state.Phase matches it, and SaveUninstall then advances the
    /// phase so the next block runs in the same call. A failure between a step and its save leaves
    /// the old phase, so that step runs again on the next call.
    /// </summary>
    static void CompleteUninstall(string installRoot, string dataRoot, IReadOnlyDictionary<string, PublicKey> keys, IGameGuard game, bool confirmed, Action<string>? checkpoint, bool removeManagedHelper, bool resumeOnly)
    {
        if (!confirmed) throw new InvalidOperationException("Uninstall requires explicit confirmation");
        installRoot = ModOverlayTransactions.NormalizeRoot(installRoot);
        dataRoot = ModOverlayTransactions.NormalizeRoot(dataRoot);
        // Both roots are compared with '/' separators; overlapping trees are refused before any
        // lease is taken.
        if (ContentClient.Overlaps(installRoot.Replace('\\', '/'), dataRoot.Replace('\\', '/'))) throw new IOException("Installation and personal state must be separate");
        // The lease and the guard below are disposed in reverse order when the method returns or
        // throws, so the game guard stays held for the whole uninstall.
        using var lease = ApplicationInstallationLease.Acquire(installRoot, dataRoot);
        lease.RequireCurrentDataFormat();
        // Every inner step receives held, not game; its Acquire hands out no-op handles on this
        // thread while the real guard stays taken.
        using var held = new UninstallGuard(game);
        var state = ReadUninstall(installRoot);
        // A Completed record from before the latest completed setup is dropped, so a fresh
        // uninstall starts as if no record existed.
        if (state is not null && Superseded(installRoot, state)) state = null;
        // In normal mode, a non-empty helper-state directory refuses the uninstall unless
        // removeManagedHelper is set.
        if (resumeOnly)
        {
            // state?.Schema != 2 is also true for a null record, so a missing or schema-1 record
            // throws here.
            if (state?.Schema != 2) throw new IOException("Setup requires an existing confirmed removal");
            removeManagedHelper = state.RemoveManagedHelper;
        }
        else if (!removeManagedHelper
            && Directory.Exists(Path.Combine(installRoot, "helper-state"))
            && Directory.EnumerateFileSystemEntries(Path.Combine(installRoot, "helper-state")).Any())
            throw new IOException("Managed helper installation requires the verified external uninstall route");
        if (state is null)
        {
            // RequireClientStart runs only when no record exists, so a resumed uninstall skips it.
            new ApplicationUpdater(Path.Combine(installRoot, "bootstrap-state"), installRoot, Path.Combine(installRoot, "updates"), held, keys, null).RequireClientStart();
            // The identities are taken before anything is removed; each is an empty string when
            // its directory is absent.
            state = new()
            {
                InstallationId = lease.InstallationId,
                RemoveManagedHelper = removeManagedHelper,
                SetupGeneration = ApplicationSetupTransaction.CompletedGeneration(installRoot),
                ApplicationIdentity = ExistingDirectoryIdentity(Path.Combine(installRoot, "app")),
                HelperIdentity = ExistingDirectoryIdentity(Path.Combine(installRoot, "bootstrap"))
            };
            // Once Confirmed is written, RequireNotRemoving blocks normal startup until the record
            // is superseded.
            SaveUninstall(installRoot, state, "Confirmed", checkpoint);
        }
        // The diagnostic session is opened only while content removal is pending. It is disposed
        // at the start of the settings step, before the logs and telemetry directories are
        // removed.
        using var diagnostics = state.Phase == "Confirmed" ? DiagnosticSession.TryOpen(dataRoot, "Unknown") : null;
        // A resumed record must match this installation and the same helper choice, or the run
        // stops before any further step.
        if (state.InstallationId != lease.InstallationId || state.RemoveManagedHelper != removeManagedHelper) throw new IOException("Confirmed uninstall scope changed");
        if (state.Phase == "Confirmed")
        {
            // Local content goes first; managed content withdrawal then runs inside a diagnostic
            // trace.
            if (Directory.Exists(Path.Combine(dataRoot, "local-content"))) new LocalContentManager(dataRoot, held).RemoveForUninstall(true);
            DiagnosticTrace.Run(DiagnosticWorkflow.Uninstall, () => RemoveConfirmedContent(Path.Combine(dataRoot, "content-state"), Path.Combine(dataRoot, "state", "ops.db"), keys, held, true, checkpoint));
            SaveUninstall(installRoot, state, "ContentCompleted", checkpoint);
        }
        if (state.Phase == "ContentCompleted")
        {
            diagnostics?.Dispose();
            // The file-service registration is released before the settings directories that may
            // hold its data are removed.
            FileServiceRegistration.Release(dataRoot, lease.InstallationId);
            RemoveLocalSettings(dataRoot);
            SaveUninstall(installRoot, state, "SettingsCompleted", checkpoint);
        }
        if (state.Phase == "SettingsCompleted")
        {
            RemoveApplication(installRoot, held, checkpoint);
            SaveUninstall(installRoot, state, "ApplicationCompleted", checkpoint);
        }
        if (state.Phase == "ApplicationCompleted")
        {
            // The phase advances to HelperCompleted even when no helper removal was requested.
            if (removeManagedHelper) ApplicationSetupTransaction.RemoveManagedHelper(installRoot, held, checkpoint);
            SaveUninstall(installRoot, state, "HelperCompleted", checkpoint);
        }
        // Completed is the phase RemovalForSetup and RequireRemovalCompleted require.
        if (state.Phase == "HelperCompleted") SaveUninstall(installRoot, state, "Completed", checkpoint);
    }

    /// <summary>
    /// Withdraws all managed content as a single "Uninstall" withdrawal. It first recovers legacy
    /// livery handoffs and finishes a pending EndManagement withdrawal. It then either resumes the
    /// one pending Uninstall or previews, registers and queues a new one, and finally requires that
    /// no content evidence remains.
    /// </summary>
    public static void RemoveConfirmedContent(string stateRoot, string database, IReadOnlyDictionary<string, PublicKey> keys, IGameGuard game, bool confirmed, Action<string>? checkpoint = null)
    {
        if (!confirmed) throw new InvalidOperationException("Uninstall requires explicit confirmation");
        // Without a content-state directory nothing was ever managed, so the method returns
        // without the retirement checks.
        if (!Directory.Exists(stateRoot)) return;
        var engine = new ModGroupTransactions(stateRoot, keys, game, checkpoint);
        foreach (var operation in engine.PendingLegacyLiveryHandoffs()) engine.RecoverLegacyLiveryHandoff(operation);
        var pending = engine.PendingContentWithdrawals();
        // Single() throws when more than one withdrawal is pending, so only one pending withdrawal
        // is ever handled.
        if (pending.Count > 0 && pending.Single().Purpose == "EndManagement")
        {
            ResumeConfirmedWithdrawal(engine, pending.Single(), database);
            checkpoint?.Invoke("UninstallManagementCompleted");
            pending = engine.PendingContentWithdrawals();
        }
        // After EndManagement is finished, any withdrawal still pending must be an Uninstall.
        if (pending.Any(p => p.Purpose != "Uninstall")) throw new IOException("Unsupported content withdrawal purpose");
        string operation2;
        if (pending.Count == 0)
        {
            ModSynchronization.RecoverInterruptedForUninstall(stateRoot, database, game);
            // An empty selection reveals the required targets; if there are none, only the
            // receipts are retired.
            var preview = engine.PreviewContentWithdrawal(Array.Empty<string>(), "Uninstall");
            if (preview.RequiredTargets.Count == 0)
            {
                RequireContentRetired(stateRoot);
                return;
            }
            if (!File.Exists(database)) throw new IOException("Missing uninstall target registry");
            // The second preview names exactly the required targets found by the first.
            preview = engine.PreviewContentWithdrawal(preview.RequiredTargets.Select(t => t.Path), "Uninstall");
            // Every target must be registered in the state store; one unknown target aborts before
            // any operation is reserved.
            using (var store = new StateStore(database)) foreach (var target in preview.RequiredTargets) if (store.IsManaged(target.Path) is null) throw new IOException("Unregistered uninstall target");
            // After confirm and queue, a restart finds this operation as pending and resumes it
            // through the else branch instead of reserving a new one.
            operation2 = Wire.RandomId();
            engine.ConfirmContentWithdrawal(operation2, preview, true);
            engine.QueueContentWithdrawal(operation2);
            checkpoint?.Invoke("UninstallReserved");
        }
        else operation2 = pending.Single().Operation;
        ResumeConfirmedWithdrawal(engine, new PendingContentWithdrawal { Operation = operation2, Purpose = "Uninstall" }, database);
        RequireContentRetired(stateRoot);
    }

    /// <summary>
    /// Requires the one pending withdrawal to match the expected operation and purpose. Queued or
    /// Executing withdrawals are continued first, and any other phase goes straight to
    /// finalization.
    /// </summary>
    static void ResumeConfirmedWithdrawal(ModGroupTransactions engine, PendingContentWithdrawal expected, string database)
    {
        if (!File.Exists(database)) throw new IOException("Missing uninstall target registry");
        var pending = engine.PendingContentWithdrawals().Single();
        if (pending.Operation != expected.Operation || pending.Purpose != expected.Purpose) throw new IOException("Uninstall request changed");
        if (pending.Phase is "Queued" or "Executing") engine.ContinueContentWithdrawal(pending.Operation);
        engine.FinalizeContentWithdrawal(pending.Operation, database);
    }

    /// <summary>
    /// Only files directly in root are checked. One file with a listed extension, in any letter
    /// case, blocks the uninstall before both sync receipts are retired.
    /// </summary>
    static void RequireContentRetired(string root)
    {
        ContentMutationSafety.RequireNoModEvidence(root);
        string[] contentExtensions = [".package", ".files", ".history", ".stage", ".removal"];
        if (Directory.EnumerateFiles(root).Any(p => contentExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))) throw new IOException("Unresolved content evidence must be retained before uninstall");
        var registry = new ContentInstallationReceipts(root);
        registry.Retire("content-sync.state");
        registry.Retire("mod-sync.state");
    }

    /// <summary>
    /// Recovers interrupted file transactions for each sync item, then removes each package
    /// directory that lies under a known target root and was installed by this application.
    /// Evidence outside every target root is collected, and any such path throws, so the method
    /// returns only when nothing was preserved.
    /// </summary>
    public static IReadOnlyList<string> RemoveContent(string dataRoot, IGameGuard game)
    {
        var preserved = new List<string>();
        var stateRoot = Path.Combine(dataRoot, "content-state");
        if (Directory.Exists(stateRoot))
        {
            ContentMutationSafety.RequireNoModEvidence(stateRoot);
            var state = new ProtectedLocalState(stateRoot);
            var sync = state.Read<SynchronizationState>("sync.state") ?? new();
            foreach (var item in sync.Items)
            {
                var journal = state.ReadAll<FileJournal>(".files").FirstOrDefault(j => j.TargetRoot == item.TargetRoot && j.Operation == item.Operation);
                if (journal is not null) new FileTransactions(stateRoot, item.WorkRoot, game).Recover(item.TargetRoot, journal.After.PackageId);
            }
            foreach (var evidence in state.ReadAll<PackageEvidence>(".package"))
            {
                // A target root of "C:\G\Saved\" becomes "C:\G\Saved\", which matches
                // "C:\G\Saved\Mods\x" but not "C:\G\SavedOld\x".
                var item = sync.Items.FirstOrDefault(i => evidence.TargetPath.StartsWith(i.TargetRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
                if (item is null) { preserved.Add(evidence.TargetPath); continue; }
                if (Directory.Exists(evidence.TargetPath))
                {
                    var removal = new OwnedRemoval(stateRoot, SafePaths.Resolve(item.WorkRoot, "uninstall"), game);
                    removal.Recover(item.TargetRoot, evidence.PackageId);
                    if (evidence.InstalledByOPS) removal.Remove(item.TargetRoot, evidence, true);
                }
            }
            // One guard acquisition covers every cleanup; work roots are de-duplicated
            // case-insensitively.
            using (game.Acquire()) foreach (var workRoot in sync.Items.Select(i => i.WorkRoot).Distinct(StringComparer.OrdinalIgnoreCase)) OwnedArtifacts.Cleanup(stateRoot, workRoot);
        }
        if (preserved.Count > 0) throw new IOException("Unresolved content ownership context; preserve state for recovery");
        return preserved;
    }

    /// <summary>
    /// The first pass checks every tree for reparse points, mod evidence and depth before anything
    /// is deleted, so a problem in a later directory stops the run before the earlier ones are
    /// touched. The second pass deletes and collects the paths the ledgers kept.
    /// </summary>
    public static IReadOnlyList<string> RemoveLocalSettings(string dataRoot)
    {
        ContentMutationSafety.RequireNoModEvidence(Path.Combine(dataRoot, "content-state"));
        foreach (var name in SettingsDirectories)
        {
            var root = Path.Combine(dataRoot, name);
            if (Directory.Exists(root)) InspectSettingsTree(root, 0);
        }
        var preserved = new List<string>();
        foreach (var name in SettingsDirectories)
        {
            var root = Path.Combine(dataRoot, name);
            if (Directory.Exists(root)) RemoveSettingsTree(root, preserved, 0);
        }
        return preserved;
    }

    /// <summary>
    /// Cleans up runners, recovers an interrupted file transaction, then removes the files listed
    /// in the package evidence and the leftover artifacts and ledger entries. Without a
    /// bootstrap-state directory, only the runner cleanup happens.
    /// </summary>
    public static void RemoveApplication(string installRoot, IGameGuard game, Action<string>? checkpoint = null)
    {
        ApplicationUpdater.CleanupRunners(installRoot);
        var bootstrapRoot = Path.Combine(installRoot, "bootstrap-state");
        if (!Directory.Exists(bootstrapRoot)) return;
        var state = new ProtectedLocalState(bootstrapRoot);
        var key = PackageStaging.Key(installRoot, "cyvato-ops-app");
        new FileTransactions(bootstrapRoot, Path.Combine(installRoot, "updates"), game).Recover(installRoot, "cyvato-ops-app");
        var evidence = state.Read<PackageEvidence>(key + ".package");
        // Without evidence the checkpoint reads "UninstallApp:Files:0".
        checkpoint?.Invoke("UninstallApp:Files:" + (evidence?.Files.Count ?? 0).ToString());
        var removal = new OwnedRemoval(bootstrapRoot, Path.Combine(installRoot, "app-removal"), game, p => checkpoint?.Invoke("UninstallApp:" + p));
        if (evidence is not null && Directory.Exists(evidence.TargetPath)) { removal.Recover(installRoot, "cyvato-ops-app"); removal.Remove(installRoot, evidence, true); }
        using (game.Acquire()) OwnedArtifacts.Cleanup(bootstrapRoot, Path.Combine(installRoot, "updates"));
        new LocalFileLedger(bootstrapRoot).RemoveOwned();
    }

    static string UninstallStore(string install) => Path.Combine(install, "uninstall-state");
    /// <summary>
    /// Reads the record and the installation binding under the same pins. It rejects an unknown
    /// schema, an unknown phase or a mismatched installation id, and schema 2 also needs all three
    /// identity fields.
    /// </summary>
    static UninstallState? ReadUninstall(string install)
    {
        using var pins = new OverlayPins();
        var state = ReadOnlyFilePin.ReadOwned<UninstallState>(UninstallStore(install), UninstallRecord, pins);
        if (state is null) return null;
        var stored = PersistedFormat.ReadOwned<InstallationBinding>(Path.Combine(install, "installation-binding"), "binding.state", pins);
        if ((state.Schema is not (1 or 2) || !UninstallPhases.Contains(state.Phase)) || state.InstallationId != stored.InstallationId) throw new IOException("Uninstall state belongs to an invalid context");
        if (state.Schema == 2)
        {
            if (state.SetupGeneration is null || state.ApplicationIdentity is null || state.HelperIdentity is null) throw new IOException("Incomplete uninstall identity record");
            if (state.SetupGeneration != "") AdministrationRules.Hash(state.SetupGeneration);
        }
        return state;
    }
    /// <summary>
    /// Example: the record holds generation "A" and the latest completed generation is "B", so it
    /// is superseded; a latest generation of "" or "A" is not. Schema 1 records are never
    /// superseded.
    /// </summary>
    static bool Superseded(string install, UninstallState state)
        => state.Schema == 2 && state.Phase == "Completed"
        && ApplicationSetupTransaction.CompletedGeneration(install) is var generation
        && generation != "" && generation != state.SetupGeneration;
    /// <summary>
    /// Returns "" when the directory is absent, otherwise the identity of the pinned directory.
    /// </summary>
    static string ExistingDirectoryIdentity(string root)
    {
        if (!Directory.Exists(root)) return "";
        using var pin = new DirectoryPin(root, false, false);
        return pin.Identity;
    }
    /// <summary>
    /// Returns null when there is no record or it is superseded; any other record must be a
    /// completed schema-2 removal.
    /// </summary>
    internal static UninstallState? RemovalForSetup(string install)
    {
        var state = ReadUninstall(install);
        if (state is null || Superseded(install, state)) return null;
        if (state.Schema != 2 || state.Phase != "Completed") throw new IOException("Uninstall must complete before setup");
        return state;
    }
    /// <summary>
    /// True only for an unfinished, unsuperseded schema-2 removal; an unfinished schema-1 record
    /// throws instead.
    /// </summary>
    public static bool HasConfirmedRemovalForSetup(string install, string data)
    {
        using var lease = ApplicationInstallationLease.Acquire(install, data);
        lease.RequireCurrentDataFormat();
        var state = ReadUninstall(install);
        if (state is null || Superseded(install, state) || state.Phase == "Completed") return false;
        if (state.Schema != 2) throw new IOException("Legacy uninstall requires recovery review");
        return true;
    }
    internal static void RequireRemovalCompleted(string install)
    {
        var state = ReadUninstall(install);
        // A missing record has a null phase and also throws.
        if (state?.Phase != "Completed" || Superseded(install, state)) throw new IOException("Uninstall recovery no longer matches the completed removal");
    }
    internal static void RequireNotRemoving(string install)
    {
        var state = ReadUninstall(install);
        // Any unsuperseded record, including a Completed one, blocks normal startup.
        if (state is not null && !Superseded(install, state)) throw new IOException("Confirmed application removal must finish before normal startup or reinstallation");
    }
    /// <summary>
    /// The checkpoint is reported only after the write, e.g. "UninstallContentCompleted".
    /// </summary>
    static void SaveUninstall(string install, UninstallState state, string phase, Action<string>? checkpoint)
    {
        state.Phase = phase;
        new ProtectedLocalState(UninstallStore(install)).Write(UninstallRecord, state);
        checkpoint?.Invoke("Uninstall" + phase);
    }
    /// <summary>
    /// Repeats the content and settings steps of an uninstall without writing an uninstall record
    /// or reporting checkpoints.
    /// </summary>
    public static void ResetForReinstall(string install, string data, IReadOnlyDictionary<string, PublicKey> keys, IGameGuard game)
    {
        using var lease = ApplicationInstallationLease.Acquire(install, data);
        using var held = new UninstallGuard(game);
        lease.RequireCurrentDataFormat();
        if (Directory.Exists(Path.Combine(data, "local-content"))) new LocalContentManager(data, held).RemoveForUninstall(true);
        RemoveConfirmedContent(Path.Combine(data, "content-state"), Path.Combine(data, "state", "ops.db"), keys, held, true);
        FileServiceRegistration.Release(data, lease.InstallationId);
        RemoveLocalSettings(data);
    }

    /// <summary>
    /// Takes the caller's guard once at construction and holds it until disposal. Acquire then
    /// returns no-op handles, so nested steps do not take the real guard again, and it throws after
    /// disposal or on a different thread.
    /// </summary>
    sealed class UninstallGuard(IGameGuard guard) : IGameGuard, IDisposable
    {
        readonly IDisposable lease = guard.Acquire();
        readonly int thread = Environment.CurrentManagedThreadId;
        bool disposed;
        public IDisposable Acquire()
        {
            if (disposed || thread != Environment.CurrentManagedThreadId) throw new IOException("Expired uninstall scope");
            return new Borrowed();
        }
        public void Dispose() { disposed = true; lease.Dispose(); }
        sealed class Borrowed : IDisposable { public void Dispose() { } }
    }
    /// <summary>
    /// Walks at most 64 levels below the root and fails on a reparse point or mod evidence anywhere
    /// in the tree.
    /// </summary>
    static void InspectSettingsTree(string root, int depth)
    {
        if (depth > 64) throw new IOException("Settings cleanup depth exceeded");
        SafePaths.EnsureNoReparsePoints(root);
        using var pinned = NativeFiles.PinAncestors(root, true);
        ContentMutationSafety.RequireNoModEvidence(root);
        foreach (var child in Directory.GetDirectories(root)) InspectSettingsTree(child, depth + 1);
    }
    /// <summary>
    /// Subdirectories are cleared before their parent's ledger runs; the paths each ledger keeps
    /// are added to preserved.
    /// </summary>
    static void RemoveSettingsTree(string root, List<string> preserved, int depth)
    {
        if (depth > 64) throw new IOException("Settings cleanup depth exceeded");
        SafePaths.EnsureNoReparsePoints(root);
        using var pinned = NativeFiles.PinAncestors(root, true);
        foreach (var child in Directory.GetDirectories(root)) RemoveSettingsTree(child, preserved, depth + 1);
        preserved.AddRange(new LocalFileLedger(root).RemoveOwned());
    }

    /// <summary>
    /// Repeats settings removal only for an unsuperseded Completed record; otherwise it does
    /// nothing.
    /// </summary>
    public static void CleanupCompletedRemovalForSetup(string install, string data)
    {
        using var lease = ApplicationInstallationLease.Acquire(install, data);
        lease.RequireCurrentDataFormat();
        var state = ReadUninstall(install);
        if (state is null || state.Phase != "Completed" || Superseded(install, state)) return;
        RemoveLocalSettings(data);
    }
}

/// <summary>
/// A new record starts with schema 2 at the Confirmed phase.
/// </summary>
sealed class UninstallState
{
    public int Schema { get; set; } = 2;
    public string InstallationId { get; set; } = "";
    public string Phase { get; set; } = "Confirmed";
    public bool RemoveManagedHelper { get; set; }
    public string SetupGeneration { get; set; } = "";
    public string ApplicationIdentity { get; set; } = "";
    public string HelperIdentity { get; set; } = "";
}

/// <summary>
/// Caches file hashes per operation, keyed by upper-cased full path. A stored hash is reused only
/// when identity, size and change stamp still match and the hash is valid. A failed read leaves the
/// cache empty, and Commit writes only after a change and ignores write failures.
/// </summary>
sealed class OverlayHashCache
{
    readonly string root, name;
    readonly Receipt? previous;
    readonly Receipt next = new();
    bool changed;
    internal int Hashed { get; private set; }
    internal int Reused { get; private set; }
    internal OverlayHashCache(string root, string operation)
    {
        AdministrationRules.Hash(operation);
        this.root = root;
        name = operation + ".overlaycache";
        try
        {
            using var pins = new OverlayPins();
            if (ReadOnlyFilePin.ReadOwned<Receipt>(root, name, pins) is { Schema: 1, Files: { } } receipt)
            {
                previous = receipt;
                next.Files = new(receipt.Files);
            }
        }
        catch (Exception e) when (OptionalFailure(e)) { }
    }
    /// <summary>
    /// Upper-casing makes lookups case-insensitive, e.g. "c:\a\B.txt" gives the key "C:\A\B.TXT".
    /// </summary>
    static string Key(string path) => Path.GetFullPath(path).ToUpperInvariant();
    internal string ReadHash(string path, FileStream file, string identity, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // A null stamp disables both reuse and storing for this file.
        var stamp = FileChangeStamp.ReadMetadata(file.SafeFileHandle);
        if (stamp is not null && previous is not null && previous.Files.TryGetValue(Key(path), out var old) && old is not null && old.Identity == identity && old.Size == file.Length && old.Stamp == stamp && ValidHash(old.Hash))
        {
            next.Files[Key(path)] = old;
            Reused++;
            return old.Hash;
        }
        Hashed++;
        var hash = ContentVerificationCache.Hash(file, ct);
        // The entry is cached only if the stamp is the same after hashing, so a file changed while
        // it was read is not stored.
        if (stamp is not null && stamp == FileChangeStamp.ReadMetadata(file.SafeFileHandle)) Store(path, new() { Identity = identity, Size = file.Length, Hash = hash, Stamp = stamp });
        return hash;
    }
    /// <summary>
    /// The entry under the old path is dropped and the new path is recorded from the verified
    /// evidence.
    /// </summary>
    internal void Moved(string before, string after, FileStream file, FileEvidence evidence)
    {
        if (next.Files.Remove(Key(before))) changed = true;
        RecordVerified(after, file, evidence);
    }
    internal void RecordVerified(string path, FileStream file, FileEvidence evidence)
    {
        var stamp = FileChangeStamp.ReadMetadata(file.SafeFileHandle);
        if (stamp is not null) Store(path, new()
        {
            Identity = evidence.Identity,
            Size = evidence.Size,
            Hash = evidence.Hash,
            Stamp = stamp
        });
    }
    void Store(string path, Entry value)
    {
        var key = Key(path);
        // An identical entry is left alone, so changed stays false and Commit skips the write.
        if (next.Files.TryGetValue(key, out var old) && old is not null && old.Identity == value.Identity && old.Size == value.Size && old.Hash == value.Hash && old.Stamp == value.Stamp)
            return;
        next.Files[key] = value;
        changed = true;
    }
    internal void Commit()
    {
        if (!changed) return;
        try { new ProtectedLocalState(root).Write(name, next); }
        catch (Exception e) when (OptionalFailure(e)) { }
    }
    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase digits fail.
    /// </summary>
    static bool ValidHash(string hash) => hash is { Length: 64 } && hash.All(c => "0123456789abcdef".IndexOf(c) >= 0);
    /// <summary>
    /// These failures are treated as a cache miss rather than an error.
    /// </summary>
    static bool OptionalFailure(Exception e) => e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Security.Cryptography.CryptographicException or System.Runtime.Serialization.SerializationException or ArgumentException;
    internal sealed class Receipt
    {
        public int Schema { get; set; } = 1;
        public Dictionary<string, Entry> Files { get; set; } = [];
    }
    internal sealed class Entry
    {
        public string Identity { get; set; } = "";
        public long Size { get; set; }
        public string Hash { get; set; } = "";
        public string Stamp { get; set; } = "";
    }
}

public sealed class ApplicationProcessRunningException : IOException, IFailureContext
{
    internal ApplicationProcessRunningException(string name) : base("Application or flight process is running")
    {
        // Any other process name is reported as "Unknown".
        ProcessName = name is "DCS" or "FightAnalysis" or "GALREDOR" ? name : "Unknown";
    }
    public string ProcessName { get; }
    public FailureContext Context => new() { Step = FailureStep.ResolveCoordination, Cause = FailureCause.Blocked, BlockingProcess = ProcessName };
}

/// <summary>
/// Checks for running processes, locks the listed executables plus any existing game executables
/// under registered installations, then checks again, which catches a process that started before
/// the locks were taken. On failure, the handles acquired so far are disposed.
/// </summary>
public sealed class ApplicationProcessGuard(IEnumerable<string> executables, string? registryPath = null) : IGameGuard
{
    readonly string[] executables = executables.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    public IDisposable Acquire()
    {
        var handles = new List<IDisposable>();
        try
        {
            Check();
            var paths = executables.ToList();
            if (registryPath is not null && File.Exists(registryPath))
            {
                using var store = new StateStore(registryPath);
                // Each installation adds two candidate paths, bin and bin-mt; only the ones that
                // exist are locked.
                paths.AddRange(store.GetTargets(false).Where(t => t.Kind == DcsPathKind.Installation).SelectMany(t => new[] { Path.Combine(t.Path, "bin", "DCS.exe"), Path.Combine(t.Path, "bin-mt", "DCS.exe") }).Where(File.Exists));
            }
            PhysicalPathAliases.LockExecutables(paths, handles);
            Check();
            return new HandleGroup(handles);
        }
        catch { new HandleGroup(handles).Dispose(); throw; }
    }
    static void Check()
    {
        // Throws for the first running process found among the three names.
        foreach (var name in new[] { "DCS", "FightAnalysis", "GALREDOR" }) foreach (var process in System.Diagnostics.Process.GetProcessesByName(name)) { process.Dispose(); throw new ApplicationProcessRunningException(name); }
    }
}

/// <summary>
/// Refuses only while either of two processes runs; it locks nothing and returns an empty handle
/// group.
/// </summary>
public sealed class ApplicationUpdateProcessGuard : IGameGuard
{
    public IDisposable Acquire()
    {
        foreach (var name in new[] { "FightAnalysis", "GALREDOR" })
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(name);
            // The finally block disposes every Process object, even when the exception is thrown.
            try { if (processes.Length > 0) throw new ApplicationProcessRunningException(name); }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        return new HandleGroup([]);
    }
}
