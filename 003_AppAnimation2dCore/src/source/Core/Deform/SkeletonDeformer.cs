using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// The local pose and the skeleton deformer in one object, so the skeleton tool and its gizmo agree on
/// which bone has which joint and where it is. One deformer, one pose, so the gizmo and the evaluator
/// always place the bones identically.
/// </summary>
public sealed partial class SkeletonDeformer : Deformer, IGizmoTarget {
    /// <summary>The two joints a bone exposes to the gizmo: its root, and its tip.</summary>
    public const int JointPart = 0, TipPart = 1;

    readonly DeformMesh _mesh;
    readonly Skeleton _skeleton;
    // Pose, world bones and skins: one set per bone of the skeleton, reused every evaluation.
    readonly Matrix3x2[] _local, _world, _skin;
    // The keep-volume path's rotors and duals, one set per bone; absent unless keeping volume.
    readonly Vector2[]? _rotors, _duals;

    /// <summary>A deformer posed at the rest pose, evaluating its rest shape until the pose changes.</summary>
    /// <param name="keepVolume">Whether to skin by dual quaternions, so twisted bends keep their volume.</param>
    public SkeletonDeformer(DeformMesh mesh, Skeleton skeleton, bool keepVolume = false) {
        _mesh = mesh;
        _skeleton = skeleton;
        // The keep-volume buffers exist only when asked for; Evaluate chooses the skinning path by
        // whether they exist.
        if (keepVolume) { _rotors = new Vector2[skeleton.BoneCount]; _duals = new Vector2[skeleton.BoneCount]; }
        _local = new Matrix3x2[skeleton.BoneCount];
        _world = new Matrix3x2[skeleton.BoneCount];
        _skin = new Matrix3x2[skeleton.BoneCount];
        // The pose starts at rest, so the first evaluation gives the rest shape.
        skeleton.CopyRestPose(_local);
    }

    public Skeleton Skeleton => _skeleton;
    public ReadOnlySpan<Matrix3x2> LocalPose => _local;

    /// <summary>The gizmo handle for one joint of a bone (the bone's root for <see cref="JointPart"/>, its tip for <see cref="TipPart"/>).</summary>
    public static int HandleId(int bone, int part) => bone * 2 + part;

    /// <summary>Sets one bone's local transform, and invalidates the evaluation.</summary>
    public void SetLocalPose(int bone, Matrix3x2 pose) { _local[bone] = pose; Invalidate(); }

    /// <summary>Sets every bone's local transform, from a frame's pose, and invalidates the evaluation.</summary>
    public void SetLocalPoses(ReadOnlySpan<Matrix3x2> poses) { poses.CopyTo(_local); Invalidate(); }

    /// <summary>Puts the skeleton back in its rest pose, and invalidates the evaluation.</summary>
    public void ResetPose() { _skeleton.CopyRestPose(_local); Invalidate(); }

    /// <summary>Invalidates the evaluation after the weights changed.</summary>
    public void WeightsChanged() => Invalidate();

    protected override void Evaluate(Span<Vector2> output) {
        // Skins are rebuilt from the local pose on every evaluation, so edits made through
        // SetLocalPose take effect.
        _skeleton.ComputeSkin(_local, _world, _skin);
        if (_rotors is not null && _duals is not null)
            Skinning.DualQuaternion(_mesh.Rest, _mesh.Weights, _skin, _rotors, _duals, output);
        else Skinning.Linear(_mesh.Rest, _mesh.Weights, _skin, output);
    }

    /// <summary>
    /// Maps points at rest through the bone's skin, the same mapping the mesh takes its vertices through.
    /// A bone off the skeleton maps them under the bone nearest to the first point; a skeleton without
    /// bones copies them unchanged.
    /// </summary>
    public override void MapPoints(ReadOnlySpan<Vector2> rest, Span<Vector2> destination, int bone = -1) {
        if (_skeleton.BoneCount == 0) { rest.CopyTo(destination); return; }
        // The unsigned compare sends both negative and too-large bone indexes, including the
        // default -1, to the nearest bone.
        int b = (uint)bone < (uint)_skeleton.BoneCount ? bone : NearestBone(rest[0]);
        // Skins are recomputed here, since the pose may have changed since the last evaluation.
        _skeleton.ComputeSkin(_local, _world, _skin);
        for (int i = 0; i < rest.Length; i++) destination[i] = Vector2.Transform(rest[i], _skin[b]);
    }

