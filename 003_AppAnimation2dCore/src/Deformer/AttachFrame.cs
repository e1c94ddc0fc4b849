using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Where an attached point sits under the current pose, pulled apart into the
/// quantities a rigid attachment follows: the rest point it started from, the
/// position it moved to, the angle it turned by and the uniform scale it took.
/// </summary>
public readonly record struct AttachFrame(Vector2 Rest, Vector2 Position, float Angle, float Scale)
{
    /// <summary>
    /// A frame that does not move the attachment: it sits where it was drawn.
    /// </summary>
    public static AttachFrame Identity(Vector2 rest) => new(rest, rest, 0f, 1f);

    /// <summary>
    /// The whole frame as one affine transform: lift the rest point to the
    /// origin, scale, turn, then place it at the position.
    /// </summary>
    public Matrix3x2 FromRest =>
        Matrix3x2.CreateTranslation(-Rest)
        * Matrix3x2.CreateScale(Scale)
        * Matrix3x2.CreateRotation(Angle)
        * Matrix3x2.CreateTranslation(Position);

    /// <summary>
    /// The same angle another way round the circle, when that is the closer
    /// continuation of an angle the attachment last settled on.
    ///
    /// Angles derived by <c>atan2</c> live in (-π, π], so an attachment whose
    /// direction passes the branch cut jumps by a full turn even though its
    /// direction changed by a fraction of one.
    ///
    /// A whole number of turns is the same direction, so re-expressing across
    /// the seam changes nothing else about the frame.
    /// </summary>
    public AttachFrame Unwrapped(float previousAngle)
    {
        // Rounds to the nearest whole turn: previous 3.1 and Angle -3.1 give 6.2 / 6.283 ≈ 0.99,
        // so one turn.
        float turns = MathF.Round((previousAngle - Angle) / MathF.Tau);
        // Adds that turn, making the angle -3.1 + 6.283 ≈ 3.18, close to 3.1 instead of a full
        // turn away.
        return this with { Angle = Angle + turns * MathF.Tau };
    }
}
