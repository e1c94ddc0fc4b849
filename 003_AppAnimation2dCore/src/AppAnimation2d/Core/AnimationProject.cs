using System.Numerics;
using AppAnimation2d.Core.Camera;
using AppAnimation2d.Core.Deform;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;
using AppAnimation2d.Core.Puppeteer;
using AppAnimation2d.Core.Raster;
using AppAnimation2d.Core.Story;

namespace AppAnimation2d.Core;

/// <summary>
/// The whole document: the canvas, the layers (stored bottom→top; "up" in the
/// UI is the last element) and the node <see cref="Graph"/> that composes
/// their transforms.
/// </summary>
public sealed partial class AnimationProject
{
    /// <summary>The bounds of every finite point in <paramref name="shapes"/>; <c>null</c> when there is none.</summary>
    private static Box? BoxOf(List<StrokePoint[]> shapes)
    {
        // Start inverted, so the first finite point sets both ends.
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (StrokePoint[] shape in shapes)
        {
            foreach (StrokePoint point in shape)
            {
                if (!float.IsFinite(point.X) || !float.IsFinite(point.Y))
                {
                    continue;
                }
                minX = MathF.Min(minX, point.X);
                maxX = MathF.Max(maxX, point.X);
                minY = MathF.Min(minY, point.Y);
                maxY = MathF.Max(maxY, point.Y);
            }
        }
        // maxX stays below minX only when no finite point was seen, including no shapes at all. A
        // single point gives a zero-size box, not null.
        return maxX < minX ? null : new Box(minX, minY, maxX, maxY);
    }

    /// <summary>Whether the test button is applying turns right now.</summary>
    public bool IsPoseTesting => _poseTest is { Count: > 0 };

    /// <summary>
    /// Turns one knob while testing (<see cref="IsPoseTesting"/>): <paramref name="controller"/>'s
    /// turn becomes <paramref name="degrees"/> instead of its own knob angle;
    /// <c>0</c> takes it out of the test. <b>Thread:</b> UI thread.
    /// </summary>
    public void SetPoseTest(NodeId controller, float degrees)
    {
        // NaN or infinite angles and non-controllers are ignored without changing anything.
        if (!IsController(controller) || !float.IsFinite(degrees))
        {
            return;
        }
        // Zero means no test, so it leaves the dictionary instead of holding 0; the dictionary may
        // stay empty, which is why IsPoseTesting checks Count.
        if (degrees == 0f)
        {
            _poseTest?.Remove(controller);
            return;
        }
        (_poseTest ??= [])[controller] = degrees;
    }

    /// <summary>A controller's test angle: the one <see cref="SetPoseTest"/> gave it, else <c>0</c>.</summary>
    public float PoseTestAngle(NodeId controller) =>
        _poseTest is not null && _poseTest.TryGetValue(controller, out float angle) ? angle : 0f;

    /// <summary>Leaves every controller at its own knob angle.</summary>
    public void ClearPoseTest() => _poseTest = null;

    /// <summary>The turn a tested controller applies around its pivot, or <c>null</c> when it is not being tested.</summary>
    private Matrix3x2? PoseTestTurn(NodeId controller) =>
        _poseTest is not null && _poseTest.TryGetValue(controller, out float angle)
            ? Matrix3x2.CreateRotation(angle * MathF.PI / CylinderMaxAngle, ControllerPivot(controller))
            : null;

    // ---- cut to layer -----------------------------------------------------

    /// <summary>
    /// Lifts a source layer's selected region out onto a layer of its own: a new
    /// raster layer just above the source, holding the pixels on this frame only.
    /// <paramref name="keepInSource"/> makes it a copy: the source keeps its
    /// pixels too. <paramref name="offsetX"/> and <paramref name="offsetY"/> put
    /// the pasted pixels at that shift from where they were cut from. Undoable;
    /// <c>null</c> when the region holds nothing or the source can't be cut.
    /// <b>Thread:</b> UI thread.
    /// </summary>
    public Layer? CutRasterToLayer(
        Layer source, int frame, RasterRegion region, string name, bool keepInSource = false, int offsetX = 0, int offsetY = 0)
    {
        if (!source.IsRaster || source.IsLocked || frame < 0 || !_layers.Contains(source) || source.PeekRaster(frame) is null)
        {
            return null;
        }
        RasterEdit origin = source.BeginRasterEdit(frame);
        RasterPixels? cut = origin.ExtractRegion(region);
        if (cut is null)
        {
            return null; // nothing there: no empty layer, no wrapped step
        }
        // The group opens only once there is something to cut, so an empty region records no undo
        // step.
        using var _ = History.Group();
        Layer piece = NewLayer(name);
        piece.MakeRaster();
        // Layers are stored bottom to top, so index + 1 is just above the source.
        InsertLayer(_layers.IndexOf(source) + 1, piece);
        RasterEdit dest = piece.BeginRasterEdit(frame);
        // The cut keeps its own bounds, so a zero offset pastes it where it was.
        dest.DrawPixels(cut.Left + offsetX, cut.Top + offsetY, cut.Width, cut.Height, cut.Rgba);
        dest.Commit();
        // The source edit is committed only when pixels are erased; with keepInSource the source's
        // cel is left as it was.
        if (!keepInSource)
        {
            origin.EraseRegion(region);
            origin.Commit();
        }
        return piece;
    }

