/*
 * Tests for ArrangeService previews, for mapping a saved snapshot onto the current icons, and for
 * the LayoutStore undo history. Each test checks concrete counts, warning text and coordinates
 * from small made-up desktops and shapes. AssertPlaced is reused by CatalogTests, and the Sheet
 * and Staged builders come from ShapeEngineTests. The LayoutStore tests write to the real store
 * folder, so their constructor empties it before each test.
 */
using Constella.Core;
using ShapeEngine.Models;
using static Constella.Tests.ShapeEngineTests;

namespace Constella.Tests;

public class ArrangeServiceTests
{
    /// <summary>
    /// Every caller gets the same screen and work area; only the icon count varies.
    /// </summary>
    internal static DesktopInfo Desktop(int icons) => new(icons, 1920, 1080, 0, 0, 1920, 1040, 100, false, false);

    /// <summary>
    /// Checks the rules every preview must keep: one point per icon, each icon counted either on
    /// the shape or in the tray, OnShapeCount equal to the number of flagged points, and every
    /// on-shape point inside the work area with its edges included. Tray points are not
    /// bounds-checked.
    /// </summary>
    internal static void AssertPlaced(PreviewResult result, DesktopInfo desktop)
    {
        Assert.Equal(desktop.IconCount, result.Points.Count);
        Assert.Equal(desktop.IconCount, result.OnShapeCount + result.TrayCount);
        Assert.Equal(result.OnShapeCount, result.Points.Count(p => p.OnShape));
        Assert.All(result.Points.Where(p => p.OnShape), p =>
            Assert.True(p.X >= desktop.WorkX && p.X <= desktop.WorkX + desktop.WorkWidth
                && p.Y >= desktop.WorkY && p.Y <= desktop.WorkY + desktop.WorkHeight, $"({p.X}, {p.Y}) is outside the work area"));
    }

    [Fact]
    public void PreviewFor_sheet_fits_the_desktop_and_parks_the_rest_in_the_tray()
    {
        ShapeTemplate square = Sheet("square", "M 10 10 H 90 V 90 H 10 Z", max: 12);
        DesktopInfo desktop = Desktop(30);

        PreviewResult result = ArrangeService.PreviewFor(square, desktop);
        AssertPlaced(result, desktop);
        // With max 12 the square seats 12 of the 30 icons, and the remaining 30 - 12 = 18 go to
        // the tray, which the warning reports.
        Assert.Equal((12, 18), (result.OnShapeCount, result.TrayCount));
        Assert.Equal("18 extra icons parked aside — still one click away.", result.Warn);

        // The overlap filter parks more icons than the shape lacks seats for; the warning counts them all.
        PreviewResult filtered = ArrangeService.PreviewFor(Sheet("square", "M 10 10 H 90 V 90 H 10 Z", max: 40), Desktop(40));
        Assert.Equal((28, 12), (filtered.OnShapeCount, filtered.TrayCount));
        Assert.Equal("12 extra icons parked aside — still one click away.", filtered.Warn);
        // Too few icons produce a different warning that names the template's minimum and the
        // actual count.
        Assert.Equal("This shape wants at least 6 icons; the desktop has 3.",
            ArrangeService.PreviewFor(Sheet("square", "M 10 10 H 90 V 90 H 10 Z", min: 6), Desktop(3)).Warn);

        // `with` copies the template and changes only its tray corner, so any change in where the
        // tray lands comes from Presentation alone.
        PreviewResult cornered = ArrangeService.PreviewFor(square with { Presentation = new PresentationSpec("bottom-left") }, desktop);
        List<PreviewPoint> tray = cornered.Points.Where(p => !p.OnShape).ToList();
        Assert.All(tray, p => Assert.True(p.X < 960, $"({p.X}, {p.Y}) is not on the left"));
        // The lowest tray icon must sit within 180 px above 1040, so a bottom-left tray hugs the
        // lower edge.
        Assert.InRange(tray.Max(p => p.Y), 1040 - 2 * 90, 1040);
    }

