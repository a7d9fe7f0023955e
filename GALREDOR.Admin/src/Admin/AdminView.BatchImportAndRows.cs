/*
 * Turns batch imports and package manifests into what the batch lists show. Imports come in
 * through the source picker or a drop onto a list, and both paths go to RequestImport with a
 * delegate that supplies the paths. PrepareImport shows an indeterminate progress bar, records the
 * kind in importKind and hands the paths to ChooseSources. BatchRowOf folds every manifest of one
 * package into a single row, using BatchChange for the change text and RolloutConfirmed for the
 * confirmation flag.
 */
using System.Windows;
using System.Windows.Controls;
using GALREDOR.Presentation;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    // Quellen einer Importart über die Auswahl anfordern.
    async void ImportBatchSources(string kind) => await RequestImport(kind, () => PackageSourcePicker.Show(Window.GetWindow(this), kind));

    // Die zuletzt ausgewählte Stapelliste bestimmt, was entfernt werden kann.
    void BatchSelectionChanged(ListBox grid)
    {
        // An empty selection leaves focusedBatchList alone, so clearing one list does not move the
        // focus away from the list chosen last; the removal state is refreshed either way.
        if (grid.SelectedItem != null) focusedBatchList = grid;
        UpdateBatchRemoval();
    }

    // Abgelegte Ordner oder ZIP-Dateien als Quellen einer Importart übernehmen.
    async void BatchDropped(string kind, DragEventArgs e)
    {
        // The drop is marked handled before the data is read, so it counts as handled even when
        // the data holds no usable paths.
        e.Handled = true;
        var paths = BatchDrop(e.Data);
        // The throw sits inside the delegate, so a drop without usable paths only raises
        // ImportProblem when RequestImport calls the delegate.
        await RequestImport(kind, () => paths ?? throw new ImportProblem("Bitte Ordnerstruktur oder ZIP-Dateien ablegen."));
    }

    // Ausgewählte Quellen einer Importart prüfen und vorbereiten.
    async Task PrepareImport(string kind, string[] paths)
    {
        void Report(string message) => ReportImport(kind, message);
        Report("Quellen werden geprüft und vorbereitet …");
        progress.IsIndeterminate = true;
        progress.Visibility = Visibility.Visible;
        // ChooseSources receives only the paths, and the kind is kept beforehand in the shared
        // field importKind.
        importKind = kind;
        await ChooseSources(paths);
    }

    /// <summary>
    /// Checks the signed document against config.TrustedKeys and yields it as a ContentManifest.
    /// </summary>
    ContentManifest VerifyManifest(SignedDocument d) => Wire.Verify<ContentManifest>(d, config.TrustedKeys);

    // Stapelzeile aus allen Manifesten eines Pakets bilden.
    BatchRow BatchRowOf(IGrouping<string, ContentManifest> group, bool editing, BatchJob displayJob, Dictionary<string, ContentManifest> baseline, Dictionary<string, ContentManifest> confirmed, Func<ContentManifest, bool> rolloutChoice)
    {
        // A group from GroupBy always holds at least one manifest, so manifests[0] exists, and the
        // first manifest supplies the id, name, kind and rollout choice.
        var manifests = group.ToArray();
        var first = manifests[0];
        // Mixed changes fall back to "Aktualisieren". For example, one manifest "Neu" and another
        // "Ersetzen" give two distinct values, so the row shows "Aktualisieren".
        var changes = manifests.Select(m => BatchChange(m, editing, displayJob, baseline)).Distinct().ToArray();
        return new BatchRow
        {
            RolloutConfirmed = manifests.All(m => RolloutConfirmed(m, confirmed)),
            Ausrollen = rolloutChoice(first),
            Id = first.Id,
            Paket = first.Pack?.Name ?? first.Name,
            Art = ContentPackRules.Kind(first),
            Ziel = string.Join(" + ", manifests.Select(BatchTarget).Distinct()),
            Änderung = changes.Length == 1 ? changes[0] : "Aktualisieren"
        };
    }

    static string BatchChange(ContentManifest m, bool editing, BatchJob displayJob, Dictionary<string, ContentManifest> baseline)
    {
        // Removal is checked first, so an id that is both removed and uploaded shows "Entfernen".
        // Outside editing, every manifest is "Unverändert".
        if (editing && displayJob.Request.Remove.Contains(m.Id)) return "Entfernen";
        if (!editing || !displayJob.Request.Packages.Any(p => p.Id == m.Id)) return "Unverändert";
        // An id already in baseline is replaced; any other id is new.
        return baseline.ContainsKey(m.Id) ? "Ersetzen" : "Neu";
    }

    // Bestätigt ist nur ein unverändertes Manifest, dessen Paket das Ausrollen nicht abgeschaltet hat.
    static bool RolloutConfirmed(ContentManifest m, Dictionary<string, ContentManifest> confirmed) =>
        confirmed.TryGetValue(m.Id, out var accepted) && accepted.Pack?.RolloutEnabled != false &&
        Wire.Hash(Wire.Encode(accepted)) == Wire.Hash(Wire.Encode(m));

    /// <summary>
    /// Both overloads match rows by Id alone, one for a single selection and one for several.
    /// </summary>
    static bool IsSelected(BatchRow r, string selected) => r.Id == selected;

    static bool IsSelected(BatchRow r, string[] selectedIds) => selectedIds.Contains(r.Id);
}
