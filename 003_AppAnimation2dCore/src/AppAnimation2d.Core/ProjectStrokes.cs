using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using AppAnimation2d.Core.Raster;

namespace AppAnimation2d.Core;

/// <summary>
/// Los trazos y los píxeles de un dibujo tal como viajan dentro del .a2d: una entrada binaria
/// por dibujo, en little endian, con un byte de formato al frente. Los valores de estilo se leen
/// a través de <see cref="StrokeStyle.Read"/> y <see cref="StrokeShade.ModeFromByte"/>, que ya
/// aceptan lo que traiga un archivo.
/// </summary>
internal static class ProjectStrokes
{
    private const byte Format = 1;
    private const string Damaged = "El archivo del proyecto está dañado: ";

    // Bytes mínimos de un trazo sin puntos y de un punto sin manijas: el tope de lo que una
    // entrada de cierto tamaño puede pretender traer.
    private const int StrokeBytes = 48;
    private const int PointBytes = 13;

    private const byte Eraser = 1, Filled = 2, Outlined = 4, Closed = 8;
    private const byte Smooth = 1, Handles = 2;

    /// <summary>Los trazos de un dibujo, con su look completo y sus puntos.</summary>
    public static byte[] Write(IReadOnlyList<StrokeSnapshot> strokes)
    {
        using var buffer = new MemoryStream();
        using (var w = new BinaryWriter(buffer))
        {
            w.Write(Format);
            w.Write(strokes.Count);
            foreach (StrokeSnapshot s in strokes)
            {
                w.Write(s.Color);
                w.Write(s.Size);
                w.Write((byte)((s.IsEraser ? Eraser : 0) | (s.Fill ? Filled : 0) | (s.Outline ? Outlined : 0)
                               | (s.Closed ? Closed : 0)));
                w.Write(s.FillColor);
                w.Write(s.SwatchId);
                w.Write(s.FillSwatchId);
                w.Write((byte)s.Art);
                w.Write((byte)s.Style.Brush);
                w.Write((byte)s.Style.Start);
                w.Write((byte)s.Style.End);
                w.Write((byte)s.Style.Profile);
                w.Write((byte)s.Style.Join);
                w.Write(s.Style.Dash);
                w.Write(s.Style.Gap);
                w.Write((byte)s.Shade.Mode);
                w.Write(s.Shade.ClipColor);
                w.Write(s.Shade.ClipSwatch);
                w.Write(s.Points.Count);
                for (int i = 0; i < s.Points.Count; i++)
                {
                    StrokePoint p = s.Points[i];
                    w.Write(p.X);
                    w.Write(p.Y);
                    w.Write(p.Pressure);
                    w.Write((byte)((p.Smooth ? Smooth : 0) | (p.Handles is null ? 0 : Handles)));
                    if (p.Handles is { } h)
                    {
                        w.Write(h.InX);
                        w.Write(h.InY);
                        w.Write(h.OutX);
                        w.Write(h.OutY);
                        w.Write((byte)h.Mode);
                    }
                }
            }
        }
        return buffer.ToArray();
    }

