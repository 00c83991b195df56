/*
 * Unit tests for the shape engine: SVG path flattening, animation timing, spreading icons over a
 * resolved shape, the outline spacing budget, greedy start-to-target assignment, duplicate
 * detection and JSON round trips. Sheet and Staged build minimal templates and are shared with the
 * ArrangeService and catalog tests. Expected values are worked out by hand from the small inputs.
 */
using System.Text.Json;
using ShapeEngine;
using ShapeEngine.Geometry;
using ShapeEngine.Models;
using ShapeEngine.Placement;

namespace Constella.Tests;

public class ShapeEngineTests
{
    /// <summary>
    /// Builds an outline-based template; Ideal and Max both take max, so the count range leaves no
    /// gap between them.
    /// </summary>
    internal static ShapeTemplate Sheet(string id, string? outline, List<LandmarkPoint>? landmarks = null, int min = 1, int max = 100) =>
        new(2, id, id, "test", new[] { "sheet" }, new(null, null),
            new PlacementSpec("sheet", "center", 1, null, null, 56, outline, landmarks,
                new CountRange { Min = min, Ideal = max, Max = max }),
            new StyleSpec(null, "tray"));

    /// <summary>
    /// Builds a landmark-only template from an aspect ratio and stages passed in order.
    /// </summary>
    internal static ShapeTemplate Staged(string id, double aspect, params List<LandmarkPoint>[] stages) =>
        new(2, id, id, "test", new[] { "staged" }, new(null, null),
            new PlacementSpec("staged", "center", aspect, stages.Select(s => new Stage(s)).ToList(), null, 56),
            new StyleSpec(null, "tray"));

    private static List<LandmarkPoint> Pts(params (double X, double Y)[] pts) => pts.Select(p => new LandmarkPoint(p.X, p.Y)).ToList();

    private const string Square = "M 10 10 H 90 V 90 H 10 Z";

    [Fact]
    public void SvgPath_flattens_lines_relative_commands_and_closes_paths()
    {
        // A closed path repeats its start point, so the four-corner square flattens to five
        // points.
        Assert.Equal(new[] { new Vec2(10, 10), new Vec2(90, 10), new Vec2(90, 90), new Vec2(10, 90), new Vec2(10, 10) },
            SvgPath.Flatten(Square));
        // Lowercase commands are relative to the current point: h10 from (5, 5) lands on (15, 5).
        Assert.Equal(new[] { new Vec2(5, 5), new Vec2(15, 5), new Vec2(15, 25), new Vec2(20, 30) },
            SvgPath.Flatten("m5 5 h10 v20 l5 5"));
    }

    [Fact]
    public void SvgPath_polylines_curves_and_arcs()
    {
        // Four segments give five points; at the middle one, t = 0.5, x = 0.375·10 + 0.125·10 = 5
        // and y = 0.375·10 + 0.375·10 = 7.5.
        List<Vec2> cubic = SvgPath.Flatten("M 0 0 C 0 10 10 10 10 0", 4);
        Assert.Equal(5, cubic.Count);
        Assert.Equal(new Vec2(5, 7.5), cubic[2]);
        Assert.Equal(new Vec2(10, 0), cubic[^1]);
        // After L, S has no earlier cubic to mirror, so its first control is the current point
        // (20, 0); at t = 0.5, x = 2.5 + 7.5 + 11.25 + 3.75 = 25 and y = 3.75.
        Assert.Equal(new Vec2(25, 3.75), SvgPath.Flatten("M 0 0 C 0 10 10 10 10 0 L 20 0 S 30 10 30 0", 2)[^2]);
        // T after a cubic likewise takes the current point (10, 0) as its control, giving x =
        // 0.25·10 + 0.5·10 + 0.25·20 = 12.5 at t = 0.5.
        Assert.Equal(new Vec2(12.5, 0), SvgPath.Flatten("M 0 0 C 0 10 10 10 10 0 T 20 0", 2)[^2]);

        List<Vec2> arc = SvgPath.Flatten("M 0 50 A 50 50 0 0 1 100 50");
        // Every arc point lies 50 from the centre (50, 50) to six decimals, and the sweep flag
        // takes the arc through y near 0, which is the top because SVG's y axis points down.
        Assert.All(arc, p => Assert.Equal(50, Math.Sqrt((p.X - 50) * (p.X - 50) + (p.Y - 50) * (p.Y - 50)), 6));
        Assert.True(arc.Min(p => p.Y) < 1, "the sweep goes over the top");
        Assert.Equal(100, arc[^1].X, 6);
    }

