using System.Collections.Generic;
using System.Linq;

namespace AppAnimation2d.Core.Nodes;

// Keys store a whole snapshot, so commands can restore and undo without diff rules. Evaluation
// interpolates numeric fields only — discrete ones take the lower key.
public static class EffectTrack
{
    /// <summary>
    /// Keys must be non-empty and in ascending frame order; an empty array throws here. Before the
    /// first key or after the last, the end key's settings hold unchanged.
    /// </summary>
    public static EffectSettings At(EffectKey[] keys, float time)
    {
        if (time <= keys[0].Frame)
        {
            return keys[0].Settings;
        }

        if (time >= keys[keys.Length - 1].Frame)
        {
            return keys[keys.Length - 1].Settings;
        }

        var after = 1;
        // Time is strictly inside the key span here, so the loop always stops at the last key at
        // the latest and needs no bounds check. A key exactly at the time becomes the lower key,
        // so the curve gets 0.
        while (keys[after].Frame <= time)
        {
            after++;
        }

        var before = keys[after - 1];
        var next = keys[after];
        // The lower key's curve shapes the whole segment. With keys at 10 and 20 and time 15, the
        // curve receives 0.5.
        return Lerp(before.Settings, next.Settings, before.CurveOrDefault.Evaluate((time - before.Frame) / (next.Frame - before.Frame)));
    }

    // Interpolation changes numbers and colour and nothing else. Kind, mode, quality, edges, clip and
    // sample budget are identity or compile-time switches — blending them would recompile every pass a
    // render crosses and hand it values it was never validated against.
    public static EffectSettings Lerp(EffectSettings a, EffectSettings b, float u)
    {
        if (u <= 0)
        {
            return a;
        }

        // Equal snapshots would lerp to themselves, so this only skips building a copy.
        if (a == b)
        {
            return a;
        }

        float L(float x, float y) => x + ((y - x) * u);
        // Starting from a means every field not listed takes the lower key's value.
        return a with
        {
            Radius = L(a.Radius, b.Radius),
            Strength = L(a.Strength, b.Strength),
            Color = LerpColor(a.Color, b.Color, u),
            OffsetX = L(a.OffsetX, b.OffsetX),
            OffsetY = L(a.OffsetY, b.OffsetY),
            Brightness = L(a.Brightness, b.Brightness),
            Contrast = L(a.Contrast, b.Contrast),
            Saturation = L(a.Saturation, b.Saturation),
            Opacity = L(a.Opacity, b.Opacity),
            Angle = L(a.Angle, b.Angle),
            CenterX = L(a.CenterX, b.CenterX),
            CenterY = L(a.CenterY, b.CenterY),
            Amount = L(a.Amount, b.Amount),
            Shutter = L(a.Shutter, b.Shutter),
            BandWidth = L(a.BandWidth, b.BandWidth),
            Feather = L(a.Feather, b.Feather),
            Distance = L(a.Distance, b.Distance),
            Light = L(a.Light, b.Light),
            LightColor = LerpColor(a.LightColor, b.LightColor, u)
        };
    }

    private static uint LerpColor(uint a, uint b, float u)
    {
        var result = 0u;
        // Each of the four bytes is blended as its own channel. The clamp keeps a curve value
        // outside 0..1 from spilling into the neighbouring byte. For example, 0x00 to 0xFF at 0.5
        // gives 127.5, which rounds to 128.
        for (var shift = 0; shift < 32; shift += 8)
        {
            var x = (a >> shift) & 0xFF;
            var y = (b >> shift) & 0xFF;
            result |= (uint)System.Math.Clamp(System.MathF.Round((float)x + (((float)y - x) * u)), 0f, 255f) << shift;
        }

        return result;
    }

    // Snapshots share one settings shape, so a keyframe edit would silently change what every neighbour
    // renders. Fields that edits every batch adopt the selection's value; strength, colour, geometry and
    // motion stay with the key being edited.
    public static EffectSettings SharedFrom(EffectSettings target, EffectSettings source)
        => target with
        {
            Kind = source.Kind,
            Mode = source.Mode,
            Quality = source.Quality,
            Edges = source.Edges,
            Clip = source.Clip,
            Samples = source.Samples
        };

    /// <summary>
    /// A null array counts as empty. Keys are assumed sorted, and the new key is inserted before
    /// the first later one. Every other key adopts the batched fields from the new settings.
    /// </summary>
    public static EffectKey[] With(EffectKey[] keys, int frame, EffectSettings settings)
    {
        var result = new List<EffectKey>(keys is null ? 1 : keys.Length + 1);
        var done = false;
        foreach (var key in keys ?? [])
        {
            if (key.Frame == frame)
            {
                result.Add(key with { Settings = settings });
                done = true;
            }
            else
            {
                // The done flag makes sure the new key is inserted only once, even though every
                // later key passes this test.
                if (!done && key.Frame > frame)
                {
                    result.Add(new EffectKey(frame, settings));
                    done = true;
                }

                result.Add(key with { Settings = SharedFrom(key.Settings, settings) });
            }
        }

        // The frame lies after every key, or there were no keys at all.
        if (!done)
        {
            result.Add(new EffectKey(frame, settings));
        }

        return [.. result];
    }

    public static EffectKey[] Without(EffectKey[] keys, int frame)
        => [.. keys.Where(k => k.Frame != frame)];

    // Moving a key onto an occupied frame replaces the key that was there. The result stays in frame order.
    public static EffectKey[] Moved(EffectKey[] keys, int from, int to)
        => [.. keys
            .Where(k => k.Frame != to)
            .Select(k => k.Frame == from ? k with { Frame = to } : k)
            .OrderBy(k => k.Frame)];

    // Keys at negative frames are dropped rather than clamped to zero — several collapsing onto frame 0
    // would silently change how long the intro of an effect lasts.
    public static EffectKey[] Shifted(EffectKey[] keys, FrameShift shift)
        => [.. keys.Select(k => k with { Frame = shift.Map(k.Frame) }).Where(k => k.Frame >= 0)];

    // Total over arbitrary input — order, dedup on frame and drop negatives. Later keys win a
    // collision so the most recent value survives a merge.
    public static EffectKey[] Sanitized(IEnumerable<EffectKey> keys)
        => [.. keys
            .Where(k => k.Frame >= 0)
            .GroupBy(k => k.Frame)
            .Select(g => g.Last())
            .OrderBy(k => k.Frame)];
}
