/*
 * Lets managed code reach the Windows shell through COM: the shell windows collection, a window's
 * service provider, its browser and active view, and the folder view whose items and icon
 * positions can be read and set. It also covers the folder's own ID list and the record the shell
 * fills with an item's icon and names. The IUnknown-based interfaces return raw HRESULTs, while
 * the dual IShellWindows throws on failure.
 */
using System.Runtime.InteropServices;

namespace Constella.Core.Interop;

// Declarations of the Windows shell COM interfaces, in the Windows SDK's vtable order. Methods that
// DesktopFolderView tests with Check(...) or "== 0" return the HRESULT.

[ComImport, Guid("1af3a467-214f-4298-908e-06b03e0b39f9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IFolderView2
{
    // IFolderView
    [PreserveSig] int GetCurrentViewMode(out uint pViewMode);
    /// <summary>
    /// Members stay declared even when unused, since a COM call goes by vtable slot; dropping or
    /// reordering one sends every later call to the wrong method.
    /// </summary>
    [PreserveSig] int SetCurrentViewMode(uint viewMode);
    [PreserveSig] int GetFolder(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppv);
    /// <summary>
    /// The caller owns the returned item ID list and must free it.
    /// </summary>
    [PreserveSig] int Item(int iItemIndex, out nint ppidl);
    [PreserveSig] int ItemCount(uint uFlags, out int pcItems);
    [PreserveSig] int Items(uint uFlags, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppv);
    [PreserveSig] int GetSelectionMarkedItem(out int piItem);
    [PreserveSig] int GetFocusedItem(out int piItem);
    [PreserveSig] int GetItemPosition(nint pidl, out POINT ppt);
    [PreserveSig] int GetSpacing(out POINT ppt);
    [PreserveSig] int GetDefaultSpacing(out POINT ppt);
    /// <summary>
    /// Returns S_OK (0) when auto-arrange is on and S_FALSE (1) when it is off, so the result is
    /// the answer rather than an error code.
    /// </summary>
    [PreserveSig] int GetAutoArrange();
    [PreserveSig] int SelectItem(int iItem, uint dwFlags);
    /// <summary>
    /// apidl and apt are parallel arrays of cidl entries: the nth point is where the nth item goes.
    /// </summary>
    [PreserveSig] int SelectAndPositionItems(uint cidl, [MarshalAs(UnmanagedType.LPArray)] nint[] apidl,
        [MarshalAs(UnmanagedType.LPArray)] POINT[] apt, uint dwFlags);

    // IFolderView2
    [PreserveSig] int SetGroupBy(nint key, bool fAscending);
    [PreserveSig] int GetGroupBy(nint pkey, out bool pfAscending);
    [PreserveSig] int SetViewProperty(nint pidl, nint propkey, nint propvar);
    [PreserveSig] int GetViewProperty(nint pidl, nint propkey, nint ppropvar);
    [PreserveSig] int SetTileViewProperties(nint pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszPropList);
    [PreserveSig] int SetExtendedTileViewProperties(nint pidl, [MarshalAs(UnmanagedType.LPWStr)] string pszPropList);
    [PreserveSig] int SetText(int iType, [MarshalAs(UnmanagedType.LPWStr)] string pwszText);
    /// <summary>
    /// Only flag bits set in dwMask change; with mask 0x1 and flags 0, bit 0 is cleared and the
    /// rest stay as they were.
    /// </summary>
    [PreserveSig] int SetCurrentFolderFlags(uint dwMask, uint dwFlags);
    [PreserveSig] int GetCurrentFolderFlags(out uint pdwFlags);
}

/// <summary>
/// Dual and without PreserveSig, so a failing HRESULT surfaces as an exception instead of a return
/// value.
/// </summary>
[ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IShellWindows
{
    int Count { get; }
    [return: MarshalAs(UnmanagedType.IDispatch)] object Item(object index);
    [return: MarshalAs(UnmanagedType.IUnknown)] object _NewEnum();
    void Register([MarshalAs(UnmanagedType.IDispatch)] object pid, int hwnd, int swClass, out int plCookie);
    void RegisterPending(int lThreadId, ref object pvarloc, ref object pvarlocRoot, int swClass, out int plCookie);
    void Revoke(int lCookie);
    void OnNavigate(int lCookie, ref object pvarLoc);
    void OnActivated(int lCookie, bool fActive);
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object? FindWindowSW(ref object pvarLoc, ref object pvarLocRoot, int swClass, out int phwnd, int swfwOptions);
}

/// <summary>
/// Creating this with new makes the COM object of that CLSID, which is then cast to IShellWindows.
/// </summary>
[ComImport, Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")]
internal class ShellWindowsClass
{
}

[ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleServiceProvider
{
    [PreserveSig] int QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
}

/// <summary>
/// ComImport interfaces can't inherit base vtables, so IOleWindow's two methods are repeated first.
/// </summary>
[ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellBrowser
{
    // IOleWindow
    [PreserveSig] int GetWindow(out nint phwnd);
    [PreserveSig] int ContextSensitiveHelp(bool fEnterMode);

    // IShellBrowser
    [PreserveSig] int InsertMenusSB(nint hmenuShared, nint lpMenuWidths);
    [PreserveSig] int SetMenuSB(nint hmenuShared, nint holemenuRes, nint hwndActiveObject);
    [PreserveSig] int RemoveMenusSB(nint hmenuShared);
    [PreserveSig] int SetStatusTextSB([MarshalAs(UnmanagedType.LPWStr)] string pszStatusText);
    [PreserveSig] int EnableModelessSB(bool fEnable);
    [PreserveSig] int TranslateAcceleratorSB(nint pmsg, ushort wID);
    [PreserveSig] int BrowseObject(nint pidl, uint wFlags);
    [PreserveSig] int GetViewStateStream(uint grfMode, out nint ppStrm);
    [PreserveSig] int GetControlWindow(uint id, out nint phwnd);
    [PreserveSig] int SendControlMsg(uint id, uint uMsg, nint wParam, nint lParam, out nint pret);
    /// <summary>
    /// Comes back as a plain IUnknown; casting it to IFolderView2 performs the QueryInterface.
    /// </summary>
    [PreserveSig] int QueryActiveShellView([MarshalAs(UnmanagedType.IUnknown)] out object ppshv);
}

[ComImport, Guid("1AC3D9F0-175C-11D1-95BE-00609797EA4F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPersistFolder2
{
    [PreserveSig] int GetClassID(out Guid pClassID);
    [PreserveSig] int Initialize(nint pidl);
    [PreserveSig] int GetCurFolder(out nint ppidl);
}

/// <summary>
/// Unicode layout, so the two fixed buffers hold 260 and 80 UTF-16 characters, matching the wide
/// SHFILEINFO.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct SHFILEINFO
{
    public nint hIcon;
    public int iIcon;
    public uint dwAttributes;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
}
