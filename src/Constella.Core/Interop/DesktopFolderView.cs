/*
 * Reaches the desktop's shell folder view over COM and uses it to read or change the desktop
 * icons. Every public method passes its work to RunSta, which runs it on a new single-threaded
 * apartment thread and blocks until it ends. Each of those methods gets its own view from Acquire
 * and releases it in a finally block. Items are addressed by their index in the view, so the lists
 * that Probe and CaptureIcons return and the lists that Move and AnimatedMove take all line up by
 * that index. Item IDs from the view and the folder ID are freed with CoTaskMemFree once the call
 * is done with them.
 */
using System.Runtime.InteropServices;

namespace Constella.Core.Interop;

/// <summary>
/// Control the desktop's own icons through the shell folder view: read their count,
/// positions, names, images and arrangement flags, and move them, either at once or
/// animated frame by frame.
/// </summary>
internal static class DesktopFolderView
{
    /// <summary>
    /// One reading of the desktop view. Positions and Names hold one entry per item index, with (0,
    /// 0) or an empty name for an item that could not be read. RawFlags keeps the whole folder
    /// flags word, bits beyond the two decoded ones included.
    /// </summary>
    public sealed record Snapshot(int Count, bool AutoArrange, bool SnapToGrid,
        uint RawFlags, int SpacingX, int SpacingY,
        IReadOnlyList<(int X, int Y)> Positions, IReadOnlyList<string> Names);

