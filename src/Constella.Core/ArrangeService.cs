using Constella.Core.Interop;
using ShapeEngine;
using ShapeEngine.Geometry;
using ShapeEngine.Models;
using ShapeEngine.Placement;

namespace Constella.Core;

/// <summary>THE arrangement engine. Takes a catalog template, re-fits it to the CURRENT desktop (canvas size +
/// icon count + cell size pulled live from Explorer), places icons on the shape, parks the rest in a tray block,
/// and moves the icons. Icon count is the constraint, NOT a fixed seat count.
/// <para/>
/// Sheet templates are resolved and distributed by <see cref="Distributor"/>; staged templates pick the most
/// detailed stage that fits. The pairing of current icons to target seats is done by
/// ShapeEngine.Placement.Assignment.</summary>
public static class ArrangeService
{
    public static string BackupLocation => LayoutStore.StoreLocation;
    public static int UndoDepth => LayoutStore.UndoDepth;

    /// <summary>The folder flags an apply turns off and a snapshot restores: auto-arrange and snap-to-grid.</summary>
    private const uint ArrangeFlags = ShellGuids.FWF_AUTOARRANGE | ShellGuids.FWF_SNAPTOGRID;

    // ---- live desktop status ----
    // Probing only (no SetFolderFlags / no Move).
    public static DesktopInfo ProbeDesktop() => InfoFrom(DesktopFolderView.Probe());

    public static PreviewResult Preview(ShapeTemplate template) => BuildLayout(template, ProbeDesktop());
    public static PreviewResult PreviewFor(ShapeTemplate template, DesktopInfo desktop) => BuildLayout(template, desktop);

    /// <summary>Probe the current desktop, fit the template, and return the start/end coordinate plan WITHOUT
    /// moving anything. <c>Start[i]</c> and <c>End[i]</c> belong to the same icon; the end seats come from a greedy
    /// assignment of the current positions to the layout's points. The current layout is saved first (history or
    /// original).</summary>
    public static ApplyPlan PlanApply(ShapeTemplate template, bool pushHistory = true)
    {
        DesktopFolderView.Snapshot snap = DesktopFolderView.Probe();
        // Throws before anything is saved or changed.
        if (snap.Count == 0) { throw new InvalidOperationException("No desktop icons found."); }
        PreviewResult result = BuildLayout(template, InfoFrom(snap));
        // Starts follow desktop index order. The greedy pairing returns one end per start, so
        // End[i] is icon i's seat, rounded to the nearest pixel.
        List<(double X, double Y)> starts = snap.Positions.Select(p => ((double)p.X, (double)p.Y)).ToList();
        List<PlacedPoint> targets = result.Points.Select(p => new PlacedPoint(p.X, p.Y, p.OnShape)).ToList();
        List<(int X, int Y)> ends = Assignment.Greedy(starts, targets)
            .Select(p => ((int)Math.Round(p.X), (int)Math.Round(p.Y))).ToList();
        // Persist BEFORE the caller flips flags or moves — a crash mid-action leaves this step restorable from the
        // store (history or original).
        if (pushHistory) { LayoutStore.PushSnapshot(snap.Positions, snap.RawFlags, template.Id, snap.Names); }
        else { LayoutStore.EnsureOriginal(new LayoutStore.Snapshot(DateTimeOffset.Now, "original", snap.RawFlags, snap.Positions.Select(p => new LayoutStore.IconPos(p.X, p.Y)).ToList(), snap.Names)); }
        // Start is the probed positions, in the same order as End.
        return new ApplyPlan(snap.Positions.ToList(), ends, new ArrangeOutcome(result.OnShapeCount, result.TrayCount, result.Warn));
    }

    /// <summary>Finish a held move: set the final positions in one go (zero settle). Interrupted-run recovery helper.</summary>
    public static void CommitInstant(IReadOnlyList<(int X, int Y)> end)
    {
        // The arrange flags are cleared before moving, so auto-arrange and grid snapping do not
        // override the written positions.
        DesktopFolderView.SetFolderFlags(ArrangeFlags, 0);
        DesktopFolderView.Move(end);
    }

