/*
 * Keeps the administration view's pilot-rollout list, storage texts, tab corners and server-change
 * reloads in step with data from the server API. RenderRollouts reconciles one PilotRolloutRow per
 * pilot subject and reads hints and content states that FillRolloutSetup caches under SetupKey, so
 * the fill must run before a render for fresh hints to show. NotifyServerChanges collects change
 * flags into pendingServerChanges and runs at most one ReadServerChanges at a time, which forces a
 * reload of the affected tabs. Timer and visibility handlers poll the rollout tab only while no
 * push connection exists.
 */
using System;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
namespace GALREDOR.Admin;
public sealed partial class AdminView : UserControl, IDisposable
{
    /// <summary>
    /// Reconciles the row panel with the page by subject: rows whose subject left the page are
    /// removed, new ones are inserted at their page index, and moved ones are reinserted there.
    /// Callbacks are rebound on every render, and the page is stored in rolloutPage at the end.
    /// </summary>
    void RenderRollouts(RolloutPage page)
    {
        var keep = new HashSet<string>(page.Items.Select(p => p.Subject), StringComparer.Ordinal);
        var ownSubject = identity?.CurrentLease(DateTimeOffset.UtcNow, true)?.Subject;
        // The viewer's own row is hidden only when a current lease subject exists and that subject
        // appears on this page.
        var onlyOwn = ownSubject is not null && page.Items.Any(p => p.Subject == ownSubject);
        // Prefers the assigned current version; when it is empty, the version comes from the
        // verified repository release, and it is null without a release.
        var current = appAssignments.CurrentVersion != "" ? appAssignments.CurrentVersion : repository?.Release is null ? null : Wire.Verify<AppRelease>(repository.Release, config.TrustedKeys).Version;
        // ToArray snapshots the stale keys, because removing from pilotRows while enumerating its
        // Keys would throw.
        foreach (var removed in pilotRows.Keys.Where(id => !keep.Contains(id)).ToArray()) { rolloutRows.Children.Remove(pilotRows[removed]); pilotRows.Remove(removed); }
        for (var index = 0; index < page.Items.Count; index++)
        {
            var pilot = page.Items[index];
            if (!pilotRows.TryGetValue(pilot.Subject, out var row))
            {
                // Rows before this index already sit in page order, so inserting at index keeps
                // the panel ordered like page.Items.
                row = new PilotRolloutRow(); pilotRows.Add(pilot.Subject, row); rolloutRows.Children.Insert(index, row);
            }
            else if (rolloutRows.Children.IndexOf(row) != index) { rolloutRows.Children.Remove(row); rolloutRows.Children.Insert(index, row); }
            // pilot is declared inside the loop body, so each callback captures its own subject
            // rather than the last one.
            row.Assignment(pilot.Subject, appAssignments, async request => await api.Send<AppAssignment>("PUT", "/api/v1/admin/members/" + Uri.EscapeDataString(pilot.Subject) + "/app-version", request, closing.Token));
            // The device seen most recently stands for the whole pilot; the result is null when
            // the pilot has no devices.
            var summaryDevice = pilot.Devices.OrderByDescending(d => d.LastSeenUtc).FirstOrDefault();
            // Reads the cache filled by FillRolloutSetup; with no device or no entry, the hint is
            // null and the content state is empty.
            row.SetupHint = summaryDevice is not null && rolloutSetup.TryGetValue(SetupKey(pilot.Subject, summaryDevice.DeviceId), out var cached) ? cached.Hint : null;
            row.ContentState = summaryDevice is not null && rolloutContentStates.TryGetValue(SetupKey(pilot.Subject, summaryDevice.DeviceId), out var cachedContent) ? cachedContent : "";
            row.Update(pilot, current);
            // A 409 or 404 means the pilot report changed meanwhile, so the list is refreshed and
            // the user is told to check again; other exceptions leave the catch.
            row.Removal(async token => await Run(async () => {
                try { await api.Send<RolloutRemoval>("POST", "/api/v1/admin/members/" + Uri.EscapeDataString(pilot.Subject) + "/rollout-removal", new RolloutRemoval { Token = token }, closing.Token); }
                catch (ServerApiException caught) when (caught.Status is 409 or 404) { await RefreshRollouts(null, null); status.Text = "Die Pilotenmeldung hat sich geändert. Liste aktualisiert; bitte erneut prüfen."; return; }
                await RefreshRollouts(null, null);
            }));
            row.Visibility = onlyOwn && pilot.Subject == ownSubject ? Visibility.Collapsed : Visibility.Visible;
        }
        var visibleRows = rolloutRows.Children.OfType<PilotRolloutRow>().Where(r => r.Visibility == Visibility.Visible).ToArray();
        // CornerRadius takes top-left, top-right, bottom-right, bottom-left: the first visible row
        // rounds its top, the last its bottom, and a single visible row rounds all four, while
        // hidden rows get 0.
        foreach (var row in rolloutRows.Children.OfType<PilotRolloutRow>()) row.CornerRadius = new CornerRadius(row == visibleRows.FirstOrDefault() ? 4 : 0, row == visibleRows.FirstOrDefault() ? 4 : 0, row == visibleRows.LastOrDefault() ? 4 : 0, row == visibleRows.LastOrDefault() ? 4 : 0);
        rolloutPage = page;
    }
    /// <summary>
    /// Example: subject "p1" and device "d7" give the key "p1/d7".
    /// </summary>
    static string SetupKey(string subject, string device) => subject + "/" + device;
    /// <summary>
    /// Awaits one setup request per pilot in turn, only for the most recently seen device, filling
    /// the rolloutSetup and rolloutContentStates caches.
    /// </summary>
    async Task FillRolloutSetup(RolloutPage page)
    {
        foreach (var pilot in page.Items)
        {
            var device = pilot.Devices.OrderByDescending(d => d.LastSeenUtc).FirstOrDefault();
            if (device is null) continue;
            var key = SetupKey(pilot.Subject, device.DeviceId);
            // The server is asked only when the cached hint is absent or past its Next time, and
            // the device is activating, blocked or has a non-empty Active value.
            if ((!rolloutSetup.TryGetValue(key, out var cached) || cached.Next <= DateTimeOffset.UtcNow)
                && (device.Activating || device.Blocker is not null || device.Active != ""))
            {
                var setup = await api.Send<DeviceSetupView>("GET", "/api/v1/admin/members/" + Uri.EscapeDataString(pilot.Subject) + "/devices/" + Uri.EscapeDataString(device.DeviceId) + "/setup", null, closing.Token);
                // Maps the setup mode, and for blockers the problem kind, to a symbol and text;
                // any other combination falls back to a generic check-setup hint.
                var hint = setup.Mode == "Update" ? new RolloutSetupHint(Symbols.UpdateDownload, "Update: alte Version zuerst entfernen") : setup.Mode == "AccessRequired" ? new RolloutSetupHint(Symbols.Warning, "Mitgliedszugriff im OPS Launcher anfordern") : setup.Mode == "Blocker" && setup.Problem?.Kind == "OldInstallation" ? new RolloutSetupHint(Symbols.RingHazard, "Alte Installation muss entfernt werden", setup.Problem.Detail) : setup.Mode == "Blocker" && setup.Problem?.Kind == "AdministratorInstall" ? new RolloutSetupHint(Symbols.Admin, "Als Benutzerinstallation ohne Administratorrechte neu installieren", setup.Problem.Detail) : setup.Mode == "Install" ? new RolloutSetupHint(Symbols.Activating, "Installation muss abgeschlossen werden") : new RolloutSetupHint(Symbols.Warning, "Setup-Auftrag prüfen");
                // The row shows a hint only for the device and version it was read for (Matches).
                hint.DeviceId = device.DeviceId; hint.OPSVersion = device.OPSVersion; hint.ObservedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The entry expires five minutes after the read, and its Hash stays empty here.
                rolloutSetup[key] = new SetupCache { Next = DateTimeOffset.UtcNow.AddMinutes(5), Hint = hint };
            }
            // A content state is computed once per key and afterwards recomputed only while the
            // phase is Ready or Activating; other phases keep the stored text.
            if (!rolloutContentStates.ContainsKey(key) || device.ReleasePhase is "Ready" or "Activating")
            {
                // A blocked update overrides every phase; a failure with a code appends it, and
                // unmatched phases fall back to the device's Active and Mode values or an empty
                // text.
                var state = device.UpdateBlocked ? "Zugriff anfordern" : device.ReleasePhase switch
                {
                    "Downloading" => "Wird geladen",
                    "Installing" => "Wird installiert",
                    "Activating" => "Wird aktiviert",
                    "Verifying" => "Wird geprüft",
                    "Failed" when device.Failure is not null => "Fehler · " + device.Failure.Code,
                    "Failed" => "Fehler",
                    _ => device.Active != "" ? "Für Primäre App vorbereitet" : device.Mode == "Install" ? "Installation erforderlich" : device.Mode == "Update" ? "Aktualisierung für diese App folgt" : ""
                };
                rolloutContentStates[key] = state;
            }
        }
    }
    /// <summary>
    /// Uses decimal gigabytes in German format: 12,345,678,901 available bytes give "Server: 12,35
    /// GB frei". A missing or negative figure or the Unavailable state gives the unreliable text,
    /// and an unknown state adds a suffix.
    /// </summary>
    internal static string StorageSummary(PublisherStorageStatus? s) => s is null ? "" : s.State == "Unavailable" || s.AvailableBytes is null or < 0 ? "Server: Speicher nicht zuverlässig ermittelbar." : "Server: " + (s.AvailableBytes.Value / 1_000_000_000d).ToString("F2", CultureInfo.GetCultureInfo("de-DE")) + " GB frei" + (s.State == "LowSpace" ? " · Speicher wird knapp" : s.State == "ContentLimit" ? " · Inhaltsgrenze erreicht" : s.State == "StagingLimit" ? " · Uploadgrenze erreicht" : s.State == "Ready" ? "" : " · Speicherstatus unbekannt");
    internal static string StorageDetails(PublisherStorageStatus? s)
    {
        // Formats with the current culture, unlike StorageSummary, with two decimals of 10^9
        // bytes.
        static string Size(long value) => (value / 1_000_000_000d).ToString("F2") + " GB";
        // long.MaxValue stands for no quota, so the "/ limit" part is left out.
        static string Quota(long value) => value == long.MaxValue ? "" : " / " + Size(value);
        if (s is null) return "";
        // Any missing or negative byte count, or a quota below 1, switches to the unreliable
        // message; otherwise a state prefix precedes stock, drafts, free space and reserve.
        return s.State == "Unavailable" || s.UsedBytes is null or < 0 || s.StagingBytes is null or < 0 || s.AvailableBytes is null or < 0 || s.MaximumContentBytes < 1 || s.MaximumStagingBytes < 1 ? "Server-Speicher: Füllstand derzeit nicht zuverlässig ermittelbar." : (s.State == "LowSpace" ? "Freiplatzreserve erreicht. " : s.State == "ContentLimit" ? "Contentgrenze erreicht. " : s.State == "StagingLimit" ? "Grenze für Entwürfe und Uploadreste erreicht. " : s.State == "Ready" ? "" : "Unbekannter Speicherstatus. ") + "Server-Speicher: Bestand " + Size(s.UsedBytes.Value) + Quota(s.MaximumContentBytes) + " · Entwürfe/Uploads " + Size(s.StagingBytes.Value) + Quota(s.MaximumStagingBytes) + " · Datenträger frei " + Size(s.AvailableBytes.Value) + " (Reserve " + Size(s.MinimumFreeBytes) + ").";
    }
    /// <summary>
    /// Styles are set by resource reference so theme changes reach them, and each tab recomputes
    /// the strip corners when its visibility flips.
    /// </summary>
    void InitializeAdministrationTabs()
    {
        tabs.SetResourceReference(StyleProperty, "JgAdministrationTabs");
        foreach (var tab in tabs.Items.Cast<TabItem>())
        {
            tab.SetResourceReference(StyleProperty, "JgAdministrationTab");
            tab.IsVisibleChanged += (_, _) => UpdateAdministrationTabCorners();
        }
        UpdateAdministrationTabCorners();
    }
    void UpdateAdministrationTabCorners()
    {
        var visible = tabs.Items.Cast<TabItem>().Where(t => t.Visibility != Visibility.Collapsed).ToArray();
        // Tabs form a horizontal strip: the first visible tab rounds its left corners, the last
        // its right ones, and the Tag carries the radius. Hidden, not collapsed, tabs still count
        // as visible here.
        foreach (var tab in tabs.Items.Cast<TabItem>()) tab.Tag = new CornerRadius(tab == visible.FirstOrDefault() ? 4 : 0, tab == visible.LastOrDefault() ? 4 : 0, tab == visible.LastOrDefault() ? 4 : 0, tab == visible.FirstOrDefault() ? 4 : 0);
    }
    /// <summary>
    /// Forwards the sample to PublicationTransfer subscribers, then shows the same compact text in
    /// the batch summary, status and batch feedback.
    /// </summary>
    void ReportTransferProgress(PublicationTransferProgress sample)
    {
        PublicationTransfer?.Invoke(sample);
        batchSummary.Text = CompactProgressText.Format(sample.Detail, false);
        status.Text = batchActionFeedback.Text = CompactProgressText.Format(sample.Detail, false);
    }
    async void OnRefreshRequested(object s, RoutedEventArgs e) => await RefreshVisible(true);
    async void OnPreloadRequested(object s, RoutedEventArgs e) => await PreloadAsync(null);
    async void OnReloadRequested(object s, RoutedEventArgs e) => await PreloadAsync(null);
    void OnVisibilityChanged(object s, DependencyPropertyChangedEventArgs e)
    {
        // Once initialized, becoming visible refreshes optional sections, except that a selected
        // diagnostic tab is force-loaded instead; nothing starts after closing began.
        if (IsVisible && !closing.IsCancellationRequested) { timer.Start(); if (initialized) { if (tabs.SelectedItem != diagnosticTab) RefreshOptionalVisible(); else LoadSection(diagnosticTab!, true); } }
    }
    async void OnMaintenanceTick(object? s, EventArgs e) => await MaintainAdministration();
    async void OnRolloutTick(object s, EventArgs e)
    {
        // Polling is a fallback: it stays idle while push is connected, before initialization,
        // when hidden, busy or with tabs disabled.
        if (PushConnected || !initialized || !IsVisible || busy || !tabs.IsEnabled) return;
        // The rollout tab is found by its header text, so a renamed header stops this poll.
        if (tabs.SelectedItem is TabItem selected && Equals(selected.Header, "Piloten-Rollout")) await LoadSection(selected, false);
    }
    void StartTimer(object s, RoutedEventArgs e) { if (!closing.IsCancellationRequested) timer.Start(); }
    void StartRolloutTimer(object s, RoutedEventArgs e) { if (!closing.IsCancellationRequested) rolloutTimer.Start(); }
    /// <summary>
    /// Hashes a file beside the import storage root, with read sharing so other readers are not
    /// blocked; an absent file yields the text "missing" instead of a hash.
    /// </summary>
    string HashImportFile(string name)
    {
        var path = Path.Combine(Path.GetDirectoryName(importStorageRoot!)!, name);
        PrivateState.Check(path);
        if (!File.Exists(path)) return "missing";
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Wire.Hash(stream);
    }
    /// <summary>
    /// A null report never matches; otherwise subject, device and event id must all be equal.
    /// </summary>
    internal static bool IsSameReport(DiagnosticRow row, PilotDiagnostic? report) => report is not null && row.Report.Subject == report.Subject && row.Report.DeviceId == report.DeviceId && row.Report.Event.Id == report.Event.Id;
    /// <summary>
    /// Only CanAct raises change notifications, and only when its value actually changes; the other
    /// properties are plain.
    /// </summary>
    sealed class BatchRow : System.ComponentModel.INotifyPropertyChanged
    {
        bool canAct;
        public bool Ausrollen { get; set; }
        public string Id { get; set; } = "";
        public string Paket { get; set; } = "";
        public string Art { get; set; } = "";
        public string Änderung { get; set; } = "";
        public string Ziel { get; set; } = "";
        public bool RolloutConfirmed { get; set; }
        /// <summary>
        /// The rollout control is hidden once rollout is confirmed or for removals ("Entfernen");
        /// being computed, it raises no notification of its own.
        /// </summary>
        public Visibility RolloutVisibility => RolloutConfirmed || Änderung == "Entfernen" ? Visibility.Collapsed : Visibility.Visible;
        public bool CanAct { get => canAct; set { if (canAct == value) return; canAct = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CanAct))); } }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    sealed class DiagnosticPilotChoice
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Returning Name lets list controls that fall back to ToString show the pilot name.
        /// </summary>
        public override string ToString() => Name;
    }
    sealed class MemberFeatureCell : System.ComponentModel.INotifyPropertyChanged
    {
        internal readonly MemberRow Row;
        public string Id { get; }
        public string Name { get; }
        internal MemberFeatureCell(MemberRow row, FeatureDefinition definition) { Row = row; Id = definition.Id; Name = definition.Name; }
        /// <summary>
        /// Null while the row has no assignment; a pending desired value wins over the assignment's
        /// enabled set.
        /// </summary>
        public bool? Allowed => Row.Assignment is { } assignment ? (Row.Pending.TryGetValue(Id, out var desired) ? desired : assignment.Enabled.Contains(Id)) : null;
        public bool CanChange => Row.Assignment is not null && !Row.Loading;
        public string Feedback => Row.Feedback;
        public string AccessibleName => Row.Mitglied + " · " + Name;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises change notices for all four derived properties, since each reads state held on
        /// the shared MemberRow.
        /// </summary>
        internal void Refresh()
        {
            foreach (var property in new[] { nameof(Allowed), nameof(CanChange), nameof(Feedback), nameof(AccessibleName) })
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
        }
    }

    /// <summary>
    /// Per-tab load state: Running is the load in progress and Next the time after which a reload
    /// is due; Feedback and Retry start without text and collapsed.
    /// </summary>
    sealed class SectionLoad
    {
        internal Task? Running;
        internal DateTimeOffset Next;
        internal readonly TextBlock Feedback = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(7, 8, 7, 4) };
        internal readonly Button Retry = new() { Content = "Erneut laden", Margin = new Thickness(7, 0, 7, 8), HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
    }
    sealed class MemberRow : System.ComponentModel.INotifyPropertyChanged
    {
        internal FeatureAssignment? Assignment;
        internal bool Saving, Loading;
        public string Mitglied { get => mitglied; set { if (mitglied == value) return; mitglied = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Mitglied))); } }
        public string Discord { get; set; } = "";
        public List<MemberFeatureCell> Cells { get; set; } = [];
        internal readonly Dictionary<string, bool> Pending = new(StringComparer.Ordinal);
        internal string Feedback = "";
        private string mitglied = "";
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        internal void Refresh() { foreach (var cell in Cells) cell.Refresh(); }
        /// <summary>
        /// Announces a new Cells list before refreshing each cell, so bindings pick up the replaced
        /// list and the cell values together.
        /// </summary>
        internal void RefreshCells() { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Cells))); Refresh(); }
    }
    sealed class RightsEdit
    {
        public ContentRights Rights { get; set; } = new();
        public string Evidence { get; set; } = "";
        public string Kind { get; set; } = "Livery";
        public string Name { get; set; } = "";
    }
    sealed class SetupCache { internal DateTimeOffset Next; internal RolloutSetupHint? Hint; internal string Hash = ""; }
    public bool PushConnected { get; set; }
    public Task NotifyServerChanges(ClientChanges changes)
    {
        // Only release, device, rollout, repository and diagnostic flags are kept; they accumulate
        // until a reader drains them.
        pendingServerChanges |= changes & (ClientChanges.Releases | ClientChanges.Devices | ClientChanges.Rollouts | ClientChanges.Repository | ClientChanges.Diagnostics);
        // At most one reader runs; callers arriving while it runs get the same task, and their
        // flags are picked up by its loop.
        if (serverChangeRead.IsCompleted) serverChangeRead = ReadServerChanges();
        return serverChangeRead;
    }
    async Task ReadServerChanges()
    {
        // Yielding makes the call return an unfinished task first, so serverChangeRead is assigned
        // before any flag is read.
        await Task.Yield();
        // Returns with the flags still pending when the view cannot load now; a later notification
        // retries them.
        if (!initialized || !IsVisible || !tabs.IsEnabled || busy || closing.IsCancellationRequested) return;
        // Repeats because new flags may arrive while a load is awaited.
        while (pendingServerChanges != 0 && !closing.IsCancellationRequested)
        {
            var changes = pendingServerChanges;
            pendingServerChanges = 0;
            foreach (var tab in tabs.Items.OfType<TabItem>())
            {
                // Maps tab headers to the change kinds they show; other tabs ignore changes.
                var relevant = (tab.Header as string) switch { "Piloten-Rollout" => ClientChanges.Devices | ClientChanges.Rollouts | ClientChanges.Repository, "Diagnose" => ClientChanges.Diagnostics, "Freigaben" => ClientChanges.Releases | ClientChanges.Repository, _ => ClientChanges.None };
                if ((changes & relevant) == 0 || !sectionLoads.TryGetValue(tab, out var caught)) continue;
                // MinValue marks the section due, so an unselected tab reloads once it is shown.
                caught.Next = DateTimeOffset.MinValue;
                if (!ReferenceEquals(tabs.SelectedItem, tab)) continue;
                // Waits for a load already running so the forced reload does not overlap it.
                if (caught.Running is not null && !caught.Running.IsCompleted) await caught.Running;
                await LoadSection(tab, true);
            }
        }
    }
}
