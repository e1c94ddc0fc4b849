using System.Diagnostics;
using System.Numerics;
using AppAnimation2d.Core.Perspective;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>Draws a <see cref="PerspectiveGuide"/> as guides on the canvas.
/// <c>UsesShader</c> reports whether the GPU shader is available.
///
/// Guides are drawn with a GPU shader. <c>PerspectiveLines.Draw</c> (the CPU path) is
/// reached only when <c>forceCpu</c> is set, or when the runtime effect fails to compile.</summary>
public sealed class PerspectiveRenderer : IDisposable
{
    /// <summary>One effect serves every family of every guide; it works in sheet space.</summary>
    private static readonly Lazy<SKRuntimeEffect?> Effect = new(Compile);

    /// <summary>
    /// Lazy compiles once per process. A failure is cached as null, so the CPU path is used from
    /// then on.
    /// </summary>
    private static SKRuntimeEffect? Compile()
    {
        // The SkSL text is built once, in PerspectiveShader.Source (PerspectiveShader.cs).
        var sksl = PerspectiveShader.Source;
        var effect = SKRuntimeEffect.CreateShader(sksl, out var error);
        if (effect is null) Trace.TraceWarning($"Shader de perspectiva: {error}");
        return effect;
    }

    /// <summary>Whether guides can go through the GPU shader.</summary>
    public static bool UsesShader => Effect.Value is not null;

    private readonly float[] _fam = new float[18 * 4];
    private readonly float[] _famB = new float[18 * 4];
    private readonly SKPaint _line = new() { IsAntialias = true, Style = SKPaintStyle.Stroke };

    /// <param name="sheetSize">The page dimension the default pitch is derived from.</param>
    /// <param name="forceCpu">Render the guide through the CPU path regardless of the
    /// shader. Normally false: the CPU path is reached only when the runtime effect fails
    /// to compile.</param>
    public void Draw(SKCanvas canvas, SKRect area, SKMatrix sheetToScreen, float zoom, PerspectiveGuide guide, PerspectiveLook look, float sheetSize, bool forceCpu = false)
    {
        var families = guide.Families();
        if (families.Length == 0) return;

        var color = new SKColor(look.Color).WithAlpha((byte)(look.Opacity * 255));
        // For example, sheetSize 1000 at density 20 gives a pitch of 50 sheet units.
        var pitch = Math.Max(1f, sheetSize / look.Density);

        if (!forceCpu)
        {
            var effect = Effect.Value;
            if (effect is not null)
            {
                DrawShader(canvas, effect, area, sheetToScreen, zoom, families, look, color, pitch);
                return;
            }
        }

        PerspectiveLines.Draw(canvas, _line, area, sheetToScreen, families, look.Density, pitch, color);
    }

    private void DrawShader(SKCanvas canvas, SKRuntimeEffect effect, SKRect area, SKMatrix sheetToScreen, float zoom, GuideFamily[] families, PerspectiveLook look, SKColor color, float pitch)
    {
        // Only the first 18 families fit the uniform arrays; any beyond that are not drawn on the
        // shader path.
        var count = Math.Min(families.Length, 18);
        // Clears slots left over from a previous draw with more families.
        Array.Clear(_fam);
        Array.Clear(_famB);
        for (var i = 0; i < count; i++)
        {
            var family = families[i];
            // Each slot holds kind, then reference x and y. A parallel family uses its direction B
            // as the reference. famB carries B in both cases.
            var reference = family.Kind == FamilyKind.Parallel ? family.B : family.A;
            _fam[i * 4] = (float)family.Kind;
            _fam[i * 4 + 1] = reference.X;
            _fam[i * 4 + 2] = reference.Y;
            _famB[i * 4] = family.B.X;
            _famB[i * 4 + 1] = family.B.Y;
        }

        using var uniforms = new SKRuntimeEffectUniforms(effect);
        uniforms["fam"] = _fam;
        uniforms["famB"] = _famB;
        uniforms["count"] = (float)count;
        uniforms["density"] = (float)look.Density;
        uniforms["pitch"] = pitch;
        uniforms["pixel"] = 1f / Math.Max(zoom, 1e-4f); // one screen pixel, in sheet space
        // Premultiplied colour: red 255 at alpha 128 becomes about (0.502, 0, 0, 0.502).
        uniforms["color"] = new SKColorF(color.Red / 255f * color.Alpha / 255f, color.Green / 255f * color.Alpha / 255f, color.Blue / 255f * color.Alpha / 255f, color.Alpha / 255f);

        using var children = new SKRuntimeEffectChildren(effect);
        // The local matrix makes the shader's coordinates sheet space.
        using var shader = effect.ToShader(uniforms, children, sheetToScreen);
        using var paint = new SKPaint { Shader = shader };
        canvas.DrawRect(area, paint);
    }

    public void Dispose() => _line.Dispose();
}
