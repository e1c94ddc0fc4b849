using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// What a gradient averages to.
/// </summary>
public static class SvgGradient
{
    // Chains of xlink:href are short, but a document can make one that points
    // back at itself.
    private const int MaxHops = 8;

    public static uint? MiddleColor(XElement gradient, Dictionary<string, XElement> byId)
    {
        var current = gradient;
        // A cycle, or a chain longer than MaxHops, falls out of the loop and returns null.
        for (var hops = 0; hops < MaxHops && current != null; hops++)
        {
            // An href to something other than a gradient ends the search with null.
            if (current.Name.LocalName != "linearGradient" &&
                current.Name.LocalName != "radialGradient") return null;

            // Its own stops first.
            var stops = current.Elements().Where(s => s.Name.LocalName == "stop").ToList();
            if (stops.Count > 0) return Middle(stops);

            // Otherwise the gradient its href points to.
            var href = current.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value
                    ?? "";
            // An unknown id leaves current null, which ends the loop.
            current = byId.GetValueOrDefault(href.TrimStart('#'));
        }
        return null;
    }

    /// <summary>
    /// The colour at the gradient's midpoint, mixed from the stops on either
    /// side of it.
    /// </summary>
    private static uint Middle(List<XElement> stops)
    {
        // stop-color and stop-opacity may be written in style or as attributes.
        var parsed = new List<(float at, uint colour)>();
        foreach (var s in stops)
        {
            var d      = SvgStyle.ParseDeclarations(s.Attribute("style")?.Value ?? "");
            var colour = SvgStyle.Color(d.GetValueOrDefault("stop-color")
                                      ?? s.Attribute("stop-color")?.Value ?? "#000") ?? 0xFF000000;
            if ((d.GetValueOrDefault("stop-opacity") ?? s.Attribute("stop-opacity")?.Value)
                is string op && SvgStyle.Number(op) is float alpha)
            {
                colour = SvgStyle.WithAlpha(colour, alpha);
            }

            var offset = s.Attribute("offset")?.Value ?? "0";
            // "50%" and "0.5" both give 0.5. Anything unparsable counts as 0, and the result is
            // clamped into [0, 1].
            var at     = offset.EndsWith('%')
                ? (SvgStyle.Number(offset[..^1]) ?? 0f) / 100f
                : SvgStyle.Number(offset) ?? 0f;
            parsed.Add((Math.Clamp(at, 0f, 1f), colour));
        }
        // The sort is unstable, so stops with equal offsets may swap.
        parsed.Sort((a, b) => a.at.CompareTo(b.at));

        // The last stop at or before the midpoint and the first at or after it,
        // and where between them the midpoint falls.
        var before = parsed[0];
        var after  = parsed[^1];
        foreach (var s in parsed)
        {
            if (s.at <= 0.5f) before = s;
            if (s.at >= 0.5f)
            {
                after = s;
                break;
            }
        }
        // Equal offsets would divide by zero, so they take the before colour.
        var t = after.at <= before.at ? 0f : (0.5f - before.at) / (after.at - before.at);
        return Mix(before.colour, after.colour, t);
    }

    private static uint Mix(uint a, uint b, float t)
    {
        uint Channel(int shift)
        {
            var x = (float)(a >> shift & 0xFF);
            var y = (float)(b >> shift & 0xFF);
            // t stays in [0, 1], so each byte stays within 0–255 and cannot spill into its
            // neighbour.
            return (uint)MathF.Round(x + (y - x) * t) << shift;
        }
        return Channel(24) | Channel(16) | Channel(8) | Channel(0);
    }
}
