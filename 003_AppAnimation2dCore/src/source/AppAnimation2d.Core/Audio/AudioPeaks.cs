using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AppAnimation2d.Core.Audio;

/// <summary>
/// Resumen min/máx del audio, un nivel por potencia de dos (256, 512, … frames por celda). Se puede guardar
/// en disco y se calcula en un solo pase sobre el PCM estéreo en coma flotante — <see cref="FromPcm"/> —,
/// así sirve también para audio que no tiene ruta en disco.
/// </summary>
public sealed partial class AudioPeaks
{
    /// <summary>Frames estéreo de la celda más fina.</summary>
    public const int BucketFrames = 256;
    /// <summary>
    /// Four ASCII characters packed little-endian, so the file's first four bytes are 'A', '2',
    /// 'D', 'P' in that order.
    /// </summary>
    private const int Magic = 'A' | '2' << 8 | 'D' << 16 | 'P' << 24;
    private const int FormatVersion = 1;
    private const int ChunkFrames = 1 << 14;
    private const float Scale = short.MaxValue;
    /// <summary>
    /// Each level stores min and max interleaved, so a level's Length is twice its bucket count.
    /// </summary>
    private readonly List<short[]> _levels = new();

    private AudioPeaks(long frames, short[] baseLevel)
    {
        Frames = frames;
        _levels.Add(baseLevel);
        // Halves until one bucket (two shorts) is left. For example, 5 buckets become 3, then 2,
        // then 1, giving four levels.
        while (_levels[^1].Length > 2)
            _levels.Add(Halve(_levels[^1]));
    }

    /// <summary>Frames estéreo del audio resumido.</summary>
    public long Frames { get; }

    /// <summary>Niveles, desde el más fino.</summary>
    public int LevelCount => _levels.Count;

    /// <summary>Celdas de un nivel.</summary>
    public int BucketCount(int level) => _levels[level].Length / 2;

    /// <summary>Frames estéreo que cubre cada celda de un nivel.</summary>
    public static long FramesPerBucket(int level) => (long)BucketFrames << level;

    /// <summary>Mínimo y máximo de una celda, en la escala del PCM.</summary>
    public (float Min, float Max) Get(int level, int bucket)
    {
        var data = _levels[level];
        // Dividing by Scale brings the value back to the float PCM range. The bucket must be below
        // BucketCount(level).
        return (data[bucket * 2] / Scale, data[bucket * 2 + 1] / Scale);
    }

    /// <summary>Nivel mayor que siga mostrando una celda o más en cada píxel.</summary>
    public int LevelFor(double framesPerPixel)
    {
        int level = 0;
        // Stops at the coarsest level whose bucket still spans no more frames than one pixel. At
        // 1000 frames per pixel this gives level 1 (512 frames), because level 2 spans 1024. Below
        // 512 it stays at 0.
        while (level + 1 < _levels.Count && FramesPerBucket(level + 1) <= framesPerPixel)
            level++;
        return level;
    }

    /// <summary>Calcula el resumen de un PCM estéreo en coma flotante, leyéndolo hasta el final.</summary>
    public static AudioPeaks FromPcm(Stream pcm)
    {
        // 8 bytes per stereo frame: two channels of 4-byte floats.
        const int block = AudioTime.Channels * sizeof(float);
        // A rented array can be larger than asked, so every span below is cut to ChunkFrames *
        // block.
        var chunk = ArrayPool<byte>.Shared.Rent(ChunkFrames * block);
        var level = new List<short>();
        long frames = 0;
        // Both accumulators start at zero, so every bucket includes zero. A bucket of only
        // positive samples reports a min of 0.
        float min = 0, max = 0;
        int inBucket = 0;
        try
        {
            int read;
            // With throwOnEndOfStream false, a short count means the stream ended. The loop stops
            // once less than one whole frame is left.
            while ((read = pcm.ReadAtLeast(chunk.AsSpan(0, ChunkFrames * block), ChunkFrames * block, false)) >= block)
            {
                // Trailing bytes of an incomplete frame are dropped, so the float cast sees whole
                // frames only.
                read -= read % block;
                var samples = MemoryMarshal.Cast<byte, float>(chunk.AsSpan(0, read));
                for (int i = 0; i < samples.Length; i++)
                {
                    min = Math.Min(min, samples[i]);
                    max = Math.Max(max, samples[i]);
                    // Cuenta de frames, no de muestras: una vez por cada muestra del canal derecho.
                    if (i % 2 == 1 && ++inBucket >= BucketFrames)
                        Push(level, ref min, ref max, ref inBucket);
                }
                frames += read / block;
                // A short read is the end of the stream, so no further read is attempted.
                if (read < ChunkFrames * block)
                    break;
            }
        }
        finally
        {
            // Returned in finally so a throwing read does not keep the pooled buffer.
            ArrayPool<byte>.Shared.Return(chunk);
        }
        // El parcial se vacía aunque no esté completo, y un audio de nada sigue teniendo su celda de cero.
        if (inBucket > 0 || level.Count == 0)
            Push(level, ref min, ref max, ref inBucket);
        return new AudioPeaks(frames, level.ToArray());
    }

