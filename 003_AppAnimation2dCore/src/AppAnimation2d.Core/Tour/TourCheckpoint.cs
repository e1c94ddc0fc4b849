/*
 * TourChecker decides whether a tour step's goal is met by measuring the current layer, cel and
 * rig instead of trusting input. Baseline snapshots the world when a step begins (score, colour,
 * exports, the first non-empty stroke's size and angle, the thickest mark, frame count, key-curve
 * and pad fingerprints, layer count and effects), and IsMet compares the live world against that
 * snapshot goal by goal. Guide coordinates are fractions of the canvas, multiplied by Sheet's
 * width and height before being compared with stroke points. Goals without an arm here fall
 * through to TourTricks.IsMet.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Tour;

/// <summary>
/// The tour takes your word for nothing: each step is checked against the sheet itself —
/// count what grew, compare a size, find where a stroke starts and ends.
/// </summary>
public static class TourChecker
{
    /// <summary>
    /// Tolerance for IsNear as a share of each axis: on a 1000×600 sheet a point is near within 70
    /// units horizontally and 42 vertically.
    /// </summary>
    private const float Reach = 0.07f;
    /// <summary>
    /// With MaxSize, the range CoversBox accepts per axis: a 200-wide guide takes strokes from 100
    /// to 340 wide.
    /// </summary>
    private const float MinSize = 0.5f;
    private const float MaxSize = 1.7f;
    /// <summary>
    /// Grown needs the bounding-box diagonal to reach 1.2 times its starting length.
    /// </summary>
    private const float GrownBy = 1.2f;
    /// <summary>
    /// In radians, compared against TurnBetween's result, so about 11.5 degrees.
    /// </summary>
    private const float TurnedBy = 0.2f;
    private const float ThickerBy = 1.2f;
    /// <summary>
    /// IsErased passes when points left inside the zone are at most a fifth of those outside it.
    /// </summary>
    private const float ErasedShare = 0.2f;
    /// <summary>
    /// Minimum point count for PathAt, so a bare two-point line does not count as a path.
    /// </summary>
    private const int PathPoints = 3;

    public static TourBaseline Baseline(TourWorld world)
    {
        // With an empty cel there is no main stroke: size is stored as zero and angle as 0, and
        // the Grown and Halved checks treat a zero start size as not met.
        var main = MainStroke(world);
        return new TourBaseline(
            Score(world),
            world.Color,
            world.ExportsDone,
            main is null ? default : SizeOf(main),
            main is null ? 0f : AngleOf(main),
            ThickestOf(world),
            world.Project.FrameCount,
            CurvesOf(world),
            PadsOf(world),
            world.Project.Layers.Count,
            TourTricks.EffectsOf(world));
    }

    /// <summary>How much is on the layer: strokes, a drawing, keys, bones and poses.</summary>
    public static int Score(TourWorld world)
    {
        var layer = world.Layer;
        // A draft rig takes precedence, so bones being placed already count.
        var rig = world.Draft ?? layer.Rig;
        // A coarse total: 3 strokes, a drawing, 2 keys, 4 bones and 1 pose key give 11, so adding
        // one thing while removing another leaves the score unchanged and grew false.
        return (layer.PeekCel(world.Frame)?.Strokes.Count ?? 0)
            + (layer.HasDrawing(world.Frame) != false ? 1 : 0)
            + layer.Keys.Count
            + (rig is not null ? rig.Bones.Length : 0)
            + (rig is not null ? rig.Keys.Length : 0);
    }

    /// <summary>
    /// Whether the step's goal is reached, measured on the sheet against the world as it stood when the
    /// step began. A goal with a guide is checked against the guide; a goal nothing on the sheet can show
    /// (a key pressed, a palette written) counts as met, as the screen alone names it.
    /// </summary>
    public static bool IsMet(TourStep step, TourWorld world, TourBaseline start)
    {
        var guide = step.Guide;
        var main = MainStroke(world);
        bool grew = Score(world) > start.Score;
        // A negative step frame means the frame currently shown.
        int frame = step.Frame >= 0 ? step.Frame : world.Frame;
        // Index of the last frame; with no frames this is -1, which no shown frame matches.
        int last = world.Project.FrameCount - 1;
        // Goals sharing an arm are aliases for one check; guide-based arms fail when the step has
        // no guide, except Erased, which then falls back to the score dropping below the start.
        return step.Goal switch
        {
            TourGoal.PickTool or TourGoal.ToolSelected or TourGoal.CameraTool => step.Tool is not { } tool || world.Tool == tool,
            TourGoal.Draw or TourGoal.Strokes => grew && Strokes(world).Count(s => s.Count > 0) >= Math.Max(1, step.Count),
            TourGoal.Tone or TourGoal.ToneStroke => world.DrawTone && grew,
            TourGoal.Erased => guide is { } zone ? IsErased(zone, world) : Score(world) < start.Score,
            TourGoal.Thicker => start.Thickness > 0f && ThickestOf(world) >= start.Thickness * ThickerBy,
            TourGoal.PoseAt => HasPose(frame, world),
            TourGoal.FillAt => guide is { } seed && Strokes(world).Any(s => s.Fill && FillsPoint(s, seed, world)),
            TourGoal.PathAt => guide is { } path && Strokes(world).Any(s => FollowsPath(s, path, world)),
            TourGoal.ShapeAt => guide is { } box && Strokes(world).Any(s => CoversBox(s, box, world)),
            TourGoal.LineAt => guide is { } line && Strokes(world).Any(s => FollowsLine(s, line, world)),
            TourGoal.PointAt => guide is { } point && HasPointNear(point, world),
            TourGoal.Drag or TourGoal.MovedTo => guide is { } to && IsAt(to, world),
            TourGoal.PivotAt => guide is { } pivot && IsPivotAt(pivot, world),
            TourGoal.HasPivot => world.Project.PivotOnSheet(world.Layer, world.Frame) is not null,
            TourGoal.BoneAt or TourGoal.BonesAt => guide is { } bone && HasBone(bone, world),
            TourGoal.Bones => (world.Draft ?? world.Layer.Rig) is { } rig && rig.Bones.Length >= Math.Max(1, step.Count),
            TourGoal.Grown => main is not null && start.Size != default && SizeOf(main).Length() >= start.Size.Length() * GrownBy,
            TourGoal.Halved => main is not null && start.Size != default && SizeOf(main).Length() <= start.Size.Length() * 0.6f,
            TourGoal.Turned => main is not null && TurnBetween(AngleOf(main), start.Angle) >= TurnedBy,
            TourGoal.Gone => !Strokes(world).Any(s => s.Count > 0),
            TourGoal.Played => world.Playing,
            TourGoal.Frame or TourGoal.TimelineFrame => step.Frame < 0 || world.Frame == step.Frame,
            TourGoal.TimelineLast or TourGoal.LastFrame or TourGoal.Last => world.Frame == last,
            // Extend holds the drawing on to the frame shown (the last one): the sheet there grows, not the length.
            TourGoal.Extended => grew,
            TourGoal.BecameFrame => world.Project.FrameCount > start.FrameCount,
            TourGoal.LayerNear => TourDepth.IsNear(step, world),
            TourGoal.LayerFar => TourDepth.IsFar(step, world),
            TourGoal.LayerPicked or TourGoal.BackgroundPicked => TourDepth.IsPicked(step, world),
            TourGoal.BackgroundTurned => TourDepth.IsTurned(step, world),
            TourGoal.PickColor or TourGoal.PickedColor => world.Color != start.Color,
            TourGoal.EffectAdded or TourGoal.Blurred => TourTricks.EffectsOf(world) is { Length: > 0 } now && now != start.Effects,
            TourGoal.DeformEdited or TourGoal.DeformApplied => world.DeformEdited,
            TourGoal.Kind => CurvesOf(world) != start.Curves,
            TourGoal.Gaze or TourGoal.Tapped => PadsOf(world) != start.Pads,
            TourGoal.CameraPanned => TourDepth.IsPanned(world),
            TourGoal.CameraOrbited => TourDepth.IsOrbited(world),
            TourGoal.CameraMovedIn => TourDepth.IsMovedIn(world),
            TourGoal.WorkspaceIs => step.Workspace is null || world.WorkspaceId == step.Workspace,
            TourGoal.ExportOpen => world.ExportOpen,
            TourGoal.Exported => world.ExportsDone > start.ExportsDone,
            TourGoal.Saved => world.Saved,
            _ => TourTricks.IsMet(step, world, start),
        };
    }

    /// <summary>Does this looker even do what the lesson asks?</summary>
    public static bool WrongTool(TourStep step, TourWorld world)
        => step.Tool is { } wanted && IsCanvasGoal(step.Goal) && world.Tool != wanted;

    /// <summary>
    /// Someone [alt]-dragged their whole layer into place on a *pose* lesson: the checks pass,
    /// and the lesson quietly never taught the bone idea. The one honest test is a structural one —
    /// a pose step leaves this layer's whole-canvas transform exactly where it was.
    /// </summary>
    public static bool MovedWholeLayer(TourStep step, TourWorld world)
        => step.Goal == TourGoal.PoseAt && world.Layer.HasMotion;

    /// <summary>
    /// Goals that need a particular tool on the canvas; WrongTool flags only these, so other goals
    /// never warn about the tool.
    /// </summary>
    private static bool IsCanvasGoal(TourGoal goal) => goal is
        TourGoal.Drag or TourGoal.ShapeAt or TourGoal.LineAt or TourGoal.FillAt
            or TourGoal.BoneAt or TourGoal.PoseAt or TourGoal.PathAt or TourGoal.Erased
            or TourGoal.PickedColor or TourGoal.MovedTo or TourGoal.Grown or TourGoal.Turned
            or TourGoal.PointAt or TourGoal.Thicker or TourGoal.HasPivot or TourGoal.PivotAt
            or TourGoal.DeformEdited or TourGoal.Blurred or TourGoal.ToneStroke;

    /// <summary>
    /// Empty when the current frame has no cel, so every check over strokes then finds nothing.
    /// </summary>
    private static IEnumerable<Stroke> Strokes(TourWorld world)
        => world.Layer.PeekCel(world.Frame)?.Strokes ?? [];

    /// <summary>Does this stroke sit on the box at about the box's size.</summary>
    private static bool CoversBox(Stroke stroke, TourGuide box, TourWorld world)
    {
        // A fill without an outline is rejected, so filling an area cannot stand in for drawing
        // the shape.
        if (stroke.Fill && !stroke.Outline) return false;
        // Bounds returns false for a stroke with no points.
        if (!Bounds(stroke, out var low, out var high)) return false;
        var (w, h) = Sheet(world);
        var (wanted, wantedSize) = Wanted(box, w, h);
        var size = high - low;
        // Centre within Reach and each side within range: a guide from 0.2 to 0.4 on a 1000-wide
        // sheet wants centre 300 and width 200, and a stroke from 210 to 390 (centre 300, width
        // 180) passes.
        return IsNear((low + high) / 2f, wanted, w, h)
            && size.X >= wantedSize.X * MinSize && size.X <= wantedSize.X * MaxSize
            && size.Y >= wantedSize.Y * MinSize && size.Y <= wantedSize.Y * MaxSize;
    }

    /// <summary>Does the open stroke start and end at the line's two ends, either way round.</summary>
    private static bool FollowsLine(Stroke stroke, TourGuide line, TourWorld world)
    {
        // A closed stroke or one with fewer than two points has no open start and end to compare.
        if (stroke.Closed || stroke.Count < 2) return false;
        var (w, h) = Sheet(world);
        var points = stroke.Snapshot().Points;
        var first = new Vector2(points[0].X, points[0].Y);
        // Only the endpoints are tested; the middle of the stroke may wander anywhere.
        var last = new Vector2(points[points.Length - 1].X, points[points.Length - 1].Y);
        return JoinsEnds(first, last, line, w, h);
    }

    /// <summary>Is there a filled area over the spot — filling somewhere else is not the lesson.</summary>
    private static bool FillsPoint(Stroke stroke, TourGuide seed, TourWorld world)
    {
        // Only the guide's first corner is used as the seed, and it is tested against the stroke's
        // bounding box, handles included, not against the filled shape itself.
        if (!stroke.Fill || !Bounds(stroke, out var low, out var high)) return false;
        var (w, h) = Sheet(world);
        var x = seed.X1 * w;
        var y = seed.Y1 * h;
        return x >= low.X && x <= high.X && y >= low.Y && y <= high.Y;
    }

    /// <summary>Is there a bone running along the line — any bone will do.</summary>
    private static bool HasBone(TourGuide guide, TourWorld world)
    {
        var (w, h) = Sheet(world);
        var rig = world.Draft ?? world.Layer.Rig;
        if (rig is not null)
        {
            foreach (var bone in rig.Bones)
            {
                // Bone origin and tip are compared directly with scaled guide ends, so both are
                // taken as sheet units.
                if (JoinsEnds(bone.Origin, bone.Tip, guide, w, h))
                    return true;
            }
        }
        return false;
    }

    /// <summary>Did this frame get a pose of its own — not the rest shape under another name.</summary>
    private static bool HasPose(int frame, TourWorld world)
    {
        // Only the committed layer rig is read here, not a draft.
        var rig = world.Layer.Rig;
        if (rig is not null)
        {
            foreach (var key in rig.Keys)
            {
                // A key whose pose is zero is the rest shape and does not count as a pose.
                if (key.Frame == frame && !key.Pose.IsZero) return true;
            }
        }
        return false;
    }

    /// <summary>Do the two points sit on the line's two ends, in either order.</summary>
    private static bool JoinsEnds(Vector2 a, Vector2 b, TourGuide line, float w, float h)
    {
        var p1 = new Vector2(line.X1 * w, line.Y1 * h);
        var p2 = new Vector2(line.X2 * w, line.Y2 * h);
        // The && pairs bind before the ||, so either direction of the stroke or bone satisfies the
        // line.
        return IsNear(a, p1, w, h) && IsNear(b, p2, w, h) || IsNear(a, p2, w, h) && IsNear(b, p1, w, h);
    }

    /// <summary>
    /// A per-axis box test, not a circular distance, so the reach is wider along the longer axis.
    /// </summary>
    private static bool IsNear(Vector2 a, Vector2 b, float w, float h)
        => MathF.Abs(a.X - b.X) <= Reach * w && MathF.Abs(a.Y - b.Y) <= Reach * h;

    /// <summary>The bounding box of the stroke, including where its controls bend it.</summary>
    private static bool Bounds(Stroke stroke, out Vector2 low, out Vector2 high)
    {
        // Extremes start reversed so the first point replaces both; an empty stroke leaves them
        // unchanged and the method returns false.
        low = new Vector2(float.MaxValue);
        high = new Vector2(float.MinValue);
        var points = stroke.Snapshot().Points;
        for (int i = 0; i < points.Length; i++)
        {
            var p = new Vector2(points[i].X, points[i].Y);
            low = Vector2.Min(low, p);
            high = Vector2.Max(high, p);
            if (points[i].Handles is { } h)
            {
                // Handle offsets are added to their point, widening the box to the control points,
                // so it can extend past the drawn curve.
                low = Vector2.Min(Vector2.Min(low, p + h.In), p + h.Out);
                high = Vector2.Max(Vector2.Max(high, p + h.In), p + h.Out);
            }
        }
        return points.Length > 0;
    }

    private static (float W, float H) Sheet(TourWorld world)
        => (world.Project.Canvas.Width, world.Project.Canvas.Height);

    public static Vector2 CenterOf(Stroke stroke)
        => Bounds(stroke, out var low, out var high) ? (low + high) / 2f : default;

    /// <summary>
    /// Expects X1 ≤ X2 and Y1 ≤ Y2; a guide with reversed corners contains no point.
    /// </summary>
    public static bool IsInside(StrokePoint point, TourGuide box, float w, float h)
        => point.X >= box.X1 * w && point.X <= box.X2 * w && point.Y >= box.Y1 * h && point.Y <= box.Y2 * h;

    private static (Vector2 Center, Vector2 Size) Wanted(TourGuide guide, float w, float h)
    {
        // A radial guide gives the centre in X1,Y1 and a rim point in X2,Y2: centre (500,300) with
        // rim (560,300) gives radius 60 and a wanted size of 120×120.
        if (guide.Kind == TourGuideKind.Radial)
        {
            var center = new Vector2(guide.X1 * w, guide.Y1 * h);
            float radius = Vector2.Distance(center, new Vector2(guide.X2 * w, guide.Y2 * h));
            return (center, new Vector2(radius * 2f));
        }
        // Absolute differences let a box guide's corners come in either order.
        var size = new Vector2(MathF.Abs(guide.X2 - guide.X1) * w, MathF.Abs(guide.Y2 - guide.Y1) * h);
        return (new Vector2((guide.X1 + guide.X2) / 2f * w, (guide.Y1 + guide.Y2) / 2f * h), size);
    }

    /// <summary>
    /// A fingerprint of every key's curves; any curve change or added or removed key changes the
    /// string, which Kind compares with the baseline.
    /// </summary>
    private static string CurvesOf(TourWorld world)
        => string.Join('|', world.Layer.Keys.Select(k => $"{k.Curve.ToCode()},{k.CurveY?.ToCode()},{k.CurveAngle?.ToCode()},{k.CurveScale?.ToCode()},{k.CurveZ?.ToCode()}"));

    /// <summary>
    /// Same idea for pad tracks, relying on each key's ToString to reflect its contents.
    /// </summary>
    private static string PadsOf(TourWorld world)
        => string.Join('|', world.Project.Pads
            .SelectMany(p => p.Track.Keys)
            .Select(k => k.ToString()));

    /// <summary>
    /// The first stroke with points stands for the drawing in size, angle and position checks.
    /// </summary>
    private static Stroke? MainStroke(TourWorld world) => Strokes(world).FirstOrDefault(s => s.Count > 0);

    private static Vector2 SizeOf(Stroke stroke)
    {
        // The returned flag is ignored because callers pass MainStroke's result, chosen for a
        // nonzero count.
        Bounds(stroke, out var low, out var high);
        return high - low;
    }

    /// <summary>
    /// The angle from the box centre to the first point, so rotating the stroke moves this angle
    /// while scaling does not.
    /// </summary>
    private static float AngleOf(Stroke stroke)
    {
        var center = CenterOf(stroke);
        var first = stroke.Snapshot().Points[0];
        var to = new Vector2(first.X, first.Y) - center;
        return MathF.Atan2(to.Y, to.X);
    }

    private static float TurnBetween(float a, float b)
    {
        // Folds the difference into 0..π: a = 3.0 and b = -3.0 differ by 6.0, which exceeds π and
        // becomes 2π − 6.0 ≈ 0.28, enough for Turned.
        var turn = MathF.Abs(a - b) % (2f * MathF.PI);
        return turn > MathF.PI ? 2f * MathF.PI - turn : turn;
    }

    private static float ThickestOf(TourWorld world)
    {
        // Thickness is stroke size times point pressure; an empty sheet yields 0, and Thicker then
        // fails because it needs a positive start.
        float thickest = 0f;
        foreach (var stroke in Strokes(world))
        {
            foreach (var point in stroke.Snapshot().Points)
                thickest = MathF.Max(thickest, stroke.Size * point.Pressure);
        }
        return thickest;
    }

    private static bool FollowsPath(Stroke stroke, TourGuide path, TourWorld world)
        => stroke.Count >= PathPoints && FollowsLine(stroke, path, world);
    private static bool IsErased(TourGuide zone, TourWorld world)
    {
        var (w, h) = Sheet(world);

        // Out of how many, not just how totally.
        int hits = 0, total = 0;
        foreach (var stroke in Strokes(world))
        {
            // Eraser strokes are the removal itself, so their points are left out of both counts.
            if (stroke.IsEraser) continue;
            foreach (var point in stroke.Snapshot().Points)
            {
                total++;
                if (IsInside(point, zone, w, h)) hits++;
            }
        }
        // With 100 points and 10 still inside, 10 ≤ 90 × 0.2 = 18 passes; total > hits means
        // something must remain outside, so an empty sheet fails.
        return total > hits && hits <= (total - hits) * ErasedShare;
    }

    private static bool IsAt(TourGuide line, TourWorld world)
    {
        var main = MainStroke(world);
        if (main is null) return false;
        var (w, h) = Sheet(world);
        // Only the guide's end point matters: the main stroke's box centre must land near where
        // the drag ends.
        return IsNear(CenterOf(main), new Vector2(line.X2 * w, line.Y2 * h), w, h);
    }

    private static bool HasPointNear(TourGuide drag, TourWorld world)
    {
        var (w, h) = Sheet(world);
        // Any point of any stroke near the guide's end point satisfies the goal.
        var end = new Vector2(drag.X2 * w, drag.Y2 * h);
        foreach (var stroke in Strokes(world))
        {
            foreach (var point in stroke.Snapshot().Points)
            {
                if (IsNear(new Vector2(point.X, point.Y), end, w, h)) return true;
            }
        }
        return false;
    }

    private static bool IsPivotAt(TourGuide drag, TourWorld world)
    {
        // No pivot on the sheet at the current frame means the goal is not met.
        if (world.Project.PivotOnSheet(world.Layer, world.Frame) is not { } pivot) return false;
        var (w, h) = Sheet(world);
        return IsNear(pivot, new Vector2(drag.X2 * w, drag.Y2 * h), w, h);
    }
}
