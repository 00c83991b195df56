/*
 * Imports the shell and COM functions used to join and free item ID lists and to read an item's
 * name or icon, along with the SHGetFileInfo flags.
 */
using System.Runtime.InteropServices;

namespace Constella.Core.Interop;

internal static class ShellNative
{
    public const uint SHGFI_ICON = 0x000000100;
    /// <summary>
    /// This flag is zero, so OR-ing it in changes nothing. SHGetFileInfo gives the large icon
    /// whenever no small-icon flag is set.
    /// </summary>
    public const uint SHGFI_LARGEICON = 0x000000000;
    public const uint SHGFI_PIDL = 0x000000008;
    public const uint SHGFI_DISPLAYNAME = 0x000000200;

    public static Guid IID_IPersistFolder2 = new("1AC3D9F0-175C-11D1-95BE-00609797EA4F");

    [DllImport("ole32.dll")] public static extern void CoTaskMemFree(nint pv);
    [DllImport("shell32.dll")] public static extern nint ILCombine(nint pidl1, nint pidl2);
    [DllImport("shell32.dll")] public static extern void ILFree(nint pidl);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SHGetFileInfo(nint pidl, uint attrs, ref SHFILEINFO psfi, uint cbSize, uint flags);
}
