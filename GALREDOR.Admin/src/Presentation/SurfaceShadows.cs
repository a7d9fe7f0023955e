/*
 * Draws a drop shadow behind each Border whose Enabled attached property is true. Turning Enabled
 * on creates a Watch that registers, while its border is loaded, with one SurfaceUpdate per
 * Dispatcher. That scheduler merges layout passes into a single Render-priority callback that
 * calls Update on every registered Watch. Update decides whether the shadow should show and finds
 * or creates a zero-size Canvas host in an ancestor panel. SurfaceShadow then positions, fades and
 * draws it, using SurfaceTiles nine-slice bitmaps when the border is large enough.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GALREDOR.Presentation;

public static class SurfaceShadows
{
  /// <summary>
  /// Changed acts only on Border targets; any other element ignores this value.
  /// </summary>
  public static readonly DependencyProperty EnabledProperty =
    DependencyProperty.RegisterAttached(
      "Enabled",
      typeof(bool),
      typeof(SurfaceShadows),
      new PropertyMetadata(false, Changed));

  /// <summary>
  /// When true, the border keeps its own shadow even inside an enabled ancestor, and the host
  /// search starts above its templated parents.
  /// </summary>
  public static readonly DependencyProperty IndependentProperty =
    DependencyProperty.RegisterAttached(
      "Independent",
      typeof(bool),
      typeof(SurfaceShadows),
      new PropertyMetadata(false));

  /// <summary>
  /// Holds the border's Watch, so Changed can detach it and ShadowFor can reach its current shadow.
  /// </summary>
  private static readonly DependencyProperty WatchProperty =
    DependencyProperty.RegisterAttached("Watch", typeof(Watch), typeof(SurfaceShadows));

  /// <summary>
  /// One scheduler per Dispatcher; the weak table does not keep a dispatcher alive.
  /// </summary>
  private static readonly ConditionalWeakTable<Dispatcher, SurfaceUpdate> schedules = [];

  /// <summary>
  /// Stored on the panel, so every shadow under that panel shares one Canvas host.
  /// </summary>
  private static readonly DependencyProperty HostProperty =
    DependencyProperty.RegisterAttached("Host", typeof(Canvas), typeof(SurfaceShadows));

  public static bool GetEnabled(DependencyObject target) =>
    (bool)target.GetValue(EnabledProperty);

  public static bool GetIndependent(DependencyObject target) =>
    (bool)target.GetValue(IndependentProperty);

  public static void SetIndependent(DependencyObject target, bool value) =>
    target.SetValue(IndependentProperty, value);

  public static void SetEnabled(DependencyObject target, bool value) =>
    target.SetValue(EnabledProperty, value);

  /// <summary>
  /// Returns null when shadows are off or the shadow is currently cleared.
  /// </summary>
  internal static FrameworkElement? ShadowFor(DependencyObject target) =>
    target.GetValue(WatchProperty) is Watch watch ? watch.Shadow : null;

  private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
  {
    if (target is not Border source) return;
    // The old watch is always detached first, so setting the value again never leaves two watches
    // on one border. Setting false only detaches.
    if (source.GetValue(WatchProperty) is Watch previous) previous.Detach();
    source.ClearValue(WatchProperty);
    if ((bool)args.NewValue)
    {
      Watch watch = new(source);
      source.SetValue(WatchProperty, watch);
      watch.Attach();
    }
  }

  private sealed class SurfaceUpdate
  {
    /// <summary>
    /// Active watches, anchor subscription and a pending flag together let many layout passes
    /// trigger one update round.
    /// </summary>
    private readonly HashSet<Watch> active = [];
    private bool pending;
    private FrameworkElement? anchor;

    internal void Add(Watch watch, FrameworkElement source)
    {
      active.Add(watch);
      // The first border becomes the anchor. LayoutUpdated is raised after any layout pass on the
      // dispatcher, so one subscription hears them all. The anchor stays subscribed until the set
      // empties, even if its own watch leaves first.
      if (anchor == null)
      {
        anchor = source;
        anchor.LayoutUpdated += Request;
      }
      // Requests a round at once, so a newly loaded border gets its shadow without waiting for the
      // next layout pass.
      Request(null, EventArgs.Empty);
    }

    internal void Remove(Watch watch)
    {
      active.Remove(watch);
      if (active.Count == 0 && anchor != null)
      {
        anchor.LayoutUpdated -= Request;
        anchor = null;
      }
    }

    private void Request(object? sender, EventArgs args)
    {
      // While a round is queued, further LayoutUpdated events are dropped.
      if (pending || anchor == null) return;
      pending = true;
      anchor.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(delegate
      {
        // Reset before the updates run, so layout changes they cause can queue a new round.
        pending = false;
        // Iterates over a copy because updates can reparent elements and raise Loaded or Unloaded
        // mid-loop; Contains skips watches removed meanwhile.
        foreach (Watch watch in new List<Watch>(active))
          if (active.Contains(watch)) watch.Update(null, EventArgs.Empty);
      }));
    }
  }

  private sealed class Watch
  {
    internal SurfaceShadow? Shadow;
    private readonly Border source;

    internal Watch(Border source) => this.source = source;

    internal void Attach()
    {
      source.Loaded += Loaded;
      source.Unloaded += Unloaded;
      // An element that is already loaded raises no Loaded event, so registration runs directly.
      if (source.IsLoaded) Loaded(source, new RoutedEventArgs());
    }

    internal void Detach()
    {
      source.Loaded -= Loaded;
      source.Unloaded -= Unloaded;
      // Runs the unload path, which unregisters the watch and clears its shadow.
      Unloaded(source, new RoutedEventArgs());
    }

    private void Loaded(object sender, RoutedEventArgs args) =>
      schedules.GetValue(source.Dispatcher, _ => new SurfaceUpdate()).Add(this, source);

    private void Unloaded(object sender, RoutedEventArgs args)
    {
      schedules.GetValue(source.Dispatcher, _ => new SurfaceUpdate()).Remove(this);
      Clear();
    }

    private void Clear()
    {
      if (Shadow != null)
      {
        SurfaceShadow old = Shadow;
        Shadow = null;
        // Collapsing hides the shadow at once; taking it out of the tree waits for a later
        // Loaded-priority dispatch.
        old.Visibility = Visibility.Collapsed;
        source.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
          old.Host.Children.Remove(old);
          // An emptied host is removed from its panel. The panel's Host value is cleared only if
          // it still points to this host.
          if (old.Host.Children.Count == 0 &&
            VisualTreeHelper.GetParent(old.Host) is Panel parent)
          {
            parent.Children.Remove(old.Host);
            if (ReferenceEquals(parent.GetValue(HostProperty), old.Host))
              parent.ClearValue(HostProperty);
          }
        }));
      }
    }

    internal void Update(object? sender, EventArgs args)
    {
      // No shadow for a missing or fully transparent background, a hidden or zero-size border, or
      // high-contrast mode.
      if (source.Background == null || source.Background.Opacity == 0 ||
        source.Background is SolidColorBrush { Color.A: 0 } ||
        !source.IsVisible || source.ActualWidth <= 0 || source.ActualHeight <= 0 ||
        SystemParameters.HighContrast)
      {
        Clear();
        return;
      }

      // For nested enabled borders only the outermost shows a shadow, unless the inner one is
      // Independent.
      if (!GetIndependent(source))
      {
        DependencyObject? parent = VisualTreeHelper.GetParent(source);
        while (parent != null)
        {
          if (GetEnabled(parent)) { Clear(); return; }
          parent = VisualTreeHelper.GetParent(parent);
        }
      }

      // A host that its panel has dropped is discarded, so a new one is found below.
      if (Shadow != null && VisualTreeHelper.GetParent(Shadow.Host) == null) Clear();
      if (Shadow == null)
      {
        DependencyObject root = source;
        // Climbs the TemplatedParent chain, so the host goes beside the templated control rather
        // than inside its template.
        if (GetIndependent(source)) for (; ; )
        {
          FrameworkElement? current = root as FrameworkElement;
          if (current == null ||
            current.TemplatedParent is not FrameworkElement templated) break;
          root = templated;
        }

        Panel? panel = null;
        DependencyObject? parent = VisualTreeHelper.GetParent(root);
        while (parent != null)
        {
          // A Border has no Children collection, so its child is wrapped in a new Grid that can
          // carry the host.
          if (parent is Border outer && outer.Child is UIElement child)
          {
            Grid bridge = new();
            outer.Child = null;
            bridge.Children.Add(child);
            outer.Child = bridge;
            panel = bridge;
            break;
          }
          // Items-host panels are skipped because WPF forbids editing their Children directly.
          if (parent is Panel parentPanel && !parentPanel.IsItemsHost)
          {
            panel = parentPanel;
            break;
          }
          parent = VisualTreeHelper.GetParent(parent);
        }
        // With no usable ancestor, no shadow is made; the next round tries again.
        if (panel == null) return;
        var host = panel.GetValue(HostProperty) as Canvas;
        // The stored host is reused only while it is still a direct child of this panel.
        if (host == null || VisualTreeHelper.GetParent(host) != panel)
        {
          host = new Canvas
          {
            Width = 0,
            Height = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Focusable = false
          };
          // Zero size and top-left alignment keep the host out of layout; the minimum ZIndex draws
          // it behind its siblings.
          Panel.SetZIndex(host, int.MinValue);
          panel.SetValue(HostProperty, host);
          // With LastChildFill, an appended host would become the filling child, so it goes first.
          if (panel is DockPanel { LastChildFill: true }) panel.Children.Insert(0, host);
          else panel.Children.Add(host);
        }
        Shadow = new SurfaceShadow(source, host);
        host.Children.Add(Shadow);
      }
      Shadow.Refresh();
    }
  }

  /// <summary>
  /// A zero-size element that carries the halo, which holds the ink drawing, and offsets it over
  /// the border.
  /// </summary>
  private sealed class SurfaceShadow : FrameworkElement
  {
    internal Canvas Host { get; }
    private readonly Border source;
    private readonly DrawingVisual ink = new();
    private readonly ContainerVisual halo = new();
    private Point? placement;
    private Size size;
    private CornerRadius corners;
    private DpiScale dpi;

    internal SurfaceShadow(Border source, Canvas host)
    {
      this.source = source;
      Host = host;
      Width = 0;
      Height = 0;
      IsHitTestVisible = false;
      Focusable = false;
      halo.Children.Add(ink);
      AddVisualChild(halo);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
    {
      if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
      return halo;
    }

    internal void Refresh()
    {
      // The border's origin in host coordinates becomes the shadow's translation; the transform is
      // replaced only when the point moves.
      Point point = source.TranslatePoint(default, Host);
      if (!placement.HasValue || point != placement.Value)
      {
        placement = point;
        RenderTransform = new TranslateTransform(point.X, point.Y);
      }

      // Inside a scroll viewer, if the border plus a 14-unit shadow margin lies fully outside the
      // viewport, the halo is hidden and nothing is redrawn.
      for (DependencyObject? current = source; current != null;
        current = VisualTreeHelper.GetParent(current))
        if (current is ScrollContentPresenter presenter)
        {
          Rect band = source.TransformToAncestor(presenter).
            TransformBounds(new Rect(source.RenderSize));
          band.Inflate(14, 14);
          if (!band.IntersectsWith(new Rect(presenter.RenderSize)))
          { halo.Opacity = 0; return; }
        }

      // Multiplies the opacities of the source and its ancestors below the host's panel. The
      // shadow is not under those elements, but it is already under the panel.
      double opacity = 1;
      {
        DependencyObject? root = VisualTreeHelper.GetParent(Host);
        for (DependencyObject? current = source; current != null && current != root;
          current = VisualTreeHelper.GetParent(current))
          if (current is UIElement element)
            opacity *= element.Opacity;
      }
      halo.Opacity = opacity * ShadowSettings.Opacity(source, 0.65, true);

      DpiScale target = VisualTreeHelper.GetDpi(source);
      // Redraws only when size, corner radii or DPI changed; position and opacity are already
      // updated above.
      if (size == source.RenderSize && corners == source.CornerRadius && dpi.Equals(target)) return;
      size = source.RenderSize;
      corners = source.CornerRadius;
      dpi = target;
      Geometry outline = Outline(size, corners);
      using (DrawingContext draw = ink.RenderOpen())
      {
        // Nine-slice tiles carry their blur and offset in the bitmaps. Small borders instead get
        // the outline drawn live with the shared blur.
        if (SurfaceTiles.Draw(draw, size, corners, dpi))
        { ink.Effect = null; ink.Offset = default; }
        else
        { ink.Effect = TextShadows.SharedBlur; ink.Offset = ShadowSettings.Offset;
          draw.DrawGeometry(TextShadows.ShadowInk, null, outline); }
      }
      // Cuts the border's own outline out of a rect 14 units larger on each side, so the shadow
      // shows only outside the border. For 100×50 that rect is (-14, -14, 128, 78).
      halo.Clip = new CombinedGeometry(GeometryCombineMode.Exclude,
        new RectangleGeometry(new Rect(-14, -14, size.Width + 28, size.Height + 28)), outline);
    }

    internal static Geometry Outline(Size size, CornerRadius corners)
    {
      double width = size.Width, height = size.Height;
      // Radii are clamped to half the shorter side: with a 40×20 size and radius 30, every corner
      // becomes 10.
      double limit = Math.Min(width, height) / 2;
      double topLeft = Math.Min(limit, corners.TopLeft), topRight = Math.Min(limit, corners.TopRight);
      double bottomRight = Math.Min(limit, corners.BottomRight), bottomLeft = Math.Min(limit, corners.BottomLeft);
      StreamGeometry geometry = new();
      using (StreamGeometryContext c = geometry.Open())
      {
        c.BeginFigure(new Point(topLeft, 0), true, true);
        c.LineTo(new Point(width - topRight, 0), true, false);
        Corner(c, new Point(width, topRight), topRight);
        c.LineTo(new Point(width, height - bottomRight), true, false);
        Corner(c, new Point(width - bottomRight, height), bottomRight);
        c.LineTo(new Point(bottomLeft, height), true, false);
        Corner(c, new Point(0, height - bottomLeft), bottomLeft);
        c.LineTo(new Point(0, topLeft), true, false);
        Corner(c, new Point(topLeft, 0), topLeft);
      }
      geometry.Freeze();
      return geometry;
    }

    private static void Corner(StreamGeometryContext c, Point point, double radius)
    {
      // A zero radius gives a straight segment instead of an arc.
      if (radius == 0)
        c.LineTo(point, true, false);
      else
        c.ArcTo(point, new Size(radius, radius), 0, false, SweepDirection.Clockwise, true, false);
    }
  }

  private sealed class SurfaceTiles
  {
    /// <summary>
    /// Keyed by corner radii and DPI; at 64 entries the whole cache is dropped.
    /// </summary>
    private static readonly Dictionary<string, SurfaceTiles> cache = [];
    private readonly BitmapSource[] pieces;
    private readonly double capX, capY, padX, padY;

    private SurfaceTiles(CornerRadius corners, DpiScale dpi, double cap)
    {
      pieces = new BitmapSource[9];
      // Sizes in whole device pixels: a 16-unit blur ring, corner caps and an 8-unit stretchable
      // middle.
      int ring = (int)Math.Ceiling(16 * dpi.DpiScaleX);
      int ringY = (int)Math.Ceiling(16 * dpi.DpiScaleY);
      int capWidth = (int)Math.Ceiling(cap * dpi.DpiScaleX);
      int capHeight = (int)Math.Ceiling(cap * dpi.DpiScaleY);
      int middle = (int)Math.Ceiling(8 * dpi.DpiScaleX);
      int middleHeight = (int)Math.Ceiling(8 * dpi.DpiScaleY);
      // Converted back to device-independent units from whole pixels, so slice edges land on pixel
      // boundaries. At 1.25 scale, cap 24 gives 30 px, which is exactly 24 again.
      capX = capWidth / dpi.DpiScaleX;
      capY = capHeight / dpi.DpiScaleY;
      padX = ring / dpi.DpiScaleX;
      padY = ringY / dpi.DpiScaleY;

      DrawingVisual drawing = new()
      {
        Effect = TextShadows.SharedBlur,
        Offset = ShadowSettings.Offset
      };
      using (DrawingContext draw = drawing.RenderOpen())
      {
        draw.PushTransform(new TranslateTransform(padX, padY));
        // Draws a small rounded shape, just two caps and one middle wide, inset by the ring so the
        // blur fits inside the bitmap.
        draw.DrawGeometry(TextShadows.ShadowInk, null,
          SurfaceShadow.Outline(new Size(
            (2 * capWidth + middle) / dpi.DpiScaleX,
            (2 * capHeight + middleHeight) / dpi.DpiScaleY), corners));
        draw.Pop();
      }
      ContainerVisual root = new();
      root.Children.Add(drawing);

      RenderTargetBitmap whole = new(2 * (ring + capWidth) + middle,
        2 * (ringY + capHeight) + middleHeight,
        96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
      whole.Render(root);
      whole.Freeze();
      // Slice edges in pixels: ring plus cap, then middle, then the rest, in each direction.
      int[] columns = [0, ring + capWidth, ring + capWidth + middle, whole.PixelWidth];
      int[] rows = [0, ringY + capHeight, ringY + capHeight + middleHeight, whole.PixelHeight];
      for (int row = 0; row < 3; row++)
      {
        for (int column = 0; column < 3; column++)
        {
          CroppedBitmap piece = new(whole, new Int32Rect(
            columns[column], rows[row], columns[column + 1] - columns[column],
            rows[row + 1] - rows[row]));
          piece.Freeze();
          pieces[row * 3 + column] = piece;
        }
      }
    }

    internal static bool Draw(DrawingContext dc, Size size, CornerRadius corners, DpiScale dpi)
    {
      // The cap is the largest radius plus 14, rounded up. For radius 8 the cap is 22, so tiles
      // need a border wider and taller than 46.
      double limit = Math.Ceiling(Math.Max(
        Math.Max(corners.TopLeft, corners.TopRight),
        Math.Max(corners.BottomLeft, corners.BottomRight))
        + 10 + 2 + 2);
      if (size.Width <= 2 * limit + 2 || size.Height <= 2 * limit + 2) return false;

      string key = corners.ToString() + "|" + dpi.DpiScaleX + "|" + dpi.DpiScaleY;
      if (!cache.TryGetValue(key, out SurfaceTiles? tile))
      {
        if (cache.Count >= 64) cache.Clear();
        cache.Add(key, tile = new SurfaceTiles(corners, dpi, limit));
      }
      // Corner slices keep their size and edge slices stretch. For width 200, capX 22 and padX 16,
      // the columns are -16, 22, 178, 216.
      double[] xs = [-tile.padX, tile.capX, size.Width - tile.capX, size.Width + tile.padX];
      double[] ys = [-tile.padY, tile.capY, size.Height - tile.capY, size.Height + tile.padY];
      for (int row = 0; row < 3; row++)
        for (int column = 0; column < 3; column++)
          dc.DrawImage(tile.pieces[row * 3 + column],
            new Rect(xs[column], ys[row], xs[column + 1] - xs[column],
                     ys[row + 1] - ys[row]));
      return true;
    }
  }
}
