/*
 * Holds a Win32-shaped point plus the shell IDs and constants the desktop code passes to COM
 * calls. POINT is laid out sequentially as two 32-bit ints, so arrays of it go straight to the
 * folder view.
 */
using System.Runtime.InteropServices;

namespace Constella.Core.Interop;

[StructLayout(LayoutKind.Sequential)]
internal struct POINT
{
    public int X, Y;
    public POINT(int x, int y) { X = x; Y = y; }
}

internal static class ShellGuids
{
    /// <summary>
    /// Callers copy these GUIDs into locals before passing them by ref.
    /// </summary>
    public static Guid SID_STopLevelBrowser = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    public static Guid IID_IShellBrowser = new("000214E2-0000-0000-C000-000000000046");

    public const int SWC_DESKTOP = 8;
    public const int SWFO_NEEDDISPATCH = 0x0001;

    public const uint SVGIO_ALLVIEW = 2;
    public const uint SVSI_POSITIONITEM = 0x0080;

    public const uint FWF_AUTOARRANGE = 0x1;
    public const uint FWF_SNAPTOGRID = 0x4;

    /// <summary>Desktop icons hidden</summary>
    public const uint FWF_NOICONS = 0x1000;
}