    /// <summary>Captures the desktop icons as currently rendered.</summary>
    public static IReadOnlyList<nint> CaptureIcons() => DesktopFolderView.CaptureIcons();

    /// <summary>Live coordinates, in Desktop index order.</summary>
    public static IReadOnlyList<(int X, int Y)> ReadPositions() => DesktopFolderView.Probe().Positions;

    /// <summary>Toggle the Desktop's icon display (what the Show/Hide desktop icons command does).</summary>
    public static void ToggleDesktopIcons() => DesktopListView.ToggleIcons();

    // ---- Apply ----
    public static ArrangeOutcome Apply(ShapeTemplate template, bool animate = true)
    {
        // PlanApply has already saved the current layout, so a failure while setting flags or
        // moving still leaves it restorable.
        ApplyPlan plan = PlanApply(template);
        DesktopFolderView.SetFolderFlags(ArrangeFlags, 0); // auto-arrange and snap-to-grid OFF
        if (animate) { DesktopFolderView.AnimatedMove(plan.Start, plan.End); }
        else { DesktopFolderView.Move(plan.End); }
        return plan.Outcome;
    }

    // ---- Restore / undo ----
    public static bool Restore()
    {
        LayoutStore.Snapshot? snap = LayoutStore.PeekSnapshot();
        if (snap is null) { return false; }
        ApplySnapshot(snap);
        // The top snapshot is dropped only after it has been applied. If applying throws, the
        // snapshot stays on top for another try.
        LayoutStore.DropTop();
        return true;
    }

    /// <summary>Revert to the pristine before-Constella layout in one hop. Returns false if there's nothing to
    /// restore (original missing/empty).</summary>
    public static bool RestoreOriginal()
    {
        LayoutStore.Snapshot? snap = LayoutStore.LoadOriginal();
        if (snap is null) { return false; }
        // Safety net: save current before restoring, so "I liked my arrangement" is reachable via a normal Restore.
        DesktopFolderView.Snapshot current = DesktopFolderView.Probe();
        // The current layout is pushed before the original is applied, so a normal Restore returns
        // to it.
        LayoutStore.PushSnapshot(current.Positions, current.RawFlags, "before-original-restore", current.Names);
        ApplySnapshot(snap);
        return true;
    }

    /// <summary>Unhide the Desktop's icons — kill switch for a session that ended with icons hidden.</summary>
    public static void EnsureDesktopIconsVisible() => DesktopFolderView.EnsureIconsVisible();

    /// <summary>Restores a saved snapshot: its auto-arrange/snap flags (when captured), then each current icon's
    /// saved position as mapped by <see cref="MapSnapshotToCurrent"/>.</summary>
    private static void ApplySnapshot(LayoutStore.Snapshot snap)
    {
        // Only the two arrange bits are written, taken from the saved flags word. All other folder
        // flags stay as they are.
        if (snap.FolderFlags.HasValue) { DesktopFolderView.SetFolderFlags(ArrangeFlags, snap.FolderFlags.Value & ArrangeFlags); }
        DesktopFolderView.Snapshot current = DesktopFolderView.Probe();
        DesktopFolderView.Move(MapSnapshotToCurrent(snap, current.Names, current.Positions));
    }

