/*
 * Mirrors the text inside a source element as a shadow layer on a host canvas, and adds small
 * layout and styling helpers for tables, cards and brushes. GlyphShadowAdorner walks the source's
 * visual tree and collects every visible glyph run with its transform and clip. It redraws those
 * runs with a shared shadow brush and effect, either as live vectors or as one cached bitmap, and
 * places the result over the source with a matrix and clip. Both the walk and the drawing happen
 * on each call to Refresh. The converters compute corner radii and a lightened brush for bindings,
 * and the two panels round heights to a row pitch or switch a card between a side-by-side and a
 * stacked layout.
 */
using System.Globalization;
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Data;
using System.Windows;
using System.Windows.Markup;

namespace GALREDOR.Presentation
{
    /// <summary>
    /// Carries the shadow as one visual child, halo, and keeps zero layout size, so it never
    /// affects the host's layout. An owner must call Refresh whenever the source's text, position,
    /// size or DPI may have changed.
    /// </summary>
    internal sealed class GlyphShadowAdorner : FrameworkElement
    {
        /// <summary>
        /// When true, retainedInk is parented to the off-screen rasterRoot and halo shows the
        /// cachedInk bitmap. When false, halo shows retainedInk directly.
        /// </summary>
        private bool cacheRaster;
        /// <summary>
        /// lastDpi goes with the last vector render and rasterDpi with the last bitmap. Refresh
        /// compares them with the current DPI to decide whether it can skip work.
        /// </summary>
        private DpiScale lastDpi, rasterDpi;
        /// <summary>
        /// These are the run lists behind the current vector drawing and the current bitmap,
        /// compared through SameInk to detect unchanged text.
        /// </summary>
        private List<Run> previousRuns, rasterRuns;
        private readonly FrameworkElement source;
        internal Canvas Host { get; }
        internal int GlyphCount { get; private set; }
        internal bool FallbackUsed { get; private set; }
        internal int GeometryRevision { get; private set; }
        internal int TotalRunCount { get; private set; }
        /// <summary>
        /// The ink visual draws each run itself, and both smallInk visuals replay one shared frozen
        /// DrawingGroup. All three sit in retainedInk with the same effect and offset, so the
        /// glyphs are composed three times over.
        /// </summary>
        private readonly DrawingVisual ink = new() { Effect = TextShadows.SharedBlur, Offset = ShadowSettings.Offset };
        private readonly DrawingVisual[] smallInk = [
            new() { Effect = TextShadows.SharedBlur, Offset = ShadowSettings.Offset },
            new() { Effect = TextShadows.SharedBlur, Offset = ShadowSettings.Offset }
        ];
        private readonly ContainerVisual halo = new(), retainedInk = new(), rasterRoot = new();
        private readonly DrawingVisual cachedInk = new();
        /// <summary>
        /// Remembered so a new clip geometry is created only when the visible rectangle actually
        /// changes.
        /// </summary>
        private Rect lastVisible = Rect.Empty;
        private bool rendered;

