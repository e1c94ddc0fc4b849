using System.Numerics;

namespace AppAnimation2d.Core.Rig;

/// <summary>
/// Where each joint of a fitted skeleton was judged to be — the skeleton's
/// estimate of a drawing's pose. Joint positions live here, apart from
/// <see cref="SkeletonTemplate"/>: the shape of a skeleton is fixed, the pose
/// is whatever the template has been fitted to.
/// </summary>
public sealed class SkeletonPose
{
    /// <summary>
    /// One slot per enum value, indexed by (int)joint, so the joint values must run from 0 to
    /// JointCount - 1.
    /// </summary>
    private readonly Vector2[] _joints = new Vector2[SkeletonTemplate.JointCount];

    public Vector2 this[SkeletonJoint joint]
    {
        get => _joints[(int)joint];
        set => _joints[(int)joint] = value;
    }

    /// <summary>
    /// A neutral standing pose fitted to a bounding box: head at the top,
    /// pelvis near the middle, arms hanging down, the left limbs mirrored onto
    /// the right.
    /// </summary>
    public static SkeletonPose Fit(float left, float top, float width, float height)
    {
        var pose = new SkeletonPose();
        var cx = left + width / 2f;

        // dx and dy are shares of the box, with dx measured from its centre. For a box at left 0,
        // top 0, 100 by 200, ShoulderLeft at (0.18, 0.24) lands at (68, 48).
        Vector2 At(float dx, float dy) => new(cx + dx * width, top + dy * height);

        pose[SkeletonJoint.HeadTop] = At(0f, 0.02f);
        pose[SkeletonJoint.Neck] = At(0f, 0.20f);
        pose[SkeletonJoint.Chest] = At(0f, 0.28f);
        pose[SkeletonJoint.Pelvis] = At(0f, 0.55f);

        pose[SkeletonJoint.ShoulderLeft] = At(0.18f, 0.24f);
        pose[SkeletonJoint.ElbowLeft] = At(0.22f, 0.40f);
        pose[SkeletonJoint.WristLeft] = At(0.24f, 0.52f);

        pose[SkeletonJoint.HipLeft] = At(0.08f, 0.57f);
        pose[SkeletonJoint.KneeLeft] = At(0.08f, 0.75f);
        pose[SkeletonJoint.AnkleLeft] = At(0.08f, 0.93f);

        // Only the left side is set above; the right side comes from this call. The pelvis sits at
        // the box centre, so ShoulderRight lands at (32, 48).
        pose.Mirror(fromLeft: true);
        return pose;
    }

    /// <summary>Reflects one side's joints onto the other about the pelvis —
    /// the left onto the right when <paramref name="fromLeft"/> is set,
    /// otherwise the right onto the left.</summary>
    public void Mirror(bool fromLeft)
    {
        var axis = this[SkeletonJoint.Pelvis].X;
        foreach (var joint in Enum.GetValues<SkeletonJoint>())
        {
            // Spine and head are their own opposite and stay put.
            if (SkeletonTemplate.Opposite(joint) == joint) continue;
            // Only the source side is read, so the other side's old values are overwritten and
            // never read.
            if (SkeletonTemplate.IsLeft(joint) != fromLeft) continue;
            var source = this[joint];
            // Reflects x about the axis: with axis 50, 68 becomes 32. y is kept.
            this[SkeletonTemplate.Opposite(joint)] = new Vector2(2f * axis - source.X, source.Y);
        }
    }

    public SkeletonPose Clone()
    {
        var clone = new SkeletonPose();
        // Vector2 is a struct, so the clone's array shares no state with this one.
        _joints.CopyTo(clone._joints, 0);
        return clone;
    }
}
