/*
 * A WPF window where the user places dots, in one or more stages, on a canvas scaled down from the
 * desktop work area, then saves them as a shape template JSON file. Mouse handlers add, drag and
 * right-click-remove dots in the current stage, and Ctrl+Z restores the stage snapshots they push
 * beforehand. Nearly every edit ends in UpdateFeedback, which rebuilds the canvas, marks dots too
 * close for titles, checks the largest stage against the catalog and decides whether Save is
 * enabled. Saving keeps stages of two or more dots, orders them by dot count, scales every point
 * to 0..100 over their shared bounding box and writes the file, reusing the id and path when
 * editing.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Constella.Core;
using ShapeEngine;
using ShapeEngine.Geometry;
using ShapeEngine.Models;

namespace Constella.Editing;

/// <summary>
/// The shape maker's drawing studio. Dots are placed on a canvas shaped like the user's screen, with
/// the snap grid = their cell size, so every dot placed is a dot that will land inside an icon on
/// their desktop. You draw in stages: each stage is one possible shape-of-the-shape. While you draw,
/// it also warns you if your drawing looks like a shape you already have.
/// </summary>
public partial class CreatorWindow : Window
{
    // Color palette.
    private static readonly Brush DotBrush   = new SolidColorBrush(Color.FromRgb(255, 214, 107));
    /// <summary>
    /// Also used as the fit message's text color when any dots clash.
    /// </summary>
    private static readonly Brush DotClash   = new SolidColorBrush(Color.FromRgb(224,  90,  78));
    private static readonly Brush GhostBrush = new SolidColorBrush(Color.FromArgb(80, 139, 147, 182));
    private static readonly Brush GridBrush  = new SolidColorBrush(Color.FromArgb(34, 139, 147, 182));

    private readonly DesktopInfo _desktop;
    private readonly IReadOnlyList<ShapeTemplate> _catalog;        // what already exists (duplicate guard)
    /// <summary>
    /// Each inner list is one stage. The list starts with one empty stage, so Dots has a stage to
    /// read from the start, and DeleteStage refuses to remove the last one.
    /// </summary>
    private readonly List<List<Point>> _stages = new() { new List<Point>() };   // points in CANVAS px
    /// <summary>
    /// Each snapshot is a copy taken before a change, paired with its stage index so undo both
    /// restores that stage and switches to it.
    /// </summary>
    private readonly Stack<(int Stage, List<Point> Snapshot)> _undo = new();
    private int _stageIndex;
    /// <summary>
    /// The dot being dragged; its Tag is its index in Dots.
    /// </summary>
    private Ellipse? _dragging;
    /// <summary>
    /// Set once here in the constructor.
    /// </summary>
    private double _dotDiameter;
    private readonly ShapeTemplate? _editing;
    private readonly string? _editPath;   // where this shape's file lives (null = create new)

    /// <summary>The id of the shape we just saved (so the dock can preview it immediately).</summary>
    public string? SavedShapeId { get; private set; }
    /// <summary>
    /// New shapes are written here as id + ".json", and the duplicate-name check in OnSave looks
    /// here too.
    /// </summary>
    public static string UserTemplatesDir => System.IO.Path.Combine(AppPaths.Root, "templates");

    public CreatorWindow(DesktopInfo desktop, IReadOnlyList<ShapeTemplate> catalog,
        ShapeTemplate? edit = null, string? editPath = null)
    {
        InitializeComponent();
        WindowChromeHelper.ApplyDark(this);
        _desktop = desktop;
        _catalog = catalog;
        _editing = edit;
        _editPath = editPath;

        // The canvas is a scaled-down picture of the work area (_desktop.WorkWidth wide).
        DrawCanvas.Width = 960;
        // CanvasScale reads DrawCanvas.Width, so this must follow the width assignment. Example:
        // WorkWidth 1920 and CellPx 100 give scale 0.5 and a diameter of 100 * 0.42 * 0.5 = 21
        // canvas px.
        _dotDiameter = desktop.CellPx > 0 ? desktop.CellPx * 0.42 * CanvasScale : 30;

        // Screen-shaped canvas presets.
        double mine = (double)desktop.WorkHeight / Math.Max(1, desktop.WorkWidth);
        foreach (var (label, ratio) in new[]
        {
            ("Your screen (recommended)", mine),
            ("16 : 9", 9.0 / 16), ("16 : 10", 10.0 / 16), ("21 : 9", 9.0 / 21), ("4 : 3", 3.0 / 4),
        })
        {
            // OnDimensionChanged reads the ratio back from Tag.
            DimensionBox.Items.Add(new ComboBoxItem { Content = label, Tag = ratio });
        }
        // This selection triggers OnDimensionChanged, which gives the canvas its height. It
        // happens before LoadForEditing, so loaded points are laid out against the final height.
        DimensionBox.SelectedIndex = 0;

        KeyDown += OnKey;

        // Editing an existing shape: preload its stages and settings.
        var loaded = _editing?.Placement.Stages;
        if (loaded != null && loaded.Count > 0)
        {
            LoadForEditing(loaded);
        }

        RefreshStageChips();
        UpdateFeedback();
    }

    /// <summary>
    /// Fits the stored 0..100 points into a centered box with the template's Aspect as
    /// width/height, capped at 80% of canvas width and 72% of canvas height. The default stage list
    /// is replaced, stages are ordered by dot count as Save writes them, and the largest becomes
    /// current.
    /// </summary>
    private void LoadForEditing(List<Stage> stages)
    {
        Title = $"Iconstellation — Editing “{_editing!.Name}”";
        NameBox.Text = _editing.Name;
        // If no item's Tag matches the stored anchor, the box keeps its current selection.
        foreach (ComboBoxItem opt in AnchorBox.Items)
        {
            if ((opt.Tag as string) == _editing.Placement.Anchor)
            {
                AnchorBox.SelectedItem = opt;
                break;
            }
        }

        double aspect = _editing.Placement.Aspect > 0 ? _editing.Placement.Aspect : 1.0;
        double availH = DrawCanvas.Height * 0.72;
        // Example: canvas 960 x 540, aspect 2: availH = 388.8, tpxW = min(768, 777.6) = 768, tpxH
        // = 384, x0 = 96, y0 = 78.
        double tpxW = Math.Min(DrawCanvas.Width * 0.8, availH * aspect);
        double tpxH = tpxW / aspect;
        double x0 = (DrawCanvas.Width - tpxW) / 2;
        double y0 = (DrawCanvas.Height - tpxH) / 2;
        _stages.Clear();
        foreach (var stage in stages.OrderBy(s => s.Points.Count))
        {
            _stages.Add(stage.Points.Select(p =>
                new Point(x0 + p.X / 100.0 * tpxW, y0 + p.Y / 100.0 * tpxH)).ToList());
        }
        _stageIndex = _stages.Count - 1;
    }

    private double CanvasScale => DrawCanvas.Width /
        Math.Max(1, _desktop.WorkWidth); // canvas px per real px
    /// <summary>
    /// Cell size in canvas px, falling back to 120 real px and never under 12, so grid lines and
    /// snapping don't collapse. Example: CellPx 100 at scale 0.5 gives 50.
    /// </summary>
    private double CellCanvas => Math.Max(12, (_desktop.CellPx > 0 ? _desktop.CellPx : 120) * CanvasScale);
    /// <summary>
    /// All dot edits go through this view of the current stage.
    /// </summary>
    private List<Point> Dots => _stages[_stageIndex];

    /// <summary>
    /// Copies the current stage's points so later edits don't alter the snapshot.
    /// </summary>
    private void PushUndo() => _undo.Push((_stageIndex, new List<Point>(Dots)));

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+Z does nothing.
        if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control && _undo.Count > 0)
        {
            var (stage, snap) = _undo.Pop();
            // A snapshot whose stage index is no longer valid is popped and dropped with no
            // effect.
            if (stage < _stages.Count)
            {
                _stageIndex = stage;
                _stages[stage] = snap;
                RefreshStageChips();
                UpdateFeedback();
            }
        }
    }

    /// <summary>
    /// Moves a point to the centre of the grid cell containing it, only while the grid is on.
    /// Example: cell 50, x = 73 gives floor(1.46) = 1, so x becomes 75.
    /// </summary>
    private Point Snap(Point p)
    {
        if (GridToggle.IsChecked != true) return p;
        double c = CellCanvas;
        return new Point((Math.Floor(p.X / c) + 0.5) * c, (Math.Floor(p.Y / c) + 0.5) * c);
    }

    private void OnCanvasDown(object sender, MouseButtonEventArgs e)
    {
        _dragging = null;
        var p = e.GetPosition(DrawCanvas);
        // Pressing on a current-stage dot (Tag is its index) starts a drag instead of adding a
        // dot. Undo is pushed once here, so the whole drag reverts in one step.
        if (e.OriginalSource is Ellipse dot && dot.Tag is int)
        {
            PushUndo();
            _dragging = dot;
            dot.CaptureMouse();
            return;
        }
        PushUndo();
        var snapped = Snap(p);
        Dots.Add(snapped);
        if (MirrorToggle.IsChecked == true)
        {
            // Mirrors the raw click across the canvas's vertical centre line, then snaps it on its
            // own.
            var mirrored = Snap(new Point(DrawCanvas.Width - p.X, p.Y));
            // Skips the mirror when it lands within 0.6 cells of the original. Example: width 960,
            // click at x 470 mirrors to 490; with 50-px cells both snap to 475, so only one dot is
            // added.
            if (Math.Abs(mirrored.X - snapped.X) > CellCanvas * 0.6)
                Dots.Add(mirrored);
        }
        UpdateFeedback();
    }

    private void OnCanvasMove(object sender, MouseEventArgs e)
    {
        if (_dragging == null) return;
        // A drag that ended outside the canvas never got our MouseLeftButtonUp, so the mouse stays
        // captured. If we lost the button or the dot is no longer in the tree, end the drag instead.
        if (e.LeftButton != MouseButtonState.Pressed || !DrawCanvas.Children.Contains(_dragging))
        {
            _dragging.ReleaseMouseCapture();
            _dragging = null;
            return;
        }
        // The point follows the cursor unsnapped; snapping waits for release. The ellipse is moved
        // directly rather than via Redraw, so the captured element stays on the canvas.
        var p = e.GetPosition(DrawCanvas);
        int idx = (int)_dragging.Tag;
        Dots[idx] = p;
        Canvas.SetLeft(_dragging, p.X - _dotDiameter / 2);
        Canvas.SetTop(_dragging, p.Y - _dotDiameter / 2);
    }

    private void OnCanvasUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragging != null)
        {
            int idx = (int)_dragging.Tag;
            // Snap on release, and only now refresh clash colors and Save state.
            Dots[idx] = Snap(Dots[idx]);
            _dragging.ReleaseMouseCapture();
            _dragging = null;
        }
        UpdateFeedback();
    }

    private void OnCanvasRightDown(object sender, MouseButtonEventArgs e)
    {
        // Removing shifts later indices, but UpdateFeedback rebuilds every dot with fresh Tags.
        if (e.OriginalSource is Ellipse dot && dot.Tag is int idx)
        {
            _dragging = null;
            PushUndo();
            Dots.RemoveAt(idx);
            UpdateFeedback();
        }
    }

    private void OnAidChanged(object sender, RoutedEventArgs e)
    {
        if (_desktop == null) return; // fires during InitializeComponent, before our state is built
        UpdateFeedback();
    }

    private void OnDimensionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_desktop == null) return;
        if (DimensionBox.SelectedItem is not ComboBoxItem { Tag: double ratio }) return;
        // Height follows the preset's ratio against the fixed width, never under 200. Example: 960
        // * 0.5625 = 540.
        double newH = Math.Max(200, DrawCanvas.Width * ratio);
        double oldH = DrawCanvas.Height;
        // Only y is rescaled because the width never changes; the 0.5 px threshold skips no-op
        // changes. Example: going from 540 to 600 moves y 270 to 300.
        if (oldH > 0 && Math.Abs(newH - oldH) > 0.5)
        {
            foreach (var stage in _stages)                     // keep dot proportions when changing presets
                for (int i = 0; i < stage.Count; i++)
                    stage[i] = new Point(stage[i].X, stage[i].Y * newH / oldH);
        }
        DrawCanvas.Height = newH;
        UpdateFeedback();
    }

    private void OnBeautify(object sender, RoutedEventArgs e)
    {
        // Needs two dots; with fewer, nothing happens and no undo entry is pushed.
        if (Dots.Count < 2) return;
        PushUndo();
        AlignClusters(0);           // columns → same x
        AlignClusters(1);           // rows → same y
        Symmetrize();
        UpdateFeedback();
        StatusOut.Text = "Beautified — aligned rows/columns and perfected symmetry (Ctrl+Z reverts).";
    }

    /// <summary>Cluster along the given axis (0 = x, 1 = y) and snap each cluster to its mean.</summary>
    private void AlignClusters(int axis)
    {
        double tol = CellCanvas * 0.5;
        // Dot indices sorted by the chosen coordinate.
        var order = Enumerable.Range(0, Dots.Count).OrderBy(i => axis == 0 ? Dots[i].X : Dots[i].Y).ToList();
        var cluster = new List<int>();
        void Flush()
        {
            // Lone dots keep their position; only groups of two or more move to their mean.
            if (cluster.Count >= 2)
            {
                double mean = cluster.Average(i => axis == 0 ? Dots[i].X : Dots[i].Y);
                foreach (int i in cluster)
                    Dots[i] = axis == 0 ? new Point(mean, Dots[i].Y) : new Point(Dots[i].X, mean);
            }
            cluster.Clear();
        }
        foreach (int i in order)
        {
            double value = axis == 0 ? Dots[i].X : Dots[i].Y;
            // Gaps are measured from the last dot added, so a cluster is a chain of close
            // neighbours and can span more than tol overall.
            double prev = cluster.Count == 0 ? value : (axis == 0 ? Dots[cluster[^1]].X : Dots[cluster[^1]].Y);
            // Example: tol 25, x values 100, 120, 140, 200: the first three move to 120, and 200
            // stays alone and unchanged.
            if (cluster.Count > 0 && value - prev > tol) Flush();
            cluster.Add(i);
        }
        Flush();
    }

    /// <summary>Pin dots near the centre line onto it, and pair each other dot with the one closest
    /// to its mirror image, making each pair exactly symmetric about the centre.</summary>
    private void Symmetrize()
    {
        // The centre is the middle of this stage's horizontal extent, not of the canvas.
        double centre = (Dots.Min(p => p.X) + Dots.Max(p => p.X)) / 2;
        double tol = CellCanvas * 0.7;
        // Marks dots already pinned or paired, so each joins at most one pair.
        var used = new bool[Dots.Count];
        for (int i = 0; i < Dots.Count; i++)
        {
            if (used[i]) continue;
            // Dots within 0.35 cells of the centre are pinned onto it instead of paired.
            if (Math.Abs(Dots[i].X - centre) < CellCanvas * 0.35)
            {
                used[i] = true;
                Dots[i] = new Point(centre, Dots[i].Y);
                continue;
            }
            var mirrored = new Point(2 * centre - Dots[i].X, Dots[i].Y);
            int best = -1;
            // A dot whose mirror image has no unused partner within 0.7 cells is left as is.
            // Pairing is greedy in index order.
            double bestD = tol;
            for (int j = 0; j < Dots.Count; j++)
            {
                if (j == i || used[j]) continue;
                double d = Math.Sqrt(Math.Pow(Dots[j].X - mirrored.X, 2) + Math.Pow(Dots[j].Y - mirrored.Y, 2));
                if (d < bestD) { bestD = d; best = j; }
            }
            if (best >= 0)
            {
                used[i] = used[best] = true;
                // The pair keeps its average distance from the centre and its average height.
                // Example: centre 300, dots (240,100) and (355,110) become (242.5,105) and
                // (357.5,105).
                double halfX = (Math.Abs(Dots[i].X - centre) + Math.Abs(Dots[best].X - centre)) / 2;
                double y = (Dots[i].Y + Dots[best].Y) / 2;
                bool iOnLeft = Dots[i].X <= Dots[best].X;
                Dots[i] = new Point(iOnLeft ? centre - halfX : centre + halfX, y);
                Dots[best] = new Point(iOnLeft ? centre + halfX : centre - halfX, y);
            }
        }
    }

    private void Redraw()
    {
        // The canvas is rebuilt from state on every call; current-stage dots get Tag = their
        // index, which the mouse handlers rely on.
        DrawCanvas.Children.Clear();
        // Blueprint grid.
        if (GridToggle.IsChecked == true)
        {
            double cell = CellCanvas;
            for (double x = cell; x < DrawCanvas.Width; x += cell)
                DrawCanvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = DrawCanvas.Height,
                    Stroke = GridBrush, StrokeThickness = 1, IsHitTestVisible = false });
            for (double y = cell; y < DrawCanvas.Height; y += cell)
                DrawCanvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = DrawCanvas.Width, Y2 = y,
                    Stroke = GridBrush, StrokeThickness = 1, IsHitTestVisible = false });
        }

        // Onion skin: previous stage, ghosted.
        if (OnionToggle.IsChecked == true && _stageIndex > 0)
        {
            // Ghosts show the stage just before the current one in list order and can't be
            // clicked.
            foreach (var p in _stages[_stageIndex - 1])
            {
                var ghost = new Ellipse { Width = _dotDiameter, Height = _dotDiameter, Fill = GhostBrush, IsHitTestVisible = false };
                Canvas.SetLeft(ghost, p.X - _dotDiameter / 2);
                Canvas.SetTop(ghost, p.Y - _dotDiameter / 2);
                DrawCanvas.Children.Add(ghost);
            }
        }

        // Clashing dots are filled red.
        var clashing = ClashingIndices();
        for (int i = 0; i < Dots.Count; i++)
        {
            var dot = new Ellipse
            {
                Width = _dotDiameter, Height = _dotDiameter,
                Fill = clashing.Contains(i) ? DotClash : DotBrush,
                Tag = i, Cursor = Cursors.Hand,
            };
            Canvas.SetLeft(dot, Dots[i].X - _dotDiameter / 2);
            Canvas.SetTop(dot, Dots[i].Y - _dotDiameter / 2);
            DrawCanvas.Children.Add(dot);
        }
    }

    /// <summary>Indices of dots that would crowd (or hide) another dot's title once fitted.</summary>
    private HashSet<int> ClashingIndices()
    {
        var clash = new HashSet<int>();
        double minX = (_desktop.CellPx > 0 ? _desktop.CellPx * 0.62 : 76) * CanvasScale;   // min horizontal separation
        double minY = (_desktop.CellPx > 0 ? _desktop.CellPx * 0.92 : 110) * CanvasScale;  // min so a title fits below
        for (int i = 0; i < Dots.Count; i++)
            for (int j = i + 1; j < Dots.Count; j++)
            {
                if (Math.Abs(Dots[i].X - Dots[j].X) < minX && Math.Abs(Dots[i].Y - Dots[j].Y) < minY)
                {
                    clash.Add(i); clash.Add(j);
                }
            }
        return clash;
    }

    private void UpdateFeedback()
    {
        Redraw();
        var clash = ClashingIndices();
        int total = Dots.Count;
        // Clash count and dot total here are for the current stage only.
        FitText.Foreground = clash.Count == 0 ? Brushes.YellowGreen : DotClash;
        FitText.Text = total == 0
            ? "Start clicking to place icon dots."
            : clash.Count == 0
                ? $"✓ Stage {_stageIndex + 1}: {total} dots — titles stay readable on your desktop."
                : $"✗ {clash.Count} dots too close — titles would overlap (red). Spread them or remove some.";

        // Duplicate detection on the largest stage.
        var active = _stages.OrderBy(s => s.Count).Last();
        if (active.Count < 3) { DupText.Text = ""; SaveBtn.IsEnabled = false; return; }
        // The shape being edited is left out by id so it can't match itself.
        var match = ShapeSimilarity.FindDuplicate(active.Select(p => new Vec2(p.X, p.Y)).ToList(),
            _catalog.Where(t => t.Id != _editing?.Id), 9);
        DupText.Text = match == null ? "" : $"Heads up: this looks like “{match.Name}” (already in the catalog).";
        // Save also needs at least 3 dots and no clashes in the current stage.
        SaveBtn.IsEnabled = match == null && clash.Count == 0 && total >= 3;
    }

    /// <summary>
    /// The copy is appended at the end of the list whatever stage was current, and no undo entry is
    /// pushed for it.
    /// </summary>
    private void OnAddStage(object sender, RoutedEventArgs e)
    {
        // New stage begins from a copy of the current one.
        _stages.Add(new List<Point>(Dots));
        _stageIndex = _stages.Count - 1;
        RefreshStageChips();
        UpdateFeedback();
    }

    private void OnClearStage(object sender, RoutedEventArgs e)
    {
        // Clearing is undoable, unlike adding or deleting a stage.
        PushUndo();
        Dots.Clear();
        RefreshStageChips();
        UpdateFeedback();
    }

    private void DeleteStage(int idx)
    {
        if (_stages.Count <= 1)
        {
            StatusOut.Text = "The last stage can't be deleted — use Start over to clear it.";
            return;
        }
        _stages.RemoveAt(idx);
        // Snapshots hold stage indices that shift after a removal, so the whole undo history is
        // dropped.
        _undo.Clear();
        // Keeps the current index in range when the last stage in the list was removed or was
        // current.
        _stageIndex = Math.Min(_stageIndex, _stages.Count - 1);
        RefreshStageChips();
        UpdateFeedback();
    }

    private void RefreshStageChips()
    {
        StageChips.Children.Clear();
        for (int i = 0; i < _stages.Count; i++)
        {
            // A per-iteration copy for the lambdas below, so each chip targets its own stage.
            int idx = i;
            var chip = new Button
            {
                Content = $"{_stages[i].Count}●",
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 5, 10, 5),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "Click to edit · right-click to delete",
                Background = i == _stageIndex ? new SolidColorBrush(Color.FromRgb(200, 162, 75)) : new SolidColorBrush(Color.FromRgb(30, 42, 74)),
                Foreground = i == _stageIndex ? Brushes.Black : Brushes.White,
            };
            chip.Click += (_, _) => { _stageIndex = idx; RefreshStageChips(); UpdateFeedback(); };
            chip.MouseRightButtonUp += (_, _) => DeleteStage(idx);
            StageChips.Children.Add(chip);
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            StatusOut.Text = "Give your shape a name first.";
            return;
        }
        string id;
        if (_editing != null)
        {
            id = _editing.Id;                                  // keep the same id: overwrites this shape in place
        }
        else
        {
            // Lowercases the name and turns each character that isn't a letter or digit into '-',
            // then trims dashes from the ends. Example: "Big Dipper!" becomes "my-big-dipper";
            // runs of dashes inside are kept.
            id = "my-" + new string(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
            if (id == "my-")
            {
                StatusOut.Text = "That name needs at least one letter or digit.";
                return;
            }
            // An existing file with this id is never overwritten when creating a new shape.
            if (File.Exists(System.IO.Path.Combine(UserTemplatesDir, id + ".json")))
            {
                StatusOut.Text = $"You already have a shape saved as “{id}” — pick a different name.";
                return;
            }
        }

        // Finalize stages in canvas px → normalize into 0..100 using the bounding box of all stages.
        var finalized = _stages.Where(s => s.Count >= 2).OrderBy(s => s.Count).ToList();
        if (finalized.Count == 0)
        {
            StatusOut.Text = "Draw at least one stage with 2+ dots.";
            return;
        }
        double minX = finalized.SelectMany(s => s).Min(p => p.X), maxX = finalized.SelectMany(s => s).Max(p => p.X);
        double minY = finalized.SelectMany(s => s).Min(p => p.Y), maxY = finalized.SelectMany(s => s).Max(p => p.Y);
        // Math.Max(1, …) avoids dividing by zero when every dot shares one column or row.
        double w = Math.Max(1, maxX - minX), h = Math.Max(1, maxY - minY);

        var chosenAnchor = ((AnchorBox.SelectedItem as ComboBoxItem)?.Tag as string) ?? "auto";
        if (chosenAnchor == "auto") chosenAnchor = InferAnchor(finalized);

        // Aspect stores the shared box's width/height so editing can restore the proportions.
        // Points in each stage are sorted by Y then X, so saved order differs from drawing order.
        // Example: box x 100..300, a point at x 150 becomes 25.
        var template = new ShapeTemplate(
            SchemaVersion: 2, Id: id, Name: name, Family: _editing?.Family ?? "my-shapes",
            Tags: _editing?.Tags.ToArray() ?? new[] { "staged", "custom" }, Attribution: new(null, null),
            Placement: new PlacementSpec(
                Mode: "staged", Anchor: chosenAnchor, Aspect: Math.Round(w / h, 4),
                Stages: finalized.Select(stage =>
                    new Stage(stage.OrderBy(p => p.Y).ThenBy(p => p.X).Select(p =>
                        new LandmarkPoint(Math.Round((p.X - minX) / w * 100, 2), Math.Round((p.Y - minY) / h * 100, 2))).ToList()))
                    .ToList(),
                Reference: new ReferenceState(finalized[0].Count, finalized[^1].Count, finalized[^1].Count),
                DotDiameter: 56),
            Style: new StyleSpec(HaloColor: null, BadgeStyle: "tray"));

        // Editing: overwrite the same file. New: fresh name.
        string path;
        // Editing writes back to the file the shape came from.
        if (_editPath != null)
        {
            path = _editPath;
        }
        else
        {
            Directory.CreateDirectory(UserTemplatesDir);
            path = System.IO.Path.Combine(UserTemplatesDir, id + ".json");
        }
        File.WriteAllText(path, JsonSerializer.Serialize(template, new JsonSerializerOptions { WriteIndented = true }));
        SavedShapeId = id;
        StatusOut.Text = $"Saved “{name}” to your shapes.";
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    /// <summary>Infer the side most of the dots sit on (or the centre if none dominates).</summary>
    private string InferAnchor(List<List<Point>> stages)
    {
        var all = stages.SelectMany(s => s).ToList();
        double wx = DrawCanvas.Width, hy = DrawCanvas.Height;
        Func<Point, bool> left = p => p.X / wx < 0.3, right = p => p.X / wx > 0.7, top = p => p.Y / hy < 0.3, bottom = p => p.Y / hy > 0.7;
        var best = new[]
        {
            ("left", (double)all.Count(left) / all.Count), ("right", (double)all.Count(right) / all.Count),
            ("top", (double)all.Count(top) / all.Count), ("bottom", (double)all.Count(bottom) / all.Count),
        }.OrderByDescending(b => b.Item2).First();
        return best.Item2 >= 0.4 ? best.Item1 : "center";
    }
}