        internal GlyphShadowAdorner(FrameworkElement source, Canvas host)
        {
            this.source = source;
            Host = host;
            IsHitTestVisible = Focusable = false;
            Width = Height = 0;
            // The initial mode is only a guess; Refresh rechecks the raster conditions on every
            // call and rebuilds the tree when they differ.
            cacheRaster = source is not ScrollViewer;
            retainedInk.Children.Add(ink);
            foreach (DrawingVisual visual in smallInk) retainedInk.Children.Add(visual);
            if (cacheRaster)
            {
                rasterRoot.Children.Add(retainedInk);
                halo.Children.Add(cachedInk);
            }
            else halo.Children.Add(retainedInk);
            AddVisualChild(halo);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => index == 0 ? halo : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>
        /// Returns early with zero opacity when the source is hidden, fully clipped or has no
        /// glyphs. Otherwise it updates the placement, clip and opacity, and redraws only when the
        /// runs or the DPI have changed.
        /// </summary>
        internal void Refresh()
        {
            if (!source.IsVisible)
            {
                halo.Opacity = 0;
                return;
            }
            // The general transform is flattened to an affine matrix by mapping three points. For
            // example, a source offset by (10,20) with no scaling maps the points to (10,20),
            // (11,20) and (10,21), which gives Matrix(1,0,0,1,10,20).
            GeneralTransform transform = source.TransformToVisual(Host);
            Point origin = transform.Transform(new Point()), unitX = transform.Transform(new Point(1, 0)), unitY = transform.Transform(new Point(0, 1));
            Matrix matrix = new(unitX.X - origin.X, unitX.Y - origin.Y, unitY.X - origin.X, unitY.Y - origin.Y, origin.X, origin.Y);
            // Replacing the transform only when the matrix differs avoids allocating a new
            // MatrixTransform on every refresh.
            if (halo.Transform is not MatrixTransform existing || existing.Matrix != matrix) halo.Transform = new MatrixTransform(matrix);

            Rect visible = VisibleBounds(source);
            if (visible.IsEmpty) { halo.Opacity = 0; return; }
            DpiScale dpi = VisualTreeHelper.GetDpi(source);
            var runs = new List<Run>();
            Collect(source, source, runs, visible);
            // TotalRunCount counts runs before the second cull and GlyphCount counts them after
            // it.
            TotalRunCount = runs.Count;
            // Drops runs with no ink and runs whose transformed ink box misses the final visible
            // rectangle.
            runs.RemoveAll(run =>
            {
                Rect ink = run.Glyph.ComputeInkBoundingBox();
                if (ink.IsEmpty || visible.IsEmpty) return true;
                ink.Offset((Vector)run.Glyph.BaselineOrigin);
                ink.Transform(run.Transform);
                return !visible.IntersectsWith(ink);
            });
            // Uses the bitmap only for non-ScrollViewer sources with no partially clipped run and
            // at most four million device pixels. For example, 1000×600 at 150% DPI gives
            // 1032×632×2.25 ≈ 1.47 million, so it is rasterized. 2000×1200 at 200% gives about 10
            // million, so it stays vector.
            bool raster = source is not ScrollViewer && !runs.Exists(run => !run.Clip.IsEmpty) && (source.ActualWidth + 32) * (source.ActualHeight + 32) * dpi.DpiScaleX * dpi.DpiScaleY <= 4000000;
            if (raster != cacheRaster)
            {
                // A visual can have only one parent, so both containers are emptied before
                // retainedInk is re-parented. rendered is reset to force a full redraw in the new
                // mode.
                halo.Children.Clear();
                rasterRoot.Children.Clear();
                cacheRaster = raster;
                rendered = false;
                if (cacheRaster)
                {
                    rasterRoot.Children.Add(retainedInk);
                    halo.Children.Add(cachedInk);
                }
                else halo.Children.Add(retainedInk);
            }
            if (lastVisible != visible)
            {
                halo.Clip = new RectangleGeometry(visible);
                lastVisible = visible;
            }
            // The halo lives outside the source's branch and inherits none of its opacity. This
            // loop therefore multiplies the opacities of the source and its ancestors, stopping at
            // the host's parent, or at the root if that is never reached.
            double nestedOpacity = 1;
            DependencyObject hostParent = VisualTreeHelper.GetParent(Host);
            for (DependencyObject current = source; current != null && current != hostParent; current = VisualTreeHelper.GetParent(current))
                if (current is UIElement element) nestedOpacity *= element.Opacity;
            halo.Opacity = nestedOpacity * ShadowSettings.Opacity(source, ShadowSettings.TextFactor);
            GlyphCount = runs.Count;
            if (runs.Count == 0) { halo.Opacity = 0; return; }
            // Skips the redraw when this instance has already rendered the same runs at the same
            // DPI.
            if (rendered && lastDpi.DpiScaleX == dpi.DpiScaleX && lastDpi.DpiScaleY == dpi.DpiScaleY && SameInk(previousRuns, runs)) return;
            lastDpi = dpi;
            previousRuns = runs;
            rendered = true;
            GlyphCount = runs.Count;
            GeometryRevision++;
            // Cleared on each fresh render; ClearShadow is what sets it.
            FallbackUsed = false;
            // In raster mode, an existing bitmap built from identical runs at this DPI is still
            // valid and is kept.
            if (cacheRaster && rasterDpi.DpiScaleX == dpi.DpiScaleX && rasterDpi.DpiScaleY == dpi.DpiScaleY && SameInk(rasterRuns, runs)) return;
            // The runs are recorded once into a frozen group so both smallInk visuals can share it
            // without redrawing each run.
            var drawing = new DrawingGroup();
            using (var context = drawing.Open())
                foreach (Run run in runs) DrawRun(context, run);
            drawing.Freeze();
            foreach (DrawingVisual visual in smallInk)
                using (var context = visual.RenderOpen()) context.DrawDrawing(drawing);
            using (var context = ink.RenderOpen())
                foreach (Run run in runs) DrawRun(context, run);
            if (cacheRaster) Rasterize(runs, dpi);
        }

        /// <summary>
        /// Opens cachedInk first, so every return path replaces its old content, leaving it empty
        /// when there is nothing to draw.
        /// </summary>
        private void Rasterize(List<Run> runs, DpiScale dpi)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(retainedInk);
            using var dc = cachedInk.RenderOpen();
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) return;
            const double padding = 16;
            // The padding leaves room in the bitmap for effect pixels that spill past the glyph
            // bounds.
            bounds.Inflate(padding, padding);
            // Snaps the origin down to a whole device pixel so the bitmap lines up with the screen
            // grid. For example, a left edge of 3.5 at scale 1.25 becomes floor(4.375)=4 pixels,
            // which is 3.2 DIPs.
            double left = Math.Floor(bounds.Left * dpi.DpiScaleX) / dpi.DpiScaleX;
            double top = Math.Floor(bounds.Top * dpi.DpiScaleY) / dpi.DpiScaleY;
            int widthPx = (int)Math.Ceiling((bounds.Right - left) * dpi.DpiScaleX);
            int heightPx = (int)Math.Ceiling((bounds.Bottom - top) * dpi.DpiScaleY);
            // Shifts the content so the snapped corner lands at the bitmap's origin. The finally
            // block restores identity so retainedInk is not left offset if a mode switch later
            // shows it directly in halo.
            retainedInk.Transform = new TranslateTransform(-left, -top);
            try
            {
                // Setting the bitmap DPI to 96 times the scale makes its pixel size map back to
                // the same DIP size when drawn.
                var bitmap = new RenderTargetBitmap(widthPx, heightPx, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
                bitmap.Render(rasterRoot);
                bitmap.Freeze();
                // Drawing the image at (left, top) undoes the translation applied for rendering.
                dc.DrawImage(bitmap, new Rect(left, top, widthPx / dpi.DpiScaleX, heightPx / dpi.DpiScaleY));
                // Recorded only after a successful render, so a failure leaves the previous match
                // data in place.
                rasterRuns = runs; rasterDpi = dpi;
            }
            finally { retainedInk.Transform = Transform.Identity; }
        }

