using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Constella.App;

/// <summary>One full-virtual-screen layer that runs <see cref="ShapeEngine.Motion"/> (slide +
/// stagger + ease) for the desktop icons: each icon is a bitmap <see cref="Image"/> on a
/// <see cref="Canvas"/> that flies from its start position to its target. The layer is
/// transparent and click-through, and is pushed to the bottom of the z-order, so it never eats
/// input.</summary>
internal sealed class OverlayWindow : Window
{
    const int GWL_EXSTYLE = -20;
    const int WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x00080000;
    const int WS_EX_TOOLWINDOW = 0x00000080, WS_EX_NOACTIVATE = 0x08000000;
    static readonly IntPtr HWND_BOTTOM = new(1);
    const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string? cls, string? win);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder sb, int max);
    delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>
    /// Assigned in Play before OnRendering is subscribed, so it is never read while null.
    /// </summary>
    System.Diagnostics.Stopwatch _clock = null!;
    long _totalMs;
    Action? _onDone;
    bool _finished;
    int _durationMs = 900, _staggerMs = 14;
    readonly Canvas _canvas = new();
    readonly System.Collections.Generic.List<Image> _ghosts = new();
    (int X, int Y)[] _start = Array.Empty<(int, int)>();
    (int X, int Y)[] _end = Array.Empty<(int, int)>();
    double _dpiX = 1, _dpiY = 1;

    public OverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = false;                         // sunk to the bottom of the z-order instead
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Content = _canvas;
        // The HWND exists only from SourceInitialized on, and the extended styles need it.
        SourceInitialized += MakeClickThrough;
    }

    /// <summary>Add one flying image per icon, placed at its start position (physical px);
    /// physical targets are in <paramref name="end"/>. Icons are drawn at
    /// <paramref name="iconPhysicalSize"/>; each flight lasts <paramref name="durationMs"/> and
    /// successive icons start <paramref name="staggerMs"/> apart.</summary>
    public void Prepare(System.Collections.Generic.IReadOnlyList<(int X, int Y)> start,
                        System.Collections.Generic.IReadOnlyList<(int X, int Y)> end,
                        System.Collections.Generic.IReadOnlyList<ImageSource> icons, double iconPhysicalSize,
                        int durationMs = 900, int staggerMs = 14)
    {
        // Clamped so a zero or negative duration never reaches Motion; stagger may be 0, which
        // starts every icon at once.
        _durationMs = Math.Max(1, durationMs);
        _staggerMs = Math.Max(0, staggerMs);
        _start = start.ToArray();
        _end = end.ToArray();
        // Inputs are physical pixels and the canvas uses DIPs, so every coordinate is divided by
        // the monitor scale. At 150%, a 48 px icon becomes 32 DIP and x = 300 px becomes 200 DIP.
        var dpi = VisualTreeHelper.GetDpi(this); // physical px ↔ WPF DIP on this monitor's scale
        _dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
        _dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;
        // Extra start or end entries are dropped. An icon missing from icons gets a null Source
        // and flies as an empty image.
        var count = Math.Min(_start.Length, _end.Length);
        for (int i = 0; i < count; i++)
        {
            var image = new Image
            {
                Width = iconPhysicalSize / _dpiX, Height = iconPhysicalSize / _dpiY,
                Source = i < icons.Count ? icons[i] : null,
                Stretch = Stretch.Fill,
            };
            _canvas.Children.Add(image);
            _ghosts.Add(image);
            // Placed at the start position so the layer shows icons at rest before Play runs.
            Place(i, _start[i]);
        }
    }

    /// <summary>Run the flight on the renderer clock; <paramref name="onDone"/> fires once every
    /// icon has landed. Call Prepare first.</summary>
    public void Play(Action onDone)
    {
        _onDone = onDone;
        // The total covers the last icon's staggered start plus its flight, so completion waits
        // for every icon.
        _totalMs = ShapeEngine.Motion.TotalDurationMs(_ghosts.Count, _durationMs, _staggerMs);
        _clock = System.Diagnostics.Stopwatch.StartNew();
        CompositionTarget.Rendering += OnRendering;
    }

    void OnRendering(object? sender, EventArgs e)
    {
        // Read once per frame so every icon samples the same instant.
        long elapsed = _clock.ElapsedMilliseconds;
        for (int i = 0; i < _ghosts.Count; i++)
        {
            double t = ShapeEngine.Motion.Progress(elapsed, i, _durationMs, _staggerMs);
            Place(i, ShapeEngine.Motion.Sample(_start[i], _end[i], t, ShapeEngine.Motion.Easing.EaseOutQuart));
        }

        // Checked after the placement loop so the final frame is drawn before onDone. _finished
        // keeps onDone to a single call.
        if (elapsed >= _totalMs && !_finished)
        {
            _finished = true;
            CompositionTarget.Rendering -= OnRendering;
            _onDone?.Invoke();
        }
    }

    void Place(int i, (int X, int Y) physical)
    {
        Canvas.SetLeft(_ghosts[i], physical.X / _dpiX);
        Canvas.SetTop(_ghosts[i], physical.Y / _dpiY);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing mid-flight stops the per-frame callbacks. Removing a handler that is not
        // attached does nothing.
        CompositionTarget.Rendering -= OnRendering;
        base.OnClosed(e);
    }

    void MakeClickThrough(object? sender, EventArgs e)
    {
        IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
        // LAYERED plus TRANSPARENT lets mouse input pass through. TOOLWINDOW keeps the window out
        // of Alt+Tab. NOACTIVATE stops it taking focus.
        SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_LAYERED | WS_EX_TRANSPARENT
            | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        SinkToDesktopLevel(hwnd);
    }

    /// <summary>Push this layer to the bottom of the z-order, then do the same for Progman and
    /// every WorkerW window.</summary>
    static void SinkToDesktopLevel(IntPtr hwnd)
    {
        // Each HWND_BOTTOM call puts its window lowest. Doing this layer first leaves Progman and
        // WorkerW below it.
        SetWindowPos(hwnd, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        var progman = FindWindow("Progman", null);
        if (progman != IntPtr.Zero)
            SetWindowPos(progman, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        EnumWindows((h, _) =>
        {
            // Longer class names are cut to 15 characters, so they can never equal "WorkerW".
            var sb = new System.Text.StringBuilder(16);
            GetClassName(h, sb, sb.Capacity);
            if (sb.ToString() == "WorkerW")
                SetWindowPos(h, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            // Returning true continues the enumeration over all top-level windows.
            return true;
        }, IntPtr.Zero);
    }
}
