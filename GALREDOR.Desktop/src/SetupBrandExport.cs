using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GALREDOR.Presentation;

namespace GALREDOR.Desktop;

// File ownership: Produces the exact installer sidebar brand from the application wordmark.
internal static class SetupBrandExport
{
    /// <summary>
    /// Lays out the brand lockup with the packaged theme and encodes it as PNG.
    /// </summary>
    private static byte[] Render()
    {
        // Exercise the packaged ResourceDictionary source at the installer sidebar width of 182 DIP,
        // rendered fourfold enlarged to 728 pixels.
        var logo = new BrandLockup
        {
            Resources = { MergedDictionaries = { new ResourceDictionary { Source = new Uri("/GALREDOR;component/Theme.xaml", UriKind.Relative) } } }
        };
        logo.Measure(new Size(182, double.PositiveInfinity));
        logo.Arrange(new Rect(new Point(), logo.DesiredSize));
        logo.UpdateLayout();
        // The name height must stay at 0.92 of the mark height and the slogan must end where the
        // name ends, both within 0.001, or rendering is refused.
        if (Math.Abs(logo.NameBounds.Height / logo.MarkBounds.Height - .92) > .001 || Math.Abs(logo.SloganBounds.Right - logo.NameBounds.Right) > .001)
            throw new InvalidDataException("Installer brand geometry differs");
        // 384 DPI is four times 96, so the 182 DIP width becomes 728 pixels and the height is
        // rounded up from four times the laid-out height.
        var bitmap = new RenderTargetBitmap(728, (int)Math.Ceiling(logo.ActualHeight * 4), 384, 384, PixelFormats.Pbgra32);
        bitmap.Render(logo);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
    public static void Write(string path)
    {
        var bytes = Render();
        // CreateNew throws if the file already exists, so an earlier export is never overwritten.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes, 0, bytes.Length);
    }
    public static void Verify(string path)
    {
        // Exact equality with the current deterministic renderer prevents a stale release image from
        // surviving launches of otherwise current binaries.
        if (new FileInfo(path).Length > 1024 * 1024 || !File.ReadAllBytes(path).SequenceEqual(Render()))
            throw new InvalidDataException("Installer brand differs from current application");
    }
}