        /// <summary>
        /// Empties all shadow drawings and clears the match state, so the next Refresh redraws
        /// everything. FallbackUsed stays true until that redraw.
        /// </summary>
        internal void ClearShadow()
        {
            FallbackUsed = true;
            rendered = false;
            rasterRuns = null;
            // Opening and disposing a render context without drawing anything leaves a
            // DrawingVisual with empty content.
            using (_ = cachedInk.RenderOpen()) ;
            using (_ = ink.RenderOpen()) ;
            foreach (DrawingVisual visual in smallInk) using (_ = visual.RenderOpen());
        }
        /// <summary>
        /// Compares the runs position by position, so the same runs in a different order count as
        /// changed. A null earlier list never matches. Distinct GlyphRun instances match when their
        /// layout fields and glyph arrays are equal.
        /// </summary>
        private static bool SameInk(List<Run> before, List<Run> after)
        {
            if (before == null || before.Count != after.Count) return false;
            for (int index = 0; index < after.Count; index++)
            {
                Run old = before[index], current = after[index];
                if (old.Transform != current.Transform || old.Clip != current.Clip) return false;
                GlyphRun left = old.Glyph, right = current.Glyph;
                if (!ReferenceEquals(left, right) && (!ReferenceEquals(left.GlyphTypeface, right.GlyphTypeface)
                    || left.FontRenderingEmSize != right.FontRenderingEmSize || left.PixelsPerDip != right.PixelsPerDip
                    || left.BaselineOrigin != right.BaselineOrigin || left.BidiLevel != right.BidiLevel || left.IsSideways != right.IsSideways
                    || !Same(left.GlyphIndices, right.GlyphIndices) || !Same(left.AdvanceWidths, right.AdvanceWidths) || !Same(left.GlyphOffsets, right.GlyphOffsets))) return false;
            }
            return true;
        }
        /// <summary>
        /// Treats two null lists or the same instance as equal, one null list as unequal, and
        /// otherwise compares the elements in order with the default comparer.
        /// </summary>
        private static bool Same<T>(IList<T> left, IList<T> right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Count != right.Count) return false;
            for (int index = 0; index < left.Count; index++) if (!EqualityComparer<T>.Default.Equals(left[index], right[index])) return false;
            return true;
        }

