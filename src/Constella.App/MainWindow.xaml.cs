using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Constella.Core;
using Constella.Editing;
using ShapeEngine.Models;

namespace Constella.App;

/// <summary>
/// The dock: a picker bar of the catalog's shapes, the chosen shape previewed on the live desktop, and
/// Apply, Undo, Original layout and About, with a status line saying what they did.
/// </summary>
public partial class MainWindow : Window
{
    private static readonly Brush ShapeDot = new SolidColorBrush(Color.FromRgb(255, 214, 107));
    private static readonly Brush TrayDot = new SolidColorBrush(Color.FromArgb(120, 139, 147, 182));
    /// <summary>
    /// Used for both the preview dots and the overlay icons, so a preview seat and a flying icon
    /// have the same footprint.
    /// </summary>
    private const double IconPx = 48;   // the desktop's medium icon size

    private List<ShapeCatalog.Entry> _catalog = new();   // built-in and the user's own shapes
    private ShapeTemplate? _selected;

    public MainWindow()
    {
        InitializeComponent();
        WindowChromeHelper.ApplyDark(this);
        NewShapeBtn.Visibility = Features.CreatorMode ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) => LoadCatalog(null);
        ContentRendered += (_, _) => WelcomeWindow.ShowIfFirstRun(this);
    }

    /// <summary>Fills the picker bar with the v1 shapes (or the whole catalog) and the user's own shapes, then
    /// previews <paramref name="selectId"/>, the shape already chosen, or the first one.</summary>
    private void LoadCatalog(string? selectId)
    {
        List<ShapeCatalog.Entry> builtIn = ShapeCatalog.Load(ShapeCatalog.BuiltInDir);
        List<ShapeCatalog.Entry> mine = ShapeCatalog.Load(CreatorWindow.UserTemplatesDir);
        // The bar shows only the V1 shapes, in V1Shapes order. An id with no built-in entry is
        // skipped.
        List<ShapeCatalog.Entry> shown = Features.FullCatalog
            ? builtIn
            : Features.V1Shapes.SelectMany(id => builtIn.Where(e => e.Template.Id == id)).ToList();
        // _catalog keeps every built-in shape even when the bar shows fewer, so selection by id
        // and the creator see the whole set.
        _catalog = builtIn.Concat(mine).ToList();

        ShapeBar.Children.Clear();
        foreach (ShapeCatalog.Entry entry in shown.Concat(mine))
        {
            var pick = new Button { Content = entry.Template.Name, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(12, 4, 12, 4) };
            pick.Click += (_, _) => Select(entry.Template);
            ShapeBar.Children.Add(pick);
            // Only the user's own shapes get an Edit button.
            if (Features.CreatorMode && mine.Contains(entry))
            {
                var edit = new Button { Content = "Edit", Margin = new Thickness(0, 0, 12, 6), Padding = new Thickness(8, 4, 8, 4) };
                edit.Click += (_, _) => OpenCreator(entry.Template, entry.Path);
                ShapeBar.Children.Add(edit);
            }
        }

        // An explicit id wins over the current selection. If neither matches, the first shape in
        // the bar is previewed. With an empty bar nothing is selected and _selected keeps its old
        // value.
        string? id = selectId ?? _selected?.Id;
        ShapeTemplate? chosen = _catalog.FirstOrDefault(e => e.Template.Id == id)?.Template ?? shown.FirstOrDefault()?.Template;
        if (chosen is not null) { Select(chosen); }
    }

    /// <summary>Previews the shape on the live desktop: its seats, its tray, and any warning.</summary>
    private void Select(ShapeTemplate template)
    {
        _selected = template;
        PreviewResult preview = ArrangeService.Preview(template);
        PreviewCanvas.Width = preview.CanvasWidth;
        PreviewCanvas.Height = preview.CanvasHeight;
        PreviewCanvas.Children.Clear();
        foreach (PreviewPoint p in preview.Points)
        {
            var dot = new Ellipse { Width = IconPx, Height = IconPx, Fill = p.OnShape ? ShapeDot : TrayDot };
            // Each dot's top-left corner sits on the seat point, the same anchor the overlay uses
            // for icons.
            Canvas.SetLeft(dot, p.X);
            Canvas.SetTop(dot, p.Y);
            PreviewCanvas.Children.Add(dot);
        }
        WarnText.Text = preview.Warn;
        StatusText.Text = $"{template.Name}: {preview.OnShapeCount} icons on the shape, {preview.TrayCount} in the tray.";
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        if (_selected is null) { return; }
        if (!Features.LiveMode)
        {
            ShowOutcome(ArrangeService.Apply(_selected));
            return;
        }

        // Live mode: the real icons hide while pictures of them fly to their seats, then land for real.
        ApplyPlan plan = ArrangeService.PlanApply(_selected);
        List<ImageSource> icons = ArrangeService.CaptureIcons().Select(IconImage).ToList();
        ArrangeService.ToggleDesktopIcons();
        var overlay = new OverlayWindow();
        overlay.Show();
        overlay.Prepare(plan.Start, plan.End, icons, IconPx);
        overlay.Play(() =>
        {
            // Positions are committed while the icons are still hidden, then the icons are shown
            // again, so the real icons appear already on their seats.
            ArrangeService.CommitInstant(plan.End);
            ArrangeService.ToggleDesktopIcons();
            overlay.Close();
            ShowOutcome(plan.Outcome);
        });
    }

    /// <summary>An icon that could not be read flies as an empty image.</summary>
    private static ImageSource IconImage(nint hIcon) => hIcon == 0
        ? null!
        : Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());

    private void ShowOutcome(ArrangeOutcome outcome)
    {
        StatusText.Text = $"Arranged: {outcome.OnShapeCount} icons on the shape, {outcome.TrayCount} in the tray.";
        WarnText.Text = outcome.Warn;
    }

    private void OnUndo(object sender, RoutedEventArgs e) =>
        StatusText.Text = ArrangeService.Restore() ? "Restored the previous layout." : "Nothing to undo yet.";

    private void OnOriginal(object sender, RoutedEventArgs e) =>
        StatusText.Text = ArrangeService.RestoreOriginal()
            ? "Restored the original layout."
            : "No original layout saved yet — it is saved with the first Apply.";

    private void OnAbout(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    private void OnNewShape(object sender, RoutedEventArgs e) => OpenCreator(null, null);

    /// <summary>Opens the shape studio; after a save, reloads the catalog and previews the saved shape.</summary>
    private void OpenCreator(ShapeTemplate? edit, string? editPath)
    {
        // The creator gets every catalog shape, not just those in the bar.
        var creator = new CreatorWindow(ArrangeService.ProbeDesktop(), _catalog.Select(c => c.Template).ToList(), edit, editPath) { Owner = this };
        // The catalog is reloaded only after a save, so the saved shape appears and is previewed.
        if (creator.ShowDialog() == true) { LoadCatalog(creator.SavedShapeId); }
    }
}
