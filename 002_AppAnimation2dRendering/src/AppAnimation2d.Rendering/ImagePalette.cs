using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Paleta de una imagen de referencia. Cuantización por mediana de cortes sobre el cubo RGB:
/// la caja con mayor recorrido en algún canal se parte por la mitad de sus pixeles a lo largo de
/// ese canal, y así hasta llegar al número pedido; cada caja aporta el color PROMEDIO de sus
/// pixeles, que luego se refina. Los colores salen ordenados del más poblado al menos poblado.
/// </summary>
public static class ImagePalette
{
    private const int SampleSide = 160;
    private const int MinCount = 2;
    private const int MaxCount = 16;

    public static uint[] FromBytes(byte[] file, int count)
    {
        // A file that fails to decode yields an empty palette rather than an exception.
        using var bitmap = ReferenceImages.TryDecode(file);
        return bitmap is null ? [] : Extract(bitmap, count);
    }

    public static uint[] Extract(SKBitmap bitmap, int count)
    {
        // Asking for 1 or for 40 colors gives 2 or 16 respectively. The result can still be
        // shorter, as explained below.
        count = Math.Clamp(count, MinCount, MaxCount);
        var pixels = Sample(bitmap);
        // An image with no pixel of alpha 128 or more yields an empty palette.
        if (pixels.Count == 0) return [];

        var boxes = new List<List<int>> { Enumerable.Range(0, pixels.Count).ToList() };

        while (boxes.Count < count)
        {
            var pickedIndex = -1;
            var pickedSpread = 0;
            for (var i = 0; i < boxes.Count; i++)
            {
                if (boxes[i].Count < 2) continue;
                var spread = Range(pixels, boxes[i], out _);
                if (spread <= pickedSpread) continue;
                pickedSpread = spread;
                pickedIndex = i;
            }

            // When every box holds a single color there is nothing left to split, so a flat image
            // returns fewer colors than requested.
            if (pickedIndex < 0 || pickedSpread == 0) break;

            Range(pixels, boxes[pickedIndex], out var channel);
            var sorted = boxes[pickedIndex].OrderBy(i => pixels[i][channel]).ToList();
            // The split is by sample count. Each sample weighs the same, so the two halves differ
            // by at most one pixel.
            var half = sorted.Count / 2;
            boxes[pickedIndex] = sorted.Slice(0, half);
            boxes.Add(sorted.Slice(half, sorted.Count - half));
        }

        var centers = boxes
            .OrderByDescending(b => b.Count)
            .Select(b => Centroid(pixels, b))
            .ToList();
        // Refine drops centers left empty and rounds each channel, and Distinct then removes
        // duplicates. Each color packs as 0xFFRRGGBB; for example, (255, 128, 0) becomes
        // 0xFFFF8000.
        return Refine(pixels, centers)
            .Select(c => 0xFF000000u | ((uint)c[0] << 16) | ((uint)c[1] << 8) | (uint)c[2])
            .Distinct()
            .ToArray();
    }

    private static List<int[]> Sample(SKBitmap bitmap)
    {
        // Samples roughly SampleSide points along the longer side. For example, 1920×1080 gives a
        // step of 12, about 160×90 samples.
        var step = Math.Max(1, Math.Max(bitmap.Width, bitmap.Height) / SampleSide);
        var pixels = new List<int[]>();
        for (var y = 0; y < bitmap.Height; y += step)
        for (var x = 0; x < bitmap.Width; x += step)
        {
            var c = bitmap.GetPixel(x, y);
            // Mostly transparent pixels are left out so they do not pull the palette toward their
            // hidden color.
            if (c.Alpha < 128) continue;
            pixels.Add([c.Red, c.Green, c.Blue]);
        }

        return pixels;
    }

    /// <summary>
    /// Qué canal se parte a lo largo de la caja y cuánto cambia ahí. Entre los canales "iguales"
    /// gana el primero para que la cuantización sea determinista.
    /// </summary>
    private static int Range(List<int[]> pixels, List<int> box, out int channel)
    {
        // Starting at -1 means a box whose channels are all equal still returns 0 and channel 0.
        // Because the comparison is strict, the first channel wins ties.
        var best = -1;
        channel = 0;

        for (var c = 0; c < 3; c++)
        {
            var min = 255;
            var max = 0;
            foreach (var i in box)
            {
                min = Math.Min(min, pixels[i][c]);
                max = Math.Max(max, pixels[i][c]);
            }
            if (max - min <= best) continue;
            best = max - min;
            channel = c;
        }

        return best;
    }

    private static double[] Centroid(List<int[]> pixels, List<int> box)
    {
        double r = 0, g = 0, b = 0;
        foreach (var i in box)
        {
            r += pixels[i][0];
            g += pixels[i][1];
            b += pixels[i][2];
        }

        return [r / box.Count, g / box.Count, b / box.Count];
    }

    /// <summary>
    /// La cuantización por cortes es una aproximación, así que los centros se refinan con ocho
    /// pasadas de k-medias de Lloyd con k fijo: cada centro se lleva al promedio de los pixeles
    /// que le quedaron más cerca. Sin iteraciones las cajas salen bien en colores sólidos
    /// y mal en gradientes.
    /// </summary>
    private static List<int[]> Refine(List<int[]> pixels, List<double[]> centers)
    {
        var counts = new int[centers.Count];

        for (var pass = 0; pass < 8; pass++)
        {
            var sums = centers.Select(_ => new double[3]).ToArray();
            // Only the counts from the last pass survive. They decide the order and which centers
            // are discarded.
            counts = new int[centers.Count];

            foreach (var p in pixels)
            {
                var best = 0;
                var bestDist = double.MaxValue;
                for (var i = 0; i < centers.Count; i++)
                {
                    var dr = p[0] - centers[i][0];
                    var dg = p[1] - centers[i][1];
                    var db = p[2] - centers[i][2];
                    var dist = dr * dr + dg * dg + db * db;
                    // On equal distance the center with the lower index keeps the pixel.
                    if (dist >= bestDist) continue;
                    bestDist = dist;
                    best = i;
                }

                sums[best][0] += p[0];
                sums[best][1] += p[1];
                sums[best][2] += p[2];
                counts[best]++;
            }

            for (var i = 0; i < centers.Count; i++)
            {
                // A center that wins no pixel keeps its previous position for the next pass.
                if (counts[i] == 0) continue;
                centers[i] =
                [
                    sums[i][0] / counts[i],
                    sums[i][1] / counts[i],
                    sums[i][2] / counts[i],
                ];
            }
        }

        // Las piezas sin nadie no cuentan: en un trazo limpio la mayoría se queda vacía y el
        // primer toque tiene que ser un color de la obra, no un negro de relleno.
        return centers
            .Select((c, i) => (Center: c, Count: counts[i]))
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Count)
            .Select(x => new[] { (int)Math.Round(x.Center[0]), (int)Math.Round(x.Center[1]), (int)Math.Round(x.Center[2]) })
            .ToList();
    }

    private static uint Average(List<int[]> pixels, List<int> box)
    {
        long r = 0, g = 0, b = 0;
        foreach (var i in box)
        {
            r += pixels[i][0];
            g += pixels[i][1];
            b += pixels[i][2];
        }

        var count = box.Count;
        return 0xFF000000u | ((uint)(r / count) << 16) | ((uint)(g / count) << 8) | (uint)(b / count);
    }
}
