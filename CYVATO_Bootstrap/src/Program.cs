/*
 * Runs a bootstrap helper that installs, launches, updates, repairs and removes an installation
 * made of an install root and a separate data root, choosing the work from the first command-line
 * argument. Main records lifecycle events and turns most failing results into a single error
 * dialog. Run handles standalone commands first and rewrites the "-bound" forms into canonical
 * forms that carry a resolved data root, which then fall through to later branches. Canonical
 * install, launch, uninstall and apply work runs under a per-installation named mutex. Updates and
 * setups are accepted only after a child process started with a nonce writes back a protected
 * health receipt matching that nonce and its process id; exit codes are mostly 0 success, 2 bad
 * usage, 4 rolled back, 7 operation failure and 1 unexpected exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

static class Program {
    /// <summary>
    /// Exit code reported by the ProcessExit handler; it is set after Run returns or to 1 when Run
    /// throws, so it stays 0 if the process ends before either happens.
    /// </summary>
    static int lifecycleExitCode;
    /// <summary>
    /// Set by the first ShowFailure call so the process shows at most one failure dialog; Main also
    /// checks it so a specific dialog shown earlier is not followed by a generic one.
    /// </summary>
    static bool Shown;
    [STAThread]
    static int Main(string[] args)
    {
        // Lifecycle diagnostics start only for launch and apply commands. The reason is chosen in
        // this order: an "--autostart" argument anywhere gives DesktopAutostart, otherwise a first
        // argument starting with "--apply" gives UpdateRequest, otherwise Unknown. For example,
        // "--launch-bound X --autostart" records DesktopAutostart and "--apply-managed I D 42"
        // records UpdateRequest.
        if (args.Length > 0 && new[] { "--launch-bound", "--launch", "--apply", "--apply-managed" }.Contains(args[0])) LifecycleDiagnostics.Begin(true, args.Contains("--autostart") ? LifecycleReason.DesktopAutostart : args[0].StartsWith("--apply", StringComparison.Ordinal) ? LifecycleReason.UpdateRequest : LifecycleReason.Unknown);
        // The handler reads lifecycleExitCode when the process exits, so the logged code is
        // whatever Main stored last, or 0 if it stored nothing.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => LifecycleDiagnostics.Write(LifecycleEvent.BootstrapProcessExit, LifecycleReason.None, null, lifecycleExitCode);
        try
        {
            int r = Run(args);
            lifecycleExitCode = r;
            // A dialog is considered for no arguments, for launch, uninstall and apply commands,
            // and for unrecognised commands; the other known commands report only through their
            // exit codes and their own report files.
            var reportsFailure = args.Length == 0 ||
                new[] { "--launch-bound", "--launch", "--uninstall-bound", "--uninstall", "--apply", "--apply-managed" }.Contains(args[0]) ||
                !KnownCommands.Contains(args[0]);
            // Code 4 means a failed update or setup was rolled back, and no dialog is shown for
            // it; a dialog already shown inside Run also suppresses this generic one.
            if (reportsFailure && r != 0 && r != 4 && !Shown) ShowFailure(StartupFailureStage.Unknown, null, r);
            return r;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any exception escaping Run, except out-of-memory, becomes exit code 1 with a
            // bootstrap-failure lifecycle event and a dialog, which ShowFailure skips if one was
            // already shown.
            lifecycleExitCode = 1;
            LifecycleDiagnostics.Write(LifecycleEvent.BootstrapFailure, LifecycleReason.BootstrapException, error: ex);
            ShowFailure(StartupFailureStage.Unknown, ex, 1);
            return 1;
        }
    }
    /// <summary>
    /// Dispatches on args[0]. Order matters: a trailing "--uninstall-progress" is stripped before
    /// any removal command is matched, and the export, bundle, launch-bound and uninstall-bound
    /// branches reassign args to a canonical form and fall through to the later branches. Commands
    /// that reach the final block need install and data roots in args[1] and args[2] and run under
    /// the per-installation mutex.
    /// </summary>
    static int Run(string[] args)
    {
        ContentFileAccess.Enabled = true;
        UninstallProgress removalProgress;
        // Exports an existing uninstall failure for the data root resolved from the install path;
        // returns 0 when the export yields a result and 7 when it yields null or anything throws.
        if (args.Length == 2 && args[0] == "--diagnose-uninstall-bound")
        {
            try
            {
                var install = Path.GetFullPath(args[1]);
                var d = ApplicationInstallationLease.ResolveDataRoot(install);
                return UninstallDiagnostics.ExportExistingFailure(install, d) is not null ? 0 : 7;
            }
            catch (Exception) { return 7; }
        }
        // Holds an installation lease and requires the current data format before configuring the
        // file service. Returns 8 when Configure reports false and 7 for the listed I/O, access,
        // Win32 and argument errors; any other exception reaches Main, which returns 1.
        if (args.Length == 2 && args[0] == "--configure-file-service-bound")
        {
            try
            {
                var install = Path.GetFullPath(args[1]);
                var d = ApplicationInstallationLease.ResolveDataRoot(install);
                using var session = ApplicationInstallationLease.Acquire(install, d);
                session.RequireCurrentDataFormat();
                return FileServiceRegistration.Configure(install, d, session.InstallationId) ? 0 : 8;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or ArgumentException) { return 7; }
        }
        // By default removal progress goes to no writer; only a trailing "--uninstall-progress"
        // sends it to standard output.
        removalProgress = new UninstallProgress(null);
        // The suffix is accepted only for the listed removal commands, and any other command
        // carrying it returns 2. Dropping it keeps the argument counts checked below unchanged, so
        // ["--uninstall-bundle", I, D, H, "--uninstall-progress"] is handled as four arguments.
        if (args.Length > 1 && args[^1] == "--uninstall-progress")
        {
            if (!new[] {"--verify-uninstall-bound","--clone-uninstall-bound","--cleanup-uninstall-bound",
                "--export-uninstall-bound","--uninstall-bundle-bound","--export-uninstall-helper","--uninstall-bundle",
                "--close-for-uninstall"}.Contains(args[0])) return 2;
            args = args.Take(args.Length - 1).ToArray();
            removalProgress = new UninstallProgress(Console.Out);
        }
        // Reads public connection defaults from args[1]; an optional third argument additionally
        // requires those defaults to be embedded in args[2]. Any other count returns 2 and any
        // exception returns 7.
        if (args.Length != 0 && args[0] == "--inspect-public-defaults")
        {
            try
            {
                if (args.Length != 2 && args.Length != 3) return 2;
                var defaults = PublicConnectionDefaults.Read(args[1]);
                if (args.Length == 3) PublicConnectionDefaults.RequireEmbedded(args[2], defaults);
                return 0;
            }
            catch (Exception) { return 7; }
        }
        // Verification consists of opening the uninstall helper copy for the resolved data root
        // and disposing it at once; a failure is recorded as a removal diagnostic with stage
        // "Verify" and returns 7.
        if (args.Length != 0 && args[0] == "--verify-uninstall-bound")
        {
            try
            {
                if (args.Length != 3) return 2;
                using var _ = ApplicationSetupTransaction.OpenUninstallHelperCopy(args[1], ApplicationInstallationLease.ResolveDataRoot(args[1]), args[2],
                    AppDomain.CurrentDomain.BaseDirectory, removalProgress.Files);
                return 0;
            }
            catch (Exception ex) { ReportRemovalFailure(args, "Verify", ex, removalProgress); return 7; }
        }
        // Both commands take install, then two further arguments, and resolve the data root
        // themselves; clone also reports copied files to progress, cleanup does not. A failure is
        // reported under stage "Clone" or "Cleanup".
        if (args.Length != 0 && args[0] is "--clone-uninstall-bound" or "--cleanup-uninstall-bound")
        {
            try
            {
                if (args.Length != 4) return 2;
                var install = Path.GetFullPath(args[1]);
                var d = ApplicationInstallationLease.ResolveDataRoot(install);
                if (args[0] == "--clone-uninstall-bound")
                    ApplicationSetupTransaction.CloneUninstallHelper(install, d, args[2], args[3],
                        AppDomain.CurrentDomain.BaseDirectory, removalProgress.Files);
                else ApplicationSetupTransaction.CleanupUninstallRecovery(install, d, args[2], args[3],
                         AppDomain.CurrentDomain.BaseDirectory);
                return 0;
            }
            catch (Exception ex) { ReportRemovalFailure(args, args[0] == "--clone-uninstall-bound" ? "Clone" : "Cleanup", ex, removalProgress); return 7; }
        }
        // These forms resolve the data root and rewrite args so the data root becomes the third
        // argument, then fall through to the export or uninstall-bundle dispatch below. For
        // example, ["--export-uninstall-bound", I, H] becomes ["--export-uninstall-helper", I, D,
        // H].
        if (args.Length != 0 && args[0] is "--export-uninstall-bound" or "--uninstall-bundle-bound")
        {
            try
            {
                if (args.Length != 3) return 2;
                var d = ApplicationInstallationLease.ResolveDataRoot(args[1]);
                args = [args[0] == "--export-uninstall-bound" ? "--export-uninstall-helper" : "--uninstall-bundle", args[1], d, args[2]];
            }
            catch (Exception) { return 7; }
        }
        if (args.Length != 0 && args[0] == "--inspect-bundle") return InspectBundle(args);
        if (args.Length != 0 && args[0] == "--resolve-setup") return ResolveSetup(args);
        if (args.Length != 0 && args[0] == "--prepare-reinstall") return PrepareReinstall(args);
        // The report file in args[3] is written in the finally block whenever four arguments were
        // given, so it exists after success as well as failure, with stage RecoverPrevious and any
        // error.
        if (args.Length != 0 && args[0] == "--resume-removal-for-setup")
        {
            var report = new SetupFailureReport { Stage = SetupStage.RecoverPrevious };
            try
            {
                if (args.Length != 4) return 2;
                var install = Path.GetFullPath(args[1]); var d = Path.GetFullPath(args[2]);
                // Refuses when the install or data root overlaps the directory this helper runs
                // from, because resuming removal there needs a runtime outside the roots being
                // removed. Paths are compared with forward slashes on both sides.
                if (new[] { install, d }.Any(r => ContentClient.Overlaps(r.Replace('\\', '/'), AppDomain.CurrentDomain.BaseDirectory.Replace('\\', '/'))))
                    throw new IOException("Setup recovery requires an independent runtime");
                var c = Path.Combine(d, "connection.json");
                // Trusted keys come from connection.json in the data root when it exists and are
                // empty otherwise; the same rule is used in the uninstall, bundle removal and
                // reinstall paths.
                var keys = File.Exists(c) ? Wire.Decode<OPSConfiguration>(File.ReadAllBytes(c)).TrustedKeys : [];
                // A pending confirmed removal is resumed only when one exists, but cleanup of a
                // completed removal runs either way.
                if (OPSUninstall.HasConfirmedRemovalForSetup(install, d))
                    OPSUninstall.ResumeConfirmedRemovalForSetup(install, d, keys, SetupGuard(d));
                OPSUninstall.CleanupCompletedRemovalForSetup(install, d);
                return 0;
            }
            catch (Exception ex) { report.Error = ex; return 7; }
            finally { if (args.Length == 4) { try { report.WriteNew(args[3]); } catch (Exception) { } } }
        }
        // The diagnostics output must not overlap either given root or the roots of an already
        // bound installation; any overlap returns 2 before inspection. Inspection errors are kept
        // in the report rather than returned, then the diagnosis is written: 0 with no error, 7
        // when inspection failed, 2 when writing the diagnosis itself failed.
        if (args.Length != 0 && args[0] == "--diagnose-setup")
        {
            if (args.Length != 4) return 2;
            var report = new SetupFailureReport { Stage = SetupStage.Validate };
            try
            {
                var diagnostics = Path.GetFullPath(args[3]);
                foreach (var root in new[] { args[1], args[2] })
                    if (ContentClient.Overlaps(Path.GetFullPath(root).Replace('\\', '/'), diagnostics.Replace('\\', '/')))
                        return 2;
                var bound = InstallationSetupInspection.ResolveExisting(args[1], args[2]);
                if (bound is not null)
                    foreach (var root in new[] { bound.InstallPath, bound.DataPath })
                        if (ContentClient.Overlaps(root.Replace('\\', '/'), diagnostics.Replace('\\', '/')))
                            return 2;
                // When an existing binding is found its roots are inspected instead of the given
                // ones.
                InstallationSetupInspection.Inspect(bound?.InstallPath ?? args[1], bound?.DataPath ?? args[2]);
            }
            catch (Exception ex) { report.Error = ex; }
            try
            { report.WriteBindingDiagnosis(args[3], args[1], args[2]); return report.Error is null ? 0 : 7; }
            catch (Exception) { return 2; }
        }
        // Waits 300_000 for the uninstall variant and 10_000 for the setup variant. Only the
        // uninstall variant records a removal diagnostic, both when closing does not complete and
        // when it throws.
        if (args.Length != 0 && args[0] is "--close-for-setup" or "--close-for-uninstall")
        {
            try
            {
                if (args.Length != 2) return 2;
                if (SetupApplicationControl.CloseInstalledApplication(args[1],
                    args[0] == "--close-for-uninstall" ? 300_000 : 10_000)) return 0;
                if (args[0] == "--close-for-uninstall")
                    ReportRemovalFailure(args, "Validate", new IOException("Uninstall application shutdown incomplete"), removalProgress);
                return 7;
            }
            catch (Exception ex)
            {
                if (args[0] == "--close-for-uninstall")
                    ReportRemovalFailure(args, "Validate", ex, removalProgress);
                return 7;
            }
        }
        if (args.Length != 0 && args[0] == "--export-uninstall-helper") return ExportUninstallHelper(args, removalProgress);
        if (args.Length != 0 && args[0] == "--uninstall-bundle") return UninstallBundle(args, removalProgress);
        if (args.Length != 0 && args[0] == "--install-bundle") return InstallBundle(args);
        if (args.Length != 0 && args[0] == "--recover-bundle") return RecoverBundle(args);
        if (args.Length != 0 && args[0] == "--setup-helper-health") return SetupHelperHealth(args);
        if (args.Length != 0 && args[0] == "--update-helper-health") return UpdateHelperHealth(args);
        if (args.Length != 0 && args[0] == "--associate-setup") return AssociateSetup(args);
        if (args.Length != 0 && args[0] == "--inspect-setup") return InspectSetup(args);
        if (args.Length != 0 && args[0] == "--inspect-migration") return InspectMigration(args);
        if (args.Length != 0 && args[0] == "--register-windows") return RegisterWindows(args);
        if (args.Length != 0 && args[0] is "--adopt-data" or "--cancel-adoption") return AdoptData(args);
        // A launch first offers the request to a running instance through ApplicationActivation;
        // if that is accepted nothing more is done. Otherwise the command is rewritten to
        // "--launch" or "--uninstall" with the resolved data root, keeping "--autostart" last. Bad
        // arguments or resolution failures show a StartLauncher dialog and return 7.
        if (args.Length != 0 && args[0] is "--launch-bound" or "--uninstall-bound")
        {
            try
            {
                // Autostart is recognised only as the third argument of "--launch-bound"; the
                // uninstall form must have exactly two arguments.
                var autostart = args[0] == "--launch-bound" && args.Length == 3 && args[2] == "--autostart";
                if (args.Length != 2 && !autostart) throw new ArgumentException("Invalid launch arguments");
                if (args[0] == "--launch-bound" && ApplicationActivation.TryRequest(Path.Combine(args[1], "app"), !autostart)) return 0;
                args = autostart ? ["--launch", args[1], ApplicationInstallationLease.ResolveDataRoot(args[1]), "--autostart"] :
                    [args[0] == "--launch-bound" ? "--launch" : "--uninstall", args[1], ApplicationInstallationLease.ResolveDataRoot(args[1])];
            }
            catch (Exception ex) { ShowFailure(StartupFailureStage.StartLauncher, ex, 7); return 7; }
        }

        try
        {
            // Every command reaching this block needs install and data roots; fewer than three
            // arguments returns 2, and an unknown command with three or more returns 2 at the end
            // after taking the mutex.
            if (args.Length < 3) return 2;
            var command = args[0];
            var install = Path.GetFullPath(args[1]);
            var d = Path.GetFullPath(args[2]);
            if (command == "--launch")
            {
                // "--launch" accepts exactly three arguments or four ending in "--autostart";
                // activation is tried again here because the canonical form can also be called
                // directly.
                if (args.Length != 3 && (args.Length != 4 || args[3] != "--autostart")) return 2;
                if (ApplicationActivation.TryRequest(Path.Combine(install, "app"), args.Length == 3)) return 0;
            }
            // Both roots are checked for reparse points before the mutex is taken and before any
            // state under them is touched.
            SafePaths.EnsureNoReparsePoints(install); SafePaths.EnsureNoReparsePoints(d);
            // The mutex name is a hash of the upper-cased full install path, so paths differing
            // only in case share one mutex; the "Local\" prefix scopes it to the current session.
            using var mutex = new Mutex(false, "Local\\CYVATO." + Wire.Hash(Encoding.UTF8.GetBytes(install.ToUpperInvariant())));
            bool owns;
            // WaitOne(0) does not wait; an abandoned mutex counts as acquired, and a mutex held
            // elsewhere raises an IOException that reaches the outer catch and returns 1.
            try { owns = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { owns = true; }
            if (!owns) throw new IOException("Another bootstrap operation is active");
            try
            {
                var state = Path.Combine(install, "bootstrap-state");
                var packages = Path.Combine(install, "updates");
                // Launch and apply use the update process guard. Other commands use SetupGuard,
                // which is given the data root, and so the database path, only for "--uninstall".
                IGameGuard guard = command is "--launch" or "--apply" or "--apply-managed"
                    ? new ApplicationUpdateProcessGuard() : SetupGuard(command == "--uninstall" ? d : null);
                // Initialization creates the lease, requires that the client can start, then
                // accepts only a payload manifest with the expected id, root and target. The
                // payload is staged under a random id, and Recover runs before Install so an
                // interrupted earlier transaction is settled first.
                if (command == "--initialize")
                {
                    using var _ = ApplicationInstallationLease.Initialize(install, d);
                    new ApplicationUpdater(state, install, packages, guard, new Dictionary<string, PublicKey>()).RequireClientStart();
                    var manifestData = File.ReadAllBytes(Path.Combine(install, "payload", "installation.json"));
                    var manifest = Wire.Decode<ContentManifest>(manifestData);
                    if (manifest.Id != "cyvato-ops-app" || manifest.Root != "app" || manifest.Target != "Application") throw new InvalidDataException("Invalid installer manifest");
                    ApplicationStartupProbe.RequireManifest(manifest);
                    ApplicationContract.RequireManifest(manifest);
                    var staging = Wire.RandomId();
                    new PackageStaging(state, packages).Stage(staging, manifest, f => File.OpenRead(SafePaths.Resolve(Path.Combine(install, "payload"), f.Path)));
                    var transactions = new FileTransactions(state, packages, guard);
                    transactions.Recover(install, manifest.Id);
                    transactions.Install(install, staging, manifest);
                    return 0;
                }
                // The lease is held only while the data format is checked and the keys are read;
                // it is released before the uninstall itself runs.
                if (command == "--uninstall")
                {
                    IReadOnlyDictionary<string, PublicKey> keys;
                    using (var lease = ApplicationInstallationLease.Acquire(install, d))
                    {
                        lease.RequireCurrentDataFormat();
                        var c = Path.Combine(d, "connection.json");
                        keys = File.Exists(c) ? Wire.Decode<OPSConfiguration>(File.ReadAllBytes(c)).TrustedKeys : [];
                    }
                    OPSUninstall.CompleteConfirmedUninstall(install, d, keys, guard, true);
                    return 0;
                }
                // The first lease requires only the recovery data format so that a pending update
                // can still be recovered; after recovery a second lease requires the current
                // format before Windows registration is synced and the application starts.
                if (command == "--launch")
                {
                    string data;
                    using (var data_session = ApplicationInstallationLease.Acquire(install, d))
                    {
                        data_session.RequireRecoveryDataFormat();
                        LifecycleDiagnostics.Attach(d);
                    }
                    data = Path.Combine(d, "connection.json");
                    // Recovery runs only when a protected update state exists, and it uses the
                    // trusted keys from connection.json, or none if that file is absent.
                    if (new ProtectedLocalState(state).Read<UpdateState>("app-update.state") is not null)
                    {
                        var keys = File.Exists(data) ? Wire.Decode<OPSConfiguration>(File.ReadAllBytes(data)).TrustedKeys : new Dictionary<string, PublicKey>();
                        ApplicationUpdateCoordinator.Recover(d, new ApplicationUpdater(state, install, packages, guard, keys));
                    }
                    using (var data_session = ApplicationInstallationLease.Acquire(install, d))
                        data_session.RequireCurrentDataFormat();
                    SyncWindows(install, d);
                    Start(install, $"--data-root {Quote(d)}" + (args.Length == 4 ? " --autostart" : ""));
                    return 0;
                }
                // Apply needs a fourth argument holding the process id of the running application;
                // a non-numeric value throws and ends in the outer catch with code 1.
                if (command == "--apply" || command == "--apply-managed")
                {
                    if (args.Length != 4) return 2;
                    var previous = int.Parse(args[3]);
                    // Waits up to 30000 ms for that process to exit. An ArgumentException, raised
                    // when no such process exists, is ignored; a timeout throws.
                    try
                    {
                        using var process = Process.GetProcessById(previous);
                        if (!process.WaitForExit(30000)) throw new IOException("OPS did not exit");
                    }
                    catch (ArgumentException) { }
                    using (var lease = ApplicationInstallationLease.Acquire(install, d)) lease.RequireCurrentDataFormat();
                    LifecycleDiagnostics.Attach(d);
                    LifecycleDiagnostics.Write(LifecycleEvent.UpdateApplyStarted, LifecycleReason.UpdateRequest, previous);
                    var data = Wire.Decode<OPSConfiguration>(File.ReadAllBytes(Path.Combine(d, "connection.json")));
                    data.Validate();
                    var updater = new ApplicationUpdater(state, install, packages, guard, data.TrustedKeys);
                    // The release document is read from protected state and validated against the
                    // trusted keys. A schema-2 release is applied only through "--apply-managed",
                    // which also opens the update runner that the finally block disposes.
                    var release = ApplicationUpdater.Validate(new ProtectedLocalState(state).Read<SignedDocument>("app-update.release") ?? throw new IOException("Missing release"), data.TrustedKeys);
                    if (release.Schema == 2 && command != "--apply-managed")
                        throw new IOException("Bundled update requires verified isolated runner");
                    var runner = command == "--apply-managed" ? updater.OpenRunner(d, AppDomain.CurrentDomain.BaseDirectory) : null;
                    try
                    {
                        if (command == "--apply-managed") AutomaticUpdateContract.Require(release.Package);
                        // Stage advances as each step completes, so a managed-apply failure is
                        // recorded at the last step reached.
                        var stage = UpdateDiagnosticStage.Apply;
                        try
                        {
                            var selected = ApplicationUpdateCoordinator.Apply(d, updater, true);
                            stage = UpdateDiagnosticStage.HelperContentVerification;
                            // Schema-2 releases must first pass the updated-helper probe; other
                            // schemas go straight to the client probe. A healthy result confirms
                            // the health nonce, syncs registration, starts the client and returns
                            // 0; anything else recovers the previous version, restarts it and
                            // returns 4.
                            if (release.Schema != 2 || RunUpdatedHelperProbe(install, d, selected))
                            {
                                var healthy = RunIsolatedProbe(install, d, state, selected);
                                if (healthy)
                                {
                                    stage = UpdateDiagnosticStage.HealthConfirmation;
                                    ApplicationUpdateCoordinator.ConfirmHealthy(d, updater, selected.HealthNonce);
                                    stage = UpdateDiagnosticStage.WindowsRegistration;
                                    SyncWindows(install, d);
                                    stage = UpdateDiagnosticStage.ClientLaunch;
                                    Start(install, $"--data-root {Quote(d)}");
                                    return 0;
                                }
                            }
                            ApplicationUpdateCoordinator.Recover(d, updater);
                            SyncWindows(install, d);
                            Start(install, $"--data-root {Quote(d)}");
                            return 4;
                        }
                        catch (Exception ex) when (command == "--apply-managed")
                        {
                            DiagnosticSession.ReportBoundFailure(install, d, DiagnosticWorkflow.BootstrapUpdate, ex);
                            try
                            {
                                // Recording the failed stage is best effort: when the updater has
                                // no inspectable state or recording throws, the recovery below
                                // still runs.
                                var inspected = updater.Inspect();
                                if (inspected is not null)
                                    UpdateDiagnostics.Record(install, inspected, stage, UpdateDiagnosticResult.Failed, ex, null, null, null, null, "Unavailable");
                            }
                            catch (Exception) { }
                            // After a managed failure the previous version is recovered and
                            // started with code 4; if that recovery throws, an UpdateRecovery
                            // dialog is shown and 7 is returned.
                            try { ApplicationUpdateCoordinator.Recover(d, updater); SyncWindows(install, d); Start(install, $"--data-root {Quote(d)}"); return 4; }
                            catch (Exception recovery) { ShowFailure(StartupFailureStage.UpdateRecovery, recovery, 7); return 7; }
                        }
                    }
                    finally { runner?.Dispose(); }
                }
                // Reached by commands that match no branch above and by an "--apply" whose
                // argument count is not four.
                return 2;
            }
            finally { mutex.ReleaseMutex(); }
        }
        catch (Exception ex)
        {
            // A bound-failure diagnostic is written only when install and data roots were
            // supplied; the dialog and code 1 follow in every case.
            if (args.Length >= 3) DiagnosticSession.ReportBoundFailure(args[1], args[2], DiagnosticWorkflow.BootstrapStartup, ex);
            ShowFailure(StartupFailureStage.Unknown, ex, 1);
            return 1;
        }
    }
    /// <summary>
    /// Looks for an existing installation bound to the given roots. Returns 0 when none is found,
    /// or 13 after writing its roots as a small INI-style UTF-16 file to args[3]. CreateNew makes
    /// an existing output file an error, which returns 7. The report in args[4] is written whenever
    /// five arguments were given.
    /// </summary>
    static int ResolveSetup(string[] args)
    {
        var report = new SetupFailureReport { Stage = SetupStage.Validate };
        try
        {
            if (args.Length != 5) return 2;
            var bound = InstallationSetupInspection.ResolveExisting(args[1], args[2]);
            if (bound is null) return 0;
            var body =
                "[Setup]\r\nInstallRoot=" + bound.InstallPath + "\r\nDataRoot=" + bound.DataPath + "\r\n";
            using (var output = new FileStream(args[3], FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(output, Encoding.Unicode)) writer.Write(body);
            return 13;
        }
        catch (Exception ex) { report.Error = ex; return 7; }
        finally
        {
            if (args.Length == 5)
            {
                try { report.WriteNew(args[4]); } catch (Exception) { }
            }
        }
    }
    /// <summary>
    /// Checks the app and helper package pair and their executable versions, then classifies the
    /// target roots and returns an InstallationSetupKind as the exit code, or 2 for bad usage and 7
    /// on error. The optional sixth argument names a report file.
    /// </summary>
    static int InspectBundle(string[] args)
    {
        var report = new SetupFailureReport { Stage = SetupStage.Validate };
        try
        {
            if (args.Length != 5 && args.Length != 6) return 2;
            var install = Path.GetFullPath(args[1]); var d = Path.GetFullPath(args[2]);
            var app = SetupManifest(args[3]); var helper = SetupManifest(args[4]);
            ApplicationSetupTransaction.ValidatePair(app, helper);
            RequireBinaryVersion(args[3], "GALREDOR.exe", app.Version);
            RequireBinaryVersion(args[4], "CYVATO_Bootstrap.exe", helper.Version);
            // When either the data side or the program side of a binding is missing, the plain
            // inspection result is returned without further checks.
            if (ApplicationInstallationLease.InspectMissingData(install) is not null) return (int)InstallationSetupInspection.Inspect(install, d);
            if (ApplicationInstallationLease.InspectMissingProgram(d) is not null) return (int)InstallationSetupInspection.Inspect(install, d);
            // A binding state together with a confirmed pending removal means an interrupted
            // uninstall must be continued before anything else.
            if (File.Exists(Path.Combine(install, "installation-binding", "binding.state")) &&
                OPSUninstall.HasConfirmedRemovalForSetup(install, d)) return (int)InstallationSetupKind.ContinueInterruptedRemoval;
            // A setup state file, or a binding without pending adoption, means an earlier setup
            // may have been interrupted. The package pair must be usable as its candidate; when
            // nothing is left to recover, the plain inspection result is returned.
            if (File.Exists(Path.Combine(install, "setup-state", "setup.state")) ||
                (File.Exists(Path.Combine(install, "installation-binding", "binding.state")) &&
                 !File.Exists(Path.Combine(install, "installation-binding", "adoption.state"))))
                return ApplicationSetupTransaction.InspectCandidate(install, d, app, helper)
                    ? (int)InstallationSetupKind.RecoverCandidate : (int)InstallationSetupInspection.Inspect(install, d);
            // Otherwise the plain inspection result is returned, except that an incompatible data
            // binding becomes RecoverCandidate when the package pair is usable as a recovery
            // candidate.
            var kind = InstallationSetupInspection.Inspect(args[1], args[2]);
            return kind == InstallationSetupKind.DataBindingIncompatible &&
                   ApplicationSetupTransaction.InspectCandidate(install, d, app, helper)
                ? (int)InstallationSetupKind.RecoverCandidate : (int)kind;
        }
        catch (Exception ex) { report.Error = ex; return 7; }
        finally
        {
            if (args.Length == 6)
            {
                try { report.WriteNew(args[5]); } catch (Exception) { }
            }
        }
    }
    /// <summary>
    /// Expects the canonical form: install, data root and helper target; a failure is recorded as a
    /// removal diagnostic with stage "Export" and returns 7.
    /// </summary>
    static int ExportUninstallHelper(string[] args, UninstallProgress progress)
    {
        try
        {
            if (args.Length != 4) return 2;
            ApplicationSetupTransaction.ExportUninstallHelper(args[1], args[2], args[3], progress.Files);
            return 0;
        }
        catch (Exception ex)
        {
            ReportRemovalFailure(args, "Export", ex, progress);
            return 7;
        }
    }
    /// <summary>
    /// Records a removal failure for the install path in args[1] under the given stage and passes
    /// the resulting diagnostic id to progress. Every exception except out-of-memory is swallowed,
    /// so reporting never changes the caller's exit code.
    /// </summary>
    static void ReportRemovalFailure(string[] args, string stage, Exception error, UninstallProgress progress)
    {
        try
        {
            if (args.Length < 2) return;
            var install = Path.GetFullPath(args[1]);
            var d = ApplicationInstallationLease.ResolveDataRoot(install);
            using var diagnostic = UninstallDiagnostics.Capture(install, d);
            diagnostic.Stage = stage;
            if (diagnostic.Failed(error) is { } id) progress.Diagnostic(id);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }
    /// <summary>
    /// Removes a confirmed installation while holding the verified uninstall helper copy open for
    /// the whole removal. The diagnostic stage follows the checkpoints and always names the next
    /// phase, so a failure after "UninstallContentCompleted" is recorded as "Settings" and one
    /// after "UninstallCompleted" as "Windows".
    /// </summary>
    static int UninstallBundle(string[] args, UninstallProgress progress)
    {
        UninstallDiagnostics? diagnostic = null;
        try
        {
            if (args.Length != 4) return 2;
            var install = Path.GetFullPath(args[1]); var d = Path.GetFullPath(args[2]);
            diagnostic = UninstallDiagnostics.Capture(install, d);
            using var _ = ApplicationSetupTransaction.OpenUninstallHelperCopy(
                install, d, args[3], AppDomain.CurrentDomain.BaseDirectory, progress.Files);
            diagnostic.Stage = "Content";
            progress.Phase("Content");
            var c = Path.Combine(d, "connection.json");
            var keys = File.Exists(c) ? Wire.Decode<OPSConfiguration>(File.ReadAllBytes(c)).TrustedKeys : [];
            OPSUninstall.CompleteConfirmedUninstall(install, d, keys, SetupGuard(d), true, point =>
            {
                if (point == "UninstallContentCompleted") diagnostic.Stage = "Settings";
                else if (point == "UninstallSettingsCompleted") diagnostic.Stage = "App";
                else if (point == "UninstallApplicationCompleted") diagnostic.Stage = "Helper";
                else if (point == "UninstallCompleted") diagnostic.Stage = "Windows";
                progress.Checkpoint(point);
            }, true);
            return 0;
        }
        catch (Exception ex)
        {
            // On failure both a bound diagnostic session and the uninstall diagnostic are written,
            // the latter forwarding its id to progress; the diagnostic is disposed in the finally
            // block whether or not removal succeeded.
            if (args.Length >= 3) DiagnosticSession.ReportBoundFailure(args[1], args[2], DiagnosticWorkflow.UninstallationCompletion, ex);
            if (diagnostic?.Failed(ex) is { } id) progress.Diagnostic(id);
            return 7;
        }
        finally { diagnostic?.Dispose(); }
    }
    /// <summary>
    /// Builds a process guard from root-kind paths found by the discovery search, taking the
    /// executable under both "bin" and "bin-mt" and keeping only files that exist. When a data root
    /// is given, the database path under state is guarded as well.
    /// </summary>
    static ApplicationProcessGuard SetupGuard(string? data = null) =>
        new(DcsDiscovery.SearchWindows()
            .Candidates.Where(c => c.Kind == DcsPathKind.Root)
            .SelectMany(c => new[] { Path.Combine(c.Path, "bin", "DCS.exe"), Path.Combine(c.Path, "bin-mt", "DCS.exe") })
            .Where(File.Exists), data is null ? null : Path.Combine(data, "state", "ops.db"));
    /// <summary>
    /// Recovers an interrupted setup for the given install and data roots; exit 0 on success, 2 on
    /// bad usage, 7 with a bound diagnostic on failure.
    /// </summary>
    static int RecoverBundle(string[] args)
    {
        try
        {
            if (args.Length != 3) return 2;
            ApplicationSetupTransaction.Recover(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]), SetupGuard());
            return 0;
        }
        catch (Exception ex)
        {
            if (args.Length >= 3) DiagnosticSession.ReportBoundFailure(args[1], args[2], DiagnosticWorkflow.BootstrapSetupRecovery, ex);
            return 7;
        }
    }
    /// <summary>
    /// Arguments are install root, data root, app source, helper source and an optional report
    /// path. "--setup-progress" is recognised only as a seventh argument, so progress output
    /// requires the report path.
    /// </summary>
    static int InstallBundle(string[] args)
    {
        var observeProgress = args.Length == 7 && args[^1] == "--setup-progress";
        if (observeProgress) args = args.Take(6).ToArray();
        if (args.Length != 5 && args.Length != 6) return 2;
        var progress = new SetupProgress(observeProgress ? Console.Out : null);
        progress.Report("Validate");
        string install, d;
        var previousRecovered = false;
        var report = new SetupFailureReport { Stage = SetupStage.Validate };
        // If either root cannot be made a full path the method returns 7 at once; this return is
        // outside the try that writes the report.
        try
        { install = Path.GetFullPath(args[1]); d = Path.GetFullPath(args[2]); }
        catch (Exception) { return 7; }
        try
        {
            var appSource = Path.GetFullPath(args[3]);
            var helperSource = Path.GetFullPath(args[4]);
            var guard = SetupGuard();
            // Ancestors of both source directories stay pinned while the manifests are read,
            // versions checked and files copied.
            using (NativeFiles.PinAncestors(appSource, true))
            using (NativeFiles.PinAncestors(helperSource, true))
            {
                var app = SetupManifest(appSource);
                var helper = SetupManifest(helperSource);
                ApplicationSetupTransaction.ValidatePair(app, helper);
                RequireBinaryVersion(appSource, "GALREDOR.exe", app.Version);
                RequireBinaryVersion(helperSource, "CYVATO_Bootstrap.exe", helper.Version);
                // Set before the earlier setup is recovered, so any failure from here on triggers
                // a rollback Recover in the catch block.
                previousRecovered = true;
                report.Stage = SetupStage.RecoverPrevious;
                progress.Report("RecoverPrevious");
                ApplicationSetupTransaction.Recover(install, d, guard);
                report.Stage = SetupStage.Prepare;
                progress.Report("Prepare");
                // When the app source contains the setup payload zip, app files are read from that
                // archive; helper files are always read from the helper directory.
                var archive = File.Exists(Path.Combine(appSource, "ops-setup-payload.zip")) ? new SetupArchiveSource(Path.Combine(appSource, "ops-setup-payload.zip"), app) : null;
                try
                {
                    var nonce = ApplicationSetupTransaction.Install(install, d, app, helper,
                    f => archive is null ? File.OpenRead(SafePaths.Resolve(appSource, f.Path)) : archive.Open(f),
                    f => File.OpenRead(SafePaths.Resolve(helperSource, f.Path)),
                    guard, checkpoint =>
                    {
                        // Checkpoints without a colon are also kept in the report as the last
                        // checkpoint reached; every checkpoint goes to progress.
                        if (checkpoint.IndexOf(':') < 0) report.Checkpoint = checkpoint;
                        progress.Checkpoint(checkpoint);
                    },
                    progress.FilePrepared);
                    report.Stage = SetupStage.Probe;
                    progress.Report("HelperProbe");
                    // The helper probe runs first and the client probe only if it passes; their
                    // diagnostic files are named from the report path with ".helper" and ".client"
                    // appended.
                    var healthy = RunSetupHelperProbe(install, d, nonce, report, args.Length == 6 ? args[5] + ".helper" : null);
                    if (healthy)
                    {
                        report.Stage = SetupStage.ApplicationProbe; report.ProbeExitCode = null;
                        progress.Report("ApplicationProbe");
                        healthy = RunIsolatedProbe(install, d, Path.Combine(install, "bootstrap-state"), new UpdateState { HealthNonce = nonce }, true,
                            report, args.Length == 6 ? args[5] + ".client" : null);
                    }
                    if (healthy)
                    {
                        report.Stage = SetupStage.Promote; progress.Report("Confirm");
                        ApplicationSetupTransaction.ConfirmHealthy(install, d, nonce);
                        progress.Report("Completed"); report.Stage = SetupStage.Completed; return 0;
                    }
                    // An unhealthy probe rolls back to the previous state, records whether that
                    // recovery worked and returns 4.
                    progress.Report("Rollback");
                    try { ApplicationSetupTransaction.Recover(install, d, guard); report.RecoverySucceeded = true; }
                    catch (Exception ex) { report.RecoverySucceeded = false; report.RecoveryError = ex; }
                    return 4;
                }
                finally { archive?.Dispose(); }
            }
        }
        catch (Exception ex)
        {
            // An exception records a bound diagnostic and, if the previous setup had already been
            // recovered, attempts a rollback with a fresh guard before returning 7.
            report.Error = ex;
            DiagnosticSession.ReportBoundFailure(install, d, DiagnosticWorkflow.BootstrapSetupPreparation, ex);
            if (previousRecovered)
            {
                progress.Report("Rollback");
                try { ApplicationSetupTransaction.Recover(install, d, SetupGuard()); report.RecoverySucceeded = true; }
                catch (Exception rollbackFailure) { report.RecoverySucceeded = false; report.RecoveryError = rollbackFailure; }
            }
            return 7;
        }
        finally
        {
            if (args.Length == 6)
            {
                try { report.WriteNew(args[5]); } catch (Exception) { }
            }
        }
    }
    static void RequireBinaryVersion(string source, string name, string version)
    {
        var actual = FileVersionInfo.GetVersionInfo(SafePaths.Resolve(source, name));
        var expected = Version.Parse(version);
        if (actual.FileMajorPart != expected.Major || actual.FileMinorPart != expected.Minor ||
            actual.FileBuildPart != Math.Max(0, expected.Build) || actual.FilePrivatePart != Math.Max(0, expected.Revision))
            throw new IOException("Setup binary version differs from selected release");
    }
    /// <summary>
    /// Reads installation.json from the directory, rejecting files larger than 8 MiB before copying
    /// them into memory and decoding.
    /// </summary>
    static ContentManifest SetupManifest(string directory)
    {
        using var input = File.OpenRead(SafePaths.Resolve(directory, "installation.json"));
        if (input.Length > 8 * 1024 * 1024) throw new IOException("Oversized setup manifest");
        using var bytes = new MemoryStream(); input.CopyTo(bytes);
        return Wire.Decode<ContentManifest>(bytes.ToArray());
    }
    /// <summary>
    /// Runs inside the installed helper as the setup helper probe. The running directory must be
    /// the same directory as install/bootstrap by pinned identity. After the nonce is checked, it
    /// writes a receipt holding the nonce, this process id and the setup-helper protocol, which
    /// RunSetupHelperProbe verifies.
    /// </summary>
    static int SetupHelperHealth(string[] args)
    {
        var report = new SetupFailureReport { Stage = SetupStage.RegisterWindows };
        try
        {
            if (args.Length != 4 && args.Length != 5) return 2;
            var install = Path.GetFullPath(args[1]); var d = Path.GetFullPath(args[2]); var nonce = args[3];
            using var lease = ApplicationInstallationLease.Acquire(install, d);
            using var pin = new DirectoryPin(AppDomain.CurrentDomain.BaseDirectory);
            using var helperPin = new DirectoryPin(Path.Combine(install, "bootstrap"));
            lease.RequireCurrentDataFormat();
            if (pin.Identity != helperPin.Identity) throw new IOException("Setup helper probe ran from another directory");
            report.Stage = SetupStage.Probe;
            ApplicationSetupTransaction.RequireProbe(install, nonce);
            report.Stage = SetupStage.HelperHealth;
            new ProtectedLocalState(Path.Combine(install, "bootstrap-state")).Write(nonce + ".helper-health",
                new UpdateHealth { Nonce = nonce, ProcessId = Environment.ProcessId, ProbeProtocol = "IsolatedSetupHelperV1" });
            report.Stage = SetupStage.Completed;
            return 0;
        }
        catch (Exception ex) { report.Error = ex; return 7; }
        finally
        {
            if (args.Length == 5)
            {
                try { report.WriteNew(args[4]); } catch (Exception) { }
            }
        }
    }
    /// <summary>
    /// Starts the installed helper hidden with the health command and waits 30000 ms; on timeout it
    /// kills it, waits 5000 ms more and returns false. Success needs exit code 0 and a receipt
    /// whose protocol, nonce and process id match. Only the listed I/O, Win32, cryptographic and
    /// JSON errors are turned into false.
    /// </summary>
    static bool RunSetupHelperProbe(string install, string data, string nonce,
                                    SetupFailureReport report, string? diagnosticPath)
    {
        try
        {
            var helper = Path.Combine(install, "bootstrap", "CYVATO_Bootstrap.exe");
            var start = new ProcessStartInfo(helper,
                $"--setup-helper-health {Quote(install)} {Quote(data)} {nonce}" +
                (diagnosticPath is null ? "" : " " + Quote(diagnosticPath))) {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(helper)!
            };
            using var process = Process.Start(start) ?? throw new IOException("Could not start helper probe");
            if (!process.WaitForExit(30000)) {
                report.ProbeTimedOut = true; process.Kill();
                if (!process.WaitForExit(5000)) throw new IOException("Helper probe did not exit");
                return false;
            }
            report.ProbeExitCode = process.ExitCode;
            var health = new ProtectedLocalState(Path.Combine(install, "bootstrap-state")).Read<UpdateHealth>(nonce + ".helper-health");
            return process.ExitCode == 0 && health?.ProbeProtocol == "IsolatedSetupHelperV1" &&
                   health.Nonce == nonce && health.ProcessId == process.Id;
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or
                                   System.Security.Cryptography.CryptographicException or
                                   System.Text.Json.JsonException) {
            report.Error = ex;
            return false;
        }
    }
    /// <summary>
    /// Runs inside the helper under app/update-helper as the update helper probe: after
    /// client-start and dependency checks it writes a receipt naming the candidate, its process id
    /// and the update-helper protocol. Probe stages are recorded as it goes so that a failure is
    /// logged at the last stage reached, or at Inspect if none was recorded.
    /// </summary>
    static int UpdateHelperHealth(string[] args)
    {
        try
        {
            if (args.Length != 4) return 2;
            var install = Path.GetFullPath(args[1]); var d = Path.GetFullPath(args[2]);
            var candidate = args[3];
            using var lease = ApplicationInstallationLease.Acquire(install, d);
            using var active = new DirectoryPin(AppDomain.CurrentDomain.BaseDirectory);
            using var helper = new DirectoryPin(Path.Combine(install, "app", "update-helper"));
            lease.RequireCurrentDataFormat();
            if (active.Identity != helper.Identity) throw new IOException("Wrong active helper probe path");
            var updater = new ApplicationUpdater(Path.Combine(install, "bootstrap-state"), install,
                Path.Combine(install, "updates"), new ApplicationProcessGuard([], null), new Dictionary<string, PublicKey>());
            updater.RequireClientStart(candidate);
            UpdateDiagnostics.Probe(install, candidate, UpdateDiagnosticStage.RuntimeContract, null);
            ApplicationStartupProbe.CheckDependencies();
            UpdateDiagnostics.Probe(install, candidate, UpdateDiagnosticStage.BootstrapExecution, null);
            new ProtectedLocalState(Path.Combine(install, "bootstrap-state")).Write(candidate + ".update-helper-health",
                new UpdateHealth { Nonce = candidate, ProcessId = Environment.ProcessId, ProbeProtocol = "IsolatedUpdateHelperV1" });
            return 0;
        }
        catch (Exception ex)
        {
            if (args.Length == 4)
            {
                try
                {
                    var evidence = UpdateDiagnostics.ReadProbe(args[1], args[3], out _);
                    UpdateDiagnostics.Probe(args[1], args[3], evidence?.Stage ?? UpdateDiagnosticStage.Inspect, ex);
                }
                catch (Exception) { }
            }
            return 7;
        }
    }
    /// <summary>
    /// Starts the updated helper from app/update-helper with the health nonce and lets
    /// RunUpdateDiagnosticProbe wait for it and judge its receipt.
    /// </summary>
    static bool RunUpdatedHelperProbe(string install, string data, UpdateState update)
    {
        var updatedHelper = Path.Combine(install, "app", "update-helper", "CYVATO_Bootstrap.exe");
        return RunUpdateDiagnosticProbe(install, update,
            UpdateDiagnosticStage.HelperContentVerification, "IsolatedUpdateHelperV1", ".update-helper-health",
            () =>
            {
                var start = new ProcessStartInfo(updatedHelper,
                    $"--update-helper-health {Quote(install)} {Quote(data)} {update.HealthNonce}") {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(updatedHelper)!
                };
                return Process.Start(start) ?? throw new IOException("Could not start helper probe");
            });
    }
    /// <summary>
    /// Records the probe as started, runs the process from start and records exactly one outcome
    /// with elapsed time, the 30000 ms limit, the exit code and the probe evidence for the nonce.
    /// Only an Accepted receipt result returns true; an unreadable receipt gives
    /// ReceiptVerificationFailed, and exceptions give LaunchFailed before the process started and
    /// Failed after.
    /// </summary>
    static bool RunUpdateDiagnosticProbe(string install, UpdateState update, UpdateDiagnosticStage stage,
                                         string protocol, string receipt, Func<Process> start)
    {
        var clock = Stopwatch.StartNew();
        var started = false;
        int? exit = null;
        UpdateDiagnostics.Record(install, update, stage, UpdateDiagnosticResult.Started, null, null, null, null, null, "Unavailable");
        UpdateDiagnostics.Probe(install, "", UpdateDiagnosticStage.Inspect, null);
        void record(UpdateDiagnosticResult result, Exception? error = null)
        {
            var evidence = UpdateDiagnostics.ReadProbe(install, update.HealthNonce, out var source);
            UpdateDiagnostics.Record(install, update, stage, result, error, clock.Elapsed.TotalMilliseconds,
                30000, exit, evidence, source);
        }
        try
        {
            using var process = start();
            started = true;
            if (!process.WaitForExit(30000)) {
                record(UpdateDiagnosticResult.TimedOut); process.Kill();
                if (!process.WaitForExit(5000)) throw new IOException("Update probe did not exit");
                return false;
            }
            exit = process.ExitCode;
            UpdateHealth? health;
            try
            {
                health = new ProtectedLocalState(Path.Combine(install, "bootstrap-state"))
                    .Read<UpdateHealth>(update.HealthNonce + receipt);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       System.Security.Cryptography.CryptographicException or
                                       System.Text.Json.JsonException) {
                record(UpdateDiagnosticResult.ReceiptVerificationFailed, ex);
                return false;
            }
            var result = UpdateDiagnostics.Receipt(health, protocol, update.HealthNonce,
                                                   process.Id, process.ExitCode);
            record(result);
            return result == UpdateDiagnosticResult.Accepted;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            record(started ? UpdateDiagnosticResult.Failed : UpdateDiagnosticResult.LaunchFailed, ex);
            return false;
        }
    }
    /// <summary>
    /// Reconciles Windows installation registration for the roots only when one is present.
    /// </summary>
    static void SyncWindows(string install, string data)
    {
        WindowsInstallationRegistration.ReconcileIfPresent(install, data,
            p => new WindowsInstallationRegistry(p));
    }
    /// <summary>
    /// Arguments are install, data, app source, helper source, mode "clean" or "preserve", report
    /// path, and an optional "--setup-progress". Every source file is hash-checked before any state
    /// is changed; helper files are size-checked too. Pending removal is then resumed and finished,
    /// and "clean" additionally resets the installation for reinstall.
    /// </summary>
    static int PrepareReinstall(string[] args)
    {
        var report = new SetupFailureReport { Stage = SetupStage.Validate };
        var progress = new SetupProgress(args.Length == 8 && args[7] == "--setup-progress" ? Console.Out : null);
        progress.Report("Validate");
        try
        {
            if ((args.Length != 7 && args.Length != 8) || args[5] is not ("clean" or "preserve")) return 2;
            var install = Path.GetFullPath(args[1]); var d = Path.GetFullPath(args[2]);
            var app = SetupManifest(args[3]); var helper = SetupManifest(args[4]);
            ApplicationSetupTransaction.ValidatePair(app, helper);
            RequireBinaryVersion(args[3], "GALREDOR.exe", app.Version);
            RequireBinaryVersion(args[4], "CYVATO_Bootstrap.exe", helper.Version);
            var archivePath = Path.Combine(args[3], "ops-setup-payload.zip");
            using (var archive = File.Exists(archivePath) ? new SetupArchiveSource(archivePath, app) : null)
                foreach (var file in app.Files)
                {
                    using var stream = archive is null
                        ? File.OpenRead(SafePaths.Resolve(args[3], file.Path)) : archive.Open(file);
                    if (Wire.Hash(stream) != file.Sha256) throw new IOException("Reinstall source hash mismatch");
                }
            foreach (var file in helper.Files)
            {
                using var stream = File.OpenRead(SafePaths.Resolve(args[4], file.Path));
                if (stream.Length != file.Size || Wire.Hash(stream) != file.Sha256)
                    throw new IOException("Reinstall source hash mismatch");
            }
            var configuration = Path.Combine(d, "connection.json");
            var keys = File.Exists(configuration) ? Wire.Decode<OPSConfiguration>(File.ReadAllBytes(configuration)).TrustedKeys : new Dictionary<string, PublicKey>();
            report.Stage = SetupStage.SettingsCleanup; progress.Report("SettingsCleanup");
            if (OPSUninstall.HasConfirmedRemovalForSetup(install, d))
                OPSUninstall.ResumeConfirmedRemovalForSetup(install, d, keys, SetupGuard(d));
            OPSUninstall.CleanupCompletedRemovalForSetup(install, d);
            if (args[5] == "clean")
                OPSUninstall.ResetForReinstall(install, d, keys, SetupGuard(d));
            report.Stage = SetupStage.Completed;
            return 0;
        }
        catch (Exception ex) { report.Error = ex; return 7; }
        finally
        {
            // The report path is args[6], so the report is written whenever the count was seven or
            // eight, even if the mode was rejected.
            if (args.Length == 7 || args.Length == 8)
            {
                try { report.WriteNew(args[6]); } catch (Exception) { }
            }
        }
    }
    /// <summary>
    /// Associates the roots as a fresh installation or adopts existing data, selected by args[3];
    /// the report in the optional fifth argument is written either way.
    /// </summary>
    static int AssociateSetup(string[] args)
    {
        var report = new SetupFailureReport { Stage = SetupStage.RegisterWindows };
        try
        {
            if ((args.Length != 4 && args.Length != 5) || args[3] is not ("fresh" or "adopt")) return 2;
            InstallationSetupInspection.Associate(args[1], args[2], args[3] == "adopt");
            return 0;
        }
        catch (Exception ex) { report.Error = ex; return 7; }
        finally
        {
            if (args.Length == 5)
            {
                try { report.WriteNew(args[^1]); } catch (Exception) { }
            }
        }
    }
    /// <summary>
    /// Returns the inspection kind as the exit code, 2 for a wrong argument count and 7 on any
    /// exception.
    /// </summary>
    static int InspectSetup(string[] args)
    {
        try { return args.Length == 3 ? (int)InstallationSetupInspection.Inspect(args[1], args[2]) : 2; }
        catch (Exception) { return 7; }
    }
    /// <summary>
    /// Registers the installation using a registry wrapper built from args[3]; the optional fifth
    /// argument names the report file.
    /// </summary>
    static int RegisterWindows(string[] args)
    {
        var report = new SetupFailureReport { Stage = SetupStage.RegisterWindows };
        try
        {
            if (args.Length != 4 && args.Length != 5) return 2;
            WindowsInstallationRegistration.Register(args[1], args[2],
                new WindowsInstallationRegistry(args[3]));
            return 0;
        }
        catch (Exception ex) { report.Error = ex; return 7; }
        finally
        {
            if (args.Length == 5)
            {
                try { report.WriteNew(args[^1]); } catch (Exception) { }
            }
        }
    }
    /// <summary>
    /// Three arguments select adoption of existing data or cancelling it by the command name; any
    /// exception returns 7.
    /// </summary>
    static int AdoptData(string[] args)
    {
        try
        {
            if (args.Length != 3) return 2;
            if (args[0] == "--cancel-adoption") ApplicationInstallationLease.CancelDataAdoption(args[1], args[2]);
            else ApplicationInstallationLease.AdoptExistingData(args[1], args[2]);
            return 0;
        }
        catch (Exception) { return 7; }
    }
    /// <summary>
    /// Writes an encoded migration inspection to a new file in args[3]. The output may not overlap
    /// either root by path, and no ancestor directory of the output may be the install or data root
    /// by pinned identity, which also catches the same directory reached through another path.
    /// CreateNew refuses existing files and Flush(true) writes through to disk.
    /// </summary>
    static int InspectMigration(string[] args)
    {
        try
        {
            if (args.Length != 4) return 2;
            var install = Path.GetFullPath(args[1]); var data = Path.GetFullPath(args[2]);
            foreach (var input in new[] { install, data })
                if (ContentClient.Overlaps(input.Replace('\\', '/'), Path.GetFullPath(args[3]).Replace('\\', '/'))) return 7;
            var output = Path.GetFullPath(args[3]);
            using var parent = NativeFiles.PinAncestors(Path.GetDirectoryName(output)!, true);
            if (File.Exists(output) || Directory.Exists(output)) return 7;
            using (var installPin = new DirectoryPin(install)) using (var dataPin = new DirectoryPin(data))
            {
                for (var current = Path.GetDirectoryName(output); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                    using (var outputPin = new DirectoryPin(current!))
                        if (outputPin.Identity == installPin.Identity || outputPin.Identity == dataPin.Identity) return 7;
            }
            var bytes = Wire.Encode(InstallationMigrationInspection.Inspect(install, data));
            using var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            return 0;
        }
        catch (Exception) { return 7; }
    }
    /// <summary>
    /// Update probes go through RunUpdateDiagnosticProbe with the client startup protocol. The
    /// setup path starts the client with the setup health command, waits 30000 ms, kills and waits
    /// 5000 ms on timeout, and accepts only a receipt ApplicationStartupProbe approves for the
    /// nonce, process id and exit code. A failure to start is recorded in the report and returns
    /// false.
    /// </summary>
    static bool RunIsolatedProbe(string install, string data, string state, UpdateState update, bool setup = false, SetupFailureReport? report = null, string? diagnosticPath = null)
    {
        if (!setup)
            return RunUpdateDiagnosticProbe(install, update, UpdateDiagnosticStage.ClientGuardedStartup,
                "IsolatedStartupV1", ".health",
                () => Start(install, $"--update-health {Quote(data)} {update.HealthNonce}", false));
        Process process;
        try
        { process = Start(install, (setup ? "--setup-health " : "--update-health ") +
                         $"{Quote(data)} {update.HealthNonce}" + (diagnosticPath is null ? "" : " " + Quote(diagnosticPath)), false); }
        catch (System.ComponentModel.Win32Exception ex) { if (report is not null) report.Error = ex; return false; }
        using (process)
        {
            if (!process.WaitForExit(30000))
            {
                if (report is not null) report.ProbeTimedOut = true;
                process.Kill();
                if (!process.WaitForExit(5000)) throw new IOException("Update probe did not exit");
                return false;
            }
            try
            {
                if (report is not null) report.ProbeExitCode = process.ExitCode;
                return ApplicationStartupProbe.Accepts(new ProtectedLocalState(state).Read<UpdateHealth>(update.HealthNonce + ".health"), update.HealthNonce, process.Id, true, process.ExitCode);
            }
            catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
            { if (report is not null) report.Error = ex; return false; }
        }
    }
    /// <summary>
    /// The value is wrapped in double quotes on a command line, so an embedded quote would split it
    /// into other arguments; such values are rejected.
    /// </summary>
    static string Quote(string value) {
        if (value.Contains("\"")) throw new ArgumentException("Invalid path");
        return "\"" + value + "\"";
    }
    /// <summary>
    /// Shows a modal error box at most once per process; recording the failure first is best effort
    /// and never prevents the box.
    /// </summary>
    static void ShowFailure(StartupFailureStage stage, Exception? error, int exitCode)
    {
        if (Shown) return;
        Shown = true;
        try { StartupFailure.Record(stage, error, exitCode); } catch (Exception) { }
        System.Windows.Forms.MessageBox.Show(
            StartupFailure.Describe(stage, error, exitCode), "GALREDOR – Fehler",
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
    }
    /// <summary>
    /// Starts the application executable under app. Probes pass observeEarlyExit false and get the
    /// process back to wait on and dispose themselves. Otherwise the start is linked to lifecycle
    /// diagnostics, flagged as an update launch when this bootstrap was started with an apply
    /// command, and a watcher thread takes ownership of the process.
    /// </summary>
    static Process Start(string install, string arguments, bool observeEarlyExit = true)
    {
        var start = new ProcessStartInfo(Path.Combine(install, "app", "GALREDOR.exe"), arguments)
        { UseShellExecute = false, WorkingDirectory = Path.Combine(install, "app") };
        if (observeEarlyExit)
        {
            LifecycleDiagnostics.Link(start);
            if (Environment.GetCommandLineArgs().Any(arg => arg is "--apply" or "--apply-managed"))
                start.EnvironmentVariables["GALREDOR_DIAGNOSTIC_UPDATE"] = "1";
        }
        var process = Process.Start(start) ?? throw new IOException("Could not start OPS");
        if (observeEarlyExit)
            LifecycleDiagnostics.Write(LifecycleEvent.BootstrapAppStarted, LifecycleReason.None, process.Id);
        if (!observeEarlyExit) return process;
        // The watcher waits 2000 ms; if the application exits by then with a nonzero code it has
        // not recorded itself, a dialog is shown. The thread is foreground so the process stays
        // alive for the dialog, and STA as the message box needs.
        var observer = new Thread(() => {
            using var owned = process;
            try
            {
                if (owned.WaitForExit(2000)) {
                    LifecycleDiagnostics.Write(LifecycleEvent.BootstrapAppExited, LifecycleReason.None, owned.Id, owned.ExitCode);
                    if (owned.ExitCode != 0 && !StartupFailure.RecordedFor(owned.Id))
                        ShowFailure(StartupFailureStage.Unknown, null, owned.ExitCode);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { ShowFailure(StartupFailureStage.Unknown, ex, 1); }
        }) { IsBackground = false };
        observer.SetApartmentState(ApartmentState.STA);
        observer.Start();
        return process;
    }
    /// <summary>
    /// Used only by Main: a first argument missing from this list counts as unknown and gets the
    /// failure dialog on a nonzero result.
    /// </summary>
    static readonly string[] KnownCommands =
    [
        "--diagnose-uninstall-bound", "--configure-file-service-bound",
        "--inspect-public-defaults", "--verify-uninstall-bound", "--clone-uninstall-bound", "--cleanup-uninstall-bound", "--export-uninstall-bound", "--uninstall-bundle-bound", "--inspect-bundle", "--resolve-setup",
        "--resume-removal-for-setup", "--prepare-reinstall", "--diagnose-setup", "--close-for-setup",
        "--close-for-uninstall", "--export-uninstall-helper",
        "--uninstall-bundle", "--recover-bundle", "--install-bundle", "--setup-helper-health", "--update-helper-health",
        "--associate-setup", "--inspect-setup", "--inspect-migration", "--register-windows", "--adopt-data", "--cancel-adoption",
        "--launch-bound", "--launch", "--initialize", "--uninstall-bound",
        "--uninstall", "--apply", "--apply-managed"
    ];
}