    [Fact]
    public void PreviewFor_staged_takes_the_most_detailed_stage_that_fits_the_icons()
    {
        var simple = new List<LandmarkPoint> { new(0, 0), new(100, 0), new(50, 100) };
        var detailed = new List<LandmarkPoint> { new(0, 0), new(50, 0), new(100, 0), new(25, 50), new(75, 50), new(50, 100) };
        ShapeTemplate staged = Staged("triangle", 1.2, detailed, simple);

        // Four icons cannot fill the six-point stage, so the three-point stage is used and the
        // fourth icon goes to the tray; with ten icons the six-point stage is chosen and four are
        // parked.
        PreviewResult few = ArrangeService.PreviewFor(staged, Desktop(4));
        AssertPlaced(few, Desktop(4));
        Assert.Equal((3, 1), (few.OnShapeCount, few.TrayCount));
        Assert.Equal("1 extra icon parked aside — still one click away.", few.Warn);

        PreviewResult many = ArrangeService.PreviewFor(staged, Desktop(10));
        AssertPlaced(many, Desktop(10));
        Assert.Equal((6, 4), (many.OnShapeCount, many.TrayCount));
    }

    [Fact]
    public void MapSnapshotToCurrent_matches_names_then_indices_and_keeps_the_unmatched()
    {
        // The snapshot holds two saved positions, paired by index with the two names given below.
        var positions = new List<LayoutStore.IconPos> { new(1, 1), new(2, 2) };
        var named = new LayoutStore.Snapshot(DateTimeOffset.Now, "test", null, positions, new[] { "Recycle Bin", "notes.txt" });
        // Names match case-insensitively: "NOTES.TXT" takes the (2, 2) saved for notes.txt,
        // "recycle bin" takes (1, 1), and "new.txt", absent from the snapshot, keeps its current
        // (9, 9).
        Assert.Equal(new (int, int)[] { (2, 2), (9, 9), (1, 1) },
            ArrangeService.MapSnapshotToCurrent(named, new[] { "NOTES.TXT", "new.txt", "recycle bin" }, new (int, int)[] { (7, 7), (9, 9), (8, 8) }));

        // Without saved names the positions are applied by index, so (1, 1) and (2, 2) replace
        // both current positions.
        var unnamed = named with { Names = null };
        Assert.Equal(new (int, int)[] { (1, 1), (2, 2) },
            ArrangeService.MapSnapshotToCurrent(unnamed, new[] { "a", "b" }, new (int, int)[] { (7, 7), (9, 9) }));
    }
}

public class LayoutStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so deleting the store folder here gives every
    /// test an empty history and no original.
    /// </summary>
    public LayoutStoreTests()
    {
        if (Directory.Exists(LayoutStore.StoreLocation)) { Directory.Delete(LayoutStore.StoreLocation, true); }
    }

    /// <summary>
    /// Each push records one position (x, x), folder flags 5 and the single name "icon", which the
    /// original-snapshot test checks.
    /// </summary>
    private static void Push(int x, string label) => LayoutStore.PushSnapshot(new[] { (x, x) }, 5u, label, new[] { "icon" });

    [Fact]
    public void History_is_last_in_first_out_and_capped()
    {
        // Pushing UndoDepth + 3 snapshots goes three past the cap; popping then yields the newest
        // first, "step UndoDepth+2", down to "step 3", so steps 0 to 2 were dropped.
        for (int i = 0; i < LayoutStore.UndoDepth + 3; i++) { Push(i, $"step {i}"); }
        var labels = new List<string>();
        while (LayoutStore.PeekSnapshot() is { } top) { labels.Add(top.Label); LayoutStore.DropTop(); }
        Assert.Equal(LayoutStore.UndoDepth, labels.Count);
        Assert.Equal($"step {LayoutStore.UndoDepth + 2}", labels[0]);
        Assert.Equal("step 3", labels[^1]);
    }

    [Fact]
    public void The_first_push_is_the_original_and_later_ones_do_not_replace_it()
    {
        Assert.Null(LayoutStore.LoadOriginal());
        Push(1, "first");
        Push(2, "second");
        // EnsureOriginal runs after pushes already exist, and the stored original stays the first
        // push rather than this snapshot.
        LayoutStore.EnsureOriginal(new LayoutStore.Snapshot(DateTimeOffset.Now, "original", null, new() { new(3, 3) }, null));
        LayoutStore.Snapshot original = LayoutStore.LoadOriginal()!;
        Assert.Equal(("first", 5u, 1), (original.Label, original.FolderFlags, original.Positions[0].X));
        Assert.Equal(new[] { "icon" }, original.Names);
    }

    [Fact]
    public void Restores_report_false_on_an_empty_store()
    {
        // Both restores report false when the store holds nothing to restore from.
        Assert.False(ArrangeService.Restore());
        Assert.False(ArrangeService.RestoreOriginal());
    }
}
