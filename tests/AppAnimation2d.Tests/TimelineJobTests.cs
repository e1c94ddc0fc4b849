using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Tests;

/// <summary>Keeps the settings file and the local store the timeline's preferences and saved curves write to
/// out of the real home, for every test of the assembly.</summary>
internal static class TimelineTestHome
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "motloop-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Folder);
        if (Environment.GetEnvironmentVariable("APPANIMATION2D_SETTINGS") is null)
            Environment.SetEnvironmentVariable("APPANIMATION2D_SETTINGS", Path.Combine(Folder, "settings.json"));
        if (Environment.GetEnvironmentVariable("APPANIMATION2D_STORE") is null)
            Environment.SetEnvironmentVariable("APPANIMATION2D_STORE", Path.Combine(Folder, "store.db"));
    }
}

/// <summary>Jobs 31-46: layers, the timeline grid and playback, driven as the timeline's buttons, menus and keys
/// drive the editor's view model (made as App makes it).</summary>
public class TimelineJobTests
{
    private static Stroke Line(float x, float y = 200)
    {
        var s = new Stroke(0xFF111111, 4, false);
        for (var i = 0; i <= 8; i++) s.Add(new StrokePoint(x + 20 * i, y));
        s.Seal();
        return s;
    }

    private static void Draw(Layer layer, int frame, float x = 100) => layer.Cel(frame).Add(Line(x));

    private static LayerRowViewModel RowOf(MainViewModel vm, Layer layer) =>
        vm.Rows.First(r => r.IsLayerRow && ReferenceEquals(r.Layer, layer));

    // ---- job 31: add and remove layers ----------------------------------------------------

    [AvaloniaFact]
    public void Job31_BitmapLayer_And_ColorCard_Join_The_Stack_And_RemoveLayer_Takes_One_Out()
    {
        var vm = new MainViewModel();
        var first = vm.ActiveLayer;

        vm.AddBitmapLayerCommand.Execute(null);
        var bitmap = vm.ActiveLayer;
        vm.AddColorCardCommand.Execute(null);
        var card = vm.ActiveLayer;

        Assert.True(bitmap.IsRaster);
        Assert.True(card.IsColorCard);
        Assert.Same(card, vm.Project.Layers[0]);           // the card goes behind everything
        Assert.Same(bitmap, vm.Project.Layers[^1]);
        Assert.Contains(vm.Rows, r => r.IsLayerRow && r.Layer == card);

        vm.RemoveLayerCommand.Execute(null);
        Assert.DoesNotContain(card, vm.Project.Layers);
        Assert.Equal(new[] { first, bitmap }, vm.Project.Layers);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job31_The_Last_Layer_Cannot_Be_Removed()
    {
        var vm = new MainViewModel();
        Assert.Single(vm.Project.Layers);

        Assert.False(vm.RemoveLayerCommand.CanExecute(null));
        vm.AddLayerCommand.Execute(null);
        Assert.True(vm.RemoveLayerCommand.CanExecute(null));
        vm.Dispose();
    }

    // ---- job 32: rename, tag, opacity, delete, reorder ----------------------------------------

    [AvaloniaFact]
    public void Job32_The_Row_Renames_Tags_And_Fades_Its_Layer_Each_As_An_Undo_Step()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        var row = RowOf(vm, layer);

        row.Name = "Hero";                                   // the row's name box
        row.TagChips.First(c => !c.IsNone).ApplyCommand.Execute(null);
        row.OpacityPercent = 40;

        Assert.Equal("Hero", layer.Name);
        Assert.NotEqual(0u, vm.Project.Graph.ColorOf(layer.Node));
        Assert.Equal(0.4f, layer.Opacity, 3);

        vm.UndoCommand.Execute(null);
        Assert.Equal(1f, layer.Opacity, 3);
        vm.UndoCommand.Execute(null);
        Assert.Equal(0u, vm.Project.Graph.ColorOf(layer.Node));
        vm.UndoCommand.Execute(null);
        Assert.NotEqual("Hero", layer.Name);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job32_The_Stack_Moves_A_Layer_Up_And_Down_But_Not_Past_The_Ends()
    {
        var vm = new MainViewModel();
        var bottom = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var top = vm.ActiveLayer;
        vm.Inspector.Inspect(vm.Project.CompositeNode);

        var stack = vm.Inspector.Stack;                      // top first
        Assert.Equal(new[] { top.Name, bottom.Name }, stack.Select(s => s.Name));
        Assert.False(stack[0].MoveUpCommand.CanExecute(null));
        Assert.False(stack[1].MoveDownCommand.CanExecute(null));

        stack[1].MoveUpCommand.Execute(null);

        Assert.Equal(new[] { top, bottom }, vm.Project.Layers);
        vm.Dispose();
    }

    // ---- job 33: visibility, lock, solo ---------------------------------------------------

    [AvaloniaFact]
    public void Job33_Eye_Lock_And_Solo_Act_On_Every_Selected_Layer()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;
        vm.ToggleLayerSelection(RowOf(vm, a));
        Assert.Equal(2, vm.SelectedLayerCount);

        vm.ToggleLayerVisibleCommand.Execute(null);
        vm.ToggleLayerSoloCommand.Execute(null);
        vm.ToggleLayerLockCommand.Execute(null);

        Assert.All(new[] { a, b }, l => Assert.False(l.IsVisible));
        Assert.All(new[] { a, b }, l => Assert.True(l.IsSolo));
        Assert.All(new[] { a, b }, l => Assert.True(l.IsLocked));

        // A mixed selection is made all the same way, here all shown again.
        a.IsVisible = true;
        vm.ToggleLayerVisibleCommand.Execute(null);
        Assert.All(new[] { a, b }, l => Assert.True(l.IsVisible));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job33_Locked_Layers_Refuse_A_Cel_Edit_And_Say_So()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 0);
        vm.ToggleLayerLockCommand.Execute(null);

