/*
 * Builds the Publisher tab of a WPF admin control and handles the per-package actions and import
 * requests that feed the shared draft. Three package lists feed SelectedBatch, one each for
 * liveries, mods and missions. Card buttons, menu entries and the apply button go through
 * RunPublisherAction, which refreshes the repository and asks a BatchWorkflow built for that call
 * to approve, remove, correct or reassign packages; RenderBatch then redraws. Imports and
 * reassignment share the importSelectionPending flag and an importCancellation source linked to
 * closing, wait on the busy/runningOperation pair before calling Run, and clear both in finally.
 * Batch() throws UnauthorizedAccessException until identity, api and config are all set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;
public sealed partial class AdminView : UserControl, IDisposable
{
    /// <summary>
    /// One list per content category: ContentSections places batchPackages under Saved
    /// Games/Livery, modPackages under DCS Installation/Mod and missionPackages under
    /// Missions/Mission.
    /// </summary>
    private readonly ListBox batchPackages = PackageList(0), modPackages = PackageList(2), missionPackages = PackageList(1);
    /// <summary>
    /// The list that SelectPackage last found the chosen row in; SelectedBatch checks it before the
    /// three fixed lists.
    /// </summary>
    private ListBox? focusedBatchList;
    private string? importKind;
    private readonly TextBlock batchSummary = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 0) };
    private TabItem? batchTab;
    private readonly Button distributeButton = new()
    {
        Content = "Änderungen übernehmen",
        Margin = new(0,0,0,8), VerticalAlignment = VerticalAlignment.Bottom,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    private readonly TextBlock batchTasks = new()
    {
        Foreground = Brushes.White, FontWeight = FontWeights.SemiBold,
        LineHeight = 28, TextAlignment = TextAlignment.Right,
        Margin = new(0, 0, 0, 8)
    };
    private readonly TextBlock batchActionFeedback = new()
    {
        MinHeight = 30, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
        Background = new SolidColorBrush(Color.FromRgb(43, 138, 150)), Padding = new(8),
        Margin = new(0, 0, 0, 6)
    };
    private bool batchActionPending, batchDraftValid, batchActionCancelled;
    private Button? resetBatchButton;
    /// <summary>
    /// True from the start of RequestImport or RequestSourceReassignment until their finally block;
    /// while it, batchActionPending or batchResetPending is set, both refuse to start another job.
    /// </summary>
    private bool importSelectionPending;
    private readonly Dictionary<string, TextBlock> importFeedback = [];
    private DateTimeOffset nextBatchAttempt = DateTimeOffset.MinValue;
    private int batchFailures;
    private CancellationTokenSource? batchCancellation;
    private BatchJob? displayedBatchJob;
    /// <summary>
    /// Shared by every BatchWorkflow that Batch() creates, so draft state persists here rather than
    /// in the short-lived workflow objects.
    /// </summary>
    private readonly PrivateState store;
    private OPSConfiguration? config;
    private DeviceClient? identity;
    private ServerApi? api;
    /// <summary>
    /// Cancelled when the view shuts down; each importCancellation is linked to it, so closing also
    /// cancels a running import or reassignment.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    private readonly DispatcherTimer timer;
    private readonly DispatcherTimer rolloutTimer;
    private readonly TextBlock status = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
    private readonly Button publisherRetry;
    private readonly TextBlock storageIndicator = new()
    {
        Visibility = Visibility.Collapsed, Foreground = Brushes.White,
        TextWrapping = TextWrapping.Wrap, Margin = new(0, 5, 0, 0)
    };
    private readonly TabControl tabs = new();
    private TabItem? legacyImportTab;
    private readonly DataGrid members = new(), releases = new();
    private readonly TextBox source = new(), packageId = new(), name = new(), version = new(), target = new(), changelog = new();
    private readonly ComboBox type = new(), category = new();
    private readonly ProgressBar progress = new() { Height = 16 };
    private readonly Func<HttpMessageHandler>? testHandler;
    private readonly DataGrid catalogGrid = new();
    /// <summary>
    /// busy pairs with runningOperation: import and reassignment loop on runningOperation.Task
    /// while busy is true before calling Run.
    /// </summary>
    private bool sharedIdentity, busy;
    private RepositoryView? repository;
    private PendingUpload? pending;
    private Task? initialLoad;
    private bool initialized;
    private TaskCompletionSource<bool>? runningOperation;
    private readonly WrapPanel connectionActions = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new(2,0,2,0)
    };
    private string? displayedPublisherKey;
    private readonly DataGrid diagnosticGrid = new();
    private readonly ObservableCollection<DiagnosticRow> diagnosticRows = [];
    private DiagnosticRow? expandedDiagnosticRow, detailClickRow;
    private Point detailClickStart;
    private bool renderingDiagnostics;
    private readonly TextBox diagnosticFilter = new();
    private List<PilotDiagnostic> diagnosticReports = [];
    private readonly ComboBox diagnosticPilots = new();
    private TabItem? diagnosticTab;
    private bool choosingDiagnosticPilot;
    private int diagnosticEpoch;
    private DateTimeOffset nextDistributionAttempt = DateTimeOffset.MinValue;
    private int distributionFailures;
    private readonly Dictionary<string, FeatureAssignment> featureCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<FeatureAssignment>> featureReads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> featureReadVersions = new(StringComparer.Ordinal);
    private FeatureDefinition[]? featureCatalogCache;
    private Task<FeatureDefinition[]>? featureCatalogRead;
    private bool featurePreloadStarted;
    private Task? featurePreload;
    /// <summary>
    /// A SemaphoreSlim with one slot and a maximum of one, so at most one feature read holds it at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim featureReadSlots = new(1, 1);
    private readonly Dictionary<string, MemberRow> featureRows = new(StringComparer.Ordinal);
    private FeatureDefinition[]? featureDefinitions = [];
    private Task? featureMatrixLoad;
    private long featureRowsVersion;
    /// <summary>
    /// Exists only while an import or reassignment runs; it is disposed and set back to null in
    /// their finally blocks.
    /// </summary>
    private CancellationTokenSource? importCancellation;
    private bool batchResetPending;
    private readonly List<Publication> historyRows = [];
    private readonly Button historyMore;
    private string? historyHead;
    private long historyRevision;
    private int? historyNextOffset;
    /// <summary>
    /// Set by the constructor to dataRoot plus "staging"; Batch() passes its parent directory, for
    /// example "C:\data\staging" gives "C:\data".
    /// </summary>
    private string? importStorageRoot;
    private PreparedContent? preparedLivery;
    private string? simpleUploadId;
    private readonly TextBlock importSummary = Label("");
    private readonly DataGrid importFiles = new();
    private readonly TextBox importPackageName = new();
    private readonly Dictionary<TabItem, SectionLoad> sectionLoads = [];
    private TimeSpan adminReadBudget = TimeSpan.FromSeconds(10);
    private TimeSpan rolloutReadBudget = TimeSpan.FromSeconds(6);
    private long loadingEpoch;
    private Task? storageLoad;
    private DateTimeOffset nextStorageLoad = DateTimeOffset.MinValue;
    private string membersFingerprint = "";
    private DateTimeOffset nextRolloutAssignments = DateTimeOffset.MinValue;
    private bool membersPreloadStarted;
    private Task? membersPreload;
    private bool diagnosticPreloadStarted;
    private Task? diagnosticPreload;
    private DateTimeOffset nextAdminAttempt = DateTimeOffset.MinValue;
    private bool publisherWaiting;
    private readonly Dictionary<string,string> memberNames = [];
    private Dictionary<string, RolloutPilot>? memberRemovalRows = new(StringComparer.Ordinal);
    private readonly MenuItem removeMember = new() { Header = "Entfernen" };
    private bool removingMember;
    private ContentRights? manualRights;
    private string? manualRightsEvidence;
    private RepositoryView? rolloutContentRepository;
    private DateTimeOffset nextRolloutContentRepository = DateTimeOffset.MinValue;
    private readonly Dictionary<string, string> rolloutContentStates = new(StringComparer.Ordinal);
    private readonly StackPanel rolloutRows = new();
    private readonly Dictionary<string,PilotRolloutRow> pilotRows = new(StringComparer.Ordinal);
    private RolloutPage? rolloutPage;
    private AppAssignmentPage? appAssignments;
    private const string RolloutId = "current";
    private Task<RolloutPage?>? currentRosterRead;
    private List<DeviceStatusView>? reportedDevices = [];
    private DateTimeOffset nextReportedDevices = DateTimeOffset.MinValue;
    private readonly Dictionary<string, SetupCache> rolloutSetup = new(StringComparer.Ordinal);
    private ClientChanges? pendingServerChanges = ClientChanges.None;
    private Task? serverChangeRead = Task.CompletedTask;
    public event Action<string, double?>? PublicationProgress;
    public event Action<PublicationTransferProgress>? PublicationTransfer;
    public event Action<SignedDocument[]>? ContentCommitted;

    /// <summary>
    /// First non-null selection wins: the focused list, then liveries, mods and missions in that
    /// order; null when nothing is selected anywhere.
    /// </summary>
    private BatchRow? SelectedBatch => (focusedBatchList?.SelectedItem as BatchRow) ?? (batchPackages.SelectedItem as BatchRow) ?? (modPackages.SelectedItem as BatchRow) ?? (missionPackages.SelectedItem as BatchRow);
    /// <summary>
    /// A new workflow on each call. It needs a lease from identity for the current UTC time plus
    /// api and config, and throws UnauthorizedAccessException if any is missing. The `!` relies on
    /// importStorageRoot being a full path with a parent.
    /// </summary>
    private BatchWorkflow Batch()
    {
        var lease = identity?.CurrentLease(DateTimeOffset.UtcNow, true) ?? throw new UnauthorizedAccessException();
        if (api == null || config == null) throw new UnauthorizedAccessException();
        return new BatchWorkflow(store, Path.GetDirectoryName(importStorageRoot)!, api, config.BackendOrigin, lease.Subject, config.TrustedKeys);
    }
    /// <summary>
    /// Root holds the summary at the top and the three package sections. The action panel (task
    /// text, feedback, apply and reset buttons) is docked into root first, then moved into an outer
    /// page so that it sits outside whatever PageScrolling.Create wraps around root.
    /// </summary>
    private TabItem BuildBatchTab()
    {
        var root = new DockPanel
        {
            Margin = new Thickness(7, 16, 7, 0)
        };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(batchSummary);
        top.Children.Add(storageIndicator);
        var out_ = new StackPanel
        {
            Margin = new Thickness(7, 10, 7, 0)
        };
        DockPanel.SetDock(out_, Dock.Bottom);
        root.Children.Add(out_);
        // Binds the foreground to the theme resource "JgText", overriding the white set in the
        // field initializer and following later theme changes.
        batchTasks.SetResourceReference(TextBlock.ForegroundProperty, "JgText");
        out_.Children.Add(batchTasks);
        out_.Children.Add(batchActionFeedback);
        var sizeGroup = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Both button columns share the "DraftAction" size group, so both get the width of the
        // wider button, with a fixed 6-pixel gap column between them.
        Grid.SetIsSharedSizeScope(sizeGroup, true);
        sizeGroup.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = GridLength.Auto,
                SharedSizeGroup = "DraftAction"
            });
        sizeGroup.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = new GridLength(6)
            });
        sizeGroup.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = GridLength.Auto,
                SharedSizeGroup = "DraftAction"
            });
        out_.Children.Add(sizeGroup);
        // FindResource throws if "JgDraftApplyButton" cannot be resolved, so the theme must
        // already be available when the tab is built.
        distributeButton.Style = (Style)FindResource(
            "JgDraftApplyButton");
        // The apply button re-syncs the changes and the draft through PrimaryBatchAction, inside
        // the shared publisher action wrapper and its status text.
        distributeButton.Click += async (_, _) =>
            await RunPublisherAction("Änderungen und Entwurf werden neu abgeglichen …",
                () => PrimaryBatchAction());
        sizeGroup.Children.Add(distributeButton);
        resetBatchButton = Button("Entwurf verwerfen", async (_, _) =>
        {
            await RequestBatchReset();
        });
        sizeGroup.Children.Add(resetBatchButton);
        // The apply button stays in column 0 by default; the reset button goes to column 2, past
        // the gap.
        Grid.SetColumn(resetBatchButton, 2);
        // Gives both buttons the same margin, stretch and a 164-pixel minimum width; this replaces
        // the bottom alignment set in distributeButton's initializer.
        foreach (var button in new[]{distributeButton,resetBatchButton})
        {
            button.Margin=new(0, 0, 0, 8);
            button.VerticalAlignment=VerticalAlignment.Stretch;
            button.HorizontalAlignment=HorizontalAlignment.Stretch;
            button.MinWidth=164;
        }
        // Called here once both buttons exist, and again each time importSelectionPending changes.
        UpdateBatchRemoval();
        var sections = ContentSections([("Saved Games","Livery",batchPackages),
            ("DCS Installation","Mod",modPackages),
            ("Missions","Mission",missionPackages)]);
        root.Children.Add(sections);
        // Removes the action panel from root so it can be docked at the bottom of the outer page
        // instead.
        root.Children.Remove(out_);
        var page = new DockPanel();
        DockPanel.SetDock(out_, Dock.Bottom);
        page.Children.Add(out_);
        var pageScroll = PageScrolling.Create(root);
        page.Children.Add(pageScroll);
        batchTab=new TabItem{Header="Publisher",Content=page };
        return batchTab;
    }
    /// <summary>
    /// Creates the private store and staging path, then the buttons and timers, then the layout.
    /// The timers get their intervals and handlers here but are not started.
    /// </summary>
    public AdminView(string dataRoot, Func<HttpMessageHandler>? testHandler = null)
    {
        store = new PrivateState(dataRoot);
        // Import staging sits inside the data root, so its parent holds the draft files and the
        // distribution lock.
        importStorageRoot = Path.Combine(Path.GetFullPath(dataRoot), "staging");
        // Retry reloads only when an identity is present and no operation is busy; otherwise the
        // click does nothing.
        publisherRetry = Button("Erneut laden", async (_, _) => { if (identity != null && !busy) await PreloadAsync(); });
        historyMore = Button("Weitere laden", async (_, _) => await RunSelectedRead(LoadMoreHistory));
        timer = new DispatcherTimer{Interval=TimeSpan.FromSeconds(15)};
        // The rollout timer ticks every 2 seconds, against 15 seconds for the maintenance timer.
        rolloutTimer = new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
        this.testHandler=testHandler;
        // The timer fires every 15 seconds; MaintainAdministration handles its own errors.
        timer.Tick+=OnMaintenanceTick;
        rolloutTimer.Tick+=OnRolloutTick;
        new RolloutBinding(this);
        BuildLayout();
    }
    /// <summary>
    /// Cards share one routed handler. The clicked button's Tag picks the action: "PackageAdvanced"
    /// opens the menu at once, "PackageRollout" approves the package and continues the batch, and
    /// "PackageRemove" marks it for removal. Any other tag still runs the refresh and checks but
    /// changes nothing.
    /// </summary>
    private async void PackageCardAction(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not Button source || source.DataContext is not BatchRow row)
            return;
        // Marked handled before the CanAct check, so the click stops bubbling even when the card
        // is inactive.
        e.Handled=true;
        if (!row.CanAct) return;
        if (Equals(source.Tag,"PackageAdvanced")) { OpenPackageMenu(source,row); return; }
        // Cleared before the first await, so a second click on the same card returns at the CanAct
        // check.
        row.CanAct=false;
        // The lambda works from this id rather than from the row object.
        var identifier = row.Id;
        await RunPublisherAction(Equals(source.Tag,"PackageRollout")?"Paket wird ausgerollt …":"Paket wird entfernt …", async () =>
        {
            await Refresh();
            if (repository == null || !tabs.IsEnabled) throw new UnauthorizedAccessException();
            var workflow = Batch();
            // Refuses to change the draft while the bound draft already counts as approved, which
            // the message reports as a publication in progress.
            if (BatchWorkflow.Approved(workflow.ReadBound()))
                throw new ImportProblem("Eine Veröffentlichung läuft bereits.");
            if (Equals(source.Tag,"PackageRollout"))
            {
                // Rebasing happens only when a draft is bound; with no bound draft the package is
                // approved against the fresh repository directly.
                if (workflow.ReadBound() != null) workflow.RebaseUnchangedCatalog(repository);
                workflow.ApprovePackage(repository, identifier);
                RenderBatch();
                // Resetting the next-attempt time to MinValue means any time check against it
                // passes at once, so ContinueBatch is not held back by an earlier wait.
                nextBatchAttempt=DateTimeOffset.MinValue;
                await ContinueBatch();
            }
            else if (Equals(source.Tag,"PackageRemove"))
            {
                if (workflow.ReadBound() != null) workflow.RebaseUnchangedCatalog(repository);
                workflow.Remove(repository, identifier);
                RenderBatch();
                status.Text="Paket zur Entfernung vorgemerkt.";
            }
        });
    }
    /// <summary>
    /// Clears every list's selection and then selects the row with the same Id wherever it appears.
    /// If the Id appears in more than one list, the last list searched (missions) becomes
    /// focusedBatchList.
    /// </summary>
    private void SelectPackage(BatchRow row)
    {
        foreach (var list in new[]{batchPackages,modPackages,missionPackages})
        {
            list.SelectedItems.Clear();
            var match=list.Items.OfType<BatchRow>().FirstOrDefault(item => item.Id==row.Id);
            if (match != null) { list.SelectedItem=match; focusedBatchList=list; }
        }
    }
    /// <summary>
    /// A new context menu is built for each click and opened on the card's button, with entries for
    /// editing rights, reassigning the source and checking livery targets.
    /// </summary>
    private void OpenPackageMenu(Button button, BatchRow row)
    {
        SelectPackage(row);
        var menu = new ContextMenu { PlacementTarget = button };
        var edit = new MenuItem { Header = "Paket bearbeiten …" };
        edit.Click += async (_, _) => await RunPublisherAction(
            "Paketangaben werden geöffnet …", EditBatchRights);
        menu.Items.Add(edit);
        var source = new MenuItem { Header = "Neue Position zuordnen …" };
        source.Click += async (_, _) => await RequestSourceReassignment();
        menu.Items.Add(source);
        var targets = new MenuItem { Header = "Livery-Ziele prüfen …" };
        targets.Click += async (_, _) =>
        {
            await RunPublisherAction("Livery-Ziele werden geprüft …", async () =>
            {
                await Refresh();
                if (repository == null) throw new UnauthorizedAccessException();
                // Returns how many livery targets were corrected; 0 yields the "no outdated
                // targets" message, 3 yields "3 Livery-Ziele im Entwurf korrigiert."
                var count = Batch().CorrectLiveryTargets(repository);
                RenderBatch();
                status.Text = count == 0
                    ? "Keine veralteten Livery-Ziele gefunden."
                    : $"{count} Livery-Ziele im Entwurf korrigiert.";
            });
        };
        menu.Items.Add(targets);
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }
    private Task ChooseSources(string[] paths) => PrepareSources(paths);
    /// <summary>
    /// Needs a selected package and no pending job; both early exits happen before any flag is set.
    /// A modal dialog lets the user choose the new kind and a folder. The folder is prepared in the
    /// background, the user confirms, and the workflow reassigns the source in the draft only.
    /// Publishing still needs the apply button.
    /// </summary>
    private async Task RequestSourceReassignment()
    {
        var row = SelectedBatch;
        if (row == null)
        {
            ReportPublisher("Bitte das verschobene Paket auswählen.");
            return;
        }
        if (importSelectionPending || batchActionPending || batchResetPending)
        {
            ReportPublisher("Bitte den laufenden Auftrag zuerst abschließen.");
            return;
        }
        var dialog=new Window{Title="Neue Position zuordnen · "+row.Paket,
            Owner=Window.GetWindow(this),Width=560,Height=290,
            WindowStartupLocation=WindowStartupLocation.CenterOwner};
        // The dialog is a separate window, so the theme dictionary is merged into it for the Jg
        // resource references below to resolve.
        dialog.Resources.MergedDictionaries.Add(
            new ResourceDictionary
            {
                Source=new Uri(
                    "/GALREDOR.Admin;component/Theme.xaml",UriKind.Relative)
            });
        dialog.SetResourceReference(
            BackgroundProperty,"JgBackground");
        dialog.SetResourceReference(
            ForegroundProperty,"JgText");
        dialog.SetResourceReference(
            FontFamilyProperty,"JgFontFamily");
        WindowAppearance.Attach(dialog,"GALREDOR.Admin");
        var layout=new StackPanel{Margin=new(20)};
        dialog.Content=layout;
        layout.Children.Add(new TextBlock{Text="Die neue Kategorie bestimmt das Installationsziel. Die Änderung wird zunächst als Entwurf gespeichert.",
            TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,12)});
        var kindPicker=new ComboBox{ItemsSource=new[]{"Saved Games","DCS Installation","Missions · Saved Games"},
            SelectedIndex=row.Art=="Mod"?1:row.Art=="Mission"?2:0
        };
        layout.Children.Add(kindPicker);
        string? path = null;
        layout.Children.Add(Button("Ordnerstruktur auswählen …",(_,_)=>
        {
            using var picker=new System.Windows.Forms.FolderBrowserDialog{Description="Neue Paketposition auswählen",ShowNewFolderButton=false};
            // Cancelling the folder picker leaves the dialog open; choosing a folder stores it and
            // setting DialogResult closes the dialog.
            if(picker.ShowDialog() != System.Windows.Forms.DialogResult.OK)return;path=picker.SelectedPath;dialog.DialogResult=true;
        }));
        // Closing the dialog without choosing a folder counts as a cancel and leaves the draft
        // unchanged.
        if (dialog.ShowDialog() != true || path == null)
        {
            ReportPublisher("Wiederzuordnung abgebrochen. Der Entwurf bleibt erhalten.");
            return;
        }
        var selectedIndex = kindPicker.SelectedIndex;
        // Maps the index back to a kind, for example "Missions · Saved Games" (index 2) gives
        // "Mission" and index 0 gives "Livery".
        var art = selectedIndex == 1 ? "Mod" : selectedIndex == 2 ? "Mission" : "Livery";
        importSelectionPending=true;
        UpdateBatchRemoval();
        // Cancelled either directly or when closing is cancelled.
        importCancellation=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        try
        {
            while(busy && runningOperation!=null)await runningOperation.Task;
            await Run(async () =>
            {
                ReportPublisher("Neue Position wird geprüft …");
                var token=importCancellation.Token;
                await Refresh();
                if(repository==null||config==null)throw new UnauthorizedAccessException();
                // Captured so the background preparation and ReassignSource both use the same
                // repository, even if the field is replaced later.
                var snapshot=repository;
                // Missions go through the mission importer and other kinds through the folder
                // importer with the chosen kind. The work runs on the thread pool with the import
                // token, and ToArray forces the enumeration there rather than on the UI thread.
                var prepared=await Task.Run(()=>(art=="Mission"?(IEnumerable<ImportedContentPackage>)PublisherContentImport.Missions(path,importStorageRoot,snapshot,config.TrustedKeys,token):PublisherContentImport.Folder(path,art,snapshot,config.TrustedKeys,token,null,importStorageRoot)).Select(package=>new PreparedContent{Source=package.Source,Manifest=package.Manifest,BaseRevision=package.BaseRevision}).ToArray(),token);
                // Label only: Mod shows as DCS-Installation, while Livery and Mission both show as
                // Saved Games.
                var category=art=="Mod"?"DCS-Installation":"Saved Games";
                if(MessageBox.Show(Window.GetWindow(this),$"„{row.Paket}“ neu zuordnen?\n\nBisher: {row.Art} · {row.Ziel}\nNeu: {art} · {category}\nQuelle: {path}\n\nErst „Änderungen übernehmen“ veröffentlicht die Änderung.","Zuordnung prüfen",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)
                {
                    status.Text="Wiederzuordnung abgebrochen. Der Entwurf bleibt erhalten.";
                    return;
                }
                // Checked after the confirmation box, since the view may have started closing
                // while it was open.
                token.ThrowIfCancellationRequested();
                Batch().ReassignSource(snapshot,row.Id,prepared,art);
                RenderBatch();
                status.Text=$"Neue Position zugeordnet: {art} · {category}. Das Paket wurde in die passende Admin-Kategorie verschoben. Erst Änderungen übernehmen veröffentlicht die Änderung.";
            });
        }
        finally
        {
            importCancellation.Dispose();
            importCancellation=null;
            importSelectionPending=false;
            UpdateBatchRemoval();
            if(!closing.IsCancellationRequested)
                ReportPublisher(status.Text);
        }
    }
    /// <summary>
    /// select shows the file picker and returns null when the user cancels. The method waits for
    /// any running operation, then runs PrepareImport for the given kind, and reports each stage to
    /// that kind's feedback block.
    /// </summary>
    private async Task RequestImport(string kind, Func<string[]?> select)
    {
        if (closing.IsCancellationRequested)
            return;
        if (importSelectionPending || batchActionPending || batchResetPending)
        {
            ReportImport(kind,"Der vorherige Auftrag läuft noch. Bitte dessen Abschluss abwarten.");
            return;
        }
        importSelectionPending=true;
        UpdateBatchRemoval();
        importCancellation=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
        // Hides every kind's previous import feedback, so only the current request's messages
        // show.
        foreach (var item in importFeedback.Values)
        {
            item.Text="";
            item.Visibility=Visibility.Collapsed;
        }
        try
        {
            // Reports that arrive while the picker is open are already
            // queued and would otherwise replace this local notice.
            ReportImport(kind,"Dateiauswahl wird geöffnet …");
            // Lets queued dispatcher work at higher priority, including rendering the new notice,
            // run before select() blocks on the picker.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // The view may have closed during the yield; in that case the picker is not opened.
            if (importCancellation.IsCancellationRequested)
                return;
            var paths = select();
            if (paths == null)
            {
                ReportImport(kind,"Auswahl abgebrochen. Der vorhandene Entwurf bleibt erhalten.");
                return;
            }
            ReportImport(kind,busy
                ? "Auswahl übernommen. Der laufende Abgleich wird abgeschlossen; danach werden die Quellen vorbereitet …"
                : "Quellen werden vorbereitet …");
            while(busy && runningOperation!=null)await runningOperation.Task;
            // Rechecked after waiting, since closing may have happened during the wait.
            if (importCancellation.IsCancellationRequested)
                return;
            // With the tabs disabled, the current status text is reported instead of preparing the
            // import.
            if (!tabs.IsEnabled)
            {
                ReportImport(kind,status.Text);
                return;
            }
            // The result is copied into the kind's feedback only while no draft reset is pending.
            await Run(() => PrepareImport(kind, paths)); if(!batchResetPending)ReportImport(kind,status.Text);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DiagnosticTrace.Write(DiagnosticWorkflow.Organize,
                DiagnosticAction.SearchSources, exception);
            ReportImport(kind,exception is ImportProblem problem
                ? problem.Message
                : "Die Dateiauswahl konnte nicht geöffnet werden. Bitte erneut versuchen; der vorhandene Entwurf bleibt erhalten.");
        }
        finally
        {
            importCancellation.Dispose();
            importCancellation=null;
            importSelectionPending=false;
            UpdateBatchRemoval();
        }
    }
}
