/*
 * Converts an SVG transform attribute into one System.Numerics matrix. Parse walks each name(args)
 * call in order, reads its numbers with Numbers, and maps each recognised name and argument count
 * to a matrix. That matrix is folded into the running product.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace AppAnimation2d.Core.Import;

/// <summary>SVG <c>transform</c> lists parsed into a <c>Matrix3x2</c>, accumulated left to right.</summary>
public static partial class SvgTransform
{
    public static Matrix3x2 Parse(string text)
    {
        Matrix3x2 result = Matrix3x2.Identity;
        // Null, empty or blank text gives identity.
        if (string.IsNullOrWhiteSpace(text)) return result;
        foreach (Match call in Call().Matches(text))
        {
            float[] n = Numbers(call.Groups[2].Value);
            // Names match case-insensitively but need exactly the listed argument count; anything
            // else becomes identity and has no effect. Angles are degrees converted to radians.
            Matrix3x2 m = (call.Groups[1].Value.ToLowerInvariant(), n) switch
            {
                ("matrix", [var a, var b, var c, var d, var e, var f]) => new Matrix3x2(a, b, c, d, e, f),
                ("translate", [var x]) => Matrix3x2.CreateTranslation(x, 0f),
                ("translate", [var x, var y]) => Matrix3x2.CreateTranslation(x, y),
                ("scale", [var s]) => Matrix3x2.CreateScale(s),
                ("scale", [var sx, var sy]) => Matrix3x2.CreateScale(sx, sy),
                ("rotate", [var angle]) => Matrix3x2.CreateRotation(angle * MathF.PI / 180f),
                ("rotate", [var angle, var cx, var cy]) => Matrix3x2.CreateRotation(angle * MathF.PI / 180f, new Vector2(cx, cy)),
                ("skewx", [var angle]) => new Matrix3x2(1f, 0f, MathF.Tan(angle * MathF.PI / 180f), 1f, 0f, 0f),
                ("skewy", [var angle]) => new Matrix3x2(1f, MathF.Tan(angle * MathF.PI / 180f), 0f, 1f, 0f, 0f),
                _ => Matrix3x2.Identity,
            };
            // Numerics matrices act on row vectors, so prepending m applies later calls to a point
            // first: "translate(10,0) scale(2)" maps (1,1) to (2,2), then to (12,2).
            result = m * result;
        }
        return result;
    }

    /// <summary>
    /// Tokens that don't parse are dropped, which can leave a call with an argument count that no
    /// pattern accepts.
    /// </summary>
    private static float[] Numbers(string text) => [.. text.Split([',', ' ', '\t', '\n', '\r'],
        StringSplitOptions.RemoveEmptyEntries).Select(t => float.TryParse(t, NumberStyles.Float,
        CultureInfo.InvariantCulture, out float v) ? v : (float?)null).OfType<float>()];

    [GeneratedRegex(@"(\w+)\s*\(([^)]*)\)")] private static partial Regex Call();
}
