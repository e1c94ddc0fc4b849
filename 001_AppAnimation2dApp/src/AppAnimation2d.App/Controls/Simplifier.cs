namespace AppAnimation2d.App.Controls;

/// <summary>
/// How closely a finished stroke keeps to the hand that drew it. Fidelity runs from 0 (every
/// wobble kept) to 1 (smoothed hardest); the canvas turns it into a tolerance in screen pixels.
/// </summary>
public static class Simplifier
{
    /// <summary>The fidelity a new canvas starts at, the middle of the range, as the settings' default.</summary>
    public const double DefaultError = 0.5;
}
