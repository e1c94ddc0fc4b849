using System.IO;
using System.IO.Compression;

namespace AppAnimation2d.Core;

/// <summary>
/// El PNG que viaja dentro del .a2d, sin comprimir: la miniatura que el selector muestra.
/// Es opcional — un archivo sin ella simplemente no la trae y el resto se lee igual.
/// </summary>
public static class ProjectThumb
{
    public const string Entry = "thumb.png";

    /// <summary>La cara del proyecto: generosa para el panel del selector, barata de leer.</summary>
    public const int Width = 256;
    public const int Height = 144;

    /// <summary>
    /// The cap is checked against the entry's declared uncompressed length before any buffer is
    /// allocated.
    /// </summary>
    private const long MaxThumbBytes = 4 * 1024 * 1024;

    // Una fecha fija: el mismo contenido produce el mismo archivo byte a byte.
    private static readonly DateTimeOffset FixedTime = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Escribe la miniatura al zip como entrada sin comprimir.</summary>
    public static async Task WriteAsync(ZipArchive zip, ReadOnlyMemory<byte> png,
        CancellationToken cancellationToken = default)
    {
        // The PNG data is already compressed, so deflating it again would only cost time.
        var entry = zip.CreateEntry(Entry, CompressionLevel.NoCompression);
        // 1980-01-01 is the earliest date the zip entry timestamp can hold.
        entry.LastWriteTime = FixedTime;
        await using var stream = await entry.OpenAsync(cancellationToken);
        await stream.WriteAsync(png, cancellationToken);
    }

    /// <summary>La miniatura, o null en un archivo que no la trae.</summary>
    public static async Task<byte[]?> ReadAsync(ZipArchive zip, CancellationToken cancellationToken = default)
    {
        var entry = zip.GetEntry(Entry);
        if (entry == null) return null;
        if (entry.Length > MaxThumbBytes)
            throw new InvalidDataException("El archivo del proyecto está dañado: la miniatura es demasiado grande.");
        // The cast to int cannot overflow, because Length was just limited to 4 MiB.
        using var buffer = new MemoryStream((int)entry.Length);
        await using var stream = await entry.OpenAsync(cancellationToken);
        await stream.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }
}
