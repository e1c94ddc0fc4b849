/*
 * Decodes stream data by applying each named filter in order, pairing the i-th filter with the
 * i-th DecodeParms entry or with one shared dictionary. Flate output then has any PNG predictor
 * undone, ASCIIHex and ASCII85 turn text into bytes, and any other filter name throws
 * PdfFormatException. Decompressed output is capped at MaxDecoded bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace AppAnimation2d.Core.Import.Pdf;

/// <summary>
/// Filtros de flujo: Flate (con predictores PNG), ASCIIHex y ASCII85.
/// </summary>
public static class PdfFilters
{
    /// <summary>Máximo que se acepta descomprimir (defensa frente a bombas zip).</summary>
    public const long MaxDecoded = 256L * 1024 * 1024;

    public static byte[] Decode(PdfStream stream, Func<PdfObject?, PdfObject?> resolve)
    {
        var data = stream.Raw;
        // With no filter, the list is empty and the raw bytes come back unchanged.
        var names = Names(resolve(stream.Dict["Filter"]), resolve);
        var parms = resolve(stream.Dict["DecodeParms"]);
        for (var i = 0; i < names.Count; i++)
        {
            // An array supplies entry i, or null when it is shorter than the filter list. A single
            // dictionary applies to every filter.
            var parm = parms is PdfArray pa ? (i < pa.Items.Count ? resolve(pa.Items[i]) as PdfDict : null) : parms as PdfDict;
            data = names[i] switch
            {
                "FlateDecode" or "Fl" => Predict(Inflate(data), parm, resolve),
                "ASCIIHexDecode" or "AHx" => AsciiHex(data),
                "ASCII85Decode" or "A85" => Ascii85(data),
                _ => throw new PdfFormatException("filtro no admitido: " + names[i]),
            };
        }
        return data;
    }

    /// <summary>
    /// Array items that are not names are dropped.
    /// </summary>
    private static List<string> Names(PdfObject? filter, Func<PdfObject?, PdfObject?> resolve) => filter switch
    {
        PdfName n => [n.Value],
        PdfArray a => a.Items.Select(x => resolve(x)).OfType<PdfName>().Select(x => x.Value).ToList(),
        _ => [],
    };

    /// <summary>Flate suele venir con cabecera zlib; si no cuadra, se salta y se inflan los datos crudos.</summary>
    private static byte[] Inflate(byte[] data)
    {
        try
        {
            return Read(new ZLibStream(new MemoryStream(data), CompressionMode.Decompress));
        }
        catch (InvalidDataException)
        {
            // The fallback skips two bytes taken as the zlib header, inflates raw deflate data,
            // and keeps partial output.
            if (data.Length < 2) throw new PdfFormatException("flujo comprimido vacío");
            return Read(new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress), partialOk: true);
        }
    }

    private static byte[] Read(Stream source, bool partialOk = false)
    {
        using (source)
        using (var dest = new MemoryStream())
        {
            var buffer = new byte[81920];
            try
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    dest.Write(buffer, 0, read);
                    // Checked after each chunk, so output may exceed the cap by up to one buffer
                    // before this throws.
                    if (dest.Length > MaxDecoded) throw new PdfFormatException("flujo demasiado grande");
                }
            }
            catch (InvalidDataException) when (partialOk && dest.Length > 0)
            {
                // Se aceptan los datos leídos hasta el error.
            }
            return dest.ToArray();
        }
    }

    /// <summary>Predictores PNG tras Flate; los demás dejan los datos tal cual.</summary>
    private static byte[] Predict(byte[] data, PdfDict? parm, Func<PdfObject?, PdfObject?> resolve)
    {
        var predictor = Int(parm, "Predictor", 1, resolve);
        // Predictor values below 10 return the data unchanged.
        if (predictor < 10) return data;
        var colors = Int(parm, "Colors", 1, resolve);
        var bits = Int(parm, "BitsPerComponent", 8, resolve);
        var columns = Int(parm, "Columns", 1, resolve);
        if (colors <= 0 || bits <= 0 || columns <= 0) return data;
        var pixelBits = (long)colors * bits;
        // Bounds columns so that pixelBits times columns cannot pass MaxDecoded bytes' worth of
        // bits.
        if (columns > MaxDecoded * 8 / pixelBits) throw new PdfFormatException("flujo demasiado grande");
        var bpp = (int)Math.Max(1, pixelBits / 8);
        // For example, 3 colors at 8 bits with 100 columns give bpp 3 and rowLength 300.
        var rowLength = (int)((pixelBits * columns + 7) / 8);
        if (rowLength <= 0) return data;
        var output = new List<byte>(data.Length);
        var previous = new byte[rowLength];
        // Each row is one filter-type byte followed by rowLength bytes. Bytes missing from a short
        // last row read as 0.
        for (var at = 0; at + 1 <= data.Length; at += rowLength + 1)
        {
            var kind = data[at];
            var current = new byte[rowLength];
            for (var i = 0; i < rowLength; i++)
            {
                var raw = at + 1 + i < data.Length ? data[at + 1 + i] : 0;
                // Left and up-left are 0 within the first pixel, and previous starts as a zero
                // row.
                var left = i >= bpp ? current[i - bpp] : 0;
                var up = previous[i];
                var upLeft = i >= bpp ? previous[i - bpp] : 0;
                // The sum wraps to a byte. Type 3 uses integer floor division.
                current[i] = (byte)(raw + (kind switch
                {
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, upLeft),
                    _ => 0,   // 0 y las reservadas se quedan tal cual
                }));
            }
            output.AddRange(current);
            previous = current;
        }
        return output.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        // Picks the neighbor closest to a+b-c, preferring a then b on ties. For example, a=10,
        // b=20, c=15 gives p=15 and returns c.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static int Int(PdfDict? dict, string key, int fallback, Func<PdfObject?, PdfObject?> resolve)
        => dict is not null && resolve(dict[key]) is PdfNumber n ? (int)n.Value : fallback;

    private static byte[] AsciiHex(byte[] data)
    {
        var output = new List<byte>(data.Length / 2);
        var high = -1;
        foreach (var c in data)
        {
            // Stops at '>' and skips whitespace and any other non-hex byte.
            if (c == '>') break;
            var value = c is >= (byte)'0' and <= (byte)'9' ? c - '0'
                      : c is >= (byte)'a' and <= (byte)'f' ? c - 'a' + 10
                      : c is >= (byte)'A' and <= (byte)'F' ? c - 'A' + 10
                      : -1;
            if (value < 0) continue;
            if (high < 0) high = value;
            else { output.Add((byte)(high * 16 + value)); high = -1; }
        }
        // An odd final digit is padded with 0, so "A>" yields 0xA0.
        if (high >= 0) output.Add((byte)(high * 16));
        return output.ToArray();
    }

    private static byte[] Ascii85(byte[] data)
    {
        var output = new List<byte>(data.Length);
        Span<int> group = stackalloc int[5];
        var filled = 0;
        // Skips a leading "<~" when present, and the first '~' ends the data.
        var start = data.Length > 1 && data[0] == '<' && data[1] == '~' ? 2 : 0;
        for (var i = start; i < data.Length; i++)
        {
            var c = data[i];
            if (c == '~') break;
            // 'z' stands for four zero bytes, but only between groups.
            if (c == 'z' && filled == 0)
            {
                output.AddRange(new byte[4]);
                continue;
            }
            // Bytes outside '!' to 'u' are skipped.
            if (c is < (byte)'!' or > (byte)'u') continue;
            group[filled++] = c - '!';
            if (filled == 5)
            {
                Emit(output, group, 4);
                filled = 0;
            }
        }
        // A final group of n digits is padded with 'u' (84) and gives n-1 bytes. A single leftover
        // digit is dropped.
        if (filled > 1)
        {
            for (var i = filled; i < 5; i++) group[i] = 84;   // relleno final
            Emit(output, group, filled - 1);
        }
        return output.ToArray();
    }

    private static void Emit(List<byte> output, Span<int> group, int bytes)
    {
        long value = 0;
        // Builds the base-85 value and writes its top bytes big-endian.
        foreach (var d in group) value = value * 85 + d;
        for (var i = 0; i < bytes; i++)
            output.Add((byte)(value >> (24 - 8 * i)));
    }
}
