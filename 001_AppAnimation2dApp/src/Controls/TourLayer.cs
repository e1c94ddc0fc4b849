using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using AppAnimation2d.App.Controls;
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Tour;

namespace AppAnimation2d.App.Views;

public sealed partial class TourLayer : UserControl
{
    /// <summary>One local reference image and one backdrop, no lecture.</summary>
    private static void PlaceReference(MainViewModel vm)
    {
        using var asset = Avalonia.Platform.AssetLoader.Open(new Uri(ReferenceAsset));
        using var copy = new System.IO.MemoryStream();
        asset.CopyTo(copy);

        var sheet = vm.Project.Canvas;
        var image = Rendering.ReferenceImages.Import(copy.ToArray(),
            Loc.T("tour.practice.reference"), sheet.Width, sheet.Height);
        // A null image means no reference layer, but the white backdrop is still added.
        if (image != null) vm.Project.AddImageLayer(Loc.T("tour.practice.reference"), image, 0.5f, false);
        vm.Project.AddColorCard(Loc.T("layer.background.white"), 0xFFFFFFFFu);
        // Clearing history means undo cannot remove the prepared layers as if they were the
        // reader's own edits.
        vm.Project.History.Clear();
    }

    private static async Task PlaceSoundAsync(MainViewModel vm)
    {
        var wav = TourBeep.Wav();
        var file = new Services.AudioFileData(
            Loc.T("tour.practice.sound") + ".wav", ".wav", wav);
        await vm.ImportAudioAsync([file], 0);
        vm.Project.History.Clear();
    }

    private void RestoreBrushSize()
    {
        // Each value is restored once and then forgotten, so repeated calls do nothing.
        if (_brushBefore is { } width) { if (_vm != null) _vm.BrushSize = width; _brushBefore = null; }
        if (_colorBefore is { } color) { if (_vm != null) _vm.Colors.PickFromCanvas(color); _colorBefore = null; }
    }

    /// <summary>
    /// Leaves only a finished run behind: a reader who stopped remembers
    /// their place, one who saw it through starts fresh.
    /// </summary>
    private void SaveProgress()
    {
        if (_solo) return;
        // A finished run leaves no saved place behind.
        if (_cursor.IsLastStep) { ForgetProgress(); return; }
        var chapter = _cursor.Chapter.Id;
        // Chapter and position are read now, so the later update stores the place as it was at
        // this call.
        var position = _cursor.Position;
        _ = Services.SettingsService.UpdateAsync(c =>
            c with { TourResumeChapter = chapter, TourResumePosition = position });
    }

    private static void ForgetProgress() => _ = Services.SettingsService.UpdateAsync(c =>
        c with { TourResumeChapter = null, TourResumePosition = 0 });

    private static int SavedPosition(string chapter)
    {
        var settings = Services.SettingsService.Current;
        // A saved position only counts for the chapter it was saved in; any other chapter starts
        // at 0.
        return settings.TourResumeChapter == chapter ? settings.TourResumePosition : 0;
    }

    private void ShowGuide(TourStep step)
    {
        if (step.Guide is {} guide)
        {
            Guide.Show(step.Guide, step.Tool == ToolKind.Path,
                (x, y) => SheetToHere(x, y), null);
        }
        else if (step.Goal != TourGoal.Pass && step.Target.Length > 0
                 && step.Target != "canvas")
        {
            Guide.Show(null, false, (x, y) => SheetToHere(x, y), TargetCenter);
        }
        else { Guide.Clear(); }
    }

    /// <summary>A point on the drawing in fractions of its width and height.</summary>
    private Point? SheetToHere(float x, float y)
    {
        var canvas = Services.CanvasHost.Canvas;
        if (canvas == null || _vm == null) return null;
        // Fractions are scaled by the sheet size, so 0.5 on a 1920-wide sheet is 960, then mapped
        // into this layer.
        var onSheet = canvas.SheetPoint(x * _vm.Project.Canvas.Width, y * _vm.Project.Canvas.Height);
        return canvas.TranslatePoint(onSheet, this);
    }

    /// <summary>
    /// Targets that have no object to outline still show the hand at their
    /// own centre, instead of sitting cold in the middle of the screen.
    /// </summary>
    private Point? TargetCenter()
    {
        if (_target is null || _vm is null) return null;
        if (_cursor.Step.Goal == TourGoal.SetFrame && _cursor.Step.Target == RulerTarget)
            return _target.TranslatePoint(
                new Point((_cursor.Step.Frame + 0.5) * _vm.CellWidth, _target.Bounds.Height / 2), this);
        return BoxOf(_target)?.Center;
    }

    /// <summary>
    /// Targeting someone else's panel takes that panel out.  A panel the
    /// reader opened for themselves is left open.
    /// </summary>
    private void OpenPanelFor(TourStep step)
    {
        if (step.PanelToOpen is not { } panel || _layout is null) return;
        var state = _layout.Get(panel);
        // Only what this step changed is recorded, so LeaveStep undoes that and nothing the reader
        // set up.
        if (!state.Open) { _panelOpened = panel; _layout.SetOpen(panel, true); }
        if (state.Collapsed) { _panelExpanded = panel; _layout.SetCollapsed(panel, false); }
    }

    /// <summary>
    /// Puts back what the step took out.  A reader who did the exercise
    /// wants the panel as it was - shut again if it was shut.
    /// </summary>
    private void LeaveStep()
    {
        // Whatever was outlined before is gone, so anything drawn over it belongs with it.
        _target = null;
        _others.Clear();
        _lastFocus = null;
        if (_layout is null) return;
        if (_panelExpanded is { } expanded) _layout.SetCollapsed(expanded, true);
        if (_panelOpened is { } shown) _layout.SetOpen(shown, false);
        // These are cleared so a second call does not shut a panel again.
        _panelExpanded = null;
        _panelOpened = null;
    }