    /// <summary>Los trazos de una entrada, ya sellados. Lo que no cierra hace lanzar una
    /// <see cref="InvalidDataException"/>.</summary>
    public static async Task<List<Stroke>> ReadAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        byte[] data = await ReadEntryAsync(entry, cancellationToken);
        try
        {
            return Read(data);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException(Damaged + "un dibujo está cortado.");
        }
    }

    private static List<Stroke> Read(byte[] data)
    {
        using var r = new BinaryReader(new MemoryStream(data, false));
        if (r.ReadByte() != Format)
            throw new InvalidDataException(Damaged + "un dibujo tiene un formato desconocido.");
        int count = r.ReadInt32();
        if (count < 0 || (long)count * StrokeBytes > data.Length)
            throw new InvalidDataException(Damaged + "un dibujo dice tener más trazos de los que trae.");

        var strokes = new List<Stroke>(count);
        for (int n = 0; n < count; n++)
        {
            uint color = r.ReadUInt32();
            float size = r.ReadSingle();
            byte flags = r.ReadByte();
            uint fillColor = r.ReadUInt32();
            int swatch = r.ReadInt32();
            int fillSwatch = r.ReadInt32();
            byte art = r.ReadByte();
            StrokeStyle style = StrokeStyle.Read(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(),
                r.ReadSingle(), r.ReadSingle());
            var shade = new StrokeShade(StrokeShade.ModeFromByte(r.ReadByte()), r.ReadUInt32(), r.ReadInt32());
            int points = r.ReadInt32();
            if (points < 0 || (long)points * PointBytes > data.Length - r.BaseStream.Position)
                throw new InvalidDataException(Damaged + "un trazo dice tener más puntos de los que trae.");

            var stroke = new Stroke(color, size, (flags & Eraser) != 0, (flags & Filled) != 0, fillColor,
                (flags & Outlined) != 0, swatch, fillSwatch, (flags & Closed) != 0, style,
                Enum.IsDefined((ArtLayer)art) ? (ArtLayer)art : ArtLayer.Line, shade);
            for (int i = 0; i < points; i++)
            {
                float x = r.ReadSingle(), y = r.ReadSingle(), pressure = r.ReadSingle();
                byte pointFlags = r.ReadByte();
                AnchorHandles? handles = null;
                if ((pointFlags & Handles) != 0)
                {
                    float inX = r.ReadSingle(), inY = r.ReadSingle(), outX = r.ReadSingle(), outY = r.ReadSingle();
                    byte mode = r.ReadByte();
                    handles = new AnchorHandles(inX, inY, outX, outY,
                        Enum.IsDefined((HandleMode)mode) ? (HandleMode)mode : HandleMode.Symmetric);
                }
                if (!float.IsFinite(x) || !float.IsFinite(y))
                    throw new InvalidDataException(Damaged + "un trazo tiene un punto fuera del lienzo.");
                stroke.Add(new StrokePoint(x, y, float.IsFinite(pressure) ? Math.Clamp(pressure, 0f, 1f) : 1f,
                    (pointFlags & Smooth) != 0, handles));
            }
            stroke.Seal();
            strokes.Add(stroke);
        }
        return strokes;
    }

    /// <summary>Los mosaicos de un fotograma de píxeles: la clave de cada uno y sus bytes RGBA.</summary>
    public static byte[] WriteRaster(RasterCel cel)
    {
        using var buffer = new MemoryStream();
        using (var w = new BinaryWriter(buffer))
        {
            var tiles = cel.Tiles.Where(t => !t.Value.IsEmpty).OrderBy(t => t.Key).ToArray();
            w.Write(Format);
            w.Write(tiles.Length);
            foreach (var (key, tile) in tiles)
            {
                w.Write(key);
                w.Write(tile.Pixels);
            }
        }
        return buffer.ToArray();
    }

    /// <summary>Los mosaicos de una entrada, listos para <c>SetTile</c>.</summary>
    public static async Task<List<(long Key, byte[] Pixels)>> ReadRasterAsync(ZipArchiveEntry entry,
        CancellationToken cancellationToken)
    {
        byte[] data = await ReadEntryAsync(entry, cancellationToken);
        if (data.Length < 5 || data[0] != Format)
            throw new InvalidDataException(Damaged + "una imagen de píxeles tiene un formato desconocido.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(1));
        const int TileRecord = sizeof(long) + RasterTile.Bytes;
        if (count < 0 || 5 + (long)count * TileRecord != data.Length)
            throw new InvalidDataException(Damaged + "una imagen de píxeles está cortada.");

        var tiles = new List<(long, byte[])>(count);
        for (int i = 0; i < count; i++)
        {
            int at = 5 + i * TileRecord;
            tiles.Add((BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(at)), data.AsSpan(at + sizeof(long), RasterTile.Bytes).ToArray()));
        }
        return tiles;
    }

    private static async Task<byte[]> ReadEntryAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        if (entry.Length > Story.ProjectStoryboard.MaxEntryBytes)
            throw new InvalidDataException(Damaged + "un dibujo es demasiado grande.");
        using var buffer = new MemoryStream((int)entry.Length);
        await using (Stream stream = await entry.OpenAsync(cancellationToken))
            await stream.CopyToAsync(buffer, cancellationToken);
        return buffer.ToArray();
    }
}
