using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Desktop;

// File owner: creating and starting the window's services (identity, maintenance, telemetry,
// feature events, synchronization, modules, autostart, multiplayer passwords).
public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Reads the server connection of the data root and opens the device identity, then starts
    /// maintenance, telemetry and the feature-change stream. Without connection.json the window
    /// stays signed out and offline.
    /// </summary>
    private async void InitializeIdentity(object sender, RoutedEventArgs e)
    {
        Loaded -= InitializeIdentity;
        identityInitializing = true;
        string? unavailable = null;
        try
        {
            var connection = Path.Combine(dataRoot, "connection.json");
            if (File.Exists(connection))
            {
                var read = await Task.Run(() => PublicConnectionDefaults.Read(connection));
                configuration = read;
                identity = new DeviceClient(new ProtectedLocalState(Path.Combine(dataRoot, "identity")), read);
            }
            else unavailable = "Die Serververbindung ist noch nicht eingerichtet.";
        }
        catch (Exception ex) when (IsIdentityFailure(ex))
        {
            configuration = null;
            identity = null;
            RecordFailure("identity-initialization-failed", ex);
            unavailable = "Die Serververbindung konnte nicht gelesen werden. Bitte erstelle ein Diagnosepaket.";
        }
        finally { identityInitializing = false; }
        // With the identity (and its stored lease) set up, the last confirmed content display and
        // then a stored recovery block are shown before the first maintenance pass.
        RestoreConfirmedDisplay();
        LoadRecoveryNotice();
        InitializeMaintenance();
        InitializeTelemetry();
        InitializeFeatureAccess();
        ShowAccess();
        // ShowAccess asks for a sign-in; without a connection that is not the cause to show.
        if (unavailable is not null) IdentityStatus = unavailable;
        identityTimer.Tick += IdentityTick;
        identityTimer.Start();
        // The first pass runs at once instead of after the first timer interval.
        authorizationMaintenance?.RequestRun();
        contentMaintenance?.RequestRun();
        IdentityTick(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds the content synchronization and its content client; both need configuration and
    /// identity. The callbacks are the progress handlers of MainWindow.SyncProgressCallbacks.cs.
    /// </summary>
    private void InitializeSynchronization()
    {
        if (configuration is null || identity is null) return;
        synchronization = new(
            Path.Combine(dataRoot, "content-state"),
            Path.Combine(dataRoot, "state", "ops.db"),
            configuration,
            () => CanChangeMods,
            new DeferredContentGuard(CreateContentGuard))
        {
            IncludeAllLiveries = false, SelectTargets = PolicyTargets, AllowsRepair = ModuleAvailable,
            MayRepair = () => !IsFlightRunning()
        };
        content = contentFactory is not null
            ? contentFactory(configuration, Path.Combine(dataRoot, "content-cache"), identity.OnlineBearerAsync)
            : new ContentClient(configuration, Path.Combine(dataRoot, "content-cache"), identity.OnlineBearerAsync);
        content.RefreshAuthorization = identity.RefreshOnlineAuthorizationAsync;
        content.PreparationActivity = PreparationActivityChanged;
        content.Progress = TrackDownload;
        content.NetworkBytesReceived = NetworkBytesReceived;
        content.NetworkTransferActive = NetworkActivityChanged;
        content.DownloadRequired = PackageDownloadStarted;
        synchronization.PreparationRequired = WorkStarted;
        synchronization.InspectionProgress = ContentInspection;
        synchronization.ApplicationProgress = ContentApplication;
        synchronization.PreparationStarted = () => Dispatcher.Invoke(ContentLoading);
        synchronization.PreparationScope = PublishManifestsForCurrentFeature;
        synchronization.RepairStarted = manifests => Dispatcher.Invoke(() => BeginContentRepair(manifests));
        synchronization.RepairFinished = () => Dispatcher.Invoke(EndContentRepair);
        synchronization.RepairProgress = InstallProgress;
        synchronization.StagingProgress = PackagePreparing;
        synchronization.PreparationProgress = PreparationProgress;
    }

    /// <summary>
    /// Reads the module and area switches (preferences\areas.json) and builds their rows. A module
    /// row saves its switch when it changes.
    /// </summary>
    private void InitializeModules()
    {
        try { moduleConfiguration = new ProtectedLocalState(Path.Combine(dataRoot, "preferences")).Read<ModuleConfiguration>("areas.json") ?? new(); }
        catch (Exception ex) when (IsIdentityFailure(ex)) { RecordFailure("module-settings-read-failed", ex); }
        ModuleSettings.Clear(); OfficialAreas.Clear(); BackupAreas.Clear();
        foreach (var feature in Features.Catalog())
        {
            var row = new ModuleSetting { Name = feature.Name, Enabled = moduleConfiguration.Values().TryGetValue(feature.Name, out var on) && on };
            row.PropertyChanged += async (_, e) => { if (e.PropertyName == nameof(ModuleSetting.Enabled) && moduleSettingsReady) await SaveModule(row); };
            ModuleSettings.Add(row);
        }
        foreach (var (category, name) in new[] { ("Livery", "Liveries"), ("Mod", "Mods"), ("Mission", "Missionen") })
            OfficialAreas.Add(new OfficialAreaSetting { Category = category, Name = name,
                ReadEnabled = () => moduleConfiguration.OfficialEnabled(category), ReadCanChange = () => CanChangeOfficialContent });
        foreach (var area in new[] { "System", "Controls", "Gameplay", "Miscellaneous", "Audio", "Special", "VR" })
            BackupAreas.Add(new OfficialAreaSetting { Category = area, Name = area,
                ReadEnabled = () => moduleConfiguration.BackupAreaEnabled(area), ReadCanChange = () => BackupEnabled && !ModuleSettings.Any(m => m.Saving) });
    }

    private async Task SaveModule(ModuleSetting row)
    {
        if (!row.CanChange || moduleConfiguration.Values().GetValueOrDefault(row.Name) == row.Enabled) return;
        row.Saving = true;
        Changed(nameof(CanChangeOfficialContent));
        try
        {
            // The copy is written first; the window switches only after the file is stored.
            var updated = Wire.Decode<ModuleConfiguration>(Wire.Encode(moduleConfiguration))!;
            updated.Set(row.Name, row.Enabled);
            await Task.Run(() => new ProtectedLocalState(Path.Combine(dataRoot, "preferences")).Write("areas.json", updated));
            moduleConfiguration = updated;
            ModuleStatus = "";
        }
        catch (Exception ex) when (IsIdentityFailure(ex))
        {
            RecordFailure("module-settings-write-failed", ex);
            ModuleStatus = "Die Einstellung konnte nicht gespeichert werden. Bitte erneut versuchen.";
            row.Enabled = moduleConfiguration.Values().GetValueOrDefault(row.Name);
        }
        finally { row.Saving = false; }
        RefreshModuleChoices();
        RefreshModuleAccess();
        contentMaintenance?.RequestRun();
    }

    /// <summary>
    /// Switch of an official category or a backup area (CheckBox, DataContext OfficialAreaSetting).
    /// Switching a category off marks its installed packages for the official removal.
    /// </summary>
    private async void ChangeOfficialArea(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not OfficialAreaSetting area || !area.CanChange) return;
        bool enabled = (sender as System.Windows.Controls.Primitives.ToggleButton)?.IsChecked == true;
        if (enabled == area.Enabled) return;
        var setting = ModuleSettings.FirstOrDefault(m => m.Name == (OfficialAreas.Contains(area) ? "Modmanagement" : "Backup & Recovery"));
        if (setting is not null) setting.Saving = true;
        try
        {
            var updated = Wire.Decode<ModuleConfiguration>(Wire.Encode(moduleConfiguration))!;
            if (OfficialAreas.Contains(area))
            {
                updated.SetOfficial(area.Category, enabled);
                if (!enabled) { updated.OfficialRemovalPending = true; officialRemovalRevision++; }
            }
            else updated.SetBackupArea(area.Category, enabled);
            await Task.Run(() => new ProtectedLocalState(Path.Combine(dataRoot, "preferences")).Write("areas.json", updated));
            moduleConfiguration = updated;
            ModuleStatus = "";
        }
        catch (Exception ex) when (IsIdentityFailure(ex))
        {
            RecordFailure("area-settings-write-failed", ex);
            ModuleStatus = "Die Einstellung konnte nicht gespeichert werden. Bitte erneut versuchen.";
        }
        finally { if (setting is not null) setting.Saving = false; }
        RefreshModuleChoices();
        contentMaintenance?.RequestRun();
    }

    public string ModuleStatus { get => moduleStatus; private set { moduleStatus = value; Changed(nameof(ModuleStatus)); } }

    /// <summary>Loaded handler: reads the installed launcher's autostart entry into the option.</summary>
    private async void InitializeAutostart(object sender, RoutedEventArgs e)
    {
        Loaded -= InitializeAutostart;
        try
        {
            // Only an installed start has a launcher to register; the loose exe keeps the option off.
            if (Application.Current is App app)
            {
                try { app.BorrowInstallationBinding(); }
                catch (IOException) { AutostartOption.IsEnabled = false; AutostartStatus = "Autostart steht nur in der installierten Anwendung zur Verfügung."; return; }
            }
            var install = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!.FullName;
            var (settings, enabled) = await SyncAutostartFromRegistrationAsync(install);
            autostart = settings;
            AutostartOption.IsChecked = enabled;
            AutostartOption.IsEnabled = true;
            AutostartStatus = string.Empty;
        }
        catch (Exception ex) when (AutostartFailure(ex))
        {
            RecordFailure("autostart-read-failed", ex);
            AutostartOption.IsEnabled = false;
            AutostartStatus = "Autostart konnte nicht gelesen werden.";
        }
        finally { autostartReady = true; }
    }

    /// <summary>Server passwords are shared only when the member switched sharing on.</summary>
    private bool LocalPasswordSharing => moduleConfiguration.ShareServerPasswords == true;

    /// <summary>The password timer syncs when a sync is due; a pushed change makes it due at once.</summary>
    private void InitializeMultiplayerPasswords()
    {
        passwordRoot = Path.Combine(dataRoot, "multiplayer");
        passwordTimer.Tick += async (_, _) =>
        {
            if (!passwordBusy && DateTimeOffset.UtcNow >= passwordNextSync && BackupAllowed()) await UpdatePasswords();
        };
        passwordTimer.Start();
    }

    /// <summary>
    /// Reads the member's multiplayer password inventory and keeps its valid active entries in
    /// protected local state, bound to the member and the backup profile.
    /// </summary>
    private async Task UpdatePasswords()
    {
        var lease = identity?.CurrentLease(DateTimeOffset.UtcNow);
        var profile = BackupTargetProfile()?.Path;
        if (identity is null || configuration is null || lease is null || profile is null) return;
        passwordBusy = true;
        try
        {
            using var api = new ServerApi(configuration, identity);
            var inventory = await api.Send<PasswordInventory>("GET", "/api/v1/client/passwords", null, closing.Token);
            var active = inventory.Active.Where(p => { try { MultiplayerPasswords.PersonalCredential(p); return true; } catch (InvalidDataException) { return false; } }).ToList();
            passwordBinding = lease.Subject;
            passwordProfile = profile;
            var store = new ProtectedLocalState(passwordRoot);
            // Without consent to share, no entry is kept on this device.
            await Task.Run(() => store.Write("passwords.json", new PasswordInventory { Consent = inventory.Consent, Active = inventory.Consent.Share && LocalPasswordSharing ? active : new(), Points = inventory.Points }));
            passwordNextSync = DateTimeOffset.UtcNow.AddMinutes(15);
        }
        catch (Exception ex) when (IsIdentityFailure(ex))
        {
            RecordFailure("multiplayer-password-sync-failed", ex);
            passwordNextSync = DateTimeOffset.UtcNow.AddMinutes(1);
        }
        finally { passwordBusy = false; }
    }
}
