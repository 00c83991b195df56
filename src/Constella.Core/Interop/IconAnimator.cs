using System.Diagnostics;
using static ShapeEngine.Motion;

namespace Constella.Core.Interop;

/// <summary>
/// Animates a set of desktop icons from where they are to where they should end up.
/// Each frame it computes the intermediate positions, hands them to a callback and
/// waits until the next frame; the motion arithmetic lives in <see cref="ShapeEngine.Motion"/>.
/// </summary>
internal static class IconAnimator
{
    public sealed record Options(int DurationMs = 700, int Fps = 30, int StaggerMs = 12,
        Easing Ease = Easing.EaseInOutCubic);

    /// <summary>
    /// Walks every icon from <paramref name="start"/> to <paramref name="end"/>.
    /// <paramref name="applyAll"/> receives one full frame of positions, in the same
    /// order as the input lists, each frame, and is responsible for actually writing
    /// and repainting it.
    /// </summary>
    public static void Animate(IReadOnlyList<(int X, int Y)> start, IReadOnlyList<(int X, int Y)> end,
        Action<IReadOnlyList<(int X, int Y)>> applyAll, Options? options = null)
    {
        options ??= new Options();
        // Only the shorter list's length is animated, and extra entries are ignored. With an empty
        // list, applyAll is never called.
        var count = Math.Min(start.Count, end.Count);
        if (count == 0) return;

        // Fps below 1 counts as 1, and the frame time never drops below 1 ms: 30 gives 33 ms, 2000
        // gives 1 ms.
        var frameMs = Math.Max(1, 1000 / Math.Max(1, options.Fps));
        var total = TotalDurationMs(count, options.DurationMs, options.StaggerMs);

        var sw = Stopwatch.StartNew();
        // The same array is passed to applyAll every frame and overwritten by the next one.
        var frame = new (int X, int Y)[count];
        while (true)
        {
            var elapsed = sw.ElapsedMilliseconds;
            // The loop is bounded by time, not frames, so a slow applyAll drops frames instead of
            // stretching the animation.
            if (elapsed >= total) break;

            for (var i = 0; i < count; i++)
            {
                var t = Progress(elapsed, i, options.DurationMs, options.StaggerMs);
                frame[i] = Sample(start[i], end[i], t, options.Ease);
            }
            applyAll(frame);

            var wait = frameMs - (int)(sw.ElapsedMilliseconds - elapsed);
            if (wait > 0) Thread.Sleep(wait);
        }

        // The loop can exit before every icon reaches t = 1, so the final frame writes the exact
        // end positions.
        for (var i = 0; i < count; i++) frame[i] = end[i];
        applyAll(frame);
    }
}
