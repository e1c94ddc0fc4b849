namespace AppAnimation2d.Core.Import.Pdf;

/// <summary>The color spaces a converted sheet uses: what `cs`/`sc`/`scn` turn
///   an operand list into. Pure color math, headless. A tint reads as a
///   darkening towards its darkest ink; a space the conversion doesn't
///   resolve reads as its single approximate colour.</summary>
public readonly partial record struct ColorSpace
{
    /// <summary>
    /// Parameter order matches Deconstruct below, so positional construction and deconstruction
    /// line up.
    /// </summary>
    public ColorSpace(ColorSpaceKind Kind, int Components, byte[]? Lookup = null,
        ColorSpaceKind Base = ColorSpaceKind.Rgb, uint Approx = 0)
    {
        this.Kind = Kind;
        this.Components = Components;
        this.Lookup = Lookup;
        this.Base = Base;
        this.Approx = Approx;
    }

    public ColorSpaceKind Kind { get; init; }

    /// <summary>What `sc` must read: one per channel of what the space draws in,
    ///   except indexed, whose index is the colour.</summary>
    public int Components { get; init; }

    /// <summary>Indexed only: the base space's components per entry, in order.</summary>
    public byte[]? Lookup { get; init; }

    /// <summary>Indexed only: the space a lookup entry is in.</summary>
    public ColorSpaceKind Base { get; init; }

    /// <summary>Tint: the darkest ink it lays down; spaces the conversion doesn't
    ///   resolve: the colour they read as.</summary>
    public uint Approx { get; init; }

    /// <summary>The device spaces.</summary>
    public static ColorSpace Gray => new(ColorSpaceKind.Gray, 1);

    public static ColorSpace Rgb => new(ColorSpaceKind.Rgb, 3);

    public static ColorSpace Cmyk => new(ColorSpaceKind.Cmyk, 4);

    /// <summary>What a fresh graphics state starts from: black, in every space.</summary>
    public uint Initial => Kind == ColorSpaceKind.Cmyk ? FromCmyk(0, 0, 0, 1) : 0;

    /// <summary>One color, its channels in the space's own order, resolved into
    ///   <c>0xRRGGBB</c>. Missing channels read 0, extras are ignored, each
    ///   channel is clamped to 0..1.</summary>
    public uint ToRgb(ReadOnlySpan<float> c) => Kind switch
    {
        ColorSpaceKind.Gray    => FromGray(At(c, 0)),
        ColorSpaceKind.Rgb     => FromRgb(At(c, 0), At(c, 1), At(c, 2)),
        ColorSpaceKind.Cmyk    => FromCmyk(At(c, 0), At(c, 1), At(c, 2), At(c, 3)),
        ColorSpaceKind.Indexed => FromIndex(c.Length > 0 ? (int)c[0] : 0),
        ColorSpaceKind.Tint    => Darken(Approx, At(c, 0)),
        _                      => Approx,
    };

    /// <summary>
    /// Missing channels read 0 rather than throwing, so a short operand list still resolves to a
    /// colour.
    /// </summary>
    private static float At(ReadOnlySpan<float> c, int i) =>
        i < c.Length ? Math.Clamp(c[i], 0f, 1f) : 0f;

    public static uint FromGray(float g) => FromRgb(g, g, g);

    /// <summary>
    /// The &lt;&lt; shifts bind tighter than |, so each channel lands in its own byte and the top
    /// byte stays 0. Example: 0.5 becomes round(127.5) = 128 = 0x80.
    /// </summary>
    public static uint FromRgb(float r, float g, float b) =>
        (uint)MathF.Round(Math.Clamp(r, 0f, 1f) * 255f) << 16 |
        (uint)MathF.Round(Math.Clamp(g, 0f, 1f) * 255f) << 8 |
        (uint)MathF.Round(Math.Clamp(b, 0f, 1f) * 255f);

    /// <summary>
    /// Each channel is scaled down by the black ink. Examples: (0,0,0,1) gives 0, black; (1,0,0,0)
    /// gives 0x00FFFF.
    /// </summary>
    public static uint FromCmyk(float c, float m, float y, float k) =>
        FromRgb((1 - c) * (1 - k), (1 - m) * (1 - k), (1 - y) * (1 - k));

    /// <summary>Indexed: entry <paramref name="index"/> of the lookup, read in the base
    ///   space, one byte per channel. An index past either end reads the nearest
    ///   entry; an empty lookup reads black.</summary>
    private uint FromIndex(int index)
    {
        // Bytes per lookup entry. A base other than Gray, Tint or Cmyk is read as three RGB bytes.
        var per = Base switch
        {
            ColorSpaceKind.Gray or ColorSpaceKind.Tint => 1,
            ColorSpaceKind.Cmyk => 4,
            _ => 3,
        };
        var lookup = Lookup ?? [];
        // Trailing bytes that don't fill an entry are ignored. Seven bytes in an RGB base make 2
        // entries.
        var count = lookup.Length / per;
        if (count == 0) return 0;
        // An index of -1 reads entry 0; an index past the end reads the last entry.
        var at = Math.Clamp(index, 0, count - 1) * per;
        float Channel(int i) => lookup[at + i] / 255f;
        return Base switch
        {
            ColorSpaceKind.Gray => FromGray(Channel(0)),
            ColorSpaceKind.Cmyk => FromCmyk(Channel(0), Channel(1), Channel(2), Channel(3)),
            ColorSpaceKind.Tint => Darken(Approx, Channel(0)),
            _ => FromRgb(Channel(0), Channel(1), Channel(2)),
        };
    }

    /// <summary>
    /// Tint 0 gives white and tint 1 gives the full ink. Example: full 0xFF0000 at tint 0.5 gives
    /// 0xFF8080.
    /// </summary>
    private static uint Darken(uint full, float tint)
    {
        var r = ((full >> 16) & 0xFF) / 255f;
        var g = ((full >> 8) & 0xFF) / 255f;
        var b = (full & 0xFF) / 255f;
        return FromRgb(1 - tint * (1 - r), 1 - tint * (1 - g), 1 - tint * (1 - b));
    }

    public void Deconstruct(out ColorSpaceKind Kind, out int Components, out byte[]? Lookup,
        out ColorSpaceKind Base, out uint Approx)
    {
        Kind = this.Kind;
        Components = this.Components;
        Lookup = this.Lookup;
        Base = this.Base;
        Approx = this.Approx;
    }
}
