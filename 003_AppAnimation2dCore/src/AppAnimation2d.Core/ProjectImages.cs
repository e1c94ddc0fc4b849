using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace AppAnimation2d.Core;

/// <summary>One referenced image as the project file carries it: the archive entry holding its bytes, its name, its
/// size and its placement.</summary>
internal sealed record ImageData(string Entry, string Name, int Width, int Height, float X, float Y, float Scale,
    float Rotation = 0f);

/// <summary>An image's encoded bytes and the archive entry they are stored under, one file per layer, written without
/// compression.</summary>
internal sealed record ImageFile(string Entry, byte[] Data);

/// <summary>Moving a layer's reference picture in and out of the source archive: which layers the files belong to, a
/// fixed timestamp on every written entry, a cap on one file, and the layer's look rebuilt from what was read.</summary>
internal static class ProjectImages
{
    /// <summary>
    /// The earliest time a zip entry's timestamp can hold, stamped on every entry so saving the
    /// same project twice writes the same bytes.
    /// </summary>
    private static readonly DateTimeOffset FixedTime = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// 64 MiB, that is 67,108,864 bytes, checked against the length the archive declares before
    /// anything is read.
    /// </summary>
    private const long MaxImageBytes = 64L * 1024 * 1024;

    /// <summary>Describes a layer's reference picture and the archive file that holds its bytes, or nothing when the
    /// layer has no picture.</summary>
    public static (ImageData? Image, ImageFile? File) Capture(Layer layer, int index)
    {
        ReferenceImage? image = layer.Image;
        if (image is null)
            return (null, null);
        // The name comes from the layer's index, so index 3 gives "images/l3.bin" and distinct
        // indices give distinct entries.
        string entry = $"images/l{index}.bin";
        return (new ImageData(entry, image.Name, image.Width, image.Height, image.X, image.Y, image.Scale, image.Rotation),
            new ImageFile(entry, image.Data));
    }

    public static async Task WriteAsync(ZipArchive zip, System.Collections.Generic.IEnumerable<ImageFile> files,
        CancellationToken cancellationToken)
    {
        foreach (ImageFile file in files)
        {
            // The encoded image bytes are stored as they are.
            ZipArchiveEntry entry = zip.CreateEntry(file.Entry, CompressionLevel.NoCompression);
            entry.LastWriteTime = FixedTime;
            await using Stream stream = await entry.OpenAsync(cancellationToken);
            await stream.WriteAsync(file.Data, cancellationToken);
        }
    }

    /// <summary>
    /// With no image data the layer ends up without a picture, but its look is still rebuilt.
    /// </summary>
    public static async Task RestoreAsync(Layer layer, float opacity, ImageData? data, bool export, uint card,
        bool guide, ZipArchive zip, CancellationToken cancellationToken)
    {
        ReferenceImage? image = null;
        if (data is not null)
        {
            // A project names a file for this layer, so it must be there; a missing one means the project is damaged.
            ZipArchiveEntry entry = zip.GetEntry(data.Entry)
                ?? throw new InvalidDataException("El archivo del proyecto está dañado: falta la imagen de una capa.");
            // Refuse an oversized entry before opening it, so no buffer is filled first.
            if (entry.Length > MaxImageBytes)
                throw new InvalidDataException("El archivo del proyecto está dañado: una imagen es demasiado grande.");
            using var buffer = new MemoryStream();
            await using (Stream stream = await entry.OpenAsync(cancellationToken))
                await stream.CopyToAsync(buffer, cancellationToken);
            // The values came out of the project file as written; clamp and validate them here rather than trusting the
            // file.
            image = new ReferenceImage(data.Name ?? "", buffer.ToArray(),
                data.Width, data.Height, data.X, data.Y,
                Math.Clamp(data.Scale, 0.02f, 8f),
                float.IsFinite(data.Rotation) ? data.Rotation : 0f);
        }
        // Opacity is kept within 0 to 1, so 1.4 becomes 1. The remaining look values are fixed
        // here rather than read from the file.
        layer.RestoreLook(new LayerLook(Math.Clamp(opacity, 0f, 1f), image, export, card, guide,
            0f, true, false, true, Camera.DepthPlane.None));
    }
}
