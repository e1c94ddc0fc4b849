using System.Buffers;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Paleta local de un cuadro: a lo sumo 256 colores para salir al GIF. Mediana de cortes sobre
/// un cubo RGB de 5 bits por canal (32K cajas, no la imagen entera): cada caja se parte por la
/// mediana ponderada por el conteo a lo largo de su eje más largo, y cada una de las 256 resultantes se
/// queda con el promedio ponderado de sus colores. Una caja sólo es partible si tiene dos representantes distintos:
/// con unos pocos colores la paleta sale de ellos mismos, sin huecos ni repeticiones.
/// Por cuadro y no compartida por toda la línea de tiempo: con una paleta compartida el color de
/// una línea traslúcida cambia de una zona de la obra a otra porque cambia el fondo por debajo,
/// y así un mismo trazo sale de distinto color según dónde se dibuje. Por cuadro la paleta
/// gasta los 256 colores en el cuadro que se está viendo, no en repartirse entre todos los cuadros.
/// Responsable de IDisposable: los buffers de conteo, suma y búsqueda vienen de <see cref="ArrayPool{T}"/>
/// (un GIF construye muchos cuadros seguidos y cada uno pediría 32K enteros de nuevo) y se devuelven aquí.
/// </summary>
internal sealed class GifPalette : IDisposable
{
    private const int ChannelBits = 5;
    private const int ChannelMask = (1 << ChannelBits) - 1;
    /// <summary>
    /// 2^15 = 32768 bins, one for each 5-5-5 RGB cell.
    /// </summary>
    private const int BinCount = 1 << (3 * ChannelBits);

    private const int MaxColors = 256;
    private const int BytesPerPixel = 4;
    /// <summary>Un cubo de 5 bits por canal separa 32 niveles de rojo, verde y azul sin pasarse de la memoria necesitada</summary>
    private const int DroppedBits = 8 - ChannelBits;

    private readonly int[] _counts = ArrayPool<int>.Shared.Rent(BinCount);
    private readonly long[] _sums = ArrayPool<long>.Shared.Rent(BinCount * 3);
    /// <summary>
    /// Only the bins that Build sees with a nonzero count get written into _lookup. Rows passed to
    /// MapRow therefore have to be the same pixels that were passed to Add.
    /// </summary>
    private readonly byte[] _lookup = ArrayPool<byte>.Shared.Rent(BinCount);
    // SKBitmap ordena los bytes según el tipo de color:
    // son los índices de los canales en cada píxel de 4 bytes para sacarlos bien sin una copia.
    private readonly int _redOffset;
    private readonly int _blueOffset;

    public byte[] Table { get; private set; } = [];
    public int Bits { get; private set; } = 1;

    public GifPalette(bool isBgra)
    {
        _redOffset = isBgra ? 2 : 0;
        _blueOffset = isBgra ? 0 : 2;
        // Pooled arrays can hold leftover data and can be longer than requested, so only the first
        // BinCount elements are cleared and used.
        Array.Clear(_counts, 0, BinCount);
        Array.Clear(_sums, 0, BinCount * 3);
    }

    public void Add(ReadOnlySpan<byte> row)
    {
        // Any trailing bytes that do not make up a whole pixel are ignored. Green is always at
        // offset 1, and alpha at offset 3 is never read.
        for (var offset = 0; offset + BytesPerPixel <= row.Length; offset += BytesPerPixel)
        {
            var red = row[offset + _redOffset];
            var green = row[offset + 1];
            var blue = row[offset + _blueOffset];
            var bin = BinOf(red, green, blue);
            _counts[bin]++;
            _sums[bin * 3] += red;
            _sums[bin * 3 + 1] += green;
            _sums[bin * 3 + 2] += blue;
        }
    }

    /// <summary>
    /// The row must hold at least 4 × indices.Length bytes. Call this only after Build.
    /// </summary>
    public void MapRow(ReadOnlySpan<byte> row, Span<byte> indices)
    {
        var o = 0;
        for (var i = 0; i < indices.Length; i++)
        {
            indices[i] = _lookup[BinOf(row[o + _redOffset], row[o + 1], row[o + _blueOffset])];
            o += BytesPerPixel;
        }
    }

