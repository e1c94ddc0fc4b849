namespace AppAnimation2d.App.Services;

/// <summary>
/// The third-party software the program ships with or runs, for the About window's credits:
/// each with its licence and the page it comes from. The full texts are in
/// licenses/THIRD-PARTY-NOTICES.txt beside the executable.
/// </summary>
public static class ThirdPartyComponents
{
    /// <summary>One credited component.</summary>
    public sealed record Component(string Name, string License, string Url);

    public static IReadOnlyList<Component> All { get; } =
    [
        new("Avalonia", "MIT", "https://github.com/AvaloniaUI/Avalonia"),
        new("CommunityToolkit.Mvvm", "MIT", "https://github.com/CommunityToolkit/dotnet"),
        new("SkiaSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        new("Skia", "BSD-3-Clause", "https://skia.org"),
        new("HarfBuzzSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        new("HarfBuzz", "MIT (Old MIT)", "https://github.com/harfbuzz/harfbuzz"),
        new("SoundFlow", "MIT", "https://github.com/LSXPrime/SoundFlow"),
        new("Microsoft.Data.Sqlite", "MIT", "https://github.com/dotnet/efcore"),
        new("SQLite", "Public domain", "https://sqlite.org"),
        new("Inter", "SIL OFL 1.1", "https://github.com/rsms/inter"),
        new("FFmpeg (Debian)", "LGPL-2.1+ / GPL-2.0+", "https://packages.debian.org/ffmpeg"),
    ];
}
