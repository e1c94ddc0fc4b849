/*
 * Drives a DrawingCanvasControl with simulated mouse input in a headless window and checks what
 * each tool leaves in the active layer's cel at frame 0. Every test starts from Open, which shows
 * a fresh project, fits the sheet to the view and clears the undo history, so a history check sees
 * only the gesture under test. Pointer positions are given in sheet coordinates and mapped through
 * SheetPoint, so they stay right whatever zoom the fit picks. Line builds ready-made strokes that
 * are placed straight into a cel as fixtures for the eraser, bucket and select tests.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.Controls;
using AppAnimation2d.Core;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.Tests;

// Job: the drawing canvas takes the pointer and hands it to the tool (OnPointerPressed/Moved/Released).
public class CanvasTests
{
    /// <summary>
    /// The value the brush stroke's colour is compared with; Open sets the brush colour to
    /// Colors.Black.
    /// </summary>
    private const uint Ink = 0xFF000000;

    /// <summary>A canvas in an 800×600 window over a new project, its first layer active, fitted to the view.</summary>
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
        // History is cleared after setup, so a later CanUndo check can only be true because of the
        // gesture the test makes.
        project.History.Clear();
        return (window, canvas, project, layer);
    }

    /// <summary>Where a sheet point sits in the window (the canvas fills it from its origin).</summary>
    private static Point At(DrawingCanvasControl canvas, float x, float y) => canvas.SheetPoint(x, y);

    /// <summary>A left-button drag through the sheet points, pressed at the first, let go at the last.</summary>
    private static void Drag(Window window, DrawingCanvasControl canvas, params (float X, float Y)[] sheet)
    {
        // The pointer moves to the first point before the press, so the press lands where the
        // canvas already sees the pointer. The sheet array must hold at least one point, or
        // sheet[0] throws.
        window.MouseMove(At(canvas, sheet[0].X, sheet[0].Y));
        window.MouseDown(At(canvas, sheet[0].X, sheet[0].Y), MouseButton.Left);
        // The first point is skipped because the press happens there. Each move carries
        // LeftMouseButton so the canvas reads it as a drag with the button held.
        foreach (var (x, y) in sheet.Skip(1))
            window.MouseMove(At(canvas, x, y), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(canvas, sheet[^1].X, sheet[^1].Y), MouseButton.Left);
    }

    /// <summary>
    /// Move, press and release all happen at one point with no move in between, so tools that need
    /// a drag get none.
    /// </summary>
    private static void Click(Window window, DrawingCanvasControl canvas, float x, float y)
    {
        window.MouseMove(At(canvas, x, y));
        window.MouseDown(At(canvas, x, y), MouseButton.Left);
        window.MouseUp(At(canvas, x, y), MouseButton.Left);
    }

    /// <summary>
    /// Builds a straight stroke of 11 points: the start, then ten equal steps to the end. For
    /// example, Line(300, 300, 700, 300) gives x = 300, 340, …, 700 at y 300. Points in more are
    /// appended after the end, which is how a closed square is built.
    /// </summary>
    private static Stroke Line(float x0, float y0, float x1, float y1, bool closed = false, params (float X, float Y)[] more)
    {
        var stroke = new Stroke(Ink, 4, false, closed: closed);
        stroke.Add(new StrokePoint(x0, y0));
        for (var i = 1; i <= 10; i++)
            stroke.Add(new StrokePoint(x0 + (x1 - x0) * i / 10, y0 + (y1 - y0) * i / 10));
        foreach (var (x, y) in more) stroke.Add(new StrokePoint(x, y));
        // The stroke is sealed before it is returned and added to a cel.
        stroke.Seal();
        return stroke;
    }

    [AvaloniaFact]
    public void Brush_DragLaysOneStrokeInTheLayersDrawing()
    {
        var (window, canvas, project, layer) = Open(ToolKind.Brush);

        // The drag runs from sheet x 400 to x 700, which gives the bounds checked below.
        Drag(window, canvas, (400, 300), (500, 320), (600, 340), (700, 360));

        var strokes = layer.PeekCel(0)?.Strokes;
        Assert.NotNull(strokes);
        var stroke = Assert.Single(strokes!);
        Assert.False(stroke.IsEraser);
        // OR-ing in 0xFF000000 forces the top byte to full, so only the colour channels are
        // compared, whatever alpha byte the stroke keeps.
        Assert.Equal(Ink, stroke.Color | 0xFF000000);
        var points = stroke.Snapshot().Points;
        // A 10-unit margin around the pressed x (400) and the released x (700) allows for the
        // brush's own point placement.
        Assert.InRange(points.Min(p => p.X), 390, 410);
        Assert.InRange(points.Max(p => p.X), 690, 710);
        Assert.True(project.History.CanUndo);
        window.Close();
    }

    [AvaloniaFact]
    public void Brush_PressWithoutLayerDrawsNothing()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Brush);
        // The layer stays in the project, but the canvas has no active layer to draw into.
        canvas.ActiveLayer = null;

        Drag(window, canvas, (400, 300), (600, 300));

        // PeekCel can return null; the empty fallback lets the check pass whether no cel exists or
        // the cel is empty.
        Assert.Empty(layer.PeekCel(0)?.Strokes ?? (IReadOnlyList<Stroke>)Array.Empty<Stroke>());
        window.Close();
    }

    [AvaloniaFact]
    public void Eraser_WholeStrokes_TakesTheStrokeItCrosses()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Eraser);
        var cel = layer.Cel(0);
        // The crossed line lies on y 300 from x 300 to 700. The kept line lies on y 600, below the
        // drag, which only runs from y 200 to y 400 at x 500.
        var crossed = Line(300, 300, 700, 300);
        var kept = Line(300, 600, 700, 600);
        cel.Add(crossed);
        cel.Add(kept);
        canvas.EraseWholeStrokes = true;

        Drag(window, canvas, (500, 200), (500, 300), (500, 400));

        // Exactly the kept stroke is left in the cel; the crossed one is removed whole, not cut.
        Assert.Equal(new[] { kept }, cel.Strokes);
        window.Close();
    }

    [AvaloniaFact]
    public void Eraser_Freehand_CutsTheLineItCrosses()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Eraser);
        var cel = layer.Cel(0);
        cel.Add(Line(300, 300, 700, 300));

        Drag(window, canvas, (500, 200), (500, 250), (500, 300), (500, 350), (500, 400));

        // The line is cut in two where the eraser passed: nothing of it is left near x = 500.
        Assert.DoesNotContain(cel.Strokes.Where(s => !s.IsEraser).SelectMany(s => s.Snapshot().Points),
            p => Math.Abs(p.X - 500) < 2 && Math.Abs(p.Y - 300) < 2);
        // The cel still holds strokes: the freehand eraser cuts the line instead of removing it
        // whole.
        Assert.NotEmpty(cel.Strokes);
        window.Close();
    }

    [AvaloniaFact]
    public void Bucket_ClickInsideAClosedShapeFillsIt()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Bucket);
        var cel = layer.Cel(0);
        // The square starts with an 11-point top edge from (300,300) to (700,300), then adds the
        // corners (700,700), (300,700) and back to (300,300). The click at (500,500) falls inside
        // it.
        cel.Add(Line(300, 300, 700, 300, closed: true, (700, 700), (300, 700), (300, 300)));
        var before = cel.Strokes.ToArray();
        BucketResult? result = null;
        // The result comes from the BucketCompleted event, raised with the outcome of the click.
        canvas.BucketCompleted += r => result = r;

        Click(window, canvas, 500, 500);

        Assert.Equal(BucketResult.Filled, result);
        // Passes if the fill added a stroke or marked a stroke as filled.
        Assert.True(cel.Strokes.Count > before.Length || cel.Strokes.Any(s => s.Fill));
        window.Close();
    }

    [AvaloniaFact]
    public void Select_MarqueePicksTheStrokesInsideIt_AndAClickPicksOne()
    {
        var (window, canvas, _, layer) = Open(ToolKind.Select);
        var cel = layer.Cel(0);
        // The inside line spans x 300–500 at y 300. The outside line spans x 900–1100 at y 800,
        // beyond the marquee's corner at (550,350).
        var inside = Line(300, 300, 500, 300);
        var outside = Line(900, 800, 1100, 800);
        cel.Add(inside);
        cel.Add(outside);

        // A drag from empty sheet draws the marquee around the first line only.
        Drag(window, canvas, (250, 250), (400, 320), (550, 350));

        Assert.True(canvas.HasSelection);
        Assert.Equal(new[] { inside }, canvas.SelectedStrokes);
        // The selection also records which layer it was taken from.
        Assert.Same(layer, canvas.SelectionLayer);

        // A click on the other line picks it instead.
        Click(window, canvas, 1000, 800);
        Assert.Equal(new[] { outside }, canvas.SelectedStrokes);

        // A click on empty sheet lets the selection go.
        Click(window, canvas, 1500, 200);
        Assert.False(canvas.HasSelection);
        window.Close();
    }
}
