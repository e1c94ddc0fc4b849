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

// Jobs 12-30 (issue 17): the drawing tools and the canvas view, driven as the program joins them:
// the main window over a MainViewModel (its canvas bound to the model), the tools and tool-options panels
// over the model, or the canvas control alone where only the tool's own gesture is at stake.
public class DrawingJobTests
{
    private const uint Ink = 0xFF000000;
    private const uint Red = 0xFFFF0000;

    static DrawingJobTests()
    {
        // The main window reads and writes its settings; keep them out of the real HOME.
        var home = Path.Combine(Path.GetTempPath(), "drawing-job-tests");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("APPANIMATION2D_SETTINGS", Path.Combine(home, "settings.json"));
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>The main window as the App starts it, with its canvas and model.</summary>
    private static (MainWindow Window, MainViewModel Vm, DrawingCanvasControl Canvas) Start()
    {
        SettingsService.Load();
        ShortcutService.Current.Load(SettingsService.Current.KeyBindings);
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        window.StartupDialogsClosed();
        var canvas = window.FindControl<DrawingCanvasControl>("Canvas")!;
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

    private static void Click(TopLevel window, DrawingCanvasControl canvas, float x, float y,
        RawInputModifiers keys = RawInputModifiers.None)
    {
        window.MouseMove(At(window, canvas, x, y), keys);
        window.MouseDown(At(window, canvas, x, y), MouseButton.Left, keys);
        window.MouseUp(At(window, canvas, x, y), MouseButton.Left, keys);
    }

    private static void Key(TopLevel window, Key key, RawInputModifiers keys = RawInputModifiers.None) =>
        window.KeyPress(key, keys, PhysicalKey.None, null);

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

    private static Stroke Square(float x0, float y0, float x1, float y1, uint color = Ink, bool fill = false) =>
        Line(x0, y0, x1, y0, color, closed: true, fill: fill, (x1, y1), (x0, y1), (x0, y0));

    private static IReadOnlyList<Stroke> Strokes(Layer layer, int frame = 0) =>
        layer.PeekCel(frame)?.Strokes ?? (IReadOnlyList<Stroke>)Array.Empty<Stroke>();

    private static void Press<T>(Control root, Func<T, bool> which) where T : Button
    {
        var button = root.GetLogicalDescendants().OfType<T>().First(which);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
    }

    // ------------------------------------------------------------------ job 12: pick a tool

    [AvaloniaFact]
    public void ToolsPanel_EachButtonPicksItsTool()
    {
        var vm = new MainViewModel();
        var panel = new ToolsPanel { DataContext = vm };
        var window = new Window { Content = panel };
        window.Show();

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
            cards[i].IsChecked = true;
            Assert.Equal(expected[i], vm.Tool);
        }
        // The card follows a tool picked elsewhere.
        vm.Tool = ToolKind.Knife;
        Assert.True(cards[8].IsChecked);
        Assert.False(cards[0].IsChecked);
        window.Close();
    }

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
        var vm = new MainViewModel { Tool = tool == ToolKind.Brush ? ToolKind.Eraser : ToolKind.Brush };
        vm.CommandFor(id)!.Execute(null);
        Assert.Equal(tool, vm.Tool);
        // U brings back the last shape picked.
        vm.Tool = ToolKind.Brush;
        vm.CommandFor("tool.shape")!.Execute(null);
        Assert.True(ShapeFactory.IsShape(vm.Tool));
        if (ShapeFactory.IsShape(tool))
            Assert.Equal(tool, vm.Tool);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void MainWindow_ALetterKeyPicksTheTool_AndTheCanvasTakesIt()
    {
        var (window, vm, canvas) = Start();
        canvas.Focus();

        Key(window, Avalonia.Input.Key.D);
        Assert.Equal(ToolKind.Pencil, vm.Tool);
        Assert.Equal(ToolKind.Pencil, canvas.Tool);

        Key(window, Avalonia.Input.Key.O);
        Assert.Equal(ToolKind.Ellipse, vm.Tool);
        Key(window, Avalonia.Input.Key.B);
        Key(window, Avalonia.Input.Key.U);   // the last shape
        Assert.Equal(ToolKind.Ellipse, canvas.Tool);
        window.Hide();
    }
}