    /// <summary>
    /// Lifts a vector layer's selected strokes out onto a layer of their own, just above the
    /// source, moving with the source's keys so nothing shifts on screen. The strokes themselves
    /// move (the same instances), from whichever of the source's drawings holds them. Undoable.
    /// <b>Thread:</b> UI thread.
    /// </summary>
    public Layer ExtractStrokes(Layer source, IEnumerable<Stroke> strokes)
    {
        // A set, so membership checks while scanning every cel stay cheap; duplicates in the input
        // count once.
        var picked = strokes.ToHashSet();
        using var _ = History.Group();
        Layer piece = NewLayer(source.Name);
        InsertLayer(_layers.IndexOf(source) + 1, piece);
        // Copying the source's motion makes the moved strokes keep their place on screen.
        piece.CopyMotionFrom(source);
        foreach (int frame in source.CelFrames)
        {
            if (source.PeekCel(frame) is not { } cel) continue;
            // Listed before removing, so the cel isn't changed while its strokes are being
            // enumerated.
            var moving = cel.Strokes.Where(picked.Contains).ToList();
            if (moving.Count == 0) continue;
            // Removed before added: the same instances must never sit in two cels.
            cel.RemoveStrokes(moving);
            piece.Cel(frame).AddRange(moving);
        }
        return piece;
    }

    #region Reach attach

    /// <summary>
    /// Poses the rig an attach rides so the point it rides stands at
    /// <paramref name="sheetTarget"/>, and keys that pose at <paramref name="frame"/>.
    /// A <see cref="DeformMode.Bones"/> rig reaches through its bones, the other
    /// modes along their curve; envelope rigs can't be reached.
    /// </summary>
    /// <param name="flipElbow">Flips the bend of a bones rig's reach.</param>
    public bool ReachAttach(NodeId attach, Vector2 sheetTarget, int frame, bool flipElbow = false)
    {
        NodeId[] hold = new NodeId[1];
        // The ridden rig belongs to the layer that owns the attach's first input. Empty rigs,
        // envelope rigs and a total transform that can't be inverted all fail before anything is
        // written.
        if (!IsAttach(attach) || Graph.InputsOf(attach, 0, hold) == 0 ||
            OwnerLayerOf(hold[0]) is not { } owner ||
            owner.Rig is not { IsEmpty: false } rigData ||
            rigData.Mode == DeformMode.Envelope ||
            !Matrix3x2.Invert(owner.TotalTransformAt(frame), out Matrix3x2 onForm))
        {
            return false;
        }
        // The sheet target is taken into the layer's own form space, where the rig's points live.
        Vector2 formTarget = Vector2.Transform(sheetTarget, onForm);
        AttachAnchor anchor = AttachOf(attach).Anchor;
        // A rig with no strokes, used only to evaluate the pose; nothing is drawn with it.
        DeformRig rig = new(Array.Empty<Stroke>(), rigData, null);
        Vector2[] pose = rigData.PoseAt(frame).Values.ToArray();
        // Applied first, so the reach starts from the pose the rig really has at this frame.
        rig.ApplyPose(new RigPose(pose));
        bool moved = rigData.Mode == DeformMode.Bones
            ? ReachBones(rig, pose, anchor, formTarget, flipElbow)
            : ReachCurve(rig, rigData, pose, anchor, formTarget);
        // A key is set only when the reach changed the pose; && stops SetRigKey otherwise.
        return moved && owner.SetRigKey(frame, new RigPose(pose), Easing.EaseInOut, false);
    }

    /// <summary>
    /// Keeps an attach's point where it sits at <paramref name="from"/> across
    /// <paramref name="from"/>..<paramref name="to"/>: <see cref="ReachAttach"/>
    /// at each frame, all on one undo step. Only the first frame takes
    /// <paramref name="flipElbow"/>. Returns how many frames were keyed.
    /// </summary>
    public int PinAttach(NodeId attach, int from, int to, bool flipElbow = false)
    {
        // A range of one frame (to == from) keys nothing.
        if (!IsAttach(attach) || from < 0 || to <= from)
        {
            return 0;
        }
        // The spot to stay on is where it sits at the first frame, on the sheet.
        Vector2 stay = Vector2.Transform(AttachOf(attach).Anchor.Rest, AttachMatrixAt(attach, from));
        int yes = 0;
        using (History.Group())
        {
            // Both ends are included. A frame whose reach fails is skipped and not counted, and
            // the rest still run.
            for (int frame = from; frame <= to; frame++)
            {
                // Later frames start from whatever pose the rig has there, so their elbow keeps
                // the bend it already has.
                if (ReachAttach(attach, stay, frame, flipElbow && frame == from))
                {
                    yes++;
                }
            }
        }
        return yes;
    }