    [Fact]
    public void Motion_staggers_clamps_and_eases()
    {
        // No items means no duration; the 120 and the progress values fit an item at index 2 that
        // starts 20 ms in and lasts 100 ms: 0 at 15 ms, (70 - 20) / 100 = 0.5, and clamped to 1 at
        // 500 ms.
        Assert.Equal(0, Motion.TotalDurationMs(0, 700, 12));
        Assert.Equal(120, Motion.TotalDurationMs(3, 100, 10));
        Assert.Equal(0, Motion.Progress(15, 2, 100, 10));
        Assert.Equal(0.5, Motion.Progress(70, 2, 100, 10));
        Assert.Equal(1, Motion.Progress(500, 2, 100, 10));
        Assert.Equal((50, 100), Motion.Sample((0, 0), (100, 200), 0.5, Motion.Easing.EaseInOutCubic));
        // Ease-out-quart at 0.5 gives 1 - 0.5⁴ = 0.9375, so 93.75 comes back rounded to 94.
        Assert.Equal((94, 0), Motion.Sample((0, 0), (100, 0), 0.5, Motion.Easing.EaseOutQuart));
        Assert.Equal((100, 200), Motion.Sample((0, 0), (100, 200), 1, Motion.Easing.EaseOutQuart));
    }

    [Fact]
    public void Distribute_seats_landmarks_first_spreads_the_rest_and_warns()
    {
        ResolvedShape plain = Distributor.Resolve(Sheet("square", Square, min: 2, max: 8));
        // Four icons on a plain square land on the midpoints of its sides, top first then
        // clockwise, with no tray and no warning.
        Layout four = Distributor.Distribute(plain, 4);
        Assert.Equal(new[] { new Vec2(50, 10), new Vec2(90, 50), new Vec2(50, 90), new Vec2(10, 50) }, four.OnShape);
        Assert.Equal((0, ""), (four.TrayCount, four.Warn));

        ResolvedShape marked = Distributor.Resolve(Sheet("square", Square, Pts((10, 10), (90, 90)), min: 6, max: 8));
        // The two landmarks are seated first, the outline fills up to Max 8, and the other 11 - 8
        // = 3 go to the tray.
        Layout full = Distributor.Distribute(marked, 11);
        Assert.Equal(8, full.OnShape.Count);
        Assert.Equal(new[] { new Vec2(10, 10), new Vec2(90, 90) }, full.OnShape.Take(2));
        Assert.Equal(3, full.TrayCount);
        Assert.Equal("3 extra icons parked aside — still one click away.", full.Warn);

        // One icon takes only the first landmark, and the minimum of 6 still raises a warning.
        Layout few = Distributor.Distribute(marked, 1);
        Assert.Equal(new[] { new Vec2(10, 10) }, few.OnShape);
        Assert.Contains("at least 6", few.Warn);

        // With no outline only the two landmarks are seats, so the third icon is parked.
        Layout noOutline = Distributor.Distribute(Distributor.Resolve(Sheet("dots", null, Pts((0, 0), (50, 50)))), 3);
        Assert.Equal((2, 1), (noOutline.OnShape.Count, noOutline.TrayCount));
    }

    [Fact]
    public void FitCount_keeps_the_gap_along_the_outline()
    {
        // The square's outline is 320 long, so with the last argument 40 it fits 320 / 40 = 8, and
        // the next line caps that at max 6. A 100-long open line with 25 fits 100 / 25 + 1 = 5
        // because both ends count, and landmarks are counted even when they are closer together
        // than the argument.
        Assert.Equal(8, SpacingBudget.FitCount(Distributor.Resolve(Sheet("square", Square)), 100, 40));
        Assert.Equal(6, SpacingBudget.FitCount(Distributor.Resolve(Sheet("square", Square, max: 6)), 100, 40));
        Assert.Equal(5, SpacingBudget.FitCount(Distributor.Resolve(Sheet("line", "M 0 0 H 100")), 100, 25));
        Assert.Equal(2, SpacingBudget.FitCount(Distributor.Resolve(Sheet("dots", null, Pts((0, 0), (9, 9)))), 1000, 500));
    }

