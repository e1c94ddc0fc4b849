/*
 * Drives the editor's timeline through a new MainViewModel for each test, as its buttons, menus,
 * keys and pointer would, and checks the project it edits: layers, row settings, cell and layer
 * selection, cel and frame edits, keys and easing, drawings, morphs, masks, groups, the grid's
 * look, playback and onion skin. Small helpers draw recognisable strokes, find a layer's row, show
 * the TimelinePanel in a window and locate a cell's middle on it. Playback runs without a real
 * render loop: the test captures the callback given to RequestFrame and calls it on a clock it
 * advances by hand. The look and onion settings are written to SettingsService.Current, which a
 * later view model reads back, so those tests reset them before they finish.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Views;
using AppAnimation2d.App.Views.Panels;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Tests;

/// <summary>Layers, the timeline grid and playback, driven as the timeline's buttons, menus and keys
/// drive the editor's view model (made as App makes it).</summary>
public class TimelineJobTests
{
    /// <summary>
    /// A straight horizontal stroke of nine points 20 px apart, from x to x + 160 at height y. A
    /// cel's first point X therefore tells which drawing it holds; for example, Line(100) runs from
    /// 100 to 260.
    /// </summary>
    private static Stroke Line(float x, float y = 200)
    {
        var s = new Stroke(0xFF111111, 4, false);
        // i runs from 0 to 8 inclusive, so there are nine points, not eight.
        for (var i = 0; i <= 8; i++) s.Add(new StrokePoint(x + 20 * i, y));
        s.Seal();
        return s;
    }

    /// <summary>
    /// Cel(frame) is used where a frame is written, even if it is empty. PeekCel, which can return
    /// null, is used only where a cel is read back.
    /// </summary>
    private static void Draw(Layer layer, int frame, float x = 100) => layer.Cel(frame).Add(Line(x));

    /// <summary>
    /// A layer's row is matched by reference and must be a layer row, so group rows are passed
    /// over. First throws if the layer has no row, as when it is folded inside a collapsed group.
    /// </summary>
    private static LayerRowViewModel RowOf(MainViewModel vm, Layer layer) =>
        vm.Rows.First(r => r.IsLayerRow && ReferenceEquals(r.Layer, layer));

    // ---- Add and remove layers ----------------------------------------------------

    [AvaloniaFact]
    public void BitmapLayer_And_ColorCard_Join_The_Stack_And_RemoveLayer_Takes_One_Out()
    {
        var vm = new MainViewModel();
        var first = vm.ActiveLayer;

        // Each Add command makes the new layer active, so ActiveLayer is captured right after it.
        vm.AddBitmapLayerCommand.Execute(null);
        var bitmap = vm.ActiveLayer;
        vm.AddColorCardCommand.Execute(null);
        var card = vm.ActiveLayer;

        Assert.True(bitmap.IsRaster);
        Assert.True(card.IsColorCard);
        Assert.Same(card, vm.Project.Layers[0]);           // the card goes behind everything
        Assert.Same(bitmap, vm.Project.Layers[^1]);
        Assert.Contains(vm.Rows, r => r.IsLayerRow && r.Layer == card);

        // RemoveLayer takes the active layer, here the colour card. The order left behind, first
        // then bitmap, shows that Layers lists the bottom layer first.
        vm.RemoveLayerCommand.Execute(null);
        Assert.DoesNotContain(card, vm.Project.Layers);
        Assert.Equal(new[] { first, bitmap }, vm.Project.Layers);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Last_Layer_Cannot_Be_Removed()
    {
        var vm = new MainViewModel();
        Assert.Single(vm.Project.Layers);

        // With only one layer the command is disabled; a second layer enables it.
        Assert.False(vm.RemoveLayerCommand.CanExecute(null));
        vm.AddLayerCommand.Execute(null);
        Assert.True(vm.RemoveLayerCommand.CanExecute(null));
        vm.Dispose();
    }

    // ---- Rename, tag, opacity, delete, reorder ----------------------------------------

    [AvaloniaFact]
    public void The_Row_Renames_Tags_And_Fades_Its_Layer_Each_As_An_Undo_Step()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        var row = RowOf(vm, layer);

        // Name, tag and opacity are three edits. The undos below take them back in reverse order:
        // opacity first, then tag, then name.
        row.Name = "Hero";                                   // the row's name box
        // Any chip that isn't the "none" chip sets a colour on the layer's node, which the next
        // asserts read as a non-zero ColorOf.
        row.TagChips.First(c => !c.IsNone).ApplyCommand.Execute(null);
        // The percent is stored as a fraction: 40 becomes 0.4f, compared to three decimal places
        // below.
        row.OpacityPercent = 40;

        Assert.Equal("Hero", layer.Name);
        Assert.NotEqual(0u, vm.Project.Graph.ColorOf(layer.Node));
        Assert.Equal(0.4f, layer.Opacity, 3);

        vm.UndoCommand.Execute(null);
        Assert.Equal(1f, layer.Opacity, 3);
        vm.UndoCommand.Execute(null);
        Assert.Equal(0u, vm.Project.Graph.ColorOf(layer.Node));
        vm.UndoCommand.Execute(null);
        // Only "no longer Hero" is checked, not the layer's earlier name.
        Assert.NotEqual("Hero", layer.Name);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Stack_Moves_A_Layer_Up_And_Down_But_Not_Past_The_Ends()
    {
        var vm = new MainViewModel();
        var bottom = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var top = vm.ActiveLayer;
        // Inspecting the composite node is what fills the Inspector's layer stack.
        vm.Inspector.Inspect(vm.Project.CompositeNode);

        var stack = vm.Inspector.Stack;                      // top first
        Assert.Equal(new[] { top.Name, bottom.Name }, stack.Select(s => s.Name));
        // The top entry can't move up and the bottom one can't move down; these are the stack's
        // two ends.
        Assert.False(stack[0].MoveUpCommand.CanExecute(null));
        Assert.False(stack[1].MoveDownCommand.CanExecute(null));

        // Moving the bottom entry up swaps the two layers. Layers is bottom first, so it reads
        // [top, bottom] afterwards.
        stack[1].MoveUpCommand.Execute(null);

        Assert.Equal(new[] { top, bottom }, vm.Project.Layers);
        vm.Dispose();
    }

    // ---- Visibility, lock, solo ---------------------------------------------------

    [AvaloniaFact]
    public void Eye_Lock_And_Solo_Act_On_Every_Selected_Layer()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;
        // Ctrl-toggling a row that isn't active adds its layer to the selection beside the active
        // one, giving a count of two.
        vm.ToggleLayerSelection(RowOf(vm, a));
        Assert.Equal(2, vm.SelectedLayerCount);

        // Each toggle acts on every selected layer: both layers are hidden, soloed and locked
        // together.
        vm.ToggleLayerVisibleCommand.Execute(null);
        vm.ToggleLayerSoloCommand.Execute(null);
        vm.ToggleLayerLockCommand.Execute(null);

        Assert.All(new[] { a, b }, l => Assert.False(l.IsVisible));
        Assert.All(new[] { a, b }, l => Assert.True(l.IsSolo));
        Assert.All(new[] { a, b }, l => Assert.True(l.IsLocked));

        // A mixed selection is made all the same way, here all shown again.
        a.IsVisible = true;
        // With a shown and b hidden, the selection is mixed; the toggle makes both the same, here
        // both shown.
        vm.ToggleLayerVisibleCommand.Execute(null);
        Assert.All(new[] { a, b }, l => Assert.True(l.IsVisible));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Locked_Layers_Refuse_A_Cel_Edit_And_Say_So()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 0);
        vm.ToggleLayerLockCommand.Execute(null);

        // ClearCels on a locked layer leaves the drawing in place and puts the localized note in
        // StatusNote.
        vm.ClearCelsCommand.Execute(null);

        Assert.True(layer.HasDrawing(0));
        Assert.Equal(Loc.T("layer.locked.note"), vm.StatusNote);
        vm.Dispose();
    }

    // ---- Select cells, ranges and layers ----------------------------------------------

    [AvaloniaFact]
    public void A_Press_And_Drag_Selects_A_Range_And_Shift_Press_Takes_The_Rows_Between()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var c = vm.ActiveLayer;

        // A press on cell 2 of c and a drag to 5 give the range 2..5. The play head follows the
        // drag end to frame 5.
        vm.BeginSelect(RowOf(vm, c), 2, extend: false);
        vm.UpdateSelect(5);
        Assert.Equal((2, 5), (vm.SelectionStart, vm.SelectionEnd));
        Assert.Equal(5, vm.CurrentFrame);

        // Passing a row to UpdateSelect extends the selection from c down to a, taking b between
        // them: three layers. The frame end moves to 7, so the range is 2..7.
        vm.UpdateSelect(7, RowOf(vm, a));                    // Shift+press on the bottom row
        Assert.Equal(3, vm.SelectedLayerCount);
        Assert.Equal((2, 7), (vm.SelectionStart, vm.SelectionEnd));
        // b's cell 4 lies inside 2..7 and is selected; cell 1 lies before the start and is not.
        Assert.True(vm.IsCellSelected(RowOf(vm, b), 4));
        Assert.False(vm.IsCellSelected(RowOf(vm, b), 1));

        // A drag past the end stops at the last frame.
        vm.UpdateSelect(500);
        // A drag to frame 500 is clamped to the last frame, FrameCount - 1.
        Assert.Equal(vm.Project.FrameCount - 1, vm.SelectionEnd);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Ctrl_Press_Toggles_A_Layer_But_Never_The_Active_One_And_Ctrl_Shift_Arrows_Grow_It()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;

        vm.ToggleLayerSelection(RowOf(vm, b));               // the active row: ignored
        Assert.Equal(1, vm.SelectedLayerCount);
        vm.ToggleLayerSelection(RowOf(vm, a));
        // CompanionLayers holds the selected layers other than the active one. Toggling a a second
        // time takes it back out.
        Assert.Equal(new[] { a }, vm.CompanionLayers);
        vm.ToggleLayerSelection(RowOf(vm, a));
        Assert.Empty(vm.CompanionLayers);

        // Pressing a cell of a makes a the active layer: the extension below yields b as a
        // companion, not a.
        vm.BeginSelect(RowOf(vm, a), 0, extend: false);
        vm.ExtendLayerSelection(1);                          // one layer up the stack
        Assert.Equal(new[] { b }, vm.CompanionLayers);
        // b is the top of the stack, so a second step up adds nothing and the count stays at two.
        vm.ExtendLayerSelection(1);                          // nothing above: stays
        Assert.Equal(2, vm.SelectedLayerCount);
        // A step back down drops b, leaving only the active layer.
        vm.ExtendLayerSelection(-1);
        Assert.Equal(1, vm.SelectedLayerCount);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Arrows_Walk_The_Cells_And_Shift_Arrows_Widen_The_Range()
    {
        var vm = new MainViewModel();
        vm.BeginSelect(RowOf(vm, vm.ActiveLayer), 3, extend: false);

        // A plain step moves the play head one frame, 3 to 4, and collapses the selection to that
        // single cell.
        vm.NavigateCell(1, 0, extend: false);
        Assert.Equal(4, vm.CurrentFrame);
        Assert.Equal((4, 4), (vm.SelectionStart, vm.SelectionEnd));

        // Extended steps keep the anchor at 4 and move the end: two steps give 4..6.
        vm.NavigateCell(1, 0, extend: true);
        vm.NavigateCell(1, 0, extend: true);
        Assert.Equal((4, 6), (vm.SelectionStart, vm.SelectionEnd));

        vm.SetFrame(0);
        // A step left from frame 0 is clamped, so the play head stays at 0.
        vm.NavigateCell(-1, 0, extend: false);              // nothing before the first frame
        Assert.Equal(0, vm.CurrentFrame);
        vm.Dispose();
    }

    // ---- Copy, paste, clear, duplicate, move ----------------------------------------

    [AvaloniaFact]
    public void Copied_Cels_Paste_At_The_Selection_And_Clear_Empties_Them()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 0, 100);
        Draw(layer, 1, 300);
        // Paste is disabled until something has been copied.
        Assert.False(vm.PasteCelsCommand.CanExecute(null));

        vm.BeginSelect(RowOf(vm, layer), 0, extend: false);
        vm.UpdateSelect(1);
        // The copy takes the selected frames 0..1. Pasting with one cell selected at 6 lays the
        // block down starting there, at 6 and 7.
        vm.CopyCelsCommand.Execute(null);
        vm.BeginSelect(RowOf(vm, layer), 6, extend: false);
        vm.PasteCelsCommand.Execute(null);

        Assert.True(layer.HasDrawing(6) && layer.HasDrawing(7));
        // Frame 1's stroke reappears at frame 7, so each cel keeps its offset within the block: 0
        // goes to 6 and 1 goes to 7.
        Assert.Equal(layer.PeekCel(1)!.Strokes[0].Snapshot().Points.ToArray(),
            layer.PeekCel(7)!.Strokes[0].Snapshot().Points.ToArray());
        // After the paste the selection covers what was pasted.
        Assert.Equal((6, 7), (vm.SelectionStart, vm.SelectionEnd));

        // Clear acts on the current selection 6..7 only; the original at frame 0 stays.
        vm.ClearCelsCommand.Execute(null);
        Assert.False(layer.HasDrawing(6) || layer.HasDrawing(7));
        Assert.True(layer.HasDrawing(0));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void DuplicateFrame_On_The_Last_Frame_Appends_One_Undone_As_One_Step()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        int count = vm.Project.FrameCount;
        // The play head goes to the last frame, count - 1, and the drawing is made there, so the
        // duplicate has something to copy.
        vm.LastFrameCommand.Execute(null);
        Draw(layer, count - 1);

        // On the last frame a duplicate appends a frame and moves the play head onto it, at index
        // count. A single undo removes both the frame and its drawing.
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
    public void MoveSelection_Shifts_The_Cels_And_Refuses_Past_The_Start()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 2);
        vm.BeginSelect(RowOf(vm, layer), 2, extend: false);

        // The selected cel at 2 moves three frames to 5, and the selection follows it.
        vm.MoveSelection(3);                                 // Alt+Right three times at once
        Assert.True(layer.HasDrawing(5));
        Assert.False(layer.HasDrawing(2));
        Assert.Equal((5, 5), (vm.SelectionStart, vm.SelectionEnd));

        // A move of -10 would land at -5. The whole move is refused rather than clamped: the
        // drawing stays at 5 and the edge note is shown.
        vm.MoveSelection(-10);
        Assert.True(layer.HasDrawing(5));
        Assert.Equal(Loc.T("cels.note.edge"), vm.StatusNote);
        vm.Dispose();
    }

    // ---- Exposures, frames and the length ----------------------------------------------

    [AvaloniaFact]
    public void Extend_Holds_The_Drawing_Insert_And_Remove_Shift_The_Frames()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 0);
        int count = vm.Project.FrameCount;

        vm.SetFrame(3);
        vm.ExtendCelsCommand.Execute(null);                  // F5 on an empty cel: hold the drawing up to it
        // Frames 0..3 now all show the frame-0 drawing.
        Assert.All(Enumerable.Range(0, 4), f => Assert.True(layer.HasDrawing(f)));

        vm.BeginSelect(RowOf(vm, layer), 0, extend: false);
        vm.UpdateSelect(1);
        // The selection 0..1 is two frames wide, so two blank frames go in before it. The length
        // grows by 2 and the drawing moves from 0 to 2.
        vm.InsertFramesCommand.Execute(null);                // Insert: two blank frames before
        Assert.Equal(count + 2, vm.Project.FrameCount);
        Assert.False(layer.HasDrawing(0));
        Assert.True(layer.HasDrawing(2));

        // The same selection, now the two blank frames, is removed. The drawing returns to 0 and
        // the length to count.
        vm.RemoveFramesCommand.Execute(null);                // Shift+F5: take them back out
        Assert.Equal(count, vm.Project.FrameCount);
        Assert.True(layer.HasDrawing(0));

        // AddFrame appends one frame and puts the play head on it. Its index is the old count.
        vm.AddFrameCommand.Execute(null);
        Assert.Equal(count + 1, vm.Project.FrameCount);
        Assert.Equal(count, vm.CurrentFrame);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Removing_Every_Frame_Is_Refused_With_A_Note()
    {
        var vm = new MainViewModel();
        int count = vm.Project.FrameCount;
        vm.BeginSelect(RowOf(vm, vm.ActiveLayer), 0, extend: false);
        // The selection runs from 0 to count - 1, which is every frame of the project.
        vm.UpdateSelect(count - 1);

        // Removing every frame would leave none, so the length is unchanged and the "last frame"
        // note is set.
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
    public void The_Length_Box_Reads_Its_Unit_And_Applies_Only_A_Valid_Length(
        string text, int unit, int frames, bool valid)
    {
        var vm = new MainViewModel();
        int before = vm.Project.FrameCount;
        // The frame rate is set first because seconds and clock lengths are converted through it.
        vm.AuthorFps = 12;
        vm.PrepareLength();
        vm.LengthUnitIndex = unit;
        vm.LengthText = text;

        Assert.Equal(valid, vm.CanApplyLength);
        // The command also runs for invalid text. It must then change nothing, and the preview
        // shows the localized "invalid" text.
        vm.ApplyLengthCommand.Execute(null);

        Assert.Equal(valid ? frames : before, vm.Project.FrameCount);
        if (!valid) Assert.Equal(Loc.T("length.invalid"), vm.LengthPreview);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_Shorter_Length_Warns_And_Pulls_The_Play_Head_In()
    {
        var vm = new MainViewModel();
        vm.AuthorFps = 12;
        // The play head is put on the last frame so that a shorter length leaves it outside the
        // new range.
        vm.LastFrameCommand.Execute(null);
        // One second at 12 fps is 12 frames, fewer than the project has, which raises the warning.
        vm.LengthPresetCommand.Execute("1");                 // the preset buttons give seconds

        Assert.True(vm.HasLengthWarning);
        vm.ApplyLengthCommand.Execute(null);

        // After applying, the play head is pulled in to the new last frame, 11.
        Assert.Equal(12, vm.Project.FrameCount);
        Assert.Equal(11, vm.CurrentFrame);
        vm.Dispose();
    }

    // ---- Keyframes -----------------------------------------------------------------

    [AvaloniaFact]
    public void F6_Keys_Every_Selected_Layer_Shift_F6_Removes_And_A_Dragged_Key_Moves()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;
        // a joins b in the selection, so F6 at frame 4 keys both layers.
        vm.ToggleLayerSelection(RowOf(vm, a));
        vm.SetFrame(4);

        vm.AddKeyFrameCommand.Execute(null);
        Assert.NotNull(a.KeyAt(4));
        Assert.NotNull(b.KeyAt(4));

        // b's key is dragged along its row from 4 to 9, which leaves a's key at 4 alone.
        vm.MoveKeyFrame(RowOf(vm, b), rig: false, 4, 9);     // the key dragged along its row
        Assert.Null(b.KeyAt(4));
        Assert.NotNull(b.KeyAt(9));

        // Removal acts at the play head, 4, on the selected layers. Only a still has a key there,
        // and it goes.
        vm.RemoveKeyFrameCommand.Execute(null);
        Assert.Null(a.KeyAt(4));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_Locked_Key_Stays_And_A_Rest_Key_Without_A_Rig_Says_So()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        vm.SetFrame(2);
        vm.AddKeyFrameCommand.Execute(null);
        layer.IsLocked = true;

        // On a locked layer the drag is refused and the key stays at frame 2.
        vm.MoveKeyFrame(RowOf(vm, layer), rig: false, 2, 6);
        Assert.NotNull(layer.KeyAt(2));

        layer.IsLocked = false;
        vm.AddRestKeyCommand.Execute(null);                  // F7 on a layer with no bones
        Assert.Equal(Loc.T("rig.note.norig"), vm.StatusNote);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Copied_Keys_Paste_At_The_Play_Head_Keeping_Their_Spacing()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        // Key paste is disabled before anything has been copied.
        Assert.False(vm.PasteKeysCommand.CanExecute(null));
        layer.SetKey(1, 10, 0);
        layer.SetKey(3, 40, 0);                              // (a first key at frame 0 comes with them)
        // The selection 1..4 covers the keys at 1 and 3 but not the automatic one at 0.
        vm.BeginSelect(RowOf(vm, layer), 1, extend: false);
        vm.UpdateSelect(4);

        vm.CopyKeysCommand.Execute(null);                    // Ctrl+F6
        vm.SetFrame(10);
        // The first copied key lands on the play head, 1 → 10, and the rest keep their spacing, 3
        // → 12. Frame 11 stays without a key.
        vm.PasteKeysCommand.Execute(null);                   // Ctrl+Shift+F6

        Assert.Equal(10f, layer.KeyAt(10)!.X);
        Assert.Equal(40f, layer.KeyAt(12)!.X);
        Assert.Null(layer.KeyAt(11));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Feel_Panel_Eases_The_Key_And_Saves_Its_Curve()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        // Two keys make a segment starting at frame 0, which the Feel panel can ease.
        layer.SetKey(0, 0, 0);
        layer.SetKey(8, 100, 0);
        vm.SetFrame(0);
        vm.Inspector.Inspect(layer.Node);
        var feel = vm.Inspector.Feel;
        Assert.True(feel.HasTarget);

        // A card whose curve differs from the key's current X curve is chosen, so that Pick makes
        // a visible change.
        var card = feel.Cards.First(c => c.Curve != layer.KeyAt(0)!.CurveOf(MotionChannel.X));
        feel.Pick(card);
        Assert.Equal(card.Curve, layer.KeyAt(0)!.CurveOf(MotionChannel.X));
        Assert.True(card.IsSelected);

        feel.Weight = 0.7;                                   // the slider's heavy stop is the Heavy card's curve
        Assert.True(feel.Cards.Single(c => c.Preset.Id == "heavy").IsSelected);

        // The advanced editor's curve, given by two cubic Bézier control points. It isn't one of
        // the cards, so it can be saved.
        var custom = EaseCurve.CubicBezier(0.9f, 0.05f, 0.1f, 0.95f);
        feel.EditCurve(custom);                              // the advanced editor's curve
        int saved = feel.SavedCards.Count;
        Assert.True(feel.CanSave);
        feel.SaveCurrent();
        Assert.Equal(saved + 1, feel.SavedCards.Count);
        Assert.False(feel.CanSave);                          // the same curve is not saved twice

        // The saved entry is found by curve equality with the curve just saved.
        feel.DeleteSaved(feel.SavedCards.First(s => s.Curve == custom));
        Assert.Equal(saved, feel.SavedCards.Count);
        vm.Dispose();
    }

    // ---- Alternates and the Drawings panel ---------------------------------------------

    [AvaloniaFact]
    public void Brackets_Cycle_The_Cel_Through_The_Layers_Drawings()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 0, 100);
        Draw(layer, 1, 400);
        // Frame 2 shows frame 0's drawing again, so the layer still has only the two drawings to
        // cycle between.
        layer.PasteCel(2, layer.CopyCel(0));                 // the first drawing held again later
        var second = layer.PeekCel(1)!.Strokes[0].Snapshot().Points.ToArray();
        vm.SetFrame(0);

        // ] on frame 0 swaps in the layer's next drawing, the one at x = 400. [ brings back the
        // first one, starting at x = 100.
        vm.NextAlternateCommand.Execute(null);               // ]
        Assert.Equal(second, layer.PeekCel(0)!.Strokes[0].Snapshot().Points.ToArray());
        vm.PreviousAlternateCommand.Execute(null);           // [
        Assert.Equal(100f, layer.PeekCel(0)!.Strokes[0].Snapshot().Points[0].X);

        vm.SetFrame(5);                                      // an empty cel has nothing to cycle
        vm.NextAlternateCommand.Execute(null);
        Assert.False(layer.HasDrawing(5));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Drawings_Panel_Applies_Renames_And_Forgets_A_Drawing()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        Draw(layer, 0, 100);
        Draw(layer, 1, 400);
        // The panel is opened for this layer and shown, and lists its two drawings. Items[1] is
        // the x = 400 drawing, as the check after applying it shows.
        vm.OpenDrawings(layer);
        var panel = vm.Drawings;
        panel.SetShown(true);
        Assert.Equal(2, panel.Items.Count);

        vm.BeginSelect(RowOf(vm, layer), 4, extend: false);
        vm.UpdateSelect(5);
        // Applying a drawing fills each selected cell, 4 and 5, with it.
        panel.ApplyCommand.Execute(panel.Items[1]);
        Assert.True(layer.HasDrawing(4) && layer.HasDrawing(5));
        Assert.Equal(400f, layer.PeekCel(5)!.Strokes[0].Snapshot().Points[0].X);

        var item = panel.Items[1];
        // A rename takes BeginEdit, the new text and CommitRename. It lands on the library entry
        // at the same index, LayerDrawings[1].
        item.BeginEdit();
        item.EditText = "Walk";
        panel.CommitRename(item);
        Assert.Equal("Walk", vm.Project.LayerDrawings(layer.Node)[1].Name);

        layer.Cel(4).Clear();
        layer.Cel(5).Clear();
        layer.Cel(1).Clear();                                // no cel shows it now: only the library keeps it
        // Forget works here because no cel shows the drawing anymore. The entry leaves the layer's
        // library.
        panel.ForgetCommand.Execute(panel.Items.First(i => i.Label == "Walk"));
        Assert.DoesNotContain(vm.Project.LayerDrawings(layer.Node), d => d.Name == "Walk");
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_Bitmap_Layer_Lists_No_Drawings_And_Says_Why()
    {
        var vm = new MainViewModel();
        // The new bitmap layer becomes active, so the panel shows its drawings: none, with the
        // raster hint instead.
        vm.AddBitmapLayerCommand.Execute(null);
        vm.Drawings.SetShown(true);

        Assert.Empty(vm.Drawings.Items);
        Assert.Equal(Loc.T("drawings.raster"), vm.Drawings.Hint);
        vm.Dispose();
    }

    // ---- Tween / morph -------------------------------------------------------------

    [AvaloniaFact]
    public void Morph_Fills_The_Frames_Between_Two_Drawings_As_Its_Preview_Shows()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        // The two drawings, at x = 100 and x = 500, leave frames 1..3 between them to fill.
        Draw(layer, 0, 100);
        Draw(layer, 4, 500);
        vm.SetFrame(0);

        vm.ToggleMorphPreviewCommand.Execute(null);
        Assert.True(vm.MorphPreview);
        // The preview for frame 2 is taken before the morph, so the committed result can be
        // compared with it.
        var preview = layer.MorphPreview(2, vm.Morph.Options);
        Assert.NotNull(preview);

        vm.MorphCelsCommand.Execute(null);

        Assert.All(new[] { 1, 2, 3 }, f => Assert.True(layer.HasDrawing(f)));
        float mid = layer.PeekCel(2)!.Strokes[0].Snapshot().Points[0].X;
        // The middle in-between lies strictly between the two drawings. It matches the preview's
        // first point to one decimal place.
        Assert.InRange(mid, 101f, 499f);
        Assert.Equal(preview![0].Points[0].X, mid, 1);
        // After the morph the selection spans the whole tween, from the first drawing to the
        // second.
        Assert.Equal((0, 4), (vm.SelectionStart, vm.SelectionEnd));

        // Clearing the morph removes the in-betweens; frame 2 is empty again.
        vm.ClearMorphCommand.Execute(null);
        Assert.False(layer.HasDrawing(2));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Morph_With_One_Drawing_Says_There_Is_Nothing_To_Tween()
    {
        var vm = new MainViewModel();
        Draw(vm.ActiveLayer, 0);
        vm.SetFrame(0);

        // With one drawing there is no second one to tween toward. The note is set and frame 1
        // stays empty.
        vm.MorphCelsCommand.Execute(null);

        Assert.Equal(Loc.T("morph.note.none"), vm.StatusNote);
        Assert.False(vm.ActiveLayer.HasDrawing(1));
        vm.Dispose();
    }

    // ---- Masks -----------------------------------------------------------------------

    [AvaloniaFact]
    public void Mask_With_The_Layer_Below_Invert_Show_The_Shape_And_Unmask()
    {
        var vm = new MainViewModel();
        var shape = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var content = vm.ActiveLayer;

        // content sits above shape, so masking with the layer below makes shape its only matte.
        // Its row shows it as masked.
        vm.MaskWithBelow(content);
        var link = vm.Project.MaskOf(content);
        Assert.NotNull(link);
        Assert.Equal(new[] { shape }, link!.Matte);
        Assert.True(RowOf(vm, content).IsMasked);

        // Invert and "show the shape" are stored per masked layer, and its row reports both.
        vm.SetLayerMaskInverted(content, true);
        vm.SetLayerMaskShapeShown(content, true);
        Assert.True(RowOf(vm, content).MaskInverted);
        Assert.True(RowOf(vm, content).MaskShapeShown);

        vm.UnmaskLayer(content);
        Assert.Null(vm.Project.MaskOf(content));
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Bottom_Layer_Has_Nothing_Below_To_Mask_With()
    {
        var vm = new MainViewModel();
        // The card goes to index 0, below the first layer. That layer, now at index 1, has only
        // the card under it.
        vm.AddColorCardCommand.Execute(null);                // a card is no shape either
        var bottom = vm.Project.Layers[1];

        // A colour card doesn't count as a shape, so no mask link is made and the "nothing below"
        // note is set.
        vm.MaskWithBelow(bottom);

        Assert.Null(vm.Project.MaskOf(bottom));
        Assert.Equal(Loc.T("mask.note.nobelow"), vm.StatusNote);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_Chosen_Layer_Masks_A_Layer_Or_A_Whole_Group()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var shape = vm.ActiveLayer;

        vm.MaskLayerWith(a, shape);                          // "Mask with" > the top layer
        Assert.Equal(new[] { shape }, vm.Project.MaskOf(a)!.Matte);
        vm.MaskLayerWith(a, shape);                          // picked again: still one link
        // Picking the same shape twice for a still leaves a single link whose content holds a.
        Assert.Single(vm.Project.MaskLinks(), l => l.Content.Contains(a));
        vm.UnmaskLayer(a);

        // a and b are grouped under the name "Body", and the group as a whole is masked with the
        // shape above them.
        var group = vm.Project.GroupNodes(new[] { a.Node, b.Node }, "Body");
        vm.MaskGroupWith(group, shape);
        Assert.True(vm.Project.IsGroupMasked(group));
        vm.UnmaskGroup(group);
        Assert.False(vm.Project.IsGroupMasked(group));
        vm.Dispose();
    }

    /// <summary>The timeline panel over the view model, in a window of its own, laid out.</summary>
    private static (Window Window, TimelinePanel Panel) ShowTimeline(MainViewModel vm)
    {
        var panel = new TimelinePanel { DataContext = vm };
        var window = new Window { Width = 1200, Height = 400, Content = panel };
        window.Show();
        // Queued jobs are run so the panel is laid out before points are hit-tested on it. The
        // caller closes the window.
        Dispatcher.UIThread.RunJobs();
        return (window, panel);
    }

    /// <summary>Where the middle of a cell sits in the window.</summary>
    private static Point CellPoint(TimelinePanel panel, MainViewModel vm, LayerRowViewModel row, int frame)
    {
        var host = panel.FindControl<ItemsControl>("CellsHost")!;
        // Rows are taken in vm.Rows order from the top of CellsHost, each as tall as its Height. y
        // is the sum of the rows above plus half of this row's height.
        double y = vm.Rows.TakeWhile(r => r != row).Sum(r => r.Height) + row.Height / 2;
        // x is the middle of the column: with CellWidth w, frame 2 sits at 2.5w. The point is then
        // translated from the host to the window.
        return host.TranslatePoint(new Point((frame + 0.5) * vm.CellWidth, y), TopLevel.GetTopLevel(panel)!)!.Value;
    }

    [AvaloniaFact]
    public void The_Grid_Selects_By_Press_And_Drag_And_Ctrl_Wheel_Widens_The_Columns()
    {
        var vm = new MainViewModel();
        // The added layer becomes active, so a press on the bottom row must make that layer
        // active.
        vm.AddLayerCommand.Execute(null);
        var (window, panel) = ShowTimeline(vm);
        var bottom = RowOf(vm, vm.Project.Layers[0]);

        window.MouseMove(CellPoint(panel, vm, bottom, 2));
        window.MouseDown(CellPoint(panel, vm, bottom, 2), MouseButton.Left);
        // A single move with the left button held stands for the drag from cell 2 to cell 5.
        window.MouseMove(CellPoint(panel, vm, bottom, 5), RawInputModifiers.LeftMouseButton);
        window.MouseUp(CellPoint(panel, vm, bottom, 5), MouseButton.Left);

        Assert.Same(vm.Project.Layers[0], vm.ActiveLayer);
        Assert.Equal((2, 5), (vm.SelectionStart, vm.SelectionEnd));

        double width = vm.CellWidth;
        // A Ctrl+wheel of two notches widens the columns, by 4 px as the test expects.
        window.MouseWheel(CellPoint(panel, vm, bottom, 1), new Vector(0, 2), RawInputModifiers.Control);
        Assert.Equal(width + 4, vm.CellWidth);
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Wheel_Over_The_Names_Scrolls_The_Cells_And_The_Names_Stay_In_Line()
    {
        var vm = new MainViewModel();
        // Twenty-one layers are more than a 400-px window can show, so the cells can scroll.
        for (int i = 0; i < 20; i++) vm.AddLayerCommand.Execute(null);
        var (window, panel) = ShowTimeline(vm);
        var names = panel.FindControl<ScrollViewer>("NamesScroll")!;
        var cells = panel.FindControl<ScrollViewer>("CellsScroll")!;

        var over = names.TranslatePoint(new Point(names.Bounds.Width / 2, names.Bounds.Height / 2), window)!.Value;
        // A negative wheel delta over the names column scrolls down. The cells scroll, and the
        // names follow to the same offset.
        window.MouseWheel(over, new Vector(0, -2));
        Dispatcher.UIThread.RunJobs();

        Assert.True(cells.Offset.Y > 0);
        Assert.Equal(cells.Offset.Y, names.Offset.Y);
        window.Close();
        vm.Dispose();
    }

    // ---- Folders and groups ------------------------------------------------------------

    [AvaloniaFact]
    public void The_Folder_Button_Folds_A_Group_On_The_Timeline_And_Ungroup_Takes_It_Apart()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;
        var group = vm.Project.GroupNodes(new[] { a.Node, b.Node }, "Body"); // the node graph's Ctrl+G
        var (window, panel) = ShowTimeline(vm);

        // The folder button is the visible button in grid column 4 whose data context is a group
        // row.
        Button FolderButton() => panel.GetVisualDescendants().OfType<Button>()
            .First(x => x.IsVisible && x.DataContext is LayerRowViewModel { IsGroupRow: true } && Grid.GetColumn(x) == 4);
        LayerRowViewModel GroupRow() => vm.Rows.Single(r => r.IsGroupRow);
        // ▾ marks an open group and ▸ a folded one. When folded, the group's layer rows leave
        // vm.Rows.
        Assert.Equal("▾", GroupRow().FolderGlyph);
        Assert.Contains(vm.Rows, r => r.IsLayerRow && r.Layer == a);

        FolderButton().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("▸", GroupRow().FolderGlyph);
        Assert.DoesNotContain(vm.Rows, r => r.IsLayerRow && (r.Layer == a || r.Layer == b));

        FolderButton().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(vm.Rows, r => r.IsLayerRow && r.Layer == a);

        vm.Inspector.Inspect(group);
        // Ungrouping from the Inspector removes the group node and its row; the layers stay.
        vm.Inspector.UngroupCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(vm.Rows, r => r.IsGroupRow);
        Assert.False(vm.Project.Graph.IsAlive(group));
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_Group_Never_Spans_Two_Levels()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var b = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var c = vm.ActiveLayer;
        vm.Project.GroupNodes(new[] { a.Node, b.Node });

        // b already belongs to a's group, so grouping it with c would span two levels. The call
        // returns NodeId.None.
        Assert.True(vm.Project.GroupNodes(new[] { b.Node, c.Node }).IsNone);
        vm.Dispose();
    }

    // ---- The timeline's look ---------------------------------------------------------

    [AvaloniaFact]
    public void The_Look_Lays_Out_The_Grid_And_Is_Saved_In_The_Settings()
    {
        var vm = new MainViewModel();
        // The look lives in the shared settings, so the test starts from the default look.
        vm.ResetTimelineLookCommand.Execute(null);

        vm.FrameWidthSlider = 40;
        vm.RowHeightSlider = 30;
        vm.MajorEvery = 4;
        vm.CelStyleIndex = 1;
        vm.UseLayerColors = false;
        vm.ShowDrawingNumbers = false;
        vm.SetCelColorCommand.Execute("FF5BC0F8");
        // The row height set to 30 ends up as 28 after one notch shorter, which is the height the
        // Look and every row report.
        vm.ZoomTimeline(-1, vertical: true);                 // Ctrl+Shift+wheel: one notch shorter

        // Arguments follow the order of the setters above: width, row height, major interval, cel
        // style, layer colours, cel colour, drawing numbers.
        Assert.Equal(new TimelineLook(40, 28, 4, (TimelineCelStyle)1, false, 0xFF5BC0F8, false), vm.Look);
        Assert.All(vm.Rows, r => Assert.Equal(28, r.Height));
        Assert.All(vm.FrameHeaders, h => Assert.Equal(40, h.Width));
        Assert.Equal(vm.Look, SettingsService.Current.Timeline);
        // A fresh view model reads the saved look back from the settings.
        var next = new MainViewModel();                      // the next start reads it back
        Assert.Equal(vm.Look, next.Look);
        next.Dispose();

        // Resetting again leaves the default look in the settings for later view models.
        vm.ResetTimelineLookCommand.Execute(null);
        Assert.Equal(new TimelineLook(), vm.Look);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Out_Of_Range_Sizes_Clamp_And_A_Colour_That_Is_Not_Hex_Is_Ignored()
    {
        var vm = new MainViewModel();
        vm.ResetTimelineLookCommand.Execute(null);

        // 500 is clamped to MaxWidth. A hundred notches shorter stops at MinHeight.
        vm.FrameWidthSlider = 500;
        vm.ZoomTimeline(-100, vertical: true);
        // "blue" isn't hex, so the colour keeps its default.
        vm.SetCelColorCommand.Execute("blue");

        Assert.Equal(TimelineLook.MaxWidth, vm.CellWidth);
        Assert.Equal(TimelineLook.MinHeight, vm.RowHeight);
        Assert.Equal(TimelineLook.DefaultCelColor, vm.Look.CelColor);
        vm.ResetTimelineLookCommand.Execute(null);
        vm.Dispose();
    }

    // ---- Playback ------------------------------------------------------------------

    /// <summary>Plays through the frame requests the window would answer, one every 50 ms, for the given seconds.</summary>
    private static void Tick(MainViewModel vm, ref Action<TimeSpan>? pending, double seconds, ref double clock)
    {
        // The loop advances the clock 50 ms per request until the given seconds are used up. The
        // 1e-9 tolerance absorbs rounding from adding 0.05, so 1.0 s makes 20 calls, not 21, and 0
        // s makes none.
        for (double end = clock + seconds; clock < end - 1e-9 && pending is { } next; )
        {
            clock += 0.05;
            // pending is cleared before each call, so playback goes on only while the callback
            // asks for another frame. Once it stops asking, the loop ends early.
            pending = null;
            next(TimeSpan.FromSeconds(clock));
        }
    }

    [AvaloniaFact]
    public void Play_Advances_At_The_Frame_Rate_Pause_Stops_And_The_Steps_Stay_Inside()
    {
        var vm = new MainViewModel();
        Action<TimeSpan>? pending = null;
        // Frame requests are captured rather than scheduled, so the test decides when each one is
        // answered and at what time.
        vm.RequestFrame = cb => pending = cb;
        vm.AuthorFps = 12;
        vm.OutputFps = 12;
        double clock = 0;

        vm.TogglePlayCommand.Execute(null);                  // Space
        Assert.True(vm.IsPlaying);
        Tick(vm, ref pending, 0.0, ref clock);
        pending!(TimeSpan.FromSeconds(clock));               // the first tick sets the clock's zero
        Tick(vm, ref pending, 1.0, ref clock);
        // One second at 12 fps is about 12 frames. The range 10..13 allows for how the 50-ms ticks
        // fall on frame boundaries.
        Assert.InRange(vm.CurrentFrame, 10, 13);

        vm.TogglePlayCommand.Execute(null);
        Assert.False(vm.IsPlaying);
        int stopped = vm.CurrentFrame;
        // Once paused, the half second of ticks leaves the frame where it stopped.
        Tick(vm, ref pending, 0.5, ref clock);
        Assert.Equal(stopped, vm.CurrentFrame);

        vm.FirstFrameCommand.Execute(null);                  // Home
        // Stepping back from frame 0 stays at 0, and stepping on from the last frame stays at
        // FrameCount - 1.
        vm.PreviousFrameCommand.Execute(null);
        Assert.Equal(0, vm.CurrentFrame);
        vm.NextFrameCommand.Execute(null);                   // →
        Assert.Equal(1, vm.CurrentFrame);
        vm.LastFrameCommand.Execute(null);                   // End
        vm.NextFrameCommand.Execute(null);
        Assert.Equal(vm.Project.FrameCount - 1, vm.CurrentFrame);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Range_Bounds_First_Last_And_Play_And_Play_Loops_Inside_It()
    {
        var vm = new MainViewModel();
        Action<TimeSpan>? pending = null;
        vm.RequestFrame = cb => pending = cb;
        vm.AuthorFps = 12;
        vm.OutputFps = 12;
        vm.LoopRange = true;
        // ClearRange is disabled until a range is set.
        Assert.False(vm.ClearRangeCommand.CanExecute(null));

        vm.SetFrame(3);
        vm.SetRangeInCommand.Execute(null);                  // Shift+I
        vm.SetFrame(8);
        vm.SetRangeOutCommand.Execute(null);                 // Shift+O
        Assert.Equal((3, 8), (vm.Range.Start, vm.Range.End));
        // With a range set, First and Last go to the range's ends, 3 and 8, not the project's.
        vm.FirstFrameCommand.Execute(null);
        Assert.Equal(3, vm.CurrentFrame);
        vm.LastFrameCommand.Execute(null);
        Assert.Equal(8, vm.CurrentFrame);

        vm.SetFrame(15);
        // The play head sits outside the range at 15, and PlayRange jumps it to the range start.
        vm.PlayRangeCommand.Execute(null);                   // Shift+P starts at the range
        Assert.Equal(3, vm.CurrentFrame);
        double clock = 0;
        pending!(TimeSpan.Zero);
        // Forty 50-ms ticks are two seconds, about 24 frames, against a range of six frames. Play
        // must wrap several times, and every frame is checked to stay within 3..8.
        for (int i = 0; i < 40; i++)
        {
            Tick(vm, ref pending, 0.05, ref clock);
            Assert.InRange(vm.CurrentFrame, 3, 8);
        }
        vm.TogglePlayCommand.Execute(null);

        vm.MoveRangeMarker(isStart: true, 20);               // the start marker dragged past the end stops at it
        Assert.Equal(8, vm.RangeStart);
        vm.ClearRangeCommand.Execute(null);
        Assert.False(vm.HasRange);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Without_Loop_Play_Stops_At_The_Ranges_End()
    {
        var vm = new MainViewModel();
        Action<TimeSpan>? pending = null;
        vm.RequestFrame = cb => pending = cb;
        vm.AuthorFps = 12;
        vm.OutputFps = 12;
        vm.SetFrame(4);
        // Only an out point is set, so the range starts at 0. Playback without looping should stop
        // at 4.
        vm.SetRangeOutCommand.Execute(null);                 // an out point alone: the range starts at 0
        Assert.Equal((0, 4), (vm.Range.Start, vm.Range.End));
        vm.LoopRange = false;

        vm.PlayRangeCommand.Execute(null);
        double clock = 0;
        pending!(TimeSpan.Zero);
        // 1.5 s is about 18 frames, far past frame 4, so play stops by itself and the play head
        // stays at the range end.
        Tick(vm, ref pending, 1.5, ref clock);

        Assert.False(vm.IsPlaying);
        Assert.Equal(4, vm.CurrentFrame);
        vm.LoopRange = true;
        vm.Dispose();
    }

    [AvaloniaFact]
    public void Play_Speed_Cycles_And_Half_Speed_Covers_Half_The_Frames()
    {
        var vm = new MainViewModel();
        Assert.Equal("1×", vm.PlaySpeedText);
        // The speed cycles 1× → 2× → ¼× → ½×. The tooltip names the current speed.
        vm.CyclePlaySpeedCommand.Execute(null);
        Assert.Equal("2×", vm.PlaySpeedText);
        vm.CyclePlaySpeedCommand.Execute(null);
        Assert.Equal("¼×", vm.PlaySpeedText);
        vm.CyclePlaySpeedCommand.Execute(null);
        Assert.Equal(0.5, vm.PlaySpeed);
        Assert.Equal(Loc.F("tip.playspeed", "½×"), vm.PlaySpeedTip);

        Action<TimeSpan>? pending = null;
        vm.RequestFrame = cb => pending = cb;
        vm.AuthorFps = 12;
        vm.OutputFps = 12;
        vm.TogglePlayCommand.Execute(null);
        double clock = 0;
        pending!(TimeSpan.Zero);
        Tick(vm, ref pending, 1.0, ref clock);
        // At half speed one second at 12 fps covers about 6 frames. 4..7 allows for tick timing.
        Assert.InRange(vm.CurrentFrame, 4, 7);
        vm.TogglePlayCommand.Execute(null);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Fps_Menus_Set_The_Projects_Rates_And_Ignore_What_Is_Not_A_Number()
    {
        var vm = new MainViewModel();

        vm.SetAuthorFpsCommand.Execute("24");
        vm.SetOutputFpsCommand.Execute("12");
        Assert.Equal((24, 12), (vm.Project.AuthorFps, vm.Project.OutputFps));
        // FpsText shows the output rate, 12, not the authoring rate of 24.
        Assert.Equal(Loc.F("tl.fps", "12"), vm.FpsText);

        // Text that isn't a number, and a negative rate, are ignored, so both rates keep their
        // earlier values.
        vm.SetAuthorFpsCommand.Execute("fast");
        vm.SetOutputFpsCommand.Execute("-5");
        Assert.Equal((24, 12), (vm.Project.AuthorFps, vm.Project.OutputFps));
        vm.Dispose();
    }

    // ---- Onion skin ------------------------------------------------------------------

    [AvaloniaFact]
    public void The_Onion_Settings_Clamp_Pick_Colour_Pairs_And_Are_Saved()
    {
        var vm = new MainViewModel();
        bool on = vm.OnionSkin;
        vm.ToggleOnionCommand.Execute(null);                 // Ctrl+Shift+O
        Assert.Equal(!on, vm.OnionSkin);

        vm.OnionBefore = 3;
        // After is clamped to five and opacity to at least 0.1. OnionText shows the counts as −3 /
        // +5.
        vm.OnionAfter = 9;                                   // at most five
        vm.OnionOpacity = 0.01;                              // at least a tenth
        vm.PickOnionColorsCommand.Execute("1");
        // There is no colour pair 7, so the pair picked before it, 1, stays.
        vm.PickOnionColorsCommand.Execute("7");              // no such pair: kept

        Assert.Equal((3, 5, 0.1), (vm.Onion.Before, vm.Onion.After, vm.Onion.Opacity));
        Assert.Equal(OnionLook.ColorPairs[1], (vm.Onion.PreviousColor, vm.Onion.NextColor));
        Assert.Equal("−3 / +5", vm.OnionText);
        Assert.Equal(vm.Onion, SettingsService.Current.Onion);

        // The onion look is in the shared settings, so it is set back to the default.
        vm.Onion = new OnionLook();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Main_Windows_Canvas_Draws_With_The_Onion_Look_And_Morph_Options_Set()
    {
        var vm = new MainViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var canvas = window.FindControl<DrawingCanvasControl>("Canvas")!;

        // The canvas mirrors the onion look and the morph options. Changing them on the view model
        // shows up on the canvas.
        vm.OnionAfter = 4;
        vm.PickOnionColorsCommand.Execute("2");
        vm.Morph.Step = 3;

        Assert.Equal(vm.Onion, canvas.OnionLook);
        Assert.Equal(4, canvas.OnionLook.After);
        Assert.Equal(3, canvas.MorphOptions.Step);
        vm.Onion = new OnionLook();
    }

    [AvaloniaFact]
    public void The_Rows_Options_Button_Opens_The_Layer_Options_Whose_Delete_Removes_That_Layer()
    {
        var vm = new MainViewModel();
        var bottom = vm.ActiveLayer;
        vm.AddLayerCommand.Execute(null);
        var top = vm.ActiveLayer;
        var (window, panel) = ShowTimeline(vm);

        // The options button is the visible button in grid column 7 on the bottom layer's row. The
        // top layer is the active one, so the delete must act on the row's own layer.
        var options = panel.GetVisualDescendants().OfType<Button>()
            .First(b => b.IsVisible && Grid.GetColumn(b) == 7 && b.DataContext is LayerRowViewModel r && r.Layer == bottom);
        options.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();

        // The flyout isn't on the button itself but is attached to one of its ancestors; the first
        // ancestor that has one is taken.
        var name = options.GetVisualAncestors().OfType<Control>()
            .First(c => Avalonia.Controls.Primitives.FlyoutBase.GetAttachedFlyout(c) is not null);
        var flyout = (Flyout)Avalonia.Controls.Primitives.FlyoutBase.GetAttachedFlyout(name)!;
        Assert.True(flyout.IsOpen);
        // Delete is the last button in the flyout's panel. Pressing it leaves only the top layer.
        var delete = ((StackPanel)flyout.Content!).Children.OfType<Button>().Last();
        Assert.Equal(Loc.T("layer.options.delete"), delete.Content);
        delete.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(new[] { top }, vm.Project.Layers);
        window.Close();
        vm.Dispose();
    }
}
