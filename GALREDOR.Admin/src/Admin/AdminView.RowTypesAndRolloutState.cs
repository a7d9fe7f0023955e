/*
 * Finishes a simple livery import and supplies the row models and rollout helpers used by the
 * admin view. Import publishes the fully uploaded livery and clears the saved upload state once
 * history shows it was published. DiagnosticRow derives its display columns from a pilot
 * diagnostic report and, on Update, raises change notifications only for columns whose values
 * changed. RolloutContentState rewrites current-rollout pilot rows from device reports and builds
 * a German summary of stale content kinds. RolloutTime turns Unix-second timestamps into relative
 * or calendar text.
 */
using GALREDOR.Protocol;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    private async Task Import()
    {
        // Import proceeds only when the pending request is a simple import and its upload has
        // finished, meaning simpleUploadId equals the request id.
        if (pending?.SimpleImport != true || simpleUploadId != pending.Request.Id)
        {
            throw new ImportProblem("Bitte die ausgewählte Livery zuerst vollständig hochladen.");
        }
        var id = pending.Request.Id;
        await Publish();
        // Local state is cleared only when history holds an entry for this request id, so a
        // Publish that records nothing leaves the pending upload in place.
        if (repository?.History.Any(h => h.RequestId == id) == true)
        {
            preparedLivery = null;
            simpleUploadId = null;
            pending = null;
            // Overwrites the persisted file with an empty PendingUpload, so a later load finds no
            // pending upload.
            store.Write("pending-upload.json", new PendingUpload());
            importFiles.ItemsSource = null;
            importSummary.Text = "Die Livery ist für Mitglieder veröffentlicht. Der automatische Abgleich übernimmt sie in die bestätigten Saved-Games-Profile.";
        }
    }
}
public sealed class CatalogRow
{
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Type { get; set; } = "";
}
public sealed class DiagnosticRow : global::System.ComponentModel.INotifyPropertyChanged
{
    private bool expanded;
    public string Pilot => Report.DisplayName;
    /// <summary>
    /// Utc is in Unix seconds and is shown in local time using the current culture's short date and
    /// time pattern.
    /// </summary>
    public string Time => DateTimeOffset.FromUnixTimeSeconds(Report.Event.Utc).ToLocalTime().ToString("g");
    /// <summary>
    /// Area is the description text before the first colon, so "Sync: timeout" gives "Sync". A
    /// description without a colon is returned whole.
    /// </summary>
    public string Area => DiagnosticRules.Description(Report.Event).Split(':')[0];
    public string Error => DiagnosticRules.Description(Report.Event);
    public string Version => Report.Event.Context.OPSVersion;
    public string Status => Report.Event.Context.SyncState;
    public string Detail => AdminView.Detail(Report);
    public bool IsExpanded
    {
        get => expanded;
        set
        {
            if (expanded == value) return;
            expanded = value;
            PropertyChanged?.Invoke(this, new(nameof(IsExpanded)));
        }
    }
    public event global::System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    internal void Update(PilotDiagnostic report)
    {
        // All derived values are captured before Report is replaced, so bindings refresh only the
        // columns that changed. IsExpanded is not touched, so expansion survives updates.
        var old = (Pilot, Time, Area, Error, Version, Status, Detail);
        Report = report;
        if (old.Pilot != Pilot) PropertyChanged?.Invoke(this, new(nameof(Pilot)));
        if (old.Time != Time) PropertyChanged?.Invoke(this, new(nameof(Time)));
        if (old.Area != Area) PropertyChanged?.Invoke(this, new(nameof(Area)));
        if (old.Error != Error) PropertyChanged?.Invoke(this, new(nameof(Error)));
        if (old.Version != Version) PropertyChanged?.Invoke(this, new(nameof(Version)));
        if (old.Status != Status) PropertyChanged?.Invoke(this, new(nameof(Status)));
        if (old.Detail != Detail) PropertyChanged?.Invoke(this, new(nameof(Detail)));
    }
    public PilotDiagnostic Report { get; set; } = new();
}
internal static class RolloutContentState
{
    internal static void ApplyDisabledStatus(RolloutPage page, IEnumerable<DeviceStatusView> reports)
    {
        if (page.TargetId != "current") return;
        // For each DiscordId, keeps the most recently seen enabled device that has a status, with
        // ties broken by ordinal DeviceId.
        var disabled = reports.Where(d => !d.Disabled && d.LastSeenUtc.HasValue && d.Status != null)
            .GroupBy(d => d.DiscordId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(d => d.LastSeenUtc).ThenBy(d => d.DeviceId, StringComparer.Ordinal).First());
        foreach (var pilot in page.Items)
        {
            // Only pilots whose chosen device reports schema 1 modules, with no official content
            // and no pending removal, are rewritten.
            if (!disabled.TryGetValue(pilot.Subject, out var device) || device.Status!.Modules is not { Schema: 1, AnyOfficial: false, OfficialRemovalPending: false }) continue;
            // Skips the pilot when an existing entry was seen later. With no entries the maximum
            // is null, the comparison is false, and the pilot is rewritten.
            if (device.LastSeenUtc < pilot.Devices.Select(d => d.LastSeenUtc).DefaultIfEmpty().Max()) continue;
            // Replaces every device entry with one entry marked complete at 100 percent.
            // SummarizeCurrent then recomputes the pilot's summary from it.
            pilot.Devices = [new() { DeviceId = device.DeviceId, OPSVersion = device.Status.OPSVersion, LastSeenUtc = device.LastSeenUtc, ContentObservedUtc = device.LastSeenUtc, Offline = device.Stale, State = "Complete", TotalBytes = 0, CompletedBytes = 0, Percent = 100 }];
            RolloutRules.SummarizeCurrent(pilot);
        }
    }
    internal static string Describe(ClientStatus status, IEnumerable<ContentManifest> target)
    {
        if (status.Modules is { Schema: 1, AnyOfficial: false }) return "";
        if (status.Schema != 2 || status.Rollout == null) return "";
        try
        {
            // Called only to validate the status. An InvalidDataException yields an empty
            // description.
            RolloutRules.Status(status);
        }
        catch (InvalidDataException)
        {
            return "";
        }
        var stale = new HashSet<string>(StringComparer.Ordinal);
        foreach (var manifest in target)
        {
            var package = status.Rollout.Packages.FirstOrDefault(p => p.Id == manifest.Id);
            // A manifest is stale when its package is missing, its hash differs from the hash of
            // the encoded manifest, or the package is not ready.
            var invalid = package is null || package.ManifestHash != Wire.Hash(Wire.Encode(manifest)) || !package.Ready;
            if (!invalid && package!.Active)
            {
                var profiles = status.Rollout.Targets.Where(t => t.Kind == manifest.Target).ToArray();
                // An active package also needs every target profile of the manifest's kind to
                // report this id and version. If there are no such profiles, the manifest counts
                // as stale.
                invalid = profiles.Length == 0 || profiles.Any(p => !status.ContentVersions.Any(c => c.Id == manifest.Id && c.Version == manifest.Version && c.Profile == p.Profile));
            }
            if (invalid) stale.Add(ContentPackRules.Kind(manifest));
        }
        // Output follows the fixed order Mod, Livery, Mission, so stale {"Livery","Mod"} gives
        // "Mods veraltet · Liveries veraltet". Any other kind is dropped.
        return string.Join(" · ", new[] { ("Mod", "Mods"), ("Livery", "Liveries"), ("Mission", "Missionen") }
            .Where(p => stale.Contains(p.Item1)).Select(p => p.Item2 + " veraltet"));
    }
}
internal static class RolloutTime
{
    /// <summary>
    /// True only for a known timestamp at least 135 seconds old. Future timestamps give false.
    /// </summary>
    internal static bool ShowInSummary(long? utc, DateTimeOffset? now = null) =>
        utc is { } value && (now ?? DateTimeOffset.UtcNow) - DateTimeOffset.FromUnixTimeSeconds(value) >= TimeSpan.FromSeconds(135);
    internal static string Format(long? utc, DateTime? localNow = null)
    {
        if (utc is not { } value) return "Unbekannt";
        var reported = DateTimeOffset.FromUnixTimeSeconds(value).LocalDateTime;
        var now = localNow is { } d ? new DateTimeOffset(d) : DateTimeOffset.Now;
        var age = now - DateTimeOffset.FromUnixTimeSeconds(value);
        // A past time on the same local day is shown relative, so an age of 125 minutes gives "vor
        // 2 Std. 5 Min.".
        if (age >= TimeSpan.Zero && reported.Date == now.LocalDateTime.Date)
        {
            var minutes = (int)age.TotalMinutes;
            return minutes == 0 ? "vor weniger als 1 Min." : minutes < 60 ? $"vor {minutes} Min." : $"vor {minutes / 60} Std. {minutes % 60} Min.";
        }
        var today = now.LocalDateTime.Date;
        // Otherwise a future time today shows "Heute" with the time, yesterday shows "Gestern"
        // alone, and older dates show dd.MM.yyyy alone.
        var day = reported.Date == today ? "Heute" : reported.Date == today.AddDays(-1) ? "Gestern" : reported.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return reported.Date == today ? $"{day} {reported.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)}" : day;
    }
}
