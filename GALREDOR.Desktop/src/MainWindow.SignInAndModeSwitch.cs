/*
 * Handles account sign-in and sign-out and the switch between clean mode (managed mods
 * deactivated) and restored local content. Sign-in starts a device challenge, opens the backend
 * enrollment page in the browser and polls for completion every two seconds until the challenge
 * expires. A request counter and a cancellation source linked to window closing let a newer
 * sign-in, a sign-out or closing the window end an older attempt. Clean mode records which
 * installation packages were active, deactivates them, reconciles and then checks that nothing is
 * still active or pending; restore requests activation of the recorded set again.
 */
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Documents;
using WinForms = System.Windows.Forms;
namespace GALREDOR.Desktop;
public partial class MainWindow : Window, INotifyPropertyChanged
{
async void SignIn(object sender, RoutedEventArgs e)
{
    if (identity == null || configuration == null)
    {
        IdentityStatus = "Für die Anmeldung fehlen noch Backend-Adresse und vertrauenswürdiger Serverschlüssel in der Einrichtung.";
        return;
    }
    // Each click increments the counter. After the awaited BeginUserOperation, the check below
    // lets only the newest click continue, and the previous attempt's source is cancelled here.
    long request = ++signInRequest;
    signInCancellation?.Cancel();
    using IDisposable? operation = await BeginUserOperation("Anmelden");
    if (operation == null || request != signInRequest || identity == null || configuration == null) return;
    // Kept in a local as well as the field, so the finally block can tell whether a newer attempt
    // has since replaced signInCancellation.
    var cancellation = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
    identityBusy = true;
    signInCancellation = cancellation;
    RefreshAccountPresentation();
    using var trace = DiagnosticTrace.Begin(DiagnosticWorkflow.SignIn, DiagnosticLevel.Info);
    try
    {
        // Cancelling this attempt's own source ends quietly. Identity and Win32 failures are
        // recorded and mapped to a status message; any other exception propagates.
        try
        {
            DeviceChallenge challenge = await identity.BeginAsync(signInCancellation.Token);
            // The ID is placed directly into the URL, so it must be exactly 64 characters from
            // 0-9a-f. A 64-character ID containing 'A' is rejected.
            if (challenge.Id.Length != 64 || challenge.Id.Any(c => !"0123456789abcdef".Contains(c))) throw new InvalidDataException("Invalid challenge ID");
            IdentityStatus = "Im Browser mit Discord anmelden und diesen Geräte-Fingerprint vergleichen: " + identity.Fingerprint;
            openSignInBrowser(configuration.BackendOrigin.TrimEnd('/') + "/auth/start?enrollment=" + challenge.Id);
            // ExpiresAt is compared in Unix seconds. Each pass calls CompleteAsync once and then
            // waits two seconds, so a challenge with 60 seconds left gets about 30 polls.
            while (DateTimeOffset.UtcNow.ToUnixTimeSeconds() < challenge.ExpiresAt)
            {
                if (await identity.CompleteAsync(challenge, signInCancellation.Token))
                {
                    ShowAccess();
                    await CheckAdministration();
                    authorizationMaintenance?.RequestRun(null);
                    contentMaintenance?.RequestRun(null);
                    return;
                }
                // Here the device is confirmed but CompleteAsync still returned false, so polling
                // continues with a more specific message.
                if (identity.HasDevice) IdentityStatus = "Gerätefreigabe bestätigt. Die Anmeldefreigabe wird noch geprüft; bitte kurz warten …";
                await Task.Delay(TimeSpan.FromSeconds(2), signInCancellation.Token);
            }
            IdentityStatus = "Die Gerätefreigabe ist abgelaufen. Bitte erneut anmelden.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (IsIdentityFailure(ex) || ex is System.ComponentModel.Win32Exception)
        {
            RecordFailure("sign-in-failed", ex);
            // When ShowClockProblem returns true, the method returns without setting
            // IdentityStatus here.
            if (ShowClockProblem(ex)) return;
            IdentityStatus = ex is LeaseValidationException { Failure: LeaseValidationFailure.NotYetValid }
                ? "Die PC-Uhr liegt hinter der Serverzeit. Bitte Datum und Uhrzeit in Windows automatisch synchronisieren; OPS prüft die bereits bestätigte Gerätefreigabe erneut."
                : identity.HasDevice
                    ? "Die Anmeldefreigabe konnte noch nicht bestätigt werden. OPS prüft sie automatisch erneut; die Browserfreigabe bleibt erhalten."
                    : "Die Anmeldung konnte nicht abgeschlossen werden. Bitte Verbindung prüfen und erneut anmelden.";
        }
    }
    finally
    {
        // Only cleared if no newer sign-in has installed its own source in the meantime.
        if (signInCancellation == cancellation) signInCancellation = null;
        cancellation.Dispose();
        identityBusy = false;
        RefreshAccountPresentation();
    }
}
async void SignOut(object sender, RoutedEventArgs e)
{
    // Ignores repeated clicks while a sign-out is running and any click while the window is
    // waiting to close.
    if (waitingToClose || signingOut) return;
    signingOut = true;
    featureConnection?.Cancel();
    RefreshAccountPresentation();
    HideAdministration();
    synchronizationCancellation?.Cancel();
    signInCancellation?.Cancel();
    while ((identityBusy || userOperationPending || authorizationCheckBusy) && !closing.IsCancellationRequested) await Task.Delay(50);
    // The flag must be reset on this early exit, or every later sign-out would return at the guard
    // above.
    if (identity == null || closing.IsCancellationRequested)
    {
        signingOut = false;
        return;
    }
    identityBusy = true;
    try
    {
        await identity.LogoutAsync(closing.Token);
        // Only in-memory views and plan state are cleared; the status message tells the user that
        // existing content stays.
        readiness.Reset();
        Liveries.Clear();
        Mods.Clear();
        verifiedContent = Array.Empty<InstalledContent>();
        rolloutProgress = null;
        downloadRate.SetActive(false);
        displayedContentPlan = null;
        ShowAccess();
        MaintenanceStatus = "Abgemeldet. Vorhandene Inhalte bleiben erhalten.";
    }
    catch (Exception ex) when (IsIdentityFailure(ex))
    {
        RecordFailure("sign-out-failed", ex);
        // A failed logout leaves the access label at blocked rather than signed in.
        AccessLabel = "Zugriff gesperrt";
        IdentityStatus = "Abmeldung konnte nicht vollständig gespeichert werden. Bitte erneut versuchen.";
    }
    finally
    {
        identityBusy = false;
        signingOut = false;
        RefreshAccountPresentation();
    }
}
/// <summary>
/// true restores the recorded packages; false enters or completes clean mode.
/// </summary>
async Task SwitchMode(bool restore)
{
    if (!CanManageContent) return;
    // When CompleteEmptyIntegrityChange returns true, it has handled the change and nothing else
    // runs.
    if (await CompleteEmptyIntegrityChange(restore)) return;
    if (IsFlightRunning()) { Status = "Moduswechsel wartet auf das Beenden von DCS."; return; }
    if (contentPolicy.PauseInstallation || contentPolicy.PauseSavedGames) { Status = "Bitte die Synchronisation vor dem Moduswechsel fortsetzen."; return; }
    modeSwitchBusy = true;
    try
    {
    var manager = LocalContent();
    if (restore)
    {
        // Requests activation only for installation packages recorded when clean mode began. The
        // list is then emptied so a later clean switch records afresh.
        foreach (var item in manager.List().Where(p => IsInstallationPackage(p) && contentPolicy.RestoreLocal.Contains(p.Id))) manager.Request(item.Id, true, false);
        contentPolicy.CleanMode = false;
        contentPolicy.RestoreLocal.Clear();
        SavePolicy();
        durableHandled = true;
        await ApplyPolicyChange();
        await ResumeLocalContent();
    }
    else if (SavePathsIfChanged())
    {
        // If CleanMode is already set, a previous attempt has recorded RestoreLocal, so this pass
        // skips straight to deactivation.
        if (!contentPolicy.CleanMode)
        {
            if (!await LoadActionPlan()) return;
            var plan = displayedContentPlan;
            ContentManifest[] manifests = plan.Packages.ActivationOrder.Select(p => plan.Packages.ReadManifest(p.Id)).ToArray();
            var disabledIds = ManagedModIds(manifests);
            // keep is the default selection minus managed mods, plus every non-mod package.
            IEnumerable<string> keep = DefaultSelection(manifests).Except(disabledIds)
                .Concat(manifests.Where(m => ContentPackRules.Kind(m) != "Mod").Select(m => m.Id));
            // Blocks if any non-mod package to be activated depends on an ID outside keep. For
            // example, a livery depending on a managed mod X is blocked because X was removed from
            // keep.
            if (plan.Packages.ForActivation(keep).Any(p => ContentPackRules.Kind(plan.Packages.ReadManifest(p.Id)) != "Mod" && p.Dependencies.Any(id => !keep.Contains(id))))
            { Status = "Ein aktives Livery- oder Missionspaket benötigt diese Mods. Bitte zuerst das abhängige Paket deaktivieren."; durableHandled = true; return; }

            // Recorded before CleanMode is saved, so restore knows which packages were Active or
            // about to activate.
            contentPolicy.RestoreLocal = manager.List()
                .Where(p => IsInstallationPackage(p) && (p.Phase == "Active" || p.Phase == "Activate"))
                .Select(p => p.Id).ToList();
            contentPolicy.CleanMode = true;
            SavePolicy();
        }
        foreach (var item in manager.List().Where(p => IsInstallationPackage(p) && contentPolicy.RestoreLocal.Contains(p.Id))) manager.Request(item.Id, false, false);
        await Task.Run(() => manager.Reconcile(), closing.Token);
        await ApplyPolicyChange();
        HashSet<string> modIds = ManagedModIds(displayedManifests).ToHashSet();
        // Success requires an empty sync queue, no installed binding for a managed mod, and every
        // installation package Inactive or in Error; otherwise an IOException is thrown.
        if (synchronization == null || synchronization.InspectQueue().Pending != null || synchronization.InspectInstalled(CancellationToken.None)?.Packages.Any(binding => modIds.Contains(binding.PackageId)) == true || manager.List().Any(p => IsInstallationPackage(p) && p.Phase is not "Inactive" and not "Error")) throw new IOException("Die Rücknahme der Mods ist noch nicht abgeschlossen.");
        closing.Token.ThrowIfCancellationRequested();
        durableHandled = true;
        Status = "Mods sind deaktiviert. Liveries und Missionen bleiben verfügbar.";
    }
    }
    catch (Exception ex) when (IsIdentityFailure(ex) || ex is System.ComponentModel.Win32Exception)
    {
        RecordFailure("clean-start-failed", ex);
        Status = "Mods noch nicht vollständig deaktiviert. Die Wiederherstellung bleibt verfügbar.";
    }
    finally
    {
        modeSwitchBusy = false;
        // Runs on success, early return and failure alike, so the package list and account view
        // always reflect the final state.
        RefreshLocalPackages();
        RefreshAccountPresentation();
    }
}
async void ToggleOfficialLivery(object sender, RoutedEventArgs e)
{
    // Acts only when packages are editable and the clicked element's DataContext is a LiveryItem.
    if (!CanEditPackages || (sender as FrameworkElement)?.DataContext is not LiveryItem item) return;
    // Asks for activation when the item is removed, or when it is a ModItem that is not selected;
    // otherwise it asks for deactivation.
    await SetOfficialActivation(item.Id, item.Removed || (item is ModItem mod && !mod.Selected));
}
/// <summary>
/// Field order sets the memory layout, since C# structs are laid out sequentially by default.
/// </summary>
private struct NotifyIdentifier
{
    public uint Size;
    public nint Window;
    public uint Id;
    public Guid Guid;
}
private struct NotifyRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
}
/// <summary>
/// Issues starts as an empty list, so a new notice has no null collection.
/// </summary>
public sealed class ContentRecoveryNotice
{
    public bool Blocked { get; set; }
    public List<ContentLocationIssue> Issues { get; set; } = new();
}
/// <summary>
/// Every string property defaults to an empty string rather than null.
/// </summary>
public sealed class LocalPackageRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string State { get; set; } = "";
    public bool Active { get; set; }
    public bool Pending { get; set; }
    public string Action { get; set; } = "";
}
