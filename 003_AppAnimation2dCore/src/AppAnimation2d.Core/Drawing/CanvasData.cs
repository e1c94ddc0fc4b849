namespace AppAnimation2d.Core;

using AppAnimation2d.Core.Perspective;

/// <summary>A guide line in canvas pixels, vertical or horizontal.</summary>
public sealed record Guide(bool IsVertical, float Position);

/// <summary>What the editor keeps per file but the clip itself does not store.</summary>
public sealed record CanvasData(
    int Width,
    int Height,
    uint Background,
    bool ShowRulers,
    bool ShowGuides,
    bool SnapToGuides,
    Guide[] Guides,
    PerspectiveFile? Perspective = null,
    string? SafeZone = null,
    bool ShowSafeZone = true,
    bool ShowThirds = false
);