    /// <summary>
    /// Finds what the step is about.  Panels are found in the live tree on
    /// purpose: the outline and the coach mark must agree with the panel
    /// that is actually showing, not with what the saved layout remembers.
    /// </summary>
    private void Locate()
    {
        if (!Card.IsVisible) return;
        var step = _cursor.Step;

        _others.Clear();
        _target = Find(step.Target);
        foreach (var id in step.Also ?? [])
            if (Find(id) is { } other) _others.Add(other);

        if (_target is { } found) found.BringIntoView();
        Place(force: true);
    }

    /// <summary>
    /// The first visible control marked with the id, or the visible panel
    /// that a "panel:" id names.
    /// </summary>
    private Control? Find(string id)
    {
        if (id.Length == 0 || _host is null) return null;
        var panel = id.StartsWith("panel:", StringComparison.Ordinal)
            ? id["panel:".Length..] : null;
        foreach (var visual in _host.GetVisualDescendants())
        {
            // Hidden controls are skipped, so a hidden duplicate of an id never wins.
            if (visual is not Control control || !visual.IsEffectivelyVisible) continue;
            var found = panel is null
                ? TourMark.GetId(control) == id
                : control is Docking.PanelView view && view.PanelId == panel;
            if (found) return control;
        }
        return null;
    }

    private Rect? BoxOf(Control? control)
    {
        if (control is null || TopLevel.GetTopLevel(control) is null) return null;
        var origin = control.TranslatePoint(default, this);
        if (origin is null) return null;
        // A 4 px margin on every side: a 100 x 20 control gives a 108 x 28 box.
        var box = new Rect(origin.Value, control.Bounds.Size).Inflate(4);
        var seen = box.Intersect(new Rect(Bounds.Size));
        // Only the part inside this layer counts, and it must be more than 2 px each way. A
        // control scrolled out of sight or squeezed to a sliver gets no outline.
        return seen.Width > 2 && seen.Height > 2 ? seen : null;
    }

    // --- layout ---

    private void OnLayoutChanged(object? sender, EventArgs e) => Place(force: false);

    /// <summary>
    /// Recomputes the outline and the card.  Runs when the step changes, the
    /// window is resized, or the layout changes - and nowhere else.  Running
    /// it again while the reader's mouse is still over the control that is
    /// being reported on is what reopens its flyout and dismisses it again.
    /// </summary>
    private void Place(bool force)
    {
        if (!Card.IsVisible) return;
        var focus = BoxOf(_target);
        // A layout event that moved neither the outline nor the window size stops here, so the
        // flyout under the reader's mouse is left alone. A forced call always goes on.
        if (!force && focus == _lastFocus && Bounds.Size == _lastSize) return;
        _lastFocus = focus;
        _lastSize = Bounds.Size;

        _otherRects.Clear();
        // Extra boxes that overlap the main outline are dropped, so the dimming cuts only one hole
        // there.
        foreach (var control in _others)
            if (BoxOf(control) is { } box && (focus is null || !box.Intersects(focus.Value)))
                _otherRects.Add(box);

        Dim.Show(focus, _otherRects);
        PlaceCard(focus);
    }

    private void PlaceCard(Rect? focus)
    {
        // The card keeps a fixed width and takes as much height as its text needs.
        Card.Measure(new Size(CardWidth, double.PositiveInfinity));
        var height = Card.DesiredSize.Height;

        // A step that takes a reader into a menu leaves room for it to open.
        var area = focus is { } f ? WithMenuRoom(f) : (TourBox?)null;
        var box = area is { } near
            ? TourPlacement.Beside(near, CardWidth, height, Bounds.Width, Bounds.Height)
            : TourPlacement.Center(CardWidth, height, Bounds.Width, Bounds.Height);
        Canvas.SetLeft(Card, box.X);
        Canvas.SetTop(Card, box.Y);
    }

    private TourBox WithMenuRoom(Rect f) => _cursor.Step.Target switch
    {
        ShapesTarget => new TourBox(f.X, f.Y, f.Width + ShapesFlyoutRoom, f.Height),
        NodeAddTarget => new TourBox(f.X, f.Y, f.Width + NodeMenuRoom, f.Height),
        AddLayerTarget => new TourBox(f.X, f.Y, f.Width + AddLayerMenuRoom, f.Height),
        SpacesTarget => new TourBox(f.X - SpacesMenuRoom, f.Y, f.Width + SpacesMenuRoom, f.Height),
        _ => new TourBox(f.X, f.Y, f.Width, f.Height),
    };

    private static readonly TimeSpan CheerTime = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan WatchTime = TimeSpan.FromMilliseconds(3500);
    private static readonly TimeSpan ResultTime = TimeSpan.FromMilliseconds(2200);
    private static readonly TimeSpan RecheckTime = TimeSpan.FromMilliseconds(400);
    /// <summary>How long a step may go without being solved before the hub offers help.</summary>
    private static readonly TimeSpan HintTime = TimeSpan.FromSeconds(7);
    /// <summary>
    /// How long the reader's hand may rest still before the demonstration
    /// stops for them - short enough to feel like being waited for, long
    /// enough that it was almost certainly considered, not wandered.
    /// </summary>
    private static readonly TimeSpan HintQuiet = TimeSpan.FromSeconds(1.5);
}
