using ShapeEngine.Geometry;
using ShapeEngine.Models;

namespace ShapeEngine;

/// <summary>A sheet template made ready for placement: its outline as a polyline (null when it has none) and
/// its landmark points, in template units, with the icon counts it takes.</summary>
public sealed record ResolvedShape(List<Vec2>? OutlinePoly, List<LandmarkPoint> PriorityPoints, CountRange CountRange, bool AllowRotate)
{
    /// <summary>The same shape turned a quarter turn, kept in the 0..100 box.</summary>
    public ResolvedShape Rotated90() => this with
    {
        OutlinePoly = OutlinePoly?.Select(v => new Vec2(100 - v.Y, v.X)).ToList(),
        PriorityPoints = PriorityPoints.Select(p => new LandmarkPoint(100 - p.Y, p.X)).ToList(),
    };

    public ResolvedShape WithCountRange(CountRange range) => this with { CountRange = range };
}

/// <summary>The seats for one icon count, in template units; icons without a seat go to the tray.</summary>
public sealed record Layout(List<Vec2> OnShape, int TrayCount, string Warn);

/// <summary>Resolves sheet templates and seats icons on them: landmarks first, the rest spread evenly by
/// arc length along the outline.</summary>
public static class Distributor
{
    public static ResolvedShape Resolve(ShapeTemplate template)
    {
        PlacementSpec p = template.Placement;
        return new ResolvedShape(
            p.Outline is null ? null : SvgPath.Flatten(p.Outline),
            p.Landmarks ?? new List<LandmarkPoint>(),
            p.CountRange ?? throw new InvalidOperationException($"'{template.Id}' is a sheet template but has no count range."),
            p.AllowRotate);
    }

    /// <summary>Seats as many icons as the shape takes (at most <c>CountRange.Max</c>); the others count in the tray.</summary>
    public static Layout Distribute(ResolvedShape shape, int iconCount)
    {
        // Never more seats than CountRange.Max, however many icons there are; the rest fall to the
        // tray below.
        int seats = Math.Min(iconCount, shape.CountRange.Max);
        // Landmarks fill seats first, in listed order; with more landmarks than seats, only the
        // first ones are used.
        List<Vec2> onShape = shape.PriorityPoints.Take(seats).Select(p => new Vec2(p.X, p.Y)).ToList();
        if (shape.OutlinePoly is { Count: > 0 } outline)
        {
            // Seats spread evenly along the outline; each landmark takes the place of the one nearest to it.
            List<Vec2> spread = Spread(outline, seats);
            // Spread returns exactly seats points and one is removed per landmark, so the total
            // stays seats. Example: 10 seats and 3 landmarks give 10 spread points, 3 removed, 7
            // added.
            foreach (Vec2 mark in onShape) { spread.Remove(spread.MinBy(v => Dist(v, mark))); }
            onShape.AddRange(spread);
        }

        // With no outline, only landmarks are seated. Example: 12 icons, Max 10, 4 landmarks and
        // no outline leave 8 in the tray.
        int tray = iconCount - onShape.Count;
        return new Layout(onShape, tray, Warning(tray, iconCount, shape.CountRange.Min));
    }

    /// <summary>The warning shown with a layout: how many icons are parked in the tray, and whether the desktop
    /// has fewer icons than the shape wants.</summary>
    public static string Warning(int trayCount, int iconCount, int minIcons)
    {
        var warn = new List<string>();
        if (trayCount > 0) { warn.Add($"{trayCount} extra icon{(trayCount > 1 ? "s" : "")} parked aside — still one click away."); }
        if (iconCount < minIcons) { warn.Add($"This shape wants at least {minIcons} icons; the desktop has {iconCount}."); }
        return string.Join(" ", warn);
    }

    internal static double Length(List<Vec2> poly)
    {
        double total = 0;
        for (int i = 1; i < poly.Count; i++) { total += Dist(poly[i - 1], poly[i]); }
        return total;
    }

    /// <summary>A polyline that ends where it starts.</summary>
    internal static bool IsClosed(List<Vec2> poly) => poly.Count > 2 && Dist(poly[0], poly[^1]) < 1e-6;

    /// <summary><paramref name="count"/> points evenly spaced by arc length: round a closed outline at half
    /// steps from its start, along an open one from end to end.</summary>
    internal static List<Vec2> Spread(List<Vec2> poly, int count)
    {
        var result = new List<Vec2>(Math.Max(0, count));
        if (count <= 0 || poly.Count == 0) { return result; }
        // A single vertex has no length to spread along, so every point stacks on it.
        if (poly.Count == 1) { result.AddRange(Enumerable.Repeat(poly[0], count)); return result; }

        double total = Length(poly);
        // A closed outline's start and end coincide, so it uses half-step offsets. Length 100 with
        // 4 points gives 12.5, 37.5, 62.5 and 87.5. An open line with 5 points gives 0, 25, 50, 75
        // and 100, and with 1 point it gives its midpoint.
        bool ends = !IsClosed(poly) && count > 1;
        double step = ends ? total / (count - 1) : total / count;
        double first = ends ? 0 : step / 2;
        int seg = 0;
        double segStart = 0, len = Dist(poly[0], poly[1]);
        for (int i = 0; i < count; i++)
        {
            // Clamped to total so that rounding cannot carry a point past the last vertex.
            double s = Math.Min(first + i * step, total);
            // seg stops at the last segment (poly.Count - 2), so poly[seg + 1] stays in range.
            while (seg < poly.Count - 2 && segStart + len < s)
            {
                segStart += len;
                seg++;
                len = Dist(poly[seg], poly[seg + 1]);
            }
            // A zero-length segment from a repeated vertex gives f = 0 instead of dividing by
            // zero.
            double f = len > 0 ? Math.Clamp((s - segStart) / len, 0, 1) : 0;
            result.Add(new Vec2(poly[seg].X + (poly[seg + 1].X - poly[seg].X) * f, poly[seg].Y + (poly[seg + 1].Y - poly[seg].Y) * f));
        }
        return result;
    }

    internal static double Dist(Vec2 a, Vec2 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
