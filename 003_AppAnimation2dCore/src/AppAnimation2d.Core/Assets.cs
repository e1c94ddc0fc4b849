using AppAnimation2d.Core.Camera;

namespace AppAnimation2d.Core;

/// <summary>A picture a layer is drawn from. The file's bytes are kept as they are, while the
/// other values decide where and how large it stands.</summary>
/// <param name="X">where the source's own top left corner lands.</param>
/// <param name="Scale">how many panel pixels one source pixel covers.</param>
public sealed record ReferenceImage(
    string Name, byte[] Data, int Width, int Height, float X, float Y, float Scale,
    float Rotation = 0)
{
    /// <summary>The smallest scale a picture may be shown at.</summary>
    public const float MinScale = 0.02f;

    /// <summary>The largest scale a picture may be shown at.</summary>
    public const float MaxScale = 8f;

    /// <summary>Puts the picture with its middle on the given point at the given scale,
    /// unrotated.</summary>
    public ReferenceImage CenteredAt(float cx, float cy, float scale)
    {
        // The offsets use the clamped scale, so the middle still lands on the point when scale is
        // out of range.
        var s = Math.Clamp(scale, MinScale, MaxScale);
        return this with { Scale = s, Rotation = 0, X = cx - Width * s / 2, Y = cy - Height * s / 2 };
    }

    /// <summary>The point the turning is done about: the middle of what is seen, not the
    /// stored corner.</summary>
    public (float cx, float cy) Center
    {
        get
        {
            var r = Rotation * (float)Math.PI / 180;
            var hw = Width * Scale / 2;
            var hh = Height * Scale / 2;
            // The stored corner plus the half-size vector turned by the angle. With Width 100,
            // Height 50, Scale 2 and corner (10, 20), this gives (110, 70) at 0 degrees and (-40,
            // 120) at 90 degrees.
            return (X + hw * MathF.Cos(r) - hh * MathF.Sin(r),
                Y + hw * MathF.Sin(r) + hh * MathF.Cos(r));
        }
    }

    /// <summary>Turns it about its own middle, so the middle stays where it was while the angle
    /// changes.</summary>
    public ReferenceImage RotatedAboutCenter(float degrees)
    {
        // The middle must be read here, under the old angle, because Center depends on Rotation
        // and would shift once the new angle is set.
        var (cx, cy) = Center;
        var r = degrees * (float)Math.PI / 180;
        var hw = Width * Scale / 2;
        var hh = Height * Scale / 2;
        // This undoes Center for the new angle, so reading Center afterwards gives back (cx, cy).
        return this with
        {
            Rotation = degrees,
            X = cx - (hw * MathF.Cos(r) - hh * MathF.Sin(r)),
            Y = cy - (hw * MathF.Sin(r) + hh * MathF.Cos(r)),
        };
    }
}

/// <summary>
/// What a picture layer shows: the picture, its opacity and how it is placed.
/// </summary>
public sealed record LayerLook(
    float Opacity, ReferenceImage Image, bool ExportImage,
    uint Card = 0,
    bool Guide = false,
    float Distance = 0, bool KeepSize = true,
    bool DistanceAnimated = false,
    bool FacesCamera = true,
    DepthPlane Plane = DepthPlane.None);

/// <summary>One pass of strokes a layer shows. A layer either points at a drawing in the
/// library by <see cref="LibraryIndex"/> or carries its strokes inline.</summary>
public sealed record LayerDrawing(
    string Name, int LibraryIndex, int FirstFrame, IReadOnlyList<Stroke> Strokes)
{
    /// <summary>Whether this reads out of the library.</summary>
    public bool InLibrary => LibraryIndex >= 0;
}

/// <summary>A named drawing in the library, which saved layers point at by index.</summary>
public sealed record LibraryDrawing(string Name, Stroke[] Strokes);
