namespace AppAnimation2d.Rendering;

/// <summary>The text a <see cref="StoryboardDocument"/> is drawn with, one field per column.</summary>
public sealed record StorySheetText(string Title, string Action, string Dialogue, string Notes, string Page, string Seconds);
