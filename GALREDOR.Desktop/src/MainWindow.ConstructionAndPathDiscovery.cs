/*
 * Builds the main window and finds the DCS installation folder and its Saved Games profile folder.
 * The constructor initializes the window's parts and defers path discovery to the Loaded event.
 * InitializePaths either reads the targets registered in state/ops.db or calls an injected
 * discovery delegate, then passes the result to ApplyDiscovery. ApplyDiscovery rebuilds the
 * candidate and choice lists, picks the selections and sets the setup text. SearchOnly repeats the
 * search on a worker thread, for one path kind or both. After applying a result it asks
 * SaveDiscoveredPaths to store the selections once no other work is running.
 */
using GALREDOR.Backup;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GALREDOR.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Holds the full candidate list, rebuilt on every result in this order: planned installations,
    /// then profiles, then registered targets.
    /// </summary>
    public ObservableCollection<DcsCandidate> Candidates { get; } = [];
    /// <summary>
    /// Per-kind lists the user picks from. A single-kind search feeds the other kind's current
    /// entries back into its result so that list is rebuilt from them.
    /// </summary>
    public ObservableCollection<DcsCandidate> InstallationChoices { get; } = [];
    public ObservableCollection<DcsCandidate> ProfileChoices { get; } = [];
    public ObservableCollection<string> ActiveInstallationPaths { get; } = [];
    public ObservableCollection<string> ActiveProfilePaths { get; } = [];
    public ObservableCollection<ContentLocationIssue> RecoveryIssues { get; } = [];
    public ObservableCollection<LocalPackageRow> LocalPackages { get; } = [];
    public ObservableCollection<ModuleSetting> ModuleSettings { get; } = [];
    public ObservableCollection<OfficialAreaSetting> OfficialAreas { get; } = [];
    public ObservableCollection<OfficialAreaSetting> BackupAreas { get; } = [];
    public ObservableCollection<LiveryItem> LiveryPacks { get; } = [];
    public ObservableCollection<LiveryItem> MissionPacks { get; } = [];
    public ObservableCollection<ModItem> ModPacks { get; } = [];
    public ObservableCollection<LiveryItem> Liveries { get; } = [];
    public ObservableCollection<ModItem> Mods { get; } = [];
    /// <summary>
    /// Initial texts, shown until startup and discovery replace them.
    /// </summary>
    private string status = "GALREDOR wird vorbereitet.";
    private string setupStatus = "DCS-Installation und Saved Games werden gesucht.";
    private bool setupExpanded = true;
    /// <summary>
    /// Cancelled when the window closes. Automatic path searches link their token to it, and
    /// SearchOnly skips saving once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private Task accessRemovalWorker = Task.CompletedTask;
    private string accountName = "Konto";
    private readonly DateTimeOffset automaticDiagnosticsStarted = DateTimeOffset.UtcNow;
    private Task automaticDiagnosticBuild = Task.CompletedTask;
    private string autostartStatus = string.Empty;
    private string desktopShortcutStatus = string.Empty;
    private bool backupPushPending = true;
    private readonly DispatcherTimer backupTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private string backupBinding = "";
    private Task backupRetentionWork = Task.CompletedTask;
    private readonly Dictionary<DcsSettingsArea, ComboBox> backupAreaChoices = [];
    private readonly Dictionary<DcsSettingsArea, Button> backupAreaRestore = [];
    private readonly HashSet<DcsSettingsArea> backupUserSelection = [];
    private ClientContentPolicy contentPolicy = new();
    private bool policyUsable = true;
    private readonly WorkTimeEstimate preparationEstimate = new(null, "ContentPreparation");
    private readonly Stopwatch contentOperationTime = new();
    private volatile string preparationActivity = "Preparing";
    private string integrityProgressHeading = "";
    private InstalledContent[] verifiedContent = [];
    private readonly DispatcherTimer dcsSessionTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private string dcsSessionState = "Idle";
    private DcsSessionTracking observedDcsSession = new();
    private string diagnosticOwner = "";
    private string diagnosticReporterOwner = "";
    private DiagnosticContext diagnosticContext = new();
    private readonly object diagnosticGate = new();
    private readonly DispatcherTimer diagnosticRetentionTimer = new() { Interval = TimeSpan.FromMinutes(5) };
    private string diagnosticStatus = "";
    /// <summary>
    /// Replaceable launch action; by default it starts the given process start info.
    /// </summary>
    private Action<ProcessStartInfo> openDiagnosticExport = start => Process.Start(start);
    private string diagnosticPackageOwner = "";
    private readonly object diagnosticUploadGate = new();
    private Task durableAdmissionTail = Task.CompletedTask;
    private UserWork[] queuedWork = [];
    private string queueFeedback = "";
    private string durableStatus = "";
    private readonly HashSet<string> liveWork = [];
    private Task featureObserver = Task.CompletedTask;
    /// <summary>
    /// Replaceable sign-in action; by default it opens the URL through the shell, so the system's
    /// default handler opens it.
    /// </summary>
    private Action<string> openSignInBrowser = url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    private readonly DispatcherTimer identityTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private string accessLabel = "Anmeldung ausstehend";
    private string identityStatus = "Die Verbindung zu CYVATO ist noch nicht eingerichtet.";
    private long lifecycleUiTick = Stopwatch.GetTimestamp();
    private readonly DispatcherTimer trayHealthTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private long updateAuthorizationRevision = -1;
    private string maintenanceStatus = "Stand noch nicht geprüft.";
    private string updateStatus = "";
    private string managementStatus = "";
    private string uninstallStatus = "";
    private ModuleConfiguration moduleConfiguration = new();
    private string moduleStatus = "";
    private readonly DispatcherTimer passwordTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private string passwordBinding = "";
    private string passwordProfile = "";
    private string passwordRoot = "";
    /// <summary>
    /// Holds the PropertyChanged handler attached to each livery item.
    /// </summary>
    private readonly Dictionary<LiveryItem, PropertyChangedEventHandler> packSubscriptions = [];
    private SignedDocument[] displayedDocuments = [];
    private ContentManifest[] displayedManifests = [];
    private readonly DispatcherTimer performanceTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private Task performanceSave = Task.CompletedTask;
    private readonly ReadinessStatus readiness = new(null);
    private ReadinessView displayed = new();
    private readonly DispatcherTimer presentationTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private string currentSection = "Modmanagement";
    private string activeWork = "content";
    private Task serverChangesWorker = Task.CompletedTask;
    private string windowStartupStatus = string.Empty;
    private Task supportStorageWork = Task.CompletedTask;
    private readonly Stopwatch supportSampleClock = Stopwatch.StartNew();
    private string supportPublisherState = "Idle";
    private readonly object telemetryGate = new();
    private string syncState = "Idle";
    private string syncError = "";
    private readonly DownloadRateMeter downloadRate = new(null);
    private readonly Stopwatch downloadTime = new();
    private readonly LocalWorkEstimate localPreparationEstimate = new(null);
    private readonly WorkTimeEstimate downloadEstimate = new(null, "Download");
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly Stopwatch updateHealthClock = Stopwatch.StartNew();
    private UpdateHealthWatchdog updateHealthWatchdog = new();
    private string updatePreparationPhase = "";
    private readonly ApplicationOperations applicationOperations = new();
    private readonly Stopwatch handoffClock = Stopwatch.StartNew();
    private readonly Queue<UserRequest> userRequests = new();
    private string userOperationStatus = "";
    /// <summary>
    /// Provides the schedule for automatic searches. After each search, successful or not,
    /// SearchOnly sets nextAutomaticPathSearch to one minute past this clock's elapsed time.
    /// </summary>
    private readonly Stopwatch pathDiscoveryClock = Stopwatch.StartNew();

    /// <summary>
    /// The optional delegates replace default discovery, content client creation and management
    /// confirmation, and the store replaces default window startup storage.
    /// </summary>
    public MainWindow(string dataRoot, Func<DiscoveryResult>? discovery = null, Func<OPSConfiguration, string, Func<CancellationToken, Task<string>>, ContentClient>? contentFactory = null, Func<string, bool>? confirmManagement = null, IWindowStartupStore? windowStartupStore = null)
    {
        LifecycleDiagnostics.Write(LifecycleEvent.MainWindowConstructorEntered);
        // Must run first so the XAML-defined elements exist before the appearance and Initialize
        // calls below use them.
        InitializeComponent();
        GALREDOR.Presentation.WindowAppearance.Attach(this, "GALREDOR");
        this.dataRoot = dataRoot;
        this.discovery = discovery;
        this.contentFactory = contentFactory;
        this.confirmManagement = confirmManagement;
        InitializeModules();
        // Binding to the window itself lets the XAML read the public collections and properties
        // declared here.
        DataContext = this;
        InitializePresentation();
        moduleSettingsReady = true;
        // Falls back to the settings section when the mod management section cannot be opened.
        if (!CanOpenSection("Modmanagement")) SelectSection("Einstellungen");
        InitializeLifecycle();
        // Startup work is deferred to Loaded. WPF calls these handlers in the order they are
        // added, so path discovery starts after diagnostics, autostart and identity setup.
        Loaded += InitializeDiagnostics;
        Loaded += InitializeAutostart;
        Loaded += InitializeIdentity;
        Loaded += InitializePaths;
        Loaded += InitializeDcsSessions;
        // On close, releases content-change tracking if it exists, stops the session timer, and
        // shuts down diagnostics and identity.
        Closed += (_, _) => { contentChanges?.Dispose(); dcsSessionTimer.Stop(); CloseDiagnostics(); CloseIdentity(); };
        InitializeContentPolicy();
        InitializeWindowStartup(windowStartupStore);
        InitializeDeferredExit();
        InitializeGuidePreload();
        InitializeBackup();
        InitializeMultiplayerPasswords();
        LifecycleDiagnostics.Write(LifecycleEvent.MainWindowConstructorReturned);
    }

    /// <summary>
    /// Runs on Loaded. Without an injected delegate, it searches only targets already registered in
    /// state/ops.db. With no database the result is empty, and ApplyDiscovery then shows the "not
    /// all targets found" text.
    /// </summary>
    private async void InitializePaths(object sender, RoutedEventArgs e)
    {
        try
        {
            var targets = ManagedTargets();
            // The file check and search run on a thread-pool thread so disk and database work do
            // not block the UI thread. The await resumes on the dispatcher for ApplyDiscovery.
            var result = discovery is null
                ? await Task.Run(() => File.Exists(Path.Combine(dataRoot, "state", "ops.db"))
                    ? DcsDiscovery.Search(ReadRegisteredTargets(Path.Combine(dataRoot, "state", "ops.db")))
                    : new DiscoveryResult())
                : await Task.Run(discovery);
            ApplyDiscovery(result);
        }
        catch (IOException exception)
        {
            // Each handler clears the setup text and records the failure under its own key; the
            // lists keep their previous contents.
            SetupStatus = string.Empty;
            RecordFailure("path-discovery-io", exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            SetupStatus = string.Empty;
            RecordFailure("path-discovery-access", exception);
        }
        catch (InvalidOperationException exception)
        {
            SetupStatus = string.Empty;
            RecordFailure("path-discovery-operation", exception);
        }
        catch (SqliteException exception)
        {
            SetupStatus = string.Empty;
            RecordFailure("path-discovery-database", exception);
        }
    }

    /// <summary>
    /// Returns an empty list when the state database file is absent. Otherwise it opens the store,
    /// reads its targets and disposes the store before returning.
    /// </summary>
    private IReadOnlyList<DcsCandidate> ManagedTargets()
    {
        var path=Path.Combine(dataRoot,"state","ops.db");
        if(!File.Exists(path))return [];
        using var store=new StateStore(path);return store.GetTargets(true);
    }

    private void ApplyDiscovery(DiscoveryResult result)
    {
        lastDiscovery = result;
        // contentPolicy.Targets narrows the managed targets. The plan combines them with the
        // discovered candidates and the policy's installation and Saved Games paths to propose
        // selections.
        var incompleteTargets = contentPolicy.Targets(ManagedTargets());
        var stored = new DcsSetupPlan(result.Candidates, incompleteTargets, contentPolicy.Installation, contentPolicy.SavedGames);
        Candidates.Clear();
        foreach (var item in stored.Installations.Concat(stored.Profiles))Candidates.Add(item);
        var statePath=Path.Combine(dataRoot,"state","ops.db");
        var known = File.Exists(statePath) ? ReadRegisteredTargets(statePath) : [];
        // Each registered target replaces any candidate with the same path, compared without case,
        // and moves to the end. For example, a discovered C:\DCS and a registered c:\dcs leave
        // only the registered entry.
        foreach (var target in known)
        {
            var existing = Candidates.FirstOrDefault(c => c.Path.Equals(target.Path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) Candidates.Remove(existing);
            Candidates.Add(target);
        }
        InstallationChoices.Clear();foreach (var item in stored.Installations)InstallationChoices.Add(item);
        ProfileChoices.Clear();foreach (var item in stored.Profiles)ProfileChoices.Add(item);
        // A proposed path is selected only when AutomaticPathAllowed accepts it against the
        // registered targets. Otherwise the selection stays null, and the status below asks the
        // user to check the stored mapping.
        SelectedInstallation = stored.Installation is not null && AutomaticPathAllowed(stored.Installation, known) ? stored.Installation : null;
        SelectedProfile = stored.Profile is not null && AutomaticPathAllowed(stored.Profile, known) ? stored.Profile : null; Changed(nameof(SelectedInstallation));Changed(nameof(SelectedProfile));
        // Setup counts as configured only when the plan reports it and both selections passed the
        // check above. Otherwise the setup panel is expanded.
        setupConfigured = stored.AlreadyConfigured && SelectedInstallation is not null && SelectedProfile is not null;
        SetupExpanded = !setupConfigured; PathsStatus();
        RefreshAccountPresentation();
        // The conditions are checked in order: configured clears the text, and a missing kind wins
        // over an unreachable stored mapping. For example, two installations and one selected
        // profile with no proposed installation fall through to the "several possible targets"
        // text.
        SetupStatus = setupConfigured ? string.Empty
            : stored.Installations.Count < 1 || stored.Profiles.Count < 1
            ? "Noch nicht alle Ziele gefunden. OPS sucht automatisch erneut; fehlende Ordner kannst du auch manuell ergänzen."
            : (SelectedInstallation is null && stored.Installation is not null) || (SelectedProfile is null && stored.Profile is not null)
            ? "Eine gespeicherte Zuordnung ist nicht erreichbar. Bitte die vorhandene Zuordnung prüfen."
            : stored.Installation is not null && stored.Profile is not null
            ? "Eindeutige DCS-Zuordnung gefunden. Sie wird automatisch gespeichert."
            : "Mehrere mögliche Ziele gefunden. Starte DCS, damit OPS die benutzte Zuordnung erkennt. Du kannst sie auch manuell auswählen.";
    }

    /// <summary>
    /// Runs a search over both kinds, which is the automatic, cancellable variant.
    /// </summary>
    private Task Search() => SearchOnly(null);

    private async Task SearchOnly(DcsPathKind? only)
    {
        // Allows only one search at a time and none once closing has begun; such calls simply
        // return.
        if (searching || waitingToClose) return;
        searching = true;
        SetupStatus = "DCS-Installation und Saved Games werden gesucht …";
        var applied = false;
        // Only a search over both kinds gets its own token source, linked to closing and stored in
        // automaticPathSearchCancellation where other members can reach it. A single-kind search
        // stops only with the window.
        using var automaticSearch = only is null ? CancellationTokenSource.CreateLinkedTokenSource(closing.Token) : null;
        if (automaticSearch is not null) automaticPathSearchCancellation = automaticSearch;
        using var diagnostic = DiagnosticTrace.Begin(DiagnosticWorkflow.PathSearch, DiagnosticLevel.ActionProgress);
        try
        {
            var search = Task.Run(() =>
            {
                // An injected discovery delegate bypasses both the database and the Windows scan.
                if (discovery is not null) return discovery();
                var cancellation = automaticSearch?.Token ?? closing.Token;
                var statePath = Path.Combine(dataRoot, "state", "ops.db");
                var registered = File.Exists(statePath)
                    ? DcsDiscovery.Search(ReadRegisteredTargets(statePath))
                    : new DiscoveryResult();
                // If a full search finds at least one registered installation and one registered
                // Saved Games path, it returns that result without scanning Windows.
                if (only is null && registered.Candidates.Any(c => c.Kind == DcsPathKind.Installation) && registered.Candidates.Any(c => c.Kind == DcsPathKind.SavedGames)) return registered;
                // Otherwise it scans Windows, limited to the requested kind when one is given.
                // Registered candidates that the scan did not find, matched by kind and path, are
                // appended.
                var scoped = DcsDiscovery.SearchWindows(only, cancellation, true);
                scoped.Candidates.AddRange(registered.Candidates.Where(c => !scoped.Candidates.Any(found => found.Kind == c.Kind && found.Path.Equals(c.Path, StringComparison.OrdinalIgnoreCase))));
                return scoped;
            });
            if (automaticSearch is not null)
            {
                // If cancellation abandons the search and the task later faults, this continuation
                // reads its exception so it is not left unobserved.
                _ = search.ContinueWith(static t => _ = t.Exception, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                // Racing the search against a cancellation signal lets a cancelled automatic
                // search return at once instead of waiting for the scan. The throw that follows
                // lands in the first catch, which ends the search quietly.
                var interrupted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var cancellation = automaticSearch.Token;
                using var registration = cancellation.Register(() => interrupted.TrySetResult(true));
                await Task.WhenAny(search, interrupted.Task);
                cancellation.ThrowIfCancellationRequested();
            }
            // Awaiting the task again rethrows a worker fault into the catch clauses below.
            var result = await search;
            // The result is dropped, without being applied or saved, when the window is closing or
            // a path save has been requested.
            if (waitingToClose || pathsSaveRequested) return;
            var selectedInstallation = SelectedInstallation;
            var selectedProfile = SelectedProfile;
            // For a single-kind search, only new candidates of that kind are kept and the current
            // choices of the other kind are added back. The other kind's selection is restored
            // after ApplyDiscovery, which may have cleared it.
            if(only is not null)
            {
                result.Candidates.RemoveAll(c=>c.Kind!=only.Value);
                result.Candidates.AddRange(only == DcsPathKind.Installation ? ProfileChoices : InstallationChoices);
            }
            ApplyDiscovery(result);
            if(only==DcsPathKind.Installation){SelectedProfile=selectedProfile;Changed(nameof(SelectedProfile));}
            if(only==DcsPathKind.SavedGames){SelectedInstallation=selectedInstallation;Changed(nameof(SelectedInstallation));}
            applied = true;
        }
        catch (OperationCanceledException) when (automaticSearch?.IsCancellationRequested == true){}
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or ArgumentException or SqliteException)
        {
            RecordFailure("path-search-failed", exception);
            SetupStatus = "Die Suche konnte nicht abgeschlossen werden. Du kannst die Ordner manuell auswählen.";
            setupConfigured = false;
            SetupExpanded = true;
            RefreshAccountPresentation();
            PathsStatus();
        }
        finally
        {
            // Clears the shared reference only if it still points to this search's token source.
            if (ReferenceEquals(automaticPathSearchCancellation, automaticSearch)) automaticPathSearchCancellation = null;
            searching=false;
            // Schedules the next automatic search one minute from now, whatever the outcome.
            nextAutomaticPathSearch=pathDiscoveryClock.Elapsed+TimeSpan.FromMinutes(1);
        }
        // Saving happens after the finally block because SaveDiscoveredPaths refuses to run while
        // searching is still true.
        if (applied && !waitingToClose && !closing.IsCancellationRequested)
        {
            automaticPathSavePending = true;
            SaveDiscoveredPaths();
        }
    }

    /// <summary>
    /// Saves only when a save is pending and no identity, background, queued, handoff, mode-switch
    /// or closing work is active, and the policy is usable. If any guard returns early, the pending
    /// flag stays set so a later call can still save.
    /// </summary>
    private void SaveDiscoveredPaths()
    {
        if (!automaticPathSavePending || searching || identityBusy || backgroundWorkBusy || userOperationPending || durableProcessing || durableAdmissions != 0 || modeSwitchBusy || handoffPreparing || applicationHandoff || waitingToClose || closing.IsCancellationRequested || pathsSaveRequested || !policyUsable)return;
        // The flag is cleared before the attempt, so this pending save is used up even if saving
        // throws.
        automaticPathSavePending = false;
        try
        {
            var path = Path.Combine(dataRoot, "state", "ops.db");
            var registered = File.Exists(path) ? ReadRegisteredTargets(path) : [];
            // Only non-null selections that AutomaticPathAllowed accepts against the registered
            // targets are saved. For example, an accepted installation with no selected profile
            // passes a single target.
            var targets = new[] { SelectedInstallation, SelectedProfile }.Where(t => t is not null)
                .Cast<DcsCandidate>().Where(t => AutomaticPathAllowed(t, registered)).ToArray();
            if (targets.Length > 0)
            {
                SavePathMapping(targets, null);
            }
        }
        catch (Exception exception) when (IsIdentityFailure(exception) || exception is InvalidOperationException or SqliteException)
        {
            // Records the failure and replaces the setup text with a retry notice asking the user
            // to check folders and access rights.
            RecordFailure("automatic-path-mapping-failed", exception);
            SetupStatus = "Die automatische Zuordnung wird erneut versucht. Bitte Ordner und Zugriffsrechte prüfen.";
        }
    }
}
