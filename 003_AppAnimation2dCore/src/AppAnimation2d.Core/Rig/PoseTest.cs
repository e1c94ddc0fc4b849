namespace AppAnimation2d.Core.Rig;

/// <summary>
/// Poses the skeleton for a short test run, so the planner's shapes can be
/// watched moving over the drawing.
/// </summary>
public static class PoseTest
{
    /// <summary>How long one run lasts before the pose releases itself.</summary>
    public const float Seconds = 3f;

    // Time taken to ease in at the start and ease out at the end.
    const float Ramp = 0.5f;

    public static void Angles(PoseTestKind kind, float t, Span<float> degrees)
    {
        degrees.Clear();
        // The span is already zeroed, so a short span, a time outside (0, Seconds), or NaN, which
        // fails t > 0, leaves every angle at zero.
        if (degrees.Length < SkeletonTemplate.Biped.Length || !(t > 0f) || t >= Seconds)
        {
            return;
        }

        var e = Envelope(t);
        switch (kind)
        {
            case PoseTestKind.Wave:
                Wave(t, e, degrees);
                break;

            default:
                Walk(t, e, degrees);
                break;
        }
    }

    /// <summary>
    /// Indices into the Biped bone order. Any bone not set here keeps its zero.
    /// </summary>
    const int Torso = 0, Head = 1, ArmLeft = 2, ForearmLeft = 3, HandLeft = 4;
    const int ArmRight = 5, ForearmRight = 6, ThighLeft = 8, ShinLeft = 9;
    const int ThighRight = 11, ShinRight = 12;

    static void Wave(float t, float e, Span<float> degrees)
    {
        // The left arm swings up about the shoulder and waves at the elbow
        // and wrist. The right arm moves only a little.
        var wave = MathF.Sin(2f * MathF.PI * 2f * t);
        degrees[ArmLeft] = -135f * e;
        degrees[ForearmLeft] = (-30f + 25f * wave) * e;
        degrees[HandLeft] = 10f * wave * e;
        degrees[ArmRight] = 10f * e;

        // The head tilts as the arm comes up.
        degrees[Head] = 6f * MathF.Sin(MathF.PI * t) * e;
    }

    static void Walk(float t, float e, Span<float> degrees)
    {
        // Stride cycles at 1.2 Hz, 3.6 cycles per run. The torso sway below runs at twice this
        // rate, once per step.
        var stride = MathF.Sin(2f * MathF.PI * 1.2f * t);
        degrees[ThighLeft] = 20f * stride * e;
        degrees[ThighRight] = -20f * stride * e;
        // Each shin bends only in its own half of the stride, never the other way.
        degrees[ShinLeft] = 25f * MathF.Max(0f, -stride) * e;
        degrees[ShinRight] = -25f * MathF.Max(0f, stride) * e;
        degrees[ArmLeft] = -15f * stride * e;
        degrees[ArmRight] = -15f * stride * e;
        degrees[ForearmLeft] = -10f * e;
        degrees[ForearmRight] = 10f * e;

        // Walks in place: the torso sways a little and the head is held level
        // against it.
        degrees[Torso] = 3f * MathF.Sin(2f * MathF.PI * 2.4f * t) * e;
        degrees[Head] = -degrees[Torso];
    }

    /// <summary>Eases the pose in and out so it never starts with a snap.</summary>
    static float Envelope(float t)
    {
        var edge = Math.Clamp(MathF.Min(t, Seconds - t) / Ramp, 0f, 1f);
        // Smoothstep of the ramp: 0 at both ends of the run and 1 from 0.5 s to 2.5 s. At t = 0.25
        // edge is 0.5 and the result is 0.5.
        return edge * edge * (3f - 2f * edge);
    }
}