    /// <summary>Per-icon RESTORE plan. Matches current icons to saved ones by name when the snapshot captured a
    /// name list; otherwise returns the saved positions by index. Unmatched icons keep their current position.
    /// Pure (no probe/writes).</summary>
    internal static IReadOnlyList<(int X, int Y)> MapSnapshotToCurrent(
        LayoutStore.Snapshot snap, IReadOnlyList<string> currentNames, IReadOnlyList<(int X, int Y)> currentPositions)
    {
        // The by-index list has the saved count, which can differ from today's icon count. Move
        // only uses the common prefix.
        if (snap.Names is null || snap.Names.Count != snap.Positions.Count)
        {
            // No usable name list: restore positions by index.
            return snap.Positions.Select(p => (p.X, p.Y)).ToList();
        }
        // Each saved entry is matched at most once. Two current icons named "New folder" take the
        // first two saved "New folder" entries, in order. Saved empty names never match.
        bool[] used = new bool[snap.Positions.Count];
        List<(int X, int Y)> result = new(currentNames.Count);
        for (int i = 0; i < currentNames.Count; i++)
        {
            int hit = -1;
            for (int j = 0; j < snap.Names.Count; j++)
            {
                if (!used[j] && snap.Names[j].Length > 0 && string.Equals(snap.Names[j], currentNames[i], StringComparison.OrdinalIgnoreCase)) { hit = j; break; }
            }
            if (hit >= 0)
            {
                used[hit] = true;
                result.Add((snap.Positions[hit].X, snap.Positions[hit].Y));
            }
            else
            {
                // An icon with no known current position gets (0, 0).
                result.Add(i < currentPositions.Count ? currentPositions[i] : (0, 0)); // current position (identity)
            }
        }
        return result;
    }

    // ---- raw hooks ----
    public static void SetSnap(bool on) => DesktopFolderView.SetFolderFlags(ShellGuids.FWF_SNAPTOGRID, on ? ShellGuids.FWF_SNAPTOGRID : 0u);
    public static void SetAutoArrange(bool on) => DesktopFolderView.SetFolderFlags(ShellGuids.FWF_AUTOARRANGE, on ? ShellGuids.FWF_AUTOARRANGE : 0u);

    // ---- internal layout ----
    private static DesktopInfo InfoFrom(DesktopFolderView.Snapshot snap)
    {
        // Uses the larger spacing axis, e.g. spacing 75×100 gives a 100 px cell.
        int pitch = Math.Max(snap.SpacingX, snap.SpacingY);
        (int cw, int ch) = FullCanvas();
        (int wx, int wy, int ww, int wh) = ScreenMapper.WorkArea();
        return new DesktopInfo(snap.Count, cw, ch, wx, wy, ww, wh, pitch, snap.SnapToGrid, snap.AutoArrange);
    }

    /// <summary>Client canvas of the Desktop's icon list; falls back to the system-metrics screen size.</summary>
    private static (int W, int H) FullCanvas()
    {
        (int w, int h) = DesktopListView.ClientSize();
        // Falls back when the list view reports a zero or negative size.
        return w > 0 && h > 0 ? (w, h) : ScreenMapper.SystemMetricsCanvas();
    }

