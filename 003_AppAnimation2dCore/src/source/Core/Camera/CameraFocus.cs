using System;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// What lives between the camera and the render: where its lens is focused, and how much it
/// lets out of focus appear.
/// </summary>
public static class CameraFocus {
    /// <summary>The most the camera may defocus.</summary>
    public const float MaxAperture = 50;

    /// <summary>A first aperture worth starting an edit from.</summary>
    public const float DefaultAperture = 6;

    /// <summary>The smallest defocus distance.</summary>
    public const float MinDefocus = .25f;

    /// <summary>
    /// Clamps the focus distance to what a sensible shot uses, and turns a non-finite one
    /// back into on the plane.
    /// </summary>
    public static float CleanFocus(float focus) => float.IsFinite(focus) ? Math.Clamp(focus, -100, 5000) : 0;

    /// <summary>Clamps the aperture the same way; a non-finite one turns back into the sharp shot.</summary>
    public static float CleanAperture(float aperture) => float.IsFinite(aperture) ? Math.Clamp(aperture, 0, MaxAperture) : 0;
}
