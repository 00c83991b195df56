using ShapeEngine.Geometry;
using ShapeEngine.Models;

namespace ShapeEngine;

/// <summary>Tells whether a drawing is a shape the catalog already has, whatever its place and size.</summary>
public static class ShapeSimilarity
{
    /// <summary>The catalog template closest to the drawing, or null when none is nearer than
    /// <paramref name="threshold"/>: the mean distance, in a 0..100 box, from each point to the nearest point
    /// of the other shape, taken both ways.</summary>
    public static ShapeTemplate? FindDuplicate(IReadOnlyList<Vec2> points, IEnumerable<ShapeTemplate> catalog, double threshold)
    {
        if (points.Count == 0) { return null; }
        List<Vec2> drawing = Normalize(points);
        ShapeTemplate? best = null;
        double bestScore = threshold;
        foreach (ShapeTemplate template in catalog)
        {
            List<Vec2>? shape = Points(template, points.Count);
            if (shape is null || shape.Count == 0) { continue; }
            List<Vec2> other = Normalize(shape);
            double score = (drawing.Sum(p => Nearest(p, other)) + other.Sum(p => Nearest(p, drawing))) / (drawing.Count + other.Count);
            if (score < bestScore) { bestScore = score; best = template; }
        }
        return best;
    }

    /// <summary>The stage with most points of a staged template (drawn to its aspect); the outline of a sheet
    /// one sampled to <paramref name="count"/> points, else its landmarks.</summary>
    private static List<Vec2>? Points(ShapeTemplate template, int count)
    {
        PlacementSpec p = template.Placement;
        if (p.Mode == "staged")
        {
            double aspect = p.Aspect > 0 ? p.Aspect : 1.0;
            return p.Stages?.OrderBy(s => s.Points.Count).LastOrDefault()?.Points.Select(q => new Vec2(q.X * aspect, q.Y)).ToList();
        }
        return p.Outline is not null
            ? Distributor.Spread(SvgPath.Flatten(p.Outline), count)
            : p.Landmarks?.Select(q => new Vec2(q.X, q.Y)).ToList();
    }

    /// <summary>Moves and scales the points into the 0..100 box, keeping proportions.</summary>
    private static List<Vec2> Normalize(IReadOnlyList<Vec2> pts)
    {
        double minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
        double span = Math.Max(1e-9, Math.Max(pts.Max(p => p.X) - minX, pts.Max(p => p.Y) - minY));
        return pts.Select(p => new Vec2((p.X - minX) * 100 / span, (p.Y - minY) * 100 / span)).ToList();
    }

    private static double Nearest(Vec2 p, List<Vec2> others) => others.Min(o => Distributor.Dist(p, o));
}
