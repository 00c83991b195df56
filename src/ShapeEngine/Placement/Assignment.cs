namespace ShapeEngine.Placement;

/// <summary>A seat for one icon; <c>OnShape</c> is false for a tray seat.</summary>
public sealed record PlacedPoint(double X, double Y, bool OnShape);

/// <summary>Pairs the icons where they stand with the seats of a layout, so that they travel short paths.</summary>
public static class Assignment
{
    /// <summary>One target per start, in the starts' order, chosen by pairing the closest remaining start and
    /// target again and again. A start left without a target keeps its own position.</summary>
    public static List<PlacedPoint> Greedy(IReadOnlyList<(double X, double Y)> starts, IReadOnlyList<PlacedPoint> targets)
    {
        // Lists every start-target pair, so the work grows as starts × targets: 100 icons and 100
        // seats give 10,000 pairs, sorted once.
        var pairs = new List<(double Dist, int Start, int Target)>(starts.Count * targets.Count);
        for (int s = 0; s < starts.Count; s++)
        {
            for (int t = 0; t < targets.Count; t++)
            {
                double dx = starts[s].X - targets[t].X, dy = starts[s].Y - targets[t].Y;
                // The squared distance orders pairs the same as the true distance, so no square
                // root is taken.
                pairs.Add((dx * dx + dy * dy, s, t));
            }
        }
        // Tuples sort by distance, then start index, then target index. Equal distances go to the
        // lower start first.
        pairs.Sort();

        // A start that gets no target stays where it is, marked off the shape.
        List<PlacedPoint> result = starts.Select(p => new PlacedPoint(p.X, p.Y, false)).ToList();
        bool[] startDone = new bool[starts.Count], targetDone = new bool[targets.Count];
        foreach ((_, int s, int t) in pairs)
        {
            // Each start and each target is used at most once. Pairs are taken in distance order.
            if (startDone[s] || targetDone[t]) { continue; }
            startDone[s] = targetDone[t] = true;
            result[s] = targets[t];
        }
        return result;
    }
}
