namespace ShapeEngine;

/// <summary>
/// The arithmetic of a staggered icon flight: how long the whole flight lasts, how far along one icon
/// is at a given moment, and where an eased icon stands between its start and its target.
/// </summary>
public static class Motion
{
    public enum Easing { EaseInOutCubic, EaseOutQuart }

    /// <summary>Length of the whole flight: the last icon starts (count - 1) × stagger late. 0 for no icons.</summary>
    public static long TotalDurationMs(int count, int durationMs, int staggerMs) =>
        count <= 0 ? 0 : (long)(count - 1) * staggerMs + durationMs;

    /// <summary>Progress 0..1 of the icon at <paramref name="index"/>, which starts index × stagger late.</summary>
    public static double Progress(long elapsedMs, int index, int durationMs, int staggerMs) =>
        Math.Clamp((elapsedMs - (double)index * staggerMs) / Math.Max(1, durationMs), 0, 1);

    /// <summary>The eased point a fraction <paramref name="t"/> of the way from one point to the other.</summary>
    public static (int X, int Y) Sample((int X, int Y) from, (int X, int Y) to, double t, Easing easing)
    {
        // EaseOutQuart at t 0.5 gives 1 - 0.0625 = 0.9375, which puts the icon 94 of 100 along.
        // The two cubic halves meet at t 0.5 with e 0.5.
        double e = easing == Easing.EaseOutQuart
            ? 1 - Math.Pow(1 - t, 4)
            : t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
        // t is not clamped here. Values from Progress already lie in 0..1.
        return ((int)Math.Round(from.X + (to.X - from.X) * e), (int)Math.Round(from.Y + (to.Y - from.Y) * e));
    }
}
