namespace AppAnimation2d.Core;

using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>Facts about the art layers: their order in the stack, and the key each is stored under.</summary>
public static class ArtLayers
{
    /// <summary>The order the art layers stack in, top first.</summary>
    public static readonly ArtLayer[] TopToBottom =
    [
        ArtLayer.Detail, ArtLayer.Line, ArtLayer.Tone, ArtLayer.Color, ArtLayer.Underlay,
    ];

    /// <summary>The layer's place in the stack, bottom first. Underlay sits behind Color.</summary>
    public static int Rank(ArtLayer art) => art switch
    {
        ArtLayer.Underlay => 0,
        ArtLayer.Color => 1,
        ArtLayer.Tone => 2,
        ArtLayer.Detail => 4,
        _ => 3,
    };

    /// <summary>The key the layer is stored under.</summary>
    public static string Key(ArtLayer art) => art switch
    {
        ArtLayer.Color => "art.color",
        ArtLayer.Detail => "art.detail",
        ArtLayer.Underlay => "art.underlay",
        ArtLayer.Tone => "art.tone",
        _ => "art.line",
    };

    /// <summary>Whether the layer paints behind the ink instead of over it.</summary>
    public static bool IsPaint(ArtLayer art) => art is ArtLayer.Color or ArtLayer.Underlay;

    /// <summary>The layer a stored byte names, or <see cref="ArtLayer.Line"/> for a byte out of range.</summary>
    public static ArtLayer FromByte(byte value) => value > 4 ? ArtLayer.Line : (ArtLayer)value;
}

/// <summary>Splits a clip's strokes into colour, line and detail, with an opaque matte of the colour.</summary>
public sealed class ArtSplit
{
    /// <summary>
    /// Keyed by the array instance, not its contents: each array is split once, and its entry goes
    /// when the array is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<StrokeSnapshot[], ArtSplit> Cache = new();

    private ArtSplit(StrokeSnapshot[] strokes)
    {
        var color = new List<StrokeSnapshot>();
        var line = new List<StrokeSnapshot>();
        var detail = new List<StrokeSnapshot>();
        var matte = new List<StrokeSnapshot>();
        foreach (var stroke in strokes)
        {
            // The checks run in this order: Detail first, then the paint layers, then Tone, which
            // joins colour but never the matte; only what is left on the line layer is split by
            // fill.
            if (stroke.Art == ArtLayer.Detail)
                detail.Add(stroke);
            else if (ArtLayers.IsPaint(stroke.Art))
                AddColor(color, matte, stroke);
            else if (stroke.Art == ArtLayer.Tone)
                color.Add(stroke);
            else if (stroke.Fill && !stroke.IsEraser)
            {
                // A filled line stroke is split in two: its fill goes to colour with the outline
                // off, its outline to line with the fill off, so neither part is painted twice.
                AddColor(color, matte, stroke with { Outline = false });
                if (stroke.Outline)
                    line.Add(stroke with { Fill = false });
            }
            else
                line.Add(stroke);
        }
        Color = [.. color];
        Line = [.. line];
        Detail = [.. detail];
        Matte = [.. matte];
    }

    /// <summary>The colour layer, tone included: every fill and every paint stroke, in the order the clip drew them.</summary>
    public StrokeSnapshot[] Color { get; }

    /// <summary>The line layer: every outline.</summary>
    public StrokeSnapshot[] Line { get; }

    /// <summary>The detail layer.</summary>
    public StrokeSnapshot[] Detail { get; }

    /// <summary>The colour strokes that do not erase, at full opacity.</summary>
    public StrokeSnapshot[] Matte { get; }

    /// <summary>The split a clip's strokes fall into, made once per stroke array and kept while it lives.</summary>
    public static ArtSplit Of(StrokeSnapshot[] strokes) =>
        Cache.GetValue(strokes, static s => new ArtSplit(s));

    /// <summary>Adds a stroke to the colour layer, and an opaque copy of it to the matte unless it erases.</summary>
    private static void AddColor(List<StrokeSnapshot> color, List<StrokeSnapshot> matte, StrokeSnapshot s)
    {
        color.Add(s);
        // Only the top byte is forced to FF, so 0x40112233 becomes 0xFF112233; a fill colour of 0
        // stays 0 instead of turning into 0xFF000000.
        if (!s.IsEraser)
            matte.Add(s with
            {
                Color = s.Color | 0xFF000000,
                FillColor = s.FillColor == 0 ? 0u : s.FillColor | 0xFF000000,
            });
    }
}