        vm.ClearCelsCommand.Execute(null);

        Assert.True(layer.HasDrawing(0));
        Assert.Equal(Loc.T("layer.locked.note"), vm.StatusNote);
        vm.Dispose();
    }

    // ---- job 34: select cells, ranges and layers ----------------------------------------------

    [AvaloniaFact]
    public void Job34_A_Press_And_Drag_Selects_A_Range_And_Shift_Press_Takes_The_Rows_Between()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var c = vm.ActiveLayer;

        vm.BeginSelect(RowOf(vm, c), 2, extend: false);
        vm.UpdateSelect(5);
        Assert.Equal((2, 5), (vm.SelectionStart, vm.SelectionEnd));
        Assert.Equal(5, vm.CurrentFrame);

        vm.UpdateSelect(7, RowOf(vm, a));                    // Shift+press on the bottom row
        Assert.Equal(3, vm.SelectedLayerCount);
        Assert.Equal((2, 7), (vm.SelectionStart, vm.SelectionEnd));
        Assert.True(vm.IsCellSelected(RowOf(vm, b), 4));
        Assert.False(vm.IsCellSelected(RowOf(vm, b), 1));

        // A drag past the end stops at the last frame.
        vm.UpdateSelect(500);
        Assert.Equal(vm.Project.FrameCount - 1, vm.SelectionEnd);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job34_Ctrl_Press_Toggles_A_Layer_But_Never_The_Active_One_And_Ctrl_Shift_Arrows_Grow_It()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;

        vm.ToggleLayerSelection(RowOf(vm, b));               // the active row: ignored
        Assert.Equal(1, vm.SelectedLayerCount);
        vm.ToggleLayerSelection(RowOf(vm, a));
        Assert.Equal(new[] { a }, vm.CompanionLayers);
        vm.ToggleLayerSelection(RowOf(vm, a));
        Assert.Empty(vm.CompanionLayers);

        vm.BeginSelect(RowOf(vm, a), 0, extend: false);
        vm.ExtendLayerSelection(1);                          // one layer up the stack
        Assert.Equal(new[] { b }, vm.CompanionLayers);
        vm.ExtendLayerSelection(1);                          // nothing above: stays
        Assert.Equal(2, vm.SelectedLayerCount);
        vm.ExtendLayerSelection(-1);
        Assert.Equal(1, vm.SelectedLayerCount);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job34_Arrows_Walk_The_Cells_And_Shift_Arrows_Widen_The_Range()
    {
        var vm = new MainViewModel();
        vm.BeginSelect(RowOf(vm, vm.ActiveLayer), 3, extend: false);

        vm.NavigateCell(1, 0, extend: false);
        Assert.Equal(4, vm.CurrentFrame);
        Assert.Equal((4, 4), (vm.SelectionStart, vm.SelectionEnd));

        vm.NavigateCell(1, 0, extend: true);
        vm.NavigateCell(1, 0, extend: true);
        Assert.Equal((4, 6), (vm.SelectionStart, vm.SelectionEnd));

        vm.SetFrame(0);
        vm.NavigateCell(-1, 0, extend: false);              // nothing before the first frame
        Assert.Equal(0, vm.CurrentFrame);
        vm.Dispose();
    }

    // ---- job 35: copy, paste, clear, duplicate, move ----------------------------------------

    [AvaloniaFact]
    public void Job35_Copied_Cels_Paste_At_The_Selection_And_Clear_Empties_Them()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 0, 100);
        Draw(layer, 1, 300);
        Assert.False(vm.PasteCelsCommand.CanExecute(null));

        vm.BeginSelect(RowOf(vm, layer), 0, extend: false);
        vm.UpdateSelect(1);
        vm.CopyCelsCommand.Execute(null);
        vm.BeginSelect(RowOf(vm, layer), 6, extend: false);
        vm.PasteCelsCommand.Execute(null);

        Assert.True(layer.HasDrawing(6) && layer.HasDrawing(7));
        Assert.Equal(layer.PeekCel(1)!.Strokes[0].Snapshot().Points.ToArray(),
            layer.PeekCel(7)!.Strokes[0].Snapshot().Points.ToArray());
        Assert.Equal((6, 7), (vm.SelectionStart, vm.SelectionEnd));

        vm.ClearCelsCommand.Execute(null);
        Assert.False(layer.HasDrawing(6) || layer.HasDrawing(7));
        Assert.True(layer.HasDrawing(0));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job35_DuplicateFrame_On_The_Last_Frame_Appends_One_Undone_As_One_Step()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        int count = vm.Project.FrameCount;
        vm.LastFrameCommand.Execute(null);
        Draw(layer, count - 1);

        vm.DuplicateFrameCommand.Execute(null);

        Assert.Equal(count + 1, vm.Project.FrameCount);
        Assert.Equal(count, vm.CurrentFrame);
        Assert.True(layer.HasDrawing(count));
        vm.UndoCommand.Execute(null);
        Assert.Equal(count, vm.Project.FrameCount);
        Assert.False(layer.HasDrawing(count));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job35_MoveSelection_Shifts_The_Cels_And_Refuses_Past_The_Start()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 2);
        vm.BeginSelect(RowOf(vm, layer), 2, extend: false);

        vm.MoveSelection(3);                                 // Alt+Right three times at once
        Assert.True(layer.HasDrawing(5));
        Assert.False(layer.HasDrawing(2));
        Assert.Equal((5, 5), (vm.SelectionStart, vm.SelectionEnd));

        vm.MoveSelection(-10);
        Assert.True(layer.HasDrawing(5));
        Assert.Equal(Loc.T("cels.note.edge"), vm.StatusNote);
        vm.Dispose();
    }

    // ---- job 36: exposures, frames and the length ----------------------------------------------

    [AvaloniaFact]
    public void Job36_Extend_Holds_The_Drawing_Insert_And_Remove_Shift_The_Frames()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 0);
        int count = vm.Project.FrameCount;

        vm.SetFrame(3);
        vm.ExtendCelsCommand.Execute(null);                  // F5 on an empty cel: hold the drawing up to it
        Assert.All(Enumerable.Range(0, 4), f => Assert.True(layer.HasDrawing(f)));

        vm.BeginSelect(RowOf(vm, layer), 0, extend: false);
        vm.UpdateSelect(1);
        vm.InsertFramesCommand.Execute(null);                // Insert: two blank frames before
        Assert.Equal(count + 2, vm.Project.FrameCount);
        Assert.False(layer.HasDrawing(0));
        Assert.True(layer.HasDrawing(2));

        vm.RemoveFramesCommand.Execute(null);                // Shift+F5: take them back out
        Assert.Equal(count, vm.Project.FrameCount);
        Assert.True(layer.HasDrawing(0));

        vm.AddFrameCommand.Execute(null);
        Assert.Equal(count + 1, vm.Project.FrameCount);
        Assert.Equal(count, vm.CurrentFrame);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job36_Removing_Every_Frame_Is_Refused_With_A_Note()
    {
        var vm = new MainViewModel();
        int count = vm.Project.FrameCount;
        vm.BeginSelect(RowOf(vm, vm.ActiveLayer), 0, extend: false);
        vm.UpdateSelect(count - 1);

        vm.RemoveFramesCommand.Execute(null);

        Assert.Equal(count, vm.Project.FrameCount);
        Assert.Equal(Loc.T("frames.note.last"), vm.StatusNote);
        vm.Dispose();
    }

    [AvaloniaTheory]
    [InlineData("2", 0, 2, true)]         // frames
    [InlineData("1.5", 1, 18, true)]      // seconds at 12 fps
    [InlineData("0:03", 2, 36, true)]     // minutes as a clock
    [InlineData("abc", 1, -1, false)]     // not a length: nothing to apply
    public void Job36_The_Length_Box_Reads_Its_Unit_And_Applies_Only_A_Valid_Length(
        string text, int unit, int frames, bool valid)
    {
        var vm = new MainViewModel();
        int before = vm.Project.FrameCount;
        vm.AuthorFps = 12;
        vm.PrepareLength();
        vm.LengthUnitIndex = unit;
        vm.LengthText = text;

        Assert.Equal(valid, vm.CanApplyLength);
        vm.ApplyLengthCommand.Execute(null);

        Assert.Equal(valid ? frames : before, vm.Project.FrameCount);
        if (!valid) Assert.Equal(Loc.T("length.invalid"), vm.LengthPreview);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Job36_A_Shorter_Length_Warns_And_Pulls_The_Play_Head_In()
    {
        var vm = new MainViewModel();
        vm.AuthorFps = 12;
        vm.LastFrameCommand.Execute(null);
        vm.LengthPresetCommand.Execute("1");                 // the preset buttons give seconds

        Assert.True(vm.HasLengthWarning);
        vm.ApplyLengthCommand.Execute(null);

        Assert.Equal(12, vm.Project.FrameCount);
        Assert.Equal(11, vm.CurrentFrame);
        vm.Dispose();
    }
}
