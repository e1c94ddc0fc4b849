namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Where a <see cref="MainViewModel.Swatch"/> was picked from, in its Id: a swatch of a project
/// palette carries that swatch's id (1 and up), so editing the palette can follow the brush. The
/// fixed basic row belongs to no palette.
/// </summary>
public static class SwatchSource
{
    /// <summary>The basic colour row: linked to no palette swatch.</summary>
    public const int BasicPalette = 0;
}
