namespace AppAnimation2d.Core.Perspective;

/// <summary>One saved perspective: a named perspective setup you can bring back to any sheet.</summary>
/// <param name="SheetWidth">the authoring sheet's width in pane pixels</param>
/// <param name="SheetHeight">the authoring sheet's height in pane pixels</param>
/// <param name="Position">order in the gallery</param>
public sealed record SavedPerspective(string Key, string Name, PerspectiveFile Guide, float SheetWidth, float SheetHeight, int Position)
{
    /// <summary>This saved perspective expressed on a viewport of the given size, scaled from the sheet it was made on so
    /// it keeps meaning the same thing whatever size the panel is now. Null if the guide is untouched.</summary>
    public PerspectiveGuide? For(float width, float height)
    {
        var guide = Guide.ToGuide();
        if (guide is null) return null;
        // A saved size of zero or less leaves that axis unscaled. A sheet of 800 by 600 shown at
        // 400 by 600 gives sx 0.5 and sy 1.
        float sx = SheetWidth > 0 ? width / SheetWidth : 1f, sy = SheetHeight > 0 ? height / SheetHeight : 1f;
        if (guide.Box is { } box)
        {
            // Size and focal have no axis, so they take the larger factor: 1 in the example above.
            float scale = MathF.Max(sx, sy);
            return (box with { Anchor = box.Anchor * new System.Numerics.Vector2(sx, sy), Eye = box.Eye * new System.Numerics.Vector2(sx, sy),
                                       Size = box.Size * scale, Focal = box.Focal * scale }).Normalized().ToGuide();
        }
        var points = guide.Points.Select(p => new System.Numerics.Vector2(p.X * sx, p.Y * sy)).ToArray();
        // The radius likewise scales by the larger factor, so stretching only one axis never
        // shrinks it.
        return guide with { Points = points, Radius = guide.Radius * MathF.Max(sx, sy) };
    }
}