    /// <summary>Per-icon positions for a preset (all sheet seats, or staged arrangements), fit to the given desktop.</summary>
    private static PreviewResult BuildLayout(ShapeTemplate template, DesktopInfo d)
    {
        if (template.Placement.Mode == "staged") { return BuildStagedLayout(template, d); }

        int cell = d.CellPx;
        // Defaults for an unknown cell size. A 100 px cell gives a 85 px gap target and a 90 px
        // tray step.
        double minGapIdeal = cell > 0 ? cell * 0.85 : 96.0;   // soft target: desktop-fit wins over spacing
        int step = cell > 0 ? (int)Math.Round(cell * 0.9) : 88;

        // Resolve FIRST, then every pixel measurement below is in those resolved units.
        ResolvedShape resolved = Distributor.Resolve(template);
        var (gw, gh, scale, minX, minY) = Measure(resolved);
        if (resolved.AllowRotate)
        {
            ResolvedShape rotated = resolved.Rotated90();
            var rotatedMetrics = Measure(rotated);
            // Rotation is taken only for more than 15% gain. At scale 2.0, the rotated fit must
            // exceed 2.3.
            if (rotatedMetrics.Scale > scale * 1.15) { resolved = rotated; (gw, gh, scale, minX, minY) = rotatedMetrics; }
        }
        // Fit + count chosen together: largest count whose gap still clears the spacing floor.
        int fit = SpacingBudget.FitCount(resolved, scale * 100.0, minGapIdeal);
        (int seatMin, int seatIdeal, int seatMax) = (
            Math.Min(resolved.CountRange.Min, fit), Math.Min(resolved.CountRange.Ideal, fit), fit);
        // Every seat count is capped at what fits. For a range of 10/20/30 with fit 15, the counts
        // become 10/15/15.
        var ideal = resolved.WithCountRange(new CountRange { Min = seatMin, Ideal = seatIdeal, Max = seatMax });
        Layout layout = Distributor.Distribute(ideal, d.IconCount);
        // Centers the scaled bounding box in the work area.
        double offX = d.WorkX + (d.WorkWidth - gw * scale) / 2.0;
        double offY = d.WorkY + (d.WorkHeight - gh * scale) / 2.0;
        List<(int X, int Y)> onShapePx = layout.OnShape.Select(p => (
            (int)Math.Round(offX + (p.X - minX) * scale),
            (int)Math.Round(offY + (p.Y - minY) * scale))).ToList();
        // The icon footprint is 62% × 92% of the cell, e.g. 62×92 px for a 100 px cell, or based
        // on 120 px when the cell is unknown.
        double cellW = (cell > 0 ? cell : 120) * 0.62;
        double cellH = (cell > 0 ? cell : 120) * 0.92;

        // An on-shape point that would overlap an already placed icon is dropped and parked in the tray instead.
        var shapePx = new List<(int X, int Y)>(onShapePx.Count);
        int dropped = 0;
        foreach ((int X, int Y) p in onShapePx)
        {
            // The first point wins, so the order of layout.OnShape decides which seats survive.
            // The check compares against every kept point, so cost grows with the square of the
            // count.
            if (shapePx.Any(k => Math.Abs(k.X - p.X) < cellW && Math.Abs(k.Y - p.Y) < cellH)) { dropped++; continue; }
            shapePx.Add(p);
        }

        int trayTotal = layout.TrayCount + dropped;
        List<(int X, int Y)> trayPx = PlaceTray(trayTotal, shapePx, d, step, template.Presentation.TrayCorner);

        var all = new List<PreviewPoint>(shapePx.Count + trayPx.Count);
        foreach ((int X, int Y) p in shapePx) { all.Add(new PreviewPoint(p.X, p.Y, true)); }
        foreach ((int X, int Y) p in trayPx) { all.Add(new PreviewPoint(p.X, p.Y, false)); }
        // The warning counts every parked icon, dropped ones too.
        return new PreviewResult(all, shapePx.Count, trayTotal, d.CanvasWidth, d.CanvasHeight, Distributor.Warning(trayTotal, d.IconCount, seatMin));

        // Bounding box of the outline (or the priority points when there is none) and the scale that fits it
        // into the work area.
        (double W, double H, double Scale, double MinX, double MinY) Measure(ResolvedShape shape)
        {
            // An outline is preferred over priority points. An empty point list makes Min throw.
            List<(double X, double Y)> pts = shape.OutlinePoly?.Select(v => (v.X, v.Y)).ToList()
                ?? shape.PriorityPoints.Select(lp => (lp.X, lp.Y)).ToList();
            double loX = pts.Min(q => q.X), hiX = pts.Max(q => q.X);
            double loY = pts.Min(q => q.Y), hiY = pts.Max(q => q.Y);
            // Spans are floored at 1, so a flat or single-point shape cannot divide by zero.
            double spanX = Math.Max(1.0, hiX - loX);
            double spanY = Math.Max(1.0, hiY - loY);
            // The smaller of the two ratios fits both ways. On a 1920×1040 work area, a 100×50
            // span gives min(17.66, 17.89) = 17.66.
            return (spanX, spanY, Math.Min(d.WorkWidth * 0.92 / spanX, d.WorkHeight * 0.86 / spanY), loX, loY);
        }
    }

