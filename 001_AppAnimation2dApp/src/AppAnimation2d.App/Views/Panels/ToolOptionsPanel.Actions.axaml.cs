using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;

namespace AppAnimation2d.App.Views.Panels;

/// <summary>
/// In-strip tool options: TOP SELECTION SNAPS UNDER THE TOOLBAR as a full-width
/// strip above the canvas — never a floating window, never in the right rail.
/// Each group appears for its tool (Keynote's reactive Format inspector); for the
/// Anchor Point tool it gains the anchor action buttons, the Keynote/Numbers way
/// to do most point surgery discoverably.
/// </summary>
public sealed partial class ToolOptionsPanel : UserControl
{
    public ToolOptionsPanel()
    {
        InitializeComponent();
        // The fill preset chips are built in code (BuildFillPresetChip).
        FillPresetsList.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 4, LineSpacing = 4 });
        FillPresetsList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildFillPresetChip());
    }

    // DataContext may be the UserControl's own control-bar VM; the tools live on MainViewModel.
    private MainViewModel? Vm => DataContext as MainViewModel;

    // Anchor ACTIONS act on the last-selected points (handles) of the selected
    // object — so they're inert until you click one or two handles (multi-select
    // with SHIFT-click).
    private void OnAnchorAction(object? sender, RoutedEventArgs e)
    {
        // The tag is "verb" or "verb:arg"; arg is "" when there is no colon. For example, "rot:90"
        // becomes AnchorRotate(90). Numbers are parsed with the invariant culture so "1.5" reads
        // the same in every locale. An unknown verb does nothing, while a bad number or enum name
        // throws.
        var c = CanvasHost.Canvas; if (c is null) return;
        var tag = (sender as Button)?.Tag as string; if (tag is null) return;
        var parts = tag.Split(':'); var arg = parts.Length > 1 ? parts[1] : "";
        switch (parts[0])
        {
            case "rot": c.AnchorRotate(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "scale": c.AnchorScale(double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "flipx": c.AnchorFlip(true); break;
            case "flipy": c.AnchorFlip(false); break;
            case "align": c.AnchorAlign(Enum.Parse<AlignKind>(arg)); break;
            case "disth": c.AnchorDistribute(true); break;
            case "distv": c.AnchorDistribute(false); break;
            case "addmid": c.AnchorAddMidpoints(); break;
            case "delete": c.AnchorDelete(); break;
            case "close": c.AnchorToggleClosed(); break;
            case "smooth": c.AnchorToggleSmooth(); break;
            case "kind": c.AnchorConvert(Enum.Parse<AnchorKind>(arg)); break;
            case "simplify": c.AnchorSimplify(); break;
            case "selectall": c.AnchorSelectAll(); break;
        }
    }

    // Caps / joins / profile: ALWAYS SET THE STYLE DEFAULT so the next stroke matches
    // (Keynote), and apply to the selection as an undoable change.
    private void OnCapClick(object? sender, RoutedEventArgs e)
    {
        var vm = Vm; if (vm is null) return;
        // The tag must be "start:Cap" or "end:Cap"; any prefix other than "start" counts as end.
        // The style default is updated even when there is no canvas.
        var tag = (sender as Control)?.Tag as string; if (tag is null) return;
        var parts = tag.Split(':');
        var cap = Enum.Parse<StrokeCap>(parts[1]);
        bool start = parts[0] == "start";
        if (start) vm.BrushStartCap = cap; else vm.BrushEndCap = cap;
        CanvasHost.Canvas?.ChangeSelectionStyle(s => start ? s with { Start = cap } : s with { End = cap });
    }

    private void OnProfileChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The handler reacts only while the user works the combo, with the dropdown open or
        // keyboard focus inside. Index changes made from code do not restyle the selection, and -1
        // is ignored.
        var vm = Vm; if (vm is null || sender is not ComboBox cb || cb.SelectedIndex < 0 || (!cb.IsDropDownOpen && !cb.IsKeyboardFocusWithin)) return;
        vm.BrushProfileIndex = cb.SelectedIndex;
        // BrushProfile is read after the index is stored, so it reflects the new choice.
        var profile = vm.BrushProfile;
        CanvasHost.Canvas?.ChangeSelectionStyle(s => s with { Profile = profile });
    }

    // OnJoinClick: the built handler is in src/Apps/App/Views/Panels/ToolOptionsPanel.axaml.cs (the built XAML tags its buttons with StrokeJoin values, not strings).

    private void OnDashChanged(object? sender, SelectionChangedEventArgs e)
    {
        var vm = Vm; if (vm is null || sender is not ComboBox cb || cb.SelectedIndex < 0 || (!cb.IsDropDownOpen && !cb.IsKeyboardFocusWithin)) return;
        vm.BrushDashIndex = cb.SelectedIndex;
        // Same user-only guard as profiles. DashPattern is read after the index changes.
        var (dash, gap) = vm.DashPattern;
        CanvasHost.Canvas?.ChangeSelectionDash(dash, gap);
    }

    private void OnAutoTaperClick(object? sender, RoutedEventArgs e) =>
        CanvasHost.Canvas?.AutoTaperSelection();

    /// <summary>Boolean path ops (Union/Subtract/Intersect/Exclude) — 2D.4.3.</summary>
    private void OnPathfinderClick(object? sender, RoutedEventArgs e)
    {
        // The tag must be an exact PathOperation name, or Enum.Parse throws.
        if ((sender as Control)?.Tag is string tag)
            CanvasHost.Canvas?.ApplyPathfinder(Enum.Parse<Rendering.PathOperation>(tag));
    }

    // OnPresetClick: the built handler is in src/Apps/App/Views/Panels/ToolOptionsPanel.axaml.cs (the code-behind of the built ToolOptionsPanel.axaml).

    // Deform meshes (2D.4.4): Apply warps the selection by its mesh; Reject removes it.
    private void OnDeformApplyClick(object? sender, RoutedEventArgs e) =>
        CanvasHost.Canvas?.DeformApply();
    private void OnDeformRejectClick(object? sender, RoutedEventArgs e) =>
        CanvasHost.Canvas?.DeformReject();
    private void OnRemoveBoneClick(object? sender, RoutedEventArgs e)
    {
        // Undo a don't-want grid point while framing the mesh; otherwise pop a skeleton bone.
        if (CanvasHost.Canvas?.DeformRemoveDraftBone() != true)
            Vm?.RemoveLastBoneCommand.Execute(null);
    }

    // Selection group: select-all / copy / paste / duplicate / flip / ordering / delete.
    private void OnSelAllClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.SelectAll();
    private void OnSelCopyClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.CopySelection();
    private void OnSelPasteClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.PasteSelection();
    private void OnSelDuplicateClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.DuplicateSelection();
    private void OnSelDeleteClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.DeleteSelection();
    private void OnSelFlipXClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.FlipSelection(horizontal: true);
    private void OnSelFlipYClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.FlipSelection(horizontal: false);
    private void OnSelFrontClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.ReorderSelection(toFront: true);
    private void OnSelBackClick(object? sender, RoutedEventArgs e) => CanvasHost.Canvas?.ReorderSelection(toFront: false);

}