    /// <summary>
    /// Call this after every Add and before any MapRow. The bins end up listed in ascending order,
    /// and that order is what SplitIntoBoxes starts from.
    /// </summary>
    public void Build()
    {
        var used = ArrayPool<int>.Shared.Rent(BinCount);
        try
        {
            var usedCount = 0;
            for (var bin = 0; bin < BinCount; bin++)
                if (_counts[bin] > 0)
                    used[usedCount++] = bin;

            var boxes = SplitIntoBoxes(used.AsSpan(0, usedCount));
            FillTable(used, boxes);
        }
        finally
        {
            ArrayPool<int>.Shared.Return(used);
        }
    }

    /// <summary>
    /// Las cajas como rangos [inicio, fin) de <paramref name="entries"/>: la caja que se parte se
    /// queda con su mitad baja y la mitad alta se agrega al final.
    /// </summary>
    private List<(int Start, int End)> SplitIntoBoxes(Span<int> entries)
    {
        var boxes = new List<(int Start, int End)>(MaxColors)
        {
            (0, entries.Length)
        };

        // Splitting stops at 256 boxes, or earlier when no box has two bins left. A frame with 5
        // distinct cells therefore gets exactly 5 colors.
        while (boxes.Count < MaxColors)
        {
            var (best, axis) = PickBoxToSplit(entries, boxes);
            if (best < 0)
                break;

            var (start, end) = boxes[best];
            // Only this box's range is sorted, so the other boxes keep their contiguous ranges.
            entries[start..end].Sort(new AxisComparer(axis));
            var middle = WeightedMedian(entries, start, end);

            boxes[best] = (start, middle);
            boxes.Add((middle, end));
        }

        return boxes;
    }

    /// <summary>
    /// La caja partible con el mayor recorrido a lo largo de su eje más largo, y ese eje.
    /// </summary>
    private static (int Box, int Axis) PickBoxToSplit(ReadOnlySpan<int> entries, List<(int Start, int End)> boxes)
    {
        var best = -1;
        var axis = 0;
        var bestContribution = 0;

        for (var i = 0; i < boxes.Count; i++)
        {
            var (start, end) = boxes[i];
            // Every entry is a distinct bin. Any box with two or more entries therefore differs in
            // at least one channel and has a spread of at least 1, so it beats the initial 0.
            if (end - start < 2)
                continue;

            var (contribution, a) = LongestAxis(entries[start..end]);
            if (contribution <= bestContribution)
                continue;

            bestContribution = contribution;
            best = i;
            axis = a;
        }

        return (best, axis);
    }

    /// <summary>
    /// El mayor recorrido (max - min) de los tres canales de la caja y su eje; en empate gana el rojo y luego el verde.
    /// </summary>
    private static (int Spread, int Axis) LongestAxis(ReadOnlySpan<int> box)
    {
        var minRed = ChannelMask; var minGreen = ChannelMask; var minBlue = ChannelMask;
        var maxRed = 0; var maxGreen = 0; var maxBlue = 0;
        for (var i = 0; i < box.Length; i++)
        {
            var bin = box[i];
            var red = bin >> (ChannelBits * 2);
            var green = (bin >> ChannelBits) & ChannelMask;
            var blue = bin & ChannelMask;

            minRed = Math.Min(minRed, red); maxRed = Math.Max(maxRed, red);
            minGreen = Math.Min(minGreen, green); maxGreen = Math.Max(maxGreen, green);
            minBlue = Math.Min(minBlue, blue); maxBlue = Math.Max(maxBlue, blue);
        }

        var redSpread = maxRed - minRed;
        var greenSpread = maxGreen - minGreen;
        var blueSpread = maxBlue - minBlue;
        if (redSpread >= greenSpread && redSpread >= blueSpread) return (redSpread, 0);
        return greenSpread >= blueSpread ? (greenSpread, 1) : (blueSpread, 2);
    }

