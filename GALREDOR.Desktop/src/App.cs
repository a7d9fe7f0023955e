/*
 * Runs the WPF application and picks one of three paths from the command-line arguments. One-shot
 * tool modes export or verify setup branding, check release information, prepare uninstall or
 * render a preview PNG, then exit with a code. Health-probe modes check an installed layout and
 * write a nonce-keyed health record. The normal start holds a named mutex for a single instance,
 * hands activation to a running instance, acquires a data lease, ensures connection defaults and
 * shows the main window. Unhandled exceptions go to lifecycle diagnostics, and ShowFailure shows
 * at most one dialog per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GALREDOR.Infrastructure;
using Ops = GALREDOR.Protocol;
namespace GALREDOR.Desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays 0 until a failure dialog is claimed; Interlocked.Exchange sets it to 1, so
        /// concurrent failures on several threads record and show only the first.
        /// </summary>
        private static int failureShown;
        /// <summary>
        /// OnStartup sets this to false for tool and probe modes so they never block on a message
        /// box; it starts true so failures before OnStartup still reach the user.
        /// </summary>
        private static bool interactiveFailures = true;
        private Mutex instanceMutex;
        /// <summary>
        /// Holds either an ApplicationInstallationLease for the installed layout or an
        /// ApplicationDataLease otherwise; it is disposed in OnExit.
        /// </summary>
        private IDisposable dataLease;
        private ApplicationActivation activation;
        /// <summary>
        /// Set on the dispatcher when another instance asks for activation; if that happens before
        /// the main window exists, OnStartup uses ShowForManualStart instead of ShowForStartup.
        /// </summary>
        private bool manualActivationRequested;
        public App()
        {
            SessionEnding += (s, e) =>
            { LifecycleDiagnostics.Write(LifecycleEvent.SessionEnding, LifecycleReason.AppShutdown); if (MainWindow is MainWindow window) window.RequestImmediateClose(); };
            // Marking the exception handled keeps WPF from rethrowing, and exit code 1 then ends
            // the process in an orderly way.
            DispatcherUnhandledException += (s, e) =>
            { CaptureFatal(e.Exception); e.Handled = true; Shutdown(1); };
            // This handler cannot stop termination and only records the error; ExceptionObject is
            // not always an Exception, so other objects are skipped.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            { if (e.ExceptionObject is Exception error) CaptureFatal(error); };
            // Unobserved task faults are only logged and do not end the application.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            { LifecycleDiagnostics.Write(LifecycleEvent.ErrorReported, LifecycleReason.Unhandled, null, null, e.Exception); };
        }
        /// <summary>
        /// Each diagnostic step is wrapped on its own so a failing sink cannot stop the later
        /// steps, and the local trace is flushed before the modal dialog blocks.
        /// </summary>
        private static void CaptureFatal(Exception error)
        {
            LifecycleDiagnostics.Write(LifecycleEvent.FatalError, LifecycleReason.Unhandled, null, null, error);
            try
            {
                DiagnosticTrace.Write(Ops.DiagnosticWorkflow.Platform, Ops.DiagnosticAction.Failed, error);
            }
            catch (Exception)
            {
            }
            try
            {
                DiagnosticTrace.FlushLocalFailure?.Invoke();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
            ShowFailure(StartupFailureStage.Unhandled, error, 1);
        }
        /// <summary>
        /// Always writes a lifecycle entry, even in non-interactive modes; the exit code is only
        /// used for the record and the text, and the caller still has to call Shutdown.
        /// </summary>
        private static void ShowFailure(StartupFailureStage stage, Exception error, int exitCode)
        {
            LifecycleDiagnostics.Write(LifecycleEvent.ErrorReported, LifecycleReason.None, null, (int)stage, error);
            if (!interactiveFailures || Interlocked.Exchange(ref failureShown, 1) != 0) return;
            try
            {
                StartupFailure.Record(stage, error, exitCode);
            }
            catch (Exception)
            {
            }
            try
            {
                MessageBox.Show(StartupFailure.Describe(stage, error, exitCode), "GALREDOR – Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Must run on the UI thread, since VerifyAccess throws otherwise; it throws IOException
        /// when the app runs outside an installed layout and holds a plain ApplicationDataLease.
        /// </summary>
        internal ApplicationInstallationLease BorrowInstallationBinding()
        {
            Dispatcher.VerifyAccess();
            return dataLease as ApplicationInstallationLease ?? throw new IOException("Running application has no installed startup lease"); }
        protected override void OnExit(ExitEventArgs e)
        {
            LifecycleDiagnostics.Write(LifecycleEvent.ProcessExited, LifecycleReason.None, null, e.ApplicationExitCode);
            // Activation is disposed first so no new requests arrive during teardown, and the
            // mutex last, so a second instance cannot get past the mutex while the data lease is
            // still held.
            activation?.Dispose(); dataLease?.Dispose(); instanceMutex?.Dispose(); base.OnExit(e);
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            // For example, "--render-preview out.png" disables interactive failures, while no
            // arguments or "--autostart" keeps them on.
            interactiveFailures = e.Args.Length == 0 || !new[] {
                "--setup-health", "--update-health", "--inspect-release-information", "--export-setup-brand", "--verify-setup-brand", "--render-preview", "--prepare-uninstall" }.Contains(e.Args[0]);
            // The reason is Autostart if "--autostart" appears anywhere; otherwise UpdateProbe if
            // the environment variable is "1", else ManualStart.
            if (interactiveFailures) { LifecycleDiagnostics.Begin(false, e.Args.Contains("--autostart") ? LifecycleReason.Autostart : Environment.GetEnvironmentVariable("GALREDOR_DIAGNOSTIC_UPDATE") == "1" ? LifecycleReason.UpdateProbe : LifecycleReason.ManualStart); }
            base.OnStartup(e);
            // Both brand modes exit 0 on success and 8 on any exception.
            if (e.Args.Length == 2 && (e.Args[0] == "--export-setup-brand" || e.Args[0] == "--verify-setup-brand"))
            {
                try { if (e.Args[0] == "--export-setup-brand") SetupBrandExport.Write(Path.GetFullPath(e.Args[1])); else SetupBrandExport.Verify(Path.GetFullPath(e.Args[1])); Shutdown(0); }
                catch { Shutdown(8); } return;
            }
            if (e.Args.Length == 1 && e.Args[0] == "--inspect-release-information")
            {
                try { ReleaseInformation.Verify(AppDomain.CurrentDomain.BaseDirectory); Shutdown(0); }
                catch { Shutdown(8); }
                return;
            }
            if (e.Args.Length == 1 && e.Args[0] == "--prepare-uninstall")
            {
                // The preparation step returns its own exit code; any exception maps to 2.
                try { Shutdown(UninstallPreparation.Run()); }
                catch { Shutdown(2); }
                return;
            }
            if (e.Args.Length == 2 && e.Args[0] == "--render-preview")
            {
                // The preview window reads its data from a "render-data" folder next to the output
                // file.
                var control = new MainWindow(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(e.Args[1]))!, "render-data"));
                var view = (FrameworkElement)control.Content; view.Margin = new Thickness(0); view.Width = 1024; view.Height = 700;
                view.Measure(new Size(1024, 700)); view.Arrange(new Rect(0, 0, 1024, 700)); view.UpdateLayout();
                var visual = new DrawingVisual();
                // The 1024x700 view is drawn at offset 28 on a dark canvas, so the margins match:
                // 28+1024+28 = 1080 and 28+700+28 = 756.
                using (var context = visual.RenderOpen()) { context.DrawRectangle(new SolidColorBrush(Color.FromRgb(32, 36, 39)), null, new Rect(0, 0, 1080, 756)); context.DrawRectangle(new VisualBrush(view), null, new Rect(28, 28, 1024, 700)); }
                var bitmap = new RenderTargetBitmap(1080, 756, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(visual);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(e.Args[1])) encoder.Save(stream);
                Shutdown(); return;
            }
            // Expected form is "--setup-health <dataRoot> <nonce> [reportPath]"; the report is
            // written only when the fourth argument is present.
            var setupHealth = e.Args.Length is 3 or 4 && e.Args[0] == "--setup-health";
            var autostart = e.Args.Length == 1 && e.Args[0] == "--autostart" || e.Args.Length == 3 && e.Args[0] == "--data-root" && e.Args[2] == "--autostart";
            var setupReport = setupHealth ? new SetupFailureReport { Stage = SetupStage.InvalidArguments } : null;
            // Errors while writing the report are ignored so they cannot replace the probe's own
            // exit code.
            Action writeSetupReport = () => { if (setupHealth && e.Args.Length == 4) try { setupReport!.WriteNew(e.Args[3]); } catch (Exception) { } };
            var health = setupHealth || (e.Args.Length == 3 && e.Args[0] == "--update-health");
            var updateProbeStage = UpdateDiagnosticStage.InvalidArguments;
            // Stores the stage reached; only for "--update-health", and only when the executable
            // sits in a folder named "app", it also writes a probe entry under the installation
            // root, tagged with the nonce in args[2].
            Action<UpdateDiagnosticStage, Exception> reportUpdateProbeError = (stage, error) =>
            {
                updateProbeStage = stage;
                if (health && !setupHealth)
                {
                    var parent = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                    if (parent.Name.Equals("app", StringComparison.OrdinalIgnoreCase) && parent.Parent != null)
                        UpdateDiagnostics.Probe(parent.Parent.FullName, e.Args[2], stage, error);
                }
            };
            // The mutex is requested as initially owned; firstInstance is false when another
            // process already holds the name.
            instanceMutex = new Mutex(true, "GALREDORPreview", out var firstInstance);
            if (!firstInstance)
            {
                LifecycleDiagnostics.Write(LifecycleEvent.DuplicateInstance);
                if (health && !setupHealth)
                    reportUpdateProbeError(UpdateDiagnosticStage.DuplicateProbe, new IOException("Probe instance already exists"));
                // Probe modes exit quietly. An interactive start tries to hand off to the running
                // instance; if that fails, a manual start shows a failure and exits 9, while
                // autostart exits silently.
                if (!health && !ApplicationActivation.TryRequest(AppDomain.CurrentDomain.BaseDirectory, showWindow: !autostart) && !autostart)
                {
                    ShowFailure(StartupFailureStage.DuplicateInstance, null, 9);
                    Shutdown(9); return;
                }
                Shutdown(); return;
            }
            // The callback may arrive off the UI thread, so it is marshalled to the dispatcher;
            // before the window is loaded, only the flag is set.
            if (!health) activation = new ApplicationActivation(AppDomain.CurrentDomain.BaseDirectory, () => { if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(() => { manualActivationRequested = true; LifecycleDiagnostics.Write(LifecycleEvent.ActivationRequested); if (MainWindow is MainWindow current && current.IsLoaded && !Dispatcher.HasShutdownStarted) current.ShowForManualStart(); }); });
            // Accepts "--data-root X" or "--data-root X --autostart".
            var explicitDataRoot = (e.Args.Length == 2 || autostart && e.Args.Length == 3) && e.Args[0] == "--data-root";
            var dataRoot = explicitDataRoot || health ? Path.GetFullPath(e.Args[1]) : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GALREDOR_Preview");
            var appDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            var setupHealthNonce = health ? e.Args[2] : null;
            try
            {
                // An installed layout means the executable lives in a folder named "app" directly
                // under the installation root.
                if (string.Equals(appDirectory.Name, "app", StringComparison.OrdinalIgnoreCase))
                {
                    var installation = appDirectory.Parent!.FullName;
                    // The installation may choose the data root, unless one was given explicitly
                    // or a probe mode supplied it.
                    if (!health && !explicitDataRoot) dataRoot = ApplicationInstallationLease.ResolveDataRoot(installation);
                    if (!health) WindowsInstallationRegistration.ReconcileIfPresent(installation, dataRoot, root => new WindowsInstallationRegistry(root));
                    var installationLease = ApplicationInstallationLease.Acquire(installation, dataRoot);
                    // The lease is stored before the format check, so OnExit still disposes it
                    // when a later check throws.
                    dataLease = installationLease;
                    installationLease.RequireCurrentDataFormat();
                    // Setup probes must match a prepared probe for the nonce; other starts let the
                    // updater approve the client start, and the nonce is null for a normal start.
                    if (setupHealth) ApplicationSetupTransaction.RequireProbe(installation, setupHealthNonce);
                    else new ApplicationUpdater(
                        Path.Combine(installation, "bootstrap-state"), installation,
                        Path.Combine(installation, "updates"), new ApplicationProcessGuard(Array.Empty<string>()), new Dictionary<string, Ops.PublicKey>()).RequireClientStart(setupHealthNonce);
                }
                else
                {
                    // Probe modes are only meaningful in an installed layout, so they exit 2
                    // otherwise.
                    if (health) { Shutdown(2); return; }
                    dataLease = new ApplicationDataLease(dataRoot);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException or Win32Exception or JsonException or ArgumentException)
            {
                // updateProbeStage still holds the last stage reported, so the probe names the
                // step that failed.
                if (health && !setupHealth) reportUpdateProbeError(updateProbeStage, error);
                if (setupReport != null) setupReport.Error = error;
                writeSetupReport();
                if (!health) ShowFailure(StartupFailureStage.DataLease, error, 5);
                Shutdown(5); return;
            }
            // Diagnostics attach to the data root only after the lease confirms it.
            if (!health) LifecycleDiagnostics.Attach(dataRoot);
            if (health)
            {
                try
                {
                    // Each stage is set before its check runs, so on an exception the report and
                    // probe name the step that was in progress.
                    if (setupReport != null) setupReport.Stage = SetupStage.InstallerLifecycle;
                    if (!setupHealth) reportUpdateProbeError(UpdateDiagnosticStage.InstallerLog, null);
                    // Exercise the critical rendering and verified-resource path before
                    // publishing a layout that the running shell will later activate.
                    ApplicationStartupProbe.CheckDependencies(); if (setupReport != null) setupReport.Stage = SetupStage.Brand; if (!setupHealth) reportUpdateProbeError(UpdateDiagnosticStage.Configuration, null);
                    ReleaseInformation.Verify(appDirectory.FullName); if (setupReport != null) setupReport.Stage = SetupStage.ReleaseEvidence; if (!setupHealth) reportUpdateProbeError(UpdateDiagnosticStage.ClientStartup, null);
                    // Laying out and rendering a small text block off-screen checks that the WPF
                    // rendering path works in this process.
                    var banner = new System.Windows.Controls.TextBlock { Text = "GALREDOR", Width = 160, Height = 40 }; banner.Measure(new Size(160, 40)); banner.Arrange(new Rect(0, 0, 160, 40)); banner.UpdateLayout();
                    var renderedBanner = new RenderTargetBitmap(160, 40, 96, 96, PixelFormats.Pbgra32); renderedBanner.Render(banner);
                    if (setupReport != null) setupReport.Stage = SetupStage.Renderer;
                    if (!setupHealth)
                    {
                        reportUpdateProbeError(UpdateDiagnosticStage.LayoutRenderer, null);
                    }
                    var updateStateRoot = Path.Combine(appDirectory.Parent!.FullName, "bootstrap-state");
                    // The health record is written only after every check passed, and its file
                    // name carries the nonce so it matches this probe run.
                    new ProtectedLocalState(updateStateRoot).Write($"{setupHealthNonce}.health", new UpdateHealth { Nonce = setupHealthNonce!, ProcessId = Process.GetCurrentProcess().Id, ProbeProtocol = "IsolatedStartupV1" });
                    if (setupReport != null) setupReport.Stage = SetupStage.Complete;
                    Shutdown(0);
                }
                catch (Exception error)
                {
                    if (!setupHealth) reportUpdateProbeError(updateProbeStage, error);
                    if (setupReport != null) setupReport.Error = error;
                    // Exit code 6 marks a probe failure after the lease succeeded; the finally
                    // block writes the setup report on both success and failure.
                    Shutdown(6);
                }
                finally { writeSetupReport(); }
                return;
            }
            try
            {
                LifecycleDiagnostics.Write(LifecycleEvent.ConfigurationLoading);
                // Connection defaults come from an embedded resource and are written into the data
                // root before the main window reads them.
                using (var defaults = GetType().Assembly.GetManifestResourceStream("GALREDOR.ConnectionDefaults.json"))
                    PublicConnectionDefaults.Ensure(dataRoot, defaults);
                LifecycleDiagnostics.Write(LifecycleEvent.ConfigurationLoaded);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or JsonException or ArgumentException or CryptographicException or Win32Exception)
            {
                ShowFailure(StartupFailureStage.Configuration, error, 7);
                Shutdown(7); return;
            }
            // Content file access is enabled only after the lease and configuration succeeded,
            // just before the window is built.
            ContentFileAccess.Enabled = true;
            try
            {
                LifecycleDiagnostics.Write(LifecycleEvent.MainWindowConstructionStarted);
                var window = new MainWindow(dataRoot);
                LifecycleDiagnostics.Write(LifecycleEvent.MainWindowConstructionFinished);
                // An activation request that arrived during startup overrides the autostart
                // behaviour.
                if (manualActivationRequested) window.ShowForManualStart(); else window.ShowForStartup(autostart);
                // Showing the window can already have started shutdown, and then no further setup
                // runs.
                if (Dispatcher.HasShutdownStarted) return;
                if (dataLease is ApplicationInstallationLease) window.MaintainInstallationStorage((ApplicationInstallationLease)dataLease, appDirectory.Parent!.FullName);
                // Shortcut branding refresh runs in the background, and its failures are only
                // traced, never shown.
                if (dataLease is ApplicationInstallationLease)
                    Task.Run(() => {
                        try { WindowsShortcutBranding.RefreshInstalled(appDirectory.Parent!.FullName); }
                        catch (Exception refreshError) { DiagnosticTrace.Write(Ops.DiagnosticWorkflow.Platform, Ops.DiagnosticAction.Failed, refreshError); }
                    });
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // Any failure while building or showing the window except OutOfMemoryException
                // exits with code 8.
                ShowFailure(StartupFailureStage.WindowConstruction, error, 8);
                Shutdown(8);
            }
        }
    }
}
