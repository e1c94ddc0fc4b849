namespace AppAnimation2d.Core;

/// <summary>What a retouch turned the clip into.</summary>
/// <param name="Name">The clip's name, from the caller.</param>
/// <param name="Frames">Frames there were to begin with.</param>
/// <param name="Held">Frames the retouch held on top of them.</param>
public readonly record struct RetouchResult(string Name, int Frames, int Held);
