/*
 * Builds the content tab's stacked package sections, plus a guarded reader for feature
 * assignments. FeatureAssignmentReader captures the current loading epoch. Each read it returns
 * does nothing once that epoch has changed, the tabs are disabled or the view is closing, and a
 * 401 or 403 failure turns into a lock plus AccessDenied. ContentSections lays out one auto-height
 * grid row per group. Each row pairs a drop card and a select button with the group's ListBox, and
 * sends card clicks, selection changes and drag-and-drop to the batch handlers, keyed by the
 * group's kind string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

namespace GALREDOR.Admin;

public sealed partial class AdminView : UserControl, IDisposable
{
    private Func<string, Task> FeatureAssignmentReader()
    {
        // Snapshot of loadingEpoch: any later change to that field makes Current() false for every
        // read issued through this delegate, so results from an outdated load are not acted on.
        var epoch = loadingEpoch;
        bool Current() => epoch == loadingEpoch && tabs.IsEnabled && !closing.IsCancellationRequested;
        void Failed(Exception error)
        {
            // Only access-denied statuses from a still-current read have an effect; other
            // exception types, other statuses and failures after the epoch changed are dropped
            // here.
            if (!Current() || error is not ServerApiException { Status: 401 or 403 }) return;
            Lock();
            AccessDenied?.Invoke(this, EventArgs.Empty);
        }
        async Task Read(string subject)
        {
            // OutOfMemoryException is excluded from the catch filter so it still propagates; every
            // other exception goes to Failed instead of escaping the returned task.
            try
            {
                if (!Current()) return;
                await ReadFeatureAssignment(subject, true);
            }
            catch (Exception error) when (error is not OutOfMemoryException) { Failed(error); }
        }
        // Each call yields a new delegate tied to the epoch at that moment, so a delegate fetched
        // before a reload stays inert afterwards.
        return Read;
    }

    private Grid ContentSections(IReadOnlyList<(string Title, string Kind, ListBox Grid)> groups)
    {
        var sections = new Grid();
        // The row index equals the group index, so sections appear in list order; an empty list
        // yields an empty grid.
        for (var row = 0; row < groups.Count; row++)
        {
            sections.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddSection(groups[row].Title, groups[row].Kind, groups[row].Grid, row);
        }
        return sections;

        void AddSection(string title, string kind, ListBox grid, int row)
        {
            // With int.MaxValue, AlternationIndex never wraps, so it equals each item's position
            // in the list.
            grid.AlternationCount = int.MaxValue;
            grid.SelectionMode = SelectionMode.Extended;
            grid.FocusVisualStyle = null;
            grid.Background = Brushes.Transparent;
            grid.Foreground = (Brush)FindResource("JgText");
            grid.BorderThickness = new Thickness(0);
            grid.Padding = new Thickness(0);
            grid.Margin = new Thickness(0);
            // The ListBox and item templates shrink to bare presenters, which removes the default
            // border, scroll viewer and selection chrome; item visuals come only from the card
            // data template.
            grid.Template = new ControlTemplate(typeof(ListBox)) { VisualTree = new FrameworkElementFactory(typeof(ItemsPresenter)) };
            grid.ItemTemplate = (DataTemplate)FindResource("JgPublisherPackageCard");
            var itemStyle = new Style(typeof(ListBoxItem));
            itemStyle.Setters.Add(new Setter(ForegroundProperty, FindResource("JgText")));
            itemStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            itemStyle.Setters.Add(new Setter(FocusVisualStyleProperty, null));
            itemStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
            itemStyle.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) }));
            grid.ItemContainerStyle = itemStyle;
            ScrollViewer.SetVerticalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
            ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
            // Clicks from buttons inside any package card bubble up to this one handler for the
            // whole list.
            grid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(PackageCardAction));
            var section = new DockPanel { Margin = new Thickness(0, 0, 0, 24), AllowDrop = true }; Grid.SetRow(section, row); sections.Children.Add(section);
            var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); section.Children.Add(header);
            var heading = new TextBlock { Text = title }; heading.SetResourceReference(StyleProperty, "JgSectionHeading"); header.Children.Add(heading);
            var drop = new Border { Padding = new Thickness(20, 12, 20, 12), Margin = new Thickness(0, 0, 0, 6), Tag = kind }; drop.SetResourceReference(StyleProperty, "JgCard");
            // The drop card's corner radius is recomputed by the converter whenever the list's
            // Items.Count changes, with "Source" passed as the parameter.
            var multi = new MultiBinding { Converter = (IMultiValueConverter)FindResource("JgPublisherGroupCorners"), ConverterParameter = "Source" };
            multi.Bindings.Add(new Binding("Items.Count") { Source = grid });
            drop.SetBinding(Border.CornerRadiusProperty, multi); AutomationProperties.SetName(drop, $"{title} · Pakete ablegen oder auswählen");
            var dropContent = new Grid(); dropContent.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); dropContent.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); drop.Child = dropContent;
            header.Children.Add(drop);
            var hint = new TextBlock { Text = kind == "Mission" ? ".miz, Ordnerstruktur oder ZIP hier ablegen" : "Ordnerstruktur oder ZIP hier ablegen", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "JgMuted"); dropContent.Children.Add(hint);
            var select = Button("Auswählen …", (_,_)=>ImportBatchSources(kind));
            select.SetResourceReference(StyleProperty, "PackageActionButton"); select.Tag = kind; select.Margin = new Thickness(0); select.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(select, 1); dropContent.Children.Add(select);
            var feedback = new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=13,Visibility=Visibility.Collapsed,Margin=new Thickness(0,4,0,4)};
            // importFeedback is keyed by kind, so if two groups share a kind, the later row's text
            // block replaces the earlier one in the map.
            importFeedback[kind]=feedback; header.Children.Add(feedback);
            section.Children.Add(grid);
            grid.SelectionChanged += (_,_)=>BatchSelectionChanged(grid);
            // Preview events on the whole section accept drops, not just the drop card. Copy is
            // offered only when no import selection or batch action is pending, the tabs are
            // enabled and BatchDrop recognises the data; Handled stops inner controls from
            // overriding the effect.
            section.PreviewDragOver += (_,e) => { e.Effects=!importSelectionPending&&!batchActionPending&&tabs.IsEnabled&&BatchDrop(e.Data)!=null? DragDropEffects.Copy:DragDropEffects.None; e.Handled=true; }; section.PreviewDrop += (_,e) => BatchDropped(kind, e);
        }
    }
}
