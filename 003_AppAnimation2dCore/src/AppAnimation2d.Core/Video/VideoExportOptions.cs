using System.Text.Json.Serialization;

namespace AppAnimation2d.Core.Video;

/// <summary>
/// Everything that distinguishes an export from a project save: the target container and size,
/// the encoder, and the frame rate. It exists so a render request names its output explicitly
/// instead of inheriting whatever happens to be open in the editor.
/// </summary>
public sealed record VideoExportOptions(
    ExportFormat Format,
    int Width,
    int Height,
    FrameRate Rate,
    string Encoder,
    int BitrateKbps,
    string Path,
    string? AudioPath = null);
