using ShapeEngine.Geometry;
using ShapeEngine.Models;

namespace ShapeEngine;

/// <summary>Tells whether a drawing is a shape the catalog already has, whatever its place and size.</summary>
public static class ShapeSimilarity
{
    /// <summary>The catalog template closest to the drawing, or null when none is nearer than
    /// <paramref name="threshold"/>: the mean distance, in a 0..100 box, from each point to the nearest point
    /// of the other shape, taken both ways. A sheet template with an outline is that outline, and the seats the
    /// dock gives it for as many icons as the drawing has points.</summary>
    public static ShapeTemplate? FindDuplicate(IReadOnlyList<Vec2> points, IEnumerable<ShapeTemplate> catalog, double threshold)
    {
        // An empty drawing never matches. Normalize would throw on the Min of an empty list.
        if (points.Count == 0) { return null; }
        List<Vec2> drawing = Normalize(points);
        ShapeTemplate? best = null;
        // Only a score strictly below the threshold counts. On a tie the earlier template wins.
        double bestScore = threshold;
        foreach (ShapeTemplate template in catalog)
        {
            double score;
            if (template.Placement is { Mode: not "staged", Outline: not null })
            {
                // The seats are moved and scaled with the outline, by the outline's box.
                ResolvedShape resolved = Distributor.Resolve(template);
                // The seats are normalized by the outline's box, not their own. Seats that do not
                // reach the outline's extremes would otherwise be stretched away from it.
                List<Vec2> seats = Normalize(Distributor.Distribute(resolved, points.Count).OnShape, resolved.OutlinePoly!);
                List<Vec2> outline = Normalize(resolved.OutlinePoly!);
                // Drawing points are measured to the outline's segments and seats to the drawing's
                // points. The mean runs over both sets.
                score = (drawing.Sum(p => ToOutline(p, outline)) + seats.Sum(p => Nearest(p, drawing))) / (drawing.Count + seats.Count);
            }
            else
            {
                List<Vec2>? shape = Points(template);
                // A staged template with no stages, or a sheet with neither outline nor landmarks,
                // is skipped.
                if (shape is null || shape.Count == 0) { continue; }
                List<Vec2> other = Normalize(shape);
                score = (drawing.Sum(p => Nearest(p, other)) + other.Sum(p => Nearest(p, drawing))) / (drawing.Count + other.Count);
            }
            if (score < bestScore) { bestScore = score; best = template; }
        }
        return best;
    }

    /// <summary>The stage with most points of a staged template (drawn to its aspect); the landmarks of a sheet
    /// one without an outline.</summary>
    private static List<Vec2>? Points(ShapeTemplate template)
    {
        PlacementSpec p = template.Placement;
        if (p.Mode == "staged")
        {
            // An aspect of 0 or below counts as 1. With aspect 2, the point (100, 0) becomes (200,
            // 0).
            double aspect = p.Aspect > 0 ? p.Aspect : 1.0;
            // OrderBy is stable, so among stages with equally many points the last one listed
            // wins.
            return p.Stages?.OrderBy(s => s.Points.Count).LastOrDefault()?.Points.Select(q => new Vec2(q.X * aspect, q.Y)).ToList();
        }
        return p.Landmarks?.Select(q => new Vec2(q.X, q.Y)).ToList();
    }

    /// <summary>Moves and scales the points so that the bounding box of <paramref name="box"/> (by default their
    /// own) fills the 0..100 box, keeping proportions.</summary>
    private static List<Vec2> Normalize(IReadOnlyList<Vec2> pts, IReadOnlyList<Vec2>? box = null)
    {
        box ??= pts;
        double minX = box.Min(p => p.X), minY = box.Min(p => p.Y);
        // The larger side sets the scale, keeping proportions. The 1e-9 floor avoids dividing by
        // zero when all points coincide. A box of 10..90 gives span 80 and maps (50, 50) to (50,
        // 50).
        double span = Math.Max(1e-9, Math.Max(box.Max(p => p.X) - minX, box.Max(p => p.Y) - minY));
        return pts.Select(p => new Vec2((p.X - minX) * 100 / span, (p.Y - minY) * 100 / span)).ToList();
    }

    private static double Nearest(Vec2 p, List<Vec2> others) => others.Min(o => Distributor.Dist(p, o));

    /// <summary>The distance from <paramref name="p"/> to the nearest segment of the polyline.</summary>
    private static double ToOutline(Vec2 p, List<Vec2> poly)
    {
        // A one-point polyline has no segments; the loop below would return MaxValue.
        if (poly.Count == 1) { return Distributor.Dist(p, poly[0]); }
        double best = double.MaxValue;
        for (int i = 1; i < poly.Count; i++)
        {
            Vec2 a = poly[i - 1], b = poly[i];
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            // t projects p onto the segment, clamped to its ends. A zero-length segment uses a.
            double t = len2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1) : 0;
            best = Math.Min(best, Distributor.Dist(p, new Vec2(a.X + dx * t, a.Y + dy * t)));
        }
        return best;
    }
}
