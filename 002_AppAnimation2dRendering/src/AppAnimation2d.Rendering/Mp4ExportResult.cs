namespace AppAnimation2d.Rendering;

/// <summary>What an MP4 export produced: the written file, the encoder that wrote it,
/// whether a fallback encoder had to be used, and how many frames went in.</summary>
public sealed record Mp4ExportResult(string Path, string Encoder, bool UsedFallback, int Frames);
