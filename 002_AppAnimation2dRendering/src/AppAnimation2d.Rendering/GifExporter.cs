using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

/// <summary>
/// Renderiza el rango activo de la línea de tiempo a un GIF animado, sin depender de
/// FFmpeg: cada cuadro es un <see cref="FrameExporter.Render"/> normal (mismo grosor
/// escalado, mismas capas de color) y el codificador es propio (un GIF limita cada cuadro a 256 colores).
/// </summary>
public static class GifExporter
{
    private const int CentisecondsPerSecond = 100;
    private const int MinDelayCentiseconds = 2;

    /// <summary>
    /// Renderiza el rango activo fuera del hilo de dibujo: primero todos los cuadros a todo color
    /// y luego la codificación de cada uno.
    /// </summary>
    public static Task<byte[]> ExportAsync(
        AnimationProject project, int firstFrame, int lastFrame,
        int width, int height, int fps, CancellationToken cancellationToken = default)
    {
        // Argument checks run on the calling thread, so bad input throws straight away instead of
        // producing a faulted task.
        ArgumentNullException.ThrowIfNull(project);

        if (firstFrame < 0 || lastFrame >= project.FrameCount || firstFrame > lastFrame)
            throw new ArgumentOutOfRangeException(nameof(firstFrame),
                $"Rango de fotogramas inválido: {firstFrame}..{lastFrame} (el proyecto tiene {project.FrameCount}).");
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(fps, 1);

        // Delay in hundredths of a second, never below 2. For example, 30 fps gives 100/30 = 3.33,
        // rounded to 3; 60 fps gives 1.67, rounded to 2; 100 fps gives 1, raised to 2.
        var delay = Math.Max(MinDelayCentiseconds, (int)Math.Round(CentisecondsPerSecond / (double)fps));

        // Passing the token to Task.Run as well means a cancellation requested before the work
        // starts ends the task as cancelled without rendering anything.
        return Task.Run(
            () => Build(project, firstFrame, lastFrame, width, height, delay, cancellationToken),
            cancellationToken);
    }

    public static Task<byte[]> ExportTimelineAsync(
        AnimationProject project, int firstFrame, int lastFrame,
        int width, int height, CancellationToken cancellationToken = default,
        float shutter = 0f)
    {
        ArgumentNullException.ThrowIfNull(project);

        if (firstFrame < 0 || lastFrame >= project.FrameCount || firstFrame > lastFrame)
            throw new ArgumentOutOfRangeException(nameof(firstFrame),
                $"Rango de fotogramas inválido: {firstFrame}..{lastFrame} (el proyecto tiene {project.FrameCount}).");
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);

        // El retardo de un GIF va en centésimas y por debajo de 2 los visores no lo respetan:
        // más allá de 50 fps no se gana nada.
        var fps = Math.Min(project.OutputFps, 50);

        // Rendering and encoding both run off the calling thread, so the returned task carries any
        // render, encode or cancellation exception.
        return Task.Run(
            () => BuildTimeline(project, firstFrame, lastFrame, width, height, fps, shutter, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Al propio tiempo del proyecto, no de lo dibujado: cada tiempo de salida muestra lo que hay en
    /// su momento del lienzo —interpolado entre dos cuadros cuando cae entre ellos—, así el
    /// GIF reproduce la animación, no solo sus cuadros originales.
    /// Cada cuadro se renderiza al tamaño pedido y sin canal alfa.
    /// </summary>
    private static byte[] BuildTimeline(
        AnimationProject project, int firstFrame, int lastFrame,
        int width, int height, int fps, float shutter,
        CancellationToken cancellationToken)
    {
        // The number of GIF frames depends on both the authored rate and the output rate, not only
        // on the size of the range.
        var outputFrames = ProjectTime.OutputFrames(lastFrame - firstFrame + 1, project.AuthorFps, fps);

        // CADA cuadro del GIF lleva su propia paleta de 256 colores, no una compartida por toda
        // la línea de tiempo: con una compartida los colores traslúcidos del trazo cambian de
        // mezcla según qué haya detrás, así que el mismo píxel salía de distinto color en una parte
        // de la obra y en otra. Con una paleta por cuadro cada píxel toma el mismo color
        // siempre que tenga el mismo fondo, como en el preview y en PNG o video.
        var frames = new List<SKBitmap>(outputFrames);
        try
        {
            using (var strokes = new StrokeRenderer())
                for (var slot = 0; slot < outputFrames; slot++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var (author, sub) = ProjectTime.At(slot, project.AuthorFps, fps);
                    // The authored index is clamped to lastFrame, so a slot that maps past the
                    // range repeats the last frame instead of reading outside the range.
                    frames.Add(FrameExporter.Render(
                        project, Math.Min(lastFrame, firstFrame + author),
                        width, height, strokes, sub,
                        FrameRenderOptions.NoAlpha with { Shutter = shutter }));
                }

            // A cancellation that arrives during the last render is still honoured before the
            // whole sequence is encoded.
            cancellationToken.ThrowIfCancellationRequested();
            return GifEncoder.Encode(
                frames,
                ProjectTime.GifDelays(outputFrames, fps));
        }
        finally
        {
            // Runs on success, cancellation or exception alike, so the bitmaps already rendered
            // are always released.
            foreach (var frame in frames)
                frame.Dispose();
        }
    }

    private static byte[] Build(
        AnimationProject project, int firstFrame, int lastFrame,
        int width, int height, int delay,
        CancellationToken cancellationToken)
    {
        var frames = new List<SKBitmap>(lastFrame - firstFrame + 1);
        try
        {
            // Todos los cuadros comparten un renderizador (y por tanto su caché): con la caché
            // ya caliente el rango entero se renderiza mucho más rápido.
            using (var strokes = new StrokeRenderer())
                for (var frame = firstFrame; frame <= lastFrame; frame++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A sub-frame of 0 renders each authored frame exactly, with no interpolation.
                    frames.Add(FrameExporter.Render(project, frame, width, height, strokes, 0f, FrameRenderOptions.NoAlpha));
                }

            cancellationToken.ThrowIfCancellationRequested();
            // Every frame gets the same delay, the one worked out in ExportAsync.
            return GifEncoder.Encode(frames, delay);
        }
        finally
        {
            foreach (var frame in frames)
                frame.Dispose();
        }
    }
}
