/*
 * Checks how several panels render and respond in the headless Avalonia host: the Feel panel's
 * chosen cards, the Morph tool's options, a group row with the Inspector's ungroup button,
 * coloured and numbered timeline cells, and the naming and reuse of drawings in the Drawings
 * panel. Show hosts a control in a shown window and drains dispatcher work first. Line and Shape
 * build sealed strokes that the tests paste into cels. Assertions cover both the visual tree found
 * and the project behind MainViewModel, and two tests save and reload a project file to see what
 * survives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.App.Views.Panels;
using AppAnimation2d.Core;

namespace AppAnimation2d.Tests;

/// <summary>Follow-ups to the Feel panel and the groups found by running them in the program: what the Feel panel
/// shows as chosen, the group row's fold arrow, and the Inspector's ungroup button; then the timeline's look on its
/// cells and a drawing's rename in the Drawings panel.</summary>
public class TimelineFollowUpTests
{
    private static Window Show(Control content)
    {
        // Running queued dispatcher jobs lets bindings and templates apply before a caller walks
        // the visual tree.
        var window = new Window { Width = 1200, Height = 900, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static Stroke Line()
    {
        // A two-point open line, sealed once its points are in, used wherever a cel only needs
        // some drawing.
        var line = new Stroke(0xFF000000, 4, false);
        line.Add(new StrokePoint(10, 10));
        line.Add(new StrokePoint(90, 60));
        line.Seal();
        return line;
    }

    /// <summary>
    /// Finds the visible "feelcard" button whose DataContext is the given item by reference. First
    /// throws when there is none, which fails the test instead of returning null.
    /// </summary>
    private static Button ButtonFor(Control root, object dataContext) => root.GetVisualDescendants().OfType<Button>()
        .First(b => b.IsVisible && b.Classes.Contains("feelcard") && ReferenceEquals(b.DataContext, dataContext));

    [AvaloniaFact]
    public void The_Feel_Panel_Shows_The_Picked_Curve_And_Channel_As_Chosen()
    {
        var vm = new MainViewModel();
        var layer = vm.ActiveLayer;
        // Keys at frames 0 and 8 give the layer something the Feel panel can show once the
        // Inspector inspects the layer's node at frame 0.
        layer.SetKey(0, 0, 0);
        layer.SetKey(8, 100, 0);
        vm.SetFrame(0);
        vm.Inspector.Inspect(layer.Node);
        var feel = vm.Inspector.Feel;
        var panel = new FeelPanel { DataContext = feel };
        // Putting the brush in the panel's own resources makes the chosen look resolve to a known
        // colour to compare against.
        panel.Resources["AppAccentWashBrush"] = Brushes.Gold;   // the theme's wash for a chosen card
        var window = Show(panel);

        // The picked card's curve differs from the X curve of the key at frame 0, so Pick really
        // changes the choice. Any other card serves as the unchosen one.
        var picked = feel.Cards.First(c => c.Curve != layer.KeyAt(0)!.CurveOf(MotionChannel.X));
        var other = feel.Cards.First(c => c != picked);
        feel.Pick(picked);
        Dispatcher.UIThread.RunJobs();

        var chosen = Colors.Gold;
        // Look reads a button's background as a solid colour, or null for any other brush. The
        // picked card and the selected channel must show Gold, and the other card must not.
        Color? Look(object item) => (ButtonFor(panel, item).Background as ISolidColorBrush)?.Color;
        Assert.Equal(chosen, Look(picked));
        Assert.NotEqual(chosen, Look(other));
        Assert.Equal(chosen, Look(feel.Channels.First(c => c.IsSelected)));
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Morph_Options_Show_No_Unfilled_Placeholder()
    {
        var vm = new MainViewModel();
        // With the Morph tool chosen, the options must show the steps label and no visible text
        // still holding "{0}".
        vm.Tool = ToolKind.Morph;
        var options = new ToolOptionsPanel { DataContext = vm };
        var window = Show(options);

        var shown = options.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).ToList();
        Assert.Contains(shown, t => t.Text == Loc.T("morph.steps"));
        Assert.DoesNotContain(shown, t => t.Text?.Contains("{0}") == true);
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void The_Morph_Options_Pair_By_Order_And_Keep_The_First_Colours()
    {
        var vm = new MainViewModel();
        vm.Tool = ToolKind.Morph;
        var layer = vm.ActiveLayer;
        // the same order on both frames, the places swapped: by position the square would turn into the circle
        layer.PasteCel(0, [Shape(0xFFFF0000, 100, round: false), Shape(0xFF0000FF, 700, round: true)]);
        // Both frames list the square first. The square goes from left 100 to left 700 with a new
        // colour, while the circle goes from 700 to 100.
        layer.PasteCel(5, [Shape(0xFF00FF00, 700, round: false), Shape(0xFF0000FF, 100, round: true)]);
        var options = new ToolOptionsPanel { DataContext = vm };
        var window = Show(options);

        // The options are set through the panel's own RadioButton and CheckBox, found by their
        // localized labels, so the result also depends on those controls reaching the morph
        // settings.
        options.GetVisualDescendants().OfType<RadioButton>().Single(r => Equals(r.Content, Loc.T("morph.pairing.order"))).IsChecked = true;
        options.GetVisualDescendants().OfType<CheckBox>().Single(c => Equals(c.Content, Loc.T("morph.blendcolor"))).IsChecked = false;
        vm.SetFrame(0);
        vm.MorphCelsCommand.Execute(null);

        // Frame 2's first stroke must keep frame 0's exact colour because blending is off. Its
        // mean x starts near 200 and ends near 800 when paired with the square, so it can fall
        // between 300 and 700; paired by position with the circle at 100, it would stay near 200.
        var square = layer.PeekCel(2)!.Strokes[0].Snapshot();
        Assert.Equal(0xFFFF0000, square.Color);
        Assert.InRange(square.Points.Average(p => p.X), 300f, 700f);   // on its way to the right
        window.Close();
        vm.Dispose();
    }

    private static Stroke Shape(uint color, float left, bool round)
    {
        // A closed rectangle or ellipse outline for a 200 by 200 box from y 100 to 300, with its
        // left edge at the given x.
        var box = new Box(left, 100, left + 200, 300);
        var shape = new Stroke(color, 4, false, closed: true);
        foreach (var point in round ? ShapeFactory.Ellipse(box) : ShapeFactory.Rectangle(box)) shape.Add(point);
        shape.Seal();
        return shape;
    }

    [AvaloniaFact]
    public void A_Group_Row_Shows_Its_Fold_Arrow_Alone_And_The_Inspectors_Ungroup_Button_Says_Ungroup()
    {
        var vm = new MainViewModel();
        var a = vm.ActiveLayer;
        // A second layer lets GroupNodes gather two nodes into one group named Body, which yields
        // exactly one group row.
        vm.AddLayerCommand.Execute(null);
        var group = vm.Project.GroupNodes(new[] { a.Node, vm.ActiveLayer.Node }, "Body");
        var timeline = new TimelinePanel { DataContext = vm };
        var window = Show(timeline);

        // column 4 of a group row holds the fold arrow; the kind mark stays for the other structure rows
        var groupRow = vm.Rows.Single(r => r.IsGroupRow);
        // TextBlocks in column 4 whose parent is a Grid and that belong to the group row are its
        // kind marks. All must be hidden, while a visible button in that column is the fold arrow.
        var marks = timeline.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => Grid.GetColumn(t) == 4 && t.Parent is Grid && ReferenceEquals(t.DataContext, groupRow)).ToList();
        Assert.NotEmpty(marks);
        Assert.All(marks, t => Assert.False(t.IsVisible));
        Assert.Contains(timeline.GetVisualDescendants().OfType<Button>(),
            b => b.IsVisible && Grid.GetColumn(b) == 4 && ReferenceEquals(b.DataContext, groupRow));
        window.Close();

        vm.Inspector.Inspect(group);
        var inspector = new InspectorView { DataContext = vm.Inspector };
        window = Show(inspector);
        // Inspecting the group must show exactly one visible button bound to UngroupCommand, and
        // it must carry the ungroup label.
        var ungroup = inspector.GetVisualDescendants().OfType<Button>()
            .Single(b => b.IsVisible && ReferenceEquals(b.Command, vm.Inspector.UngroupCommand));
        Assert.Equal(Loc.T("node.ctx.ungroup"), ungroup.Content);

        ungroup.Command!.Execute(ungroup.CommandParameter);   // what the button's click runs
        Dispatcher.UIThread.RunJobs();
        // Ungrouping leaves the group node no longer alive in the project graph.
        Assert.False(vm.Project.Graph.IsAlive(group));
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_Chosen_Cel_Colour_Paints_The_Drawn_Cells_And_Hash_Numbers_Them()
    {
        var vm = new MainViewModel();
        // The line is pasted at frame 2, away from the current frame, so the cell's background
        // comes from the chosen colour.
        vm.ActiveLayer.PasteCel(2, [Line()]);
        var timeline = new TimelinePanel { DataContext = vm };
        var window = Show(timeline);

        // The colour is given as eight hex digits, and the cell's Border must show
        // Color.FromUInt32 of the same digits.
        vm.SetCelColorCommand.Execute("FF5BC0F8");   // a chip of the look flyout; "#" is on by default
        Dispatcher.UIThread.RunJobs();

        var cel = vm.Rows.Single(r => r.IsLayerRow && ReferenceEquals(r.Layer, vm.ActiveLayer)).Cells[2];   // off the selected current frame
        var shown = timeline.GetVisualDescendants().Where(v => ReferenceEquals(v.DataContext, cel)).ToList();
        Assert.Contains(shown.OfType<Border>(), b => (b.Background as ISolidColorBrush)?.Color == Color.FromUInt32(0xFF5BC0F8));
        // With numbering on, the layer's only drawing is labelled 1.
        Assert.Contains(shown.OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "1");
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_Drawing_Renamed_In_Its_Card_Takes_The_Name()
    {
        var vm = new MainViewModel();
        vm.ActiveLayer.PasteCel(0, [Line()]);
        var panel = new DrawingsPanel { DataContext = vm };
        var window = Show(panel);

        var card = panel.GetVisualDescendants().OfType<Button>().Single(b => b.DataContext is DrawingItemViewModel);
        // Rename is reached through the card's context menu. The menu is opened, Click is raised
        // on the Rename item, and jobs are run, which must leave one visible, focused TextBox on
        // the card.
        card.ContextMenu!.Open(card);
        Dispatcher.UIThread.RunJobs();
        var rename = card.ContextMenu.Items.OfType<MenuItem>().Single(m => Equals(m.Header, Loc.T("node.ctx.rename")));
        rename.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var name = card.GetVisualDescendants().OfType<TextBox>().Single(t => t.IsVisible);
        Assert.True(name.IsFocused);
        name.Text = "Walk";
        // Pressing Enter commits the typed name to the layer's first drawing in the project.
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("Walk", vm.Project.LayerDrawings(vm.ActiveLayer.Node)[0].Name);
        window.Close();
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task A_Renamed_Drawing_Reopens_As_One_Card_Each_With_Its_Name()
    {
        var vm = new MainViewModel();
        // Frames 0, 1 and 2 get one, two and three lines, so the panel lists three distinct
        // drawings. Only the first is renamed, through BeginEdit, EditText and CommitRename.
        for (int f = 0; f < 3; f++) vm.ActiveLayer.PasteCel(f, [.. Enumerable.Range(0, f + 1).Select(_ => Line())]);   // three different drawings
        var drawings = vm.Drawings;
        drawings.SetShown(true);
        var walk = drawings.Items[0];
        walk.BeginEdit();
        walk.EditText = "Walk";
        drawings.CommitRename(walk);

        var path = Path.Combine(FilesJob.Folder(), "walk.a2d");
        await ProjectFile.SaveAsync(vm.Project, path);
        // Assigning the loaded project rebuilds the Drawings list from the file.
        vm.Project = await ProjectFile.LoadAsync(path);   // what Open does, without the recent list

        // After reloading, the renamed drawing keeps its name, the other two fall back to numbered
        // labels, and none is marked unused.
        Assert.Equal(["Walk", Loc.F("drawings.item", 2), Loc.F("drawings.item", 3)], drawings.Items.Select(i => i.Label));
        Assert.DoesNotContain(drawings.Items, i => i.Detail == Loc.T("drawings.unused"));
        vm.Dispose();
    }

    [AvaloniaFact]
    public async Task A_Drawing_Placed_Again_Further_On_Reopens_As_One_Drawing_Still_Held_On_Both_Frames()
    {
        var vm = new MainViewModel();
        vm.ActiveLayer.PasteCel(0, [Line()]);            // A
        vm.ActiveLayer.PasteCel(2, [Line(), Line()]);    // B
        var drawings = vm.Drawings;
        drawings.SetShown(true);
        // With the current frame at 4, applying A's card places A there a second time.
        vm.CurrentFrame = 4;
        drawings.ApplyCommand.Execute(drawings.Items[0]);   // A placed again from its card

        var path = Path.Combine(FilesJob.Folder(), "again.a2d");
        await ProjectFile.SaveAsync(vm.Project, path);
        vm.Project = await ProjectFile.LoadAsync(path);

        // Two items after reloading mean frame 4 came back as drawing A rather than as a third
        // drawing.
        Assert.Equal(2, drawings.Items.Count);
        var layer = vm.ActiveLayer;
        // before holds frame 0's strokes from ahead of the edit, and FinishRetouch takes it with
        // the layer and frame. Frame 4 then having two strokes shows the edit reached both frames
        // that hold A.
        Stroke[] before = [.. layer.PeekCel(0)!.Strokes];
        layer.Cel(0).Add(Line());                        // a stroke added to A on frame 1, as the canvas's retouch ends it
        vm.Project.FinishRetouch(layer, 0, before);
        Assert.Equal(2, layer.PeekCel(4)!.Strokes.Count);
        vm.Dispose();
    }

    [AvaloniaFact]
    public void A_Tag_Given_To_A_Layer_Colours_Its_Drawn_Cells()
    {
        var vm = new MainViewModel();
        vm.ActiveLayer.PasteCel(2, [Line()]);
        var row = vm.Rows.Single(r => r.IsLayerRow && ReferenceEquals(r.Layer, vm.ActiveLayer));

        // Applying the row's second tag chip sets TagColor, and the drawn cell at frame 2 fills
        // with that colour.
        row.TagChips[1].ApplyCommand.Execute(null);   // a swatch of the layer options' Tag row; "Tag" is on by default

        Assert.Equal(Color.FromUInt32(row.TagColor), (row.Cells[2].Fill as ISolidColorBrush)?.Color);
        vm.Dispose();
    }
}