    /// <summary>
    /// Appends min then max and resets all three accumulators for the next bucket.
    /// </summary>
    private static void Push(List<short> peaks, ref float min, ref float max, ref int inBucket)
    {
        peaks.Add(Quantize(min));
        peaks.Add(Quantize(max));
        min = max = 0;
        inBucket = 0;
    }

    /// <summary>
    /// The clamp is symmetric at ±32767, so short.MinValue never appears. A sample of 1.5 saturates
    /// to 32767.
    /// </summary>
    private static short Quantize(float value) => (short)Math.Clamp(MathF.Round(value * Scale), -short.MaxValue, short.MaxValue);

    private static short[] Halve(short[] level)
    {
        int buckets = level.Length / 2;
        // Rounds the bucket count up: 5 buckets give 3.
        var next = new short[((buckets + 1) / 2) * 2];
        for (int i = 0; i < buckets; i += 2)
        {
            // An odd last bucket is paired with itself, so its values carry over unchanged.
            int j = Math.Min(i + 1, buckets - 1);
            next[i] = Math.Min(level[i * 2], level[j * 2]);
            next[i + 1] = Math.Max(level[i * 2 + 1], level[j * 2 + 1]);
        }
        return next;
    }
}

/// <summary>
/// Formato en disco: cabecera y mínimos/máximos crudos del nivel de grano; los demás niveles se rehacen al leer.
/// </summary>
public sealed partial class AudioPeaks
{
    /// <summary>Escribe a un flujo que ya esté posicionado.</summary>
    public void Write(Stream target)
    {
        // leaveOpen so the caller still owns the stream after the writer is disposed.
        using var writer = new BinaryWriter(target, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(FormatVersion);
        writer.Write(Frames);
        // This is the count of shorts, twice the buckets, and Read checks it the same way.
        writer.Write(_levels[0].Length);
        // Raw shorts in machine byte order. The header fields before them are little-endian from
        // BinaryWriter.
        writer.Write(MemoryMarshal.AsBytes(_levels[0].AsSpan()));
    }

    /// <summary>Lee hasta el final del flujo; <see langword="null"/> si no es una versión que se sepa leer.</summary>
    /// <remarks>
    /// La longitud de la cabecera se comprueba contra lo que queda del flujo antes de reservar el
    /// <c>short[]</c>: un archivo dañado no puede pedir un tamaño arbitrario.
    /// </remarks>
    public static AudioPeaks? Read(Stream source)
    {
        try
        {
            using var reader = new BinaryReader(source, Encoding.UTF8, leaveOpen: true);
            // Magic is read first. Any other magic or version gives null, not an exception.
            if (reader.ReadInt32() != Magic || reader.ReadInt32() != FormatVersion)
                return null;
            long frames = reader.ReadInt64();
            int length = reader.ReadInt32();
            // Each short takes two bytes of what is left. This needs a stream that reports Length
            // and Position.
            if (frames < 0 || length < 2 || length % 2 != 0 || length > (source.Length - source.Position) / 2)
                return null;

            var level = new short[length];
            // A short stream throws EndOfStreamException here, which the catch turns into null.
            source.ReadExactly(MemoryMarshal.AsBytes(level.AsSpan()));
            // Only the finest level is stored; the constructor rebuilds the coarser ones.
            return new AudioPeaks(frames, level);
        }
        catch (EndOfStreamException)
        {
            return null;
        }
    }
}
