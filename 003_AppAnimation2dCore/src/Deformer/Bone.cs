using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// One limb of a character's rig.
///
/// A bone's pivot is the joint where it meets its parent: set a bone's local
/// pose and every bone below it turns around that joint, which is the whole
/// point of a joint. The tip sits along the bone's own X axis at
/// <see cref="Length"/>, and the tip is what any child bone anchors to, so an
/// elbow follows the shoulder and a hand follows the elbow.
/// </summary>
public readonly record struct Bone(int Parent, Matrix3x2 RestLocal, float Length)
{
    /// <summary>The parent index of a root bone.</summary>
    public const int NoParent = -1;

    /// <summary>
    /// Only -1 marks a root. Any other parent value, negative or not, counts as having a parent.
    /// </summary>
    public bool IsRoot => Parent == NoParent;

    /// <param name="origin">The joint in the rig's rest space.</param>
    public static Bone At(int parent, Vector2 origin, float angle, float length) =>
        new(parent, Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(origin), length);
}
