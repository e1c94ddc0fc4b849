/*
 * Lets the canvas control place layers on perspective depth planes, wrap defocused layers in a
 * blur group, and let a new brush or pencil stroke extend, bridge or redraw existing open strokes
 * on the same cel. Its focus-tool handlers turn press, drag, wheel, release and cancel into keyed
 * edits of a layer's focus blur effect at the current frame. Edits start in a group opened on
 * press, and that group is closed on release, on cancel or on failure. Overlay helpers draw join
 * rings, the drag arrow, the centre handle and band guides. Erasing touches only strokes on the
 * current art.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Rendering;

namespace AppAnimation2d.App.Controls
{
    public sealed partial class DrawingCanvasControl : Control, IStrokeSelection
    {
        /// <summary>
        /// Returns null unless the layer has a depth plane, the project uses depth and that plane
        /// is non-affine. A null result tells callers to stay on the plain affine path; otherwise
        /// the plane is chained with the layer's look matrix through Then.
        /// </summary>
        private PlaneMatrix? PlaneOf(Layer layer)
        {
            AnimationProject? project = Project;
            if (layer is null || layer.DepthPlane == DepthPlane.Off || project is null || !project.UsesDepth)
                return null;
            PlaneMatrix plane = project.DepthPlaneOf(layer, SceneTime, EditTime(layer));
            return plane.IsAffine ? null : plane.Then(LookOf(layer).Matrix);
        }

        private static Point Mapped(in PlaneMatrix plane, Point p)
        {
            // Points are narrowed to float for the plane maths and widened back, so round trips
            // can drift slightly.
            Vector2 mapped = plane.Map(new Vector2((float)p.X, (float)p.Y));
            return new Point(mapped.X, mapped.Y);
        }

        /// <summary>
        /// When TryUnmap cannot invert the point, the caller's fallback point is returned instead
        /// of a projected one.
        /// </summary>
        private static Point Unmapped(in PlaneMatrix plane, Point p, Point fallback)
            => plane.TryUnmap(new Vector2((float)p.X, (float)p.Y), out Vector2 back)
               ? new Point(back.X, back.Y) : fallback;

        /// <summary>
        /// Rewrites, in place, only the items appended since index from. For example, with from = 3
        /// and five items, only items 3 and 4 change. A non-affine plane replaces each transform
        /// with the affine Top part plus a PlaneTilt; every other layer gets the DepthOf matrix
        /// instead.
        /// </summary>
        private void ApplyDepth(List<DrawItem> items, int from, Layer layer)
        {
            AnimationProject? project = Project;
            if (items.Count == from || project is null || !project.UsesDepth)
                return;
            if (layer.DepthPlane != DepthPlane.Off)
            {
                PlaneMatrix plane = project.DepthPlaneOf(layer, SceneTime, EditTime(layer));
                if (!plane.IsAffine)
                {
                    for (int i = from; i < items.Count; i++)
                    {
                        DrawItem item = items[i];
                        PlaneMatrix tilted = plane.After(item.Transform);
                        items[i] = item with
                        {
                            Transform = tilted.Top,
                            Tilt = new PlaneTilt(tilted.W, tilted.Keep)
                        };
                    }
                    // The early return keeps the affine DepthOf matrix from being applied a second
                    // time on top of the tilted transform.
                    return;
                }
            }
            // Layers whose plane is Off or affine fall through to here.
            Matrix3x2 depth = DepthOf(layer);
            if (depth.IsIdentity)
                return;
            for (int i = from; i < items.Count; i++)
                items[i] = items[i] with { Transform = items[i].Transform * depth };
        }

        /// <summary>
        /// Appends the layer's live items. When defocus is positive, it lifts those new items back
        /// out and appends them as one blur group whose radius equals the defocus. For example,
        /// with 4 items already present and AddLive adding 3, items 4 to 6 are removed and one
        /// group is added, which leaves 5.
        /// </summary>
        private void AddFocused(List<DrawItem> target, AnimationProject project, Layer layer)
        {
            int from = target.Count;
            AddLive(target, layer);
            // Defocus is sampled at fractional time: frame plus sub-frame.
            float defocus = project.DefocusOf(layer, CurrentFrame + (float)CurrentSubFrame);
            if (defocus <= 0f || target.Count == from)
                return;

            List<DrawItem> part = target.GetRange(from, target.Count - from);
            target.RemoveRange(from, part.Count);
            target.Add(Group(part, EffectSettings.Default(EffectKind.Blur) with { Radius = defocus }));
        }

        /// <summary>
        /// An effect wrapper holding exactly one item and no Motion reports its inner item's
        /// transform; any other item reports its own.
        /// </summary>
        private static Matrix3x2 LayerTransform(DrawItem item)
            => item.Effect is { } effect && effect.Content?.Count == 1 && effect.Motion is null
                ? effect.Content[0].Transform : item.Transform;

        public bool EditByDrawing
        {
            get => GetValue(EditByDrawingProperty);
            set => SetValue(EditByDrawingProperty, value);
        }

        /// <summary>
        /// Returns false without edits for erasers, closed shapes, strokes under two points, or
        /// when the feature is off. The 8-pixel join reach is converted to sheet units, so at view
        /// scale 2 it is 4 units. The redraw tolerance of 12 pixels is converted the same way.
        /// </summary>
        private bool TryEditByDrawing(DrawingDocument cel, Stroke fresh)
        {
            StrokeSnapshot drawn = fresh.Snapshot();
            if (!EditByDrawing || fresh.IsEraser || drawn.Closed || fresh.Count < 2)
                return false;

            StrokePoint[] pts = PathEdit.Dense(drawn);
            double scale = ViewScale();
            float reach = (float)(8 / scale);
            OpenEnd? atStart = FindOpenEnd(cel, fresh, At(pts[0]), reach, except: null);
            // The stroke already matched at the start is excluded, so one stroke cannot be joined
            // by both ends of the new path.
            OpenEnd? atEnd = FindOpenEnd(cel, fresh, At(pts[^1]), reach, atStart?.Stroke);
            if (atStart is { } start)
                return Merge(cel, start, pts, atEnd);
            // Only the end touches an open end, so the points are reversed and the new path then
            // grows out of that stroke's end.
            if (atEnd is { } end)
                return Merge(cel, end, Reversed(pts), null);
            return TryRedraw(cel, fresh, pts, reach, (float)(12 / scale));
        }

        private bool Merge(DrawingDocument cel, OpenEnd from, StrokePoint[] pts, OpenEnd? to)
        {
            List<StrokePoint> merged = new(PathEdit.Continue(
                PathEdit.Dense(from.Stroke.Snapshot()), from.AtEnd, pts));
            if (to is { } end)
            {
                // Both ends are open: the new stroke closes the gap between
                // two different strokes, which leave as one. Its last point
                // lands on the other stroke's near end, so it is dropped.
                StrokePoint[] rest = PathEdit.Dense(end.Stroke.Snapshot());
                // This walks the other stroke away from its touching end, starting one point in.
                // For a 5-point stroke touched at its last point, it takes indices 3, 2, 1, 0.
                for (int i = 1; i < rest.Length; i++)
                    merged.Add(rest[end.AtEnd ? rest.Length - 1 - i : i]);
            }
            // The first stroke is replaced by the combined path, and the bridged stroke, if any,
            // is removed.
            CommitEdit(cel, from.Stroke, merged.ToArray(), to?.Stroke);
            return true;
        }

        /// <summary>
        /// Replaces part of the first eligible stroke in cel order. A stroke qualifies when both
        /// ends of the new path lie within reach of it and the overlap within near is at least
        /// EditOverlap. Erasers, fills and strokes on other art are never candidates, and only one
        /// stroke is edited.
        /// </summary>
        private bool TryRedraw(DrawingDocument cel, Stroke fresh, StrokePoint[] pts, float reach, float near)
        {
            foreach (Stroke stroke in cel.Strokes)
            {
                if (stroke.IsEraser || stroke.Fill || stroke.Art != fresh.Art)
                    continue;

                StrokeSnapshot old = stroke.Snapshot();
                StrokePoint[] oldPts = PathEdit.Dense(old);
                if (PathEdit.Nearest(oldPts, old.Closed, At(pts[0])).Distance > reach)
                    continue;
                if (PathEdit.Nearest(oldPts, old.Closed, At(pts[^1])).Distance > reach)
                    continue;
                if (PathEdit.Overlap(pts, oldPts, old.Closed, near) < EditOverlap)
                    continue;

                CommitEdit(cel, stroke, PathEdit.Redraw(oldPts, old.Closed, pts), absorbed: null);
                return true;
            }
            return false;
        }

        private void CommitEdit(DrawingDocument cel, Stroke target, StrokePoint[] points, Stroke? absorbed)
        {
            (float frequency, float minimum) = FitScale(Tool == ToolKind.Pencil ? Pencil.Smoothing : Smoothing);
            Stroke updated = Core.StrokeFinish.Simplify(target.WithPoints(points),
                true, frequency, minimum);
            // The replacement and the removal share one history group. With no project, using on
            // null is legal and the edits still run, just ungrouped.
            using (Project?.History.Group())
            {
                cel.ReplaceStrokes(new Dictionary<Stroke, Stroke> { [target] = updated });
                if (absorbed is not null)
                    cel.RemoveStrokes([absorbed]);
            }
        }

        /// <summary>
        /// Returns the first joinable stroke in cel order with an end within reach, together with
        /// that end's position. The last point is tested before the first, so a short stroke with
        /// both ends in reach is reported at its end.
        /// </summary>
        private static OpenEnd? FindOpenEnd(DrawingDocument cel, Stroke fresh, Vector2 at, float reach, Stroke? except)
        {
            foreach (Stroke stroke in cel.Strokes)
            {
                if (ReferenceEquals(stroke, except) || !Joinable(stroke, fresh))
                    continue;
                PointSlice pts = stroke.Snapshot().Points;
                if (Vector2.Distance(At(pts[^1]), at) <= reach)
                    return new OpenEnd(stroke, true, At(pts[^1]));
                if (Vector2.Distance(At(pts[0]), at) <= reach)
                    return new OpenEnd(stroke, false, At(pts[0]));
            }
            return null;
        }

        /// <summary>
        /// A stroke is joinable only when it is open, has at least two points, and is neither an
        /// eraser nor a fill. It must also match the new stroke's colour, art and brush, with sizes
        /// within 0.01.
        /// </summary>
        private static bool Joinable(Stroke stroke, Stroke fresh)
            => !stroke.IsEraser && !stroke.Closed && !stroke.Fill && stroke.Count >= 2
               && stroke.Color == fresh.Color && stroke.Art == fresh.Art
               && MathF.Abs(stroke.Size - fresh.Size) < 0.01f
               && stroke.Style.Brush == fresh.Style.Brush;

        /// <summary>
        /// Previews, while drawing, the open ends the active stroke would currently join. It uses
        /// the same 8-pixel reach as TryEditByDrawing. The preview applies only to brush or pencil,
        /// and is skipped while pencil smoothing is on.
        /// </summary>
        private void DrawEditCue(DrawingContext context)
        {
            Stroke? stroke = EditByDrawing ? _active : null;
            if (stroke is null || stroke.IsEraser || Tool is not (ToolKind.Brush or ToolKind.Pencil)
                || _activeCel is null)
                return;
            if (Tool == ToolKind.Pencil && PencilSmooth)
                return;

            PointSlice pts = stroke.Snapshot().Points;
            if (pts.Length == 0)
                return;
            float reach = (float)(8 / ViewScale());
            DrawRing(context, FindOpenEnd(_activeCel, stroke, At(pts[0]), reach, except: null));
            DrawRing(context, FindOpenEnd(_activeCel, stroke, At(pts[^1]), reach, except: null));
        }

        private void DrawRing(DrawingContext context, OpenEnd? end)
        {
            if (end is not { } hit)
                return;
            // The ring's centre goes to screen space, so its 9-unit radius stays the same size at
            // any zoom.
            context.DrawEllipse(null, EditRing, LocalToScreen(new Point(hit.At.X, hit.At.Y)), 9, 9);
        }

        private static StrokePoint[] Reversed(StrokePoint[] points)
        {
            // Cloning leaves the caller's array in its original order.
            StrokePoint[] result = (StrokePoint[])points.Clone();
            Array.Reverse(result);
            return result;
        }

        private static Vector2 At(StrokePoint p) => new(p.X, p.Y);

        public BlurMode FocusMode
        {
            get => GetValue(FocusModeProperty);
            set => SetValue(FocusModeProperty, value);
        }

        /// <summary>
        /// Needs a project and an unlocked active layer. A press within the centre handle of an
        /// existing effect moves that centre and keeps the effect's mode. Any other press starts a
        /// directional gesture in the mode picked from modifier keys. When the layer has no focus
        /// effect, one is created and named with the localized label for its mode.
        /// </summary>
        private bool FocusPressed(Point screen, PointerPressedEventArgs e)
        {
            if (Project is not { } project || ActiveLayer is not { IsLocked: false } layer)
                return false;

            Vector2 sheet = ToVector(ToSheet(screen));
            NodeId existing = project.FocusEffectOf(layer);
            // The group opened here is closed by FocusReleased, by CancelFocus, or by the failure
            // branch below.
            BeginGroup();
            _focusCenter = !existing.IsNone && NearFocusCenter(project, existing, screen);
            _focusMode = _focusCenter
                ? project.EffectAt(existing, CurrentFrame).Mode
                : ModeFor(e.KeyModifiers);
            _focusEffect = existing.IsNone
                ? project.EnsureFocusEffect(layer, _focusMode, Localization.Loc.T($"blur.mode.{_focusMode.ToString().ToLowerInvariant()}"))
                : existing;
            if (_focusEffect.IsNone)
            {
                EndGroup();
                return false;
            }
            _focusDrag = true;
            _focusStart = _focusEnd = sheet;
            // Capturing the pointer keeps move and release events coming to this control after the
            // cursor leaves it.
            e.Pointer.Capture(this);
            InvalidateVisual();
            return true;
        }

        /// <summary>
        /// Modifiers are checked with Alt first, then Shift, then Control, so Alt+Shift gives Zoom.
        /// With no modifier, the bound FocusMode is used.
        /// </summary>
        private BlurMode ModeFor(KeyModifiers keys)
        {
            if (keys.HasFlag(KeyModifiers.Alt)) return BlurMode.Zoom;
            if (keys.HasFlag(KeyModifiers.Shift)) return BlurMode.Spin;
            if (keys.HasFlag(KeyModifiers.Control)) return BlurMode.Band;
            return FocusMode;
        }

        private void FocusMoved(Point screen)
        {
            if (Project is not { } project || !_focusDrag)
                return;
            // Every move recomputes the settings from the fixed press point to the new point and
            // writes them as an edit at the current frame.
            _focusEnd = ToVector(ToSheet(screen));
            EffectSettings value = project.EffectAt(_focusEffect, CurrentFrame);
            int width = project.Canvas.Width, height = project.Canvas.Height;
            EffectSettings next = _focusCenter
                ? FocusGesture.MovedCenter(value, _focusEnd, width, height)
                : FocusGesture.Apply(value, _focusMode, _focusStart, _focusEnd, width, height);
            project.EditEffect(_focusEffect, CurrentFrame, next, "focus.drag");
            _focusLabel = FocusText(next);
            InvalidateVisual();
        }

        private void FocusReleased()
        {
            if (!_focusDrag)
                return;
            // Release keeps the edits and only closes the group and clears the label.
            _focusDrag = false;
            _focusLabel = null;
            EndGroup();
            InvalidateVisual();
        }

        private bool CancelFocus()
        {
            if (!_focusDrag || Project is not { } project)
                return false;
            _focusDrag = false;
            EndGroup();
            // Undo runs right after the press group is closed, rolling back the drag's edits.
            project.History.Undo();
            _focusLabel = null;
            InvalidateVisual();
            return true;
        }

        /// <summary>
        /// Works only with the focus tool and without Control, and only on an existing effect; it
        /// never creates one. Scrolling with positive Delta.Y strengthens the effect by one step,
        /// and any other delta weakens it by one.
        /// </summary>
        private bool FocusWheel(PointerWheelEventArgs e)
        {
            if (Tool != ToolKind.Focus || e.KeyModifiers.HasFlag(KeyModifiers.Control)
                || Project is not { } project || ActiveLayer is not { } layer)
                return false;
            NodeId effect = project.FocusEffectOf(layer);
            if (effect.IsNone)
                return false;
            EffectSettings value = FocusGesture.Stronger(
                project.EffectAt(effect, CurrentFrame), e.Delta.Y > 0 ? 1 : -1);
            project.EditEffect(effect, CurrentFrame, value, "focus.wheel");
            _focusLabel = FocusText(value);
            InvalidateVisual();
            return true;
        }

        private bool NearFocusCenter(AnimationProject project, NodeId effect, Point screen)
        {
            EffectSettings value = project.EffectAt(effect, CurrentFrame);
            if (!FocusGesture.HasCenter(value))
                return false;
            Point center = SheetToScreen(CenterOf(project, value));
            // The hit area is a 16-pixel square around the centre in screen space, not a circle.
            // With the centre at (100,100), a press at (110,115) hits and a press at (117,100)
            // misses.
            return Math.Abs(center.X - screen.X) <= 16 && Math.Abs(center.Y - screen.Y) <= 16;
        }

        /// <summary>
        /// The centre is stored as canvas fractions, so CenterX 0.5 on a 1920-wide canvas maps to x
        /// = 960.
        /// </summary>
        private static Vector2 CenterOf(AnimationProject project, EffectSettings s)
            => new(s.CenterX * project.Canvas.Width, s.CenterY * project.Canvas.Height);

        /// <summary>
        /// Values are rounded for display. Zoom shows Amount as a percentage, so 0.25 reads as 25.
        /// Soft blur and any unlisted mode use the soft label.
        /// </summary>
        private static string FocusText(EffectSettings s) => s.Mode switch
        {
            BlurMode.Streak => Localization.Loc.F("focus.label.streak", Math.Round(s.Radius), Math.Round(s.Angle)),
            BlurMode.Zoom => Localization.Loc.F("focus.label.zoom", Math.Round(s.Amount * 100)),
            BlurMode.Spin => Localization.Loc.F("focus.label.spin", Math.Round(s.Angle)),
            BlurMode.Band => Localization.Loc.F("focus.label.band", Math.Round(s.BandWidth), Math.Round(s.Radius)),
            BlurMode.Motion => Localization.Loc.F("focus.label.motion", Math.Round(s.Shutter)),
            _ => Localization.Loc.F("focus.label.soft", Math.Round(s.Radius))
        };

        private void DrawFocus(DrawingContext context)
        {
            if (Tool != ToolKind.Focus || IsPlaying || Project is not { } project || ActiveLayer is not { } layer)
                return;
            // During a drag, the effect captured at press is shown; otherwise the active layer's
            // current effect is shown.
            NodeId effect = _focusDrag ? _focusEffect : project.FocusEffectOf(layer);
            Pen pen = new(new SolidColorBrush(FocusAccent), 2, null, PenLineCap.Flat, PenLineJoin.Miter);
            if (_focusDrag && !_focusCenter)
                DrawFocusArrow(context, pen);
            if (!effect.IsNone)
                DrawFocusHandles(context, project, project.EffectAt(effect, CurrentFrame), pen);
            // The live value label wins; the new-effect hint shows only when the layer has no
            // effect yet.
            if (_focusLabel is not null && _hover is not null)
                DrawPivotLabel(context, _focusLabel, _hover.Value + new Point(18, 14));
            else if (effect.IsNone && _hover is not null)
                DrawPivotLabel(context, Localization.Loc.T("focus.label.new"), _hover.Value + new Point(18, 14));
        }

        private void DrawFocusArrow(DrawingContext context, Pen pen)
        {
            Point first = SheetToScreen(_focusStart), second = SheetToScreen(_focusEnd);
            // A wider black line goes under the accent line so the arrow stays visible on light
            // and dark art.
            context.DrawLine(new Pen(Brushes.Black, 4, null, PenLineCap.Flat, PenLineJoin.Miter), first, second);
            context.DrawLine(pen, first, second);
            Point delta = second - first;
            double length = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
            // Below 6 pixels no head is drawn, which also avoids dividing by a zero length.
            if (length < 6) return;
            Point direction = delta / length, side = new(-direction.Y, direction.X);
            // Each head stroke reaches 12 pixels back along the arrow and 6 to the side.
            context.DrawLine(pen, second, second - direction * 12 + side * 6);
            context.DrawLine(pen, second, second - direction * 12 - side * 6);
        }

        private void DrawFocusHandles(DrawingContext context, AnimationProject project, EffectSettings s, Pen pen)
        {
            // The centre handle is a tinted, white-edged disc with an accent ring on top.
            if (!FocusGesture.HasCenter(s)) return;
            Vector2 center2 = CenterOf(project, s);
            Point center = SheetToScreen(center2);
            context.DrawEllipse(new SolidColorBrush(FocusAccent, 0.35),
                new Pen(Brushes.White, 2, null, PenLineCap.Flat, PenLineJoin.Miter), center, 9, 9);
            context.DrawEllipse(null, pen, center, 9, 9);
            // Band guides draw, on both sides of the centre along the normal, a solid line at
            // BandWidth and a dashed line at BandWidth plus Feather. For example, BandWidth 50 and
            // Feather 20 give solid lines at ±50 and dashed lines at ±70.
            if (s.Mode != BlurMode.Band) return;
            float radians = s.Angle * MathF.PI / 180f;
            // The guides run 4000 sheet units each way along the band angle, so on typical
            // canvases they span the whole view.
            Vector2 along = new Vector2(MathF.Cos(radians), MathF.Sin(radians)) * 4000, normal = new(-MathF.Sin(radians), MathF.Cos(radians));
            Pen feather = new(new SolidColorBrush(FocusAccent, 0.7), 1.2, new DashStyle([4, 4], 0), PenLineCap.Flat, PenLineJoin.Miter);
            foreach (float side in new[] { -1f, 1f })
            {
                Vector2 a = center2 + normal * s.BandWidth * side, b = center2 + normal * (s.BandWidth + s.Feather) * side;
                context.DrawLine(pen, SheetToScreen(a - along), SheetToScreen(a + along));
                context.DrawLine(feather, SheetToScreen(b - along), SheetToScreen(b + along));
            }
        }

        public double Fidelity
        {
            get => GetValue(FidelityProperty);
            set => SetValue(FidelityProperty, value);
        }

        public double BrushOpacity
        {
            get => GetValue(BrushOpacityProperty);
            set => SetValue(BrushOpacityProperty, value);
        }

        public EaseCurve PressureCurve
        {
            get => GetValue(PressureCurveProperty);
            set => SetValue(PressureCurveProperty, value);
        }

        /// <summary>
        /// Raw pressure is reshaped through the bound PressureCurve.
        /// </summary>
        private float MapPressure(float raw)
            => PressureCurves.Apply(PressureCurve, raw);

        public StrokeStyle BrushStyle
        {
            get => GetValue(BrushStyleProperty);
            set => SetValue(BrushStyleProperty, value);
        }

        public bool AutoTaperStrokes
        {
            get => GetValue(AutoTaperStrokesProperty);
            set => SetValue(AutoTaperStrokesProperty, value);
        }

        public double StabilizerLength
        {
            get => GetValue(StabilizerLengthProperty);
            set => SetValue(StabilizerLengthProperty, value);
        }

        public bool SimplifyStrokes
        {
            get => GetValue(SimplifyStrokesProperty);
            set => SetValue(SimplifyStrokesProperty, value);
        }

        public bool SnapToStrokes
        {
            get => GetValue(SnapToStrokesProperty);
            set => SetValue(SnapToStrokesProperty, value);
        }

        /// <summary>
        /// Only strokes on the current DrawArt are passed to the eraser; others pass through
        /// untouched. A null result leaves the cel unchanged. Otherwise the cel is rebuilt with the
        /// untouched strokes first and the erased ones after them, which can change stacking order.
        /// </summary>
        private void EraseOnArt(DrawingDocument cel, EraserPath eraser)
        {
            List<Stroke> drawn = new(cel.Strokes.Count);
            List<Stroke> locked = new(cel.Strokes.Count);
            foreach (Stroke stroke in cel.Strokes)
                (stroke.Art == DrawArt ? drawn : locked).Add(stroke);

            IReadOnlyList<Stroke>? erased = VectorEraser.Erase(drawn, eraser);
            if (erased is not null)
                cel.ReplaceWith(locked.Concat(erased));
        }
    }
}
