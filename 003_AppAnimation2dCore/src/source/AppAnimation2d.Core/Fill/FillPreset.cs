namespace AppAnimation2d.Core;

/// <summary>
/// A named configuration for the classic fill method's three options. The options are a pair of
/// flags plus a number, which nobody tunes under pressure, so the usable range is tabulated and
/// offered as a single pick.
/// </summary>
public sealed record FillPreset(string Key, FillOptions Options);
