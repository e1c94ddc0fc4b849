using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using AppAnimation2d.Core;
using Loc = AppAnimation2d.App.Localization.Loc;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core.Deform;
using CommunityToolkit.Mvvm.Input;
using System.Buffers;
using System.Globalization;
using System.Resources;
using AppAnimation2d.Core.Story;
using AppAnimation2d.Rendering;
using SkiaSharp;
using MediaMatrix = Avalonia.Matrix;
using MediaPoint = Avalonia.Point;
using MediaRect = Avalonia.Rect;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// 2D animation canvas: a fixed sheet in the middle, fitted to the space the viewport
/// hands it; the view pans freely and the viewport can turn it about its centre
/// </summary>
public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    public event Action? ShadeMissed;

    // Selection as the canvas knows it - what the outliner filters to (Bucket in selection)
    public IReadOnlyList<Stroke> SelectedStrokes => [.. _selection];
    public Box? SelectionBounds => SelectionTools.Bounds(_selection);

    public ShadeMode ShadeMode { get => GetValue(ShadeModeProperty); set => SetValue(ShadeModeProperty, value); }
    public bool ShadeCut { get => GetValue(ShadeCutProperty); set => SetValue(ShadeCutProperty, value); }
    public bool ShadeOneColor { get => GetValue(ShadeOneColorProperty); set => SetValue(ShadeOneColorProperty, value); }

    /// <summary>
    /// Tracing shade exists only on BottomLine, and Cut overrides the chosen mode. Every other
    /// category gets the default.
    /// </summary>
    private StrokeShade DrawShade =>
        DrawArt == ArtLayer.BottomLine
            ? new StrokeShade(ShadeCut ? ShadeMode.Cut : ShadeMode, 0, 0)
            : default;

    /// <summary>New tracing follows the line it sits on, unless Cut forces a cut</summary>
    private StrokeShade ShadeAt(DrawingDocument? cel, float x, float y) =>
        DrawArt != ArtLayer.BottomLine || ShadeCut ? DrawShade
        : cel != null && ShadeTarget.TryAt(cel.Strokes, x, y, ShadeMode, ShadeOneColor,
            out var shade) ? shade
        : DrawShade;

    /// <summary>One-color follows the stroke underneath's own area when it can</summary>
    private Stroke Shaded(DrawingDocument? cel, Stroke stroke)
    {
        // The stroke is left as drawn unless it is a non-eraser BottomLine stroke, not cut, with
        // one-color on and a shade that clips all.
        if (cel == null || stroke.Art != ArtLayer.BottomLine || stroke.IsEraser
            || stroke.Shade.IsCut || !ShadeOneColor || !stroke.Shade.ClipsAll) return stroke;
        var pts = stroke.Snapshot().Points;
        if (pts.Length == 0) return stroke;
        var (cx, cy) = Center(pts);
        // The first point is tried, then the centroid. If neither lands on a line, ShadeMissed is
        // raised and the stroke keeps its shade.
        if (!ShadeTarget.TryAt(cel.Strokes, pts[0].X, pts[0].Y, stroke.Shade.Mode,
                true, out var shade)
            && !ShadeTarget.TryAt(cel.Strokes, cx, cy, stroke.Shade.Mode,
                true, out shade))
        {
            ShadeMissed?.Invoke();
            return stroke;
        }
        return stroke.Derive(shade: shade);
    }

    /// <summary>
    /// Callers pass at least one point; an empty span would give NaN from 0/0.
    /// </summary>
    private static (float X, float Y) Center(ReadOnlySpan<StrokePoint> pts)
    {
        float sx = 0, sy = 0;
        foreach (var p in pts) { sx += p.X; sy += p.Y; }
        return (sx / pts.Length, sy / pts.Length);
    }

    private IBrush LabelBrush => ThemePaint.Brush(this, "AppTextSoftBrush");
    private IBrush LabelWarn => ThemePaint.Brush(this, "AppOrangeTextBrush");

    private CanvasViewport? Viewport => Parent as CanvasViewport;
    private bool IsRotated => Viewport is { Rotation: not 0 };

    /// <summary>The screen portion the viewport is actually showing: when rotated,
    /// the viewport's own size centred on the canvas</summary>
    private MediaRect VisibleArea
    {
        get
        {
            var vp = Viewport;
            // Unrotated, the whole control is visible. Rotated, the visible part is the viewport's
            // own rectangle centred in this control: a 1000-wide control in an 800-wide viewport
            // shows x from 100 to 900.
            if (vp == null || !IsRotated) return new MediaRect(Bounds.Size);
            var face = vp.Bounds.Size;
            return new MediaRect(
                (Bounds.Width - face.Width) / 2, (Bounds.Height - face.Height) / 2,
                face.Width, face.Height);
        }
    }

    private void KeepCenter(Size before, Size after)
    {
        // Sizes under 10 are treated as not yet laid out and left alone. Otherwise the pan shifts
        // by half the growth to keep the centre: going from 800 to 1000 wide moves it 100 right.
        if (before.Width < 10 || before.Height < 10) return;
        _pan += new MediaPoint((after.Width - before.Width) / 2, (after.Height - before.Height) / 2);
        InvalidateVisual();
    }

    private void DrawSheetLabel(DrawingContext context)
    {
        if (Settings is not { } s) return;
        // Transparent export is flagged in the label
        var transparent = Project?.ExportsTransparent ?? s.IsTransparent;
        var aspect = CanvasPresets.AspectOf(s.Width, s.Height);
        var text = string.Create(CultureInfo.InvariantCulture, $"{s.Width} × {s.Height}  ·  {aspect}")
            + (transparent ? "  ·  " + Loc.T("canvas.sheet.transparent") : "");
        // Sketch mode: the sketch's own label leads
        if (SketchMode) { var sketchLabel = SketchLabel; if (sketchLabel != null) text = sketchLabel + "  ·  " + text; }
        // Edit mode: the note on the frame being edited follows
        if (!SketchMode)
        {
            var edit = EditFrameNote();
            if (edit != null) text += "  ·  " + edit;
        }
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, LabelFont, 11, transparent ? LabelWarn : LabelBrush);
        var spot = LabelSpot(ft.Height, s.Height);
        // A backing plate is drawn only when the label sits lower than the sheet's top, that is
        // below the sheet or over its corner.
        if (spot.Y > _pan.Y) context.DrawRectangle(ThemePaint.Brush(this, "AppCanvasHudBrush"), null,
            new MediaRect(spot.X - 4, spot.Y - 2, ft.Width + 8, ft.Height + 4),
            4, 4);
        context.DrawText(ft, spot);
    }

    /// <summary>Where the sheet label sits: above the sheet when there is room,
    /// else below it; failing both it floats over the sheet's own corner</summary>
    private MediaPoint LabelSpot(double labelHeight, int sheetHeight)
    {
        var x = Math.Max(_pan.X, RulerInset + 6);   // a sheet running under the left ruler keeps its label in view
        var above = _pan.Y - labelHeight - 10;
        // Above needs room under the top ruler, and below needs the label to fit inside the
        // control. Otherwise it floats 8 px into the sheet's top-left corner.
        if (above >= RulerInset + 2) return new MediaPoint(x, above);
        var below = _pan.Y + sheetHeight * Zoom + 8;
        return below + labelHeight <= Bounds.Height - 2 ? new MediaPoint(x, below)
            : new MediaPoint(x + 8, _pan.Y + 8);
    }

    private void WarnIfOutside(Stroke stroke)
    {
        // This warns once: the flag latches on the first stroke found outside, and later strokes
        // are not checked.
        if (_warnedOutside || Settings is not { } s) return;
        var pts = stroke.Snapshot().Points;
        for (var k = 0; k < pts.Count; k++)
        {
            var p = LayerToSheet(ActiveLayer!, new MediaPoint(pts[k].X, pts[k].Y));
            // The edges count as inside, so a point exactly at Width or Height does not warn.
            if (!(p.X >= 0 && p.Y >= 0 && p.X <= s.Width && p.Y <= s.Height))
            {
                _warnedOutside = true;
                DrewOutsideSheet?.Invoke();
                return;
            }
        }
    }


    public bool SketchMode { get => GetValue(SketchModeProperty); set => SetValue(SketchModeProperty, value); }
    public string? SketchLabel { get => GetValue(SketchLabelProperty); set => SetValue(SketchLabelProperty, value); }
    public bool AnimaticView { get => GetValue(AnimaticViewProperty); set => SetValue(AnimaticViewProperty, value); }

    /// <summary>The storyboard panel at the playhead, framed by its camera</summary>
    private List<DrawItem> BuildAnimaticItems(AnimationProject project)
    {
        var items = new List<DrawItem>(1);
        var story = project.Storyboard;
        var p = story.PanelAt(CurrentFrame);
        if (p < 0) return items;
        var drawing = story.PeekDrawing(story.Panels[p].Id);
        if (drawing is not { Strokes.Count: > 0 }) return items;
        // The pan/zoom eases across the frame - the filmed glide
        var camera = StoryFraming.At(project, CurrentFrame + (float)CurrentSubFrame);
        items.Add(new DrawItem(drawing.Snapshot(story.SketchLayer.LinkedPalette), null, camera, 1f, null, 0u, null, null, null, null, null));
        return items;
    }

    private List<DrawItem> BuildSketchItems()
    {
        var items = new List<DrawItem>(1);
        // Only the active layer's live drawing
        if (ActiveLayer is { } layer) AddLive(items, layer);
        return items;
    }
    // Smooth lines while drawing - Pencil Smoothing under the cursor,
    // fitted simplification of each smoothed line as it lands
    public bool PencilSmooth { get => GetValue(PencilSmoothProperty); set => SetValue(PencilSmoothProperty, value); }
    private bool IsSmoothing => Tool == ToolKind.Pencil && PencilSmooth;

    /// <summary>The cursor trail for Smooth, its width fixed on screen</summary>
    private Stroke SmoothTrailStroke() => new(unchecked((uint)0x553D9BFF),
        (float)(36 / ViewScale()), false, art: DrawArt);

    private void ApplySmooth(DrawingDocument cel, Stroke trail)
    {
        var tp = trail.Snapshot().Points;
        var tGuides = new System.Numerics.Vector2[tp.Length];
        for (var k = 0; k < tp.Length; k++) tGuides[k] = new(tp[k].X, tp[k].Y);
        // The reach is half the trail width, so the strokes under the drawn trail are the ones
        // smoothed.
        var reach = (float)(18 / ViewScale());
        var (scale, detail) = FitScale(Pencil.Smoothing);
        var moved = new Dictionary<Stroke, Stroke>();
        foreach (var s in cel.Strokes)
        {
            // Erasers, fills and other categories are never smoothed.
            if (s.IsEraser || s.Fill || s.Art != DrawArt) continue;
            // Whole-stroke pass (not per-point): dense lines keep their points,
            // so the drag stays smooth and the smoothed result survives a
            // second pass
            var snap = s.Snapshot();
            var pts = PathEdit.Dense(snap);
            // Strokes the trail did not reach are skipped, so they are neither changed nor
            // simplified again.
            if (!PathEdit.Touches(pts, tGuides, reach)) continue;
            var smoothed = PathEdit.Smooth(pts, snap.Closed, tGuides, reach, 6);
            // A smoothed line wants simplifying like a fresh one,
            // or it comes back choked with points
            moved[s] = StrokeFinish.Simplify(s.WithPoints(smoothed), true, scale, detail);
        }
        // All changed strokes are replaced in one call; nothing happens when the trail touched
        // none.
        if (moved.Count > 0) cel.ReplaceStrokes(moved, false);
    }

    // Ghost of the storyboard panel at the playhead, under the drawing
    public bool StoryGhost { get => GetValue(StoryGhostProperty); set => SetValue(StoryGhostProperty, value); }
    public StoryGhostLook StoryGhostLook { get => GetValue(StoryGhostLookProperty); set => SetValue(StoryGhostLookProperty, value); }
    private static bool RegisterStoryGhost()
    {
        AffectsRender<DrawingCanvasControl>(StoryGhostProperty, StoryGhostLookProperty);
        return true;
    }
    private bool ShowsStoryGhost => StoryGhost && !SketchMode && !AnimaticView && !IsPlaying;

    private void AddStoryGhost(List<DrawItem> items, AnimationProject project)
    {
        var story = project.Storyboard;
        var p = story.PanelAt(CurrentFrame);
        if (p < 0) return;
        var drawing = story.PeekDrawing(story.Panels[p].Id);
        if (drawing is not { Strokes.Count: > 0 }) return;
        var picture = GhostPicture(drawing.Snapshot(), project.Canvas);
        var camera = StoryFraming.At(project, CurrentFrame + (float)CurrentSubFrame);
        items.Add(new DrawItem(Array.Empty<StrokeSnapshot>(), null, camera, 1f, null, 0u, null, null, null, picture, null));
    }

    private SKPicture GhostPicture(StrokeSnapshot[] strokes, CanvasSettings sheet)
    {
        var look = StoryGhostLook;
        // The picture is reused while the snapshot array is the same reference and the look is
        // unchanged. A different array records it again.
        if (_ghostPicture != null && strokes == _ghostSource && look == _ghostLook) return _ghostPicture;
        using var rec = new SKPictureRecorder();
        // Margin of one sheet on every side
        var margin = new SKRect(-sheet.Width, -sheet.Height, sheet.Width * 2, sheet.Height * 2);
        var canvas = rec.BeginRecording(margin);
        // look.Color is packed as 0xRRGGBB, and its alpha comes from look.Alpha instead.
        var color = new SKColor((byte)(look.Color >> 16), (byte)(look.Color >> 8), (byte)look.Color,
            look.Alpha);
        _ghostRenderer.Draw(canvas, strokes, color);
        _ghostPicture = rec.EndRecording();
        _ghostSource = strokes;
        _ghostLook = look;
        return _ghostPicture;
    }

    public int BrushSwatchId { get => GetValue(BrushSwatchIdProperty); set => SetValue(BrushSwatchIdProperty, value); }
    // Shape tool: separate stroke/fill swatches, stroke on/off
    public int ShapeStrokeSwatchId { get => GetValue(ShapeStrokeSwatchIdProperty); set => SetValue(ShapeStrokeSwatchIdProperty, value); }
    public int ShapeFillSwatchId { get => GetValue(ShapeFillSwatchIdProperty); set => SetValue(ShapeFillSwatchIdProperty, value); }
    public bool ShapeStroke { get => GetValue(ShapeStrokeProperty); set => SetValue(ShapeStrokeProperty, value); }
    // Per-shape colours; null = brush colour
    public Avalonia.Media.Color? ShapeStrokeColor { get => GetValue(ShapeStrokeColorProperty); set => SetValue(ShapeStrokeColorProperty, value); }
    public Avalonia.Media.Color? ShapeFillColor { get => GetValue(ShapeFillColorProperty); set => SetValue(ShapeFillColorProperty, value); }
    /// <summary>
    /// A shape colour left null falls back to the brush colour and the brush swatch together, so
    /// colour and swatch id always agree.
    /// </summary>
    private Stroke NewShapeStroke(bool closed = false) => new(
        (ShapeStrokeColor ?? BrushColor).ToUInt32(), (float)BrushSize, isEraser: false,
        fill: ShapeFilled, fillColor: (ShapeFillColor ?? BrushColor).ToUInt32(), outline: ShapeStroke,
        swatchId: ShapeStrokeColor is { } ? ShapeStrokeSwatchId : BrushSwatchId,
        fillSwatchId: ShapeFillColor is { } ? ShapeFillSwatchId : BrushSwatchId,
        closed: closed, style: ShapeLineStyle, art: DrawArt, shade: DrawShade);
    // Shape line style, like pen cap/join
    public StrokeStyle ShapeLineStyle { get => GetValue(ShapeLineStyleProperty); set => SetValue(ShapeLineStyleProperty, value); }

    /// <summary>The selection gets the chosen shape fill or stroke colour
    /// (Shape tool only)</summary>
    public void ApplyShapeColor(bool fill)
    {
        // Shape colours apply only with the Shape tool and a selection.
        if (Tool != ToolKind.Shape || !HasSelection) return;
        if (fill) ApplyStyleToSelection(s => s.Derive(fillColor: (ShapeFillColor ?? BrushColor).ToUInt32(),
            fillSwatchId: ShapeFillColor is { } ? ShapeFillSwatchId : BrushSwatchId));
        else ApplyStyleToSelection(s => s.Derive(color: (ShapeStrokeColor ?? BrushColor).ToUInt32(),
            swatchId: ShapeStrokeColor is { } ? ShapeStrokeSwatchId : BrushSwatchId));
    }

    public ArtLayer DrawArt { get => GetValue(DrawArtProperty); set => SetValue(DrawArtProperty, value); }
    public bool PolylineSmooth { get => GetValue(PolylineSmoothProperty); set => SetValue(PolylineSmoothProperty, value); }
    public bool PressureSensitive { get => GetValue(PressureSensitiveProperty); set => SetValue(PressureSensitiveProperty, value); }
    public bool EraseWholeStrokes { get => GetValue(EraseWholeStrokesProperty); set => SetValue(EraseWholeStrokesProperty, value); }
    private bool IsWholeEraser => Tool == ToolKind.Eraser && EraseWholeStrokes;

    private void EraseWholeAt(Layer layer, MediaPoint screen)
    {
        var cel = layer.PeekCel(FrameOf(layer));
        if (cel == null) return;
        var loc = ToLocal(screen, false);
        var hits = new List<Stroke>();
        // Each stroke is hit-tested alone, with half the brush size as reach. Hits are collected
        // first and removed in one call after the loop.
        foreach (var s in cel.Strokes)
            if (SelectionTools.HitTest(new List<Stroke> { s }, (float)loc.X, (float)loc.Y,
                    (float)(BrushSize / 2)) != null) hits.Add(s);
        if (hits.Count > 0) cel.RemoveStrokes(hits);
    }

    // ----- tour API: steps the same paths a real press takes

    public MediaPoint SheetPoint(float x, float y) => SheetToScreen(x, y);

    /// <summary>The draft structure while the deform session is drafting; otherwise null</summary>
    public RigData? DraftRig => _deformRole != RigRole.Draft ? null : _draftStructure;

    public void TourDrawShape(MediaPoint from, MediaPoint to)
    {
        if (ActiveLayer is not { } layer) return;
        // _dragStart is set first, since BuildDragShape takes only the end point.
        _dragStart = SheetToLayer(layer, from);
        var shape = BuildDragShape(SheetToLayer(layer, to), KeyModifiers.None);
        if (shape == null) return;
        var cel = layer.Cel(FrameOf(layer));
        cel.Add(Shaded(cel, shape));
        InvalidateVisual();
    }

    public void TourAddRing(MediaPoint from, MediaPoint to) => TourAddStroke(
        ShapeFactory.Ellipse(new Box((float)from.X, (float)from.Y, (float)to.X, (float)to.Y)), closed: true);

    public void TourAddPath(bool straight, params MediaPoint[] sheet)
    {
        var points = new StrokePoint[sheet.Length];
        for (var k = 0; k < sheet.Length; k++)
            points[k] = new StrokePoint((float)sheet[k].X, (float)sheet[k].Y, 1f, !straight, null);
        TourAddStroke(points, closed: false);
    }

    /// <summary>Keys the active layer at its frame with the offset from→to</summary>
    public void TourMoveLayer(MediaPoint from, MediaPoint to) =>
        ActiveLayer?.SetKey(FrameOf(ActiveLayer), (float)(to.X - from.X), (float)(to.Y - from.Y));

    private void TourAddStroke(StrokePoint[] points, bool closed)
    {
        if (ActiveLayer is not { } layer) return;
        var stroke = new Stroke(BrushColor.ToUInt32(), (float)BrushSize, false, closed: closed, art: DrawArt);
        foreach (var p in points) stroke.Add(p);
        // The stroke is sealed only once every point is in.
        stroke.Seal();
        var cel = layer.Cel(FrameOf(layer));
        cel.Add(stroke);
        InvalidateVisual();
    }

    public void TourFill(MediaPoint sheet)
    {
        if (ActiveLayer is { } layer) BucketClick(layer, SheetToScreen((float)sheet.X, (float)sheet.Y));
    }

    /// <summary>Adds a bone from→to as the Bones tool does, opening the
    /// deform session and seeding its structure first</summary>
    public void TourAddBone(MediaPoint from, MediaPoint to)
    {
        // The session is opened and seeded first, so the rig exists before a bone is added.
        RefreshDeformSession(true);
        if (_deformRig is not { } rig || ActiveLayer is not { } layer) return;
        // This converts nine screen pixels to world units at the current zoom.
        var limit = HitTester.PixelsToWorld(9f, (float)Zoom);
        var grown = rig.Data.WithBone(ToVector(SheetToLayer(layer, from)),
            ToVector(SheetToLayer(layer, to)), limit);
        // A null result leaves the structure unchanged.
        if (grown != null) KeepStructure(grown);
    }
}
