/*
 * Drives two canvas interactions: the curvature pen, which previews and commits smooth or cornered
 * paths from clicked points, and a deform rig session over the active cel. RefreshDeformSession
 * picks a role (draft, animate or none) from the tool, layer and playback state, and rebuilds a
 * DeformRig over the cel's non-eraser strokes only when something relevant changed. Pointer
 * handlers route presses, moves and releases into rig drags, bone drawing or rest-bone moves.
 * Their results land in _draftStructure until DeformApply writes them to the layer, or, while
 * animating, become pose keys through SetRigKey. The session fields and drag flags are shared by
 * all of these methods, and a refresh does nothing while _deformDragging is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Deform;

namespace AppAnimation2d.App.Controls;

public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
{
    /// <summary>
    /// Builds a throw-away stroke from the placed points plus, when a cursor is given, one trailing
    /// smooth point at the cursor, and stores it in _active. The lists are copied so the cursor
    /// point never enters _curve. Example: 2 placed points and a cursor give 3 points to
    /// CurvaturePath.Build, always as an open path.
    /// </summary>
    private void SetCurvaturePreview(Point? cursor, KeyModifiers keys)
    {
        if (_curve.Count == 0)
            return;
        var pts = new List<Vector2>(_curve);
        var corners = new List<bool>(_curveCorners);
        if (cursor is { } c)
        {
            // Shift snaps the cursor relative to the last placed point.
            if (keys.HasFlag(KeyModifiers.Shift))
                c = Snap(ToPoint(_curve[^1]), c);
            pts.Add(new Vector2((float)c.X, (float)c.Y));
            corners.Add(false);
        }
        var s = NewShapeStroke(false);
        foreach (var p in CurvaturePath.Build(pts, corners, false))
            s.Add(p);
        _active = s;
        InvalidateVisual();
    }

    /// <summary>
    /// Commits only with at least two points and an active cel, passing the stroke through Shaded
    /// first; CancelShape runs either way, so a one-point curve is simply dropped.
    /// </summary>
    private void FinishCurvature(bool close)
    {
        if (_curve.Count >= 2 && _activeCel is { } cel)
        {
            var s = NewShapeStroke(close);
            foreach (var p in CurvaturePath.Build(_curve, _curveCorners, close))
                s.Add(p);
            cel.Add(Shaded(cel, s));
        }
        CancelShape();
    }

    private void CurvatureRemoveLast()
    {
        if (_curve.Count == 0)
            return;
        // Points and corner flags are removed together so the two lists stay parallel, as every
        // index lookup here assumes.
        _curve.RemoveAt(_curve.Count - 1);
        _curveCorners.RemoveAt(_curveCorners.Count - 1);
        _active = null;
        // The preview is rebuilt at the current hover position, if any, without modifiers, so a
        // snap held before the removal is not reapplied.
        SetCurvaturePreview(_hover is { } h ? ToLocal(h) : null, KeyModifiers.None);
    }

    private int? CurvePointAt(Point screen)
    {
        // Returns the first point within 8 screen pixels, so on overlapping points the earlier
        // index wins.
        for (var i = 0; i < _curve.Count; i++)
            if (Distance(LocalToScreen(ToPoint(_curve[i])), screen) <= 8)
                return i;
        return null;
    }

    private void DrawCurvatureOverlay(DrawingContext context)
    {
        if (Tool != ToolKind.Curvature || !PenCurvature)
            return;
        for (var i = 0; i < _curve.Count; i++)
        {
            var p = LocalToScreen(ToPoint(_curve[i]));
            // Corner points are drawn as 7-pixel squares and smooth points as circles of radius 4.
            if (_curveCorners[i])
                context.DrawRectangle(Brushes.White, AnchorEdge,
                    new Rect(p.X - 3.5, p.Y - 3.5, 7, 7));
            else
                context.DrawEllipse(Brushes.White, AnchorEdge, p, 4, 4);
        }
        // With three or more points and the pointer within 10 pixels of the first one, a ring of
        // radius 8 is drawn around it.
        if (_curve.Count >= 3 && _hover is { } hover && Distance(LocalToScreen(ToPoint(_curve[0])), hover) <= 10)
            context.DrawEllipse(null, PenCue, LocalToScreen(ToPoint(_curve[0])), 8, 8);
    }

    /// <summary>Mesh style for a new deform rig (when no saved rig exists).</summary>
    public DeformMode DeformMode
    {
        get => GetValue(DeformModeProperty);
        set => SetValue(DeformModeProperty, value);
    }

    public int DeformColumns
    {
        get => GetValue(DeformColumnsProperty);
        set => SetValue(DeformColumnsProperty, value);
    }

    public int DeformRows
    {
        get => GetValue(DeformRowsProperty);
        set => SetValue(DeformRowsProperty, value);
    }

    /// <summary>The draft changed or was thrown away; the host should forget any undo that
    /// pointed into it, since the structure a restored step refers to would be gone.</summary>
    public event Action? DeformDiscarded;

    /// <summary>
    /// True only while drafting, and only once the rig has been dragged or a draft structure
    /// exists, so an untouched draft counts as nothing to lose.
    /// </summary>
    public bool HasDeformDraft => _deformRole == RigRole.Draft && ((_deformRig?.Edited ?? false) || _draftStructure != null);

    /// <summary>The strokes as the rig shows them: the rest look while editing the structure,
    /// otherwise the live preview of a draft or of an animation drag.</summary>
    private IReadOnlyDictionary<Stroke, Stroke>? DeformPreview =>
        RestEditing && _restPreview is { Count: > 0 } r ? r : _deformRig is { Preview: { Count: > 0 } p } && (_deformRole == RigRole.Draft || _deformDragging && _deformRole == RigRole.Animate) ? p : null;

    /// <summary>The active layer's rigged geometry is being edited, so its rest pose is shown.</summary>
    private bool ShowsRestPose(Layer layer)
    {
        return !IsPlaying && ReferenceEquals(layer, ActiveLayer) && layer.HasRig && EditingGeometry;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the Select tool counts only when something is selected.
    /// </summary>
    private bool EditingGeometry => _active != null || _knifeDrag || Tool is ToolKind.PathEdit or ToolKind.Erase || Tool == ToolKind.Select && HasSelection;

    /// <summary>Raised with the layer's name when its rest pose starts being shown.</summary>
    public event Action<string?>? RestPoseShown;

    private void NoteRestPose()
    {
        // _restNoted makes the event fire once per layer until a different layer is noted.
        if (ActiveLayer is not { } layer || ReferenceEquals(layer, _restNoted) || !ShowsRestPose(layer))
            return;
        _restNoted = layer;
        // Posted to the UI thread so handlers run after the current call instead of inside it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => RestPoseShown?.Invoke(layer.Name));
    }
    private static Vector2 ToVector(Point p) => new((float)p.X, (float)p.Y);

    /// <summary>The strokes a rig drives: everything in the cel but erasers.</summary>
    private static List<Stroke> DeformSources(DrawingDocument cel) =>
        cel.Strokes.Where(s => !s.IsEraser).ToList();

    private void DeformPropertyChanged(AvaloniaProperty property)
    {
        // Set by SyncOptions, so its own writes to the option properties do not trigger a rebuild.
        if (_syncingDeform)
            return;
        if (property == DeformRestProperty || property == ShowControlsProperty)
        {
            RefreshDeformSession(force: true);
            return;
        }
        if (property == DeformModeProperty || property == DeformColumnsProperty || property == DeformRowsProperty)
        {
            // A draft structure built for the old mesh style or grid size is dropped before the
            // forced rebuild.
            _draftStructure = null;
            RefreshDeformSession(force: true);
            return;
        }
        // These changes refresh without force, so an unchanged session is kept as is.
        if (property == ToolProperty || property == CurrentFrameProperty || property == ActiveLayerProperty || property == IsPlayingProperty)
            RefreshDeformSession(force: false);
    }

    private RigData DefaultRig(IReadOnlyList<Stroke> sources)
    {
        // The default rig spans the bounds of the sources' rest mesh; Skeleton starts with no
        // bones and any unlisted mode gets a curve.
        var (min, max) = Simd2D.Bounds(StrokeGroupMesh.Create(sources).Mesh.Rest);
        return DeformMode switch
        {
            DeformMode.Envelope => RigData.NewEnvelope(min, max, DeformColumns, DeformRows),
            DeformMode.Skeleton => RigData.NewBones(),
            _ => RigData.NewCurve(min, max),
        };
    }

    private RigRole DesiredRole(Layer layer)
    {
        // Playback or a locked layer disables the rig whatever the tool.
        if (IsPlaying || layer.IsLocked)
            return RigRole.None;
        // The Deform tool drafts the rig until it is applied (or while its rest is edited), then animates it.
        if (Tool == ToolKind.Rig || Tool == ToolKind.Deform && (!layer.HasRig || DeformRest))
            return RigRole.Draft;
        // Animating needs the Deform tool, controls shown, a saved rig and the layer's deformers
        // visible.
        return Tool == ToolKind.Deform && ShowControls && layer.HasRig && layer.ShowDeformers
            ? RigRole.Animate
            : RigRole.None;
    }

    private void RefreshDeformSession(bool force = false)
    {
        // A drag in progress keeps the rig it started on.
        if (_deformDragging)
            return;
        var layer = ActiveLayer;
        var role = layer == null ? RigRole.None : DesiredRole(layer);
        var cel = layer?.PeekCel(FrameOf(layer));
        var sources = role == RigRole.None || cel == null ? new List<Stroke>() : DeformSources(cel);
        // Nothing to rig: any draft is discarded (raising DeformDiscarded) and the session
        // cleared.
        if (layer == null || cel == null || role == RigRole.None || sources.Count == 0)
        {
            DiscardDraft();
            DropDeform();
            return;
        }
        // The cached default rig is rebuilt on a forced refresh, and discarded once the layer has
        // its own non-empty rig.
        if (force || layer.Rig is { IsEmpty: false })
            _ghost = null;
        // Animate uses the saved rig; a draft prefers its own structure, then a non-empty saved
        // rig, then the default created once and cached in _ghost.
        var data = role == RigRole.Animate
            ? layer.Rig
            : _draftStructure ?? (layer.Rig is { IsEmpty: false } saved ? saved : _ghost ??= DefaultRig(sources));
        // Skipped when role, rig data instance, cel, frame and source list are all unchanged,
        // which keeps in-progress edits in the current rig.
        if (!force && _deformRig != null && _deformRole == role && ReferenceEquals(_deformData, data) &&
            ReferenceEquals(_deformCel, cel) && _deformFrame == CurrentFrame && sources.SequenceEqual(_deformRig.Group.Sources))
            return;
        // Leaving the cel, the frame or the draft role discards a draft, since its edits are not
        // carried over.
        if (_deformRig != null && HasDeformDraft &&
            (!ReferenceEquals(cel, _deformCel) || _deformFrame != CurrentFrame || role != RigRole.Draft))
            DiscardDraft();
        _deformRole = role;
        _deformData = data;
        _deformCel = cel;
        _deformFrame = CurrentFrame;
        // Built at the layer's edit pose only for its own rig outside rest editing; a draft
        // structure or the default starts without a pose.
        var pose = !RestEditing && layer.Rig is { } own && ReferenceEquals(own, data)
            ? layer.RigEditPose(FrameOf(layer))
            : null;
        _deformRig = new DeformRig(sources, data!, pose);
        PrepareRest(_deformRig);
        // Drafting on the saved rig copies its mode and, for envelopes, its grid size into the
        // options.
        if (role == RigRole.Draft && layer.Rig is { } current && ReferenceEquals(current, data))
            SyncOptions(current);
        InvalidateVisual();
    }

    private void SyncOptions(RigData rig)
    {
        _syncingDeform = true;
        DeformMode = rig.Mode;
        if (rig.Mode == DeformMode.Envelope)
        {
            DeformColumns = rig.Lattice.Columns;
            DeformRows = rig.Lattice.Rows;
        }
        _syncingDeform = false;
    }

    /// <summary>
    /// Also clears the cached default and any rest preview, and ends the manipulator.
    /// </summary>
    private void DropDeform()
    {
        if (_deformRig == null)
            return;
        _deformRig = null;
        _deformRole = RigRole.None;
        _deformData = null;
        _ghost = null;
        _boneDrawing = false;
        _restPreview = null;
        EndManipulator();
        InvalidateVisual();
    }

    /// <summary>The throw-away structure is gone; a restored step may still point at it.</summary>
    private void DiscardDraft()
    {
        // Checked before clearing _draftStructure, because HasDeformDraft reads it.
        if (HasDeformDraft)
            DeformDiscarded?.Invoke();
        _draftStructure = null;
    }

    public void DeformApply()
    {
        if (_deformRole != RigRole.Draft || _deformRig is not { } rig || ActiveLayer is not { IsLocked: false } layer)
            return;
        if (rig.Data.IsEmpty)
            return;
        // positions means the rig was dragged; built means the rig data is not yet the layer's.
        // With neither there is nothing to apply.
        var positions = rig.Edited;
        var built = !ReferenceEquals(layer.Rig, rig.Data);
        if (!positions && !built)
            return;
        // A dragged rig is stored as a key at the session frame with EaseInOut easing; otherwise
        // the built structure is stored unchanged.
        var result = positions
            ? rig.Data.WithKey(_deformFrame, rig.ExtractPose(), Easing.EaseInOut, !RigHoldPose)
            : rig.Data;
        // Cleared before SetRig so the forced refresh reads the saved rig; with the Deform tool
        // and DeformRest off the session then turns to animating.
        _draftStructure = null;
        _deformDragging = false;
        layer.SetRig(result);
        RefreshDeformSession(force: true);
    }

    /// <summary>Drop the last draft bone. Returns false when there is none, so the delete
    /// key can still be the eraser.</summary>
    public bool DeformRemoveDraftBone()
    {
        if (_deformRole != RigRole.Draft || _draftStructure?.WithoutLastBone() is not { } next)
            return false;
        // Removing the only bone leaves no draft, so the session falls back to the saved rig or
        // the default.
        _draftStructure = next.IsEmpty ? null : next;
        RefreshDeformSession(force: true);
        return true;
    }

    public void DeformReject()
    {
        // The drag is cancelled first because RefreshDeformSession returns early while
        // _deformDragging is set.
        CancelDeformDrag();
        _boneDrawing = false;
        _draftStructure = null;
        RefreshDeformSession(force: true);
    }

    private bool HandleDeformKey(Key key)
    {
        if (_deformRig == null)
            return false;
        if (_deformRole == RigRole.Draft && key == Key.Enter)
        {
            DeformApply();
            return true;
        }
        if (key != Key.Escape)
            return false;
        // Escape rejects a draft, otherwise cancels an active drag; an idle Escape returns false
        // so other handlers can use it.
        if (_deformRole == RigRole.Draft)
            DeformReject();
        else if (_deformDragging || _restBoneDrag)
        {
            CancelDeformDrag();
            InvalidateVisual();
        }
        else
            return false;
        return true;
    }

    private Point DeformScreen(Vector2 v) => LayerToScreen(ActiveLayer, new Point(v.X, v.Y));

    private void DrawDeform(DrawingContext context)
    {
        if (IsPlaying)
            return;
        // Other layers' rigs are drawn even when there is no session.
        DrawOtherRigs(context);
        if (_deformRig is not { } rig)
            return;
        if (rig.Envelope is { } envelope)
            DrawLattice(context, envelope.Lattice);
        if (rig.Curve is { } curve)
            DrawCurve(context, curve);
        if (rig.Bones is { } bones)
            DrawBones(context, bones);
        if (_boneDrawing)
            context.DrawLine(BoneGhostPen, DeformScreen(_boneStart), DeformScreen(_boneEnd));
        DrawRestBones(context);
        DrawManipulator(context);
    }

    private void DrawLattice(DrawingContext context, FfdLattice lattice)
    {
        Span<Vector2> c = lattice.Control;

        // Each control point links only to its right and lower neighbours, so every grid edge is
        // drawn once.
        for (var row = 0; row < lattice.Rows; row++)
            for (var col = 0; col < lattice.Columns; col++)
            {
                var p = DeformScreen(c[lattice.Index(col, row)]);
                if (col + 1 < lattice.Columns)
                    context.DrawLine(LatticePen, p, DeformScreen(c[lattice.Index(col + 1, row)]));
                if (row + 1 < lattice.Rows)
                    context.DrawLine(LatticePen, p, DeformScreen(c[lattice.Index(col, row + 1)]));
            }

        for (var i = 0; i < c.Length; i++)
        {
            // The corner test reads the control array as row-major. Example: 4 columns and 3 rows
            // give larger dots at indices 0, 3, 8 and 11.
            var corner = (i % lattice.Columns == 0 || i % lattice.Columns == lattice.Columns - 1) &&
                         (i / lattice.Columns == 0 || i / lattice.Columns == lattice.Rows - 1);
            context.DrawEllipse(PointFill, PointEdge, DeformScreen(c[i]), corner ? 5.4 : 4.2, corner ? 5.4 : 4.2);
        }
    }

    private void DrawCurve(DrawingContext context, CurveDeformer deformer)
    {
        ReadOnlySpan<ControlPoint> points = deformer.Curve;
        // The curve is drawn as straight lines between evaluations at t = i/16, for i from 1 to
        // samples.
        var samples = CurveMath.SegmentCount(points) * CurveSamples;
        Vector2 scratch = default;
        var previous = DeformScreen(CurveMath.Evaluate(points, 0f, out scratch));
        for (var i = 1; i <= samples; i++)
        {
            var next = DeformScreen(CurveMath.Evaluate(points, i / 16f, out scratch));
            context.DrawLine(CurvePen, previous, next);
            previous = next;
        }
        foreach (var point in points)
        {
            var anchor = DeformScreen(point.Position);
            DrawCurveHandle(context, anchor, point.HandleIn, point.Position);
            DrawCurveHandle(context, anchor, point.HandleOut, point.Position);
            context.DrawRectangle(PointFill, PointEdge, new Rect(anchor.X - 4.5, anchor.Y - 4.5, 9, 9));
        }
    }

    private void DrawCurveHandle(DrawingContext context, Point anchor, Vector2 handle, Vector2 position)
    {
        // Zero handles are not drawn.
        if (handle == Vector2.Zero)
            return;
        var tip = DeformScreen(position + handle);
        context.DrawLine(HandleLine, anchor, tip);
        context.DrawEllipse(PenHandleFill, new Pen(Brushes.White, 1.4), tip, 4, 4);
    }

    private bool DeformPressed(PointerPressedEventArgs e, Layer layer)
    {
        // Refreshed first so the press acts on a session that matches the current state.
        RefreshDeformSession();
        if (_deformRig == null)
            return Tool == ToolKind.Rig;
        var local = ToVector(ToLocal(e.GetPosition(this)));
        var radius = HitTester.PixelsToWorld(9f, (float)Zoom);
        var bone = _deformRole == RigRole.Draft && _deformRig.Data.Mode == DeformMode.Skeleton;
        // When drafting a skeleton, points and the manipulator can only be grabbed with Ctrl; a
        // plain press starts drawing a bone.
        var free = !bone || e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // A rest-bone hit takes precedence over every other press.
        if (!RestBonePressed(_deformRig, local, radius))
        {
            if (free && (_deformRig.TryBegin(local, radius) || ManipulatorPressed(_deformRig, local, radius)))
                _deformDragging = true;
            else if (bone)
            {
                _boneDrawing = true;
                _boneStart = _boneEnd = local;
            }
            else
                return Tool == ToolKind.Rig;
        }
        e.Pointer.Capture(this);
        InvalidateVisual();
        return true;
    }

    private void DeformMoved(PointerEventArgs e)
    {
        if (_deformRig == null)
            return;
        var local = ToVector(ToLocal(e.GetPosition(this)));
        // The checks run in the same priority as the press: rest bone, manipulator, rig drag, then
        // bone drawing.
        if (_restBoneDrag)
            _restBoneTo = local;
        else if (_manip.IsActive)
            ManipulatorMoved(local, e.KeyModifiers);
        else if (_deformDragging)
            _deformRig.Drag(local);
        else if (_boneDrawing)
            _boneEnd = local;
        else
            return;
        InvalidateVisual();
    }

    private void DeformCaptureLost()
    {
        // Unlike DeformReleased, this writes no key or structure.
        if (_deformDragging)
            _deformRig?.End();
        EndManipulator();
        _deformDragging = _boneDrawing = _restBoneDrag = false;
    }

    private void CancelDeformDrag()
    {
        // An active manipulator is cancelled instead of the rig drag.
        if (_manip.IsActive)
            _manip.Cancel();
        else if (_deformDragging)
            _deformRig?.CancelDrag();
        EndManipulator();
        _deformDragging = false;
        _restBoneDrag = false;
    }

    private void DeformReleased()
    {
        if (_deformRig is { } rig && ActiveLayer is { } layer)
        {
            if (_restBoneDrag)
            {
                if (FinishRestBone(rig))
                    return;
            }
            else if (_deformDragging)
            {
                rig.End();
                EndManipulator();
                // In rest editing a drag edits the structure, which becomes the draft. A plain
                // draft drag leaves its pose in the rig, where HasDeformDraft sees it until
                // DeformApply.
                if (RestEditing && rig.Edited)
                {
                    KeepStructure(rig.ExtractStructure()!);
                    return;
                }
                // Animate drags become a key at the frame the session was built on.
                if (_deformRole == RigRole.Animate && rig.Edited)
                    layer.SetRigKey(_deformFrame, rig.ExtractPose()!, Easing.EaseInOut, !RigHoldPose);
            }
            else if (_boneDrawing && Vector2.Distance(_boneStart, _boneEnd) * Zoom >= 8)
            {
                var width = HitTester.PixelsToWorld(9f, (float)Zoom);
                // A null result from WithBone falls through to the general reset.
                if (rig.Data.WithBone(_boneStart, _boneEnd, width) is { } next)
                {
                    KeepStructure(next);
                    return;
                }
            }
        }
        // Non-forced refresh: it may still keep the existing rig when nothing else changed.
        _deformDragging = false;
        _boneDrawing = false;
        _restBoneDrag = false;
        RefreshDeformSession();
        InvalidateVisual();
    }

    /// <summary>
    /// Flags are cleared before the forced refresh, which would otherwise return early during a
    /// drag.
    /// </summary>
    private void KeepStructure(RigData next)
    {
        _draftStructure = next;
        _deformDragging = false;
        _boneDrawing = false;
        _restBoneDrag = false;
        RefreshDeformSession(force: true);
        InvalidateVisual();
    }

    /// <summary>When on, the rig tool shows the rig's rest look; dragging edits the structure.</summary>
    public bool DeformRest
    {
        get => GetValue(DeformRestProperty);
        set => SetValue(DeformRestProperty, value);
    }

    public bool RigHoldPose
    {
        get => GetValue(RigHoldPoseProperty);
        set => SetValue(RigHoldPoseProperty, value);
    }

    /// <summary>Showing the rest look while drafting a rig.</summary>
    private bool RestEditing => DeformRest && _deformRole == RigRole.Draft;

    private void PrepareRest(DeformRig rig)
    {
        _restPreview = null;
        if (!RestEditing)
            return;
        // During rest editing an envelope shows only its corner points.
        if (rig.Envelope != null)
            rig.Envelope.CornersOnly = true;
        if (rig.Data.PoseSize == 0)
            return;
        // A zero pose gives the rest look, and the preview is copied into a new dictionary so it
        // stays fixed while the rig changes.
        rig.ApplyPose(RigPose.Zero(rig.Data.PoseSize));
        _restPreview = new Dictionary<Stroke, Stroke>(rig.Preview);
    }

    private bool RestBonePressed(DeformRig rig, Vector2 local, float radius)
    {
        // Only skeleton rigs in rest editing can have bone points grabbed.
        if (!RestEditing || rig.Data.Mode != DeformMode.Skeleton)
            return false;
        var limit = radius;
        var found = false;
        foreach (var bone in rig.Data.Bones)
        {
            Near(bone.Origin, local, ref limit, ref found);
            Near(bone.Tip, local, ref limit, ref found);
        }
        if (!found)
            return false;
        _restBoneDrag = true;
        return true;
    }

    private bool FinishRestBone(DeformRig rig)
    {
        _restBoneDrag = false;
        // A move under one screen pixel, or a null result from WithBonePointMoved, returns false
        // so the release takes the general reset.
        if (Vector2.Distance(_restBoneFrom, _restBoneTo) * Zoom >= 1 && rig.Data.WithBonePointMoved(_restBoneFrom, _restBoneTo, 0.01f) is { } next)
        {
            KeepStructure(next);
            return true;
        }
        return false;
    }

    private void DrawRestBones(DrawingContext context)
    {
        if (!_restBoneDrag || _deformRig is not { } rig)
            return;
        foreach (var bone in rig.Data.Bones)
        {
            // Matching is exact, so every bone end at the dragged point moves with it and bones
            // not touching it are skipped.
            var origin = bone.Origin == _restBoneFrom ? _restBoneTo : bone.Origin;
            var tip = bone.Tip == _restBoneFrom ? _restBoneTo : bone.Tip;
            if (origin == bone.Origin && tip == bone.Tip)
                continue;
            context.DrawLine(RestBonePen, DeformScreen(origin), DeformScreen(tip));
            context.DrawEllipse(PointFill, PointEdge, DeformScreen(_restBoneTo), 5, 5);
        }
    }

    /// <summary>Fractional scene playhead, the same time the renderings use.</summary>
    private float SceneTime => CurrentFrame + (float)CurrentSubFrame;

    private Matrix3x2 DepthOf(Layer layer) =>
        Project is { } project ? project.DepthMatrixOf(layer, SceneTime, EditTime(layer)) : Matrix3x2.Identity;

    private bool IsBehindCamera(Layer layer) =>
        Project is { } project && project.IsBehindCamera(layer, SceneTime, EditTime(layer));
}
