// Out of the build (Compile Remove): a foreign identity flow (PendingWelcome, WelcomeView, DeviceCache, ServerApi.Json, Wire.Get, MaintenanceCoordinator.Start/Pause/Resume) that the rest of the program does not have. InitializeIdentity is written against the real API in MainWindow.Services.cs; SignIn/SignOut are built from MainWindow.SignInAndModeSwitch.cs.
using Microsoft.Win32;
using GALREDOR.App;
using GALREDOR.Backup;
using GALREDOR.Backup.Format;
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Mb = System.Windows.MessageBox;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Brings the window from a blank account to a checked state in a fixed order: inspect the
    /// install, reconcile and authorize it, check the runtime and its .NET version, then either
    /// re-check a stored device token or start a new device welcome, and only then start the
    /// maintenance coordinators. Every early return before the device step leaves both coordinators
    /// unstarted.
    /// </summary>
    private async void InitializeIdentity(object sender, RoutedEventArgs e)
    {
        // Clears the shown account first, so no earlier account stays visible while the checks
        // run.
        UpdateAccount(null);
        ProcessSnapshot install;
        try
        {
            // The inspection runs on a worker thread so the UI stays responsive; bootstrap is
            // assumed to be set by this point.
            install = await Task.Run(() => bootstrap!.Inspect());
        }
        catch (Exception ex) when (IsIdentityFailure(ex))
        {
            // Only failures that IsIdentityFailure accepts are handled here; any other exception
            // is not caught in this handler.
            current = null;
            identity = null;
            IdentityStatus = "Die Installation konnte nicht geprüft werden. Bitte lege ein Diagnosepaket an oder kontaktiere kontakt@geschwader.example.";
            Status = "Ready · Access required";
            return;
        }
        // Each listed state shows the welcome view and returns; any other state falls through to
        // authorization.
        switch (install.State)
        {
            case ProcessState.NotInstalled:
                WelcomeView.Show = true;
                IdentityStatus = "Mit deinem Discord-Account bestätigst du die Freigabe für Discord-App-Command-Kommunikation innerhalb des Discord-Ökosystems. Der Austausch von Content-Dateien erfolgt ausschließlich über HTTPS.";
                AccessLabel = "Nicht installiert";
                Status = "Hinweis auf dem Willkommensbildschirm bestätigen, dann OPS installieren und anmelden.";
                return;
            case ProcessState.UpdateAvailable:
            case ProcessState.RestartRequired:
            case ProcessState.UpdateFailed:
            case ProcessState.Runtimes:
            case ProcessState.Damaged:
                WelcomeView.Show = true;
                IdentityStatus = install.Message + " Deine Discord-Anmeldung bleibt in JGOPS erhalten.";
                // A damaged install is labelled as locked; the other listed states are labelled as
                // needing an update.
                AccessLabel = install.State == ProcessState.Damaged ? "OPS gesperrt" : "Update erforderlich";
                Status = "Update auf dem Willkommensbildschirm starten. Deine Freigabe wird nicht gelöscht.";
                return;
        }
        WelcomeView.Show = false;
        try
        {
            // Every exception from reconciliation is caught; its type only decides which of the
            // two messages is shown.
            current = await Task.Run(() => bootstrap.ReconcileAndAuthorize(release));
        }
        catch (Exception ex)
        {
            current = null;
            IdentityStatus = ex is RemoteTimeoutException || ex is IOException || ex is InvalidDataException
                || ex is UnauthorizedAccessException || ex is CryptographicException
                ? "Die Installation muss geprüft werden. Bitte kehre zum Start zurück oder erstelle ein Diagnosepaket für kontakt@geschwader.example."
                : "OPS ist noch nicht einsatzbereit. Bitte prüfe die Installation und den Zugriff.";
            AccessLabel = "OPS gesperrt";
            Status = "Ready · Access required";
            return;
        }
        // With a known release and no ready runtime, the user is sent back to the welcome view to
        // repeat the repair.
        if ((current is null || !current.RuntimeReady) && release is not null)
        {
            WelcomeView.Show = true;
            IdentityStatus = "OPS überwacht seine Aufgaben permanent, benötigt aber noch eine geprüfte lokale Ausführungsumgebung. Bitte starte den Hauptbildschirm und tippe auf „Update einspielen“, um die Reparatur zu wiederholen. Deine Discord-Anmeldung bleibt erhalten.";
            AccessLabel = "OPS gesperrt";
            Status = "Ready · Access required";
            return;
        }
        var version = release?.Dotnet?.Desktop?.Version;
        // Needs at least two version parts and major*100+minor of 1001 or more: 10.1 gives 1001
        // and qualifies, 10.0 gives 1000 and 9.5 gives 905 do not.
        bool needsExpectedVersion = release?.Dotnet?.RequiredForOps == true && version is not null
            && version.Parts.Length >= 2 && version.Parts[0] * 100 + version.Parts[1] >= 1001;
        // Compares the running runtime's major and minor with the release's; release 10.1 on a
        // 10.0 runtime is wrong. The null-forgiving version is sound because needsExpectedVersion
        // already required it to be non-null.
        bool wrongVersion = current?.RuntimeReady == true && needsExpectedVersion
            && (Environment.Version.Major != version!.Parts[0] || Environment.Version.Minor != version.Parts[1]);
        // Because a known release already returned above, this branch is only reached when release
        // is null.
        if (current is null || !current.RuntimeReady)
        {
            WelcomeView.Show = true;
            IdentityStatus = "Das veröffentlichte Update kann noch nicht verbunden werden. Lokale Files bleiben unverändert; die Statusprüfung wird fortgesetzt und erneut gestartet.";
            AccessLabel = "OPS gesperrt";
            Status = "Ready · Access required";
            return;
        }
        if (wrongVersion)
        {
            WelcomeView.Show = true;
            IdentityStatus = "Die installierte OPS-Umgebung ist nicht die geforderte .NET-Version. Deine Discord-Anmeldung bleibt erhalten.";
            AccessLabel = "OPS gesperrt";
            Status = "Ready · Access required";
            return;
        }
        // A missing launcher does not stop the flow; it is posted as status here and decides later
        // whether the failure path still starts content maintenance.
        bool launcherMissingAtStartup = bootstrap.IsDesktopLauncherMissing();
        if (launcherMissingAtStartup)
        {
            _ = Dispatcher.InvokeAsync(() => Status = "Die Anwendung konnte nicht angezeigt werden. Bitte den AC Community Station-Launcher erneut installieren; deine Discord-Anmeldung bleibt erhalten.");
        }
        try
        {
            DeviceCache? existing;
            // A stored access token takes the re-check path; without one a new welcome is started.
            if (current.AccessToken is not null)
            {
                _ = Dispatcher.InvokeAsync(() => IdentityStatus = "Deine letzte signierte Gerätefreigabe wird geprüft …");
                existing = await Task.Run(() =>
                {
                    var api = new ServerApi(configuration!, identity!);
                    // The lifecycle response must pass AcceptFresh before it is confirmed;
                    // accountAuthorized is set from the worker thread as soon as that check
                    // passes, before the authorize call.
                    var refreshed = identity!.AcceptFresh(Wire.Get<LifecycleResponse>(api.Json("GET",
                        $"/api/v1/desktop/lifecycle?device={Uri.EscapeDataString(identity!.DeviceId)}", new
                        {
                            deviceToken = current.AccessToken
                        }, DeviceClient.LifecycleTrust, closing.Token)), closing.Token);
                    accountAuthorized = true;
                    identity!.ConfirmLifecycle(refreshed);
                    // A null result from Authorize means no device cache, which hides
                    // administration below.
                    DeviceCache? authorized = identity!.Authorize(Wire.Get<ResolverResponse>(api.Json("POST",
                        "/api/v1/desktop/devices/authorize", new
                        {
                            deviceToken = current.AccessToken,
                            diagnostics = AccountSupportDiagnostics()
                        }, DeviceClient.IdentityTrust, closing.Token)));
                    if (authorized is not null)
                    {
                        // Both follow-up jobs start only when authorization returned a cache, and
                        // neither is awaited.
                        _ = current.ResumeAfterAuthorizationAsync(DiagnosticUploadOwner(), closing.Token);
                        RunBackground(() => content!.SynchronizeCurrentAfterAuthorization(Synchronizer.AfterAuthorization, closing.Token));
                    }
                    return authorized;
                });
            }
            else
            {
                _ = Dispatcher.InvokeAsync(() => IdentityStatus = "Die Anmeldung wird an deinem Gerät vorbereitet …");
                // The prepared welcome is disposed when this branch ends, whatever its outcome.
                using var prepared = PendingWelcome.Create();
                var start = await Task.Run(() => identity!.Start(prepared.Challenge, closing.Token));
                // An unapproved start leaves existing null, so the user is asked to sign in and
                // administration is hidden.
                if (start.Approved)
                {
                    var attestation = prepared.Complete(start.AttestationToken!);
                    accountAuthorized = true;
                    _ = Dispatcher.InvokeAsync(() => IdentityStatus = "Quelle und Domäne sind geprüft. Der dauerhaft freigegebene Mitglieder-Token ist serverseitig signiert worden; der Konfigurations-Code wird nicht gespeichert.");
                    existing = await Task.Run(() => identity!.Register(
                        start.DeviceCode!, identity.WelcomeResponse(attestation, prepared.Code),
                        DiagnosticUploadOwner(), closing.Token));
                }
                else
                {
                    _ = Dispatcher.InvokeAsync(() => IdentityStatus = "Bitte melde dich mit Discord an …");
                    existing = null;
                }
            }
            if (existing is null)
            {
                HideAdministration();
            }
            else
            {
                // Admin rights are checked against the feature's validity at the current UTC time.
                RunBackground(() => identity!.RefreshDiagnosticPolicy(closing.Token));
                adminAllowed = existing.HasFeature(AdminFeature.Id, DateTimeOffset.UtcNow);
                await LoadAdmin(existing);
            }
            // Access is shown before the coordinators start; the verification service is created
            // before content maintenance starts.
            ShowAccess();
            authorizationMaintenance = new MaintenanceCoordinator(RunAuthorization);
            authorizationMaintenance.Start();
            verificationService = new VerificationService(content!.ReadbackAsync);
            contentMaintenance = new MaintenanceCoordinator(ContentMaintenanceCycle);
            contentMaintenance.Start();
        }
        catch (Exception ex)
        {
            // A clock problem starts the same services as success, with only the status changed
            // and nothing locked.
            if (ShowClockProblem(ex))
            {
                Status = "Zeitsynchronisation erforderlich.";
                ShowAccess();
                authorizationMaintenance = new MaintenanceCoordinator(RunAuthorization);
                authorizationMaintenance.Start();
                verificationService = new VerificationService(content!.ReadbackAsync);
                contentMaintenance = new MaintenanceCoordinator(ContentMaintenanceCycle);
                contentMaintenance.Start();
                return;
            }
            // A timeout hides administration but neither locks the account nor creates a
            // verification service.
            if (ex is RemoteTimeoutException)
            {
                HideAdministration();
                ShowAccess();
                authorizationMaintenance = new MaintenanceCoordinator(RunAuthorization);
                authorizationMaintenance.Start();
                contentMaintenance = new MaintenanceCoordinator(ContentMaintenanceCycle);
                contentMaintenance.Start();
                return;
            }
            // Every other failure locks the device locally with the reason NetworkLost and
            // withdraws authorization.
            accountAuthorized = false;
            identity!.LockLocally("NetworkLost");
            HideAdministration();
            ShowAccess();
            if (ex is ServerApiException api)
            {
                // For statuses 426, 403 and 428 the server's own message is shown; other statuses
                // get a generic text.
                if (api.Status == 426 || api.Status == 403 || api.Status == 428)
                {
                    IdentityStatus = api.Message;
                }
                else
                {
                    IdentityStatus = "Die Gerätefreigabe konnte nicht geprüft werden. Lokale Files bleiben unverändert; die Prüfung wird fortgesetzt.";
                }
                AccessLabel = "Zugriff gesperrt";
            }
            else
            {
                IdentityStatus = ex is IOException || ex is InvalidDataException || ex is HttpRequestException
                    || ex is OperationCanceledException || ex is ArgumentException || ex is InvalidOperationException
                    || ex is TimeoutException
                    ? "Die Gerätefreigabe konnte nicht geprüft werden. Lokale Files bleiben unverändert; die Prüfung wird fortgesetzt."
                    : "Die Anmeldung konnte nicht bestätigt werden. Prüfe Discord, Internet und den Diagnosebericht.";
                AccessLabel = "OPS gesperrt";
            }
            // The status text is picked by exception type; the last branch also overwrites the
            // access label set just above.
            if (ex is OperatingSystemVersionException || ex is CryptographicProtocolException
                || ex is IntegrityException || ex is ManifestCryptographicException)
            {
                Status = "Die OPS-Installation kann nicht geprüft werden. Prüfe neue Updates auf ops-updates.example oder kontaktiere kontakt@geschwader.example.";
            }
            else if (ex is IOException || ex is InvalidDataException || ex is CryptographicException
                || ex is HttpRequestException || ex is OperationCanceledException || ex is ArgumentException
                || ex is InvalidOperationException || ex is TimeoutException)
            {
                Status = "OPS ist installiert. Account, Gerätefreigabe und Content werden mit den erprobten Timeouts geprüft.";
            }
            else
            {
                AccessLabel = "ACCESS BLOCKED";
                Status = "Bitte kontaktiere die Geschwaderleitung.";
            }
            // An existing coordinator is reused; Start is called in either case.
            authorizationMaintenance ??= new MaintenanceCoordinator(RunAuthorization);
            authorizationMaintenance.Start();
            // In this failure path content maintenance is only started when the launcher was
            // missing, and its start-up failures are recorded instead of thrown.
            if (launcherMissingAtStartup)
            {
                IdentityStatus = "Die Anwendung kann nicht angezeigt werden. Bitte kehre zum Start zurück, installiere den AC Community Station-Launcher neu oder kontaktiere kontakt@geschwader.example, falls der Fehler bestehen bleibt.";
                try
                {
                    contentMaintenance = new MaintenanceCoordinator(ContentMaintenanceCycle);
                    contentMaintenance.Start();
                }
                catch (Exception failure) when (IsIdentityFailure(failure) || failure is Microsoft.Data.Sqlite.SqliteException || failure is Win32Exception)
                {
                    WorkFailed("account", failure);
                    RecordFailure("content-maintenance-initialization-failed", failure);
                }
            }
        }
    }
    /// <summary>
    /// Sign-in is ignored while the window waits to close or while another application operation
    /// holds the gate; the entered operation is released when the method ends.
    /// </summary>
    private async void SignIn(object sender, RoutedEventArgs e)
    {
        if (waitingToClose)
        {
            return;
        }
        using var operation = applicationOperations.TryEnter();
        if (operation is null)
        {
            return;
        }
        try
        {
            // A null result ends sign-in without changing any state.
            var prepared = PendingWelcome.Open(Window.GetWindow(this));
            if (prepared is null)
            {
                return;
            }
            AccountMenu.Visibility = Visibility.Collapsed;
            Status = "Anmeldung im Browser vorbereiten …";
            // The pending welcome is disposed when the method ends, on success or failure.
            using var expected = prepared;
            var start = await Task.Run(() => identity!.Start(prepared.Challenge, closing.Token));
            if (start.Approved)
            {
                var attestation = prepared.Complete(start.AttestationToken!);
                accountAuthorized = true;
                // The device is locked locally before registering, so if Register throws, the lock
                // stays in place.
                identity!.LockLocally("AccountBindingChanged");
                Status = "Quelle und Domäne sind geprüft. Der dauerhaft freigegebene Mitglieder-Token ist serverseitig signiert worden; der Konfigurations-Code wird nicht gespeichert.";
                DeviceCache registered;
                try
                {
                    registered = await Task.Run(() => identity!.Register(
                        start.DeviceCode!, identity.WelcomeResponse(attestation, prepared.Code),
                        DiagnosticUploadOwner(), closing.Token));
                }
                catch
                {
                    // A failed registration aborts the pending welcome before the exception goes
                    // on to the outer handlers.
                    expected.AbortAfterTransportStarted();
                    throw;
                }
                await RunBackground(() => identity!.RefreshDiagnosticPolicy(closing.Token));
                adminAllowed = registered.HasFeature(AdminFeature.Id, DateTimeOffset.UtcNow);
                ShowAccess();
                await LoadAdmin(registered);
                // hasRun is reset so the following run starts fresh; a known release runs managed
                // maintenance, otherwise only content runs.
                hasRun = false;
                if (release is not null)
                {
                    _ = await RunManagedMaintenance(true);
                }
                else
                {
                    _ = await RunContent();
                }
                return;
            }
            // A start that is registered but not approved means this configuration download was
            // already used.
            if (start.Registered)
            {
                IdentityStatus = "Der Download dieser Konfiguration wurde bereits verwendet. Bitte starte die Einrichtung erneut.";
                Status = "Einrichtung erneut starten.";
                return;
            }
            // Neither approved nor registered means the browser sign-in is still pending; its
            // expiry is shown in local time with the short "g" format.
            IdentityStatus = "Deine Browser-Anmeldung läuft noch. Gültig bis " + start.ExpiresAt.ToLocalTime().ToString("g") + ".";
            Status = "Sobald Discord die Freigabe bestätigt, registriert OPS diesen PC.";
        }
        catch (ServerApiException ex) when (ex.Status == 426)
        {
            IdentityStatus = "Die Freigabe wurde empfangen, aber die serverseitige Überprüfung ist fehlgeschlagen. Bitte aktualisiere OPS und starte eine frische Anmeldung.";
            Status = "Update erforderlich";
        }
        catch (Exception ex) when (ex is StaleResponseException or System.Net.Http.HttpRequestException or
            System.Text.Json.JsonException or ArgumentException or InvalidOperationException or OperationCanceledException or FormatException)
        {
            IdentityStatus = "Die Anmeldung konnte nicht gestartet werden. Starte OPS neu und versuche es erneut.";
            Status = "Ready · Access required";
        }
    }
    /// <summary>
    /// Sign-out pauses maintenance, cancels it, revokes the local account and then resumes
    /// maintenance in the signed-out state; the signingOut flag blocks a second sign-out meanwhile.
    /// </summary>
    private async void SignOut(object sender, RoutedEventArgs e)
    {
        if (waitingToClose || signingOut)
        {
            return;
        }
        signingOut = true;
        AccountMenu.Visibility = Visibility.Collapsed;
        await ClosePreloadedGuideAsync();
        // The admin epoch is advanced before maintenance is paused.
        adminEpoch++;
        authorizationMaintenance?.Pause();
        contentMaintenance?.Pause();
        bool cancelledMaintenance = await Task.Run(() =>
        {
            // A missing coordinator counts as finished; the && short-circuit skips cancelling
            // content if authorization did not stop within 2 s, so the wait is at most 4 s.
            bool completed = authorizationMaintenance?.CancelAndWait(TimeSpan.FromSeconds(2)) != false
                && contentMaintenance?.CancelAndWait(TimeSpan.FromSeconds(2)) != false;
            featureConnection?.Cancel();
            return completed;
        });
        try
        {
            await Task.Run(() =>
            {
                // The known release is only retracted when both coordinators stopped in time.
                _ = cancelledMaintenance ? content?.RetractKnownRelease() : null;
                identity!.RevokeLocal(AccountLifecycle.ExplicitSignOut);
            });
        }
        catch (IOException ex)
        {
            // Only an IOException is caught here: the account area is marked blocked for integrity
            // and the failure is recorded, then the reset below still runs.
            readiness.Blocked(ReadinessArea.Account, ReadinessProblem.Integrity,
                "Die Anmeldung ",
                "wurde lokal unvollständig aufgehoben. OPS bleibt aus Sicherheitsgründen gesperrt; bitte erstelle ein Diagnosepaket.",
                "");
            RecordFailure("account-sign-out-failed", ex);
        }
        accountAuthorized = false;
        adminAllowed = false;
        HideAdministration();
        ShowAccess();
        // Maintenance resumes only after authorization and admin flags are cleared, so it restarts
        // as signed out.
        authorizationMaintenance?.Resume();
        contentMaintenance?.Resume();
        signingOut = false;
    }
}
