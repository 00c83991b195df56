/*
 * Immutable records carrying the desktop's icon count, canvas and work-rectangle sizes and grid
 * flags, and a preview of points marked on-shape, with on-shape and tray counts.
 */
using System.Collections.Generic;

namespace Constella.Core;

public sealed record DesktopInfo(
    int IconCount,
    int CanvasWidth,
    int CanvasHeight,
    int WorkX,
    int WorkY,
    int WorkWidth,
    int WorkHeight,
    int CellPx,
    bool SnapToGrid,
    bool AutoArrange);

public sealed record PreviewPoint(double X, double Y, bool OnShape);

public sealed record PreviewResult(
    IReadOnlyList<PreviewPoint> Points,
    int OnShapeCount,
    int TrayCount,
    int CanvasWidth,
    int CanvasHeight,
    string Warn);
