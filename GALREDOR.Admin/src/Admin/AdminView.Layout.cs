/*
 * Builds the administration view in code. BuildLayout merges the theme, adds the connection
 * buttons and stacks status, progress and actions above the tab control, which starts disabled
 * until access is confirmed. The manual tab's buttons run their work through Run and then redraw
 * the catalog table, which RenderCatalog fills from verified repository entries. Current lets a
 * finished load check that it still applies, and RolloutBinding ties timers and preloading to the
 * view's lifetime events.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GALREDOR.Presentation;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    static ListBox PackageList(int order) => new() { TabIndex = order };
    static TextBlock Label(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) };
    /// <summary>
    /// Any target other than "DcsInstallation", including null or empty, is shown as Saved Games.
    /// </summary>
    static string BatchTarget(ContentManifest m) => m.Target == "DcsInstallation" ? "DCS Installation" : "Saved Games";
    /// <summary>
    /// A load still belongs to the view while no reload started since, the tabs are usable and
    /// the view is not closing.
    /// </summary>
    bool Current(long epoch) => epoch == loadingEpoch && tabs.IsEnabled && !closing.IsCancellationRequested;

    /// <summary>
    /// Assembles the view: connection bar, status and progress above the administration tabs.
    /// The tabs stay disabled until a publisher refresh confirms access.
    /// </summary>
    void BuildLayout()
    {
        // The theme is merged before the resource references below, and those keys must come from
        // it. SetResourceReference keeps following the resource if it changes later.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/GALREDOR.Admin;component/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "JgBackground");
        SetResourceReference(ForegroundProperty, "JgText");
        SetResourceReference(FontFamilyProperty, "JgFontFamily");
        connectionActions.Children.Add(Button("Server einrichten …", Configure));
        connectionActions.Children.Add(Button("Mit Discord anmelden", Login));
        connectionActions.Children.Add(Button("Neu laden", OnReloadRequested));
        connectionActions.Children.Add(Button("Abmelden", Logout));
        publisherRetry.Visibility = Visibility.Collapsed;
        progress.Visibility = Visibility.Collapsed;
        // The legacy import tab is built and added with the others but stays collapsed, so it
        // exists in tabs without being shown.
        legacyImportTab = BuildImportTab();
        legacyImportTab.Visibility = Visibility.Collapsed;
        foreach (var tab in new[] { BuildBatchTab(), legacyImportTab, new TabItem { Header = "Freigaben", Content = BuildMemberPanel() }, BuildRolloutTab(),
            BuildDiagnosticTab(), new TabItem { Header = "Verlauf", Content = BuildHistoryPanel() }, BuildManualTab() })
            tabs.Items.Add(tab);
        InitializeAdministrationTabs();
        InitializeSectionLoading();
        var top = new StackPanel { Margin = new Thickness(7, 8, 7, 4) };
        top.Children.Add(connectionActions);
        top.Children.Add(status);
        top.Children.Add(progress);
        var actions = new WrapPanel();
        actions.Children.Add(Button("Aktualisieren", OnRefreshRequested));
        actions.Children.Add(publisherRetry);
        top.Children.Add(actions);
        // The top panel is docked first; the tab control, as last child, fills the remaining
        // space.
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(tabs);
        Content = root;
        // Disabling the tabs also makes Current return false for any load until access is
        // confirmed and the tabs are enabled again.
        tabs.IsEnabled = false;
    }

    /// <summary>
    /// The manual form: a single draft or app release from a local folder, and withdrawal of a
    /// published entry.
    /// </summary>
    TabItem BuildManualTab()
    {
        // The form's labels mark category and changelog as used only for an app update.
        type.ItemsSource = new[] { "Livery", "Mod", "Mission", "Application" };
        type.SelectedIndex = 0;
        category.ItemsSource = new[] { "Optional", "Recommended", "Required" };
        category.SelectedIndex = 0;
        changelog.AcceptsReturn = true;
        changelog.TextWrapping = TextWrapping.Wrap;
        changelog.MinHeight = 60;
        catalogGrid.IsReadOnly = true;
        catalogGrid.SelectionMode = DataGridSelectionMode.Single;
        var form = new StackPanel { Margin = new Thickness(12) };
        // Each field follows its label; the source folder field alone also gets a browse button.
        foreach (var (label, field) in new (string, Control)[] { ("Quellordner", source), ("Paket-ID", packageId), ("Name", name), ("Version", version),
            ("Zielordner", target), ("Art", type), ("Kategorie (nur App-Update)", category), ("Änderungen (nur App-Update)", changelog) })
        {
            form.Children.Add(Label(label));
            form.Children.Add(field);
            if (field == source) form.Children.Add(Button("Ordner wählen …", Browse));
        }
        var actions = new WrapPanel();
        actions.Children.Add(Button("Rechte und Hinweise …", async (_, _) => await Run(EditManualRights)));
        actions.Children.Add(Button("Entwurf hochladen", async (_, _) => await Run(NewDraft)));
        actions.Children.Add(Button("Upload fortsetzen", async (_, _) => await Run(Resume)));
        // Publish and withdrawal redraw the catalog only after their work completes without
        // throwing inside Run's delegate.
        actions.Children.Add(Button("Veröffentlichen", async (_, _) => await Run(async () => { await Publish(); RenderCatalog(); })));
        form.Children.Add(actions);
        form.Children.Add(Label("Veröffentlichter Stand"));
        form.Children.Add(CardTable(catalogGrid));
        form.Children.Add(Button("Auswahl zurückziehen", async (_, _) => await Run(async () => { await Withdraw(); RenderCatalog(); })));
        // The table is redrawn whenever it becomes visible, so returning to the tab shows the
        // latest loaded repository.
        catalogGrid.IsVisibleChanged += (_, _) => { if (catalogGrid.IsVisible) RenderCatalog(); };
        return new TabItem { Header = "Manuell", Content = PageScrolling.Create(form) };
    }

    /// <summary>
    /// Without a loaded repository and config the table is left as it is. Otherwise each catalog
    /// entry is verified, and an app release, when present, goes first as an "Application" row.
    /// </summary>
    void RenderCatalog()
    {
        if (repository is null || config is null) return;
        var rows = repository.Catalog.Select(VerifyManifest).Select(m => new CatalogRow { Id = m.Id, Version = m.Version, Type = m.Type }).ToList();
        if (repository.Release is not null)
        {
            var release = Wire.Verify<AppRelease>(repository.Release, config.TrustedKeys);
            rows.Insert(0, new CatalogRow { Id = release.Package.Id, Version = release.Version, Type = "Application" });
        }
        catalogGrid.ItemsSource = rows;
    }

    /// <summary>
    /// Ties the view's lifetime events to its handlers: loading starts the timers and the
    /// preload, becoming visible refreshes the selected section, unloading pauses rollout polling.
    /// </summary>
    sealed class RolloutBinding
    {
        /// <summary>
        /// Loaded can fire again after the view is unloaded and shown again, which restarts the
        /// timers and preload. Unloaded stops only the rollout timer.
        /// </summary>
        internal RolloutBinding(AdminView view)
        {
            view.Loaded += view.StartTimer;
            view.Loaded += view.StartRolloutTimer;
            view.Loaded += view.OnPreloadRequested;
            view.IsVisibleChanged += view.OnVisibilityChanged;
            view.Unloaded += (_, _) => view.rolloutTimer.Stop();
        }
    }
}
