/*
 * Builds and drives the window's backup-and-restore page. InitializeBackup creates one row per DCS
 * settings area, each with a list of backup points and a restore button, plus status text, a
 * confirmation panel and recover/undo buttons. A timer calls BackupTick, which checks access and
 * binds a BackupCoordinator to the current lease and DCS profile through BindBackup. The tick then
 * pushes a backup when a file watcher has marked the Config folder dirty or the interval has
 * passed, and backs off after failures. RunBackupAction lets one operation run at a time through
 * backupBusy and refreshes the point lists afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GALREDOR.Backup;
using GALREDOR.Admin;
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Uri = System.Uri;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;

namespace GALREDOR.Desktop;
public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Runs its body once. Later calls return at the backupInitialized guard, so the timer handler
    /// and the Closed handler are not attached twice.
    /// </summary>
    private void InitializeBackup()
    {
        TextBlock Text(string value) => new()
        {
            Text = value,
            TextWrapping = TextWrapping.Wrap
        };
        WpfButton Button(string text, RoutedEventHandler action)
        {
            var button = new WpfButton
            {
                Content = text,
                Margin = new Thickness(0, 8, 8, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            button.Click += action;
            return button;
        }
        if (backupInitialized) return;
        backupInitialized = true;
        var body = new StackPanel { Margin = new Thickness(7, 0, 7, 0) };
        backupRestoreOptions = new StackPanel();
        body.Children.Add(backupRestoreOptions);
        backupCategories = new StackPanel();
        backupRestoreOptions.Children.Add(backupCategories);
        // The order of this array sets the row order. The first card gets rounded top corners, the
        // last rounded bottom corners and the rest none.
        var areas = new[]
        {
            DcsSettingsArea.System,
            DcsSettingsArea.Controls,
            DcsSettingsArea.Gameplay,
            DcsSettingsArea.Map,
            DcsSettingsArea.Audio,
            DcsSettingsArea.Special,
            DcsSettingsArea.VR
        };
        foreach (var area in areas)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Map is labelled "Miscellaneous". The empty default is never reached for the values
            // in the array above.
            var description = area switch
            {
                DcsSettingsArea.System => "System",
                DcsSettingsArea.Controls => "Controls",
                DcsSettingsArea.Gameplay => "Gameplay",
                DcsSettingsArea.Map => "Miscellaneous",
                DcsSettingsArea.Special => "Special",
                DcsSettingsArea.Audio => "Audio",
                DcsSettingsArea.VR => "VR",
                _ => ""
            };
            var captionPanel = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            captionPanel.Children.Add(Text($"{DcsSettingsAreas.Name(area)} - {description}"));
            row.Children.Add(captionPanel);
            var choices = new System.Windows.Controls.ComboBox
            {
                DisplayMemberPath = "Label",
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Changes made by RefreshBackupPoints are ignored while backupRefreshingChoices is
            // set. A real user pick records the area in backupUserSelection, so later refreshes
            // keep that choice, and drops any prepared preview that no longer matches.
            choices.SelectionChanged += (s, e) =>
            {
                if (!backupRefreshingChoices)
                {
                    backupUserSelection.Add(area);
                    InvalidateBackupPreview();
                }
            };
            Grid.SetColumn(choices, 1);
            row.Children.Add(choices);
            backupAreaChoices.Add(area, choices);
            // Starts disabled. RefreshBackupPoints enables it once the area's list has a selected
            // point, and a click opens PreviewBackup for that area.
            var restore = Button("Wiederherstellen", async (s, e) => await PreviewBackup(area));
            restore.Margin = new Thickness(12, 0, 0, 0);
            restore.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            restore.IsEnabled = false;
            Grid.SetColumn(restore, 2);
            row.Children.Add(restore);
            backupAreaRestore.Add(area, restore);
            var card = new Border
            {
                Child = row,
                Margin = new Thickness(0, 0, 0, 6),
                CornerRadius = area == areas[0]
                    ? new CornerRadius(4, 4, 0, 0)
                    : area == areas[^1]
                        ? new CornerRadius(0, 0, 4, 4)
                        : new CornerRadius(0)
            };
            card.SetResourceReference(FrameworkElement.StyleProperty, "JgAlignedCard");
            backupCategories.Children.Add(card);
        }
        backupStatusText = Text("");
        backupStatusText.Visibility = Visibility.Collapsed;
        backupStatusText.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(backupStatusText);
        // Stays hidden until a preview exists. It holds the preview text and the button that calls
        // ApplyBackup.
        backupConfirmation = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 24, 0, 0) };
        backupPreviewText = Text("");
        backupConfirmation.Children.Add(backupPreviewText);
        backupConfirmation.Children.Add(Button("Jetzt wiederherstellen", ApplyBackup));
        backupRestoreOptions.Children.Add(backupConfirmation);
        backupActions = new WrapPanel();
        // Recover and undo start hidden. RefreshBackupView shows them from the coordinator's
        // state.
        backupRecover = Button("Unterbrochenen Vorgang prüfen", RecoverBackup);
        backupRecover.Visibility = Visibility.Collapsed;
        backupActions.Children.Add(backupRecover);
        backupUndo = Button("Letzte Wiederherstellung zurücknehmen", UndoBackup);
        backupUndo.Visibility = Visibility.Collapsed;
        backupActions.Children.Add(backupUndo);
        body.Children.Add(backupActions);
        var host = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        PageScrolling.SetIsPage(host, true);
        BackupHost.Content = host;
        backupTimer.Tick += BackupTick;
        backupTimer.Start();
        // Closing the window stops the tick and releases the watcher and the remote, since both
        // are otherwise only replaced in BindBackup.
        Closed += (s, e) =>
        {
            backupTimer.Stop();
            backupWatcher?.Dispose();
            backupRemote?.Dispose();
        };
    }
    /// <summary>
    /// The flag must be set after BackupMessage, because BackupMessage clears every flag. It lets
    /// BackupTick remove this text once access returns.
    /// </summary>
    private void BackupAccessMessage(string text)
    {
        BackupMessage(text);
        backupAccessMessage = true;
    }
    /// <summary>
    /// Any new message clears all three flags, so only the caller that sets a flag afterwards owns
    /// the text. Empty text hides the block, and nothing is shown before InitializeBackup creates
    /// it.
    /// </summary>
    private void BackupMessage(string text)
    {
        backupAccessMessage = false;
        backupProfileMessage = false;
        backupBackgroundError = false;
        if (backupStatusText is not null)
        {
            backupStatusText.Text = text;
            backupStatusText.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
        }
    }
    private void InvalidateBackupPreview()
    {
        backupPreview = null;
        if (backupConfirmation is not null) backupConfirmation.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Uses CapturedUtc when it is positive and CommittedUtc otherwise. The Unix seconds are shown
    /// in BackupRetention.Zone.
    /// </summary>
    private static string Stamp(BackupPoint point) => TimeZoneInfo.ConvertTime(
        DateTimeOffset.FromUnixTimeSeconds(point.CapturedUtc > 0 ? point.CapturedUtc : point.CommittedUtc),
        BackupRetention.Zone).ToString("dd.MM.yyyy HH:mm:ss");
    /// <summary>
    /// Returns an empty list when state/ops.db does not exist. Otherwise it keeps only Saved Games
    /// targets whose directory still exists.
    /// </summary>
    private DcsCandidate[] RegisteredBackupProfiles()
    {
        var database = Path.Combine(dataRoot, "state", "ops.db");
        return !File.Exists(database)
            ? Array.Empty<DcsCandidate>()
            : ReadRegisteredTargets(database).Where(c => c.Kind == DcsPathKind.SavedGames && Directory.Exists(c.Path)).ToArray();
    }
    private DcsCandidate? BackupTargetProfile() => SelectBackupProfile(
        RegisteredBackupProfiles(), contentPolicy.SavedGames, SelectedProfile?.Path);
    /// <summary>
    /// The saved policy path wins over the selected profile. The match ignores case, and a path
    /// that is not registered gives null. With no path at all, the single registered profile is
    /// used, but only if there is exactly one. Example: saved "" and selected null with two
    /// registered gives null.
    /// </summary>
    internal static DcsCandidate? SelectBackupProfile(DcsCandidate[] registered, string saved, string? selected)
    {
        var target = saved != "" ? saved : selected;
        return target is not null && target != ""
            ? registered.FirstOrDefault(p => p.Path.Equals(target, StringComparison.OrdinalIgnoreCase))
            : registered.Length == 1 ? registered[0] : null;
    }
    /// <summary>
    /// Requires the window not to be closing, backups to be enabled, and the identity to hold the
    /// backup-recovery feature now. A null identity counts as not allowed.
    /// </summary>
    private bool BackupAllowed() => !closing.IsCancellationRequested && BackupEnabled
        && (identity?.HasFeature("backup-recovery", DateTimeOffset.UtcNow) ?? false);
    /// <summary>
    /// Rebinds only when the subject, device or profile path changes. Repeated ticks with the same
    /// key return early and keep the coordinator and watcher.
    /// </summary>
    private void BindBackup()
    {
        if (identity is null || configuration is null) return;
        var lease = identity.CurrentLease(DateTimeOffset.UtcNow);
        if (lease is null) return;
        var target = BackupTargetProfile();
        // With no profile, everything is torn down. The profile flag is set so the message is
        // cleared at the next bind that finds a profile.
        if (target is null)
        {
            backups = null;
            backupBinding = "";
            InvalidateBackupPreview();
            backupWatcher?.Dispose();
            backupWatcher = null;
            backupRemote?.Dispose();
            backupRemote = null;
            BackupMessage("Bitte zuerst ein DCS-Profil in den Einstellungen zuordnen.");
            backupProfileMessage = true;
            RefreshBackupPoints(Array.Empty<GALREDOR.Backup.BackupPoint>());
            return;
        }
        if (backupProfileMessage) BackupMessage("");
        var bindingKey = $"{lease.Subject}/{lease.DeviceId}/{target.Path}";
        if (bindingKey == backupBinding) return;
        backupWatcher?.Dispose();
        backupRemote?.Dispose();
        backupBinding = bindingKey;
        InvalidateBackupPreview();
        // The session, owner and device are captured so the guard below can compare later state
        // against the values this binding was made for.
        var session = identity;
        var owner = lease.Subject;
        var device = lease.DeviceId;
        backupRemote = new BackupRemote(configuration, session, owner, device);
        backups = new BackupCoordinator(
            Path.Combine(dataRoot, "backups"), owner, device, target.Path, backupRemote,
            () =>
            {
                // Allows coordinator work only while the window still holds the same identity
                // object, backups are allowed, and the current lease has the same subject and
                // device. A new login or a device change turns it false.
                var currentLease = session.CurrentLease(DateTimeOffset.UtcNow);
                return ReferenceEquals(identity, session)
                    && BackupAllowed()
                    && currentLease?.Subject == owner
                    && currentLease.DeviceId == device;
            })
        {
            // Each area is looked up by its enum name in the module configuration.
            AreaEnabled = area => moduleConfiguration.BackupAreaEnabled(area.ToString())
        };
        // Without a Config folder there is no watcher, so only the 60-second interval in
        // BackupTick triggers pushes.
        var configurationRoot = Path.Combine(target.Path, "Config");
        if (Directory.Exists(configurationRoot))
        {
            backupWatcher = new FileSystemWatcher(configurationRoot)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                InternalBufferSize = 16 * 1024
            };
            // Watcher events arrive off the UI thread, hence the atomic write. Each event
            // overwrites the value, so it holds the time of the latest change in milliseconds.
            // Renames and watcher errors such as buffer overflow also mark the folder dirty, so
            // lost events still lead to a push.
            FileSystemEventHandler markDirty = (s, e) =>
                Interlocked.Exchange(ref backupDirty, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            backupWatcher.Changed += markDirty;
            backupWatcher.Created += markDirty;
            backupWatcher.Deleted += markDirty;
            backupWatcher.Renamed += (s, e) =>
                Interlocked.Exchange(ref backupDirty, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            backupWatcher.Error += (s, e) =>
                Interlocked.Exchange(ref backupDirty, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            backupWatcher.EnableRaisingEvents = true;
        }
    }
    /// <summary>
    /// Timer handler. It skips the whole tick while an action runs or a preview is being prepared.
    /// </summary>
    private async void BackupTick(object? sender, EventArgs e)
    {
        if (backupBusy || backupPreviewPreparing) return;
        // Retention is scheduled even when backup is not allowed.
        ScheduleBackupRetention();
        if (!BackupAllowed())
        {
            BackupAccessMessage(BackupEnabled
                ? "Backup & Recovery ist für diesen Account noch nicht freigeschaltet."
                : "Automatische Sicherung deaktiviert.");
            RefreshBackupPoints(Array.Empty<GALREDOR.Backup.BackupPoint>());
            backupConfirmation.Visibility = Visibility.Collapsed;
            return;
        }
        if (backupAccessMessage) BackupMessage("");
        try
        {
            if (DateTimeOffset.UtcNow < backupRetryAfter) return;
            BindBackup();
            if (backups is null) return;
            var elapsed = DateTimeOffset.UtcNow - backupAttempt;
            var dirty = Interlocked.Read(ref backupDirty);
            // With server events connected and nothing pending, dirty or failed, the tick does
            // nothing and waits for a server-triggered push.
            if (serverEventsConnected && !backupPushPending && dirty == 0 && !backupBackgroundError) return;
            // Otherwise it pushes once 60 s have passed since the last attempt, or once a change
            // is at least 10 s old. Example: a change at t, last attempt 30 s ago, tick at t+4 s
            // skips; a tick at t+10 s pushes.
            if (elapsed < TimeSpan.FromSeconds(60) && !(dirty != 0
                && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - dirty >= 10_000)) return;
            backupPushPending = false;
            // Locals pin the coordinator, transport and session, so a rebind during the await does
            // not change what this push uses.
            var sync = backups;
            var transport = backupRemote;
            var restoreSession = identity;
            var restoreLease = restoreSession.CurrentLease(DateTimeOffset.UtcNow);
            // Lists the paths of the other registered profiles. The push callback reports whether
            // any of them holds a runtime marker or lock.
            var othersProvider = RegisteredBackupProfiles()
                .Where(p => !p.Path.Equals(BackupTargetProfile()?.Path, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Path).ToArray();
            await RunBackupAction(async () =>
            {
                await sync.Push(default, default, restoreLease, restoreSession, transport,
                    () => othersProvider.Any(p => RuntimeMutationGuard.HasMarkerOrLock(p, dataRoot)));
            }, true);
            backupAttempt = DateTimeOffset.UtcNow;
            backupRetryAfter = DateTimeOffset.MinValue;
            backupFailures = 0;
            // Clears the flag only if no change arrived during the push. A newer timestamp stays
            // set, so the next tick pushes again.
            Interlocked.CompareExchange(ref backupDirty, 0, dirty);
        }
        catch (LocalOperationBusyException)
        {
            // Another local operation is running: retry in 5 s with the push kept pending and no
            // message shown.
            backupPushPending = true;
            backupRetryAfter = DateTimeOffset.UtcNow.AddSeconds(5);
        }
        catch (Exception ex) when (BackupFailure(ex))
        {
            // Delay is 30·2^min(n,4) seconds capped at 300. Failures 0,1,2,3 give 30, 60, 120,
            // 240, and from the fifth on 300. A longer server-supplied RetryAfter wins.
            var exponential = Math.Min(300, 30 * Math.Pow(2, Math.Min(backupFailures++, 4)));
            var delay = TimeSpan.FromSeconds(exponential);
            if (ex is RemoteRequestException remote && remote.RetryAfter > delay) delay = remote.RetryAfter;
            if (ex is AuthorizationUnavailableException authorization && authorization.RetryAfter > delay)
                delay = authorization.RetryAfter;
            // Prevents overflow when the delay would pass DateTimeOffset.MaxValue.
            backupRetryAfter = delay >= DateTimeOffset.MaxValue - DateTimeOffset.UtcNow
                ? DateTimeOffset.MaxValue
                : DateTimeOffset.UtcNow + delay;
            ShowBackupFailure(ex);
            // Set after ShowBackupFailure, whose BackupMessage clears it. It keeps the idle skip
            // above from applying and lets the next successful quiet run clear the message.
            backupBackgroundError = true;
        }
    }
    /// <summary>
    /// Prunes at most once per hour with one run at a time, on a pool thread so file work stays off
    /// the UI thread.
    /// </summary>
    private void ScheduleBackupRetention()
    {
        if (!backupRetentionWork.IsCompleted || DateTimeOffset.UtcNow < nextBackupRetention || closing.IsCancellationRequested)
            return;
        nextBackupRetention = DateTimeOffset.UtcNow.AddHours(1);
        backupRetentionWork = Task.Run(() =>
        {
            try
            {
                BackupCacheRetention.PruneQueue(Path.Combine(dataRoot, "backups"), DateTimeOffset.UtcNow);
                var root = Path.Combine(dataRoot, "backup-recovery");
                if (!Directory.Exists(root)) return;
                // Looks at no more than 4096 directories whose names pass BackupFormat.Id. Each
                // one is pruned in its own try, so a failure is recorded and the rest continue.
                foreach (var directory in Directory.EnumerateDirectories(root).Take(4096)
                    .Where(p => BackupFormat.Id(Path.GetFileName(p))))
                {
                    try { new ConfigurationRestore(directory, new DcsMutationGuard(Array.Empty<string>())).PruneCompleted(DateTimeOffset.UtcNow); }
                    catch (Exception ex) when (BackupFailure(ex)) { RecordFailure("backup-retention-paused", ex); }
                }
            }
            catch (Exception ex) when (BackupFailure(ex))
            {
                RecordFailure("backup-retention-paused", ex);
            }
        });
    }
    /// <summary>
    /// The workspace name is a hash of subject/device, giving each account and device pair its own
    /// restore directory. Without a lease it throws UnauthorizedAccessException.
    /// </summary>
    private ConfigurationRestore BackupRestorer()
    {
        var lease = identity?.CurrentLease(DateTimeOffset.UtcNow)
            ?? throw new UnauthorizedAccessException();
        var operation = Wire.Hash(Encoding.UTF8.GetBytes($"{lease.Subject}/{lease.DeviceId}"));
        return new ConfigurationRestore(Path.Combine(dataRoot, "backup-recovery", operation), CreateContentGuard());
    }
    /// <summary>
    /// If another action is running, this one is dropped without running. Exceptions reach the
    /// caller only after the finally block resets the busy state and refreshes the view.
    /// </summary>
    private async Task RunBackupAction(Func<Task> action, bool quiet = false)
    {
        if (backupBusy) return;
        backupBusy = true;
        if (!quiet) SetBackupEditing(false);
        try
        {
            await action();
            // A visible run clears the message on success. A quiet run clears it only to remove an
            // earlier background error.
            if (!quiet || backupBackgroundError) BackupMessage("");
        }
        finally
        {
            backupBusy = false;
            // Editing stays off while a preview is still being prepared.
            if (!quiet) SetBackupEditing(!backupPreviewPreparing);
            RefreshBackupView();
        }
    }
    private void SetBackupEditing(bool enabled)
    {
        backupRestoreOptions.IsEnabled = enabled;
        backupActions.IsEnabled = enabled;
    }
    private void RefreshBackupView()
    {
        // Leaves the view untouched with no coordinator, without access, or during preview
        // preparation.
        if (backups is null || !BackupAllowed() || backupPreviewPreparing) return;
        RefreshBackupPoints(backups.Inventory?.Points ?? new());
        // Recover shows while a restore is being finished or has only been requested.
        backupRecover.Visibility = backups.State.FinishingRestore is not null
            || backups.State.RestorePhase == "Requested"
            ? Visibility.Visible : Visibility.Collapsed;
        // UndoDay is compared ordinally with BackupRetention.OldestDay. Undo counts as available
        // only when a recorded undo sorts at or after that day.
        backupUndo.IsEnabled = backups.State.Undo != "" && string.CompareOrdinal(
            backups.State.UndoDay, BackupRetention.OldestDay(DateTimeOffset.UtcNow)) >= 0;
        backupUndo.Visibility = backupUndo.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // A run that paused names the way out in the coordinator's status.
        if (backups.RecoveryRequired) BackupMessage(backups.Status);
    }
    /// <summary>
    /// Points are sorted newest first by capture time, then by revision. A point with no area
    /// appears in every area's list.
    /// </summary>
    private void RefreshBackupPoints(IEnumerable<BackupPoint> points)
    {
        var values = points.OrderByDescending(p => p.CapturedUtc).ThenByDescending(p => p.Revision).ToArray();
        foreach (var pair in backupAreaChoices)
        {
            var area = pair.Key;
            var choices = pair.Value;
            var options = values
                .Where(p => p.Area is null || p.Area.Value == area)
                .ToArray();
            var selected = (choices.SelectedItem as BackupPointRow)?.Point;
            var optionKey = options.Select(p => p.Id + "/" + p.ContentHash).ToArray();
            var currentKey = choices.Items.Cast<BackupPointRow>().Select(r => r.Point.Id + "/" + r.Point.ContentHash).ToArray();
            // The list is rebuilt only when its id/hash sequence changed. An unchanged list keeps
            // its selection and leaves the preview intact.
            if (!currentKey.SequenceEqual(optionKey, StringComparer.Ordinal))
            {
                backupRefreshingChoices = true;
                try
                {
                    choices.ItemsSource = options.Select(p => new BackupPointRow { Point = p }).ToArray();
                    // The previous point is restored only if the user picked it. Otherwise, or
                    // when that point is gone, the newest entry is selected and the user's choice
                    // is forgotten.
                    choices.SelectedItem = backupUserSelection.Contains(area)
                        ? choices.Items.Cast<BackupPointRow>().FirstOrDefault(r => r.Point.Id == selected?.Id)
                        : null;
                    if (choices.SelectedItem is null)
                    {
                        choices.SelectedIndex = choices.Items.Count > 0 ? 0 : -1;
                        backupUserSelection.Remove(area);
                    }
                }
                finally { backupRefreshingChoices = false; }
                backupAreaRestore[area].IsEnabled = choices.SelectedItem is not null;
                // The preview is dropped whenever the effective selected point changed.
                if (selected?.Id != (choices.SelectedItem as BackupPointRow)?.Point.Id) InvalidateBackupPreview();
            }
        }
    }
    /// <summary>
    /// Only identity failures, Win32 and COM errors are handled as backup failures by the catch
    /// filters. Other exceptions are not caught there.
    /// </summary>
    private static bool BackupFailure(Exception e) => IsIdentityFailure(e)
        || e is System.ComponentModel.Win32Exception
        || e is COMException;
    private void ShowBackupFailure(Exception ex)
    {
        BackupMessage(ex switch
        {
            LocalOperationBusyException => "OPS verarbeitet gerade einen anderen Vorgang. Bitte kurz warten.",
            DcsBusyException => "Bitte DCS vor der Wiederherstellung beenden.",
            RemoteRequestException { Status: 401 or 403 } => "Anmeldung oder Freigabe prüfen.",
            RemoteRequestException { Status: 507 } => "Speichergrenze erreicht. Sicherung pausiert.",
            HttpRequestException => "Server nicht erreichbar. Letzte bestätigte Stände bleiben erhalten.",
            _ => "Vorgang pausiert. Bitte Diagnose prüfen."
        });
        // Busy states show the hint but are not recorded as failures.
        if (ex is LocalOperationBusyException) return;
        RecordFailure("backup-recovery-failed", ex);
    }
}
