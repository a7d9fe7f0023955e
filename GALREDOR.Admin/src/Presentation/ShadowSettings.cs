/*
 * Computes drop-shadow opacity that adapts to the colour behind an element and applies it through
 * the Control attached property. Background composites the solid background brushes found walking
 * up the visual tree. Opacity turns that colour's luminance into an adaptation weight and
 * multiplies it by MasterIntensity, the inherited Scale and a per-source factor. Setting Control
 * installs a DropShadowEffect plus a ControlWatch that recomputes its opacity on load and on each
 * layout pass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace GALREDOR.Presentation;

/// <summary>Shared drop-shadow settings; the shadow alpha adapts to the background behind its source.</summary>
public static class ShadowSettings
{
    /// <summary>Shared dark shadow colour.</summary>
    public static readonly Color Color = Color.FromRgb(0x0F, 0x0F, 0x0F);

    /// <summary>Inherited multiplier of the shadow alpha, from zero (no shadow) to one.</summary>
    public static readonly DependencyProperty ScaleProperty = DependencyProperty.RegisterAttached("Scale", typeof(double), typeof(ShadowSettings), new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits), IsProportion);

    /// <summary>Gives an element a drop shadow whose alpha follows the background behind it.</summary>
    public static readonly DependencyProperty ControlProperty = DependencyProperty.RegisterAttached("Control", typeof(bool), typeof(ShadowSettings), new PropertyMetadata(false, ControlChanged));

    /// <summary>Base shadow alpha, multiplied by <see cref="ScaleProperty"/> and a source factor.</summary>
    public const double MasterIntensity = .75;
    /// <summary>
    /// Per-source factors; UpdateControl passes ButtonFactor or ControlFactor.
    /// </summary>
    public const double TextFactor = 1;
    public const double SurfaceFactor = .65;
    public const double ControlFactor = .65;
    public const double ButtonFactor = 1;
    public const double BrandFactor = 1;

    /// <summary>
    /// Blur radius and depth given to each DropShadowEffect that ControlChanged creates.
    /// </summary>
    public const double Radius = 10;
    public const double Depth = 2;
    /// <summary>Offset of the shadow, <see cref="Depth"/> along the lower-right diagonal.</summary>
    public static Vector Offset => new(Depth / Math.Sqrt(2), Depth / Math.Sqrt(2));
    private static readonly DependencyProperty WatchProperty = DependencyProperty.RegisterAttached("Watch", typeof(ControlWatch), typeof(ShadowSettings));

    /// <summary>
    /// Validates Scale, so setting NaN or a value outside 0 to 1 throws.
    /// </summary>
    private static bool IsProportion(object value) => value is double scale && !double.IsNaN(scale) && scale >= 0 && scale <= 1;

    public static double GetScale(DependencyObject target) => (double)target.GetValue(ScaleProperty);

    public static void SetScale(DependencyObject target, double value) => target.SetValue(ScaleProperty, value);

    public static bool GetControl(DependencyObject target) => (bool)target.GetValue(ControlProperty);

    public static void SetControl(DependencyObject target, bool value) => target.SetValue(ControlProperty, value);

    /// <summary>
    /// Luminance uses the Rec. 709 weights on 0–255 channels, and adaptation is capped at 1.5, so
    /// darker backgrounds get stronger shadows. For white, luminance is 255 and adaptation is
    /// 20.3662/240 ≈ 0.085, so factor 1 gives 0.75 × scale × 0.085 ≈ 0.064. A near-black background
    /// reaches the cap, and factor 0.65 then gives 0.75 × scale × 0.975.
    /// </summary>
    public static double Opacity(FrameworkElement source, double factor, bool outside = false)
    {
        Color background = Background(source, outside);
        double luminance = .2126 * background.R + .7152 * background.G + .0722 * background.B;
        double adaptation = Math.Min(1.5, 20.3662 / Math.Max(13.577466666666666, luminance - 15));
        return MasterIntensity * GetScale(source) * Math.Min(1, factor * adaptation);
    }

    internal static Color Background(FrameworkElement source, bool outside)
    {
        List<Color> stack = [];
        // Walks from the element, or from its parent when outside is true, toward the root. It
        // records each visible solid background with the brush opacity folded into alpha, and a
        // fully opaque layer ends the walk.
        for (DependencyObject? cursor = outside ? VisualTreeHelper.GetParent(source) : source; cursor is not null; cursor = VisualTreeHelper.GetParent(cursor))
        {
            if (cursor is CheckBox or RadioButton) continue;
            // When reading outside, the control whose template holds the source is skipped, so its
            // own background is not counted as lying behind the shadow.
            if (outside && ReferenceEquals(cursor, source.TemplatedParent)) continue;
            Brush? brush = cursor is Border border ? border.Background : cursor is Panel panel ? panel.Background : cursor is Control control ? control.Background : (cursor as TextBlock)?.Background;
            // For buttons, a template part named Box replaces the button's Background as the
            // surface colour.
            if (cursor is Button button && button.Template?.FindName("Box", button) is Border surface) brush = surface.Background;
            if (brush is not SolidColorBrush solid || solid.Color.A == 0 || solid.Opacity <= 0) continue;
            Color color = solid.Color;
            color.A = (byte)Math.Round(color.A * solid.Opacity);
            stack.Add(color);
            if (color.A == 255) break;
        }

        // Blends the layers outermost first over a fixed base using alpha-over. Example: a white
        // layer at alpha 128 gives red = 255 × 0.502 + 32 × 0.498 ≈ 144.
        double r = 32, g = 36, b = 39;
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            Color layer = stack[i];
            double a = layer.A / 255.0;
            r = layer.R * a + r * (1 - a);
            g = layer.G * a + g * (1 - a);
            b = layer.B * a + b * (1 - a);
        }
        return Color.FromRgb((byte)Math.Round(r), (byte)Math.Round(g), (byte)Math.Round(b));
    }

    private static void ControlChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not FrameworkElement element) return;
        // The old watch is detached first so toggling never leaves duplicate handlers. The new
        // effect replaces any existing Effect, and turning the property off clears it.
        if (element.GetValue(WatchProperty) is ControlWatch old) old.Detach();
        element.ClearValue(WatchProperty);
        if ((bool)args.NewValue)
        {
            element.Effect = new DropShadowEffect { Color = Color, BlurRadius = Radius, ShadowDepth = Depth, RenderingBias = RenderingBias.Quality };
            ControlWatch watch = new(element);
            element.SetValue(WatchProperty, watch);
            watch.Attach();
            UpdateControl(element);
        }
        else element.Effect = null;
    }

    private static void UpdateControl(FrameworkElement element)
    {
        if (element.Effect is not DropShadowEffect effect) return;
        // High contrast mode hides the shadow. Elements templated into a Button use ButtonFactor
        // and all others use ControlFactor.
        effect.Opacity = SystemParameters.HighContrast ? 0 : Opacity(element, element.TemplatedParent is Button ? ButtonFactor : ControlFactor, true);
    }

    private sealed class ControlWatch(FrameworkElement element)
    {
        internal void Attach()
        {
            element.Loaded += Loaded;
            element.Unloaded += Unloaded;
            // Loaded has already passed for a loaded element, so the handler is invoked directly.
            if (element.IsLoaded) Loaded(null, null!);
        }

        internal void Detach()
        {
            element.Loaded -= Loaded;
            element.Unloaded -= Unloaded;
            element.LayoutUpdated -= Refresh;
        }

        private void Loaded(object? sender, RoutedEventArgs args)
        {
            // Removing before adding keeps exactly one Refresh subscription even when Loaded fires
            // more than once.
            element.LayoutUpdated -= Refresh;
            element.LayoutUpdated += Refresh;
            UpdateControl(element);
        }

        private void Unloaded(object? sender, RoutedEventArgs args) => element.LayoutUpdated -= Refresh;

        /// <summary>
        /// Recomputes on every layout pass, so the opacity tracks background changes that come with
        /// a layout.
        /// </summary>
        private void Refresh(object? sender, EventArgs args) => UpdateControl(element);
    }
}