    /// <summary>
    /// Fin del primer trozo: donde se acumula la mitad de los pixeles de la caja, entre
    /// <paramref name="start"/> + 1 y <paramref name="end"/> - 1, para que ninguna mitad quede vacía.
    /// </summary>
    private int WeightedMedian(ReadOnlySpan<int> entries, int start, int end)
    {
        long total = 0;
        for (var i = start; i < end; i++)
            total += _counts[entries[i]];

        long soFar = 0;
        // The loop stops before end - 1, so the split point always lies between start + 1 and end
        // - 1. For example, counts 1, 1, 10 give a total of 12; neither 2 nor 4 reaches 12, so the
        // result is end - 1 and the boxes become [0,2) and [2,3).
        for (var i = start; i < end - 1; i++)
        {
            soFar += _counts[entries[i]];
            if (soFar * 2 >= total)
                return i + 1;
        }

        return end - 1;
    }

    /// <summary>
    /// Da a cada caja el promedio ponderado de los colores de sus celdas de <paramref name="entries"/>
    /// y anota en la tabla de búsqueda el índice de la caja de cada celda.
    /// </summary>
    private void FillTable(int[] entries, List<(int Start, int End)> boxes)
    {
        Bits = 1;
        // Bits is at least 1 and is the smallest power-of-two exponent that holds every box. For
        // example, 5 boxes give Bits 3 and a table of 8 entries (24 bytes), with the unused
        // entries left at 0.
        while ((1 << Bits) < boxes.Count)
            Bits++;

        Table = new byte[(1 << Bits) * 3];
        for (var i = 0; i < boxes.Count; i++)
        {
            var (start, end) = boxes[i];
            long total = 0, red = 0, green = 0, blue = 0;
            for (var e = start; e < end; e++)
            {
                var bin = entries[e];
                total += _counts[bin];
                red += _sums[bin * 3];
                green += _sums[bin * 3 + 1];
                blue += _sums[bin * 3 + 2];
                // At most 256 boxes exist, so a box index always fits in a byte.
                _lookup[bin] = (byte)i;
            }

            // Adding total / 2 makes the integer division round to the nearest value. Total is at
            // least 1, because only bins with a count were listed.
            Table[i * 3] = (byte)((red + total / 2) / total);
            Table[i * 3 + 1] = (byte)((green + total / 2) / total);
            Table[i * 3 + 2] = (byte)((blue + total / 2) / total);
        }
    }

    /// <summary>
    /// Keeps the top 5 bits of each channel. For example, (255, 128, 0) becomes 31 &lt;&lt; 10 | 16
    /// &lt;&lt; 5 | 0 = 32256.
    /// </summary>
    private static int BinOf(int r, int g, int b) =>
        ((r >> DroppedBits) << (ChannelBits * 2)) | ((g >> DroppedBits) << ChannelBits) | (b >> DroppedBits);

    public void Dispose()
    {
        ArrayPool<int>.Shared.Return(_counts);
        ArrayPool<long>.Shared.Return(_sums);
        ArrayPool<byte>.Shared.Return(_lookup);
    }

    private readonly struct AxisComparer(int axis) : IComparer<int>
    {
        public int Compare(int x, int y) => Key(x).CompareTo(Key(y));

        /// <summary>
        /// The key moves the chosen channel into the high bits. The sort then runs along that axis,
        /// with ties broken in a fixed order by the other two channels.
        /// </summary>
        private int Key(int bin) =>
            axis switch
            {
                0 => bin,
                1 => (((bin >> ChannelBits) & ChannelMask) << (ChannelBits * 2))
                    | ((bin >> ChannelBits * 2) << ChannelBits)
                    | (bin & ChannelMask),
                _ => ((bin & ChannelMask) << (ChannelBits * 2))
                    | ((bin >> ChannelBits * 2) << ChannelBits)
                    | ((bin >> ChannelBits) & ChannelMask),
            };
    }
}
