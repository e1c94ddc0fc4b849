/*
 * Turns a list of equally sized 32-bit bitmaps into a looping animated GIF. Every public overload
 * funnels into the stream overload, which takes one delay per frame. That overload validates the
 * input, then builds a single global palette from every row of every frame, which must happen
 * before the header because the header carries the colour table. It then maps each frame to
 * palette indices in one pooled buffer and writes a control block, an image descriptor and LZW
 * data through one shared GifLzwWriter. It ends with the trailer byte.
 */
using System.Buffers;
using System.Text;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Codificador GIF89a integrado: cuantización y compresión LZW.
/// No depende de ninguna herramienta externa, así que la exportación se comporta
/// igual en escritorio, en la nube o donde sea.
/// </summary>
public static class GifEncoder
{
    /// <summary>
    /// Four bytes per pixel matches the only colour types Validate accepts, Rgba8888 and Bgra8888.
    /// </summary>
    private const int BytesPerPixel = 4;
    /// <summary>
    /// GIF stores sizes and delays as 16-bit fields written by WriteShort, so 65535 caps both.
    /// </summary>
    private const int MaxDimension = ushort.MaxValue;
    /// <summary>
    /// The GIF minimum LZW code size cannot be below 2, even for a 1-bit palette; see the Math.Max
    /// in WriteFrame.
    /// </summary>
    private const int MinLzwCodeSize = 2;

    private const byte ExtensionIntroducer = 0x21;
    private const byte GraphicControlLabel = 0xF9;
    private const byte ApplicationLabel = 0xFF;
    private const byte ImageSeparator = 0x2C;
    private const byte Trailer = 0x3B;
    /// <summary>
    /// Disposal method sits in bits 2–4 of the packed byte, so method 1 (leave in place) shifted
    /// left by two gives 4.
    /// </summary>
    private const byte DoNotDispose = 4;

    /// <summary>
    /// Codifica los fotogramas en orden. Todos tienen que ocupar el mismo rectángulo.
    /// </summary>
    public static byte[] Encode(IReadOnlyList<SKBitmap> frames, int delayCentiseconds)
    {
        using MemoryStream output = new();
        Encode(frames, delayCentiseconds, output);
        return output.ToArray();
    }

    /// <summary>Lo mismo, pero con un retardo propio por cada fotograma.</summary>
    public static byte[] Encode(IReadOnlyList<SKBitmap> frames, ReadOnlySpan<int> delays)
    {
        using MemoryStream output = new();
        Encode(frames, delays, output);
        return output.ToArray();
    }

    /// <summary>
    /// Codifica y escribe cada fotograma en el flujo en cuanto está comprimido,
    /// sin montar el GIF entero en memoria.
    /// </summary>
    public static void Encode(IReadOnlyList<SKBitmap> frames, int delayCentiseconds, Stream output)
    {
        int[] delays = new int[frames.Count];
        // Every frame gets the same delay before delegating to the per-frame overload.
        Array.Fill(delays, delayCentiseconds);
        Encode(frames, delays, output);
    }

