namespace AppAnimation2d.Core.Rig;

/// <summary>
/// One skeleton, shared by every drawing that gets bone grouping: a humanoid
/// biped with jointed arms and legs. Joints travel under keys beginning
/// <c>skeleton.joint.</c>.
/// </summary>
public static class SkeletonTemplate
{
    /// <summary>Parent index marking the root.</summary>
    public const int Root = -1;

    /// <summary>The template's height in its own units: every joint of a fitted
    /// pose sits at a share of it (<see cref="SkeletonPose.Fit"/>). A bone with
    /// nothing above it to point the way hangs straight down by it.</summary>
    public const float H = 1f;

    /// <summary>The key a joint travels under.</summary>
    public static string KeyOf(SkeletonJoint joint) =>
        "skeleton.joint." + joint switch
        {
            SkeletonJoint.Pelvis => "pelvis",
            SkeletonJoint.Chest => "chest",
            SkeletonJoint.Neck => "neck",
            SkeletonJoint.HeadTop => "headtop",

            SkeletonJoint.ShoulderLeft => "shoulder.left",
            SkeletonJoint.ElbowLeft => "elbow.left",
            SkeletonJoint.WristLeft => "wrist.left",

            SkeletonJoint.ShoulderRight => "shoulder.right",
            SkeletonJoint.ElbowRight => "elbow.right",
            SkeletonJoint.WristRight => "wrist.right",

            SkeletonJoint.HipLeft => "hip.left",
            SkeletonJoint.KneeLeft => "knee.left",
            SkeletonJoint.AnkleLeft => "ankle.left",

            SkeletonJoint.HipRight => "hip.right",
            SkeletonJoint.KneeRight => "knee.right",
            SkeletonJoint.AnkleRight => "ankle.right",

            _ => "ankle.right",
        };

    /// <summary>
    /// Counted from the enum itself, so adding a joint grows every SkeletonPose. A new joint also
    /// needs its own case in KeyOf, plus entries in Opposite and IsLeft when it has a side. Biped
    /// parents are array positions, so inserting a bone shifts every later index, such as
    /// forearm.left's parent 2.
    /// </summary>
    public static readonly int JointCount = Enum.GetValues<SkeletonJoint>().Length;

    /// <summary>The same joint on the other side, as
    /// <see cref="SkeletonPose.Mirror"/> uses it. Spine and head are their own
    /// mirror.</summary>
    public static SkeletonJoint Opposite(SkeletonJoint joint) => joint switch
    {
        SkeletonJoint.ShoulderLeft => SkeletonJoint.ShoulderRight,
        SkeletonJoint.ElbowLeft => SkeletonJoint.ElbowRight,
        SkeletonJoint.WristLeft => SkeletonJoint.WristRight,
        SkeletonJoint.HipLeft => SkeletonJoint.HipRight,
        SkeletonJoint.KneeLeft => SkeletonJoint.KneeRight,
        SkeletonJoint.AnkleLeft => SkeletonJoint.AnkleRight,
        SkeletonJoint.ShoulderRight => SkeletonJoint.ShoulderLeft,
        SkeletonJoint.ElbowRight => SkeletonJoint.ElbowLeft,
        SkeletonJoint.WristRight => SkeletonJoint.WristLeft,
        SkeletonJoint.HipRight => SkeletonJoint.HipLeft,
        SkeletonJoint.KneeRight => SkeletonJoint.KneeLeft,
        SkeletonJoint.AnkleRight => SkeletonJoint.AnkleLeft,
        _ => joint,
    };

    /// <summary>
    /// Must name exactly the left joints that Opposite maps to a right one. Mirror copies a joint
    /// only when IsLeft matches the side asked for, so a left joint missing here would be treated
    /// as a right one.
    /// </summary>
    public static bool IsLeft(SkeletonJoint joint) =>
        joint is SkeletonJoint.ShoulderLeft or SkeletonJoint.ElbowLeft or SkeletonJoint.WristLeft
            or SkeletonJoint.HipLeft or SkeletonJoint.KneeLeft or SkeletonJoint.AnkleLeft;

    /// <summary>
    /// The biped. Parents are positions in this array, root at
    /// <see cref="Root"/>. Left limbs come before right ones.
    ///
    /// The head and every limb hang from the torso; each limb chains its
    /// segments, and its last one — a hand or a foot — ends at no joint.
    /// Depth 1 draws the arms in front of the torso, -1 the legs behind it.
    /// </summary>
    public static readonly SkeletonBone[] Biped =
    [
        // The torso runs from the pelvis through the chest up to the neck.
        new("skeleton.torso", SkeletonJoint.Pelvis, SkeletonJoint.Neck, SkeletonTemplate.Root, 0, SkeletonJoint.Chest),
        new("skeleton.head", SkeletonJoint.Neck, SkeletonJoint.HeadTop, 0, 0),

        new("skeleton.arm.left", SkeletonJoint.ShoulderLeft, SkeletonJoint.ElbowLeft, 0, 1),
        new("skeleton.forearm.left", SkeletonJoint.ElbowLeft, SkeletonJoint.WristLeft, 2, 1),
        new("skeleton.hand.left", SkeletonJoint.WristLeft, To: null, 3, 1),

        new("skeleton.arm.right", SkeletonJoint.ShoulderRight, SkeletonJoint.ElbowRight, 0, 1),
        new("skeleton.forearm.right", SkeletonJoint.ElbowRight, SkeletonJoint.WristRight, 5, 1),
        new("skeleton.hand.right", SkeletonJoint.WristRight, To: null, 6, 1),

        // Depth −1 draws legs below the torso: they read as furthest back.
        new("skeleton.thigh.left", SkeletonJoint.HipLeft, SkeletonJoint.KneeLeft, 0, -1),
        new("skeleton.shin.left", SkeletonJoint.KneeLeft, SkeletonJoint.AnkleLeft, 8, -1),
        new("skeleton.foot.left", SkeletonJoint.AnkleLeft, To: null, 9, -1),

        new("skeleton.thigh.right", SkeletonJoint.HipRight, SkeletonJoint.KneeRight, 0, -1),
        new("skeleton.shin.right", SkeletonJoint.KneeRight, SkeletonJoint.AnkleRight, 11, -1),
        new("skeleton.foot.right", SkeletonJoint.AnkleRight, To: null, 12, -1),
    ];
}

/// <summary>
/// One bone as the skeleton declares it — joints, tree, drawing order.
/// <c>Parent</c> indexes the skeleton's bone array, root at
/// <see cref="SkeletonTemplate.Root"/>. <c>To</c> is null for a bone that ends
/// at no joint.
///
/// <c>Through</c> is a joint the bone runs along on its way to <c>To</c> — the
/// torso passes through the chest. Null when the bone runs straight from
/// <c>From</c> to <c>To</c>.
/// </summary>
public sealed record SkeletonBone(
    string Key, SkeletonJoint From, SkeletonJoint? To, int Parent, int Depth,
    SkeletonJoint? Through = null);