    [Fact]
    public void Greedy_pairs_the_closest_first_and_keeps_the_starts_order()
    {
        var starts = new List<(double X, double Y)> { (0, 0), (10, 0), (500, 500) };
        var targets = new List<PlacedPoint> { new(11, 0, true), new(-100, 0, false) };
        // The closest pair, (10, 0) to (11, 0) at distance 1, is matched first, so (0, 0) gets the
        // farther (-100, 0); (500, 500) has no target left and stays where it is, off the shape.
        // Results follow the order of the starts.
        Assert.Equal(new[] { new PlacedPoint(-100, 0, false), new PlacedPoint(11, 0, true), new PlacedPoint(500, 500, false) },
            Assignment.Greedy(starts, targets));
    }

    [Fact]
    public void FindDuplicate_sees_moved_and_scaled_copies_only()
    {
        ShapeTemplate ring = Sheet("ring", "M 50 0 A 50 50 0 1 1 50 100 A 50 50 0 1 1 50 0 Z");
        ShapeTemplate square = Sheet("square", Square, Pts((10, 10), (90, 10), (90, 90), (10, 90)));
        ShapeTemplate wide = Staged("wide", 2, Pts((0, 0), (100, 0), (50, 100)));
        var catalog = new[] { ring, square, wide };
        static List<Vec2> Moved(IEnumerable<Vec2> pts) => pts.Select(p => new Vec2(40 + p.X * 3, 70 + p.Y * 3)).ToList();

        // 24 points on a circle of radius 150 around a different centre still match the ring.
        List<Vec2> circle = Enumerable.Range(0, 24).Select(i => new Vec2(300 + 150 * Math.Cos(i * Math.PI / 12), 200 + 150 * Math.Sin(i * Math.PI / 12))).ToList();
        Assert.Same(ring, ShapeSimilarity.FindDuplicate(circle, catalog, 9));
        // Copies shifted by (40, 70) and scaled by 3 match the square, whether they are built from
        // its distributed seats or from its landmarks.
        Assert.Same(square, ShapeSimilarity.FindDuplicate(Moved(Distributor.Distribute(Distributor.Resolve(square), 6).OnShape), catalog, 9));
        Assert.Same(square, ShapeSimilarity.FindDuplicate(Moved(square.Placement.Landmarks!.Select(l => new Vec2(l.X, l.Y))), catalog, 9));
        // A triangle matches nothing when the catalog holds only the ring and the square.
        Assert.Null(ShapeSimilarity.FindDuplicate(new[] { new Vec2(0, 0), new Vec2(200, 0), new Vec2(100, 170) }, new[] { ring, square }, 9));
        // A 400 by 200 triangle shares the 2:1 aspect of "wide" and matches it, while a 200 by 200
        // one does not, so a stretched shape is not treated as a copy.
        Assert.Same(wide, ShapeSimilarity.FindDuplicate(new[] { new Vec2(40, 40), new Vec2(440, 40), new Vec2(240, 240) }, catalog, 9));
        Assert.Null(ShapeSimilarity.FindDuplicate(new[] { new Vec2(40, 40), new Vec2(240, 40), new Vec2(140, 240) }, new[] { wide }, 9));
        // Ten points on a straight line match no shape.
        Assert.Null(ShapeSimilarity.FindDuplicate(Enumerable.Range(0, 10).Select(i => new Vec2(i * 30, 5)).ToList(), catalog, 9));
    }

    [Fact]
    public void Templates_round_trip_through_json_with_a_presentation()
    {
        ShapeTemplate cornered = Sheet("ring", Square) with { Presentation = new PresentationSpec("top-left") };
        // The presentation and the count range survive a serialise-then-deserialise round trip.
        ShapeTemplate back = JsonSerializer.Deserialize<ShapeTemplate>(JsonSerializer.Serialize(cornered))!;
        Assert.Equal("top-left", back.Presentation.TrayCorner);
        Assert.Equal(100, back.Placement.CountRange!.Max);

        // With the Presentation property removed from the JSON, deserialising still gives a
        // non-null Presentation whose TrayCorner is null.
        string bare = JsonSerializer.Serialize(cornered).Replace(",\"Presentation\":{\"TrayCorner\":\"top-left\"}", "");
        Assert.DoesNotContain("Presentation", bare);
        Assert.Null(JsonSerializer.Deserialize<ShapeTemplate>(bare)!.Presentation.TrayCorner);
    }
}
