/*
 * Draws a brand lockup: a bitmap mark with a wordmark beside it and a slogan across the width
 * below, all scaled from one width. LoadMark scans the bitmap once for two pixel bounding boxes.
 * LayoutBounds turns those boxes and the text geometries' aspect ratios into the public bounds,
 * and measure and render both call these two in that order. The bitmap is drawn as the element's
 * own content, beneath its two visual children: three blurred shadow copies of the text, then the
 * colored text.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GALREDOR.Presentation;

/// <summary>Embedded brand mark beside the GALREDOR wordmark, with the slogan below.</summary>
public sealed class BrandLockup : FrameworkElement {
    /// <summary>
    /// Null until the first LoadMark, which converts it to Bgra32 and freezes it; later calls
    /// return at once.
    /// </summary>
    private BitmapSource? mark;

    // The PNG carries transparent margin around the eagle, so its visible alpha
    // bounding box is placed at the inset top-left edge.
    private Rect markInk, markGlow;
    /// <summary>
    /// Margin kept on the left, top and right, and added below the slogan by MeasureOverride.
    /// </summary>
    private const double InkInset = 1.5;
    /// <summary>
    /// All three shadow visuals get identical geometry and share one blur and offset, so stacking
    /// them darkens the shadow; shadowGroup's opacity sets their common strength.
    /// </summary>
    private readonly DrawingVisual letteringShadow = new() {
        Effect = TextShadows.SharedBlur,
        Opacity = 1,
        Offset = ShadowSettings.Offset,
    };
    private readonly DrawingVisual shadowPass2 = new() {
        Effect = TextShadows.SharedBlur,
        Offset = ShadowSettings.Offset,
    };
    private readonly DrawingVisual shadowPass3 = new() {
        Effect = TextShadows.SharedBlur,
        Offset = ShadowSettings.Offset,
    };
    private readonly DrawingVisual lettering = new();
    private readonly ContainerVisual shadowGroup = new();

    /// <summary>
    /// shadowGroup is added first so the lettering paints over its shadows; LayoutUpdated reapplies
    /// the shadow opacity on every layout pass.
    /// </summary>
    public BrandLockup() {
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        shadowGroup.Children.Add(letteringShadow);
        shadowGroup.Children.Add(shadowPass2);
        shadowGroup.Children.Add(shadowPass3);
        AddVisualChild(shadowGroup);
        AddVisualChild(lettering);
        LayoutUpdated += (_, _) => shadowGroup.Opacity = ShadowSettings.Opacity(this, ShadowSettings.BrandFactor);
    }

    protected override int VisualChildrenCount => 2;

    protected override Visual GetVisualChild(int index) => index switch {
        0 => shadowGroup,
        1 => lettering,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    public Rect MarkBounds { get; private set; }
    public Rect MarkCanvasBounds { get; private set; }
    public Rect MarkGlowBounds { get; private set; }
    public Rect NameBounds { get; private set; }
    public Rect SloganBounds { get; private set; }

    /// <summary>
    /// Size 32 only sets proportions: Draw stretches the geometry's bounds onto a target rect, so
    /// just the glyph shapes and aspect ratio survive and the brush is never painted.
    /// </summary>
    private Geometry Text(string text) => new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface((FontFamily)FindResource("JgFontFamily"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            32,
            System.Windows.Media.Brushes.Gray,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        .BuildGeometry(new Point());

    /// <summary>
    /// An unbounded width falls back to 182; the height then follows from the layout at that width.
    /// </summary>
    protected override Size MeasureOverride(Size available) {
        double width = double.IsInfinity(available.Width) ? 182 : Math.Max(0, available.Width);
        LoadMark();
        LayoutBounds(width, Text("GALREDOR"), Text("One Squadron. One Standart"));
        return new Size(width, SloganBounds.Bottom + InkInset);
    }

    /// <summary>
    /// markGlow covers every pixel with any alpha, markInk only pixels with alpha of at least 128
    /// and blue, green and red each below 8, so the glow box always contains the ink box. Ink found
    /// in columns 10 to 49 gives a width of 49 - 10 + 1 = 40.
    /// </summary>
    private void LoadMark() {
        if (mark is not null) return;
        BitmapSource source = new FormatConvertedBitmap(new BitmapImage(new Uri("pack://application:,,,/GALREDOR;component/Assets/BrandMark.png")), PixelFormats.Bgra32, null, 0);
        byte[] pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        int x0 = source.PixelWidth, y0 = source.PixelHeight, x1 = -1, y1 = -1;
        int glowX0 = source.PixelWidth, glowY0 = source.PixelHeight, glowX1 = -1, glowY1 = -1;
        for (int y = 0; y < source.PixelHeight; y++) {
            for (int x = 0; x < source.PixelWidth; x++) {
                int o = (y * source.PixelWidth + x) * 4;
                if (pixels[o + 3] > 0) {
                    glowX0 = Math.Min(glowX0, x); glowY0 = Math.Min(glowY0, y);
                    glowX1 = Math.Max(glowX1, x); glowY1 = Math.Max(glowY1, y);
                }
                // Only mostly opaque, near-black pixels count as the eagle's ink.
                if (pixels[o + 3] < 128 || pixels[o] >= 8 || pixels[o + 1] >= 8 || pixels[o + 2] >= 8) continue;
                x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
            }
        }
        // With no ink pixel x1 stays -1, below x0, and loading fails before mark is set.
        if (x1 < x0) throw new InvalidOperationException("Secondary logo has no visible eagle");
        markInk = new Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        markGlow = new Rect(glowX0, glowY0, glowX1 - glowX0 + 1, glowY1 - glowY0 + 1);
        mark = source;
        mark.Freeze();
    }

    /// <summary>
    /// Solves for the ink height h so that glow width plus the 6 gap plus wordmark width fills
    /// usableWidth: the glow box is markGlow.Width * h / markInk.Height wide, the wordmark .92 * h
    /// times its aspect ratio. Width 182 leaves 173 after inset and gap; with a glow-to-ink ratio
    /// of 1.2 and a 5:1 wordmark, h = 173 / (1.2 + 4.6) ≈ 29.8.
    /// </summary>
    private void LayoutBounds(double width, Geometry name, Geometry slogan) {
        double usableWidth = Math.Max(0, width - InkInset * 2);
        // The wordmark is sized to 92% of the eagle's visual height.
        double markInkHeight = Math.Max(0, usableWidth - 6) / ((markGlow.Width / markInk.Height) + .92 * (name.Bounds.Width / name.Bounds.Height));
        double scale = markInkHeight / markInk.Height;
        double nameHeight = markInkHeight * .92;
        // The whole bitmap shifts so the glow box's top-left lands at (InkInset, InkInset);
        // MarkBounds is the ink box inside it.
        MarkCanvasBounds = new Rect(
            InkInset - markGlow.X * scale,
            InkInset - markGlow.Y * scale,
            mark!.PixelWidth * scale,
            mark.PixelHeight * scale);
        MarkGlowBounds = new Rect(InkInset, InkInset, markGlow.Width * scale, markGlow.Height * scale);
        MarkBounds = new Rect(
            MarkCanvasBounds.Left + markInk.X * scale,
            MarkCanvasBounds.Top + markInk.Y * scale,
            markInk.Width * scale,
            markInkHeight);
        NameBounds = new Rect(
            MarkGlowBounds.Right + 6,
            MarkBounds.Top + (markInkHeight - nameHeight) / 2,
            Math.Max(0, usableWidth - MarkGlowBounds.Width - 6),
            nameHeight);
        // The slogan keeps its aspect ratio and sits 9 below whichever of glow box or wordmark
        // reaches lower.
        SloganBounds = new Rect(
            InkInset,
            Math.Max(MarkGlowBounds.Bottom, NameBounds.Bottom) + 9,
            usableWidth,
            usableWidth * slogan.Bounds.Height / slogan.Bounds.Width);
    }

    /// <summary>
    /// Layout is redone with ActualWidth because the arranged width can differ from the measured
    /// one; each render replaces all four visuals' drawings.
    /// </summary>
    protected override void OnRender(DrawingContext dc) {
        base.OnRender(dc);
        LoadMark();
        Geometry name = Text("GALREDOR"), slogan = Text("One Squadron. One Standart");
        LayoutBounds(ActualWidth, name, slogan);
        dc.DrawImage(mark, MarkCanvasBounds);

        foreach (DrawingVisual visual in new[] { letteringShadow, shadowPass2, shadowPass3 }) {
            using var d = visual.RenderOpen();
            Draw(d, name, NameBounds, TextShadows.ShadowInk);
            Draw(d, slogan, SloganBounds, TextShadows.ShadowInk);
        }
        using var glyphs = lettering.RenderOpen();
        Draw(glyphs, name, NameBounds, (Brush)FindResource("JgText"));
        Draw(glyphs, slogan, SloganBounds, (Brush)FindResource("JgBrownText"));
    }

    /// <summary>
    /// Matrix Translate and Scale append, so a point p maps to (p - b.TopLeft) * scale +
    /// target.TopLeft, with x and y scaled independently.
    /// </summary>
    private static void Draw(DrawingContext dc, Geometry shape, Rect target, Brush brush) {
        Rect b = shape.Bounds;
        Matrix m = Matrix.Identity;
        m.Translate(-b.X, -b.Y);
        m.Scale(target.Width / b.Width, target.Height / b.Height);
        m.Translate(target.X, target.Y);
        dc.PushTransform(new MatrixTransform(m));
        dc.DrawGeometry(brush, null, shape);
        dc.Pop();
    }
}
