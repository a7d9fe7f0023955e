using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File owner: window members that the other pieces call and no piece declared (account view,
// administration, official selection, removal status, shell calls).
public partial class MainWindow : Window, INotifyPropertyChanged
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string message);

    [DllImport("shell32.dll")]
    private static extern int Shell_NotifyIconGetRect(ref NotifyIdentifier identifier, out NotifyRect location);

    public string AccountName => accountName;

    /// <summary>Announces every binding that depends on the account, the busy flags or the queue.</summary>
    private void RefreshAccountPresentation()
    {
        foreach (var name in new[] { nameof(AccountName), nameof(AccessLabel), nameof(CanManageContent), nameof(ContentAccessHint),
            nameof(CanChangeMods), nameof(CanEditPackages), nameof(CanEditModPackages), nameof(CanChangeIntegrityCheck), nameof(IntegrityCheckEnabled),
            nameof(CanChangeOfficialContent), nameof(CanEditOfficialPackages), nameof(CanEditOfficialMods), nameof(ContentRecoveryVisibility),
            nameof(QueueRetryVisibility), nameof(QueueDiscardVisibility), nameof(UpdateVisibility), nameof(ModmanagementNavigationEnabled),
            nameof(BackupNavigationEnabled), nameof(AdministrationNavigationEnabled) })
            Changed(name);
    }

    /// <summary>The account shown is the lease's member; without a lease the account is not authorized.</summary>
    private void UpdateAccount(DeviceLease? lease)
    {
        accountName = lease is null || lease.DisplayName == "" ? "Konto" : lease.DisplayName;
        accountAuthorized = lease is not null;
        if (accountAuthorized) readiness.Clear("account");
        RefreshAccountPresentation();
    }

    /// <summary>
    /// A revoked membership revokes official access: the official packages are then removed by the
    /// official removal. Access that returns withdraws that removal and stops its payload deletion.
    /// </summary>
    private void ObserveOfficialAccess()
    {
        bool revoked = identity?.LockReason == "MembershipRevoked";
        if (revoked == moduleConfiguration.OfficialAccessRevoked) return;
        try
        {
            var updated = Wire.Decode<ModuleConfiguration>(Wire.Encode(moduleConfiguration))!;
            updated.OfficialAccessRevoked = revoked;
            updated.OfficialAccessRemovalPending = revoked;
            new ProtectedLocalState(Path.Combine(dataRoot, "preferences")).Write("areas.json", updated);
            moduleConfiguration = updated;
            officialRemovalRevision++;
            if (!revoked) officialPayloadRemovalCancellation?.Cancel();
            contentMaintenance?.RequestRun();
        }
        catch (Exception ex) when (IsIdentityFailure(ex)) { RecordFailure("official-access-state-failed", ex); }
    }

    /// <summary>Inverse of AttachAdministration: the admin view is closed and its section left.</summary>
    private void HideAdministration()
    {
        adminAllowed = false;
        adminEpoch++;
        publisherTransfer = null;
        var view = administration;
        administration = null;
        AdminHost.Content = null;
        view?.Dispose();
        readiness.End("publisher");
        RefreshModuleAccess();
        Changed(nameof(AdministrationVisibility));
    }

    /// <summary>
    /// The official removal reports through the maintenance status and the content readiness: a
    /// waiting removal as a blocker; a running one clears it and, when quiet, shows as the content
    /// work that the removal ends itself.
    /// </summary>
    private void OfficialRemovalStatus(string text)
    {
        MaintenanceStatus = text;
        if (!officialRemovalBusy) readiness.Waiting("content", "Geschwaderinhalte werden entfernt", text);
        else
        {
            readiness.Clear("content");
            if (quietOfficialRemoval) readiness.Begin("content", "Geschwaderinhalte werden entfernt", text);
        }
        RefreshReadiness();
    }

    /// <summary>
    /// Ids of the official packages the module switches allow for this member, with the packages
    /// they depend on in the plan.
    /// </summary>
    private HashSet<string> AllowedOfficialIds(VerifiedContentPlan? plan, ContentManifest[] manifests, string? subject)
    {
        subject ??= identity?.CurrentLease(DateTimeOffset.UtcNow)?.Subject;
        var allowed = new HashSet<string>(manifests.Where(m => moduleConfiguration.AllowsOfficial(m) && ContentPackRules.Available(m, subject))
            .Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
        if (plan is not null)
            foreach (var required in plan.Packages.ForActivation(allowed).Select(p => p.Id).Where(id => manifests.Any(m => m.Id == id)).ToArray())
                allowed.Add(required);
        return allowed;
    }

    /// <summary>
    /// The packages to keep active: allowed liveries and missions that are neither removed nor
    /// disabled, the selected mods, and what they depend on. Paused packages are left out.
    /// </summary>
    private string[] SelectContentPackages(VerifiedContentPlan plan, ContentManifest[] manifests, string[] selected, string[] paused)
    {
        var wanted = manifests.Where(m => moduleConfiguration.AllowsOfficial(m) && !contentPolicy.Removed(m) && !paused.Contains(m.Id)
                && !contentPolicy.DisabledPackages.Contains(m.Id, StringComparer.OrdinalIgnoreCase)
                && (m.Type != "Mod" || selected.Contains(m.Id, StringComparer.OrdinalIgnoreCase)))
            .Select(m => m.Id);
        return plan.Packages.ForActivation(wanted).Select(p => p.Id).Where(id => !paused.Contains(id)).ToArray();
    }

    /// <summary>The last upload sample of the admin view stays visible on every refresh.</summary>
    private void PresentPublisherTransfer()
    {
        if (publisherTransfer is not { } sample) return;
        readiness.Begin("publisher", "Pakete werden hochgeladen", sample.Detail,
            sample.TotalBytes == 0 ? 100 : 100d * sample.CompletedBytes / sample.TotalBytes);
    }

    /// <summary>Installs a removed official package (a mod row's button, see ToggleMod).</summary>
    private async void InstallOfficial(object sender, RoutedEventArgs e)
    {
        if (!CanEditPackages || (sender as FrameworkElement)?.DataContext is not LiveryItem package) return;
        await SetOfficialActivation(package.Id, true);
    }
}