    /// <summary>Lo mismo, pero con un retardo propio por cada fotograma.</summary>
    public static void Encode(IReadOnlyList<SKBitmap> frames, ReadOnlySpan<int> delays, Stream output)
    {
        if (delays.Length != frames.Count)
            throw new ArgumentException("Tiene que haber un retardo por fotograma.", nameof(delays));

        // When there are no delays, 0 is passed so that the empty-frame check in Validate raises
        // the error instead of an index failure.
        Validate(frames, delays.Length > 0 ? delays[0] : 0);
        foreach (int delay in delays)
            ArgumentOutOfRangeException.ThrowIfGreaterThan(delay, MaxDimension, nameof(delay));

        int width = frames[0].Width;
        int height = frames[0].Height;
        using GifPalette palette = BuildPalette(frames);
        WriteHeader(output, width, height, palette);

        // The rented array may be longer than width*height, hence the slice below; each frame
        // overwrites the first width*height entries.
        byte[] indices = ArrayPool<byte>.Shared.Rent(width * height);
        try
        {
            // One writer is reused for all frames so its state carries across them.
            GifLzwWriter lzw = new(output);
            for (int index = 0; index < frames.Count; index++)
            {
                MapFrame(frames[index], palette, indices);
                WriteFrame(output, lzw, indices.AsSpan(0, width * height), width, height,
                    delays[index], palette.Bits);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(indices);
        }

        output.WriteByte(Trailer);
    }

    private static void Validate(IReadOnlyList<SKBitmap> frames, int delayCentiseconds)
    {
        if (frames.Count == 0)
            throw new ArgumentException("Se necesita al menos un fotograma.", nameof(frames));

        ArgumentOutOfRangeException.ThrowIfNegative(delayCentiseconds);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(delayCentiseconds, MaxDimension);

        SKBitmap first = frames[0];
        if (first.Width is < 1 or > MaxDimension || first.Height is < 1 or > MaxDimension)
            throw new ArgumentException("El tamaño del GIF debe estar entre 1 y 65535 píxeles.", nameof(frames));

        for (int index = 0; index < frames.Count; index++)
        {
            SKBitmap frame = frames[index];
            if (frame.Width != first.Width || frame.Height != first.Height)
                throw new ArgumentException($"El fotograma {index} no tiene el mismo tamaño que el primero.", nameof(frames));
            if ((frame.ColorType is not SKColorType.Rgba8888 and not SKColorType.Bgra8888) ||
                frame.ColorType != first.ColorType)
            {
                throw new ArgumentException(
                    $"El fotograma {index} debe ser Rgba8888 o Bgra8888, igual que el primero.", nameof(frames));
            }
        }
    }

    private static GifPalette BuildPalette(IReadOnlyList<SKBitmap> frames)
    {
        GifPalette palette = new(frames[0].ColorType == SKColorType.Bgra8888);
        for (int index = 0; index < frames.Count; index++)
        {
            // Rows are sliced by RowBytes because the stride can exceed Width*4; for example,
            // width 3 with stride 16 feeds 12 bytes per row and skips the padding.
            Span<byte> pixels = frames[index].GetPixelSpan();
            int rowBytes = frames[index].RowBytes;
            for (int y = 0; y < frames[index].Height; y++)
                palette.Add(pixels.Slice(y * rowBytes, frames[index].Width * BytesPerPixel));
        }

        // Build must follow all Add calls and precede any MapRow or use of Table.
        palette.Build();
        return palette;
    }

    private static void MapFrame(SKBitmap frame, GifPalette palette, byte[] indices)
    {
        Span<byte> pixels = frame.GetPixelSpan();
        for (int y = 0; y < frame.Height; y++)
        {
            Span<byte> row = pixels.Slice(y * frame.RowBytes, frame.Width * BytesPerPixel);
            // Indices are packed row after row at y*width, with no padding, as the LZW data
            // expects.
            palette.MapRow(row, indices.AsSpan(y * frame.Width, frame.Width));
        }
    }

    private static void WriteHeader(Stream output, int width, int height, GifPalette palette)
    {
        output.Write(Encoding.ASCII.GetBytes("GIF89a"));
        WriteShort(output, width);
        WriteShort(output, height);
        // 0b1111_0000 sets the global-table flag and colour resolution 7, and the low three bits
        // give the table size as 2^(Bits) entries; Bits 8 yields 0xF7.
        output.WriteByte((byte)(0b1111_0000 | (palette.Bits - 1)));
        output.WriteByte(0); // índice del color de fondo
        output.WriteByte(0); // relación de aspecto (sin indicar)
        output.Write(palette.Table);

        // Netscape 2.0: declara repetición infinita.
        output.WriteByte(ExtensionIntroducer);
        output.WriteByte(ApplicationLabel);
        output.WriteByte(0x0B);
        output.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
        // Sub-block of length 3, id 1, loop count 0 (little-endian, meaning forever), then the
        // block terminator.
        output.Write(new byte[] { 0x03, 0x01, 0x00, 0x00, 0x00 });
    }

    private static void WriteFrame(
        Stream output,
        GifLzwWriter lzw,
        ReadOnlySpan<byte> indices,
        int width,
        int height,
        int delay,
        int paletteBits)
    {
        // Extensión de control gráfico: el fotograma no se descarta al pasar al
        // siguiente.
        output.WriteByte(ExtensionIntroducer);
        output.WriteByte(GraphicControlLabel);
        // The graphic control block always holds four data bytes.
        output.WriteByte(4);
        output.WriteByte(DoNotDispose);
        // Delay is in hundredths of a second.
        WriteShort(output, delay);
        output.WriteByte(0); // índice del color transparente: ninguno
        output.WriteByte(0); // terminador del bloque

        output.WriteByte(ImageSeparator);
        // The image starts at the top-left corner and covers the whole canvas.
        WriteShort(output, 0);
        WriteShort(output, 0);
        WriteShort(output, width);
        WriteShort(output, height);
        output.WriteByte(0); // sin tabla local ni entrelazado

        lzw.Write(indices, Math.Max(MinLzwCodeSize, paletteBits));
    }

    private static void WriteShort(Stream output, int value)
    {
        // Little-endian, low byte first: 300 becomes 0x2C, 0x01. Higher bits are dropped, which is
        // why callers check for 65535 first.
        output.WriteByte((byte)value);
        output.WriteByte((byte)(value >> 8));
    }
}
