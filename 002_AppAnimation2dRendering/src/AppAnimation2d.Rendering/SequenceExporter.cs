using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// A PNG per output frame into one folder, numbered so that any file browser sorts them in play
/// order: <c>name_0001.png</c>, <c>name_0002.png</c>... as compositors and editors import them.
/// </summary>
public static class SequenceExporter
{
    /// <summary>The folder a project's sequence goes into: its name, made safe for the file system.</summary>
    public static string FolderFor(string name) => SafeName(name) + "_png";

    /// <summary>The file name of frame <paramref name="index"/> (from 0) out of <paramref name="total"/>:
    /// numbered from 1, at least four digits, all of one width.</summary>
    public static string FileName(string baseName, int index, int total)
    {
        var digits = Math.Max(4, total.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
        return SafeName(baseName) + "_" + (index + 1).ToString("D" + digits, System.Globalization.CultureInfo.InvariantCulture) + ".png";
    }

    /// <summary>
    /// Renders author frames <paramref name="first"/>..<paramref name="last"/> at the project's own
    /// rate into <paramref name="folder"/> (created when missing); returns how many PNGs were written.
    /// </summary>
    public static Task<int> ExportPngAsync(AnimationProject project, int first, int last, int width, int height,
        string folder, string name, CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            var total = last - first + 1;
            using var strokes = new StrokeRenderer();
            for (var i = 0; i < total; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var bitmap = FrameExporter.Render(project, first + i, width, height, strokes, 0f, default);
                using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                using var file = File.Create(Path.Combine(folder, FileName(name, i, total)));
                data.SaveTo(file);
            }
            return total;
        }, cancellationToken);

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length == 0 ? "frames" : safe;
    }
}
