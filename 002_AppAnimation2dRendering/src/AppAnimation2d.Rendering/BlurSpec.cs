using AppAnimation2d.Core.Nodes;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Resolved section blur, named for the native dart API (blurtype, clip, dart
/// fields: gauss amount / average / linear angle+amount / band angle,center,range+width).
/// </summary>
public readonly record struct BlurSpec(
    BlurMode Mode, float Radius, float Angle = 0f,
    float CenterX = 0f, float CenterY = 0f, float Amount = 0f,
    BlurEdges Edges = BlurEdges.Transparent, bool Clip = false,
    float BandWidth = 0f, float Feather = 0f)
{
    public static BlurSpec Gaussian(float radius) => new(BlurMode.Gaussian, radius);

    /// <summary>
    /// Each mode has its own strength field; Band, Streak and Gaussian fall to the default, so a
    /// band with radius 0 draws unblurred.
    /// </summary>
    public bool IsIdentity => Mode switch
    {
        BlurMode.Directional => Radius <= 0,
        BlurMode.Radial => Amount <= 0,
        BlurMode.Spin => Angle == 0,
        BlurMode.None => true,
        _ => Radius <= 0,
    };
}
