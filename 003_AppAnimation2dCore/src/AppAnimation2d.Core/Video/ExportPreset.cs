using System;
using System.Linq;

namespace AppAnimation2d.Core.Video;

/// <summary>
/// One row of the export page's preset register: a fixed output size, or a scale of
/// the project's own output size.
/// </summary>
public sealed record ExportPreset(
    string Id, string Group, int Width, int Height,
    FrameRate? Rate = null, double Scale = 0)
{
    /// <summary>The id every surface treats as "no explicit size": the export follows
    /// the project's output.</summary>
    public const string ProjectId = "project";

    /// <summary>Resolution presets either set their size directly
    /// (<see cref="Width"/>/<see cref="Height"/>) or a <see cref="Scale"/> of the
    /// project's own size.</summary>
    public double Scale { get; init; } = Scale;

    /// <summary>The size an export of this preset renders at, given the
    /// page's project output.</summary>
    public (int, int) SizeFor((int, int) projectOutput)
    {
        // Scaled presets follow the project's size, rounded to an even size of at least 2.
        if (Scale > 0)
            return (Scaled(projectOutput.Item1), Scaled(projectOutput.Item2));

        // Scale is checked before Id. The project row's 0×0 is never returned; that row yields the
        // project's own size instead.
        return Id == ProjectId ? projectOutput : (Width, Height);
    }

    /// <summary>
    /// This halves the scaled size, rounds it, then doubles it, so the result is always even. 1080
    /// × 0.25 = 270 stays 270. 1020 × 0.25 = 255 gives 127.5, which banker's rounding takes to 128,
    /// so the result is 256. Tiny results floor at 2.
    /// </summary>
    private int Scaled(int size) => Math.Max(2, (int)Math.Round(size * Scale / 2) * 2);

    /// <summary>
    /// An unknown id falls back to the first row, so this never returns null. All[0] must stay the
    /// project row.
    /// </summary>
    public static ExportPreset Find(string id) => All.FirstOrDefault(p => p.Id == id) ?? All[0];

    /// <summary>
    /// The whole register, grouped.
    /// </summary>
    public static readonly ExportPreset[] All =
    [
        new("project", "project", 0, 0),
        new("youtube1080", "social", 1920, 1080),
        new("youtube4k", "social", 3840, 2160),
        new("vertical", "social", 1080, 1920),
        new("square", "social", 1080, 1080),
        new("portrait45", "social", 1080, 1350),
        new("dci2k", "cinema", 2048, 1080, new FrameRate(24, 1)),
        new("flat", "cinema", 1998, 1080, new FrameRate(24, 1)),
        new("scope", "cinema", 2048, 858, new FrameRate(24, 1)),
        new("uhd", "cinema", 3840, 2160, new FrameRate(24, 1)),
        new("hdtv", "tv", 1920, 1080, FrameRate.Film),
        // Game modes: a render scale of the project's own size.
        new("game50", "game", 0, 0, null, 0.5),
        new("game25", "game", 0, 0, null, 0.25),
    ];
}
