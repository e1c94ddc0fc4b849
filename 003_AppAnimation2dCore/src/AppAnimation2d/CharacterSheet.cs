using System.Numerics;
using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Core;

/// <summary>Fitting a character drawn on one sheet onto a scene of another size, through the
/// orchestrator of its master.</summary>
internal static class CharacterSheet
{
    /// <summary>
    /// The master's settings with the source sheet mapped onto the scene's: the sheet's centre lands
    /// on the scene's centre and, with <see cref="CharacterFit.Scale"/>, the whole sheet shrinks or
    /// grows to fit inside the scene. What the settings already did (mirror, turn, scale, drag) stays
    /// on top, with its drag scaled along.
    /// </summary>
    /// <param name="from">The source sheet's size.</param>
    /// <param name="to">The scene sheet's size.</param>
    public static OrchestratorSettings Fit(OrchestratorSettings settings, Vector2 from, Vector2 to, CharacterFit fit)
    {
        float k = fit == CharacterFit.Scale && from.X > 0 && from.Y > 0
            ? MathF.Min(to.X / from.X, to.Y / from.Y)
            : 1f;
        float scale = settings.Scale * k;

        // The orchestrator turns about the scene's centre; the character was laid out about its
        // own sheet's. The shift between the two goes through the settings' own mirror, scale and
        // turn so the sheet's centre still lands on the scene's.
        Matrix3x2 linear = Matrix3x2.CreateScale(settings.Mirror ? -scale : scale, scale)
                           * Matrix3x2.CreateRotation(settings.Angle * MathF.PI / 180f);
        Vector2 shift = Vector2.TransformNormal(to / 2f - from / 2f, linear)
                        + k * new Vector2(settings.X, settings.Y);
        return (settings with { Scale = scale, X = shift.X, Y = shift.Y }).Normalized();
    }
}
