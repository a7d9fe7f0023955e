/*
 * Renders one pilot's rollout state as an expandable card: a name line, a status dot with a
 * summary, a version-assignment combo box, a progress bar, and a details panel with one text row
 * per device. Update reads a RolloutPilot and rebuilds the texts, the bar and the device rows in
 * place. Assignment fills the combo box from a fetched page and SaveAssignment pushes the user's
 * pick through the supplied save delegate; the two share the selected assignment and guard flags
 * so that programmatic selection never triggers a save. Text measurements align the dot and the
 * name's ink to whole pixels and are cached per card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using GALREDOR.Infrastructure;
using GALREDOR.Presentation;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

/// <summary>
/// A Border subclass so the whole card can be styled, focused and clicked as one unit.
/// </summary>
internal sealed class PilotRolloutRow : Border
{
    /// <summary>
    /// Set from outside; Update only uses it when it matches the first device at the current time.
    /// </summary>
    internal RolloutSetupHint? SetupHint;
    /// <summary>
    /// Any non-empty value makes Update report an outdated mod version in the summary.
    /// </summary>
    internal string ContentState = "";
    private readonly TextBlock name = new()
    {
        FontSize = 17,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock summary = new()
    {
        TextWrapping = TextWrapping.Wrap
    };
    private readonly System.Windows.Shapes.Ellipse statusDot = new()
    {
        Width = 10,
        Height = 10,
        Margin = new(0, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Top
    };
    private readonly ProgressBar bar = new()
    {
        Minimum = 0,
        Maximum = 100,
        Margin = new(0, 5, 0, 5)
    };
    private readonly ComboBox assigned = new()
    {
        MinWidth = 180,
        MaxWidth = 240,
        Margin = new(12, 0, 0, 0)
    };
    private readonly TextBlock assignmentStatus = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// The assignment the combo box reflects; its Revision travels with each save, and a later poll
    /// only replaces it when its Revision is not lower.
    /// </summary>
    private AppAssignment selected = new();
    /// <summary>
    /// settingAssignment marks programmatic selection so SaveAssignment ignores it;
    /// savingAssignment blocks re-entry and poll refreshes while a save runs; assignmentFailed
    /// keeps the error text shown across polls until the next save attempt.
    /// </summary>
    private bool settingAssignment, savingAssignment, assignmentFailed;
    private Func<AppAssignment, Task<AppAssignment>>? saveAssignment;
    /// <summary>
    /// Cached by Update so the version line can be rebuilt after a save without a new pilot.
    /// </summary>
    private string? installedVersion, publishedVersion;
    private readonly TextBlock version = new()
    {
        TextWrapping = TextWrapping.Wrap
    };
    private readonly Expander details = new();
    private readonly Button remove = new()
    {
        Content = "Aus Rollout-Liste entfernen",
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new(0, 6, 0, 0),
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Passed to the removal delegate unchanged; Update shows the remove button only when this is
    /// exactly 64 characters and the pilot allows removal.
    /// </summary>
    private string removalToken = "";
    private bool removing;
    private Func<string, Task>? removeRollout;
    private readonly StackPanel devices = new();
    /// <summary>
    /// Maps device id to its reused text row so Update can keep, move or drop rows without
    /// rebuilding the panel.
    /// </summary>
    private readonly Dictionary<string, TextBlock> deviceRows = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by text, typeface, size, DPI scale, flow direction, wrap width and culture name; each
    /// value holds the ink bounds and the width including trailing whitespace.
    /// </summary>
    private readonly Dictionary<Tuple<string, Typeface, double, double, FlowDirection, double, string>, Tuple<Rect, double>> inkMeasurements = new();
    /// <summary>
    /// A combo box entry; a null Version is the automatic entry, and Enabled false marks a version
    /// that is shown but cannot be picked.
    /// </summary>
    private sealed class Choice
    {
        public string? Version { get; set; }
        public bool Enabled { get; set; }
        public override string ToString() => Label;
        public string Label { get; set; } = "";
    }

    public PilotRolloutRow()
    {
        ShadowSettings.SetControl(statusDot, true);
        SetResourceReference(StyleProperty, "JgCard");
        Margin = new(7, 3, 7, 3);
        CornerRadius = new(4);
        BorderThickness = new(1);
        // The border brush follows the card's own background through a converter, so it changes
        // whenever the background resource does.
        SetBinding(BorderBrushProperty, new Binding("Background")
        {
            RelativeSource = new(RelativeSourceMode.Self),
            Converter = new SurfaceHighlight()
        });
        SetResourceReference(BackgroundProperty, "JgSurface");
        details.SetResourceReference(Control.ForegroundProperty, "JgText");

        var panel = new StackPanel();
        Child = panel;

        var header = new Grid();
        header.ColumnDefinitions.Add(new());
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.RowDefinitions.Add(new() { Height = GridLength.Auto });
        header.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var status = new Grid();
        status.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        status.ColumnDefinitions.Add(new());
        status.Children.Add(statusDot);
        Grid.SetColumn(summary, 1);
        status.Children.Add(summary);
        summary.Loaded += (_, _) => AlignStatusDot();
        summary.SizeChanged += (_, _) => AlignStatusDot();
        name.Loaded += (_, _) => AlignPilotInk();
        name.SizeChanged += (_, _) => AlignPilotInk();
        header.Children.Add(name);
        Grid.SetRow(status, 1);
        header.Children.Add(status);

        Grid.SetColumn(assigned, 1);
        Grid.SetRowSpan(assigned, 2);
        assigned.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(assigned);
        panel.Children.Add(header);
        panel.Children.Add(assignmentStatus);
        panel.Children.Add(bar);
        panel.Children.Add(details);

        var content = new StackPanel();
        content.Children.Add(version);
        content.Children.Add(devices);
        content.Children.Add(remove);
        details.Content = content;
        // The expander is given a bare ContentPresenter as its template, so it draws no header or
        // toggle; expansion is driven only by clicks and keys on the card.
        var template = new FrameworkElementFactory(typeof(ContentPresenter), "DetailsContent");
        template.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = new(RelativeSourceMode.TemplatedParent) });
        var expanderTemplate = new ControlTemplate(typeof(Expander)) { VisualTree = template };
        // When collapsed, the named presenter is hidden, which hides the version line, device rows
        // and remove button together.
        var collapsed = new Trigger { Property = Expander.IsExpandedProperty, Value = false };
        collapsed.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "DetailsContent"));
        expanderTemplate.Triggers.Add(collapsed);
        details.Template = expanderTemplate;

        Focusable = true;
        FocusVisualStyle = null;
        Cursor = System.Windows.Input.Cursors.Hand;
        // Clicks that land inside the combo box, the remove button or another interactive control
        // are left to that control instead of toggling the details.
        MouseLeftButtonUp += (_, e) =>
        {
            if (CardInteraction(e.OriginalSource as DependencyObject)) return;
            Focus(); details.IsExpanded = !details.IsExpanded; e.Handled = true;
        };
        KeyDown += (_, e) =>
        {
            // Only reacts when the card itself holds focus, so Enter or Space inside the combo box
            // does not toggle the details.
            if (!IsKeyboardFocused) return;
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                details.IsExpanded = !details.IsExpanded;
                e.Handled = true;
            }
        };
        remove.Click += async (_, _) =>
        {
            // The removing flag and the disabled button stop a second removal from starting while
            // the first is awaited; both are reset in finally whether or not the delegate throws.
            if (removing || removeRollout is null) return;
            removing = true;
            remove.IsEnabled = false;
            try { await removeRollout(removalToken); }
            finally { removing = false; remove.IsEnabled = true; }
        };
        AutomationProperties.SetName(assigned, "Zugewiesene OPS-Version");
        // Fires for user picks and for selections set in code; SaveAssignment filters the latter
        // through settingAssignment.
        assigned.SelectionChanged += SaveAssignment;
    }
    /// <summary>
    /// Walks from the clicked element up to this card, using the visual parent for visuals and the
    /// logical parent otherwise, so content elements that are not visuals can still be climbed;
    /// returns true as soon as an ancestor is a button, selector, text box or scroll bar.
    /// </summary>
    private bool CardInteraction(DependencyObject? source)
    {
        for (var current = source; current is not null && current != this;
             current = current is Visual or Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current is ButtonBase or Selector or TextBoxBase or ScrollBar) return true;
        return false;
    }
    /// <summary>
    /// Centers the dot on the ink of a capital H in the summary font rather than on the line box,
    /// e.g. ink top 4 and height 12 with the 10-pixel dot give a top margin of 4 + (12 - 10) / 2 =
    /// 5.
    /// </summary>
    private void AlignStatusDot()
    {
        var ink = MeasureInk(summary, "H").Item1;
        statusDot.Margin = new(0, ink.Top + (ink.Height - statusDot.Height) / 2, 8, 0);
    }
    /// <summary>
    /// Runs on load, on resize and after Update changes the text, so padding and margin always
    /// match the current name and width.
    /// </summary>
    private void AlignPilotInk()
    {
        var scale = VisualTreeHelper.GetDpi(name).PixelsPerDip;
        // Only the first text element is measured for the left bearing, so a combined character
        // sequence counts as one glyph.
        var start = string.IsNullOrEmpty(name.Text) ? "" : System.Globalization.StringInfo.GetNextTextElement(name.Text);

        // Remove the font's left side-bearing without clipping glyphs displaced by italic slant.
        // Expose only physical pixels so render scaling cannot turn an exact zero into -0.001.
        var first = MeasureInk(name, start).Item1;
        // Example: ink left of -1.3 at 1.5 pixels per dip gives ceil(1.95) = 2 pixels, i.e. 2 /
        // 1.5 ≈ 1.333 dip of padding; a non-negative left gives zero.
        name.Padding = new(first.IsEmpty ? 0 : Math.Ceiling(Math.Max(0, -first.Left) * scale) / scale, 0, 0, 0);

        // Lower wrapped lines are positioned by their full layout box, so a large bottom side bearing
        // in the final line otherwise places the status column below the pilot name. Always reduce it
        // to the same whole-pixel remainder used by neighbouring status text.
        var measured = MeasureInk(name, name.Text);
        var available = Math.Max(1, name.ActualWidth - name.Padding.Left - name.Padding.Right);
        // When the unwrapped width fits, the unwrapped ink is reused; otherwise the text is
        // measured again wrapped at the available width so the last wrapped line decides the
        // bottom.
        var ink = available >= measured.Item2 ? measured.Item1 : MeasureInk(name, name.Text, available).Item1;
        var bottom = MeasureInk(summary, string.IsNullOrEmpty(summary.Text) ? "H" : summary.Text).Item1;
        // The margin shrinks the gap under the name to the summary's ink top, so the status line
        // sits the same distance below the name's ink as inside the summary; empty ink falls back
        // to 6.
        name.Margin = new(0, 0, 0, ink.IsEmpty ? 6 : Math.Max(0, name.ActualHeight - ink.Bottom + bottom.Top));
    }
    /// <summary>
    /// Returns the ink bounds from the built geometry and the width including trailing whitespace;
    /// width stays infinite unless a wrap width is given.
    /// </summary>
    private Tuple<Rect, double> MeasureInk(TextBlock source, string value, double width = double.PositiveInfinity)
    {
        var culture = System.Globalization.CultureInfo.CurrentUICulture;
        var typeface = new Typeface(source.FontFamily, source.FontStyle, source.FontWeight, source.FontStretch);
        var key = Tuple.Create(value, typeface, source.FontSize, VisualTreeHelper.GetDpi(source).PixelsPerDip, source.FlowDirection, width, culture.Name);
        // Repeated calls with the same text and font settings return the stored tuple without
        // building a FormattedText.
        if (inkMeasurements.TryGetValue(key, out var cached)) return cached;
        var text = new FormattedText(value, culture, source.FlowDirection, typeface, source.FontSize, Brushes.White,
            key.Item4);
        if (!double.IsPositiveInfinity(width)) text.MaxTextWidth = width;
        cached = Tuple.Create(text.BuildGeometry(default).Bounds, text.WidthIncludingTrailingWhitespace);
        // Wrapped dialogs can contain hundreds of distinct values, while the repeated identities are rows.
        // Retain only the hot rows and their most recent values without unbounded writes.
        if (inkMeasurements.Count >= 12) inkMeasurements.Clear();
        inkMeasurements[key] = cached;
        return cached;
    }
    /// <summary>
    /// Stores the delegate the remove button invokes with the current removal token.
    /// </summary>
    internal void Removal(Func<string, Task> action) => removeRollout = action;

    /// <summary>
    /// Called on each poll with the latest page; the save delegate is always replaced, even when
    /// the refresh below is skipped.
    /// </summary>
    internal void Assignment(string subject, AppAssignmentPage page, Func<AppAssignment, Task<AppAssignment>> save)
    {
        saveAssignment = save;
        // Avoid closing the dropdown or overwriting a user's intentional choice with an older poll.
        if (savingAssignment || assigned.IsDropDownOpen || assigned.IsKeyboardFocusWithin) return;
        // A subject with no stored assignment gets a blank one with a null Version, which maps to
        // the automatic entry.
        var remote = page.Assignments.FirstOrDefault(a => a.Subject == subject) ?? new() { Subject = subject };
        // Switching to another subject always takes the remote value; for the same subject a lower
        // remote revision keeps the locally saved one.
        if (selected.Subject != subject || remote.Revision >= selected.Revision) selected = remote;
        settingAssignment = true;
        try
        {
            // The first entry always has a null Version, so the automatic choice exists in every
            // list.
            List<Choice> choices = new() { new() { Label = "Automatisch" + (page.CurrentVersion == "" ? "" : " · " + page.CurrentVersion), Enabled = true } };
            choices.AddRange(page.Versions.Where(v => v.Assignable || v.Version == selected.Version)
                .Select(v => new Choice { Version = v.Version, Label = v.Version + (v.Assignable ? "" : " · nicht verfügbar"), Enabled = v.Assignable }));
            // A fixed version missing from the page is appended as a disabled entry, which
            // guarantees the First lookups below find a match for any selected Version.
            if (selected.Version is not null && choices.All(c => c.Version != selected.Version))
                choices.Add(new() { Version = selected.Version, Label = selected.Version + " · nicht verfügbar" });
            // If every entry is unchanged, the existing list stays bound and the new one is
            // dropped, so the combo box keeps its items instead of being rebound on every poll.
            if (assigned.ItemsSource is List<Choice> old && old.Select(c => (c.Version, c.Label, c.Enabled)).SequenceEqual(choices.Select(c => (c.Version, c.Label, c.Enabled))))
                choices = old;
            else assigned.ItemsSource = choices;
            assigned.SelectedItem = choices.First(c => c.Version == selected.Version);
            assignmentStatus.Text = selected.Version is null
                ? "Folgt automatisch der aktuellen OPS-Version."
                : choices.First(c => c.Version == selected.Version).Enabled ? "OPS " + selected.Version + " fest zugewiesen." : "Die zugewiesene OPS-Version ist nicht verfügbar. Die Zuweisung bleibt erhalten.";
        }
        finally
        {
            settingAssignment = false;
            // The hint stays visible only for a fixed version whose entry is disabled; an earlier
            // save failure overrides this and keeps the error text showing.
            assignmentStatus.Visibility = selected.Version is null || assigned.SelectedItem is not Choice c || c.Enabled
                ? Visibility.Collapsed : Visibility.Visible;
            if (assignmentFailed) { assignmentStatus.Text = "Zuweisung nicht gespeichert. Bitte erneut laden und versuchen."; assignmentStatus.Visibility = Visibility.Visible; }
        }
    }
    /// <summary>
    /// async void because it is an event handler; every path that changes the selection back goes
    /// through RestoreChoice so this handler does not save it.
    /// </summary>
    private async void SaveAssignment(object? sender, SelectionChangedEventArgs e)
    {
        // Skips programmatic changes, overlapping saves, a missing delegate, an empty selection
        // and a re-pick of the already assigned version.
        if (settingAssignment || savingAssignment || saveAssignment is null || assigned.SelectedItem is not Choice choice || choice.Version == selected.Version) return;
        // Picking a disabled entry only shows a notice and restores the previous selection;
        // nothing is sent.
        if (!choice.Enabled)
        {
            assignmentStatus.Visibility = Visibility.Visible;
            assignmentStatus.Text = "Diese OPS-Version ist nicht verfügbar. Die bisherige Zuweisung bleibt erhalten.";
            RestoreChoice();
            return;
        }
        // Cleared here so a later poll no longer shows an old failure once a new save starts.
        savingAssignment = true;
        assignmentFailed = false;
        assigned.IsEnabled = false;
        assignmentStatus.Visibility = Visibility.Visible;
        assignmentStatus.Text = "Versionszuweisung wird gespeichert …";
        try
        {
            // Sends the known subject and revision with the new version; the returned assignment,
            // including its revision, becomes the new selected value.
            var saved = await saveAssignment(new AppAssignment
            {
                Subject = selected.Subject, Revision = selected.Revision, Version = choice.Version
            });
            selected = saved;
            assignmentStatus.Text = choice.Version is null
                ? "Gespeichert: folgt automatisch der aktuellen OPS-Version."
                : "Gespeichert: OPS " + choice.Version + " bleibt fest zugewiesen.";
            assignmentStatus.Visibility = Visibility.Collapsed;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            assignmentFailed = true;
            assignmentStatus.Visibility = Visibility.Visible;
            assignmentStatus.Text = "Zuweisung nicht gespeichert. Bitte erneut laden und versuchen.";
            RestoreChoice();
        }
        finally { savingAssignment = false; assigned.IsEnabled = true; version.Text = AppVersion(installedVersion, selected.Version ?? publishedVersion); }
    }
    /// <summary>
    /// Selects the entry that matches the current assignment while settingAssignment is set, so the
    /// change does not re-enter SaveAssignment; if no entry matches, the selection becomes null.
    /// </summary>
    private void RestoreChoice()
    {
        settingAssignment = true;
        try { assigned.SelectedItem = assigned.Items.Cast<Choice>().FirstOrDefault(c => c.Version == selected.Version); }
        finally { settingAssignment = false; }
    }
    /// <summary>
    /// Called with fresh pilot data, typically on each poll; currentVersion is the published app
    /// version used when no fixed version is assigned.
    /// </summary>
    internal void Update(RolloutPilot pilot, string? currentVersion = null)
    {
        removalToken = pilot.RemovalToken;
        remove.Visibility = pilot.CanRemove && removalToken.Length == 64
            ? Visibility.Visible : Visibility.Collapsed;
        // Keep the offline/not-reported rules in one shared implementation.
        RolloutRules.SummarizeCurrent(pilot);
        // Card-level progress, version, speed and offline state come from the first device only;
        // the device rows below cover all of them.
        var first = pilot.Devices.FirstOrDefault();
        // Reported progress is only used while the pilot is in DifferentDistribution state.
        var report = pilot.State == "DifferentDistribution" ? first?.ReportedProgress : null;
        // Offline also covers a stale report: with LastSeenUtc 1000 and now 1075 the gap is 75
        // seconds, at least 60, so the card counts as offline and the speed is hidden.
        bool offline = first?.Offline == true || report is not null && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (first?.LastSeenUtc ?? report.ObservedUtc) >= 60;
        var percent = report?.Percent ?? pilot.Percent;
        var contentWork = first?.ContentWork;
        // Content work progress takes precedence over both reported and pilot percentages.
        if (contentWork is not null) percent = contentWork.Percent;
        var setupHint = first is not null && SetupHint?.Matches(first, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) == true
            ? SetupHint : null;
        var speed = !offline ? report?.NetworkBytesPerSecond ?? pilot.NetworkBytesPerSecond : null;
        installedVersion = first?.OPSVersion;
        publishedVersion = currentVersion;
        name.Text = string.IsNullOrWhiteSpace(pilot.DisplayName) ? "Pilot " + pilot.Subject : pilot.DisplayName;
        var isActive = (report?.State ?? pilot.State) != "Complete";
        // A report that says Complete while the pilot is still in DifferentDistribution is shown
        // as pending, not as current.
        var content = report?.State == "Complete" ? "DifferentDistribution" : report?.State ?? pilot.State;
        string? overall = setupHint?.Text
            ?? OverallState(content, installedVersion, selected.Version ?? publishedVersion);
        // With a content state or a matching setup hint, the summary starts with any version
        // mismatch and then shows the hint text or an outdated-mod notice, with the content state
        // added unless it is Complete or DifferentDistribution.
        if (ContentState.Length > 0 || setupHint is not null)
        {
            var version = OverallState("Complete", installedVersion, selected.Version ?? publishedVersion);
            var one = setupHint?.Text ?? "Mod-Version veraltet" + (content == "Complete" || content == "DifferentDistribution" ? "" : " · " + State(content));
            overall = (version == "Aktuell" ? "" : version + " · ") + one;
        }
        // Active content work without a setup hint replaces the summary with the version mismatch,
        // an optional outdated-mod notice and the work phase.
        if (contentWork is not null && setupHint is null)
        {
            var version = OverallState("Complete", installedVersion, selected.Version ?? publishedVersion);
            overall = (version == "Aktuell" ? "" : version + " · ") + (ContentState.Length > 0 ? "Mod-Version veraltet · " : "") + WorkState(contentWork.Phase);
        }
        bool error = pilot.State == "Error" || content == "Error";
        // Green requires no error, no hint, Complete content and a summary of exactly Aktuell, so
        // any version mismatch or extra note leaves the dot in the warning colour.
        bool success = !error && setupHint is null && content == "Complete" && overall == "Aktuell";
        statusDot.Fill = error ? StatusPalette.Error : success ? StatusPalette.Success : StatusPalette.Warning;
        var statusText = error ? "Fehler" : success ? "Aktuell" : "Unvollständig oder veraltet";
        AutomationProperties.SetName(statusDot, statusText);
        // After the state text come either content work details or, while active, the byte
        // transfer; then the speed while active and online, then the newest LastSeenUtc of any
        // device when RolloutTime allows it.
        summary.Text = overall + (contentWork is not null ? WorkDetail(contentWork)
            : isActive ? Transfer(report?.CompletedBytes ?? first?.CompletedBytes, report?.TotalBytes ?? first?.TotalBytes) : "") +
            (isActive && speed is not null ? " · " + Bytes(speed.Value) + "/s" : "") +
            (pilot.Devices.Max(d => d.LastSeenUtc) is { } seen && RolloutTime.ShowInSummary(seen) ? " · " + RolloutTime.Format(seen) : "");
        // Realigned here because changing the text can change the last line's ink; before load the
        // Loaded handler does it.
        if (name.IsLoaded) AlignPilotInk();
        version.Text = AppVersion(installedVersion, selected.Version ?? publishedVersion);
        bar.Value = percent ?? 0;
        // A null percent hides the bar, but active work below forces it visible again so the
        // indeterminate animation can show.
        bar.Visibility = percent is null ? Visibility.Collapsed : Visibility.Visible;
        bool indeterminate = !offline && (contentWork is not null || content is "Checking" or "Downloading" or "Installing");
        // Indeterminate only when there is no real percentage yet; a known value above zero is
        // drawn as a normal bar.
        bar.IsIndeterminate = indeterminate && (percent is null or 0);
        if (indeterminate) bar.Visibility = Visibility.Visible;
        ProgressActivity.SetActivityEnabled(bar, indeterminate);
        bar.SetResourceReference(Control.ForegroundProperty, offline ? "JgOfflineProgressFill" : "JgProgressFill");
        details.Visibility = Visibility.Visible;

        // Rows for devices no longer reported are removed before the remaining ones are placed.
        var keep = new HashSet<string>(pilot.Devices.Select(d => d.DeviceId), StringComparer.Ordinal);
        foreach (var id in deviceRows.Keys.Where(id => !keep.Contains(id)).ToArray())
        {
            devices.Children.Remove(deviceRows[id]);
            deviceRows.Remove(id);
        }
        int position = 0;
        // Devices that are online, have reported and are not disabled come first, then most recent
        // report first, then device id in ordinal order as a stable tiebreak.
        foreach (var it in pilot.Devices.OrderBy(d => d.Offline || !d.LastSeenUtc.HasValue || d.State == "Disabled").ThenByDescending(d => d.LastSeenUtc).ThenBy(d => d.DeviceId, StringComparer.Ordinal))
        {
            if (!deviceRows.TryGetValue(it.DeviceId, out var row))
            {
                row = new()
                {
                    Margin = new(0, 8, 0, 4),
                    TextWrapping = TextWrapping.Wrap
                };
                row.SetResourceReference(TextBlock.ForegroundProperty, "JgText");
                deviceRows.Add(it.DeviceId, row);
                // New rows are inserted at their sorted position, so the panel order matches the
                // sort without a full rebuild.
                devices.Children.Insert(position, row);
            }
            else if (devices.Children.IndexOf(row) != position)
            {
                devices.Children.Remove(row);
                devices.Children.Insert(position, row);
            }
            position++;
            // Each row lists last report, content revision, pending state, transfer and speed,
            // last success, error text, error time, matching diagnosis time, and profiles with ids
            // cut to at most 12 characters.
            row.Text = "Gemeldet: " + Time(it.LastSeenUtc) + "\n" +
                ((it.ReportedProgress?.Revision ?? it.ContentRevision) is { } revision ? "Inhaltsstand " + revision : "Noch kein Inhaltsstand gemeldet") +
                (it.State == "DifferentDistribution" ? " · Neuer Inhaltsstand bereit" : "") + (it.State == "Complete" ? "" : Transfer(it.CompletedBytes, it.TotalBytes)) + (it.Offline || it.State == "Complete" || it.NetworkBytesPerSecond is null ? "" : " · " + Bytes(it.NetworkBytesPerSecond.Value) + "/s") +
                (it.LastSuccessfulSyncUtc is null ? "" : "\nZuletzt erfolgreich: " + Time(it.LastSuccessfulSyncUtc)) +
                (it.ErrorCode == "" ? "" : "\n" + Error(it.ErrorCode)) +
                ((it.State == "Error" || it.ReportedProgress?.State == "Error") && (it.ReportedProgress?.ObservedUtc ?? it.ContentObservedUtc) is > 0 and { } reported ? "\nFehlerzeitpunkt: " + Time(reported) : "") +
                (setupHint is not null && setupHint.Matches(it, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ? "\nDiagnose: " + Time(setupHint.ObservedUtc) : "") +
                "\n" + (it.Profiles.Count == 0 ? "Keine bestätigten Profile gemeldet." : string.Join("\n", it.Profiles.Select(p => (p.Kind == "SavedGames" ? "Saved Games" : "DCS") + " · Profil " + p.Profile[..Math.Min(12, p.Profile.Length)])));
        }
    }
    private static string Time(long? utc) => RolloutTime.Format(utc);
    /// <summary>
    /// Unknown phases, including an empty one, fall back to the checking text.
    /// </summary>
    private static string WorkState(string phase) => phase == "Repair" ? "Inhalte werden wiederhergestellt" : phase == "Prepare" ? "Inhalte werden vorbereitet" : phase == "Apply" ? "Inhalte werden installiert" : phase == "Verify" ? "Abschlussprüfung" : "Inhalte werden geprüft";
    /// <summary>
    /// Passes includeComplete so a finished transfer still shows its byte totals, followed by a
    /// file count when the total file count is above zero.
    /// </summary>
    private static string WorkDetail(ContentWorkReport work)
    {
        var transfer = Transfer(work.CompletedBytes, work.TotalBytes, true);
        return transfer + (work.TotalFiles is > 0 ? " · " + work.CompletedFiles + "/" + work.TotalFiles + " Dateien" : "");
    }
    /// <summary>
    /// Combines the content state with a version comparison; a missing or unparsable version gives
    /// its own text when content is Complete and only the content state otherwise.
    /// </summary>
    internal static string OverallState(string content, string? installed, string? target)
    {
        if (!Version.TryParse(installed, out var local)) return content == "Complete" ? "OPS-Version noch nicht gemeldet" : State(content);
        if (!Version.TryParse(target, out var desired)) return content == "Complete" ? "OPS-Zielversion unbekannt" : State(content);
        int app = Normalize(local).CompareTo(Normalize(desired));
        var version = app == 0 ? "" : app < 0 ? "OPS-Version veraltet" : "OPS-Versionswechsel ausstehend";
        return content == "Complete" ? version == "" ? "Aktuell" : version : version == "" ? State(content) : version + " · " + State(content);
    }
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    /// <summary>
    /// Builds the version line in the details: a lower installed version offers the target as an
    /// update, a higher one reports a pending switch to the assigned version.
    /// </summary>
    internal static string AppVersion(string? installed, string? published)
    {
        if (!Version.TryParse(installed, out var local)) return "OPS-Version noch nicht gemeldet";
        if (!Version.TryParse(published, out var target)) return "OPS " + installed + " · keine Appversion veröffentlicht";
        int order = Normalize(local).CompareTo(Normalize(target));
        return "OPS " + installed + (order == 0 ? " · Zugewiesene Version installiert" : order < 0 ? " · OPS-Version veraltet · Update auf " + published + " verfügbar" : " · Wechsel auf zugewiesene Version " + published);
    }
    /// <summary>
    /// Needs a non-negative done and a positive total; unless includeComplete is set, a finished
    /// transfer returns an empty string. The unit is picked from the total, e.g. 1500000 of 3000000
    /// divides by 1000000 and yields " · 1,5/3,0 MB" with German decimal commas; below 1000 bytes
    /// whole numbers and B are used.
    /// </summary>
    private static string Transfer(long? done, long? total, bool includeComplete = false) => done is >= 0 and { } a && total is > 0 and { } b && (includeComplete || a < b)
        ? " · " + (a / (total >= 1000000000 ? 1000000000d : total >= 1000000 ? 1000000d : total >= 1000 ? 1000d : 1)).ToString(total >= 1000000000 ? "F1" : total >= 1000000 ? "F1" : total >= 1000 ? "F1" : "F0", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
           + "/" + (b / (total >= 1000000000 ? 1000000000d : total >= 1000000 ? 1000000d : total >= 1000 ? 1000d : 1)).ToString(total >= 1000000000 ? "F1" : total >= 1000000 ? "F1" : total >= 1000 ? "F1" : "F0", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " " + (total >= 1000000000 ? "GB" : total >= 1000000 ? "MB" : total >= 1000 ? "KB" : "B")
        : "";
    private static string Bytes(double value) => CompactProgressText.Size(value);
    /// <summary>
    /// Any unlisted code maps to the generic sync message; callers skip this for an empty code.
    /// </summary>
    private static string Error(string code) => code switch
    {
        "content_conflict" => "Dateikonflikt: Eigene Dateien bleiben erhalten.",
        "connection_failed" => "Verbindung unterbrochen.",
        "cancelled" => "Vorgang abgebrochen.",
        "unverified_content" => "Installation noch nicht vollständig bestätigt.",
        _ => "Synchronisation konnte nicht bestätigt werden.",
    };
    /// <summary>
    /// Any unlisted state, including an empty one, reads as no content report yet.
    /// </summary>
    private static string State(string value) => value switch
    {
        "Complete" => "Aktuell",
        "Downloading" => "Download läuft",
        "Installing" => "Installation läuft",
        "Checking" => "Inhalte werden geprüft",
        "WaitingForDcs" => "Wartet auf DCS-Ende",
        "Paused" => "Pausiert",
        "Waiting" => "Wartet auf Synchronisation",
        "Disabled" => "Gerät gesperrt",
        "DifferentDistribution" => "Synchronisation ausstehend",
        "Error" => "Fehler",
        "Incomplete" => "Installation unvollständig",
        _ => "Noch keine Inhaltsmeldung",
    };
}