    /// <summary>
    /// Reaches through the bones: the bone the attach rides (the one nearest its point at rest
    /// when it names none) and that bone's parent bend as a two-bone arm so the ridden point lands
    /// on <paramref name="target"/>, or as close as the arm's length allows; a bone without a
    /// parent only turns toward it. The elbow keeps the side it bends to unless
    /// <paramref name="flipElbow"/>. Writes the turns into <paramref name="pose"/>; <c>false</c>
    /// when nothing changed.
    /// </summary>
    private static bool ReachBones(DeformRig rig, Vector2[] pose, AttachAnchor anchor, Vector2 target, bool flipElbow)
    {
        ReadOnlySpan<BoneSpec> specs = rig.Data.Bones;
        // Two pose entries per bone; a shorter pose is refused rather than read past its end.
        if (specs.Length == 0 || pose.Length < specs.Length * 2)
        {
            return false;
        }
        // The uint cast sends a negative bone (none named) as well as an out-of-range one to the
        // nearest rest bone.
        int bone = (uint)anchor.Bone < (uint)specs.Length ? anchor.Bone : NearestRestBone(specs, anchor.Rest);
        Matrix3x2.Invert(DeformRig.RestWorld(specs[bone]), out Matrix3x2 intoBone);
        Vector2 reach = Vector2.Transform(anchor.Rest, intoBone); // the ridden point, on the bone's own axes
        // The copy exists only for the change test at the end.
        Vector2[] before = (Vector2[])pose.Clone();
        var world = new Matrix3x2[specs.Length];
        var local = new Matrix3x2[specs.Length];
        DeformRig.PoseBones(specs, pose, world, local);

        int parent = specs[bone].Parent;
        if (parent >= 0)
        {
            Vector2 pivot = world[parent].Translation;
            Vector2 joint = world[bone].Translation;
            Vector2 hand = Vector2.Transform(reach, world[bone]);
            float upper = Vector2.Distance(pivot, joint);
            // The ridden point's distance from the bone origin, measured on the bone's own axes,
            // is the forearm.
            float lower = reach.Length();
            Vector2 toTarget = target - pivot;
            // Guards the divisions in the law of cosines: a zero-length upper or lower arm, or a
            // target on the pivot, leaves the parent as it is.
            if (upper > 1e-4f && lower > 1e-4f && toTarget.LengthSquared() > 1e-8f)
            {
                // Law of cosines: the angle at the shoulder between the target and the upper arm.
                float span = Math.Clamp(toTarget.Length(), MathF.Abs(upper - lower) + 1e-4f, upper + lower - 1e-4f);
                // cos A = (b² + c² − a²) / 2bc, with A at the pivot. The second clamp only absorbs
                // float rounding before Acos.
                float cos = Math.Clamp(((upper * upper) + (span * span) - (lower * lower)) / (2f * upper * span), -1f, 1f);
                // The sign tells which side of the pivot→joint line the ridden point lies on now.
                // Keeping it keeps the elbow bending the way it already bends.
                float side = Cross(hand - pivot, joint - pivot) < 0 ? -1f : 1f;
                if (flipElbow)
                {
                    side = -side;
                }
                // The wanted upper-arm direction is the target direction turned by the shoulder
                // angle on the kept side. The turn is that minus the current upper-arm direction,
                // wrapped so it never spins the long way.
                float turn = Wrap(Angle(toTarget) + (side * MathF.Acos(cos)) - Angle(joint - pivot));
                // The parent's current world angle, read from the matrix's first row; this assumes
                // a rotation with at most uniform scale. The parent is handed that plus the turn.
                float parentAngle = MathF.Atan2(world[parent].M12, world[parent].M11);
                DeformRig.TurnBone(specs, pose, parent, parentAngle + turn);
                // Re-posed so world[bone] carries the parent's new turn before the bone aims
                // itself below.
                DeformRig.PoseBones(specs, pose, world, local);
            }
        }

        // A ridden point at the bone origin has no direction, so the bone can't aim it.
        if (reach.LengthSquared() > 1e-8f)
        {
            Vector2 root = world[bone].Translation;
            if ((target - root).LengthSquared() > 1e-8f)
            {
                // reach is in bone axes, so its angle is where the point sits relative to the
                // bone. Subtracting it makes the bone's angle point the ridden point straight at
                // the target.
                DeformRig.TurnBone(specs, pose, bone, Angle(target - root) - Angle(reach));
            }
        }
        // false when every turn came out as it was, for example when the point already sits on the
        // target.
        return !pose.AsSpan().SequenceEqual(before);
    }

