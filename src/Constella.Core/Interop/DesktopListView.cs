/*
 * Finds the desktop's shell view window and the icon list inside it with plain window lookups. It
 * then reports the list's size, repaints it, or sends the view a command that shows or hides the
 * icons. Find and DefView run the same search, first under Progman and then across the top-level
 * windows.
 */
using System.Runtime.InteropServices;

namespace Constella.Core.Interop;

/// <summary>
/// The desktop's icon list window: finds it, reports the size of its drawing area,
/// repaints it, and toggles the desktop icons through the shell view window.
/// </summary>
internal static class DesktopListView
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string? lpClass, string? lpWindow);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string? lpClass, string? lpWindow);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(nint hWnd, nint lprc, nint hrgn, uint flags);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Returns the list window titled FolderView that sits under the shell view window.
    /// </summary>
    public static nint Find()
    {
        var progman = FindWindow("Progman", null);
        var defView = FindWindowEx(progman, nint.Zero, "SHELLDLL_DefView", null);
        if (defView == nint.Zero)
        {
            var found = nint.Zero;
            // Returning false stops EnumWindows at the first top-level window that has a shell
            // view child.
            EnumWindows((hwnd, _) =>
            {
                var d = FindWindowEx(hwnd, nint.Zero, "SHELLDLL_DefView", null);
                if (d != nint.Zero) { found = d; return false; }
                return true;
            }, nint.Zero);
            defView = found;
        }
        return FindWindowEx(defView, nint.Zero, "SysListView32", "FolderView");
    }

    /// <summary>
    /// Width and height of the desktop icon list's drawing area.
    /// (0, 0) when the desktop cannot be found.
    /// </summary>
    public static (int Width, int Height) ClientSize()
    {
        var lv = Find();
        // A client rectangle starts at (0, 0), so the width and height come out as Right and
        // Bottom. A list with zero width or height also yields (0, 0).
        if (lv != nint.Zero && GetClientRect(lv, out var rc) && rc.Right > 0 && rc.Bottom > 0)
            return (rc.Right - rc.Left, rc.Bottom - rc.Top);
        return (0, 0);
    }

    public static void ForceRepaint(nint hwnd)
    {
        if (hwnd != nint.Zero)
            // RDW_INVALIDATE | RDW_UPDATENOW
            RedrawWindow(hwnd, nint.Zero, nint.Zero, 0x0001 | 0x0100);
    }

    /// <summary>
    /// Same search as the first half of Find, but it returns the shell view window itself, or zero.
    /// </summary>
    private static nint DefView()
    {
        var progman = FindWindow("Progman", null);
        var defView = FindWindowEx(progman, nint.Zero, "SHELLDLL_DefView", null);
        if (defView != nint.Zero) return defView;

        var found = nint.Zero;
        EnumWindows((h, _) =>
        {
            var d = FindWindowEx(h, nint.Zero, "SHELLDLL_DefView", null);
            if (d != nint.Zero) { found = d; return false; }
            return true;
        }, nint.Zero);
        return found;
    }

    public static void ToggleIcons()
    {
        // The command flips visibility, so the caller must check the current state first, as
        // EnsureIconsVisible does.
        var defView = DefView();
        if (defView != nint.Zero)
            // WM_COMMAND with the shell's toggle-desktop-icons command.
            SendMessage(defView, 0x0111, 0x7402, nint.Zero);
    }
}
