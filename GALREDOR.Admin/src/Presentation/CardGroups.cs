/*
 * Rounds the outer corners of a stack of visible cards. Setting IsGroup hooks the element's Loaded
 * and Unloaded events. While the element is loaded, a private Watch stored on it listens to
 * LayoutUpdated and walks the visual tree for visible IsCard elements. It gives the first card top
 * radii and the last card bottom radii. Borders get Border.CornerRadius and other cards get this
 * class's CornerRadius.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GALREDOR.Presentation;

/// <summary>Rounds the top corners of the first visible card and the bottom corners of the last visible card in a group; all other corners stay square.</summary>
public static class CardGroups
{
    /// <summary>Corner radius of a card that is not a Border; the group sets it on such cards.</summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(CardGroups), new PropertyMetadata(new CornerRadius(4)));

    /// <summary>Marks a visible descendant of a group as a group member.</summary>
    public static readonly DependencyProperty IsCardProperty = DependencyProperty.RegisterAttached("IsCard", typeof(bool), typeof(CardGroups), new PropertyMetadata(false));

    /// <summary>Starts rounding the visible cards beneath the element whenever its layout updates.</summary>
    public static readonly DependencyProperty IsGroupProperty = DependencyProperty.RegisterAttached("IsGroup", typeof(bool), typeof(CardGroups), new PropertyMetadata(false, Changed));

    /// <summary>Gets the corner radius of a card.</summary>
    public static CornerRadius GetCornerRadius(DependencyObject target) => (CornerRadius)target.GetValue(CornerRadiusProperty);

    public static void SetCornerRadius(DependencyObject target, CornerRadius value) => target.SetValue(CornerRadiusProperty, value);

    /// <summary>Gets whether an element participates in group rounding.</summary>
    public static bool GetIsCard(DependencyObject target) => (bool)target.GetValue(IsCardProperty);

    public static void SetIsCard(DependencyObject target, bool value) => target.SetValue(IsCardProperty, value);

    public static bool GetIsGroup(DependencyObject target) => (bool)target.GetValue(IsGroupProperty);

    public static void SetIsGroup(DependencyObject target, bool value) => target.SetValue(IsGroupProperty, value);

    /// <summary>
    /// Holds the root's live Watch so that Stop can find it and unhook its LayoutUpdated handler.
    /// </summary>
    private static readonly DependencyProperty WatchProperty = DependencyProperty.RegisterAttached("Watch", typeof(Watch), typeof(CardGroups));

    /// <summary>
    /// Handlers are always removed and any Watch stopped first, so toggling IsGroup repeatedly
    /// never stacks subscriptions; only a true value adds them again.
    /// </summary>
    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement root) return;

        root.Loaded -= Loaded;
        root.Unloaded -= Unloaded;
        Stop(root);
        if (!(bool)args.NewValue) return;

        root.Loaded += Loaded;
        root.Unloaded += Unloaded;
        // Loaded has already fired for an element that is in a loaded tree, so the watch is
        // started directly.
        if (root.IsLoaded) Start(root);
    }

    private static void Loaded(object sender, RoutedEventArgs args) => Start((FrameworkElement)sender);

    private static void Unloaded(object sender, RoutedEventArgs args) => Stop((FrameworkElement)sender);

    private static void Start(FrameworkElement root)
    {
        // Clears any earlier Watch, because both Changed and a repeated Loaded can reach here.
        Stop(root);
        Watch watch = new(root);
        root.SetValue(WatchProperty, watch);
        watch.Attach();
    }

    private static void Stop(FrameworkElement root)
    {
        if (root.GetValue(WatchProperty) is Watch watch) watch.Detach();
        root.ClearValue(WatchProperty);
    }

    private sealed class Watch
    {
        private readonly FrameworkElement root;
        private bool updating;

        internal Watch(FrameworkElement root) => this.root = root;

        internal void Attach()
        {
            root.LayoutUpdated += Update;
            // Runs once at once so the corners are right before the next layout pass.
            Update(null, EventArgs.Empty);
        }

        internal void Detach() => root.LayoutUpdated -= Update;

        private void Update(object? sender, EventArgs args)
        {
            // The flag blocks re-entry while values are being set, and hidden roots are left
            // untouched.
            if (updating || !root.IsVisible) return;

            updating = true;
            try
            {
                List<FrameworkElement> cards = [];
                Collect(root, cards);
                // Example with three cards in CornerRadius order (top-left, top-right,
                // bottom-right, bottom-left): card 0 gets (4,4,0,0), card 1 gets all zeros, and
                // card 2 gets (0,0,4,4). A single card is both first and last and gets 4 on every
                // corner; with no cards nothing is set.
                for (int i = 0; i < cards.Count; i++)
                {
                    CornerRadius wanted = new(
                        i == 0 ? 4 : 0, i == 0 ? 4 : 0,
                        i == cards.Count - 1 ? 4 : 0, i == cards.Count - 1 ? 4 : 0);
                    FrameworkElement card = cards[i];
                    if (card is Border border)
                    {
                        // Values are compared first so that a steady layout sets nothing.
                        // SetCurrentValue changes the effective value without replacing a binding
                        // or style as its source.
                        if (border.CornerRadius != wanted) border.SetCurrentValue(Border.CornerRadiusProperty, wanted);
                    }
                    else if (GetCornerRadius(card) != wanted) card.SetCurrentValue(CornerRadiusProperty, wanted);
                }
            }
            finally
            {
                updating = false;
            }
        }

        /// <summary>
        /// Walks depth-first in child order, so the list follows visual tree order. A non-Visible
        /// element prunes its whole subtree, and a card is added without descending, so cards
        /// nested inside a card are not collected.
        /// </summary>
        private static void Collect(DependencyObject parent, List<FrameworkElement> cards)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is UIElement element && element.Visibility != Visibility.Visible) continue;
                if (child is FrameworkElement card && GetIsCard(card)) cards.Add(card);
                else Collect(child, cards);
            }
        }
    }
}
