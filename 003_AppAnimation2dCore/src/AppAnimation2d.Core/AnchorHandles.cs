using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Incoming and outgoing handle offsets of a Bézier anchor, relative to the anchor,
/// together with the mode that couples the two handles when one of them is moved.
/// </summary>
public sealed record AnchorHandles(float InX, float InY, float OutX, float OutY, HandleMode Mode = HandleMode.Symmetric)
{
    /// <summary>The incoming handle offset.</summary>
    public Vector2 In => new(InX, InY);

    /// <summary>The outgoing handle offset.</summary>
    public Vector2 Out => new(OutX, OutY);

    /// <summary>Handles whose incoming offset mirrors <paramref name="outVector"/>.</summary>
    public static AnchorHandles FromOut(Vector2 outVector, HandleMode mode = HandleMode.Symmetric) =>
        new(-outVector.X, -outVector.Y, outVector.X, outVector.Y, mode);

    /// <summary>
    /// Sets the outgoing handle to <paramref name="value"/> and adjusts the incoming one
    /// according to <paramref name="mode"/> (or the current <see cref="Mode"/> when omitted).
    /// </summary>
    public AnchorHandles WithOut(Vector2 value, HandleMode? mode = null)
    {
        var effectiveMode = mode ?? Mode;
        var opposite = effectiveMode switch
        {
            HandleMode.Symmetric => -value,
            HandleMode.Smooth => Opposite(value, In),
            _ => In,
        };
        return new AnchorHandles(opposite.X, opposite.Y, value.X, value.Y, effectiveMode);
    }

    /// <summary>
    /// Sets the incoming handle to <paramref name="value"/> and adjusts the outgoing one
    /// according to <paramref name="mode"/> (or the current <see cref="Mode"/> when omitted).
    /// </summary>
    public AnchorHandles WithIn(Vector2 value, HandleMode? mode = null)
    {
        var effectiveMode = mode ?? Mode;
        var opposite = effectiveMode switch
        {
            HandleMode.Symmetric => -value,
            HandleMode.Smooth => Opposite(value, Out),
            _ => Out,
        };
        return new AnchorHandles(value.X, value.Y, opposite.X, opposite.Y, effectiveMode);
    }

    /// <summary>
    /// Direction opposite to <paramref name="moved"/>, keeping the length of <paramref name="other"/>
    /// (or the moved handle's length when the other handle is degenerate).
    /// </summary>
    private static Vector2 Opposite(Vector2 moved, Vector2 other)
    {
        float otherLength = other.Length();
        var direction = moved.Length() < 0.0001f ? Vector2.Zero : -Vector2.Normalize(moved);
        return direction * (otherLength < 0.0001f ? moved.Length() : otherLength);
    }

    /// <summary>The handles with incoming and outgoing swapped.</summary>
    public AnchorHandles Reversed() =>
        this with { InX = OutX, InY = OutY, OutX = InX, OutY = InY };

    /// <summary>The handles linearly transformed by <paramref name="matrix"/> (translation ignored).</summary>
    public AnchorHandles Transformed(Matrix3x2 matrix)
    {
        var newIn = Vector2.TransformNormal(In, matrix);
        var newOut = Vector2.TransformNormal(Out, matrix);
        return this with { InX = newIn.X, InY = newIn.Y, OutX = newOut.X, OutY = newOut.Y };
    }
}
