using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Reads an image's attachment off the rig: the frame the deformer actually
/// gives an anchor, measured from where the anchor and two short steps from it
/// land under the current pose.
/// </summary>
public static class AttachSolver
{
    /// <summary>
    /// How far the probes step, in rest space.
    /// </summary>
    const float Reach = 4f;

    /// <summary>Bounds on the recovered scale, so a degenerate sample can
    /// neither collapse it nor blow it up.</summary>
    const float MinScale = 0.05f;

    /// <summary>
    /// A clamped scale is the fallback for a degenerate sample: the position and angle still come
    /// from the probes.
    /// </summary>
    const float MaxScale = 20f;

    public static AttachFrame Solve(Deformer deformer, AttachAnchor anchor)
    {
        // The anchor and one probe along each rest axis, Reach units away.
        Span<Vector2> rest =
        [
            anchor.Rest,
            anchor.Rest + new Vector2(Reach, 0f),
            anchor.Rest + new Vector2(0f, Reach),
        ];
        Span<Vector2> posed = stackalloc Vector2[rest.Length];
        // All three probes go through the anchor's bone, which is -1 unless one was chosen.
        deformer.MapPoints(rest, posed, anchor.Bone);

        return FromPoints(anchor.Rest, posed[0], posed[1], posed[2]);
    }

    /// <summary>
    /// The frame through three posed points: where the rest point went, and
    /// where each axis-aligned step from it went. Works on any three such
    /// points, apart from the deformer.
    /// </summary>
    public static AttachFrame FromPoints(Vector2 rest, Vector2 at, Vector2 alongX, Vector2 alongY)
    {
        // Dividing by Reach turns each step into a per-unit axis, so a probe length of 4 does not
        // scale the result.
        var stepX = (alongX - at) / Reach;
        var stepY = (alongY - at) / Reach;

        // The Y step turned a quarter back onto the X axis and added to it:
        // the sum points along the rotation. A mirrored frame cancels it out,
        // and then only the position can be recovered.
        var quarter = new Vector2(stepY.Y, -stepY.X);
        // For rotation θ and scale s, both terms equal s·(cos θ, sin θ), so the sum is twice that.
        // A mirror flips the quarter turn and the sum cancels.
        var reflected = stepX + quarter;
        if (reflected.LengthSquared() < 1e-10f)
        {
            return AttachFrame.Identity(rest)
                with
                {
                    // Only the direction degenerates. Position is the one
                    // input known exactly, and answering with the rest point
                    // would drop the translation out of the result too.
                    Position = at,
                };
        }

        // The rigid angle, then the uniform scale from the area the two steps
        // span.
        var angle = MathF.Atan2(reflected.Y, reflected.X);
        // The cross product of the unit steps is the signed area they span. For a uniform scale s
        // it is s², so area 9 gives a scale of 3.
        var scale = stepX.X * stepY.Y - stepX.Y * stepY.X;

        // Abs drops the sign a near-mirror leaves, and the clamp holds the scale within 0.05 to
        // 20.
        return new AttachFrame(
            rest,
            at,
            angle,
            Math.Clamp(MathF.Sqrt(MathF.Abs(scale)), MinScale, MaxScale));
    }
}
