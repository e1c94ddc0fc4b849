namespace AppAnimation2d.App.Services;

/// <summary>A picture the person chose, already read into memory.</summary>
public sealed record ImageFileData(string Name, byte[] Data);
