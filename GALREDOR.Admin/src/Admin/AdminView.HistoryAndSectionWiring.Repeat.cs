// Out of the build (see GALREDOR.Admin.csproj): repeats moved out of AdminView.ContentSections.cs.
// PublicationHistory stood twice with RenderHistory (AdminView.PublisherActionsAndHistory.cs), which works on the paged
// history. The section wiring below (own file dialog, AddImported, FailImportWork, statusPanel,
// categories) stood twice with ImportBatchSources, BatchDropped and BatchSelectionChanged
// (AdminView.BatchImportAndRows.cs), which ContentSections uses.
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    /// <summary>
    /// Builds the history rows. Each publication is paired with a verified manifest of the same
    /// package id, and publications sharing revision, action, actor and pack form one row, newest
    /// revision first.
    /// </summary>
    private System.Collections.IEnumerable PublicationHistory()
    {
        // The verified manifests serve twice: they supply names and kinds, and they decide whether
        // a row is still active.
        var known = repository.Manifests.Select(d => Wire.Verify<ContentManifest>(d, config.TrustedKeys)).ToArray();
        // The pack part of the grouping key falls back from the publication's pack id to the
        // manifest's pack key, and then to the bare package id.
        return repository.Publications
            .Select(p => new { Publication = p, Manifest = known.FirstOrDefault(m => m.Id == p.PackageId) })
            .GroupBy(x => new
            {
                x.Publication.Revision,
                x.Publication.Action,
                x.Publication.Actor,
                Pack = x.Publication.Pack?.Id ?? (x.Manifest is null ? x.Publication.PackageId : ContentPackRules.Key(x.Manifest))
            })
            .OrderByDescending(g => g.Key.Revision)
            .Select(g =>
            {
                // The group's first entry stands for the whole row in time, actor, name and type.
                var pub = g.First().Publication;
                var manifest = g.First().Manifest;
                var time = Time(pub.PublishedUtc);
                // An actor missing from memberNames is shown by id, for example "Mitglied 42".
                var actor = memberNames.TryGetValue(pub.Actor, out var name) ? name : "Mitglied " + pub.Actor;
                // Names fall back from pack name to publication name to manifest name. Without a
                // manifest, app publications read "GALREDOR" and others their package id.
                var package = pub.Pack?.Name ?? pub.Name ?? (manifest is null ? pub.Application ? "GALREDOR" : pub.PackageId : ContentPackRules.Name(manifest));
                // Distinct versions of the group are joined, so a row covering 1.2 and 1.3 shows
                // "1.2 / 1.3".
                var version = string.Join(" / ", g.Select(x => x.Publication.Version).Distinct());
                var type = !pub.Application ? pub.Pack?.Kind ?? pub.Type ?? (manifest is null ? "Inhalt" : ContentPackRules.Kind(manifest)) : "Update";
                var withdrawn = pub.Action.EndsWith("Withdrawn", StringComparison.Ordinal);
                var action = withdrawn ? "Zurückgezogen" : "Veröffentlicht";
                // A row is active when any entry matches a verified manifest by id and version, or
                // when it is an app publication whose version equals the verified current release.
                // Otherwise it counts as finished.
                var state = withdrawn
                    ? "Zurückgezogen"
                    : known.Any(c => g.Any(x => x.Publication.PackageId == c.Id && x.Publication.Version == c.Version)) ||
                      pub.Application && repository?.Release is not null && Wire.Verify<AppRelease>(repository.Release, config.TrustedKeys).Version == pub.Version
                        ? "Aktiv"
                        : "Abgeschlossen";
                return new { Time = time, Actor = actor, Package = package, Version = version, Type = type, Action = action, State = state, pub.Revision };
            })
            .ToArray();
    }

    private void SectionWiringRepeat(string kind, ListBox grid, Grid sections, DockPanel section)
    {
            // importSelectionPending stays true while the dialog is open, so drops arriving
            // meanwhile are ignored. The finally block clears it even when the dialog is
            // cancelled.
            var select = Button("Auswählen …", (_,_)=>{importSelectionPending=true;try{
                var dialog=new Microsoft.Win32.OpenFileDialog{Multiselect=true,Filter="DCS-Veröffentlichungen|*.miz;*.zip;*.7z;*.lua;*.json;*.brf;*.png;*.dds;*.jpg|Alle Dateien|*.*"};
                if(dialog.ShowDialog(Window.GetWindow(this))!=true) return;
                // A single missing path throws, and FailImportWork then reports it, so none of the
                // selection is added.
                var selected=dialog.FileNames.Select(f=>File.Exists(f)||Directory.Exists(f) ? f : throw new FileNotFoundException("Veröffentlichung nicht gefunden.",f)).ToArray();
                AddImported(kind,selected);
            }catch(Exception error){FailImportWork(kind,"Auswahl nicht möglich",error);} finally{importSelectionPending=false;}});
            // Each DockPanel in sections must hold its ListBox as second child, otherwise the cast
            // throws. The panel shows only for the first two categories and only while some list
            // has a selection.
            grid.SelectionChanged += (_,_)=>statusPanel.Visibility=(categories.SelectedIndex==0||categories.SelectedIndex==1)&&sections.Children.OfType<DockPanel>().Any(c=>((ListBox)c.Children[1]).SelectedItems.Count>0)?Visibility.Visible:Visibility.Collapsed;
            section.PreviewDrop += async (_,e) =>
            {
                if(importSelectionPending)return;
                // The drop is marked handled before the null check, so it is consumed even when no
                // usable sources came out of it.
                var sources = BatchDrop(e.Data); e.Handled = true; if (sources is null) return;
                await AddImported(kind, sources); };
    }
}
