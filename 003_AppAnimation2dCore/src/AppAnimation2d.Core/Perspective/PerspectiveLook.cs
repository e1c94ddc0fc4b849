namespace AppAnimation2d.Core.Perspective;

/// <summary>
/// How the perspective grid is drawn. Unlike the bone overlay this is not a <c>ViewPrefs</c> field, so it
/// persists with the document instead of becoming a preference everyone carries around.
/// </summary>
public sealed record PerspectiveLook(
    bool Visible = true,
    bool Snap = true,
    float Strength = 1f,
    bool PressureFrees = false,
    float Opacity = 0.5f,
    int Density = 24,
    uint Color = PerspectiveLook.DefaultColor
) {
    /// <summary>The default grid colour, as packed 0xAABBGGRR.</summary>
    public const uint DefaultColor = 0xFF_3D_9B_FF;

    /// <summary>Below this a finite "grid" stops reading as one.</summary>
    public const int MinDensity = 4;
    public const int MaxDensity = 96;

    /// <summary>Repairs a hand-edited file into a state the renderer may assume.</summary>
    public PerspectiveLook Normalized() => this with
    {
        Strength = float.IsFinite(Strength) ? Math.Clamp(Strength, 0f, 1f) : 1f,
        // 0.05 keeps a hidden-looking grid from vanishing entirely and looking like a loading failure.
        Opacity = float.IsFinite(Opacity) ? Math.Clamp(Opacity, 0.05f, 1f) : 0.5f,
        Density = Math.Clamp(Density, MinDensity, MaxDensity),
        Color = (Color & 0xFF_00_00_00) == 0 ? DefaultColor : Color,
    };
}
