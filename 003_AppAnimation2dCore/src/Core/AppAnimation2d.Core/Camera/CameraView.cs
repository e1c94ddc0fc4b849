using System.Numerics;

namespace AppAnimation2d.Core.Camera;

/// <summary>
/// Where a virtual camera looks on the board, the zoom, the rotation, and the size of the
/// rendered image. The corners around the centre assume y points down, so a positive rotation
/// reads as clockwise on screen.
/// </summary>
public readonly record struct CameraView(
    float CenterX, float CenterY, float Zoom, float Rotation, int OutputWidth, int OutputHeight)
{
    /// <summary>World units visible across the rendered image.</summary>
    public float ViewWidth => OutputWidth / Zoom;

    /// <summary>World units visible down the rendered image.</summary>
    public float ViewHeight => OutputHeight / Zoom;

    /// <summary>The corners in drawing order, in world coordinates.</summary>
    public (float X, float Y)[] Corners()
    {
        // Rotation is in degrees; SinCos wants radians.
        var (sin, cos) = float.SinCos(Rotation * float.Pi / 180f);
        // Half sizes are in world units, so an output 1920 wide at zoom 2 gives a half width of
        // 480.
        float halfW = ViewWidth / 2f;
        float halfH = ViewHeight / 2f;
        // Before the turn the corners run top-left, top-right, bottom-right, bottom-left, with y
        // down.
        return [
            Spin(-halfW, -halfH, cx: CenterX, cy: CenterY, sin, cos),
            Spin(halfW, -halfH, cx: CenterX, cy: CenterY, sin, cos),
            Spin(halfW, halfH, cx: CenterX, cy: CenterY, sin, cos),
            Spin(-halfW, halfH, cx: CenterX, cy: CenterY, sin, cos),
        ];
    }

    /// <summary>A camera that frames a whole sheet.</summary>
    public static CameraView FullSheet(int width, int height)
        => new(width / 2f, height / 2f, Zoom: 1f, Rotation: 0f, width, height);

    /// <summary>
    /// Turns the offset (x, y) about the origin, then moves it to the centre (cx, cy).
    /// </summary>
    private static (float X, float Y) Spin(float x, float y, float cx, float cy, float sin, float cos)
        => (cx + (x * cos) - (y * sin), cy + (x * sin) + (y * cos));
}
