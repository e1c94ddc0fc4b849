/*
 * Holds one export's format, size, rate, frame range and encode choices, and derives render
 * options and the output frame count from them.
 */
using AppAnimation2d.Core;
using AppAnimation2d.Core.Video;

namespace AppAnimation2d.Rendering;

/// <summary>Everything an export needs: the frame render options plus encode settings.</summary>
public sealed record ExportRequest(ExportFormat Format, int Width, int Height, FrameRate Rate, int First, int Last, string Path, bool Transparent = false, bool Audio = true, string Encoder = "libopenh264", string BaseName = "animacion", bool Fill = false, bool MotionBlur = false)
{
    public FrameRenderOptions RenderOptions => new(Transparent && ExportFormats.SupportsAlpha(Format), !Fill, false, Fill, MotionBlur ? 180f : 0f);

    /// <summary>
    /// The range is inclusive: First 10 and Last 19 give 10 authored frames to convert.
    /// </summary>
    public int OutputFrames(int authorFps) => ProjectTime.OutputFrames(Last - First + 1, authorFps, Rate);
}