        /// <summary>
        /// The clip is pushed before the transform because Run.Clip is already in source
        /// coordinates, while the glyph run is in its own local space. The pops undo the pushes in
        /// reverse order.
        /// </summary>
        private static void DrawRun(DrawingContext dc, Run run)
        {
            if (!run.Clip.IsEmpty) dc.PushClip(new RectangleGeometry(run.Clip));
            dc.PushTransform(new MatrixTransform(run.Transform));
            dc.DrawGlyphRun(TextShadows.ShadowInk, run.Glyph);
            dc.Pop();
            if (!run.Clip.IsEmpty) dc.Pop();
        }

        /// <summary>
        /// Starts from the source's render size inflated by 14 on each side, leaving room for
        /// shadow beyond the element's edge. It then intersects that with every clipping ancestor
        /// mapped into source coordinates.
        /// </summary>
        private static Rect VisibleBounds(FrameworkElement source)
        {
            var visible = new Rect(source.RenderSize);
            visible.Inflate(14, 14);
            // For a ScrollViewer named PART_ContentHost, the area is narrowed to its template's
            // scroll content presenter.
            if (source is ScrollViewer viewer && viewer.Name == "PART_ContentHost" && viewer.Template?.FindName("PART_ScrollContentPresenter", viewer) is FrameworkElement content)
                visible.Intersect(content.TransformToAncestor(source).TransformBounds(new Rect(content.RenderSize)));
            for (DependencyObject current = source; current != null; current = VisualTreeHelper.GetParent(current))
                if (current is FrameworkElement element && (element.ClipToBounds || VisualTreeHelper.GetClip(element) != null || element is ScrollContentPresenter || element is ScrollViewer))
                {
                    Rect clip = VisualTreeHelper.GetClip(element)?.Bounds ?? new Rect(element.RenderSize);
                    if (element != source)
                    {
                        GeneralTransform toSource = element.TransformToDescendant(source);
                        // A null result means the ancestor's transform cannot be inverted into
                        // source space, so nothing is treated as visible.
                        if (toSource == null) return Rect.Empty;
                        clip = toSource.TransformBounds(clip);
                    }
                    visible.Intersect(clip);
                    if (visible.IsEmpty) return visible;
                }
            return visible;
        }

