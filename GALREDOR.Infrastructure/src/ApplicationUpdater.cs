/*
 * Moves the installed application through a saved phase machine. Prepare checks a signed release,
 * verifies the installed files, stages the new ones and saves Prepared. Apply saves Applying,
 * installs files through FileTransactions and saves AwaitingHealth. The restarted process then
 * presents the saved nonce to ConfirmHealthy, which saves Healthy, while RecoverFailedStart either
 * proves nothing changed or rolls the files back and saves RolledBack. Most methods that touch
 * this state first take UpdateGate and read through ReadUpdate, which follows a route record to
 * the plain or the assigned state file. Assigned releases may downgrade, but only with a verified
 * device lease and a per-subject revision head that only moves forward. Update-helper runners are
 * staged copies of the installed helper, recorded per operation and checked again on every open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

// Coordinates an exact, mutually exclusive application update. Signed manifests,
// SHA-256 contents and strict local ownership evidence must all agree before any
// file is changed.
public sealed class ApplicationUpdater {
    /// <summary>
    /// Full path set by BindAssignmentData and null until then; RequireAssignment throws for any
    /// release carrying an assignment while this is still null.
    /// </summary>
    private string assignmentDataRoot;
    /// <summary>
    /// Optional callback invoked with step labels such as "UpdateApplying" or "UpdateFiles:" plus a
    /// step name; when it is null every checkpoint?.Invoke is skipped.
    /// </summary>
    private readonly Action<string> checkpoint;
    /// <summary>
    /// Protected store at stateRoot holding the signed release, both update state files, the route,
    /// assignment heads, package evidence and file journals.
    /// </summary>
    private readonly ProtectedLocalState state;
    private readonly string targetRoot;
    /// <summary>
    /// Full path under which staged files live, in "&lt;operation&gt;/new" subfolders.
    /// </summary>
    private readonly string work;
    private readonly string stateRoot;
    /// <summary>
    /// Acquired briefly in ApplyCore and handed to FileTransactions for install and rollback.
    /// </summary>
    private readonly IGameGuard guard;
    /// <summary>
    /// Key set used to verify both release documents and the device lease read during assignment
    /// checks.
    /// </summary>
    private readonly IReadOnlyDictionary<string, PublicKey> keys;

    /// <summary>
    /// Assigned example: a Prepared downgrade with revision 9 and no plain record writes a plain
    /// record whose Version is the update's PreviousVersion, with phase Healthy, then the assigned
    /// record, then the route. The route is written last because ReadUpdate throws when the route
    /// says Assigned but the assigned file is missing.
    /// </summary>
    void SaveUpdate(UpdateState update) {
        // An assignment-era health record may already contain Healthy and must
        // stay there so the public legacy reader preserves Required.
        // A legacy revert has no assignment revision and must clear both files.
        if (update.AssignmentRevision.HasValue) {
            var current = state.Read<UpdateState>("app-update.state");
            current ??= new UpdateState {
                Version = update.PreviousVersion,
                PreviousVersion = "0.0.0",
                Operation = update.Operation,
                HealthNonce = update.HealthNonce
            };
            // Only Prepared is masked as Healthy; Applying or AwaitingHealth pass through, so
            // readers of the plain file still see an unfinished update.
            current.Phase = update.Phase == "Prepared" ? "Healthy" : update.Phase;
            state.Write("app-update.state", current);
            state.Write("app-assigned-update.state", update);
            state.Write("app-update.route", new UpdateRoute { Assigned = true });
        } else {
            state.Write("app-update.state", update);
            state.Write("app-update.route", new UpdateRoute());
        }
    }

    /// <summary>
    /// Returns this for chaining; it must run before any assigned release reaches
    /// RequireAssignment.
    /// </summary>
    public ApplicationUpdater BindAssignmentData(string dataRoot) {
        assignmentDataRoot = Path.GetFullPath(dataRoot);
        return this;
    }

    // Revision consumption is owned here, after signature and compatibility have
    // passed; the inspection below must stay side-effect free for old routes.
    public bool ObserveAssignment(SignedDocument document, Version installed) {
        // The gate is held while RequireAssignment writes the new head. An equal version returns
        // false. Example: installed 1.3.0 with release 1.2.0 pinned to "1.2.0" returns true, the
        // same release unpinned returns false, and 1.4.0 returns true whatever its assignment
        // says.
        using var _ = UpdateGate();
        var release = Validate(document, keys);
        RequireAssignment(release);
        return Version.Parse(release.Version) > installed ||
            (Version.Parse(release.Version) < installed &&
             release.Assignment?.PinnedVersion == release.Version);
    }

    /// <summary>
    /// Takes no gate and passes persist false, so it applies the same version rule without moving
    /// the assignment head. Unlike TransitionAllowed, it does not apply the MinimumVersion floor to
    /// downgrades.
    /// </summary>
    public bool InspectOffer(SignedDocument document, Version installed) {
        var release = Validate(document, keys);
        RequireAssignment(release, false);
        return Version.Parse(release.Version) > installed ||
            (Version.Parse(release.Version) < installed &&
             release.Assignment?.PinnedVersion == release.Version);
    }

    /// <summary>
    /// Signature and compatibility are already checked by the caller; this adds the identity,
    /// validity window and replay checks for the assignment.
    /// </summary>
    void RequireAssignment(AppRelease release, bool persist = true) {
        AppAssignmentRules.Require(release);
        var proof = release.Assignment;
        // Releases without an assignment need only the AppAssignmentRules check.
        if (proof is null) return;
        if (assignmentDataRoot is null) {
            throw new InvalidDataException(
                "Application assignment requires the bound player identity");
        }
        // The release version is checked against the bound data root, so a downgrade target must
        // be able to read the content saved there.
        RequireContentReader(release.Version, assignmentDataRoot);
        SafePaths.EnsureNoReparsePoints(assignmentDataRoot);
        // Read the persisted device identity directly.
        var identity = new ProtectedLocalState(
            Path.Combine(assignmentDataRoot, "identity"));
        // The session comes from the "identity" folder under the bound data root; a missing
        // session, a missing lease or a locked session all mean the user is not signed in.
        var session = identity.Read<DeviceSession>("session.dat");
        if (session?.Lease is null || session.Locked) {
            throw new UnauthorizedAccessException("Assigned application requires sign-in");
        }
        // The lease is verified with the same keys as the releases before any of its fields are
        // used.
        var lease = Wire.Verify<DeviceLease>(session.Lease, keys);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Issue time may run up to 60 seconds ahead of the local clock. Example with now = 1000:
        // IssuedUtc 1060 passes, 1061 fails; ExpiresUtc 1000 or OfflineUntil 1000 fails.
        if (!lease.Authorized || lease.DeviceId != session.DeviceId ||
            lease.Subject != proof.Subject || lease.DeviceId != proof.DeviceId ||
            lease.OfflineUntil <= now ||
            proof.IssuedUtc > now + 60 || proof.ExpiresUtc <= now) {
            throw new UnauthorizedAccessException("Application assignment identity or validity mismatch");
        }
        // The head file name comes from a hash of subject and device id joined by a newline, so
        // each pair has its own head and the raw ids never appear in the file name.
        var anti = "app-assignment-" + Wire.Hash(System.Text.Encoding.UTF8.GetBytes(
            proof.Subject + "\n" + proof.DeviceId)) + ".head";
        var last = state.Read<AssignmentHead>(anti);
        // With head revision 5 pinned at 1.2.0, revision 5 at 1.2.0 passes again, revision 5 at
        // 1.1.0 throws, revision 4 throws and revision 6 passes. A head stored for another subject
        // or device never blocks.
        if (last is not null && last.Subject == proof.Subject && last.DeviceId == proof.DeviceId &&
            (last.Revision > proof.Revision ||
             (last.Revision == proof.Revision && last.PinnedVersion != proof.PinnedVersion))) {
            throw new InvalidDataException("Older application assignment must not be replayed");
        }
        // Only persisting callers move the head; InspectOffer leaves it as it was.
        if (persist) {
            state.Write(anti, new AssignmentHead {
                Subject = proof.Subject,
                DeviceId = proof.DeviceId,
                Revision = proof.Revision,
                PinnedVersion = proof.PinnedVersion
            });
        }
    }

    /// <summary>
    /// Unlike ObserveAssignment, a downgrade must also be at least
    /// AppAssignmentRules.MinimumVersion; the assignment head is written before the version
    /// decision.
    /// </summary>
    bool TransitionAllowed(AppRelease release, Version installed) {
        // Startup and signed offers may race. Consume every accepted newer
        // revision before the side-effect-free pairing proves current state.
        RequireAssignment(release);
        var version = Version.Parse(release.Version);
        return version > installed ||
            (version < installed && release.Assignment?.PinnedVersion == release.Version &&
             version >= AppAssignmentRules.MinimumVersion);
    }

    // Older binaries predate these schemas, must not rediscover the managed
    // content base and cannot safely understand a model-version journal. Keep
    // an interrupted v14 journal readable by release 0.3.120 and newer.
    internal static void RequireContentReader(string version, string dataRoot) {
        // Every check compares the target version against data that already exists under dataRoot;
        // an empty data root passes.
        var release = Version.Parse(version);
        // Legacy active-group and purchased-target preferences predate the
        // player policy.
        if (release < new Version(0, 3, 142) && File.Exists(Path.Combine(dataRoot, "content-preferences", "policy.json"))) {
            // Below 0.3.142, a saved policy with any location entry or a non-empty last-session
            // value throws.
            var policy = ClientContentPolicy.Load(dataRoot);
            if (policy.DcsLocations.Count != 0 || policy.LastDcsSession != "") throw new InvalidDataException("Diese OPS-Version kann die gespeicherten DCS-Sitzungszuordnungen nicht vollständig verwalten. Bitte OPS 0.3.142 oder neuer verwenden.");
        }
        if (release < new Version(0, 3, 142) && File.Exists(Path.Combine(dataRoot, "local-content", "index.json"))) {
            var store = new ProtectedLocalState(Path.Combine(dataRoot, "local-content"));
            var index = store.Read<LocalContentIndex>("index.json");
            // Below 0.3.142, any visible package with an active group or a pending target change
            // throws; hidden packages are ignored.
            if (index?.Packages.Any(p => !p.Hidden && (p.ActiveGroup != "" || p.TargetChange is not null)) == true) {
                throw new InvalidDataException("Diese OPS-Version kann die gespeicherten persönlichen Paketwechsel nicht vollständig verwalten. Bitte OPS 0.3.142 oder neuer verwenden.");
            }
        }
        // From 0.3.120 up, journals are not inspected.
        if (release >= new Version(0, 3, 120)) return;
        var state = Path.Combine(dataRoot, "content-state");
        if (!Directory.Exists(state)) return;
        // A malformed future record may not be selected and deleted here. Hold
        // exactly matching overlay members only while proving the journal.
        using var gate = new OverlayGate(state);
        using var pins = new OverlayPins();
        pins.Add(NativeFiles.PinAncestors(state, false));
        // Example with target 0.3.100: schema 14 throws, schema 13 throws, schema 12 passes. A
        // 0.3.80 target also rejects schema 12, and a journal that reads as null always throws.
        foreach (var journal in Directory.EnumerateFiles(state, "*.modswitch")) {
            var value = ReadOnlyFilePin.ReadOwned<ModVersionChangeJournal>(
                state, Path.GetFileName(journal), pins);
            if (value?.Schema == 14) {
                throw new InvalidDataException(
                    "Diese OPS-Version kann die gespeicherten Missionsentfernungen nicht lesen. Bitte OPS 0.3.120 oder neuer verwenden.");
            }
            if (value?.Schema == 13 && release < new Version(0, 3, 118)) {
                throw new InvalidDataException(
                    "Diese OPS-Version kann die gespeicherten Missionserweiterungen nicht lesen. Bitte OPS 0.3.118 oder neuer verwenden.");
            }
            // && binds tighter than ||, so a null journal throws regardless of version, and the
            // schema 12 rule needs both conditions.
            if (value is null || value.Schema >= 12 && release < new Version(0, 3, 86)) {
                throw new InvalidDataException(
                    "Diese OPS-Version kann die gespeicherten Modwechsel nicht lesen. " +
                    "Bitte OPS 0.3.86 oder neuer verwenden oder die verwalteten Inhalte zuerst vollständig entfernen.");
            }
        }
    }

    /// <summary>
    /// Returns null when no update state exists; an invalid saved state throws from ReadUpdate.
    /// </summary>
    public UpdateState Inspect() {
        using var _ = UpdateGate();
        return ReadUpdate();
    }

    // Reports whether this version was rolled back and records the retry
    // suppression once for that operation.
    public bool FailedAutomatically(string version, long? assignmentRevision = null) {
        // Example: saved state RolledBack at 1.2.0 with revision 7; a query for 1.2.0 with
        // revision 7 or none matches, while revision 8 does not, so a newer assignment may retry.
        using var _ = UpdateGate();
        var state = ReadUpdate();
        // The diagnostic is written only if none exists yet for this operation with
        // RetrySuppressed, so repeated queries log it once.
        if (state?.Phase == "RolledBack" &&
            new Version(state.Version) == new Version(version) &&
            (!assignmentRevision.HasValue || !state.AssignmentRevision.HasValue ||
             assignmentRevision.Value <= state.AssignmentRevision.Value) &&
            !UpdateDiagnostics.Read(targetRoot).Entries.Exists(e =>
                e.Operation == state.Operation &&
                e.Result == UpdateDiagnosticResult.RetrySuppressed)) {
            UpdateDiagnostics.Record(targetRoot, state, UpdateDiagnosticStage.Recovery,
                UpdateDiagnosticResult.RetrySuppressed);
        }
        return state?.Phase == "RolledBack" &&
            new Version(state.Version) == new Version(version) &&
            (!assignmentRevision.HasValue || !state.AssignmentRevision.HasValue ||
             assignmentRevision.Value <= state.AssignmentRevision.Value);
    }

    /// <summary>
    /// Same as the full overload with no progress reporting and no cancellation.
    /// </summary>
    public UpdateState InspectPrepared(SignedDocument document) =>
        InspectPrepared(document, null, default);

    public UpdateState InspectPrepared(SignedDocument document,
        Action<UpdatePreparationProgress> progress,
        System.Threading.CancellationToken ct) {
        using var _ = UpdateGate();
        var state = ReadUpdate();
        // Null means there is nothing to resume or the presented release differs from the prepared
        // one; the assignment and file checks below throw instead.
        if (state?.Phase != "Prepared") return null;
        var presented = Validate(document, keys);
        // The saved document must still verify, so a prepared release whose signature fails is
        // never resumed.
        var saved = Validate(this.state.Read<SignedDocument>("app-update.release")
            ?? throw new IOException("Missing prepared release"), keys);
        // The assignment may differ between presentations; compare both
        // releases without it.
        var normalized = Wire.Decode<AppRelease>(Wire.Encode(presented));
        normalized.Assignment = null;
        saved.Assignment = null;
        // Releases are compared by the hash of their encoding, not field by field.
        if (state.Version != presented.Version ||
            Wire.Hash(Wire.Encode(saved)) != Wire.Hash(Wire.Encode(normalized)))
            return null;
        // The presented assignment is checked and its head saved only after the release content
        // matched.
        RequireAssignment(presented);
        var evidence = this.state.Read<PackageEvidence>(
            PackageStaging.Key(targetRoot, "cyvato-ops-app") + ".package")
            ?? throw new IOException("Missing baseline");
        // The empty block verifies the installed files, then releases the pins at once; it is a
        // check, not a hold.
        using (HoldInstalled(evidence, state.PreviousVersion,
                (d, t) => UpdatePreparationProgress.Report(progress,
                    UpdatePreparationPhase.CheckingInstalled, d, t), ct)) {}
        var files = this.state.Read<PackageEvidence>(state.Operation + ".stage")
            ?? throw new IOException("Missing prepared files");
        if (!MatchesManifest(files, presented.Package))
            throw new IOException("Prepared manifest changed");
        // The staged files under "<operation>/new" are checked against the stage evidence the same
        // way.
        using (HoldEvidence(files, state.Version, SafePaths.Resolve(work, state.Operation + "/new"),
                (d, t) => UpdatePreparationProgress.Report(progress,
                    UpdatePreparationPhase.CheckingPrepared, d, t), ct)) {}
        // The newest presentation replaces the saved document, so ApplyCore later validates this
        // assignment.
        this.state.Write("app-update.release", document);
        // Only assigned states take the new revision; if the presented release carries no
        // assignment, the revision becomes null and SaveUpdate takes the plain branch.
        if (state.AssignmentRevision.HasValue) {
            state.AssignmentRevision = presented.Assignment?.Revision;
            SaveUpdate(state);
        }
        return state;
    }

    /// <summary>
    /// Full path, as normalized by the constructor.
    /// </summary>
    internal string InstallationRoot => targetRoot;

    public ApplicationUpdater(string stateRoot, string targetRoot, string workRoot,
        IGameGuard guard, IReadOnlyDictionary<string, PublicKey> keys, Action<string> checkpoint = null) {
        // This seam lets the real update path be exercised through rollback-
        // capable crash points. Normal startup never supplies a checkpoint.
        this.checkpoint = checkpoint;
        // stateRoot is kept as given, not normalized, and also names the update gate and
        // FileTransactions' state.
        this.stateRoot = stateRoot;
        state = new ProtectedLocalState(stateRoot);
        this.targetRoot = Path.GetFullPath(targetRoot);
        work = Path.GetFullPath(workRoot);
        this.guard = guard; this.keys = keys;
    }

    /// <summary>
    /// Full validation, including the startup probe and contract checks on the package.
    /// </summary>
    public static AppRelease Validate(SignedDocument document,
        IReadOnlyDictionary<string, PublicKey> keys) => ValidateDocument(document, keys, true);

    /// <summary>
    /// Only RecoverFailedStartCore passes false; it still checks the signature, assignment rules,
    /// package shape and entrypoint.
    /// </summary>
    static AppRelease ValidateDocument(SignedDocument document,
        IReadOnlyDictionary<string, PublicKey> keys, bool requireCompatibility) {
        var release = Wire.Verify<AppRelease>(document, keys);
        AppAssignmentRules.Require(release);
        PackageStaging.Validate(release.Package);
        // The package must use the fixed application id, equal the release version, have root
        // "app" and target Application, and the category must be one of the three listed.
        if ((release.Schema != 1u && release.Schema != 2u) ||
            !Version.TryParse(release.Version, out _) ||
            release.Package.Id != "cyvato-ops-app" || release.Package.Version != release.Version ||
            release.Package.Root != "app" || release.Package.Target != "Application" ||
            (release.Category is not ("Optional" or "Recommended" or "Required")))
            throw new InvalidDataException("Invalid update contract");
        // The executable is matched without regard to case.
        if (!release.Package.Files.Exists(f => f.Path.Equals("GALREDOR.exe", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Update lacks application entrypoint");
        if (requireCompatibility) {
            ApplicationStartupProbe.RequireManifest(release.Package);
            ApplicationContract.RequireRelease(release);
        }
        return release;
    }

    public UpdateState Prepare(SignedDocument document, Func<ManifestFile, Stream> source)
        => Prepare(document, source, null, default);

    // The current files are pinned first; the new files are staged and
    // digest-verified only afterwards.
    public UpdateState Prepare(SignedDocument document, Func<ManifestFile, Stream> source,
        Action<UpdatePreparationProgress> progress, System.Threading.CancellationToken ct)
        => DiagnosticTrace.Run(DiagnosticWorkflow.ApplicationUpdate,
            () => PrepareCore(document, source, progress, ct));

    /// <summary>
    /// Order matters: the state and baseline are checked and the installed files verified before
    /// anything is staged, and the new state is saved only after staging succeeds.
    /// </summary>
    UpdateState PrepareCore(SignedDocument document, Func<ManifestFile, Stream> source,
        Action<UpdatePreparationProgress> progress, System.Threading.CancellationToken ct) {
        using var _ = UpdateGate();
        var release = Validate(document, keys);
        var existing = ReadUpdate();
        // A stored Prepared may be replaced by a new preparation; Applying or AwaitingHealth block
        // until recovery.
        if (existing is not null && existing.Phase is not ("Healthy" or "RolledBack" or "Prepared")) {
            throw new IOException("Previous update requires recovery");
        }
        // Evidence is keyed by the installation path and package id; only evidence the updater
        // recorded as its own is accepted.
        var evidence = state.Read<PackageEvidence>(PackageStaging.Key(targetRoot, release.Package.Id) + ".package");
        if (evidence is null || !evidence.InstalledByOPS) throw new IOException("Installer ownership baseline is required");
        // TransitionAllowed also saves the assignment head before any file is copied.
        if (!Version.TryParse(evidence.Version, out var current) || !TransitionAllowed(release, current))
            throw new InvalidDataException("Update must be newer than installed version");
        RequireCompatibleBaseline(evidence);
        using (HoldInstalled(evidence, evidence.Version,
                (d, t) => UpdatePreparationProgress.Report(progress, UpdatePreparationPhase.CheckingInstalled, d, t), ct)) {}
        ct.ThrowIfCancellationRequested();
        UpdatePreparationProgress.Report(progress, UpdatePreparationPhase.CopyingUpdate, 0,
            release.Package.Files.Count);
        // A fresh operation id names the staging folder, the stage evidence and, through
        // FileTransactions, the journal.
        var operation = Wire.RandomId();
        new PackageStaging(stateRoot, work).Stage(operation, release.Package, source,
            (d, t) => UpdatePreparationProgress.Report(progress,
                UpdatePreparationPhase.CopyingUpdate, d, t), ct);
        ct.ThrowIfCancellationRequested();
        // The document is written before the state, so once the state reads Prepared its release
        // is present.
        state.Write("app-update.release", document);
        // A revision is stored only for downgrades. Example: installed 1.3.0 and release 1.2.0
        // with revision 9 saves revision 9 on the assigned route; release 1.4.0 saves null on the
        // plain route even if it carries an assignment. Assignment is non-null here because
        // TransitionAllowed required a matching pin.
        var preparedState = new UpdateState {
            Version = release.Version, PreviousVersion = evidence.Version, Operation = operation,
            AssignmentRevision = Version.Parse(release.Version) < current
                ? release.Assignment.Revision : null,
            Phase = "Prepared", HealthNonce = Wire.RandomId()
        };
        SaveUpdate(preparedState);
        return preparedState;
    }

    public UpdateState Apply(bool userConfirmed)
        => DiagnosticTrace.Run(DiagnosticWorkflow.ApplicationUpdate,
            () => ApplyCore(userConfirmed));

    UpdateState ApplyCore(bool userConfirmed) {
        // Confirmation is checked before the gate is taken, so an unconfirmed call changes
        // nothing.
        if (!userConfirmed) throw new InvalidOperationException("Update installation needs user confirmation");
        using var _ = UpdateGate();
        var update = ReadUpdate() ?? throw new IOException("No prepared update");
        if (update.Phase != "Prepared") throw new IOException("Update is not prepared");
        var release = Validate(state.Read<SignedDocument>("app-update.release")
            ?? throw new IOException("Missing signed release"), keys);
        if (update.Version != release.Version) throw new IOException("Update metadata mismatch");
        var evidence = state.Read<PackageEvidence>(PackageStaging.Key(targetRoot, release.Package.Id) + ".package");
        // The installed evidence must still be the baseline recorded as PreviousVersion at
        // preparation and must still allow the transition.
        if (evidence is null || !evidence.InstalledByOPS || evidence.Version != update.PreviousVersion ||
            !Version.TryParse(evidence.Version, out var current) ||
            !TransitionAllowed(release, current))
            throw new IOException("Installed baseline changed; prepare the update again");
        RequireCompatibleBaseline(evidence);
        // Re-prove the visible preparation before any file or pending state changes.
        using (HoldInstalled(evidence, evidence.Version)) {}
        using (guard.Acquire()) {} // Do not leave Applying open if a game is already running.
        // Applying is saved before any file changes, so a crash from here on is handled by
        // RecoverFailedStartCore.
        update.Phase = "Applying";
        SaveUpdate(update);
        UpdateDiagnostics.Record(targetRoot, update, UpdateDiagnosticStage.Apply, UpdateDiagnosticResult.Started);
        checkpoint?.Invoke("UpdateApplying");
        // The file rollback remains reachable through the recovery route.
        new FileTransactions(stateRoot, work, guard, p => checkpoint?.Invoke("UpdateFiles:" + p))
            .Install(targetRoot, update.Operation, release.Package);
        // Install has returned, so the journal should now be Committed; ConfirmHealthy and
        // RequireClientStart rely on that.
        checkpoint?.Invoke("UpdateFilesCommitted");
        // The nonce made during preparation is kept; only a process that presents it can finish
        // the update.
        update.Phase = "AwaitingHealth"; SaveUpdate(update);
        UpdateDiagnostics.Record(targetRoot, update, UpdateDiagnosticStage.Apply, UpdateDiagnosticResult.Passed);
        checkpoint?.Invoke("UpdateAwaitingHealth");
        return update;
    }

    // Called by the listener of the newly started application. The nonce proves
    // that the helper verified this exact pending update, not a stale process.
    public void ConfirmHealthy(string nonce)
        => DiagnosticTrace.Run(DiagnosticWorkflow.ApplicationUpdate,
            () => ConfirmHealthyCore(nonce));

    /// <summary>
    /// HoldInstalled also requires the stored package evidence to equal journal.After, so the
    /// installed record must already describe the new files.
    /// </summary>
    void ConfirmHealthyCore(string nonce) {
        using var _ = UpdateGate();
        var update = ReadUpdate() ?? throw new IOException("No update");
        if (update.Phase != "AwaitingHealth" || update.HealthNonce != nonce) throw new UnauthorizedAccessException("Invalid health acknowledgement");
        var journal = RequireUpdateJournal(update);
        if (journal.Phase != "Committed") throw new IOException("Update files have not committed");
        RequireCompatibleBaseline(journal.After);
        // The pins stay held until the method returns, covering the write of Healthy.
        using var _containment = HoldInstalled(journal.After, update.Version);
        checkpoint?.Invoke("UpdateHealthVerified");
        update.Phase = "Healthy"; SaveUpdate(update);
    }

    public void RecoverFailedStart()
        => DiagnosticTrace.Run(DiagnosticWorkflow.UpdateRecovery,
            RecoverFailedStartCore);

    /// <summary>
    /// Null, Healthy, RolledBack and Prepared need no recovery and return without any change.
    /// </summary>
    void RecoverFailedStartCore() {
        using var _ = UpdateGate();
        var update = ReadUpdate();
        if (update is null || update.Phase is "Healthy" or "RolledBack" or "Prepared") return;
        var journal = state.Read<FileJournal>(PackageStaging.Key(targetRoot,
            "cyvato-ops-app") + ".files");
        // With no matching journal, only Applying without a "<operation>.history" file under
        // stateRoot may continue; any other case throws and keeps the state.
        if (journal is null || journal.Operation != update.Operation) {
            // A crash can precede journal creation. Only an exact unchanged
            // pair may be proven instead of adopted in place.
            if (update.Phase != "Applying" ||
                System.IO.File.Exists(Path.Combine(stateRoot,
                    update.Operation + ".history"))) {
                throw new IOException("Missing update rollback journal; preserve recovery state");
            }
            // Both sides must verify: installed files against the old baseline and staged files
            // against the stage evidence, which must match the saved manifest.
            var before = state.Read<PackageEvidence>(PackageStaging.Key(targetRoot,
                "cyvato-ops-app") + ".package") ?? throw new IOException("Missing installed application evidence");
            var after = state.Read<PackageEvidence>(update.Operation + ".stage")
                ?? throw new IOException("Missing prepared update evidence");
            var release = ValidateDocument(state.Read<SignedDocument>("app-update.release")
                ?? throw new IOException("Missing signed prepared release"), keys, false);
            if (release.Version != update.Version || !MatchesManifest(after, release.Package)) {
                throw new IOException("Prepared update evidence is incomplete");
            }
            using (HoldInstalled(before, update.PreviousVersion))
            using (HoldEvidence(after, update.Version,
                       SafePaths.Resolve(work, update.Operation + "/new"))) {
                checkpoint?.Invoke("UpdateUnchangedVerified");
                // Files were never touched, so RolledBack is saved without any file rollback.
                update.Phase = "RolledBack";
                SaveUpdate(update);
                return;
            }
        }
        // From here a valid journal exists, and its Before and After evidence have passed
        // validation.
        journal = RequireUpdateJournal(update);
        var current = state.Read<PackageEvidence>(PackageStaging.Key(targetRoot, "cyvato-ops-app") + ".package");
        // The stored installed evidence must equal the journal's Before or After; any other record
        // throws rather than being rolled back.
        if (current is null || (Wire.Hash(Wire.Encode(current)) != Wire.Hash(Wire.Encode(journal.Before)) &&
            Wire.Hash(Wire.Encode(current)) != Wire.Hash(Wire.Encode(journal.After)))) {
            throw new IOException("Unrelated application ownership must be retained");
        }
        new FileTransactions(stateRoot, work, guard, null).RollbackLatest(targetRoot, "cyvato-ops-app");
        checkpoint?.Invoke("UpdateFilesRolledBack");
        // The journal is read again, and its phase must now be RolledBack.
        if (RequireUpdateJournal(update).Phase != "RolledBack") throw new IOException("Update rollback did not finish");
        // The restored files must match the Before evidence before RolledBack is saved.
        using var _held = HoldInstalled(journal.Before, update.PreviousVersion);
        checkpoint?.Invoke("UpdateRollbackVerified");
        update.Phase = "RolledBack"; SaveUpdate(update);
    }

    // Reads the last completed installer baseline. A missing, malformed or
    // unrecognized bootstrap probe state remains blocking for the Administrator.
    internal static MigrationBaseline InspectMigrationBaseline(string installation,
        OverlayPins pins) {
        // Static for any installation path; everything it pins is added to the caller's pins, so
        // the caller owns their lifetime.
        ApplicationSetupTransaction.RequireStable(installation);
        var stateDir = Path.Combine(installation, "bootstrap-state");
        if (!Directory.Exists(stateDir)) throw new IOException("Missing application ownership state");
        var evidence = ReadOnlyFilePin.ReadOwned<PackageEvidence>(stateDir,
            PackageStaging.Key(installation, "cyvato-ops-app") + ".package", pins)
            ?? throw new IOException("Missing installed baseline");
        if (!Version.TryParse(evidence.Version, out var version)) throw new IOException("Invalid baseline version");
        // The installed files under "app" are verified and kept pinned through the caller's
        // collection.
        pins.Add(HoldEvidence(evidence, evidence.Version, SafePaths.Resolve(installation, "app")));
        ApplicationStartupProbe.RequireEvidence(evidence);
        var contracts = evidence.Files
            .Where(f => string.Equals(f.Path, "GALREDOR.compatibility", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        var profile = "Unknown";
        // The path must match exactly in case here. Current contract gives CurrentV2, an exact
        // size and hash match with the embedded legacy text gives LegacyV1, and anything else,
        // including two entries differing in case, stays Unknown.
        if (contracts.Length == 1 && contracts[0].Path == "GALREDOR.compatibility") {
            var file = contracts[0];
            var legacy = System.Text.Encoding.UTF8.GetBytes(
                "GALREDOR application contract 1\ndata=ops-personal-20261001-v1\nhelper=1\nprobe=IsolatedStartupV1\n");
            if (ApplicationContract.Matches(file.Path, file.Size, file.Hash)) profile = "CurrentV2";
            else if (file.Size == legacy.Length && file.Hash == Wire.Hash(legacy)) profile = "LegacyV1";
        }
        // Reads the plain state file directly, not through the route; with no state file the phase
        // is reported as "None".
        var update = ValidateUpdateState(ReadOnlyFilePin.ReadOwned<UpdateState>(stateDir, "app-update.state", pins));
        return new MigrationBaseline {
            Profile = profile, Version = version.ToString(),
            UpdatePhase = update?.Phase ?? "None",
            Fingerprint = Wire.Hash(Wire.Encode(evidence))
        };
    }

    /// <summary>
    /// Runner state and staged helper copies live under the installation root, outside stateRoot
    /// and work.
    /// </summary>
    string RunnerState => Path.Combine(targetRoot, "update-runners", "state");
    string RunnerWork => Path.Combine(targetRoot, "update-runners", "files");

    public string PrepareRunner(string data) {
        using var binding = ApplicationInstallationLease.Acquire(targetRoot, data);
        // The lease is disposed when this method returns.
        return PrepareRunner(data, binding);
    }

    public string PrepareRunner(string data, ApplicationInstallationLease binding) {
        if (binding is null) throw new ArgumentNullException(nameof(binding));
        binding.RequireBoundRoots(targetRoot, data);
        // The opened runner is disposed here, so its holds are released before the caller uses the
        // returned path.
        using var prepared = PrepareAndOpenRunnerCore(binding.InstallationId, null, default);
        return prepared.Directory;
    }

    // Only the first launch for a prepared update pays the copy cost.
    public Task<VerifiedUpdateRunner> PrepareAndOpenRunnerAsync(string data,
        ApplicationInstallationLease binding, Action<UpdatePreparationProgress> progress,
        System.Threading.CancellationToken ct) {
        // The opened runner and its holds pass to the caller, who must dispose it.
        if (binding is null) throw new ArgumentNullException(nameof(binding));
        return binding.RunBorrowedAsync(targetRoot, data,
            () => PrepareAndOpenRunnerCore(binding.InstallationId, progress, ct));
    }

    VerifiedUpdateRunner PrepareAndOpenRunnerCore(string installation,
        Action<UpdatePreparationProgress> progress,
        System.Threading.CancellationToken ct) {
        using var _ = UpdateGate();
        ct.ThrowIfCancellationRequested();
        var update = ReadUpdate() ?? throw new IOException("No update");
        if (update.Phase != "Prepared") throw new IOException("Runner preparation requires prepared update");
        // The prepared release must also satisfy the automatic update contract before a runner is
        // made.
        AutomaticUpdateContract.Require(Validate(state.Read<SignedDocument>("app-update.release")
            ?? throw new IOException("No release"), keys).Package);
        var store = new ProtectedLocalState(RunnerState);
        // One runner record per update operation; an existing record is reopened and checked again
        // instead of copied.
        var key = update.Operation + ".runner";
        var existing = store.Read<ApplicationRunner>(key);
        if (existing is not null) {
            var runner = OpenRunnerCore(installation, update, existing, progress, ct);
            // If recording the launcher fails, the opened runner is disposed before the exception
            // propagates.
            try { RememberLauncher(existing); return runner; } catch { runner.Dispose(); throw; }
        }
        var evidence = state.Read<PackageEvidence>(PackageStaging.Key(targetRoot,
            "cyvato-ops-app") + ".package") ?? throw new IOException("Missing application baseline");
        // The installed baseline stays pinned through the copy, so the helper source cannot change
        // between verification and staging.
        using (HoldInstalled(evidence, update.PreviousVersion,
            (d, t) => UpdatePreparationProgress.Report(progress,
                UpdatePreparationPhase.CheckingHelperSource, d, t), ct)) {
            var source = SafePaths.Resolve(targetRoot, "app/update-helper");
            const string prefix = "update-helper/";
            // The prefix is compared ordinally, matching case. Example: "update-helper/lib/a.dll"
            // becomes "lib/a.dll" in the helper manifest, and the evidence hash serves as both
            // Sha256 and Blob.
            var files = evidence.Files.Where(
                f => f.Path.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
            if (!files.Any(f => f.Path == prefix + "CYVATO_Bootstrap.exe")) {
                throw new IOException("Installer lacks the managed automatic helper");
            }
            // This content is copied verbatim, so using the platform release as
            // the internal runner version is sufficient and cannot diverge.
            var helper = new ContentManifest {
                Id = "cyvato-ops-helper", Name = "GALREDOR Updatehelfer", Type = "Application",
                Target = "Application", Root = "bootstrap", Version = evidence.Version,
                Files = files.Select(f => new ManifestFile {
                    Path = f.Path[prefix.Length..], Size = f.Size,
                    Sha256 = f.Hash, Blob = f.Hash }).ToList() };
            // The helper gets its own operation id under the runner state, separate from the
            // update operation.
            var operation = Wire.RandomId();
            UpdatePreparationProgress.Report(progress, UpdatePreparationPhase.CopyingHelper, 0,
                helper.Files.Count);
            new PackageStaging(RunnerState, RunnerWork).Stage(operation, helper,
                f => ReadOnlyFilePin.Open(SafePaths.Resolve(source, f.Path)),
                (d, t) => UpdatePreparationProgress.Report(progress,
                    UpdatePreparationPhase.CopyingHelper, d, t), ct);
            ct.ThrowIfCancellationRequested();
            // The record binds installation, update operation, helper stage and source version;
            // OpenRunnerCore rejects it once any of these differs.
            var record = new ApplicationRunner { InstallationId = installation,
                UpdateOperation = update.Operation, Stage = operation,
                SourceVersion = evidence.Version };
            store.Write(key, record);
            var opened = OpenRunnerCore(installation, update, record, progress, ct);
            try { RememberLauncher(record); return opened; } catch { opened.Dispose(); throw; }
        }
    }

    // Open the exact runner the caller binds to its installation first. This
    // deliberately does not select any sibling installation directory.
    public VerifiedUpdateRunner OpenRunner(string data, string executingDirectory) {
        using var binding = ApplicationInstallationLease.Acquire(targetRoot, data);
        return OpenRunner(data, executingDirectory, binding);
    }

    public VerifiedUpdateRunner OpenRunner(string data, string executingDirectory,
        ApplicationInstallationLease binding) {
        if (binding is null) throw new ArgumentNullException(nameof(binding));
        binding.RequireBoundRoots(targetRoot, data);
        using (UpdateGate()) {
            // The data format is checked under the gate, before any state is read.
            binding.RequireCurrentDataFormat();
            var update = ReadUpdate() ?? throw new IOException("No runner update");
            var record = new ProtectedLocalState(RunnerState)
                .Read<ApplicationRunner>(update.Operation + ".runner")
                ?? throw new IOException("Missing runner proof");
            var runner = OpenRunnerCore(binding.InstallationId, update, record);
            try {
                // Compares directory identities, not path strings, so a different path to the same
                // folder passes and a copy elsewhere fails.
                using var current = new DirectoryPin(executingDirectory, false, false);
                using var expected = new DirectoryPin(runner.Directory, false, false);
                if (current.Identity != expected.Identity)
                    throw new IOException("Unrecognized executing helper copy");
                return runner;
            } catch { runner.Dispose(); throw; }
        }
    }

    VerifiedUpdateRunner OpenRunnerCore(string installation, UpdateState update,
        ApplicationRunner record, Action<UpdatePreparationProgress> progress = null,
        System.Threading.CancellationToken ct = default) {
        // SourceVersion must equal the update's PreviousVersion, so a runner copied from an older
        // baseline is rejected.
        if (record.Schema != 1u || record.InstallationId != installation ||
            record.UpdateOperation != update.Operation || record.SourceVersion != update.PreviousVersion) {
            throw new IOException("Runner belongs to a different update");
        }
        AdministrationRules.Hash(record.Stage);
        var directory = SafePaths.Resolve(RunnerWork, record.Stage + "/new");
        ct.ThrowIfCancellationRequested();
        // The holds from HoldRunner pass to the returned VerifiedUpdateRunner, whose disposal
        // releases them.
        var holds = ApplicationSetupTransaction.HoldRunner(RunnerState, record.Stage,
            directory, record.SourceVersion,
            (d, t) => UpdatePreparationProgress.Report(progress,
                UpdatePreparationPhase.CheckingHelper, d, t), ct);
        return new VerifiedUpdateRunner(directory, holds);
    }

    /// <summary>
    /// Example: a first runner from below MinimumVersion is not recorded; the first later one at or
    /// above it becomes the marker and stays.
    /// </summary>
    void RememberLauncher(ApplicationRunner record) {
        // Once written, the launcher marker is never switched by a later version.
        if (!File.Exists(Path.Combine(RunnerState, "application-launcher.runner")) &&
            Version.Parse(record.SourceVersion) >= AppAssignmentRules.MinimumVersion) {
            new ProtectedLocalState(RunnerState).Write("application-launcher.runner", record);
        }
    }

    /// <summary>
    /// With no marker it returns the bootstrap executable in the installation's "bootstrap" folder.
    /// Otherwise the recorded runner is verified, but the pins are released on return, so the
    /// caller gets a checked path that is no longer held.
    /// </summary>
    public static string ResolveLauncher(string installation) {
        var source = Path.Combine(installation, "update-runners", "state");
        if (!File.Exists(Path.Combine(source, "application-launcher.runner"))) {
            return Path.Combine(installation, "bootstrap", "CYVATO_Bootstrap.exe");
        }
        using var pins = new OverlayPins();
        var record = ReadOnlyFilePin.ReadOwned<ApplicationRunner>(source,
            "application-launcher.runner", pins) ?? throw new IOException("Missing launcher proof");
        if (record.Schema != 1u || Version.Parse(record.SourceVersion) < AppAssignmentRules.MinimumVersion) {
            throw new IOException("Unsupported launcher proof");
        }
        AdministrationRules.Hash(record.Stage);
        AdministrationRules.Hash(record.InstallationId);
        AdministrationRules.Hash(record.UpdateOperation);
        var directory = SafePaths.Resolve(Path.Combine(installation, "update-runners", "files"), record.Stage + "/new");
        pins.Add(ApplicationSetupTransaction.HoldRunner(source, record.Stage,
            directory, record.SourceVersion));
        return Path.Combine(directory, "CYVATO_Bootstrap.exe");
    }

    public static void CleanupRunners(string installation) {
        var state = Path.Combine(installation, "update-runners", "state");
        // An installation without runner state needs no cleanup.
        if (!Directory.Exists(state)) return;
        // Every tracked runner file is owned by the update subsystem.
        OwnedArtifacts.Cleanup(state, Path.Combine(installation, "update-runners", "files"));
        // The owned files are removed first, then the ledger's own entries.
        new LocalFileLedger(state, null).RemoveOwned();
    }

    public bool RequiresRecovery() {
        using var _ = UpdateGate();
        var state = ReadUpdate();
        // True only for Applying and AwaitingHealth.
        return state is not null && state.Phase is not ("Healthy" or "RolledBack" or "Prepared");
    }

    // A previously reported version is not trusted until either no unfinished
    // update exists or the startup process proves the pending nonce.
    public void RequireClientStart(string healthNonce = null) {
        using var _ = UpdateGate();
        // Without a nonce, start is refused only while Applying or AwaitingHealth is saved.
        if (healthNonce is null) {
            var unproved = ReadUpdate();
            if (unproved is not null && unproved.Phase is not ("Healthy" or "RolledBack" or "Prepared"))
                throw new IOException("An unfinished update requires the startup helper");
            return;
        }
        var state = ReadUpdate();
        // The nonce must be 64 lowercase hex characters and equal the saved one, and the phase
        // must be AwaitingHealth.
        if (!IsIdentifier(healthNonce) || state is not { Phase: "AwaitingHealth" } ||
            state.HealthNonce != healthNonce) {
            throw new IOException("Startup probe does not match the pending update");
        }
        var journal = RequireUpdateJournal(state);
        if (journal.Phase != "Committed") throw new IOException("Startup probe requires committed files");
        ApplicationStartupProbe.RequireEvidence(journal.After);
        RequireCompatibleBaseline(journal.After);
        // Installed evidence must equal journal.After; the pins are released when this method
        // returns.
        using var _containment = HoldInstalled(journal.After, state.Version);
    }

    // Require an explicit standalone migration by the old updater; never
    // ratify an unknown app tree.
    static void RequireCompatibleBaseline(PackageEvidence evidence) {
        // Null Files gives null contracts, and that throws too. Matching ignores case here, unlike
        // the exact-case check in InspectMigrationBaseline.
        var contracts = evidence.Files?.Where(
            f => f is not null && string.Equals(f.Path, "GALREDOR.compatibility",
                StringComparison.OrdinalIgnoreCase)).ToArray();
        if (contracts is not { Length: 1 } ||
            !ApplicationContract.Matches(contracts[0].Path, contracts[0].Size, contracts[0].Hash)) {
            throw new IOException("Installed application contract needs an explicit migration before updating");
        }
    }

    LocalOperationGate UpdateGate() {
        // The installation must be stable before the named gate for this state root is opened; the
        // caller disposes the gate.
        ApplicationSetupTransaction.RequireStable(targetRoot);
        return new LocalOperationGate("Global\\GALREDOR.ApplicationUpdate.", stateRoot);
    }

    UpdateState ReadUpdate() {
        // The route selects which state file holds the current update.
        var route = state.Read<UpdateRoute>("app-update.route");
        // A missing route or Assigned false reads the plain file.
        var key = route?.Assigned == true ? "app-assigned-update.state" : "app-update.state";
        var update = state.Read<UpdateState>(key);
        if (route?.Assigned == true && update is null) {
            throw new IOException("Missing assigned application state");
        }
        return ValidateUpdateState(update);
    }

    static UpdateState ValidateUpdateState(UpdateState update) {
        if (update is null) return null;
        // Example: Version 1.2.0 with PreviousVersion 1.3.0 is accepted only if 1.2.0 is at least
        // MinimumVersion and the revision is zero or more. Equal versions are always rejected, and
        // a null state returns null.
        string[] phases = ["Prepared", "Applying", "AwaitingHealth", "Healthy", "RolledBack"];
        // A downgrade is only valid for an assigned, assignment-capable target.
        if (!phases.Contains(update.Phase) ||
            !Version.TryParse(update.Version, out var target) ||
            !Version.TryParse(update.PreviousVersion, out var previous) || target == previous ||
            (target < previous &&
             (target < AppAssignmentRules.MinimumVersion ||
              !update.AssignmentRevision.HasValue || update.AssignmentRevision.Value < 0)) ||
            !IsIdentifier(update.Operation) || !IsIdentifier(update.HealthNonce)) {
            throw new IOException("Invalid saved update state");
        }
        return update;
    }

    /// <summary>
    /// Exactly 64 characters of 0-9 and a-f; upper case or null gives false.
    /// </summary>
    static bool IsIdentifier(string value) =>
        value?.Length == 64 && value.All("0123456789abcdef".Contains);

    FileJournal RequireUpdateJournal(UpdateState update) {
        var journal = state.Read<FileJournal>(PackageStaging.Key(targetRoot, "cyvato-ops-app") + ".files")
            ?? throw new IOException("Missing update rollback journal");
        // The target root is compared as a string with the normalized full path, and only the four
        // listed journal phases are accepted.
        if (journal.Operation != update.Operation || journal.TargetRoot != targetRoot || journal.Phase is not
            ("Prepared" or "Committed" or "RollbackRequested" or "RolledBack")) throw new IOException("Update rollback journal mismatch");
        // Before must describe the previous version and After the new one, both under target
        // "app", in the same directory.
        ValidateEvidence(journal.Before, update.PreviousVersion, SafePaths.Resolve(targetRoot, "app"));
        ValidateEvidence(journal.After, update.Version, SafePaths.Resolve(targetRoot, "app"));
        if (journal.Before.RootIdentity != journal.After.RootIdentity)
            throw new IOException("Update application directory changed");
        return journal;
    }

    /// <summary>
    /// Counts must match and each manifest entry must match exactly one evidence entry by
    /// exact-case path, size and case-insensitive hash. Example: three entries with one path
    /// repeated in the evidence make that entry match twice, so the result is false.
    /// </summary>
    static bool MatchesManifest(PackageEvidence evidence, ContentManifest manifest) =>
        evidence.Files is not null && evidence.Files.Count == manifest.Files.Count &&
        manifest.Files.All(f => evidence.Files.Count(e => e is not null && e.Path == f.Path &&
            e.Size == f.Size && string.Equals(e.Hash, f.Sha256, StringComparison.OrdinalIgnoreCase)) == 1);

    IDisposable HoldInstalled(PackageEvidence expected, string version,
        Action<int, int> progress = null, System.Threading.CancellationToken ct = default) {
        // The stored evidence and the expected record are compared by the hash of their encoding
        // before any file is opened.
        var current = state.Read<PackageEvidence>(PackageStaging.Key(targetRoot, "cyvato-ops-app") + ".package")
            ?? throw new IOException("Missing installed application evidence");
        if (Wire.Hash(Wire.Encode(current)) != Wire.Hash(Wire.Encode(expected)))
            throw new IOException("Installed update ownership mismatch");
        return HoldEvidence(expected, version, SafePaths.Resolve(targetRoot, "app"), progress, ct);
    }

    static void ValidateEvidence(PackageEvidence evidence, string version, string path) {
        // Between 1 and 10000 files, including the application executable, for this package,
        // version and target path.
        if (evidence is null || !evidence.InstalledByOPS || evidence.PackageId != "cyvato-ops-app" ||
            evidence.Version != version || evidence.TargetPath != path || string.IsNullOrEmpty(evidence.RootIdentity) ||
            evidence.Files is null || evidence.Files.Count is 0 or > 10000 ||
            !evidence.Files.Any(f => f is not null && string.Equals(f.Path, "GALREDOR.exe", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Invalid update ownership evidence");
        // Paths must be unique ignoring case; each path is also passed to SafePaths.Resolve, and a
        // path it rejects throws.
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in evidence.Files)
            if (file is null || file.Size < 0L || string.IsNullOrEmpty(file.Identity) || !IsIdentifier(file.Hash) || !unique.Add(file.Path))
                throw new IOException("Invalid update file evidence");
            else SafePaths.Resolve(path, file.Path);
    }

    static IDisposable HoldEvidence(PackageEvidence evidence, string version, string path,
        Action<int, int> progress = null, System.Threading.CancellationToken ct = default) {
        ValidateEvidence(evidence, version, path);
        // Hold the parent chain through application-file verification too, then
        // retain the same path handles for the whole preparation/apply gate.
        var pins = new OverlayPins();
        try {
            pins.Add(NativeFiles.PinAncestors(path, false));
            if (pins.Add(new DirectoryPin(path, false, false)).Identity != evidence.RootIdentity)
                throw new IOException("Application directory identity changed");
            int d = 0;
            progress?.Invoke(0, evidence.Files.Count);
            foreach (var file in evidence.Files) {
                ct.ThrowIfCancellationRequested();
                var source = SafePaths.Resolve(path, file.Path);
                pins.Add(NativeFiles.PinAncestors(Path.GetDirectoryName(source), false));
                SafePaths.EnsureNoReparsePoints(source);
                // FileShare.Read lets others read but denies opening for write or delete while
                // this stream stays pinned.
                var stream = pins.Add(new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read));
                var info = NativeFiles.Info(stream.SafeFileHandle);
                // Each file must have one link, not be a directory or reparse point, and match its
                // recorded identity, length and hash.
                if (info.Links != 1 || (info.Attributes & (uint)(FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                    NativeFiles.Identity(stream.SafeFileHandle) != file.Identity ||
                    stream.Length != file.Size || Wire.Hash(stream) != file.Hash)
                    throw new IOException("Application file changed; preserve recovery state");
                progress?.Invoke(++d, evidence.Files.Count);
            }
            return pins;
        } catch {
            pins.Dispose();
            throw;
        }
    }
}
