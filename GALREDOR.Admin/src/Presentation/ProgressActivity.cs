using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace GALREDOR.Presentation;

/// <summary>
/// Marks a progress bar as actively working: while enabled, the bar pulses gently so that running
/// work stays visible even when its percentage does not move.
/// </summary>
public static class ProgressActivity
{
    public static readonly DependencyProperty ActivityEnabledProperty = DependencyProperty.RegisterAttached("ActivityEnabled", typeof(bool), typeof(ProgressActivity), new PropertyMetadata(false, Changed));

    public static bool GetActivityEnabled(DependencyObject target) => (bool)target.GetValue(ActivityEnabledProperty);

    public static void SetActivityEnabled(DependencyObject target, bool value) => target.SetValue(ActivityEnabledProperty, value);

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs e)
    {
        if (target is not UIElement element) return;
        // A null animation removes the pulse and restores the element's own opacity.
        element.BeginAnimation(UIElement.OpacityProperty, (bool)e.NewValue
            ? new DoubleAnimation(1, .6, TimeSpan.FromSeconds(.9)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }
}
