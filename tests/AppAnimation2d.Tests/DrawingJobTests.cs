/*
 * Drives each drawing tool and the canvas view end to end in headless windows. Most tests use one
 * of two setups: Start opens the full MainWindow over a MainViewModel with settings and shortcuts
 * loaded, and Open shows a lone DrawingCanvasControl over a bare project. Both fit the sheet to
 * the view and clear the undo history before returning, so undo checks only see the test's own
 * gesture. The pointer helpers take sheet coordinates and translate them through the canvas into
 * window points, so they land correctly even where the canvas sits inside the main window's
 * layout. Line and Square build sealed fixture strokes that go straight into cels, and Strokes
 * reads a frame's strokes, giving an empty list when there is no cel.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views;
using AppAnimation2d.App.Views.Panels;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.Tests;

// The drawing tools and the canvas view, driven as the program joins them:
// the main window over a MainViewModel (its canvas bound to the model), the tools and tool-options panels
// over the model, or the canvas control alone where only the tool's own gesture is at stake.
public class DrawingJobTests
{
    private const uint Ink = 0xFF000000;
    private const uint Red = 0xFFFF0000;

    // ------------------------------------------------------------------ helpers

    /// <summary>The main window as the App starts it, with its canvas and model.</summary>
    internal static (MainWindow Window, MainViewModel Vm, DrawingCanvasControl Canvas) Start()
    {
        // Settings are loaded before the view model is built, so it starts from them.
        TestFiles.LoadSettings();
        SettingsService.Set(s => s with { TourOffered = true }); // answered at an earlier start: no card over the sheet
        // The key bindings from settings go into the shortcut service, so the letter-key tests
        // below find their tools.
        ShortcutService.Current.Load(SettingsService.Current.KeyBindings);
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        window.StartupDialogsClosed();
        var canvas = window.FindControl<DrawingCanvasControl>("Canvas")!;
        // Layout runs first, so the canvas is arranged inside the main window before the sheet is
        // fitted to it.
        window.UpdateLayout();
        canvas.FitToView();
        vm.Project.History.Clear();
        return (window, vm, canvas);
    }

    /// <summary>A lone canvas in an 800×600 window over a new project, its first layer active.</summary>
    private static (Window Window, DrawingCanvasControl Canvas, AnimationProject Project, Layer Layer) Open(ToolKind tool)
    {
        var project = new AnimationProject();
        var layer = project.Layers[0];
        var canvas = new DrawingCanvasControl
        {
            Project = project,
            ActiveLayer = layer,
            Tool = tool,
            BrushColor = Colors.Black,
            BrushSize = 8,
        };
        var window = new Window { Width = 800, Height = 600, Content = canvas };
        window.Show();
        canvas.FitToView();
        project.History.Clear();
        return (window, canvas, project, layer);
    }

    /// <summary>Where a sheet point of the canvas sits in its window.</summary>
    private static Point At(TopLevel window, DrawingCanvasControl canvas, float x, float y) =>
        canvas.TranslatePoint(canvas.SheetPoint(x, y), window)!.Value;

    /// <summary>
    /// The given modifier keys are held through the whole gesture. Moves after the press add
    /// LeftMouseButton so they count as a drag.
    /// </summary>
    private static void Drag(TopLevel window, DrawingCanvasControl canvas, RawInputModifiers keys, params (float X, float Y)[] sheet)
    {
        window.MouseMove(At(window, canvas, sheet[0].X, sheet[0].Y), keys);
        window.MouseDown(At(window, canvas, sheet[0].X, sheet[0].Y), MouseButton.Left, keys);
        foreach (var (x, y) in sheet.Skip(1))
            window.MouseMove(At(window, canvas, x, y), keys | RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(window, canvas, sheet[^1].X, sheet[^1].Y), MouseButton.Left, keys);
    }

    private static void Drag(TopLevel window, DrawingCanvasControl canvas, params (float X, float Y)[] sheet) =>
        Drag(window, canvas, RawInputModifiers.None, sheet);

    /// <summary>
    /// Press and release at one point, optionally with modifiers, such as Alt for the picker.
    /// </summary>
    private static void Click(TopLevel window, DrawingCanvasControl canvas, float x, float y,
        RawInputModifiers keys = RawInputModifiers.None)
    {
        window.MouseMove(At(window, canvas, x, y), keys);
        window.MouseDown(At(window, canvas, x, y), MouseButton.Left, keys);
        window.MouseUp(At(window, canvas, x, y), MouseButton.Left, keys);
    }

    /// <summary>
    /// Sends one key press to the window, with no physical key or text attached.
    /// </summary>
    private static void Key(TopLevel window, Key key, RawInputModifiers keys = RawInputModifiers.None) =>
        window.KeyPress(key, keys, PhysicalKey.None, null);

    /// <summary>
    /// Same 11-point construction as a straight stroke, for example x 300, 340, …, 700. Here one
    /// colour serves as both line and fill colour, and fill and closed are passed through.
    /// </summary>
    private static Stroke Line(float x0, float y0, float x1, float y1, uint color = Ink, bool closed = false,
        bool fill = false, params (float X, float Y)[] more)
    {
        var stroke = new Stroke(color, 4, false, fill: fill, fillColor: color, closed: closed);
        stroke.Add(new StrokePoint(x0, y0));
        for (var i = 1; i <= 10; i++)
            stroke.Add(new StrokePoint(x0 + (x1 - x0) * i / 10, y0 + (y1 - y0) * i / 10));
        foreach (var (x, y) in more) stroke.Add(new StrokePoint(x, y));
        stroke.Seal();
        return stroke;
    }

    /// <summary>
    /// The top edge is built as a Line from (x0,y0) to (x1,y0), then the three remaining corners
    /// are added, ending back on the start. Square(300,300,700,700) gives 11 points along the top
    /// plus 3 corners, 14 in all.
    /// </summary>
    private static Stroke Square(float x0, float y0, float x1, float y1, uint color = Ink, bool fill = false) =>
        Line(x0, y0, x1, y0, color, closed: true, fill: fill, (x1, y1), (x0, y1), (x0, y0));

    private static IReadOnlyList<Stroke> Strokes(Layer layer, int frame = 0) =>
        layer.PeekCel(frame)?.Strokes ?? (IReadOnlyList<Stroke>)Array.Empty<Stroke>();

    /// <summary>
    /// Finds the first matching button of type T among the root's logical descendants and raises
    /// the routed Click event on it, so its Click handlers run without a pointer gesture.
    /// </summary>
    private static void Press<T>(Control root, Func<T, bool> which) where T : Button
    {
        var button = root.GetLogicalDescendants().OfType<T>().First(which);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
    }

    // ------------------------------------------------------------------ Pick a tool

    [AvaloniaFact]
    public void ToolsPanel_EachButtonPicksItsTool()
    {
        var vm = new MainViewModel();
        var panel = new ToolsPanel { DataContext = vm };
        var window = new Window { Content = panel };
        window.Show();

        // The order must match the order of the panel's tool radio buttons, since they are paired
        // by index.
        var expected = new[]
        {
            ToolKind.Brush, ToolKind.Pencil, ToolKind.Eraser, ToolKind.Anchor, ToolKind.Pen, ToolKind.Picker,
            ToolKind.Bucket, ToolKind.Select, ToolKind.Knife, ToolKind.Morph, ToolKind.Deform, ToolKind.Move,
            ToolKind.Pivot, ToolKind.Focus, ToolKind.Width,
        };
        var cards = panel.GetLogicalDescendants().OfType<RadioButton>().Where(r => r.GroupName == "tool").ToList();
        Assert.Equal(expected.Length, cards.Count);
        // From the last so that each click changes the tool.
        for (var i = cards.Count - 1; i >= 0; i--)
        {
            // Setting IsChecked goes through the panel's binding to the view model's Tool.
            cards[i].IsChecked = true;
            Assert.Equal(expected[i], vm.Tool);
        }
        // The card follows a tool picked elsewhere.
        vm.Tool = ToolKind.Knife;
        // Index 8 in the expected order is Knife.
        Assert.True(cards[8].IsChecked);
        Assert.False(cards[0].IsChecked);
        window.Close();
    }

    /// <summary>
    /// Pairs each command id with the tool it should pick, including the shape tools.
    /// </summary>
    public static TheoryData<string, ToolKind> Letters => new()
    {
        { "tool.brush", ToolKind.Brush }, { "tool.pencil", ToolKind.Pencil }, { "tool.eraser", ToolKind.Eraser },
        { "tool.anchor", ToolKind.Anchor }, { "tool.pen", ToolKind.Pen }, { "tool.picker", ToolKind.Picker },
        { "tool.bucket", ToolKind.Bucket }, { "tool.select", ToolKind.Select }, { "tool.move", ToolKind.Move },
        { "tool.morph", ToolKind.Morph }, { "tool.knife", ToolKind.Knife }, { "tool.deform", ToolKind.Deform },
        { "tool.pivot", ToolKind.Pivot }, { "tool.focus", ToolKind.Focus }, { "tool.width", ToolKind.Width },
        { "tool.shape.line", ToolKind.Line }, { "tool.shape.ellipse", ToolKind.Ellipse },
        { "tool.shape.triangle", ToolKind.Triangle }, { "tool.shape.polygon", ToolKind.Polygon },
        { "tool.shape.star", ToolKind.Star }, { "tool.shape.polyline", ToolKind.Polyline },
        { "tool.shape.arc", ToolKind.Arc },
    };

    [AvaloniaTheory]
    [MemberData(nameof(Letters))]
    public void ToolCommand_PicksTheToolItsIdNames(string id, ToolKind tool)
    {
        // Starts on a different tool, so the command has to change it: Eraser when Brush is being
        // tested, otherwise Brush.
        var vm = new MainViewModel { Tool = tool == ToolKind.Brush ? ToolKind.Eraser : ToolKind.Brush };
        vm.CommandFor(id)!.Execute(null);
        Assert.Equal(tool, vm.Tool);
        // U brings back the last shape picked.
        vm.Tool = ToolKind.Brush;
        vm.CommandFor("tool.shape")!.Execute(null);
        Assert.True(ShapeFactory.IsShape(vm.Tool));
        // Only when the tested tool is itself a shape is it the last shape picked, so only then
        // must it come back.
        if (ShapeFactory.IsShape(tool))
            Assert.Equal(tool, vm.Tool);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void MainWindow_ALetterKeyPicksTheTool_AndTheCanvasTakesIt()
    {
        var (window, vm, canvas) = Start();
        // The canvas takes focus, so the key presses start from it as they would while drawing.
        canvas.Focus();

        Key(window, Avalonia.Input.Key.D);
        Assert.Equal(ToolKind.Pencil, vm.Tool);
        Assert.Equal(ToolKind.Pencil, canvas.Tool);

        Key(window, Avalonia.Input.Key.O);
        Assert.Equal(ToolKind.Ellipse, vm.Tool);
        Key(window, Avalonia.Input.Key.B);
        // B switches away from the ellipse first, so U has to bring it back.
        Key(window, Avalonia.Input.Key.U);   // the last shape
        Assert.Equal(ToolKind.Ellipse, canvas.Tool);
        window.Hide();
    }

    // ------------------------------------------------------------------ Brush and its options

    [AvaloniaFact]
    public void Brush_TheOptionsPanelsCapJoinAndSizeChip_ShapeTheNextStroke()
    {
        var (window, vm, canvas) = Start();
        vm.Tool = ToolKind.Brush;
        window.UpdateLayout();
        var options = window.GetLogicalDescendants().OfType<ToolOptionsPanel>().First();

        // The option buttons are picked by their Tag strings.
        Press<ToggleButton>(options, b => b.Tag as string == "end:Taper");
        Press<ToggleButton>(options, b => b.Tag as string == "Bevel");
        // The fourth size chip sets the brush size; the stroke size is checked against it to 3
        // decimals.
        vm.SizeChips[3].IsChecked = true;
        vm.StabilizerLength = 12;

        Drag(window, canvas, (400, 300), (500, 320), (600, 340), (700, 360));

        var stroke = Assert.Single(Strokes(vm.ActiveLayer));
        Assert.Equal(StrokeCap.Taper, stroke.Style.End);
        Assert.Equal(StrokeJoin.Bevel, stroke.Style.Join);
        Assert.Equal(vm.SizeChips[3].Size, stroke.Size, 3);
        Assert.True(vm.UndoCommand.CanExecute(null));
        window.Hide();
    }

    [AvaloniaFact]
    public void Brush_APresetCardSetsTheBrushTheCanvasDrawsWith()
    {
        var (window, vm, canvas) = Start();
        vm.Tool = ToolKind.Brush;
        window.UpdateLayout();
        var options = window.GetLogicalDescendants().OfType<ToolOptionsPanel>().First();
        var preset = BrushPreset.All.Last();

        // The preset card carries the preset object itself as its Tag, so it is found by
        // reference.
        Press<Button>(options, b => ReferenceEquals(b.Tag, preset));

        Assert.Equal(preset.Size, vm.BrushSize, 3);
        Assert.Equal(preset.Size, canvas.BrushSize, 3);
        Assert.Equal(preset.Kind, canvas.BrushStyle.Brush);
        window.Hide();
    }

    // A pencil-kind stroke (its presets, the pencil's grain) paints on the sheet and in an export.
    [AvaloniaFact]
    public void Brush_APencilPresetsStroke_ShowsInTheExportedFrame()
    {
        var (window, vm, canvas) = Start();
        vm.Tool = ToolKind.Brush;
        window.UpdateLayout();
        var options = window.GetLogicalDescendants().OfType<ToolOptionsPanel>().First();
        // Picks the preset card whose Tag is the preset with this Key.
        Press<Button>(options, b => b.Tag is BrushPreset { Key: "pencil.soft" });

        Drag(window, canvas, (400, 300), (500, 300), (600, 300), (700, 300));

        Assert.Equal(BrushKind.Pencil, Assert.Single(Strokes(vm.ActiveLayer)).Style.Brush);
        using var frame = FrameExporter.Render(vm.Project, 0, vm.Project.Canvas.Width, vm.Project.Canvas.Height);
        // Range(420, 260) covers x 420–679 on row 300, inside the stroke's 400–700 span with its
        // ends left out. Some pixel there must have an alpha above 60.
        Assert.Contains(Enumerable.Range(420, 260), x => frame.GetPixel(x, 300).Alpha > 60);
        window.Hide();
    }

    // ------------------------------------------------------------------ Pencil

    [AvaloniaFact]
    public void Pencil_DragLaysOnePencilLine()
    {
        var (window, vm, canvas) = Start();
        vm.CommandFor("tool.pencil")!.Execute(null);

        Drag(window, canvas, (400, 300), (450, 330), (500, 360), (600, 380));

        var stroke = Assert.Single(Strokes(vm.ActiveLayer));
        Assert.False(stroke.IsEraser);
        var points = stroke.Snapshot().Points;
        Assert.InRange(points.Min(p => p.X), 390, 410);
        Assert.InRange(points.Max(p => p.X), 590, 610);
        window.Hide();
    }

    // ------------------------------------------------------------------ Pen

    [AvaloniaFact]
    public void Pen_ClicksThenEnter_LayOnePath_AndCurvatureRunsThroughTheClicks()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Pen);
        Click(window, canvas, 300, 300);
        Click(window, canvas, 500, 500);
        Click(window, canvas, 700, 300);
        Key(window, Avalonia.Input.Key.Enter);

        var bezier = Assert.Single(Strokes(layer));
        // One point per click: three clicks give three points.
        Assert.Equal(3, bezier.Count);

        canvas.PenCurvature = true;
        Click(window, canvas, 300, 700);
        Click(window, canvas, 500, 900);
        Click(window, canvas, 700, 700);
        Key(window, Avalonia.Input.Key.Enter);

        Assert.Equal(2, Strokes(layer).Count);
        var curve = Strokes(layer)[1].Snapshot().Points;
        // With curvature on, the curve passes within 3 units of the middle click (500,900), so it
        // runs through the clicks.
        Assert.Contains(curve, p => Math.Abs(p.X - 500) < 3 && Math.Abs(p.Y - 900) < 3);
        window.Close();
    }

    [AvaloniaFact]
    public void Pen_EscapeWithOnePointDrawsNothing()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Pen);
        Click(window, canvas, 300, 300);
        // A path with one point is dropped on Escape.
        Key(window, Avalonia.Input.Key.Escape);
        Assert.Empty(Strokes(layer));
        window.Close();
    }

    [AvaloniaFact]
    public void BlobBrush_TwoOverlappingStrokesBecomeOneFilledBlob()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Brush);
        canvas.BlobBrush = true;
        // The horizontal stroke (y 300, x 300–600) and the vertical one (x 450, y 200–500) cross
        // at (450,300), so at size 30 they overlap and merge.
        canvas.BrushSize = 30;

        Drag(window, canvas, (300, 300), (400, 300), (500, 300), (600, 300));
        Drag(window, canvas, (450, 200), (450, 300), (450, 400), (450, 500));

        var blob = Assert.Single(Strokes(layer));
        Assert.True(blob.Fill);
        Assert.True(blob.Closed);
        window.Close();
    }

    // ------------------------------------------------------------------ Shapes

    [AvaloniaTheory]
    [InlineData(ToolKind.Line, false)]
    [InlineData(ToolKind.Rectangle, true)]
    [InlineData(ToolKind.Ellipse, true)]
    [InlineData(ToolKind.Triangle, true)]
    [InlineData(ToolKind.Polygon, true)]
    [InlineData(ToolKind.Star, true)]
    public void Shape_DragDrawsTheShapeItsToolNames(ToolKind tool, bool closed)
    {
        var (window, canvas, _, layer) = Open(tool);
        // Used by the polygon and star tools. With 6 sides, the polygon has 6 distinct corners and
        // the star has 12.
        canvas.PolygonSides = 6;
        canvas.ShapeFilled = true;

        Drag(window, canvas, (500, 500), (600, 550), (700, 600));

        var shape = Assert.Single(Strokes(layer));
        Assert.Equal(closed, shape.Closed);
        var points = shape.Snapshot().Points;
        switch (tool)
        {
            // Points are rounded to whole units before Distinct, so a closing point that repeats
            // the first one, or tiny float differences, do not count as extra corners.
            case ToolKind.Rectangle: Assert.Equal(4, points.Select(p => (MathF.Round(p.X), MathF.Round(p.Y))).Distinct().Count()); break;
            case ToolKind.Triangle: Assert.Equal(3, points.Select(p => (MathF.Round(p.X), MathF.Round(p.Y))).Distinct().Count()); break;
            case ToolKind.Polygon: Assert.Equal(6, points.Select(p => (MathF.Round(p.X), MathF.Round(p.Y))).Distinct().Count()); break;
            case ToolKind.Star: Assert.Equal(12, points.Select(p => (MathF.Round(p.X), MathF.Round(p.Y))).Distinct().Count()); break;
            case ToolKind.Ellipse: Assert.True(points.Length >= 4 && points.All(p => p.Smooth)); break;
        }
        // Fill is only checked for closed shapes; the open line is not expected to be filled even
        // with ShapeFilled on.
        if (closed) Assert.True(shape.Fill);
        window.Close();
    }

    [AvaloniaFact]
    public void Shape_PolylineByClicksAndEnter_ArcByThreeClicks_AndAClickWithoutDragDrawsNothing()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Rectangle);
        // A rectangle needs a drag, so a plain click leaves nothing.
        Click(window, canvas, 500, 500);
        Assert.Empty(Strokes(layer));

        canvas.Tool = ToolKind.Polyline;
        Click(window, canvas, 300, 300);
        Click(window, canvas, 400, 500);
        Click(window, canvas, 600, 350);
        Key(window, Avalonia.Input.Key.Enter);
        var polyline = Assert.Single(Strokes(layer));
        Assert.Equal(3, polyline.Count);

        // The arc runs from the first click to the second, through the third.
        canvas.Tool = ToolKind.Arc;
        Click(window, canvas, 1000, 500);
        Click(window, canvas, 1400, 500);
        Click(window, canvas, 1200, 300);
        Assert.Equal(2, Strokes(layer).Count);
        var arc = Strokes(layer)[1].Snapshot().Points;
        Assert.InRange(Vector2.Distance(new Vector2(arc[0].X, arc[0].Y), new Vector2(1000, 500)), 0, 2);
        Assert.InRange(Vector2.Distance(new Vector2(arc[^1].X, arc[^1].Y), new Vector2(1400, 500)), 0, 2);
        // The circle through (1000,500), (1400,500) and (1200,300) has its centre at (1200,500)
        // and radius 200, since each click is 200 from that centre. Every arc point must lie
        // within 5 of that radius.
        Assert.All(arc, p => Assert.InRange(Vector2.Distance(new Vector2(p.X, p.Y), new Vector2(1200, 500)), 195, 205));
        window.Close();
    }

    // Before any stroke or fill pick, a shape takes the chosen colour for both.
    [AvaloniaFact]
    public void Shape_InTheMainWindow_TakesTheChosenColourForLineAndFill()
    {
        var (window, vm, canvas) = Start();
        vm.SelectedSwatch = MainViewModel.BasicSwatches.First(s => s.Color == Colors.Magenta);
        vm.Tool = ToolKind.Rectangle;
        vm.ShapeFilled = true;

        Drag(window, canvas, (500, 500), (600, 550), (700, 600));

        var shape = Assert.Single(Strokes(vm.ActiveLayer));
        // Both the line and the fill take the packed Magenta value.
        Assert.Equal((0xFFFF00FFu, 0xFFFF00FFu), (shape.Color, shape.FillColor));
        window.Hide();
    }

    [AvaloniaFact]
    public void Shape_StrokeOff_LeavesOnlyTheFill_AndFillOffBringsTheStrokeBack()
    {
        var vm = new MainViewModel();
        vm.ShapeFilled = true;
        vm.ShapeStroke = false;
        // Turning the stroke off while fill is on leaves the fill alone.
        Assert.True(vm.ShapeFilled);
        vm.ShapeFilled = false;
        Assert.True(vm.ShapeStroke);   // a shape keeps one of the two

        var (window, canvas, _, layer) = Open(ToolKind.Ellipse);
        canvas.ShapeFilled = true;
        canvas.ShapeStroke = false;
        Drag(window, canvas, (500, 500), (700, 600));
        var shape = Assert.Single(Strokes(layer));
        Assert.True(shape.Fill);
        // The canvas draws the shape as a fill with no outline.
        Assert.False(shape.Outline);
        window.Close();
        vm.Dispose();
    }

    // ------------------------------------------------------------------ Eraser on a bitmap layer

    [AvaloniaFact]
    public void Eraser_OnABitmapLayer_ClearsThePixelsItPasses()
    {
        var (window, vm, canvas) = Start();
        // The new bitmap layer becomes the active layer, as the IsRaster check shows.
        vm.AddBitmapLayerCommand.Execute(null);
        var layer = vm.ActiveLayer;
        Assert.True(layer.IsRaster);
        var fill = layer.BeginRasterEdit(0);
        fill.Fill(10, 10, Red, 0.1f);
        // The fill is applied through an edit that must commit.
        Assert.True(fill.Commit());

        vm.Tool = ToolKind.Eraser;
        vm.BrushSize = 20;
        Drag(window, canvas, (500, 200), (500, 300), (500, 400), (500, 500));

        var pixels = layer.PeekRaster(0)!;
        // Shifting by 24 keeps only the alpha byte. It is zero on the eraser's path at x 500,
        // while a pixel far off at x 900 still holds the fill colour.
        Assert.Equal(0u, pixels.PixelAt(500, 350) >> 24);
        Assert.Equal(Red, pixels.PixelAt(900, 350));
        window.Hide();
    }

    // ------------------------------------------------------------------ Bucket

    [AvaloniaFact]
    public void Bucket_OutsideAnyShape_SaysItWouldLeak_AndInsideFillsAndSaysSo()
    {
        var (window, vm, canvas) = Start();
        vm.ActiveLayer.Cel(0).Add(Square(300, 300, 700, 700));
        vm.Tool = ToolKind.Bucket;

        // (1200,800) lies outside the square spanning 300–700, so the fill has no closed boundary
        // around it.
        Click(window, canvas, 1200, 800);
        Assert.False(vm.Fill.ResultOk);
        Assert.Equal(Loc.T("fill.result.leak"), vm.Fill.ResultText);
        // A leaking fill adds no stroke: only the square is left.
        Assert.Single(Strokes(vm.ActiveLayer));

        Click(window, canvas, 500, 500);
        Assert.True(vm.Fill.ResultOk);
        Assert.Equal(Loc.T("fill.result.filled"), vm.StatusNote);
        Assert.Contains(Strokes(vm.ActiveLayer), s => s.Fill);
        window.Hide();
    }

    // Each fill-preset chip shows its picture and tip, and the highlight follows the chip clicked.
    [AvaloniaFact]
    public void Bucket_ThePresetChipsShowTheirPictureAndTip_AndTheClickedOneLights()
    {
        var (window, vm, _) = Start();
        vm.Tool = ToolKind.Bucket;
        window.UpdateLayout();
        var chips = window.GetVisualDescendants().OfType<RadioButton>().Where(r => r.GroupName == "fillpreset").ToList();
        Assert.Equal(vm.Fill.Presets.Count, chips.Count);
        // Each chip's first Path must have geometry and a stroke thickness above zero, so its
        // picture is drawn.
        Assert.All(chips.Select(c => c.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Path>().First()),
            p => Assert.True(p.Data is not null && p.StrokeThickness > 0));
        // The chips' tooltips match the presets' tips in order.
        Assert.Equal(vm.Fill.Presets.Select(p => p.Tip), chips.Select(c => ToolTip.GetTip(c) as string));

        foreach (var i in new[] { 1, 3, 4 })
        {
            // Each chip is clicked at its centre with real pointer input, translated into window
            // coordinates.
            var at = chips[i].TranslatePoint(new Point(chips[i].Bounds.Width / 2, chips[i].Bounds.Height / 2), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }
        // After clicks on chips 1, 3 and 4, only the last one clicked, index 4, is checked.
        Assert.Equal([4], chips.Select((c, i) => (c, i)).Where(x => x.c.IsChecked == true).Select(x => x.i));
        Assert.Equal(4, vm.Fill.Presets.Single(p => p.IsSelected).Index);
        window.Hide();
    }

    [AvaloniaFact]
    public void Bucket_OnABitmapLayer_FloodsTheOpenArea()
    {
        var (window, vm, canvas) = Start();
        vm.AddBitmapLayerCommand.Execute(null);
        vm.Tool = ToolKind.Bucket;

        Click(window, canvas, 500, 500);

        Assert.True(vm.Fill.ResultOk);
        var pixels = vm.ActiveLayer.PeekRaster(0)!;
        // (100,100) is far from the click at (500,500), so a non-zero alpha there shows the flood
        // spread across the open area.
        Assert.NotEqual(0u, pixels.PixelAt(100, 100) >> 24);
        window.Hide();
    }

    // ------------------------------------------------------------------ Colour picker

    [AvaloniaFact]
    public void Picker_TakesTheColourOnce_ThenGivesBackTheTool_AndOffTheSheetTakesNone()
    {
        var (window, vm, canvas) = Start();
        vm.ActiveLayer.Cel(0).Add(Square(300, 300, 700, 700, Red, fill: true));
        vm.Tool = ToolKind.Brush;

        vm.Colors.StartPickerCommand.Execute(null);
        // The picker command switches the canvas to the picker tool.
        Assert.Equal(ToolKind.Picker, canvas.Tool);
        Click(window, canvas, 500, 500);
        Assert.Equal(Red, vm.SelectedSwatch.Color.ToUInt32());
        // After one pick the tool goes back to the one in use before, the brush.
        Assert.Equal(ToolKind.Brush, vm.Tool);


        // Off the sheet there is no colour to take: the brush colour stays.
        vm.Tool = ToolKind.Picker;
        // Negative sheet coordinates lie off the sheet.
        Click(window, canvas, -200, -200);
        Assert.Equal(Red, vm.SelectedSwatch.Color.ToUInt32());
        // With nothing picked, the picker stays on.
        Assert.Equal(ToolKind.Picker, vm.Tool);
        window.Hide();
    }

    [AvaloniaFact]
    public void Picker_AltClickWithTheBrushTakesTheColour_AndLaysNoStroke()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Brush);
        layer.Cel(0).Add(Square(300, 300, 700, 700, 0xFF00FF00, fill: true));
        uint? picked = null;
        canvas.ColorPicked += c => picked = c;

        Click(window, canvas, 500, 500, RawInputModifiers.Alt);

        Assert.Equal(0xFF00FF00, picked);
        // Alt turns the brush click into a pick; only the fixture square is in the cel.
        Assert.Single(Strokes(layer));
        window.Close();
    }

    // ------------------------------------------------------------------ Select, transform, clipboard, pathfinder

    [AvaloniaFact]
    public void Select_OptionsButtons_CopyPasteDuplicateFlipOrderDelete()
    {
        var (window, vm, canvas) = Start();
        var cel = vm.ActiveLayer.Cel(0);
        var a = Line(300, 300, 500, 300);
        var b = Line(300, 500, 500, 600);
        cel.Add(a);
        cel.Add(b);
        vm.Tool = ToolKind.Select;

        // (400,300) lies on line a, which spans x 300–500 at y 300.
        Click(window, canvas, 400, 300);
        Assert.Equal(new[] { a }, canvas.SelectedStrokes);

        canvas.CopySelection();
        canvas.PasteSelection();
        // The paste adds one copy, and the duplicate adds another.
        Assert.Equal(3, cel.Strokes.Count);
        canvas.DuplicateSelection();
        Assert.Equal(4, cel.Strokes.Count);

        canvas.FlipSelection(horizontal: false);
        var flipped = canvas.SelectedStrokes.Single();
        Assert.NotSame(cel.Strokes[3], cel.Strokes[0]);
        // Sending to the back puts the flipped selection first in the cel's order.
        canvas.ReorderSelection(toFront: false);
        Assert.Same(flipped, cel.Strokes[0]);
        canvas.DeleteSelection();
        Assert.Equal(3, cel.Strokes.Count);
        Assert.False(canvas.HasSelection);

        // Ctrl+A, Ctrl+C, Delete from the keyboard reach the canvas first.
        canvas.Focus();
        Key(window, Avalonia.Input.Key.A, RawInputModifiers.Control);
        // Ctrl+A selects all three strokes left after the delete.
        Assert.Equal(3, canvas.SelectedStrokes.Count);
        Key(window, Avalonia.Input.Key.Delete);
        Assert.Empty(cel.Strokes);
        window.Hide();
    }

    [AvaloniaFact]
    public void Pathfinder_UnitesTwoOverlappingShapes_AndNeedsTwo()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Select);
        var cel = layer.Cel(0);
        // The squares overlap on x and y 450–600.
        cel.Add(Square(300, 300, 600, 600, fill: true));
        cel.Add(Square(450, 450, 750, 750, fill: true));

        canvas.SelectAll();
        canvas.ApplyPathfinder(PathOperation.Unite);

        var united = Assert.Single(cel.Strokes);
        Assert.True(united.Fill);

        canvas.SelectAll();
        canvas.ApplyPathfinder(PathOperation.Subtract);   // one shape: nothing to combine
        // A single stroke left unchanged, the same object as before.
        Assert.Same(united, Assert.Single(cel.Strokes));
        window.Close();
    }

    // ------------------------------------------------------------------ Move tool, motion keys

    [AvaloniaFact]
    public void Move_DragsKeyTheLayerAtEachFrame_AndTheFramesBetweenFollowThePath()
    {
        var (window, vm, canvas) = Start();
        var layer = vm.ActiveLayer;
        layer.Cel(0).Add(Line(300, 300, 500, 300));
        vm.Tool = ToolKind.Move;

        // At frame 0 the layer is dragged 100 to the right.
        Drag(window, canvas, (400, 300), (450, 300), (500, 300));
        vm.CurrentFrame = 10;
        // At frame 10 the layer is dragged another 100 right and 200 down. Each drag keys its own
        // frame, giving two keys.
        Drag(window, canvas, (500, 300), (550, 400), (600, 500));

        Assert.True(layer.HasMotion);
        Assert.Equal(2, layer.Keys.Count);
        var (x0, _) = layer.OffsetAt(0);
        var (x10, y10) = layer.OffsetAt(10);
        var (x5, y5) = layer.OffsetAt(5);
        Assert.InRange(x0, 95, 105);
        Assert.InRange(y10, 195, 205);
        Assert.InRange(x5, x0, x10);
        // At frame 5 the y offset lies strictly between the two keys, so the frames in between are
        // interpolated rather than held.
        Assert.InRange(y5, 1, y10 - 1);
        window.Hide();
    }

    // ------------------------------------------------------------------ Anchor points

    [AvaloniaFact]
    public void Anchor_ClickTheLineThenDragOneOfItsPoints()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Anchor);
        var stroke = new Stroke(Ink, 4, false);
        stroke.Add(new StrokePoint(300, 300));
        stroke.Add(new StrokePoint(500, 300));
        stroke.Add(new StrokePoint(700, 300));
        stroke.Seal();
        layer.Cel(0).Add(stroke);

        Click(window, canvas, 400, 300);                       // the line's points come up, its first segment taken
        // The drag starts on the last point (700,300) and ends at (700,400).
        Drag(window, canvas, (700, 300), (700, 350), (700, 400));

        var moved = Assert.Single(Strokes(layer)).Snapshot().Points;
        Assert.Equal(3, moved.Length);
        Assert.InRange(moved[2].Y, 395, 405);
        // The middle point stays at y 300; only the dragged point moves.
        Assert.Equal(300, moved[1].Y, 1);
        window.Close();
    }

    // A click on a line's second segment takes that segment's two points, and Delete removes those.
    [AvaloniaFact]
    public void Anchor_AClickOnTheSecondSegmentTakesItsTwoPoints()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Anchor);
        var stroke = new Stroke(Ink, 4, false);
        foreach (var x in new[] { 300, 500, 700, 900 }) stroke.Add(new StrokePoint(x, 300));
        stroke.Seal();
        layer.Cel(0).Add(stroke);

        // x 600 lies on the segment from 500 to 700.
        Click(window, canvas, 600, 300);
        canvas.AnchorDelete();

        // The two points of that segment, 500 and 700, are removed, leaving the ends at 300 and
        // 900.
        Assert.Equal([300f, 900f], Assert.Single(Strokes(layer)).Snapshot().Points.Select(p => p.X));
        window.Close();
    }

    // ------------------------------------------------------------------ Knife

    [AvaloniaFact]
    public void Knife_StraightCutSplitsTheLine_AndTrimTakesTheSpanItScrubs()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Knife);
        layer.Cel(0).Add(Line(300, 300, 700, 300));
        canvas.KnifeMode = KnifeMode.Line;

        // A straight cut across the line at x 500 leaves two strokes.
        Drag(window, canvas, (500, 200), (500, 300), (500, 400));
        Assert.Equal(2, Strokes(layer).Count);

        // Trim: a cross, scrubbed on its right arm, loses that arm.
        var (window2, canvas2, _, layer2) = Open(ToolKind.Knife);
        layer2.Cel(0).Add(Line(300, 500, 700, 500));
        // The two lines cross at (500,500). The scrub at x 600 crosses only the right arm, which
        // runs from x 500 to 700.
        layer2.Cel(0).Add(Line(500, 300, 500, 700));
        canvas2.KnifeMode = KnifeMode.Trim;
        Drag(window2, canvas2, (600, 490), (600, 500), (600, 510));
        // No point is left past x 510, so the right arm is gone up to the crossing.
        Assert.DoesNotContain(Strokes(layer2).SelectMany(s => s.Snapshot().Points), p => p.X > 510);
        window.Close();
        window2.Close();
    }

    // ------------------------------------------------------------------ Width tool

    [AvaloniaFact]
    public void Width_DragOutFromALineWidensIt_AndOffALineSaysSo()
    {
        var (window, vm, canvas) = Start();
        var line = Line(300, 300, 700, 300);
        vm.ActiveLayer.Cel(0).Add(line);
        vm.IsArtLine = true;   // the tool takes the lines of the art being drawn
        vm.Tool = ToolKind.Width;

        Drag(window, canvas, (500, 300), (500, 310), (500, 330));
        var widened = Assert.Single(Strokes(vm.ActiveLayer));
        // The width edit puts a new stroke in place of the old one, so the undo below can bring
        // back the original object.
        Assert.NotSame(line, widened);
        // Dragged 30 px off the middle: the line is about 60 px wide there; one undo takes it back.
        Assert.InRange(WidthEdit.Probe(widened.Snapshot(), new Vector2(500, 300)).Width, 40, 70);
        vm.UndoCommand.Execute(null);
        Assert.Same(line, Assert.Single(Strokes(vm.ActiveLayer)));

        // (500,800) is far from the line at y 300, so there is no line to widen.
        Click(window, canvas, 500, 800);
        Assert.Equal(Loc.T("width.no.line"), vm.StatusNote);
        window.Hide();
    }

    // ------------------------------------------------------------------ Pivot and focus blur

    [AvaloniaFact]
    public void Pivot_AClickPutsTheLayersPivotThere()
    {
        var (window, canvas, project, layer) = Open(ToolKind.Pivot);
        layer.Cel(0).Add(Line(300, 300, 700, 300));

        // The pivot goes where the drag is released, at (620,420).
        Drag(window, canvas, (600, 400), (610, 410), (620, 420));

        var pivot = project.PivotOnSheet(layer, 0);
        Assert.NotNull(pivot);
        Assert.InRange(pivot!.Value.X, 615, 625);
        Assert.InRange(pivot.Value.Y, 415, 425);
        window.Close();
    }

    [AvaloniaFact]
    public void Focus_ADragPutsABlurOnTheLayer_AsOneUndoStep()
    {
        var (window, vm, canvas) = Start();
        vm.ActiveLayer.Cel(0).Add(Line(300, 300, 700, 300));
        vm.FocusSoft = true;
        vm.Tool = ToolKind.Focus;

        Drag(window, canvas, (500, 500), (550, 500), (700, 500));

        Assert.False(vm.Project.FocusEffectOf(vm.ActiveLayer).IsNone);
        // One undo removes the whole effect, so the drag was recorded as one history step.
        vm.UndoCommand.Execute(null);
        Assert.True(vm.Project.FocusEffectOf(vm.ActiveLayer).IsNone);
        window.Hide();
    }

    // ------------------------------------------------------------------ Paint on a bitmap layer

    [AvaloniaFact]
    public void Bitmap_TheBrushPaintsPixels_AndAVectorToolThereSaysSo()
    {
        var (window, vm, canvas) = Start();
        vm.CommandFor("layer.new.bitmap")!.Execute(null);
        vm.Tool = ToolKind.Brush;
        vm.BrushSize = 12;

        Drag(window, canvas, (300, 300), (400, 300), (500, 300));
        var pixels = vm.ActiveLayer.PeekRaster(0)!;
        Assert.NotEqual(0u, pixels.PixelAt(400, 300) >> 24);
        // (400,600) lies far below the stroke at y 300 and stays transparent.
        Assert.Equal(0u, pixels.PixelAt(400, 600) >> 24);
        // Painting on a bitmap layer adds pixels, not strokes.
        Assert.Empty(Strokes(vm.ActiveLayer));

        vm.Tool = ToolKind.Knife;
        // The note is cleared first, so a note after the click can only come from the knife.
        vm.ShowNote("");
        Click(window, canvas, 400, 400);
        Assert.False(string.IsNullOrEmpty(vm.StatusNote));
        window.Hide();
    }

    // ------------------------------------------------------------------ Shading while drawing

    [AvaloniaFact]
    public void Shading_AToneStrokeOverAColourAreaTakesItsShade_AndTheToneButtonsSetTheMode()
    {
        var vm = new MainViewModel();
        vm.ShadeToneCommand.Execute("light");
        Assert.Equal(ShadeMode.Light, vm.ShadeMode);
        vm.ShadeToneCommand.Execute("deep");
        // The "deep" tone maps to Shadow mode.
        Assert.Equal(ShadeMode.Shadow, vm.ShadeMode);
        var deep = vm.SelectedSwatch.Color;
        vm.ShadeToneCommand.Execute("soft");
        // Switching tone also changes the selected swatch colour.
        Assert.NotEqual(deep, vm.SelectedSwatch.Color);

        var (window, canvas, _, layer) = Open(ToolKind.Brush);
        var area = Square(300, 300, 700, 700, Red, fill: true);
        // A copy of the square, tagged as colour art, lies under the tone stroke's path.
        layer.Cel(0).Add(area.Derive(art: ArtLayer.Color));
        canvas.DrawArt = ArtLayer.Tone;
        canvas.ShadeMode = ShadeMode.Shadow;

        Drag(window, canvas, (400, 500), (500, 510), (600, 520));

        // Exactly one stroke is tone art, and it takes the Shadow mode set on the canvas.
        var tone = Strokes(layer).Single(s => s.Art == ArtLayer.Tone);
        Assert.Equal(ShadeMode.Shadow, tone.Shade.Mode);
        window.Close();
        vm.Dispose();
    }

    // ------------------------------------------------------------------ Art categories

    [AvaloniaFact]
    public void Art_CycleSplitHideAndDim()
    {
        var (window, vm, canvas) = Start();
        vm.IsArtLine = true;

        canvas.Focus();
        Key(window, Avalonia.Input.Key.L, RawInputModifiers.Shift);   // Shift+L cycles
        // Starting from line art, one Shift+L moves to the colour art, and the canvas follows.
        Assert.Equal(ArtLayer.Color, vm.DrawArt);
        Assert.Equal(ArtLayer.Color, canvas.DrawArt);
        vm.CycleArtCommand.Execute(null);
        Assert.Equal(ArtLayer.Tone, vm.DrawArt);
        Assert.Equal(Loc.F("art.note", Loc.T("art.tone")), vm.StatusNote);
        // Drawing art goes back to line before the split.
        vm.IsArtLine = true;

        // A filled line shape splits into its line and its colour.
        vm.ActiveLayer.Cel(0).Add(Square(300, 300, 700, 700, Red, fill: true));
        vm.SplitArtCommand.Execute(null);
        var parts = Strokes(vm.ActiveLayer);
        Assert.Equal(2, parts.Count);
        Assert.Contains(parts, s => s.Art == ArtLayer.Color && s.Fill && !s.Outline);
        Assert.Contains(parts, s => s.Art == ArtLayer.Line && !s.Fill);
        // A second split finds nothing left to split.
        vm.SplitArtCommand.Execute(null);
        Assert.Equal(Loc.T("art.split.none"), vm.StatusNote);

        vm.ShowsColor = false;
        // HiddenArts is a bit mask with one bit per art, at the index (int)ArtLayer.Color.
        Assert.NotEqual(0, canvas.HiddenArts & (1 << (int)ArtLayer.Color));
        vm.ShowsColor = true;
        // Showing colour again leaves the mask at zero, since no other art was hidden.
        Assert.Equal(0, canvas.HiddenArts);
        vm.DimOtherArts = true;
        Assert.True(canvas.DimOtherArts);
        window.Hide();
    }

    // The art strip beside the canvas carries the dim toggle to the canvas.
    [AvaloniaFact]
    public void Art_TheStripBesideTheCanvasDimsTheOtherArts()
    {
        var (window, vm, canvas) = Start();
        var strip = window.GetVisualDescendants().OfType<ArtStrip>().Single();
        // The dim toggle is found by its localized tooltip.
        var dim = strip.GetVisualDescendants().OfType<ToggleButton>().Single(b => ToolTip.GetTip(b) as string == Loc.T("tip.art.dim"));

        var at = dim.TranslatePoint(new Point(dim.Bounds.Width / 2, dim.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);

        Assert.True(vm.DimOtherArts);
        Assert.True(canvas.DimOtherArts);
        window.Hide();
    }

    // ------------------------------------------------------------------ Retouch a held drawing

    [AvaloniaFact]
    public void Retouch_OneFrameOfAHeldBlock_ThenCarryItToTheBlock()
    {
        var (window, vm, canvas) = Start();
        var layer = vm.ActiveLayer;
        var drawing = Line(300, 300, 700, 300);
        for (var f = 0; f < 4; f++)
            layer.Cel(f).Add(drawing);
        layer.Cel(4).Add(Line(300, 600, 700, 600));
        vm.CurrentFrame = 1;
        vm.Tool = ToolKind.Brush;

        Drag(window, canvas, (400, 500), (500, 500), (600, 500));
        Assert.Equal(2, Strokes(layer, 1).Count);
        // Drawing at frame 1 changes only that frame; frame 2 still has one stroke.
        Assert.Single(Strokes(layer, 2));

        vm.CommandFor("drawing.block")!.Execute(null);
        foreach (var f in new[] { 0, 2, 3 })
            Assert.Equal(2, Strokes(layer, f).Count);
        Assert.Single(Strokes(layer, 4));
        // The retouch is carried to frames 0, 2 and 3 (three frames, the count in the note). Frame
        // 4 is outside the block and stays unchanged.
        Assert.Equal(Loc.F("retouch.block.done", 3), vm.StatusNote);

        // Nothing left to carry: the program says so.
        vm.CommandFor("drawing.block")!.Execute(null);
        Assert.Equal(Loc.T("retouch.block.none"), vm.StatusNote);
        window.Hide();
    }

    // ------------------------------------------------------------------ Canvas view

    [AvaloniaFact]
    public void View_ZoomFitRotateFlipBackdropSafeZoneAndSnap()
    {
        var (window, vm, canvas) = Start();
        var fitted = canvas.Zoom;
        Assert.Equal(fitted, vm.Zoom, 6);

        // The wheel zooms about the pointer: the sheet point under it stays put.
        var under = At(window, canvas, 500, 500);
        // A positive wheel delta zooms in about the pointer.
        window.MouseWheel(under, new Avalonia.Vector(0, 1));
        Assert.True(canvas.Zoom > fitted);
        Assert.Equal(canvas.Zoom, vm.Zoom, 6);
        var again = At(window, canvas, 500, 500);
        // The sheet point (500,500) stays within 1 unit of where it was before the zoom.
        Assert.InRange(again.X - under.X, -1, 1);
        Assert.InRange(again.Y - under.Y, -1, 1);

        vm.CommandFor("view.fit")!.Execute(null);
        Assert.Equal(fitted, canvas.Zoom, 6);
        vm.CommandFor("view.zoom.in")!.Execute(null);
        // One zoom-in step multiplies the zoom by 1.25.
        Assert.Equal(fitted * 1.25, canvas.Zoom, 6);

        vm.CommandFor("view.rotate.right")!.Execute(null);
        Assert.NotEqual(0, vm.CanvasRotation);
        vm.CommandFor("view.rotate.reset")!.Execute(null);
        Assert.Equal(0, vm.CanvasRotation);
        vm.CommandFor("view.flip")!.Execute(null);
        Assert.True(vm.CanvasMirrored);

        var layers = vm.Project.Layers.Count;
        var active = vm.ActiveLayer;
        vm.AddWhiteBackgroundCommand.Execute(null);
        Assert.Equal(layers + 1, vm.Project.Layers.Count);
        // The white background adds a layer but leaves the active layer as it was.
        Assert.Same(active, vm.ActiveLayer);

        vm.Project.Canvas.SetShowSafeZone(true);
        vm.Project.Canvas.SetShowThirds(true);
        Assert.True(vm.Project.Canvas.ShowSafeZone && vm.Project.Canvas.ShowThirds);

        vm.SnapGuides = true;
        // The view model's snap setting is passed to the project canvas.
        Assert.True(vm.Project.Canvas.SnapToGuides);

        // Through the camera needs a camera: without one it stays off.
        vm.ToggleThroughCameraCommand.Execute(null);
        Assert.False(vm.ThroughCamera);
        window.Hide();
    }
}