    /// <summary>
    /// Failures reading the item count or the flags throw. Failures reading spacing, the folder, a
    /// position or a name only leave the defaults in place.
    /// </summary>
    public static Snapshot Probe()
    {
        return RunSta(() =>
        {
            var view = Acquire();
            var folder = IntPtr.Zero;
            try
            {
                Check(view.ItemCount(ShellGuids.SVGIO_ALLVIEW, out var count), "ItemCount");
                Check(view.GetCurrentFolderFlags(out var flags), "GetCurrentFolderFlags");

                var autoArrange = view.GetAutoArrange();

                var spacingX = 0;
                var spacingY = 0;
                // Any non-zero result leaves both spacings at 0.
                if (view.GetSpacing(out var spacing) == 0)
                {
                    spacingX = spacing.X;
                    spacingY = spacing.Y;
                }

                var iid = ShellNative.IID_IPersistFolder2;
                // The folder's own ID is needed to turn each item's relative ID into a full one
                // for SHGetFileInfo; without it every name stays empty.
                if (view.GetFolder(ref iid, out var pObject) == 0 && pObject is IPersistFolder2 pf)
                    pf.GetCurFolder(out folder);
                // The returned object is released whether or not it was the expected interface.
                if (pObject != null) Marshal.ReleaseComObject(pObject);

                var infoSize = (uint)Marshal.SizeOf<SHFILEINFO>();
                var positions = new List<(int, int)>(count);
                var names = new List<string>(count);

                for (var i = 0; i < count; i++)
                {
                    (int X, int Y) position = (0, 0);
                    var name = "";

                    if (view.Item(i, out var pidl) == 0 && pidl != IntPtr.Zero)
                    {
                        try
                        {
                            if (view.GetItemPosition(pidl, out var pt) == 0)
                                position = (pt.X, pt.Y);

                            if (folder != IntPtr.Zero)
                            {
                                // Item returns an ID relative to the desktop folder, so it is
                                // joined to the folder ID. ILCombine allocates a new ID, which
                                // ILFree releases below.
                                var full = ShellNative.ILCombine(folder, pidl);
                                if (full != IntPtr.Zero)
                                {
                                    try
                                    {
                                        SHFILEINFO info = default;
                                        if (ShellNative.SHGetFileInfo(full, 0, ref info, infoSize,
                                                ShellNative.SHGFI_PIDL | ShellNative.SHGFI_DISPLAYNAME) != IntPtr.Zero)
                                            name = info.szDisplayName ?? "";
                                    }
                                    finally
                                    {
                                        ShellNative.ILFree(full);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Each item ID from the view is owned here, so it is freed even when
                            // reading its position or name throws.
                            ShellNative.CoTaskMemFree(pidl);
                        }
                    }

                    positions.Add(position);
                    names.Add(name);
                }

                var snapToGrid = (flags & ShellGuids.FWF_SNAPTOGRID) != 0;
                // GetAutoArrange returns zero (S_OK) when auto-arrange is on, and either that or
                // the flag bit counts. For example, flags 0x5 give snapToGrid true and autoEnabled
                // true whatever GetAutoArrange returned.
                var autoEnabled = autoArrange == 0 || (flags & ShellGuids.FWF_AUTOARRANGE) != 0;

                return new Snapshot(count, autoEnabled, snapToGrid, flags,
                    spacingX, spacingY, positions, names);
            }
            finally
            {
                if (folder != IntPtr.Zero) ShellNative.CoTaskMemFree(folder);
                Marshal.ReleaseComObject(view);
            }
        });
    }

    /// <summary>
    /// Show the desktop icons if they are hidden.
    /// </summary>
    public static void EnsureIconsVisible()
    {
        RunSta(() =>
        {
            var view = Acquire();
            try
            {
                // Acts only when the no-icons bit is set, because ToggleIcons flips the state and
                // would hide icons that are showing. A failed flags read skips the toggle.
                if (view.GetCurrentFolderFlags(out var flags) >= 0 &&
                    (flags & ShellGuids.FWF_NOICONS) != 0)
                    DesktopListView.ToggleIcons();
                return (object?)null;
            }
            finally
            {
                Marshal.ReleaseComObject(view);
            }
        });
    }

    /// <summary>
    /// Set folder flags. The mask says which bits to touch and the value carries
    /// only those bits, so everything else in the shell's flags word is left where it was.
    /// </summary>
    public static void SetFolderFlags(uint mask, uint value)
    {
        RunSta(() =>
        {
            var view = Acquire();
            try
            {
                // For example, mask 0x4 with value 0 clears snap to grid and leaves auto-arrange
                // as it was.
                Check(view.SetCurrentFolderFlags(mask, value), "SetCurrentFolderFlags");
                return (object?)null;
            }
            finally
            {
                Marshal.ReleaseComObject(view);
            }
        });
    }

    /// <summary>
    /// The icon image itself, one large image per item in the same order as the
    /// items. An item whose icon could not be read gets zero.
    /// </summary>
    public static IReadOnlyList<nint> CaptureIcons()
    {
        return RunSta(() =>
        {
            var view = Acquire();
            var folder = IntPtr.Zero;
            try
            {
                Check(view.ItemCount(ShellGuids.SVGIO_ALLVIEW, out var count), "ItemCount");
                var iid = ShellNative.IID_IPersistFolder2;
                if (view.GetFolder(ref iid, out var pObject) == 0 && pObject is IPersistFolder2 pf)
                {
                    pf.GetCurFolder(out folder);
                    Marshal.ReleaseComObject(pObject);
                }

                var infoSize = (uint)Marshal.SizeOf<SHFILEINFO>();
                // Slots for skipped items stay zero. The icon handles that SHGetFileInfo fills in
                // are returned as they are, and the caller must destroy them.
                var icons = new nint[count];
                for (var i = 0; i < count; i++)
                {
                    // An item that cannot be fetched keeps zero in its slot.
                    if (view.Item(i, out var pidl) != 0 || pidl == IntPtr.Zero) continue;
                    var full = folder != IntPtr.Zero ? ShellNative.ILCombine(folder, pidl) : IntPtr.Zero;
                    try
                    {
                        if (full != IntPtr.Zero)
                        {
                            SHFILEINFO info = default;
                            // The return value is not checked. Because info starts zeroed, a call
                            // that fills nothing leaves hIcon at zero.
                            ShellNative.SHGetFileInfo(full, 0, ref info, infoSize,
                                ShellNative.SHGFI_PIDL | ShellNative.SHGFI_ICON | ShellNative.SHGFI_LARGEICON);
                            icons[i] = info.hIcon;
                        }
                    }
                    finally
                    {
                        if (full != IntPtr.Zero) ShellNative.ILFree(full);
                        ShellNative.CoTaskMemFree(pidl);
                    }
                }
                return icons;
            }
            finally
            {
                if (folder != IntPtr.Zero) ShellNative.CoTaskMemFree(folder);
                Marshal.ReleaseComObject(view);
            }
        });
    }

    public static void Move(IReadOnlyList<(int X, int Y)> targets)
    {
        RunSta(() =>
        {
            var view = Acquire();
            try
            {
                Check(view.ItemCount(ShellGuids.SVGIO_ALLVIEW, out var count), "ItemCount");
                // Only the first n items move. With 10 items and 4 targets, items 0 to 3 go to
                // targets 0 to 3 and the rest stay where they are.
                var n = Math.Min(count, targets.Count);
                if (n == 0) return (object?)null;

                var pidls = new List<IntPtr>(n);
                var points = new List<POINT>(n);
                try
                {
                    for (var i = 0; i < n; i++)
                    {
                        // An item that cannot be fetched is left in place. Its ID and its point
                        // are added together, so the remaining pairs stay matched.
                        if (view.Item(i, out var pidl) != 0 || pidl == IntPtr.Zero) continue;
                        pidls.Add(pidl);
                        points.Add(new POINT(targets[i].X, targets[i].Y));
                    }

                    if (pidls.Count > 0)
                        Check(view.SelectAndPositionItems((uint)pidls.Count, pidls.ToArray(),
                            points.ToArray(), ShellGuids.SVSI_POSITIONITEM), "SelectAndPositionItems");
                }
                finally
                {
                    // The IDs are freed even when SelectAndPositionItems throws.
                    foreach (var pidl in pidls)
                        if (pidl != IntPtr.Zero) ShellNative.CoTaskMemFree(pidl);
                }
                return (object?)null;
            }
            finally
            {
                Marshal.ReleaseComObject(view);
            }
        });
    }

    public static void AnimatedMove(IReadOnlyList<(int X, int Y)> start,
        IReadOnlyList<(int X, int Y)> end, IconAnimator.Options? options = null)
    {
        RunSta(() =>
        {
            var fv = Acquire();
            try
            {
                Check(fv.ItemCount(ShellGuids.SVGIO_ALLVIEW, out var count), "ItemCount");
                // Example: 10 items, 12 starts and 8 ends give n = 8. Both lists are trimmed to 8,
                // so every frame from the animator has exactly one entry per fetched item ID.
                var n = Math.Min(count, Math.Min(start.Count, end.Count));
                if (n == 0) return (object?)null;

                var s = start.Count <= n ? start : start.Take(n).ToList();
                var e = end.Count <= n ? end : end.Take(n).ToList();

                // The list window is found once and reused for every frame's repaint.
                var hwnd = DesktopListView.Find();
                var pidls = new IntPtr[n];
                // Any failed item fetch throws here, before the animation begins.
                for (var i = 0; i < n; i++)
                    Check(fv.Item(i, out pidls[i]), $"Item({i})");

                // One point array is refilled for each frame and not reallocated.
                var pts = new POINT[n];
                try
                {
                    IconAnimator.Animate(s, e, frame =>
                    {
                        for (var i = 0; i < n; i++)
                            pts[i] = new POINT(frame[i].X, frame[i].Y);
                        // The result is not checked, so a frame that fails to position the items
                        // does not stop the animation. The repaint that follows makes each step
                        // visible.
                        fv.SelectAndPositionItems((uint)n, pidls, pts,
                            ShellGuids.SVSI_POSITIONITEM);
                        DesktopListView.ForceRepaint(hwnd);
                    }, options);
                }
                finally
                {
                    // The IDs stay alive through all frames and are freed only after the animation
                    // ends or throws.
                    foreach (var pidl in pidls)
                        if (pidl != IntPtr.Zero) ShellNative.CoTaskMemFree(pidl);
                }
                return (object?)null;
            }
            finally
            {
                Marshal.ReleaseComObject(fv);
            }
        });
    }

    /// <summary>
    /// Goes from the ShellWindows collection to the desktop window, asks that window for its
    /// top-level shell browser, and returns the browser's active shell view as IFolderView2. The
    /// caller owns the view and must release it. Throws when the desktop window is missing or when
    /// either query fails.
    /// </summary>
    private static IFolderView2 Acquire()
    {
        var shell = (IShellWindows)new ShellWindowsClass();
        object windowClass = 0;
        object location = 0;
        var window = shell.FindWindowSW(ref windowClass, ref location,
            ShellGuids.SWC_DESKTOP, out _, ShellGuids.SWFO_NEEDDISPATCH);
        // Only the desktop window object is needed from here on, so the collection is released
        // right after the lookup.
        Marshal.ReleaseComObject(shell);

        if (window is null)
            throw new InvalidOperationException("Could not reach the desktop shell view (FindWindowSW returned null).");

        var provider = (IOleServiceProvider)window;
        var sid = ShellGuids.SID_STopLevelBrowser;
        var iid = ShellGuids.IID_IShellBrowser;
        Check(provider.QueryService(ref sid, ref iid, out var pBrowser), "QueryService(IShellBrowser)");

        Check(((IShellBrowser)pBrowser).QueryActiveShellView(out var pView), "QueryActiveShellView");
        return (IFolderView2)pView;
    }

    /// <summary>
    /// Negative HRESULTs are failures, while zero and positive success codes such as S_FALSE pass.
    /// The -1 error-info pointer tells ThrowExceptionForHR to ignore the thread's current
    /// IErrorInfo.
    /// </summary>
    private static void Check(int hr, string what)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr, new IntPtr(-1));
    }

    /// <summary>
    /// Runs fn on a fresh thread that is set to the single-threaded apartment before it starts, so
    /// every COM object fn creates is used from that apartment. The caller waits in Join until fn
    /// returns or throws.
    /// </summary>
    private static T RunSta<T>(Func<T> fn)
    {
        T result = default!;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = fn(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // Rethrows the worker's exception on the caller's thread with its original stack trace.
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return result;
    }
}
