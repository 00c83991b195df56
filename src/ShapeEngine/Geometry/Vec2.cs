namespace ShapeEngine.Geometry;

/// <summary>A point in template units.</summary>
public readonly record struct Vec2(double X, double Y);