    /// <summary>Staged layout: pick the MOST detailed stage whose spacing-aware height fits the work area (else the
    /// simplest stage), place its points in order up to the icon count, skip points that would overlap an already
    /// placed icon, and park the remaining icons in the tray.</summary>
    private static PreviewResult BuildStagedLayout(ShapeTemplate template, DesktopInfo d)
    {
        // Sorted by ascending point count, so stages[0] is the simplest stage.
        var stages = (template.Placement.Stages ?? new List<Stage>()).OrderBy(s => s.Points.Count).ToList();
        if (stages.Count == 0) { throw new InvalidOperationException($"'{template.Id}' is staged but has no stages."); }

        // Aspect is width divided by height; a non-positive value counts as square.
        double aspect = template.Placement.Aspect > 0 ? template.Placement.Aspect : 1.0;
        double cellW = d.CellPx > 0 ? d.CellPx * 0.62 : 76;   // icon cell footprint (matches the sheet math)
        double cellH = d.CellPx > 0 ? d.CellPx * 0.92 : 110;
        double margin = Math.Max(24.0, cellW * 0.5);   // room around the figure
        // Fit to the work area, but cap the figure's width at 55% of it.
        double maxH = d.WorkHeight - 2 * margin;
        double maxW = d.WorkWidth * 0.55;
        // Example: a 1920×1040 work area with a 62 px cellW gives margin 31 and maxH 978. maxW is
        // 1056, so aspect 1.5 caps the height at 704.
        double cap = Math.Min(maxH, maxW / aspect);

        // Pick the MOST DETAILED stage that has no more points than icons and whose required height fits the cap.
        // Falls back to the simplest stage.
        Stage? chosen = null;
        double drawH = cap;
        foreach (Stage stage in stages.AsEnumerable().Reverse())
        {
            // Stages with more points than icons are skipped, except the simplest, which is always
            // the last resort.
            if (stage.Points.Count > d.IconCount && stage != stages[0]) { continue; }
            double required = RequiredHeight(stage, aspect, cellW, cellH);
            if (required <= cap || stage == stages[0])
            {
                chosen = stage;
                // Keep the preferred figure size when it fits, but expand a point-heavy stage up to what its
                // own spacing needs.
                drawH = Math.Clamp(Math.Max(d.WorkHeight * 0.62, required), Math.Min(required, cap), cap);
                break;
            }
        }
        if (chosen is null) { chosen = stages[0]; }   // unreachable: the outline stage always qualifies

        double drawW = drawH * aspect;
        // "left" and "right" move only X, and "top" and "bottom" move only Y. Any other anchor
        // centers that axis.
        double offX = template.Placement.Anchor switch { "left" => d.WorkX + margin, "right" => d.WorkX + d.WorkWidth - margin - drawW, _ => d.WorkX + (d.WorkWidth - drawW) / 2.0 };
        double offY = template.Placement.Anchor switch { "top" => d.WorkY + margin, "bottom" => d.WorkY + d.WorkHeight - margin - drawH, _ => d.WorkY + (d.WorkHeight - drawH) / 2.0 };

        // Take the stage's points in order, up to the icon count.
        var combined = new List<PreviewPoint>(d.IconCount);
        int take = Math.Min(d.IconCount, chosen.Points.Count);
        foreach (LandmarkPoint p in chosen.Points.Take(take))
        {
            // Stage points are percentages of the drawing box.
            double px = offX + p.X / 100.0 * drawW;
            double py = offY + p.Y / 100.0 * drawH;
            // A point that would overlap an already placed icon is skipped.
            if (!combined.Any(k => k.OnShape && System.Math.Abs(k.X - px) < cellW && System.Math.Abs(k.Y - py) < cellH))
            {
                combined.Add(new PreviewPoint(px, py, true));
            }
        }
        int onShapeCount = combined.Count;
        // Skipped points leave their icons for the tray.
        int trayTotal = Math.Max(0, d.IconCount - onShapeCount);

        int step = d.CellPx > 0 ? (int)Math.Round(d.CellPx * 0.9) : 88;
        var shapePx = combined.Select(p => ((int)Math.Round(p.X), (int)Math.Round(p.Y))).ToList();

        foreach ((int X, int Y) p in PlaceTray(trayTotal, shapePx, d, step, template.Presentation.TrayCorner)) { combined.Add(new PreviewPoint(p.X, p.Y, false)); }

        string warn = trayTotal > 0 ? $"{trayTotal} extra icon{(trayTotal > 1 ? "s" : "")} parked aside — still one click away." : "";
        return new PreviewResult(combined, onShapeCount, trayTotal, d.CanvasWidth, d.CanvasHeight, warn);
    }

