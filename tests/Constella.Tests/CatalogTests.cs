/*
 * Loads the built-in shape catalog together with a second folder that does not exist, then runs
 * every entry through ArrangeService.PreviewFor at small, medium and large icon counts.
 */
using Constella.Core;
using static Constella.Tests.ArrangeServiceTests;

namespace Constella.Tests;

public class CatalogTests
{
    [Fact]
    public void The_built_in_shapes_load_and_lay_out_for_any_icon_count()
    {
        List<ShapeCatalog.Entry> catalog = ShapeCatalog.Load(ShapeCatalog.BuiltInDir, Path.Combine(ShapeCatalog.BuiltInDir, "missing"));
        // The ten built-in ids are expected in alphabetical order.
        Assert.Equal(new[] { "crescent", "heart-classic", "hexagon", "octagon", "pine", "ring", "spiral", "square", "star-5", "sun" },
            catalog.Select(e => e.Template.Id));
        foreach (ShapeCatalog.Entry entry in catalog)
        {
            Assert.NotNull(entry.Template.Presentation);
            foreach (int icons in new[] { 3, 20, 150 })
            {
                PreviewResult result = ArrangeService.PreviewFor(entry.Template, Desktop(icons));
                AssertPlaced(result, Desktop(icons));
                // Each shape must seat at least three icons, or all of them when there are fewer
                // than three, so 3 icons seat 3 and 150 seat at least 3.
                Assert.True(result.OnShapeCount >= Math.Min(icons, 3), $"{entry.Template.Id} seats {result.OnShapeCount} of {icons}");
            }
        }
    }
}
