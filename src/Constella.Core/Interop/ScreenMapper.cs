/*
 * Reads both values through user32: WorkArea turns the work-area rectangle's edges into an origin
 * plus a width and height, and SystemMetricsCanvas reads the primary screen's width and height
 * metrics.
 */
using System.Runtime.InteropServices;

namespace Constella.Core.Interop;

/// <summary>
/// The primary screen's size and its work area (the screen less the taskbar), in physical pixels.
/// </summary>
internal static class ScreenMapper
{
    private const uint SPI_GETWORKAREA = 0x0030;
    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint action, uint param, out RECT rect, uint winIni);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    public static (int X, int Y, int Width, int Height) WorkArea()
    {
        SystemParametersInfo(SPI_GETWORKAREA, 0, out var rc, 0);
        // Right and Bottom are exclusive edges, so Left 0, Right 1920, Top 0, Bottom 1040 gives a
        // 1920×1040 area.
        return (rc.Left, rc.Top, rc.Right - rc.Left, rc.Bottom - rc.Top);
    }

    public static (int Width, int Height) SystemMetricsCanvas() =>
        (GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
}
