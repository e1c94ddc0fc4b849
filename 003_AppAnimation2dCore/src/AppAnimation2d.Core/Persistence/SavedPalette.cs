namespace AppAnimation2d.Core;

/// <summary>
/// Named palette: a list of colors with optional names for them.
/// </summary>
public sealed record SavedPalette(string Name, uint[] Colors, string[]? Names = null);
