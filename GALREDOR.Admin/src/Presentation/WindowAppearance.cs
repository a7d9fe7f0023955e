using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GALREDOR.Presentation;

/// <summary>
/// Gives a window the product look: the product's Theme.xaml in its resources and a dark title
/// bar that matches the dark surfaces.
/// </summary>
public static class WindowAppearance
{
    private const int ImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    public static void Attach(Window window, string product)
    {
        var theme = new Uri("/" + product + ";component/Theme.xaml", UriKind.Relative);
        // A window that already merged the theme keeps its dictionary instead of loading it twice.
        if (!window.Resources.MergedDictionaries.Any(d => d.Source == theme))
            window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = theme });
        window.SourceInitialized += (_, _) =>
        {
            var enabled = 1;
            // Windows versions without the attribute reject it; the caption then stays as it is.
            DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, ImmersiveDarkMode, ref enabled, sizeof(int));
        };
    }
}
