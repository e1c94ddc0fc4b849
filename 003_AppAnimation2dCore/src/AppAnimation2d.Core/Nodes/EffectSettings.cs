/*
 * Holds one effect's settings as an immutable record, with preset factories per effect kind and
 * per blur mode. Normalized returns a copy with every numeric field forced into range and every
 * undefined enum replaced, so consumers can rely on bounded values.
 */
using System;
using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core.Nodes;

public sealed record EffectSettings(
    EffectKind Kind,
    float Radius = 8f,
    float Strength = 1f,
    uint Color = 0xFF000000,
    float OffsetX = 10f,
    float OffsetY = 10f,
    float Brightness = 0f,
    float Contrast = 0f,
    float Saturation = 0f,
    float Opacity = 1f,
    BlurMode Mode = BlurMode.Gaussian,
    float Angle = 0f,
    float CenterX = 0.5f,
    float CenterY = 0.5f,
    float Amount = 0.3f,
    BlurQuality Quality = BlurQuality.Auto,
    BlurEdges Edges = BlurEdges.Transparent,
    bool Clip = false,
    float Shutter = 180f,
    int Samples = 16,
    float BandWidth = 120f,
    float Feather = 160f,
    float Distance = 24f,
    float Light = 0f,
    uint LightColor = 0xFFFFF3D6)
{
    /// <summary>
    /// Upper bounds used by Normalized. MaxAngle also caps Shutter, MaxOffset also caps Distance,
    /// and MaxBand caps both BandWidth and Feather.
    /// </summary>
    public const float MaxRadius = 200f;
    public const float MaxOffset = 500f;
    public const float MaxAngle = 360f;
    public const int MinSamples = 2;
    public const int MaxSamples = 64;
    public const float MaxBand = 4000f;

    /// <summary>
    /// Glow, Shadow, Fade and Shade get their own Radius, Strength and Color, and Fade and Shade
    /// also set Opacity and Angle. Any other kind, Blur included, takes the parameter defaults. The
    /// repeated named arguments equal those defaults.
    /// </summary>
    public static EffectSettings Default(EffectKind kind) => kind switch
    {
        EffectKind.Glow => new(kind, 14f, 1.5f, 0xFFFFE27A, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
        EffectKind.Shadow => new(kind, 6f, .6f, 0xFF000000, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
        EffectKind.Fade => new(kind, 8f, 1f, 0xFF000000, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, Opacity: .5f, LightColor: 0xFFFFF3D6),
        EffectKind.Shade => new(kind, 6f, .45f, 0xFF2A2140, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, Angle: 135f, LightColor: 0xFFFFF3D6),
        _ => new(kind, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
    };

    /// <summary>
    /// Only Directional (Radius 40), Band (18) and Spin (Angle 20) differ from the plain defaults.
    /// The fallback arm never passes the mode, so any unlisted mode comes back with Mode set to
    /// Gaussian.
    /// </summary>
    public static EffectSettings Blur(BlurMode mode) => mode switch
    {
        BlurMode.Directional => new(EffectKind.Blur, 40f, Mode: mode, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
        BlurMode.Radial => new(EffectKind.Blur, 8f, Mode: mode, CenterX: .5f, CenterY: .5f, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
        BlurMode.Spin => new(EffectKind.Blur, 8f, Mode: mode, Angle: 20f, CenterX: .5f, CenterY: .5f, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
        BlurMode.Motion => new(EffectKind.Blur, 8f, Mode: mode, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
        BlurMode.Band => new(EffectKind.Blur, 18f, Mode: mode, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
        _ => new(EffectKind.Blur, Shutter: 180f, Samples: 16, BandWidth: 120f, Feather: 160f, Distance: 24f, LightColor: 0xFFFFF3D6),
    };

    /// <summary>
    /// Color, LightColor and Clip pass through unchanged. Out-of-range numbers are clamped, while
    /// NaN or infinite values take the fallback, which for OffsetX and OffsetY is 0 rather than the
    /// constructor default of 10. Samples is an int, so it has no NaN case: 1 becomes 2 and 100
    /// becomes 64.
    /// </summary>
    public EffectSettings Normalized() => this with
    {
        Kind = Enum.IsDefined(Kind) ? Kind : EffectKind.Blur,
        Radius = Clamp(Radius, 0f, MaxRadius, 8f),
        Strength = Clamp(Strength, 0f, 4f, 1f),
        OffsetX = Clamp(OffsetX, -MaxOffset, MaxOffset, 0f),
        OffsetY = Clamp(OffsetY, -MaxOffset, MaxOffset, 0f),
        Brightness = Clamp(Brightness, -1f, 1f, 0f),
        Contrast = Clamp(Contrast, -1f, 1f, 0f),
        Saturation = Clamp(Saturation, -1f, 1f, 0f),
        Opacity = Clamp(Opacity, 0f, 1f, 1f),
        Mode = Enum.IsDefined(Mode) ? Mode : BlurMode.Gaussian,
        Angle = Clamp(Angle, -MaxAngle, MaxAngle, 0f),
        CenterX = Clamp(CenterX, -1f, 2f, .5f),
        CenterY = Clamp(CenterY, -1f, 2f, .5f),
        Amount = Clamp(Amount, 0f, 1f, .3f),
        Quality = Enum.IsDefined(Quality) ? Quality : BlurQuality.Auto,
        Edges = Enum.IsDefined(Edges) ? Edges : BlurEdges.Transparent,
        Shutter = Clamp(Shutter, 0f, MaxAngle, 180f),
        Samples = Math.Clamp(Samples, MinSamples, MaxSamples),
        BandWidth = Clamp(BandWidth, 0f, MaxBand, 120f),
        Feather = Clamp(Feather, 0f, MaxBand, 160f),
        Distance = Clamp(Distance, 0f, MaxOffset, 24f),
        Light = Clamp(Light, 0f, 1f, 0f)
    };

    /// <summary>
    /// Non-finite input skips clamping entirely, so Radius NaN gives 8 while Radius 350 gives 200.
    /// Math.Clamp throws when min exceeds max, and every caller here passes min no greater than
    /// max.
    /// </summary>
    private static float Clamp(float value, float min, float max, float fallback) =>
        float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
