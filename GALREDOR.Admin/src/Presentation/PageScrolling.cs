using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GALREDOR.Presentation;

/// <summary>
/// Page-level scrolling: a page scroller takes the mouse wheel from nested tables and lists that
/// cannot scroll further themselves, so the whole page moves instead of stopping at an inner edge.
/// </summary>
public static class PageScrolling
{
    public static readonly DependencyProperty IsPageProperty = DependencyProperty.RegisterAttached("IsPage", typeof(bool), typeof(PageScrolling), new PropertyMetadata(false, IsPageChanged));

    public static bool GetIsPage(DependencyObject target) => (bool)target.GetValue(IsPageProperty);

    public static void SetIsPage(DependencyObject target, bool value) => target.SetValue(IsPageProperty, value);

    /// <summary>Wraps content in a vertical page scroller.</summary>
    public static FrameworkElement Create(UIElement content)
    {
        var page = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        SetIsPage(page, true);
        return page;
    }

    /// <summary>
    /// Lays a table out at its full height with rows at least rowPitch high; the enclosing page
    /// does the scrolling.
    /// </summary>
    public static FrameworkElement Table(DataGrid table, int rowPitch = 40)
    {
        table.MinRowHeight = rowPitch;
        table.VerticalAlignment = VerticalAlignment.Top;
        ScrollViewer.SetVerticalScrollBarVisibility(table, ScrollBarVisibility.Disabled);
        ScrollViewer.SetCanContentScroll(table, false);
        return new Border { Child = table };
    }

    private static void IsPageChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not ScrollViewer page) return;
        if ((bool)e.NewValue) page.PreviewMouseWheel += Wheel;
        else page.PreviewMouseWheel -= Wheel;
    }

    private static void Wheel(object sender, MouseWheelEventArgs e)
    {
        var page = (ScrollViewer)sender;
        // An inner scroller that can still move in the wheel direction keeps the event.
        for (var current = e.OriginalSource as DependencyObject; current is not null && current != page; current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current is ScrollViewer inner && inner.ScrollableHeight > 0 &&
                (e.Delta > 0 ? inner.VerticalOffset > 0 : inner.VerticalOffset < inner.ScrollableHeight))
                return;
        page.ScrollToVerticalOffset(page.VerticalOffset - e.Delta);
        e.Handled = true;
    }
}
