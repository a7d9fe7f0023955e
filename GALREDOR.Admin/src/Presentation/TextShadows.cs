/*
 * Adds a blurred text shadow under every text element inside any element whose Enabled attached
 * property is true. Each enabled, loaded root gets one Watch, stored in a private attached
 * property, which walks the visual tree and places a GlyphShadowAdorner for each text element into
 * a zero-sized Canvas inserted into a nearby ancestor panel. Layout updates, visibility changes
 * and application-wide Loaded/Unloaded events all go through Request, which merges them into one
 * Render-priority dispatcher callback that runs Update. Update either repaints the cached shadows
 * or, when the tree is marked dirty, rebuilds the set of targets and removes stale shadows, hosts
 * and temporary Border wrappers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace GALREDOR.Presentation;

public static class TextShadows
{
    /// <summary>
    /// Defaults to false; Changed runs on each change of the value and rewires the root's Loaded
    /// and Unloaded handlers.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(TextShadows), new PropertyMetadata(false, Changed));
    /// <summary>
    /// Holds the Watch that owns a root's shadows; only roots started by Start carry it, and
    /// TreeChanged finds it by walking upward.
    /// </summary>
    private static readonly DependencyProperty WatchProperty = DependencyProperty.RegisterAttached("Watch", typeof(Watch), typeof(TextShadows));
    /// <summary>
    /// Set on each text source that has a shadow so ShadowFor can return it; Remove clears it.
    /// </summary>
    private static readonly DependencyProperty LayerProperty = DependencyProperty.RegisterAttached("Layer", typeof(GlyphShadowAdorner), typeof(TextShadows));
    /// <summary>
    /// Frozen so one instance can be shared by every shadow.
    /// </summary>
    internal static readonly BlurEffect SharedBlur = CreateBlur();
    internal static readonly Brush ShadowInk = new SolidColorBrush(ShadowSettings.Color);

    static TextShadows()
    {
        // Clipped underlays are created microseconds before the source becomes
        // visible, so neither Window.Loaded nor LayoutUpdated reliably sees them.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(TreeChanged), true);
        // Passing true for handledEventsToo means Loaded and Unloaded arrive here even when
        // another handler marked them handled.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.UnloadedEvent, new RoutedEventHandler(TreeChanged), true);
    }

    /// <summary>
    /// Walks up from the loaded or unloaded element and marks only the nearest Watch dirty.
    /// Elements outside any enabled root reach the tree top with no effect. Because this runs for
    /// every FrameworkElement, each event costs one upward walk.
    /// </summary>
    private static void TreeChanged(object sender, RoutedEventArgs args)
    {
        for (var node = sender as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (node.GetValue(WatchProperty) is Watch watch)
            {
                watch.InvalidateTree();
                return;
            }
        }
    }

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);
    internal static GlyphShadowAdorner? ShadowFor(DependencyObject target) => target.GetValue(LayerProperty) as GlyphShadowAdorner;

    private static BlurEffect CreateBlur()
    {
        var blur = new BlurEffect { Radius = 10.0, RenderingBias = RenderingBias.Quality };
        blur.Freeze();
        return blur;
    }

    /// <summary>
    /// Handlers are removed and the old watch stopped first, so setting the property again never
    /// leaves duplicate subscriptions or two watches on one root. An element that is already loaded
    /// starts at once, because Loaded will not fire for it again.
    /// </summary>
    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement root)
        {
            return;
        }

        root.Loaded -= Loaded;
        root.Unloaded -= Unloaded;
        Stop(root);
        if ((bool)args.NewValue)
        {
            root.Loaded += Loaded;
            root.Unloaded += Unloaded;
            if (root.IsLoaded)
            {
                Start(root);
            }
        }
    }

    private static void Loaded(object sender, RoutedEventArgs args) => Start((FrameworkElement)sender);
    private static void Unloaded(object sender, RoutedEventArgs args) => Stop((FrameworkElement)sender);

    /// <summary>
    /// Any earlier watch is replaced. If a visual ancestor already has Enabled set, this root gets
    /// no watch of its own, and the ancestor's tree walk covers its text instead.
    /// </summary>
    private static void Start(FrameworkElement root)
    {
        Stop(root);
        for (var parent = VisualTreeHelper.GetParent(root); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (GetEnabled(parent))
            {
                return;
            }
        }

        var watch = new Watch(root);
        root.SetValue(WatchProperty, watch);
        watch.Attach();
    }

    private static void Stop(FrameworkElement root)
    {
        if (root.GetValue(WatchProperty) is Watch watch)
        {
            watch.Detach();
        }

        root.ClearValue(WatchProperty);
    }

    /// <summary>
    /// Per-root state. shadows maps each text source to its shadow, hosts maps each panel to the
    /// overlay Canvas added to it, wrappers records Borders whose child was moved into a temporary
    /// Grid, and observed lists elements whose IsVisibleChanged is subscribed.
    /// </summary>
    private sealed class Watch
    {
        private readonly FrameworkElement root;
        /// <summary>
        /// Stops Update from starting again while a pass is in progress.
        /// </summary>
        private bool updating;
        /// <summary>
        /// True while a callback is queued, so a burst of LayoutUpdated events yields one Update.
        /// </summary>
        private bool pending;
        /// <summary>
        /// Cleared by Detach, so a callback already queued and any later events do nothing.
        /// </summary>
        private bool attached;
        private readonly Dictionary<FrameworkElement, GlyphShadowAdorner> shadows = new Dictionary<FrameworkElement, GlyphShadowAdorner>();
        private readonly Dictionary<Panel, Canvas> hosts = new Dictionary<Panel, Canvas>();
        private readonly List<Tuple<Border, Grid, UIElement>> wrappers = new List<Tuple<Border, Grid, UIElement>>();
        private readonly HashSet<FrameworkElement> observed = new HashSet<FrameworkElement>();
        /// <summary>
        /// Starts true so the first Update does a full tree walk.
        /// </summary>
        internal bool TreeDirty = true;

        internal Watch(FrameworkElement root) => this.root = root;
        internal void Attach()
        {
            attached = true;
            root.LayoutUpdated += Request;
            // Queues the first pass now instead of waiting for a layout change.
            Request(null, EventArgs.Empty);
        }

        internal void InvalidateTree()
        {
            TreeDirty = true;
            Request(null, EventArgs.Empty);
        }

        private void Request(object? sender, EventArgs args)
        {
            // Animations relayout continuously.  Invalidation must batch the
            // work and must never recursively reenter LayoutUpdated.
            if (pending || !attached)
            {
                return;
            }

            pending = true;
            root.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // Reset before Update runs, so changes Update makes can queue one further pass.
                pending = false;
                if (attached)
                {
                    Update(null, EventArgs.Empty);
                }
            }));
        }

        /// <summary>
        /// Undoes everything the watch created. It unsubscribes the visibility handlers, removes
        /// each shadow and clears its LayerProperty, removes each overlay Canvas, and gives wrapped
        /// Borders their original child back.
        /// </summary>
        internal void Detach()
        {
            attached = false;
            root.LayoutUpdated -= Request;
            foreach (var element in observed)
            {
                element.IsVisibleChanged -= VisibilityChanged;
            }
            observed.Clear();
            foreach (var entry in shadows)
            {
                Remove(entry.Key, entry.Value);
            }
            shadows.Clear();
            foreach (var entry in hosts)
            {
                entry.Key.Children.Remove(entry.Value);
            }
            hosts.Clear();
            // Restore every temporary content grid.
            foreach (var item in wrappers)
            {
                // If something else has replaced the Border's child since wrapping, that child is
                // left alone.
                if (ReferenceEquals(item.Item1.Child, item.Item2))
                {
                    item.Item2.Children.Remove(item.Item3);
                    item.Item1.Child = item.Item3;
                }
            }

            wrappers.Clear();
        }

        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs args) => InvalidateTree();
        private static void Remove(FrameworkElement source, GlyphShadowAdorner shadow)
        {
            // Uses the shadow's own Host rather than the hosts map, so it still works after the
            // host entry has been dropped.
            shadow.Host.Children.Remove(shadow);
            source.ClearValue(LayerProperty);
        }

        /// <summary>
        /// Walks up from the source to the first Border or non-items-host Panel and returns that
        /// panel's overlay Canvas, creating it on first use. A Border's child is moved into a new
        /// Grid that then serves as the panel. Example: a TextBlock in a Border in a StackPanel
        /// gets its host inside the Border's Grid, not in the StackPanel. Returns null when no
        /// ancestor qualifies.
        /// </summary>
        private Canvas? HostFor(FrameworkElement source)
        {
            for (var node = VisualTreeHelper.GetParent(source); node is not null; node = VisualTreeHelper.GetParent(node))
            {
                Panel? panel = node as Panel;
                if (node is Border clipped && clipped.Child is { } content)
                {
                    var filterClip = new Grid();
                    clipped.Child = null;
                    filterClip.Children.Add(content);
                    clipped.Child = filterClip;
                    wrappers.Add(Tuple.Create(clipped, filterClip, content));
                    panel = filterClip;
                }

                // Items-host panels are skipped because the items control generates their
                // Children.
                if (panel is not null && !panel.IsItemsHost)
                {
                    if (!hosts.TryGetValue(panel, out Canvas? existing))
                    {
                        // A zero-sized, full-panel overlay guarantees the
                        // shadow is on the ancestor's rendered parent surface
                        // and can be larger than the source without being
                        // clipped by source.VisualParent.
                        existing = new Canvas { Width = 0.0, Height = 0.0, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Focusable = false };
                        // The lowest z-index and index 0 keep the overlay behind the panel's other
                        // children.
                        Panel.SetZIndex(existing, int.MinValue);
                        panel.Children.Insert(0, existing);
                        hosts.Add(panel, existing);
                    }

                    return existing;
                }
            }

            return null;
        }

        // Tables can contain thousands of glyphs.  One coarse watch avoids one
        // effect, one attached-property reflection O(n) and one offscreen RTV
        // per row.  Nested enabled roots inherit from their nearest parent.
        private void Update(object? sender, EventArgs args)
        {
            // A hidden root is skipped and TreeDirty keeps its value for a later pass.
            if (updating || !root.IsVisible)
            {
                return;
            }

            updating = true;
            try
            {
                // A host Canvas that has lost its visual parent means the tree changed, so a full
                // rebuild is forced.
                if (!TreeDirty)
                {
                    foreach (var host in hosts.Values)
                    {
                        if (VisualTreeHelper.GetParent(host) is null)
                        {
                            TreeDirty = true;
                            break;
                        }
                    }
                }
                if (!TreeDirty)
                {
                    // Text-only edits close the outer gate.  Paint each cached
                    // projection without walking the (potentially large) tree.
                    foreach (var shadow in shadows.Values)
                    {
                        Refresh(shadow);
                    }

                    return;
                }

                // Cleared before the rebuild so that invalidations raised during it mark the tree
                // dirty again for the next pass.
                TreeDirty = false;
                var removed = new List<FrameworkElement>();
                // Shadows whose host Canvas was detached are dropped, so the walk below recreates
                // them under a fresh host.
                foreach (var pair in shadows)
                {
                    if (VisualTreeHelper.GetParent(pair.Value.Host) is null)
                    {
                        removed.Add(pair.Key);
                    }
                }

                foreach (var source in removed)
                {
                    Remove(source, shadows[source]);
                    shadows.Remove(source);
                }

                var staleHosts = new List<Panel>();
                // Host entries whose Canvas is no longer a child of its panel are forgotten.
                foreach (var pair in hosts)
                {
                    if (!pair.Key.Children.Contains(pair.Value))
                    {
                        staleHosts.Add(pair.Key);
                    }
                }

                foreach (var panel in staleHosts)
                {
                    hosts.Remove(panel);
                }

                // Keep one subscription per visual element, not (table x row).
                foreach (var element in observed)
                {
                    element.IsVisibleChanged -= VisibilityChanged;
                }
                observed.Clear();
                var seen = new HashSet<FrameworkElement>();
                var targets = new List<FrameworkElement>();
                // Visit resubscribes each element it reaches and collects the text targets.
                Visit(root, targets);
                foreach (var text in targets)
                {
                    seen.Add(text);
                    if (!shadows.TryGetValue(text, out GlyphShadowAdorner? shadow))
                    {
                        // Only new sources look for a host; known sources keep their shadow and
                        // are just repainted.
                        Canvas? host = HostFor(text);
                        if (host is null)
                        {
                            continue;
                        }

                        shadow = new GlyphShadowAdorner(text, host);
                        shadows.Add(text, shadow);
                        text.SetValue(LayerProperty, shadow);
                        host.Children.Add(shadow);
                    }

                    Refresh(shadow);
                }

                // Sources not found in this walk, for example rows that were removed, lose their
                // shadow.
                var orphaned = new List<FrameworkElement>();
                foreach (var pair in shadows)
                {
                    if (!seen.Contains(pair.Key))
                    {
                        orphaned.Add(pair.Key);
                    }
                }

                foreach (var source in orphaned)
                {
                    Remove(source, shadows[source]);
                    shadows.Remove(source);
                }

                // Canvases left without shadows are taken out of their panels.
                var empty = new List<Panel>();
                foreach (var pair in hosts)
                {
                    if (pair.Value.Children.Count == 0)
                    {
                        empty.Add(pair.Key);
                    }
                }
                foreach (var panel in empty)
                {
                    panel.Children.Remove(hosts[panel]);
                    hosts.Remove(panel);
                }

                // Walks backwards so RemoveAt does not shift entries that are still to be checked.
                // A wrapper whose Grid still hosts a Canvas stays; otherwise the Border gets its
                // original child back.
                for (var index = wrappers.Count - 1; index >= 0; index -= 1)
                {
                    var wrapper = wrappers[index];
                    if (hosts.ContainsKey(wrapper.Item2))
                    {
                        continue;
                    }
                    if (ReferenceEquals(wrapper.Item1.Child, wrapper.Item2))
                    {
                        wrapper.Item2.Children.Remove(wrapper.Item3);
                        wrapper.Item1.Child = wrapper.Item3;
                    }
                    wrappers.RemoveAt(index);
                }
            }
            finally
            {
                updating = false;
            }
        }

        /// <summary>
        /// A failing shadow is cleared instead of ending the whole pass; other exception types
        /// still propagate.
        /// </summary>
        private static void Refresh(GlyphShadowAdorner shadow)
        {
            try
            {
                shadow.Refresh();
            }
            catch (Exception failure) when (failure is ArgumentException or InvalidOperationException or COMException)
            {
                shadow.ClearShadow();
            }
        }

        /// <summary>
        /// Depth-first recursion that never descends into a shadow or a text target. Each
        /// FrameworkElement it reaches is subscribed for visibility once. An element whose
        /// ContextMenu has no style gets the implicit ContextMenu style found in resources.
        /// </summary>
        private void Visit(DependencyObject node, List<FrameworkElement> targets)
        {
            if (node is GlyphShadowAdorner)
            {
                return;
            }

            if (node is FrameworkElement framework && observed.Add(framework))
            {
                framework.IsVisibleChanged += VisibilityChanged;
            }

            if (node is FrameworkElement context && context.ContextMenu is { } menu && menu.Style is null)
            {
                if (context.TryFindResource(typeof(ContextMenu)) is Style contextMenuStyle)
                {
                    menu.Style = contextMenuStyle;
                }
            }

            // TextBlock, AccessText and a ScrollViewer named PART_ContentHost, the content host in
            // TextBox templates, become targets with ClearType enabled, and their children are not
            // walked.
            if (node is FrameworkElement element && (node is TextBlock or AccessText || node is ScrollViewer { Name: "PART_ContentHost" }))
            {
                RenderOptions.SetClearTypeHint(element, ClearTypeHint.Enabled);
                targets.Add(element);
                return;
            }

            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index += 1)
            {
                Visit(VisualTreeHelper.GetChild(node, index), targets);
            }
        }
    }
}
