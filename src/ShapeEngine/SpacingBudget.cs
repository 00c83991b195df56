namespace ShapeEngine;

/// <summary>How many icons a shape takes at a given size before neighbours crowd each other.</summary>
public static class SpacingBudget
{
    /// <summary>The largest seat count, at most <c>CountRange.Max</c>, at which neighbouring seats along the
    /// outline stay at least <paramref name="minGapPx"/> apart when the 0..100 box spans <paramref name="sizePx"/>
    /// pixels. A shape with no outline takes its landmarks.</summary>
    public static int FitCount(ResolvedShape shape, double sizePx, double minGapPx)
    {
        // With no outline, or a single point, the shape seats its landmarks up to Max, whatever
        // the size.
        if (shape.OutlinePoly is not { Count: > 1 } outline) { return Math.Min(shape.PriorityPoints.Count, shape.CountRange.Max); }
        double lengthPx = Distributor.Length(outline) * sizePx / 100.0;
        // A closed outline has one gap per seat; an open one gets one more seat at its far end.
        // Square perimeter 320 at 100 px with a 40 px gap gives 8; a 100-long line with a 25 px
        // gap gives 4 + 1 = 5.
        int fit = (int)Math.Floor(lengthPx / minGapPx) + (Distributor.IsClosed(outline) ? 0 : 1);
        return Math.Min(fit, shape.CountRange.Max);
    }
}
