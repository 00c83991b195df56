using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Constella.Editing;

/// <summary>Gives a window the dark title bar that matches the app's dark windows.</summary>
public static class WindowChromeHelper
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Asks the window manager for a dark title bar once the window has its handle.</summary>
    public static void ApplyDark(Window window)
    {
        // The window handle exists only from SourceInitialized on, so the attribute cannot be set
        // any earlier.
        window.SourceInitialized += (_, _) =>
        {
            int on = 1;
            DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref on, sizeof(int));
        };
    }
}
