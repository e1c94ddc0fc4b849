using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>A runtime shader drawing up to <see cref="MaxFamilies"/> line families: pencils of
/// lines through a point, parallel lines, and angle families between two points, every fourth
/// line drawn stronger.</summary>
internal static class PerspectiveShader
{
    /// <summary>
    /// Must equal the 18 hard-coded in Source's uniform arrays and loop, since families past 18 are
    /// never read. With density 12, a pencil's value runs from -12 to 12, so 24 lines circle its
    /// point, and wrapDelta undoes the 24-unit jump where atan wraps. Lines fade from full at 0.35
    /// px to none at 1.25 px, and pencils fade out within 60 px of their point.
    /// </summary>
    public const int MaxFamilies = 18;

    /// <summary>Each family's kind sits in x with its parameters beside it; a line's coverage
    /// comes from the value's distance to the nearest whole value over the value's gradient.</summary>
    public const string Source =
@"uniform float4 fam[18];
uniform float4 famB[18];
uniform float count;
uniform float density;
uniform float pitch;
uniform float pixel;
uniform half4 color;

const float PI = 3.14159265;

float lineValue(float4 f, float4 g, float2 p) {
    if (f.x < 0.5) {
        float2 d = p - f.yz;
        return atan(d.y, d.x) * density / PI;
    }
    if (f.x < 1.5) {
        float2 n = float2(-f.z, f.y);
        return dot(p, n) / pitch;
    }
    float2 a = f.yz - p;
    float2 b = g.xy - p;
    return atan(a.x * b.y - a.y * b.x, dot(a, b)) * density / PI;
}

float wrapDelta(float d, float f) {
    if (f > 1.5 || f < 0.5) {
        if (d > density) { d -= 2.0 * density; }
        if (d < -density) { d += 2.0 * density; }
    }
    return d;
}

half4 main(float2 p) {
    float alpha = 0.0;
    for (int i = 0; i < 18; i++) {
        if (float(i) < count) {
            float4 f = fam[i];
            float4 g = famB[i];
            float v = lineValue(f, g, p);
            float dx = wrapDelta(lineValue(f, g, p + float2(pixel, 0.0)) - v, f.x);
            float dy = wrapDelta(lineValue(f, g, p + float2(0.0, pixel)) - v, f.x);
            float slope = max(length(float2(dx, dy)), 1e-6);
            float distancePx = abs(v - floor(v + 0.5)) / slope;
            float line = 1.0 - smoothstep(0.35, 1.25, distancePx);
            float major = abs(fract(floor(v + 0.5) / 4.0)) < 0.01 ? 1.0 : 0.6;
            float crowd = 1.0;
            if (f.x < 0.5) { crowd = smoothstep(4.0, 60.0, length(p - f.yz) / pixel); }
            alpha = max(alpha, line * major * crowd);
        }
    }
    return color * half(alpha);
}";
}
