using AppAnimation2d.Core;

namespace AppAnimation2d.Rendering;

/// <summary>
/// The rendered frames of an export as one read-only stream: raw BGRA, width·height·4 bytes per
/// frame, in output order — what ffmpeg reads from its standard input as
/// <c>-f rawvideo -pix_fmt bgra</c>. The frames come from a <see cref="FramePipeline"/>, which
/// rasterizes them on several threads while the encoder reads.
/// </summary>
public sealed class RenderedFramesStream : Stream
{
    private readonly FramePipeline _pipeline;
    private readonly int _frameBytes;
    private byte[]? _frame;
    private int _offset;
    private long _position;

    /// <summary>The whole project at <paramref name="fps"/> whole frames per second, default options.</summary>
    public RenderedFramesStream(AnimationProject project, int width, int height, int fps, CancellationToken cancellationToken)
        : this(project, width, height, FrameRate.Whole(fps), 0, project.FrameCount - 1, default, cancellationToken, null)
    {
    }

    /// <summary>The author frames <paramref name="first"/>..<paramref name="last"/> at <paramref name="rate"/>.</summary>
    public RenderedFramesStream(AnimationProject project, int width, int height, FrameRate rate, int first, int last,
        FrameRenderOptions options, CancellationToken cancellationToken, int? workers)
    {
        ArgumentNullException.ThrowIfNull(project);
        _frameBytes = width * height * 4;
        TotalFrames = ProjectTime.OutputFrames(last - first + 1, project.AuthorFps, rate);
        _pipeline = new FramePipeline(project, width, height, rate, first, last, TotalFrames, options, workers, cancellationToken);
    }

    /// <summary>How many frames the stream holds.</summary>
    public int TotalFrames { get; }

    /// <summary>Frames read to their last byte.</summary>
    public int RenderedFrames { get; private set; }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => (long)TotalFrames * _frameBytes;

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (buffer.IsEmpty) return 0;
        if (_frame is null)
        {
            // Every frame has been handed out: the end of the stream.
            if (RenderedFrames >= TotalFrames) return 0;
            _frame = _pipeline.Next();
            _offset = 0;
        }

        int n = Math.Min(buffer.Length, _frameBytes - _offset);
        _frame.AsSpan(_offset, n).CopyTo(buffer);
        _offset += n;
        _position += n;
        if (_offset == _frameBytes)
        {
            _pipeline.Recycle(_frame);
            _frame = null;
            RenderedFrames++;
        }
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    // The pipeline blocks while a frame renders: off the caller's thread.
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => new(Task.Run(() => Read(buffer.Span), cancellationToken));

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _pipeline.Dispose();
        base.Dispose(disposing);
    }
}