    private static List<(int X, int Y)> PlaceTray(int count, IReadOnlyList<(int X, int Y)> shapePx, DesktopInfo d, int step, string? cornerOverride = null)
    {
        if (count == 0) { return new List<(int X, int Y)>(); }
        // Fill the tray block in as many rows as the work-area height allows (at least two columns).
        int rows = Math.Max(1, (d.WorkHeight - step) / Math.Max(1, step));
        int cols = Math.Max(2, (count + rows - 1) / rows);
        int usedRows = (count + cols - 1) / cols;
        int blockW = cols * step, blockH = usedRows * step;
        // The Max keeps the block from starting left of or above the work area when it is larger
        // than the space.
        int rightX = Math.Max(d.WorkX, d.WorkX + d.WorkWidth - blockW - step / 2), bottomY = Math.Max(d.WorkY, d.WorkY + d.WorkHeight - blockH);
        (string Corner, int X0, int Y0)[] corners = {
            ("top-right", rightX, d.WorkY + step / 2), ("bottom-right", rightX, bottomY),
            ("top-left",  d.WorkX + step / 2, d.WorkY + step / 2), ("bottom-left", d.WorkX + step / 2, bottomY)};
        // An explicit tray corner wins; otherwise the corner farthest from the shape is used.
        (string Corner, int X0, int Y0) pick = corners.FirstOrDefault(c => string.Equals(c.Corner, cornerOverride, StringComparison.OrdinalIgnoreCase));
        int X0, Y0;
        if (pick.Corner is not null)
        {
            (X0, Y0) = (pick.X0, pick.Y0);
        }
        else
        {
            (X0, Y0) = corners.Select(c => ((c.X0, c.Y0), Dist: shapePx.Count == 0 ? double.MaxValue : shapePx.Min(p =>
            {
                // Distance from a shape point to the tray block rectangle, which is zero when the
                // point lies inside it. With no shape points all corners tie, and the stable sort
                // keeps top-right.
                double px = Math.Max(0, Math.Max(c.X0 - p.X, p.X - (c.X0 + blockW))), py = Math.Max(0, Math.Max(c.Y0 - p.Y, p.Y - (c.Y0 + blockH)));
                return Math.Sqrt(px * px + py * py);
            }))).OrderByDescending(t => t.Dist).First().Item1;
        }
        var cells = new List<(int X, int Y)>(count);
        // Cells are filled row by row, cols per row.
        for (int i = 0; i < count; i++) { cells.Add((X0 + (i % cols) * step, Y0 + (i / cols) * step)); }
        return cells;
    }

    /// <summary>Spacing-aware figure height for one staged stage: the STRICTEST pair decides — the largest draw
    /// height keeping every landmark pair ≥ cellW x-apart and ≥ cellH y-apart. Pure estimate for the HEIGHT CAP
    /// only — placement stays filter-driven.</summary>
    private static double RequiredHeight(Stage stage, double aspect, double cellW, double cellH)
    {
        double required = 0;
        List<LandmarkPoint> pts = stage.Points;
        for (int i = 0; i < pts.Count; i++)
        {
            for (int j = i + 1; j < pts.Count; j++)
            {
                // A pair is clear when it is apart enough on either axis, so the looser axis is
                // enough for that pair. The strictest pair sets the height. Example: dx 10, dy 20,
                // aspect 1, cells 62×92 gives min(620, 460) = 460.
                double wFrac = Math.Abs(pts[i].X - pts[j].X) / 100.0 * aspect;   // required width as fraction of drawW
                double hFrac = Math.Abs(pts[i].Y - pts[j].Y) / 100.0;            // required height as fraction of drawH
                double hFromX = wFrac > 1e-6 ? cellW / wFrac : double.PositiveInfinity;
                double hFromY = hFrac > 1e-6 ? cellH / hFrac : double.PositiveInfinity;
                double strict = Math.Min(hFromX, hFromY);
                // Coincident points give infinity and are ignored, since no height can separate
                // them.
                if (!double.IsInfinity(strict)) { required = Math.Max(required, strict); }
            }
        }
        return required;
    }
}
