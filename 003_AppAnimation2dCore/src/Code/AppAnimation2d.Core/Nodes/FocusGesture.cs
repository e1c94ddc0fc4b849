using System;
using System.Collections.Generic;
using System.Numerics;

namespace AppAnimation2d.Core.Nodes;

// Every edit of a focus effect is the same shape: express the gesture in units that survive a resize and
// normalise the settings. Keeping that in one place means the viewport and the wheel cannot disagree.
public static class FocusGesture
{
    // Radial and spin blurs are driven by the drag's length, scaled by these constants; the wheel scales
    // the radius by a fixed ratio per notch.
    private const float RadialReach = 600f;
    /// <summary>
    /// For example, a 100-pixel drag gives a 25-degree spin.
    /// </summary>
    private const float SpinPerPixel = 0.25f;
    private const float WheelGrowth = 1.15f;

    public static EffectSettings Apply(EffectSettings current, BlurMode mode, Vector2 start, Vector2 end, float sheetWidth, float sheetHeight)
    {
        var delta = end - start;
        // A click without movement gives a distance of 0, and Atan2(0, 0) gives an angle of 0.
        var distance = delta.Length();
        // The angle is in degrees, from -180 to 180.
        var angle = MathF.Atan2(delta.Y, delta.X) * 180f / MathF.PI;

        // Switching mode starts from that mode's own defaults so a fresh directional blur does not inherit
        // a spin's wild angle. Only a real switch does this — re-grabbing with the same mode refines it.
        var basis = current.Kind != EffectKind.Blur || current.Mode != mode
            ? EffectTrack.SharedFrom(EffectSettings.Blur(mode), current) with { Mode = mode }
            : current;

        // Radial, spin and band anchor on the point the drag began at, relative to the sheet's size.
        var centre = basis with { CenterX = start.X / System.Math.Max(sheetWidth, 1f), CenterY = start.Y / System.Math.Max(sheetHeight, 1f) };

        // Each mode has exactly one live dimension. The others keep whatever the previous drag left, so
        // switching back does not lose work, the sidebar still shows a sensible value, and the wheel — a
        // separate mechanism — has something to strengthen.
        var next = mode switch
        {
            BlurMode.Directional => basis with { Radius = distance, Angle = angle },

            // The drag's length over the reach gives the amount.
            BlurMode.Radial => centre with { Amount = distance / RadialReach },

            // The drag's length sets the spin angle, a quarter degree per pixel.
            BlurMode.Spin => centre with { Angle = distance * SpinPerPixel },

            // The blades run across the drag, so the keep region stretches along it.
            BlurMode.Band => centre with { Angle = angle + 90f, BandWidth = distance },

            // Gaussian: the drag length is the width, so the radius is half of it.
            _ => basis with { Radius = distance / 2f }
        };

        // SharedFrom copies Kind from current, so a switch away from another effect kind has to be
        // forced back to Blur here.
        return (next with { Kind = EffectKind.Blur }).Normalized();
    }

    // One wheel notch strengthens what a drag would. Radial, spin and motion step their live value by a
    // fixed amount per notch; every other mode scales its radius geometrically.
    public static EffectSettings Stronger(EffectSettings s, int notches)
    {
        // Only the last arm uses the ratio. For example, two notches scale by 1.3225, and negative
        // notches shrink the radius.
        var ratio = MathF.Pow(WheelGrowth, notches);
        var next = s.Mode switch
        {
            BlurMode.Radial => s with { Amount = s.Amount + (0.03f * notches) },
            BlurMode.Spin => s with { Angle = s.Angle + (3 * notches) },
            BlurMode.Motion => s with { Shutter = s.Shutter + (15 * notches) },
            _ => s with { Radius = System.Math.Max(s.Radius, 1f) * ratio }
        };
        return next.Normalized();
    }

    /// <summary>
    /// The max with 1 keeps an empty sheet from dividing by zero, as it does in Apply.
    /// </summary>
    public static EffectSettings MovedCenter(EffectSettings s, Vector2 point, float sheetWidth, float sheetHeight)
        => (s with { CenterX = point.X / System.Math.Max(sheetWidth, 1f), CenterY = point.Y / System.Math.Max(sheetHeight, 1f) }).Normalized();

    // The three modes whose geometry is anchored on a point rather than swept along a drag. Drawing their
    // marker elsewhere would label the centre the wrong place — directional's origin is the drag's start.
    public static bool HasCenter(EffectSettings s) => s.Kind == EffectKind.Blur && s.Mode is BlurMode.Radial or BlurMode.Spin or BlurMode.Band;

    // The order the modes are offered in.
    public static IReadOnlyList<BlurMode> Modes { get; } = [BlurMode.Directional, BlurMode.Radial, BlurMode.Spin, BlurMode.Band, BlurMode.Gaussian];
}
