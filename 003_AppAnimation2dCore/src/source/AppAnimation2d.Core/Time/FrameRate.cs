namespace AppAnimation2d.Core;

using System.Globalization;

/// <summary>
/// A rational frame rate, so that NTSC's 29.97 is 30000/1001 rather than an approximation carried
/// into the muxer.
/// </summary>
public readonly record struct FrameRate(int Numerator, int Denominator = 1)
{
    /// <summary>
    /// 24000/1001 is about 23.976, shown by Label as "23.976".
    /// </summary>
    public static readonly FrameRate Film = new(24000, 1001);

    public static readonly FrameRate Ntsc = new(30000, 1001);

    /// <summary>The rates offered, in ascending order.</summary>
    public static readonly FrameRate[] Standard =
    [
        new(12, 1), new(15, 1), Film, new(24, 1), new(25, 1),
        Ntsc, new(30, 1), new(48, 1), new(50, 1), new(60000, 1001), new(60, 1)
    ];

    /// <summary>The rate as frames per second: duration to spend on one frame is its inverse.</summary>
    public double Value => (double)Numerator / Denominator;

    /// <summary>
    /// The fraction is never reduced, so 60/2 counts as not whole: Label shows "30" but ForFfmpeg
    /// gives "60/2".
    /// </summary>
    public bool IsWhole => Denominator == 1;

    /// <summary>What the toolbar shows. Spelled the way a publisher lists the rate rather than as a division.</summary>
    public string Label(CultureInfo culture) => IsWhole
        ? Numerator.ToString(culture)
        : Value.ToString("0.###", culture);

    /// <summary>The rate as FFmpeg accepts it, which reads the same fraction we store.</summary>
    public string ForFfmpeg => IsWhole
        ? Numerator.ToString(CultureInfo.InvariantCulture)
        : $"{Numerator}/{Denominator}";

    /// <summary>
    /// The requested fps passes through ProjectTime.ClampFps first, so the stored numerator may
    /// differ from the argument.
    /// </summary>
    public static FrameRate Whole(int fps) => new(ProjectTime.ClampFps(fps), 1);
}
