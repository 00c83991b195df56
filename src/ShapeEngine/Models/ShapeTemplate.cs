namespace ShapeEngine.Models;

/// <summary>One shape of the catalog, as its JSON file holds it. Points and outlines are in a 0..100 box.</summary>
public sealed record ShapeTemplate(
    int SchemaVersion,
    string Id,
    string Name,
    string Family,
    IReadOnlyList<string> Tags,
    Attribution Attribution,
    PlacementSpec Placement,
    StyleSpec Style)
{
    /// <summary>How the arranged desktop is laid out around the shape; never null.</summary>
    public PresentationSpec Presentation { get; init; } = new(TrayCorner: null);
}

/// <summary>
/// Both parts may be null.
/// </summary>
public sealed record Attribution(string? Author, string? Source);

public sealed record StyleSpec(string? HaloColor, string BadgeStyle);

/// <summary><c>TrayCorner</c>: "top-left", "top-right", "bottom-left" or "bottom-right"; null picks the corner
/// farthest from the shape.</summary>
public sealed record PresentationSpec(string? TrayCorner);

/// <summary>Icon counts of the simplest and the most detailed stage when the shape was drawn.</summary>
public sealed record ReferenceState(int Min, int Ideal, int Max);

/// <summary>One possible arrangement of a staged shape, its points in order.</summary>
public sealed record Stage(List<LandmarkPoint> Points);

/// <summary>
/// Lies in the 0..100 box. For a staged template, ShapeSimilarity multiplies X by the template's
/// Aspect before comparing.
/// </summary>
public sealed record LandmarkPoint(double X, double Y);

/// <summary>
/// Where the icons go. A "staged" template holds <see cref="Stages"/> of points; a "sheet" template holds its
/// <see cref="Outline"/> as SVG path data, optional <see cref="Landmarks"/> that take seats first, the
/// <see cref="CountRange"/> of icons it takes, and whether it may be turned 90°.
/// </summary>
public sealed record PlacementSpec(
    string Mode,
    string Anchor,
    double Aspect,
    List<Stage>? Stages,
    ReferenceState? Reference,
    double DotDiameter,
    string? Outline = null,
    List<LandmarkPoint>? Landmarks = null,
    CountRange? CountRange = null,
    bool AllowRotate = false);

/// <summary>
/// Any property left out of the JSON stays 0. FitCount caps seats at Max. The tests expect a
/// warning when there are fewer icons than Min.
/// </summary>
public sealed record CountRange
{
    public int Min { get; init; }
    public int Ideal { get; init; }
    public int Max { get; init; }
}
