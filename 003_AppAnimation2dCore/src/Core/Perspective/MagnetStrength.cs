namespace AppAnimation2d.Core.Perspective;

/// <summary>
/// How hard a drag is pulled onto the plane, mapping a 0..1 slider to
/// the strength the solve uses.
///
/// Kept as its own class rather than inline in the overlay because it
/// is the one place the preference <em>and</em> the pressure live
/// together, and that makes it testable with plain numbers.
/// </summary>
public static class MagnetStrength
{
    /// <summary>
    /// The pressure at which a stylus starts to free the drag from the
    /// plane.
    /// </summary>
    public const float FreeFrom = 0.65f;

    /// <summary>The pressure at which freedom is complete.</summary>
    public const float FreeAt = 0.95f;

    public static float Effective(float slider, float pressure, bool pressureFrees)
    {
        // A non-finite slider counts as full strength. Out-of-range values are clamped into 0..1.
        var s = Math.Clamp(float.IsFinite(slider) ? slider : 1f, 0f, 1f);
        if (!pressureFrees || !float.IsFinite(pressure)) return s;

        // Freedom arrives GRADUALLY, not as a switch, along an
        // S-curve between the two pressures.
        var t = Math.Clamp((pressure - FreeFrom) / (FreeAt - FreeFrom), 0f, 1f);
        // This is smoothstep, which has zero slope at both pressures, so there is no jump.
        // Pressure 0.8 gives t 0.5 and freedom 0.5.
        var freedom = t * t * (3 - 2 * t);
        // At pressure 0.95 and above, the strength is 0 whatever the slider says.
        return s * (1 - freedom);
    }
}