        private static Matrix MatrixFor(Visual child, Visual source)
        {
            if (child == source) return Matrix.Identity;
            GeneralTransform transform = child.TransformToAncestor(source);
            Point origin = transform.Transform(new Point()), unitX = transform.Transform(new Point(1, 0)), unitY = transform.Transform(new Point(0, 1));
            return new Matrix(unitX.X - origin.X, unitX.Y - origin.Y, unitY.X - origin.X, unitY.Y - origin.Y, origin.X, origin.Y);
        }
        /// <summary>
        /// Walks the tree depth-first, skipping subtrees that are not Visible. Rect is a struct
        /// passed by value, so a clip narrowed for one child never narrows the clip of its
        /// siblings.
        /// </summary>
        private static void Collect(Visual visual, Visual source, List<Run> runs, Rect clip)
        {
            if (visual is UIElement element && element.Visibility != Visibility.Visible) return;
            // Each visual's matrix is taken directly to the source, not composed from its parent's
            // matrix.
            Matrix transform = MatrixFor(visual, source);
            Geometry visualClip = VisualTreeHelper.GetClip(visual);
            if (visualClip != null) clip.Intersect(Rect.Transform(visualClip.Bounds, transform));
            if (visual is FrameworkElement framework && framework.ClipToBounds) clip.Intersect(Rect.Transform(new Rect(framework.RenderSize), transform));
            if (clip.IsEmpty) return;
            if (VisualTreeHelper.GetDrawing(visual) is DrawingGroup drawing) CollectDrawing(drawing, transform, runs, clip);
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(visual); index++)
                if (VisualTreeHelper.GetChild(visual, index) is Visual child) Collect(child, source, runs, clip);
        }
        /// <summary>
        /// Appending the outer matrix after the group's own transform makes the group transform
        /// apply first, then the enclosing transforms. Groups with zero opacity are skipped whole.
        /// </summary>
        private static void CollectDrawing(Drawing drawing, Matrix transform, List<Run> runs, Rect clip)
        {
            if (drawing is DrawingGroup group)
            {
                if (group.Opacity == 0) return;
                Matrix inherited = group.Transform?.Value ?? Matrix.Identity;
                inherited.Append(transform);
                if (group.ClipGeometry != null) clip.Intersect(Rect.Transform(group.ClipGeometry.Bounds, inherited));
                if (!clip.IsEmpty) foreach (Drawing child in group.Children) CollectDrawing(child, inherited, runs, clip);
            }
            else if (drawing is GlyphRunDrawing { GlyphRun: { } glyph, ForegroundBrush: { } brush } && brush.Opacity > 0 &&
                (brush is not SolidColorBrush solid || solid.Color.A != 0))
            {
                Rect visibleInk = glyph.ComputeInkBoundingBox();
                if (visibleInk.IsEmpty) return;
                visibleInk.Offset((Vector)glyph.BaselineOrigin);
                visibleInk.Transform(transform);
                if (!clip.IntersectsWith(visibleInk)) return;
                // A run whose ink, grown by one unit, lies fully inside the clip is stored with an
                // empty clip. This avoids a PushClip and keeps the run eligible for raster mode;
                // only partly clipped runs keep the clip.
                Rect fringe = visibleInk; fringe.Inflate(1, 1);
                runs.Add(new() { Glyph = glyph, Transform = transform, Clip = clip.Contains(fringe) ? Rect.Empty : clip });
            }
        }
        private sealed class Run
        {
            internal GlyphRun Glyph;
            internal Matrix Transform;
            internal Rect Clip;
        }
    }

    /// <summary>
    /// Any change to this attached value, default false, is forwarded to ShadowSettings.SetControl
    /// for the target.
    /// </summary>
    public static class ShadowControl
    {
        public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(ShadowControl), new PropertyMetadata(false, (target, args) => ShadowSettings.SetControl(target, (bool)args.NewValue)));
        public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
        public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);
    }

    /// <summary>
    /// Returns radii in TopLeft, TopRight, BottomRight, BottomLeft order. With "Details", the
    /// bindings are a count and an index, and only the last index rounds its bottom corners.
    /// Otherwise they are column, column count, row, row count, a visibility and a template.
    /// </summary>
    public sealed class TableTileCorners : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (object.Equals(parameter, "Details"))
            {
                bool selected = values.Length > 1 && values[0] is int count && count > 0 &&
                    values[1] is int current && current == count - 1;
                return new CornerRadius(0, 0, selected ? 4 : 0, selected ? 4 : 0);
            }
            if (values.Length < 3 || values[0] is not int column || values[1] is not int columns || values[2] is not int row || column < 0 || column >= columns)
                return new CornerRadius(0);
            bool header = object.Equals(parameter, "Header");
            // A header cell also counts as bottom when its row is 0. For example, header column 0
            // of 3 at row 0 gives (4,0,0,4).
            bool bottom = header ? row == 0 : values.Length > 3 && values[3] is int rows && row == rows - 1;
            // A body cell loses its bottom rounding when values[4] is Visibility.Visible and
            // values[5] is a DataTemplate.
            if (!header && values.Length > 5 && object.Equals(values[4], Visibility.Visible) && values[5] is DataTemplate) bottom = false;
            return new CornerRadius(
                header && column == 0 ? 4 : 0, header && column == columns - 1 ? 4 : 0,
                bottom && column == columns - 1 ? 4 : 0, bottom && column == 0 ? 4 : 0);
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// With "Source", the top corners are always rounded and the bottom corners only when the depth
    /// value is 0. Otherwise only the last index in the group rounds its bottom corners.
    /// </summary>
    public sealed class PublisherGroupCorners : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (object.Equals(parameter, "Source"))
                return new CornerRadius(4, 4, values.Length > 0 && values[0] is int inlineDepth && inlineDepth == 0 ? 4.0 : 0,
                    values.Length > 0 && values[0] is int stackedDepth && stackedDepth == 0 ? 4.0 : 0);
            bool closesGroup = values.Length > 1 && values[0] is int index && values[1] is int count && index == count - 1;
            return new CornerRadius(0, 0, closesGroup ? 4 : 0, closesGroup ? 4 : 0);
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Scales each color channel by 1.31 and clamps at 255, while keeping alpha and opacity. For
    /// example, 100 becomes 131 and 200 becomes 255. Any value that is not a SolidColorBrush gives
    /// a transparent brush.
    /// </summary>
    public sealed class SurfaceHighlight : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            byte Lift(byte channel) => (byte)Math.Min(255, Math.Round(channel * 1.31));
            if (value is not SolidColorBrush source) return Brushes.Transparent;
            var brush = new SolidColorBrush(Color.FromArgb(source.Color.A, Lift(source.Color.R), Lift(source.Color.G), Lift(source.Color.B)))
            { Opacity = source.Opacity };
            brush.Freeze();
            return brush;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Measures the child at unbounded height and rounds its height up to a multiple of RowPitch.
    /// For example, 100 at a pitch of 46 becomes 3×46=138. A pitch that is not positive and finite
    /// falls back to 46.
    /// </summary>
    public sealed class DiagnosticDetailsPanel : Decorator
    {
        public static readonly DependencyProperty RowPitchProperty = DependencyProperty.Register(
            nameof(RowPitch), typeof(double), typeof(DiagnosticDetailsPanel), new FrameworkPropertyMetadata(46.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
        public double RowPitch { get => (double)GetValue(RowPitchProperty); set => SetValue(RowPitchProperty, value); }
        protected override Size MeasureOverride(Size availableSize)
        {
            if (Child == null) return new();
            Child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
            double pitch = RowPitch > 0 && !double.IsInfinity(RowPitch) ? RowPitch : 46;
            return new Size(Child.DesiredSize.Width, Math.Ceiling(Child.DesiredSize.Height / pitch) * pitch);
        }
        protected override Size ArrangeOverride(Size finalSize) { Child?.Arrange(new Rect(finalSize)); return finalSize; }
    }

    /// <summary>
    /// Lays out exactly two children, content then footer, and returns an empty size otherwise. An
    /// unbounded width is treated as 1000.
    /// </summary>
    public sealed class PackageCardPanel : Panel
    {
        /// <summary>
        /// Set during measure and read during arrange, so arrange always follows the layout mode
        /// chosen by the most recent measure.
        /// </summary>
        private bool stacked;
        protected override Size MeasureOverride(Size available)
        {
            if (InternalChildren.Count != 2) return new Size();
            double width = double.IsInfinity(available.Width) ? 1000 : available.Width;
            var content = InternalChildren[0];
            var footer = InternalChildren[1];
            // Measure the footer first because it establishes the content budget.
            footer.Measure(new Size(width, double.PositiveInfinity));
            // The card stacks when the content would get less than 180 after the footer and a 20
            // gap. For example, a width of 400 with a 150 footer leaves 230, which stays side by
            // side, while a width of 300 leaves 130, which stacks.
            stacked = width - footer.DesiredSize.Width - 20 < 180;
            content.Measure(new Size(stacked ? width : Math.Max(0, width - footer.DesiredSize.Width - 20), double.PositiveInfinity));
            // Keep stacked/row mode constant through each measure/arrange pass.
            return new Size(width, stacked ? content.DesiredSize.Height + 12 + footer.DesiredSize.Height : Math.Max(content.DesiredSize.Height, footer.DesiredSize.Height));
        }
        protected override Size ArrangeOverride(Size size)
        {
            if (InternalChildren.Count != 2) return size;
            var content = InternalChildren[0];
            var footer = InternalChildren[1];
            if (stacked)
            {
                content.Arrange(new Rect(0, 0, size.Width, content.DesiredSize.Height));
                footer.Arrange(new Rect(0, content.DesiredSize.Height + 12, size.Width, footer.DesiredSize.Height));
            }
            else
            {
                // In row mode, the content fills the full height to the left of the gap, and the
                // footer is aligned to the right edge.
                content.Arrange(new Rect(0, 0, Math.Max(0, size.Width - footer.DesiredSize.Width - 20), size.Height));
                footer.Arrange(new Rect(size.Width - footer.DesiredSize.Width, 0, footer.DesiredSize.Width, size.Height));
            }
            return size;
        }
    }
}