    /// <summary>The distance from a point to a segment.</summary>
    static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b) {
        var d = b - a;
        // A zero-length segment's closest point is the segment's point: its root, exactly.
        float t = d.LengthSquared() < 1e-8f ? 0 : Math.Clamp(Vector2.Dot(p - a, d) / d.LengthSquared(), 0, 1f);
        return Vector2.Distance(p, a + d * t);
    }

    /// <summary>
    /// The bone whose rest segment, joint to tip, passes nearest to a point at rest; the first of a tie.
    /// </summary>
    int NearestBone(Vector2 rest) {
        var bind = _skeleton.BindWorld;
        var bones = _skeleton.Bones;
        int nearest = 0;
        float best = float.MaxValue;
        for (int b = 0; b < bones.Length; b++) {
            var tip = Vector2.Transform(new Vector2(bones[b].Length, 0), bind[b]);
            float d = DistanceToSegment(rest, bind[b].Translation, tip);
            // The strict less-than keeps the first bone on a tie.
            if (d < best) { best = d; nearest = b; }
        }
        return nearest;
    }

    /// <summary>
    /// The handle nearest the cursor within <paramref name="radius"/>, a bone's root or its tip, in the working
    /// space. On a tie the first one wins: a parent's tip before the child joint that sits on it, so grabbing an
    /// elbow turns the upper arm.
    /// </summary>
    public bool TryHit(Vector2 cursor, float radius, out int handleId, out float distance) {
        handleId = -1;
        distance = radius;
        // Handles are placed from the current local pose, not from the last evaluation.
        _skeleton.ComputeWorld(_local, _world);
        for (int bone = 0; bone < _skeleton.BoneCount; bone++) {
            // Each bone offers its joint, then its tip; on a tie, the earlier bone index wins.
            Consider(HandleId(bone, JointPart), _world[bone].Translation, cursor, ref handleId, ref distance);
            Consider(HandleId(bone, TipPart), Tip(bone), cursor, ref handleId, ref distance);
        }
        return handleId >= 0;
    }

    static void Consider(int handle, Vector2 position, Vector2 cursor, ref int bestId, ref float bestDistance) {
        float d = Vector2.Distance(position, cursor);
        // With nothing found yet, a handle at exactly the radius counts. After that, an equal
        // distance keeps the earlier handle.
        if (d >= bestDistance && bestId >= 0 || d > bestDistance) return;
        bestDistance = d;
        bestId = handle;
    }

    /// <summary>
    /// Drags one joint of a bone to <paramref name="world"/>. The root moves the bone's joint there, the bones
    /// below it following; the tip turns the bone about its joint until it points there, keeping its length.
    /// Either way only that bone's local pose changes. A handle off the skeleton, or a point on the joint
    /// itself (no direction to aim at), leaves the pose as it is.
    /// </summary>
    public void DragTo(int handleId, Vector2 world) {
        // Handle = bone × 2 + part, so handle 5 is bone 2's tip.
        int bone = handleId / 2;
        // The handleId < 0 test is needed because C# rounds −1 / 2 to 0, which would pass the bone
        // check.
        if (handleId < 0 || bone >= _skeleton.BoneCount || !float.IsFinite(world.X) || !float.IsFinite(world.Y)) return;
        _skeleton.ComputeWorld(_local, _world);
        int parent = _skeleton.Bones[bone].Parent;
        var parentWorld = parent == Bone.NoParent ? Matrix3x2.Identity : _world[parent];
        // A parent that cannot be inverted, such as one scaled to zero, leaves the pose unchanged.
        if (!Matrix3x2.Invert(parentWorld, out var parentInverse)) return;

        var moved = _world[bone];
        // Dragging the root replaces only the translation; the bone's rotation and scale are kept.
        if (handleId % 2 == JointPart) moved.Translation = world;
        else {
            var joint = moved.Translation;
            var from = Tip(bone) - joint;
            var to = world - joint;
            // A squared length under 1e-8 means the tip or the cursor sits on the joint, with no
            // direction to aim at.
            if (from.LengthSquared() < 1e-8f || to.LengthSquared() < 1e-8f) return;
            // Rotating about the joint by the difference of the two angles keeps the bone's
            // length.
            float turn = MathF.Atan2(to.Y, to.X) - MathF.Atan2(from.Y, from.X);
            moved *= Matrix3x2.CreateRotation(turn, joint);
        }
        // world = local * parent world, so the local pose that puts the bone there:
        SetLocalPose(bone, moved * parentInverse);
    }

    // The tip of a bone in the working space: along the bone's own X axis at its length, from the world
    // pose last computed (callers compute it first).
    Vector2 Tip(int bone) => Vector2.Transform(new Vector2(_skeleton.Bones[bone].Length, 0), _world[bone]);

    // The handle's joint in the working space.
    public Vector2 GetHandle(int handleId) {
        _skeleton.ComputeWorld(_local, _world);
        int bone = handleId / 2;
        // Even handles are roots, odd handles are tips.
        return handleId % 2 == 0 ? _world[bone].Translation : Tip(bone);
    }

    /// <summary>
    /// Both joints of a bone in the working space, one pose of the bones and not two calls apart.
    /// </summary>
    public void BoneEnds(int bone, out Vector2 joint, out Vector2 tip) {
        // One ComputeWorld serves both ends, so they come from the same pose.
        _skeleton.ComputeWorld(_local, _world);
        joint = _world[bone].Translation;
        tip = Tip(bone);
    }
}