    /// <summary>The bone whose rest segment passes nearest <paramref name="point"/>.</summary>
    private static int NearestRestBone(ReadOnlySpan<BoneSpec> specs, Vector2 point)
    {
        // With every distance NaN, bone 0 is kept.
        int best = 0;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < specs.Length; i++)
        {
            Vector2 along = specs[i].Tip - specs[i].Origin;
            // The projection of the point onto the rest segment, clamped to its ends. A bone with
            // no length (tip on origin) is measured from its origin. For a segment from (0,0) to
            // (4,0), the point (2,3) gives t = 0.5 and distance 3.
            float t = along.LengthSquared() < 1e-8f ? 0f
                : Math.Clamp(Vector2.Dot(point - specs[i].Origin, along) / along.LengthSquared(), 0f, 1f);
            float distance = Vector2.Distance(point, specs[i].Origin + (along * t));
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Reaches along the curve: the two curve points around where the attach's point is bound move
    /// together with their handles, each by its share of the segment at that spot, until the
    /// point the curve carries lands on <paramref name="target"/>. A few passes, since the curve's
    /// turn moves the carried point as well. Writes the moves into <paramref name="pose"/> and
    /// leaves <paramref name="rig"/> posed with it; <c>false</c> when nothing changed.
    /// </summary>
    private static bool ReachCurve(DeformRig rig, RigData rigData, Vector2[] pose, AttachAnchor anchor, Vector2 target)
    {
        const int Passes = 4;
        ReadOnlySpan<ControlPoint> rest = rigData.Curve;
        // The pose holds three entries per curve point; the point itself is the first of each
        // three, which is the only one written below.
        if (rig.Curve is not { } curve || rest.Length < 2 || pose.Length < rest.Length * 3)
        {
            return false;
        }
        Vector2[] point = [anchor.Rest];
        var binding = new CurveBinding[1];
        CurveRig.Bind(point, rest, binding);
        // The integer part of T is the segment and the fraction is u. The Min keeps T on the last
        // point inside the last segment: with 4 points, T = 3 gives segment 2 and u = 1, while T =
        // 2.25 gives segment 2 and u = 0.25.
        int segment = Math.Min((int)binding[0].T, rest.Length - 2);
        float u = binding[0].T - segment;
        // Bernstein weights of a cubic segment at u: near is the weight of the start point plus
        // its outgoing handle, (1-u)³ + 3(1-u)²u, and far is the rest, the weight of the end point
        // plus its incoming handle. Moving a point together with its handles moves the carried
        // point by that weight times the move.
        float near = ((1 - u) * (1 - u) * (1 - u)) + (3 * (1 - u) * (1 - u) * u);
        float far = 1 - near;
        // Least-squares split of the miss. Moving the start by miss·near/norm and the end by
        // miss·far/norm moves the carried point by miss·(near² + far²)/norm, which is exactly
        // miss. For example, u = 0.5 gives near = far = 0.5 and norm = 0.5, so both points move by
        // the full miss; u = 0 gives near = 1 and far = 0, so only the start point moves.
        float norm = (near * near) + (far * far);

        Vector2[] before = (Vector2[])pose.Clone();
        var at = new Vector2[1];
        for (int pass = 0; pass < Passes; pass++)
        {
            curve.MapPoints(point, at);
            Vector2 miss = target - at[0];
            // Close enough within 1e-3 sheet units (the square root of 1e-6); later passes are
            // skipped.
            if (miss.LengthSquared() < 1e-6f)
            {
                break;
            }
            pose[segment * 3] += miss * (near / norm);
            pose[(segment + 1) * 3] += miss * (far / norm);
            // Re-posed every pass, so the next measurement sees the curve's new shape; this also
            // leaves the rig posed as the summary promises.
            rig.ApplyPose(new RigPose(pose));
        }
        return !pose.AsSpan().SequenceEqual(before);
    }

    private static float Angle(Vector2 v) => MathF.Atan2(v.Y, v.X);

    /// <summary>The z of <c>a × b</c> — which side of <paramref name="a"/> holds <paramref name="b"/>.</summary>
    private static float Cross(Vector2 a, Vector2 b) => (a.X * b.Y) - (a.Y * b.X);

    /// <summary>Wraps an angle into -π..π.</summary>
    private static float Wrap(float angle) => MathF.IEEERemainder(angle, 2f * MathF.PI);


    #endregion

    /// <summary>
    /// The drawing a swap holds on a strokes layer at <paramref name="time"/>, as the layer's own
    /// swap provider gives it to the layer's snapshot; <c>null</c> when nothing is swapped in.
    /// </summary>
    private static DrawingDocument? DrawingSwapCel(Layer layer, float time) =>
        layer.DrawingSwapProvider?.Invoke(time);

    /// <summary>
    /// A layer's drawing to show at <paramref name="frame"/> right now: the
    /// swapped-in cel of a strokes layer while a swap holds it
    /// (<see cref="DrawingSwapFor"/>), the layer's own cel otherwise, <c>null</c>
    /// on an empty frame.
    /// </summary>
    public DrawingDocument? ShownCel(Layer layer, int frame, float time) =>
        (layer.IsRaster ? null : DrawingSwapFor(layer, time)) ?? layer.PeekCel(frame);

    /// <summary>
    /// Brings a swapped-in drawing back to the layer's own cel: its strokes
    /// replace the layer's own drawing at <paramref name="frame"/>. Undoable;
    /// <c>false</c> when no swap holds a drawing here (<see cref="DrawingSwapFor"/>)
    /// or the layer's own cel already has those strokes. <b>Thread:</b> UI thread.
    /// </summary>
    public bool BringShownDrawing(Layer layer, int frame, float time)
    {
        if (layer.IsRaster || DrawingSwapFor(layer, time) is not { } shown)
        {
            return false;
        }
        Stroke[] strokes = [.. shown.Strokes];
        if (layer.PeekCel(frame) is { } own && Layer.SameDrawing(own.Strokes, strokes))
        {
            return false; // already the layer's own drawing
        }
        PinDrawings(layer.Node);
        layer.Cel(frame).ReplaceWith(strokes);
        return true;
    }

    /// <summary>
    /// Hands a finished retouch back: <paramref name="before"/> became the
    /// strokes of <c>layer.PeekCel(frame)</c>. When <paramref name="before"/> is a
    /// library drawing, the library entry and every other frame showing it take
    /// the result. Otherwise only this frame has it, and the neighbouring frames
    /// still showing <paramref name="before"/> are remembered for
    /// <see cref="ApplyLastRetouchToBlock"/>. <b>Thread:</b> UI thread.
    /// </summary>
    public RetouchResult FinishRetouch(Layer layer, int frame, Stroke[] before)
    {
        // Any earlier held retouch is forgotten first, even when this one records nothing.
        _lastHeldRetouch = null;
        if (layer.IsRaster || before.Length == 0 || layer.PeekCel(frame) is not { } drawing)
        {
            return default;
        }
        Stroke[] result = [.. drawing.Strokes];
        if (Layer.SameDrawing(before, result))
        {
            return default; // nothing changed, nothing to record
        }
        int slot = layer.DrawingLibraryIndexOf(before);
        if (slot >= 0)
        {
            LibraryDrawing[] library = [.. layer.DrawingLibrary];
            library[slot] = library[slot] with { Strokes = result };
            layer.SetDrawingLibrary(library);
            int held = 0;
            // Every other frame showing the old drawing takes the result, not just the
            // neighbouring run; this frame already has it.
            for (int each = 0; each < FrameCount; each++)
            {
                if (each != frame && layer.PeekCel(each) is { } cel && Layer.SameDrawing(cel.Strokes, before))
                {
                    cel.ReplaceWith(result);
                    held++;
                }
            }
            // held + 1 counts this frame too.
            return new RetouchResult(library[slot].Name, held + 1, 0);
        }
        // Not in the library: remember the neighbouring frames that still show it.
        int shown = Block(layer, frame, before).Count;
        if (shown > 0)
        {
            // Kept only when there are neighbours to apply it to.
            _lastHeldRetouch = (layer, frame, before, result);
        }
        return new RetouchResult(null, 1, shown);
    }

    /// <summary>
    /// Puts the last retouch (<see cref="FinishRetouch"/>) on the neighbouring
    /// frames that still show the old drawing, as one undo step, and forgets it.
    /// Returns how many frames changed; <c>0</c> when there is nothing to apply.
    /// <b>Thread:</b> UI thread.
    /// </summary>
    public int ApplyLastRetouchToBlock()
    {
        // The layer may have been removed since the retouch was held.
        if (_lastHeldRetouch is not ({ } layer, int retouched, Stroke[] before, Stroke[] result) || !_layers.Contains(layer))
        {
            return 0;
        }
        // The run is found again now, so frames edited since the retouch no longer count.
        List<int> block = Block(layer, retouched, before);
        using (History.Group())
        {
            foreach (int frame in block)
            {
                layer.Cel(frame).ReplaceWith(result);
            }
        }
        _lastHeldRetouch = null;
        return block.Count;
    }

    /// <summary>
    /// The frames either side of <paramref name="frame"/> (not itself) that show
    /// <paramref name="before"/> without a break: those before it, nearest first,
    /// then those after it.
    /// </summary>
    private List<int> Block(Layer layer, int frame, Stroke[] before)
    {
        var run = new List<int>();
        // Walks outward and stops at the first frame that doesn't show it, so the run has no gaps.
        for (int each = frame - 1; each >= 0 && Shows(layer, each, before); each--)
        {
            run.Add(each);
        }
        for (int each = frame + 1; each < FrameCount && Shows(layer, each, before); each++)
        {
            run.Add(each);
        }
        return run;
    }

    private static bool Shows(Layer layer, int frame, Stroke[] strokes) =>
        layer.PeekCel(frame) is { } cel && Layer.SameDrawing(cel.Strokes, strokes);

    #region rig chain

    /// <summary>Whether a layer's node is alive and hangs on a controller.</summary>
    public bool HasController(Layer layer) =>
        Graph.IsAlive(layer.Node) && !ControllerOf(layer).IsNone;

    /// <summary>
    /// The rig chain behind a layer, parents first: for each controller, the
    /// sheet strokes of the visible layers hanging on it and its pivot on the
    /// sheet at <paramref name="frame"/>. <see cref="RigChain.Empty"/> when the
    /// frame is negative, the layer's node is gone or it hangs on no controller.
    /// </summary>
    public RigChain CollectRigChain(Layer layer, int frame)
    {
        if (frame < 0 || !Graph.IsAlive(layer.Node) || ControllerOf(layer) is not { IsNone: false } leaf)
        {
            return RigChain.Empty;
        }
        NodeId[] ancestry = ControllerAncestry(leaf);
        StrokeSnapshot[][] silhouettes = new StrokeSnapshot[ancestry.Length][];
        Vector2[] pivots = new Vector2[ancestry.Length];
        for (int each = 0; each < ancestry.Length; each++)
        {
            silhouettes[each] = SheetStrokesOf(ancestry[each], frame);
            // The stored pivot is in controller space; here it is taken onto the sheet at this
            // frame.
            pivots[each] = Vector2.Transform(
                ControllerPivot(ancestry[each]), ControllerMatrixAt(ancestry[each], frame));
        }
        return new RigChain(ancestry, silhouettes, pivots);
    }

    /// <summary>
    /// The rig faults of one chain: what <see cref="RigCheck.CheckChain"/> finds
    /// on its silhouettes and pivots, then its attach issues
    /// (<see cref="AttachIssues"/>). None for an empty chain.
    /// </summary>
    public RigCheckIssue[] CheckRigChain(RigChain chain)
    {
        if (chain.IsEmpty)
        {
            return [];
        }
        List<RigCheckIssue> issues = [];
        issues.AddRange(RigCheck.CheckChain(chain.Silhouettes, chain.Pivots, RigChain.TestAngles, 2f));
        issues.AddRange(AttachIssues(chain));
        return [.. issues];
    }

    /// <summary>
    /// Puts the pivot of a chain link back at its drawn center; <c>false</c>
    /// when the link has no center or is not a controller of this project.
    /// </summary>
    public bool CenterRigPivot(RigChain chain, int index, int frame)
    {
        // The uint cast rejects negative indexes along with too-large ones.
        if ((uint)index >= (uint)chain.Controllers.Length || chain.CenterOf(index) is not { } core)
        {
            return false;
        }
        NodeId controller = chain.Controllers[index];
        // The controller may have been removed since the chain was collected.
        if (!IsController(controller)
            || !Matrix3x2.Invert(ControllerMatrixAt(controller, frame), out Matrix3x2 sheetToPivot))
        {
            return false;
        }
        // The center is on the sheet, while the pivot is stored in the controller's own space;
        // hence the inverse of its matrix at this frame.
        SetControllerPivot(controller, Vector2.Transform(core, sheetToPivot));
        return true;
    }

    /// <summary>
    /// The controller chain ending at <paramref name="leaf"/>, parents first,
    /// stepping over attach nodes to the controller above them.
    /// </summary>
    private NodeId[] ControllerAncestry(NodeId leaf)
    {
        var chain = new List<NodeId>();
        var holder = new NodeId[1];
        // The Count bound stops a cycle in the graph from looping forever: at most NodeCount + 1
        // links.
        for (NodeId controller = leaf; IsController(controller) && chain.Count <= Graph.NodeCount; )
        {
            chain.Add(controller);
            NodeId parent = ParentOf(controller, holder);
            // An attach node sits between controllers; the walk skips it to the controller that
            // feeds it.
            controller = IsAttach(parent) ? ControllerAbove(parent, holder) : parent;
        }
        // The walk ran leaf to root; reversing it gives parents first, which CollectRigTree reads
        // with [^1] as the deepest.
        chain.Reverse();
        return chain.ToArray();
    }

    /// <summary>
    /// The strokes of the visible layers hanging on <paramref name="controller"/>
    /// at <paramref name="frame"/>, moved onto the sheet by each layer's total
    /// transform: clean strokes for a strokes layer, the silhouette of a raster cel.
    /// </summary>
    private StrokeSnapshot[] SheetStrokesOf(NodeId controller, int frame)
    {
        List<StrokeSnapshot> strokes = [];
        foreach (Layer each in _layers)
        {
            if (!each.IsVisible || ControllerOf(each) != controller)
            {
                continue;
            }
            Matrix3x2 onSheet = each.TotalTransformAt(frame);
            StrokeSnapshot[] clean = each.IsRaster
                ? each.PeekRaster(frame) is { } cel
                    ? RasterSilhouette.Of(cel)
                    : Array.Empty<StrokeSnapshot>()
                : each.Snapshot(frame, deformed: true);
            foreach (StrokeSnapshot stroke in clean)
            {
                strokes.Add(stroke with { Points = PatchCompose.MovePoints(stroke.Points, onSheet) });
            }
        }
        return [.. strokes];
    }

    /// <summary>
    /// The rig chains under <paramref name="root"/>: one per deepest controller
    /// among the visible layers whose controller chain passes through
    /// <paramref name="root"/>. Nothing when the frame is negative or
    /// <paramref name="root"/> is not a controller.
    /// </summary>
    public IReadOnlyList<RigChain> CollectRigTree(NodeId root, int frame)
    {
        if (frame < 0 || !IsController(root))
        {
            return [];
        }
        // Every visible layer hanging under root, with its controller ancestry.
        List<(Layer Layer, NodeId[] Ancestry)> hung = [];
        foreach (Layer layer in _layers)
        {
            if (ControllerOf(layer) is { IsNone: false } owner && layer.IsVisible && ControllerAncestry(owner) is var ancestry
                && Array.IndexOf(ancestry, root) >= 0)
            {
                hung.Add((layer, ancestry));
            }
        }
        // Controllers some ancestry passes through on its way down.
        HashSet<NodeId> steps = [];
        // Every link but the last of each ancestry is a step on the way down.
        foreach ((_, NodeId[] ancestry) in hung)
        {
            for (int each = 0; each < ancestry.Length - 1; each++)
            {
                steps.Add(ancestry[each]);
            }
        }
        // One chain per deepest controller, each once.
        List<RigChain> chains = [];
        HashSet<NodeId> done = [];
        foreach ((Layer layer, NodeId[] ancestry) in hung)
        {
            // A leaf that is a mid-step of another layer's ancestry is covered by that deeper
            // chain; done keeps two layers on the same leaf from giving two chains.
            if (steps.Contains(ancestry[^1]) || !done.Add(ancestry[^1]))
            {
                continue;
            }
            chains.Add(CollectRigChain(layer, frame));
        }
        return chains;
    }

    /// <summary>
    /// The whole tree's faults: every chain's own, each controller and kind
    /// reported once, the first found.
    /// </summary>
    public RigTreeIssue[] CheckRigTree(IReadOnlyList<RigChain> chains)
    {
        List<RigTreeIssue> issues = [];
        HashSet<(NodeId Controller, RigCheckKind Kind)> reported = [];
        foreach (RigChain chain in chains)
        {
            foreach (RigCheckIssue issue in CheckRigChain(chain))
            {
                // LayerIndex indexes the chain's links, the same order as Controllers.
                NodeId controller = chain.Controllers[issue.LayerIndex];
                // Only the first issue per controller and kind is kept, so earlier chains win over
                // later ones that share the link.
                if (reported.Add((controller, issue.Kind)))
                {
                    issues.Add(new RigTreeIssue(controller, issue));
                }
            }
        }
        return [.. issues];
    }

    #endregion

    /// <summary>
    /// Applies a sheet resize: the canvas takes the new size and moves its
    /// content by the resize's matrix; when the content changes, the layers,
    /// controllers, pads and guides follow, and the cameras follow when the
    /// content changes or <paramref name="alsoCamera"/> asks for it. One history
    /// step.
    /// </summary>
    public void ResizeSheet(SheetResize resize, bool alsoCamera)
    {
        // Only the size is compared; a same-size resize is dropped even if its matrix would move
        // content.
        if (resize.NewWidth == Canvas.Width && resize.NewHeight == Canvas.Height)
        {
            return; // same size: nothing was asked for
        }
        Matrix3x2 matrix = resize.Matrix;
        float scale = resize.ScaleFactor;
        using var _ = History.Group();
        Canvas.ResizeWithContent(resize.NewWidth, resize.NewHeight, matrix);
        if (resize.ChangesContent)
        {
            FollowSheetContent(matrix, scale);
        }
        if (resize.ChangesContent || alsoCamera)
        {
            FollowSheetCamera(resize, matrix, scale, alsoCamera);
        }
    }

    /// <summary>Moves the layers, the controllers, the pads and the guides by the shift/scale the sheet was resized by (<see cref="ResizeSheet"/>).</summary>
    private void FollowSheetContent(Matrix3x2 matrix, float scale)
    {
        // Shared across every layer's FollowSheet call and keyed by instance, not by value.
        Dictionary<Stroke, Stroke> photocopies = new(ReferenceEqualityComparer.Instance);
        List<(RasterCel Source, RasterCel Copy)> cels = [];
        foreach (Layer layer in Layers)
        {
            layer.FollowSheet(matrix, scale, photocopies, cels);
        }
        FollowSheetControllers(matrix, scale);
        foreach (PosePad pad in _pads)
        {
            MutatePad(
                pad,
                p => p.FollowSheet(matrix, scale, target => RigModeOf(p, target)));
        }
        if (_guides.Entries.Length > 0)
        {
            WriteGuides(new GuideBank(
                [.. _guides.Entries.Select(e => e with { Guide = e.Guide.Transformed(matrix) })]), null);
        }
    }

    /// <summary>The rig mode of the layer a pad's target points at; envelope when it has none.</summary>
    private DeformMode RigModeOf(PosePad pad, int target) =>
        FindLayer(pad.Targets[target].Node)?.Rig?.Mode ?? DeformMode.Envelope;

    /// <summary>
    /// Moves every controller's pivot with the sheet and scales its keys, for
    /// the controllers that have a pivot or motion (<see cref="FollowSheetContent"/>).
    /// </summary>
    private void FollowSheetControllers(Matrix3x2 matrix, float scale)
    {
        // Iterates a copy, so changing controllers inside the loop can't disturb the enumeration.
        foreach ((NodeId node, MotionTrack track) in _controllerTracks.ToArray())
        {
            if (!IsController(node) || (track.Pivot is null && !track.HasMotion))
            {
                continue;
            }
            MutateController(node, t =>
            {
                // A controller with motion but no pivot gets one: the origin, moved with the
                // sheet.
                t.Pivot = Vector2.Transform(t.Pivot ?? Vector2.Zero, matrix);
                Layer.ScaleKeys(t.Keys, scale);
            });
        }
    }

    /// <summary>
    /// The camera bank followed the sheet (<see cref="ResizeSheet"/>): the
    /// shake scaled, the depth reference and every key's center moved, the zoom
    /// divided by the scale; with <paramref name="alsoCamera"/>, the output
    /// takes the new sheet size.
    /// </summary>
    private void FollowSheetCamera(SheetResize resize, Matrix3x2 matrix, float scale, bool alsoCamera)
    {
        if (_bank.Entries.Length == 0)
        {
            return; // no cameras to follow
        }
        CameraEntry[] entries = new CameraEntry[_bank.Entries.Length];
        for (int each = 0; each < entries.Length; each++)
        {
            CameraState state = _bank.Entries[each].State;
            CameraSettings settings = state.Settings with
            {
                ShakeAmount = state.Settings.ShakeAmount * scale,
                DepthReference = state.Settings.DepthReference is { } reference
                    ? Vector2.Transform(reference, matrix)
                    : null,
            };
            if (alsoCamera)
            {
                settings = settings with { OutputWidth = resize.NewWidth, OutputHeight = resize.NewHeight };
            }
            CameraKey[] keys = new CameraKey[state.Keys.Length];
            for (int k = 0; k < keys.Length; k++)
            {
                CameraKey key = state.Keys[k];
                Vector2 center = Vector2.Transform(new Vector2(key.X, key.Y), matrix);
                keys[k] = key with
                {
                    X = center.X,
                    Y = center.Y,
                    Zoom = Math.Clamp(key.Zoom / scale, 0.05f, 20f),
                };
            }
            entries[each] = _bank.Entries[each] with { State = new CameraState(settings.Sanitized(), keys) };
        }
        // All cameras are written in one go.
        WriteBank(_bank with { Entries = entries });
    }

    /// <summary>
    /// Lifts <paramref name="pieces"/> out of <paramref name="source"/> (a strokes
    /// layer) onto a new layer named <paramref name="name"/> just above it, on
    /// one frame — <paramref name="frame"/>, else the first cel holding any of
    /// them — and hangs the new layer on a new peg fed by the source's
    /// controller. Undoable as ONE step, undone again when the peg can't be
    /// hooked up; <c>NodeId.None</c> when there is nothing to lift or the source
    /// is not a strokes layer.
    /// </summary>
    public NodeId SplitPieceToLayer(NodeId source, IReadOnlyList<Stroke> pieces, string name, int? frame = null)
    {
        if (pieces.Count == 0 || FindLayer(source) is not { IsRaster: false } origin)
        {
            return NodeId.None;
        }
        // -1 when no cel holds any piece; PiecesIn then finds nothing and the call returns None.
        int frame0 = frame ?? FirstFrameWith(origin, pieces);
        Stroke[] found = PiecesIn(origin, frame0, pieces);
        if (found.Length == 0)
        {
            return NodeId.None;
        }
        bool begun = false;
        NodeId created;
        using (History.Group())
        {
            created = BuildPiece(origin, found, frame0, name, ref begun);
        }
        // begun is set only once the project changed, so an early failure undoes nothing that
        // wasn't this call's.
        if (created.IsNone && begun)
        {
            // Undo runs after the group closed, so the whole group goes at once.
            History.Undo(); // a half-built lift is undone whole
        }
        return created;
    }

    private static int FirstFrameWith(Layer origin, IReadOnlyList<Stroke> pieces)
    {
        foreach (int frame in origin.CelFrames)
        {
            if (PiecesIn(origin, frame, pieces).Length > 0)
            {
                return frame;
            }
        }
        return -1;
    }

    /// <summary>The pieces that are on <paramref name="frame"/>'s own cel, each once.</summary>
    private static Stroke[] PiecesIn(Layer origin, int frame, IReadOnlyList<Stroke> pieces)
    {
        if (origin.PeekCel(frame) is not { } cel)
        {
            return [];
        }
        // Removing from the set keeps each piece once and drops pieces not on this cel; the order
        // follows pieces.
        HashSet<Stroke> on = new(cel.Strokes);
        List<Stroke> found = new(pieces.Count);
        foreach (Stroke piece in pieces)
        {
            if (on.Remove(piece))
            {
                found.Add(piece);
            }
        }
        return [.. found];
    }

    /// <summary>Moves <paramref name="found"/> off <paramref name="origin"/> onto a new layer above it, hung on a new peg; <paramref name="touched"/> turns true once the project was changed.</summary>
    private NodeId BuildPiece(Layer origin, Stroke[] found, int frame, string name, ref bool touched)
    {
        Layer piece = NewLayer(name);
        piece.InheritPalette(origin);
        // The Min keeps the index inside the list.
        InsertLayer(Math.Min(_layers.IndexOf(origin) + 1, _layers.Count), piece);
        touched = true; // from here a failure is undone by the caller
        if (!origin.IsVisible)
        {
            piece.IsVisible = false; // a hidden source gives a hidden piece
        }
        piece.CopyMotionFrom(origin);
        // The cel exists, since found came from it.
        origin.PeekCel(frame).RemoveStrokes(found);
        piece.Cel(frame).AddRange(found);
        return HangOnNewPeg(origin, piece, name) ? piece.Node : NodeId.None;
    }

    /// <summary>
    /// Adds a peg named <paramref name="name"/> at <paramref name="origin"/>'s
    /// node position, fed by <paramref name="origin"/>'s controller when it has
    /// one and feeding <paramref name="layer"/>; both take
    /// <paramref name="origin"/>'s parent, when it has one. <c>false</c> when a
    /// connection fails, for the caller to undo.
    /// </summary>
    private bool HangOnNewPeg(Layer origin, Layer layer, string name)
    {
        NodeId peg = Graph.Add(NodeKind.Peg, name);
        // Recorded so undo removes the peg along with the rest of the group.
        History.Record(new NodeLifeStep(this, peg, null, true));
        (float x, float y) = Graph.PositionOf(origin.Node);
        Graph.SetPosition(peg, x, y, true);
        // The peg takes the source's controller, then the new layer hangs on the peg.
        if (ControllerOf(origin) is { IsNone: false } controller && ConnectNodes(controller, 0, peg, 0) != ConnectResult.Ok)
        {
            return false;
        }
        if (ConnectNodes(peg, 0, layer.Node, 0) != ConnectResult.Ok)
        {
            return false;
        }
        NodeId parent = Graph.ParentOf(origin.Node);
        if (!parent.IsNone)
        {
            SetParentRecorded(layer.Node, parent);
            SetParentRecorded(peg, parent);
        }
        return true;
    }

    /// <summary>The controller node feeding <paramref name="layer"/>'s first input, <c>None</c> when there is none.</summary>
    public NodeId ControllerOf(Layer layer)
    {
        NodeId[] holder = new NodeId[1];
        // Only the first input counts, and only when it is a controller.
        return Graph.InputsOf(layer.Node, 0, holder) > 0 && IsController(holder[0])
            ? holder[0]
            : NodeId.None;
    }

    /// <summary>
    /// Lifts a region out of a raster layer onto a new raster layer above it —
    /// <see cref="SplitPieceToLayer"/>, pixels instead of strokes — on
    /// <paramref name="frame"/>, else the layer's first raster frame, and hangs
    /// the new layer on a new peg the same way. <paramref name="keepInSource"/>
    /// cuts a copy instead: the source keeps every pixel. Undoable as ONE step,
    /// undone again when the peg can't be hooked up; <c>None</c> when there is
    /// nothing to lift or the layer is not raster.
    /// </summary>
    public NodeId SplitRasterPieceToLayer(NodeId source, RasterRegion region, string name, int? frame = null, bool keepInSource = false)
    {
        if (FindLayer(source) is not { IsRaster: true } origin)
        {
            return NodeId.None;
        }
        // -1 when the layer has no raster frame yet.
        int frame0 = frame ?? (origin.RasterFrames.Count > 0 ? origin.RasterFrames[0] : -1);
        if (frame0 < 0)
        {
            return NodeId.None;
        }
        NodeId created = NodeId.None;
        bool begun = false;
        using (History.Group())
        {
            // The pixels and the peg, one step.
            if (CutRasterToLayer(origin, frame0, region, name, keepInSource) is { } piece)
            {
                begun = true; // from here a failure is undone below
                piece.InheritPalette(origin);
                if (!origin.IsVisible)
                {
                    piece.IsVisible = false; // a hidden source gives a hidden piece
                }
                piece.CopyMotionFrom(origin);
                if (HangOnNewPeg(origin, piece, name))
                {
                    created = piece.Node;
                }
            }
        }
        if (created.IsNone && begun)
        {
            History.Undo(); // a half-built lift is undone whole
        }
        return created;
    }

    /// <summary>
    /// Cuts the cameras by the storyboard: every camera cut goes, then each shot
    /// that starts inside the project gets a cut at its start on its own camera —
    /// the shot's existing camera by index, or a new one named by
    /// <paramref name="shotName"/> (1-based). One undo step; returns the cuts
    /// set and the cameras added.
    /// </summary>
    public (int Cuts, int Added) CutCamerasFromStoryboard(Func<int, string> shotName)
    {
        Storyboard storyboard = Storyboard;
        int cuts = 0, added = 0;
        using (History.Group())
        {
            // Every existing cut goes first.
            foreach (CameraCut stale in _bank.Cuts.ToArray())
            {
                RemoveCameraCut(stale.Frame);
            }
            // Then one cut per shot start, on that shot's camera.
            for (int each = 0; each < storyboard.Count && storyboard.StartAt(each) < FrameCount; each++)
            {
                // Shot names are 1-based.
                NodeId camera = CameraForShot(each, shotName(each + 1), ref added);
                // Counted only when the cut was actually set.
                if (SetCameraCut(storyboard.StartAt(each), camera))
                {
                    cuts++;
                }
            }
        }
        return (cuts, added);
    }

    /// <summary>The camera node of the <paramref name="index"/>-th shot — the one it had, or a new one, named for the shot — counting the new ones.</summary>
    private NodeId CameraForShot(int index, string name, ref int created)
    {
        IReadOnlyList<NodeId> cameras = Cameras;
        // Shots map onto cameras by index; shots past the existing cameras get new ones.
        if (index < cameras.Count)
        {
            return cameras[index];
        }
        NodeId camera = AddCamera();
        RenameNode(camera, name);
        created++;
        return camera;
    }
}
