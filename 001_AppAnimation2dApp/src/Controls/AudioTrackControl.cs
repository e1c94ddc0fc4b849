/*
 * Draws one audio track row on the timeline's frame grid and turns pointer and key input into
 * edits of that track's clips. Binding to an AudioTrackRowViewModel through DataContext supplies
 * the track, the owner's zoom (CellWidth), the selection and the project's AudioTimeline. Render
 * paints the lane, the grid, the markers and each clip's fill, waveform, fades, gain envelope, lip
 * shapes and label. A left press either starts an envelope-point drag or a clip drag (the latter a
 * gain drag with Ctrl). Each move then replaces the dragged clip in the track through the
 * timeline, inside one history group opened at the press and disposed on release, on capture loss,
 * on detach or on a rebind.
 */
using AppAnimation2d.App.Localization;
using AppAnimation2d.App.Services;
using AppAnimation2d.App.ViewModels;
using AppAnimation2d.Core.Audio;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace AppAnimation2d.App.Controls;

/// <summary>One audio track as a single row of clips on the project's frame grid.</summary>
public sealed class AudioTrackControl : Control
{
    /// <summary>
    /// Bound row, taken from DataContext; its Changed event drives re-measure and redraw.
    /// </summary>
    private AudioTrackRowViewModel? _row;

    /// <summary>Decoded waveforms per clip, keyed by the clip and fps. Bounded: cleared wholesale once it passes
    /// <see cref="MaxCachedWaves"/> entries.</summary>
    private const int MaxCachedWaves = 256;

    /// <summary>
    /// Every edit replaces a clip with a new one, so an edited clip misses here and gets its own
    /// entry. Stale entries stay until the size cap or a change of cell width clears the whole
    /// cache.
    /// </summary>
    private readonly Dictionary<(AudioClip Clip, int Fps), Geometry> _waves = [];

    /// <summary>Cell width the cached waveforms were built for.</summary>
    private double _wavesCell = double.NaN;

    /// <summary>Clip under an in-flight drag: the clip as the gesture found it, and its latest replacement in
    /// the track. Every move is applied to the start clip with the whole delta from the origin.</summary>
    private (AudioClip Start, AudioClip Current, ClipHandle Handle, Point Origin, bool Gain, IDisposable Group)? _drag;

    /// <summary>Pixels of vertical drag per dB of gain.</summary>
    private const double PixelsPerDb = 4;

    /// <summary>
    /// Envelope drag: the clip's current instance, the Frame of the point being dragged and the
    /// open history group. The point is found again by its Frame after each move, because a move
    /// can reorder points.
    /// </summary>
    private (AudioClip Clip, long Frame, IDisposable Group)? _envelopeDrag;

    /// <summary>
    /// Height is fixed at 44 px. The control is focusable so that Delete and S reach OnKeyDown
    /// after a press calls Focus.
    /// </summary>
    public AudioTrackControl()
    {
        Height = 44;
        Focusable = true;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Arrow);
    }

    /// <summary>
    /// Pixel width of one frame; 24 while no row is bound.
    /// </summary>
    private double Cell => _row?.Owner.CellWidth ?? 24;

    private IBrush LaneA => ThemePaint.Brush(this, "AppLaneBrush");
    private IPen GridPen => ThemePaint.Pen(this, "AppLaneLineBrush");
    private IPen SelectedPen => ThemePaint.Pen(this, "AppSwatchRingBrush", 2);
    private IBrush WaveBrush => ThemePaint.Brush(this, "AppTextBrush", 0.9);
    private IBrush MutedBrush => ThemePaint.Brush(this, "AppTextDimBrush");
    private IPen FadePen => ThemePaint.Pen(this, "AppTextBrush", 1.2);

    /// <summary>
    /// Only a clip of this row's own track, matched by reference, counts as selected here; a
    /// selection on another track yields null.
    /// </summary>
    private AudioClip? Selected
    {
        get
        {
            var selection = _row?.Owner.AudioSelection;
            return selection is not null && ReferenceEquals(selection.Track, _row!.Track) ? selection.Clip : null;
        }
    }

    /// <summary>Author frame rate of the project, 12 until a row shows.</summary>
    private int Fps => _row?.Owner.Project.AuthorFps ?? 12;

    /// <summary>
    /// Open drags end before the row changes, so their history groups close while the old track is
    /// still bound. The handler is removed from the old row before it is added to the new one, so
    /// Changed never fires twice.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        EndDrags();
        if (_row is not null) _row.Changed -= OnRowChanged;
        _row = DataContext as AudioTrackRowViewModel;
        if (_row is not null) _row.Changed += OnRowChanged;
        _waves.Clear();
        InvalidateMeasure();
    }

    private void OnRowChanged()
    {
        // The cap is checked only on row changes: the cache is cleared once it holds 257 or more
        // entries.
        if (_waves.Count > MaxCachedWaves) _waves.Clear();
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Width covers the longer of the project and the track. For example, with 100 frames and a
    /// track ending in frame 120, the width is 121 cells; at 24 px that is 2904 px.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => _row is null ? new Size(0, Height)
        : new Size(Math.Max(_row.Owner.Project.FrameCount, AudioTime.SampleToFrame(_row.Track.End, Fps) + 1) * Cell, Height);

    public override void Render(DrawingContext context)
    {
        if (_row is null) return;
        var bounds = Bounds;
        context.FillRectangle(LaneA, new Rect(0, 0, bounds.Width, bounds.Height));
        // Grid lines stop at the project's width even when clips extend the control further. With
        // Cell 24 and MajorEvery 4, lines fall at 96, 192, 288 px and so on.
        var width = _row.Owner.Project.FrameCount * Cell;
        var major = Cell * _row.Owner.Look.MajorEvery;
        for (var x = major; x <= width; x += major) context.DrawLine(GridPen, new Point(x, 0), new Point(x, bounds.Height));
        // Markers as dashed verticals in their own colour.
        foreach (var marker in _row.Owner.Project.Audio.Markers)
        {
            var x = AudioClipEdit.ToPixels(marker.Sample, Fps, Cell);
            // One dashed pen per marker per render, at 70% of the marker's colour.
            context.DrawLine(new Pen(new SolidColorBrush(Color.FromUInt32(marker.Color), 0.7), 1,
                new DashStyle([4, 3], 0)), new Point(x, 0), new Point(x, bounds.Height));
        }
        // A track that is not audible (as the timeline decides) draws all of its clips in the dim
        // brush instead of its kind's colour.
        var muted = !_row.Owner.Project.Audio.IsAudible(_row.Track);
        foreach (var clip in _row.Track.Clips) DrawClip(context, clip, muted);
    }

    /// <summary>
    /// The rectangle is inset 2 px at top and bottom and is at least 2 px wide, so very short clips
    /// stay visible and clickable.
    /// </summary>
    private Rect ClipRect(AudioClip clip) => new(
        AudioClipEdit.ToPixels(clip.Start, Fps, Cell), 2,
        Math.Max(2, AudioClipEdit.ToPixels(clip.Length, Fps, Cell)), Bounds.Height - 4);

    private void DrawClip(DrawingContext context, AudioClip clip, bool muted)
    {
        var rect = ClipRect(clip);
        var tint = muted ? MutedBrush : AudioTrackRowViewModel.BrushFor(_row!.Track.Kind);
        // Fill at 45% opacity with rounded corners; the outline uses the thicker ring pen only for
        // the selected instance.
        using (context.PushOpacity(0.45)) context.FillRectangle(tint, rect, 4);
        context.DrawRectangle(ReferenceEquals(clip, Selected) ? SelectedPen : new Pen(tint, 1), rect, 4);
        var wave = Wave(clip, rect);
        if (wave is not null)
        {
            // Waveform geometry is built in clip-local coordinates, so it is shifted to the clip's
            // corner here.
            using (context.PushTransform(Matrix.CreateTranslation(rect.X, rect.Y)))
                context.DrawGeometry(WaveBrush, null, wave);
        }
        DrawFades(context, clip, rect);
        DrawEnvelope(context, clip, rect);
        DrawLips(context, clip, rect);
        DrawLabel(context, clip, rect);
    }

    private void DrawFades(DrawingContext context, AudioClip clip, Rect rect)
    {
        // Fade lengths in pixels; a fade-in ramp rises from bottom-left, a fade-out ramp falls to
        // bottom-right.
        var fadeIn = AudioClipEdit.ToPixels(clip.FadeIn, Fps, Cell);
        var fadeOut = AudioClipEdit.ToPixels(clip.FadeOut, Fps, Cell);
        // Fade ramps as lines, fade handles as small squares at the top edge.
        if (fadeIn > 0) context.DrawLine(FadePen, rect.BottomLeft, new Point(rect.X + fadeIn, rect.Y));
        if (fadeOut > 0) context.DrawLine(FadePen, new Point(rect.Right - fadeOut, rect.Y), rect.BottomRight);
        // The 6 px handles are drawn even at zero fade, centred on the clip's edges, where HitTest
        // can grab them.
        context.FillRectangle(ThemePaint.Brush(this, "AppTextBrush"), new Rect(rect.X + fadeIn - 3, rect.Y, 6, 6));
        context.FillRectangle(ThemePaint.Brush(this, "AppTextBrush"), new Rect(rect.Right - fadeOut - 3, rect.Y, 6, 6));
    }

    private void DrawLabel(DrawingContext context, AudioClip clip, Rect rect)
    {
        // Labels are skipped on clips narrower than 40 px. A missing asset gives an empty name. A
        // gain of 3 shows as "+3.0 dB"; a gain of 0 shows the name alone.
        if (rect.Width < 40) return;
        var name = _row!.Owner.Project.Audio.FindAsset(clip.AssetId)?.Name ?? "";
        var text = new FormattedText(
            clip.GainDb == 0 ? name : $"{name}  {clip.GainDb.ToString("+0.0;-0.0", System.Globalization.CultureInfo.CurrentCulture)} dB",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelFace, 10.5,
            ThemePaint.Brush(this, "AppTextBrush"))
        { MaxTextWidth = Math.Max(1, rect.Width - 12), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        // The text starts 6 px in from the left and 15 px above the bottom, trimmed with an
        // ellipsis to one line.
        context.DrawText(text, new Point(rect.X + 6, rect.Bottom - 15));
    }

    /// <summary>The clip's waveform at this frame rate and zoom, cached per clip. Null while the asset has no
    /// decoded audio; the clip is then drawn as an empty block.</summary>
    private Geometry? Wave(AudioClip clip, Rect rect)
    {
        // Waveform widths depend on zoom, so any change of cell width drops every cached geometry.
        if (_wavesCell != Cell)
        {
            _waves.Clear();
            _wavesCell = Cell;
        }
        var key = (clip, Fps);
        if (_waves.TryGetValue(key, out var cached)) return cached;
        var decoded = _row!.Owner.Projects.Decoded(clip.AssetId);
        // A missing decode is not cached, so a later render builds the geometry once decoding is
        // available.
        if (decoded is null) return null;
        // Samples per pixel at 48 kHz.
        var built = AudioWaveGeometry.Build(decoded.Peaks, clip,
            (int)Math.Ceiling(rect.Width), rect.Height, 48000.0 / (Fps * Cell));
        _waves[key] = built;
        return built;
    }

    /// <summary>The envelope is drawn in the warning colour.</summary>
    private IPen EnvelopePen => ThemePaint.Pen(this, "AppWarningBrush", 1.6);
    private IPen HintPen => ThemePaint.Pen(this, "AppWarningBrush", 1, 3, 3, 0.4);
    private IBrush PointBrush => ThemePaint.Brush(this, "AppWarningBrush");

    // Height range of the envelope view, in dB.
    private const float ViewMinDb = -30;
    /// <summary>
    /// The view spans 42 dB, from -30 to +12.
    /// </summary>
    private const float ViewMaxDb = 12;
    private const double PointRadius = 3.5;
    /// <summary>
    /// A point is grabbed when the pointer lies within 7 px of its centre on both axes.
    /// </summary>
    private const double PointGrab = 7;

    /// <summary>dB to y within the clip's rectangle, clamped to the view range.</summary>
    private static double DbToY(float db, Rect rect) =>
        rect.Bottom - 3 - (Math.Clamp(db, ViewMinDb, ViewMaxDb) - ViewMinDb) / (ViewMaxDb - ViewMinDb) * (rect.Height - 6);

    /// <summary>y to dB, in 0.5 dB steps.</summary>
    private static float YToDb(double y, Rect rect) =>
        MathF.Round((float)(ViewMinDb + (rect.Bottom - 3 - y) / (rect.Height - 6) * (ViewMaxDb - ViewMinDb)) * 2) / 2;

    /// <summary>
    /// Envelope positions share the units of SourceIn, so subtracting SourceIn gives the offset
    /// from the clip's left edge.
    /// </summary>
    private double PointX(AudioClip clip, long frame, Rect rect) =>
        rect.X + AudioClipEdit.ToPixels(frame - clip.SourceIn, Fps, Cell);

    private void DrawEnvelope(DrawingContext context, AudioClip clip, Rect rect)
    {
        var envelope = clip.Envelope;
        if (envelope is null)
        {
            // Without an envelope, only the selected clip shows a faint guide at unity gain.
            if (!ReferenceEquals(clip, Selected)) return;
            context.DrawLine(HintPen, new Point(rect.X, DbToY(0, rect)), new Point(rect.Right, DbToY(0, rect)));
            return;
        }
        // Line points are clamped to the clip, since no clip rect is pushed here.
        var points = envelope.Points;
        // The line starts at the left edge at the first point's level, which needs a non-null
        // envelope to hold at least one point. After the loop it runs flat to the right edge.
        var previous = new Point(rect.X, DbToY(points[0].Db, rect));
        for (var i = 0; i < points.Count; i++)
        {
            var point = new Point(Math.Clamp(PointX(clip, points[i].Frame, rect), rect.X, rect.Right), DbToY(points[i].Db, rect));
            context.DrawLine(EnvelopePen, previous, point);
            previous = point;
        }
        context.DrawLine(EnvelopePen, previous, new Point(rect.Right, previous.Y));
        // Dots are drawn at their unclamped positions, on top of the line.
        foreach (var point in points) context.DrawEllipse(PointBrush, null, new Point(PointX(clip, point.Frame, rect), DbToY(point.Db, rect)), PointRadius, PointRadius);
    }

    /// <summary>
    /// Clips are scanned in list order, and the first point inside the grab box wins.
    /// </summary>
    private (AudioClip Clip, int Index)? EnvelopePointAt(Point at)
    {
        if (_row is null) return null;
        foreach (var clip in _row.Track.Clips)
        {
            var envelope = clip.Envelope;
            if (envelope is null) continue;
            var rect = ClipRect(clip);
            for (var i = 0; i < envelope.Points.Count; i++)
            {
                var point = new Point(PointX(clip, envelope.Points[i].Frame, rect), DbToY(envelope.Points[i].Db, rect));
                if (Math.Abs(point.X - at.X) <= PointGrab && Math.Abs(point.Y - at.Y) <= PointGrab) return (clip, i);
            }
        }
        return null;
    }

    /// <summary>
    /// A locked track refuses the drag. The point's Frame, not its index, is stored so it can be
    /// found again later.
    /// </summary>
    private bool PressEnvelope(PointerPressedEventArgs e, Point at)
    {
        if (Timeline is null || _row is null || _row.Track.Mix.Locked) return false;
        if (EnvelopePointAt(at) is not { } hit) return false;
        Select(hit.Clip);
        _envelopeDrag = (hit.Clip, hit.Clip.Envelope!.Points[hit.Index].Frame, Timeline.History.Group());
        e.Pointer.Capture(this);
        e.Handled = true;
        return true;
    }

    private bool MoveEnvelope(PointerEventArgs e, Point at)
    {
        if (_envelopeDrag is not (var clip, var frame, var group) || Timeline is null || _row is null) return false;
        var rect = ClipRect(clip);
        // Pointer x becomes a timeline sample, snapped to a frame unless Alt is held. It is then
        // mapped into source time and clamped to [SourceIn, SourceIn + Length].
        var at1 = clip.Start + AudioClipEdit.ToSamples(at.X - rect.X, Fps, Cell);
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Alt)) at1 = AudioTime.SnapToFrame(at1, Fps);
        var point = Math.Clamp(clip.SourceIn + (at1 - clip.Start), clip.SourceIn, clip.SourceIn + clip.Length);
        var envelope = clip.Envelope!;
        // If no point has the stored Frame any more, the move is still consumed, so no clip drag
        // starts.
        if (IndexOf(envelope, frame) is var index && index < 0) return true;
        var moved = envelope.Moved(index, new EnvelopePoint(point, YToDb(at.Y, rect)));
        // A move that changes nothing leaves the track untouched.
        if (moved.Equals(envelope)) return true;
        var result = Timeline.ReplaceClip(_row.Track, clip, clip with { Envelope = moved });
        // The replacement and the point's new Frame are kept, so the next move edits the latest
        // clip and finds the moved point.
        _envelopeDrag = (result, point, group);
        Select(result);
        return true;
    }

    private bool ReleaseEnvelope(PointerReleasedEventArgs e)
    {
        // Only an envelope drag is ended here; a clip drag falls through to OnPointerReleased.
        if (_envelopeDrag is not (_, _, var group)) return false;
        group.Dispose();
        _envelopeDrag = null;
        e.Pointer.Capture(null);
        return true;
    }

    /// <summary>
    /// Linear search; among points with equal Frame, the first wins.
    /// </summary>
    private static int IndexOf(AudioEnvelope envelope, long frame)
    {
        for (var i = 0; i < envelope.Points.Count; i++) if (envelope.Points[i].Frame == frame) return i;
        return -1;
    }

    /// <summary>
    /// A double-click on a point removes it. A double-click on a clip's body adds a point. Edges
    /// and fade handles do neither.
    /// </summary>
    private bool DoubleClickEnvelope(Point at)
    {
        if (Timeline is null || _row is null || _row.Track.Mix.Locked) return false;
        if (EnvelopePointAt(at) is var hit && hit is not null)
        {
            Select(Timeline.ReplaceClip(_row.Track, hit.Value.Clip, hit.Value.Clip with { Envelope = hit.Value.Clip.Envelope!.Without(hit.Value.Index).OrNull() }));
            return true;
        }
        if (ClipAt(at) is not (var clip, ClipHandle.Body)) return false;
        // A new point at the snapped frame: unity gain on an empty envelope, otherwise the envelope's level there.
        var rect = ClipRect(clip);
        var frame = AudioTime.SnapToFrame(clip.Start + AudioClipEdit.ToSamples(at.X - rect.X, Fps, Cell), Fps);
        var source = Math.Clamp(clip.SourceIn + (frame - clip.Start), clip.SourceIn, clip.SourceIn + clip.Length);
        var envelope = clip.Envelope ?? new AudioEnvelope([]);
        // The new point keeps the current level at that position, so adding it does not change the
        // sound.
        var point = new EnvelopePoint(source, envelope.Points.Count == 0 ? 0 : envelope.DbAt(source));
        Select(Timeline.ReplaceClip(_row.Track, clip, clip with { Envelope = envelope.With(point) }));
        return true;
    }

    private AudioTimeline? Timeline => _row?.Owner.Project.Audio;

    /// <summary>The clip under a point and the handle a drag there would take; later clips win.</summary>
    private (AudioClip Clip, ClipHandle Handle)? ClipAt(Point point)
    {
        if (_row is null) return null;
        var clips = _row.Track.Clips;
        for (var i = clips.Count - 1; i >= 0; i--)
        {
            var rect = ClipRect(clips[i]);
            var handle = AudioClipEdit.HitTest(point.X - rect.X, point.Y - rect.Y, rect.Width,
                AudioClipEdit.ToPixels(clips[i].FadeIn, Fps, Cell), AudioClipEdit.ToPixels(clips[i].FadeOut, Fps, Cell));
            if (handle != ClipHandle.None) return (clips[i], handle);
        }
        return null;
    }

    /// <summary>
    /// Order matters: double-click envelope edits first, then envelope points, then clips. A left
    /// press on empty lane moves the playhead to floor(x / Cell); for example x = 100 at 24 px
    /// gives frame 4.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_row is not { } row || Timeline is not { } timeline) return;
        Focus();
        var at = e.GetPosition(this);
        var properties = e.GetCurrentPoint(this).Properties;
        if (properties.IsLeftButtonPressed && e.ClickCount == 2 && DoubleClickEnvelope(at)) return;
        if (properties.IsLeftButtonPressed && PressEnvelope(e, at)) return;
        var hit = ClipAt(at);
        Select(hit?.Clip);
        if (hit is null)
        {
            if (properties.IsLeftButtonPressed)
                row.Owner.CurrentFrame = Math.Clamp((int)(at.X / Cell), 0, row.Owner.Project.FrameCount - 1);
            return;
        }
        // The press has already selected the clip, so the menu's actions apply to it.
        if (properties.IsRightButtonPressed) OpenMenu();
        // Only a left press on an unlocked track starts a drag.
        if (!properties.IsLeftButtonPressed || row.Track.Mix.Locked || _row != row) return;
        // Ctrl makes this a gain drag instead of a move, trim or fade drag.
        var gain = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        _drag = (hit.Value.Clip, hit.Value.Clip, hit.Value.Handle, at, gain, timeline.History.Group());
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var at = e.GetPosition(this);
        if (MoveEnvelope(e, at)) return;
        // Without a drag, the cursor shows the grip a press would take.
        if (_drag is not { } drag || Timeline is not { } timeline || _row is null)
        {
            // Body shows a hand. Every other handle (edges and fades) shows a horizontal resize
            // cursor.
            Cursor = new Cursor(ClipAt(at) is { } hover ? hover.Handle switch
            {
                ClipHandle.Body => StandardCursorType.Hand,
                ClipHandle.None => StandardCursorType.Arrow,
                _ => StandardCursorType.SizeWestEast,
            } : StandardCursorType.Arrow);
            return;
        }
        // The asset's full length bounds the drag; it is 0 when the asset is unknown.
        var length = timeline.FindAsset(drag.Start.AssetId)?.LengthSamples ?? 0;
        var result = drag.Gain
            // Drag up raises the gain.
            ? AudioClipEdit.WithGain(drag.Start, (float)((drag.Origin.Y - at.Y) / PixelsPerDb))
            : AudioClipEdit.Drag(drag.Start, drag.Handle,
                AudioClipEdit.ToSamples(at.X - drag.Origin.X, Fps, Cell), length, Fps,
                !e.KeyModifiers.HasFlag(KeyModifiers.Alt));
        // An unchanged result skips replacement, so holding still adds no edits.
        if (result == drag.Current) return;
        // The track's new instance becomes Current, because the next replacement must find it in
        // the track.
        var replaced = timeline.ReplaceClip(_row.Track, drag.Current, result);
        _drag = drag with { Current = replaced };
        Select(replaced);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (ReleaseEnvelope(e)) return;
        if (_drag is not { Group: var group }) return;
        group.Dispose();
        _drag = null;
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// Disposing a group closes the history group opened at the press; both drags are cleared so
    /// none survives a rebind.
    /// </summary>
    private void EndDrags()
    {
        if (_drag is not null) _drag.Value.Group.Dispose();
        _drag = null;
        if (_envelopeDrag is not null) _envelopeDrag.Value.Group.Dispose();
        _envelopeDrag = null;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrags();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        EndDrags();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// S splits only without modifiers.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key is Key.Delete or Key.Back)
        {
            RemoveSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.S && e.KeyModifiers == KeyModifiers.None)
        {
            SplitAtPlayhead();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Passing null selects the track itself rather than a clip.
    /// </summary>
    private void Select(AudioClip? clip)
    {
        if (_row is null) return;
        if (clip is null) _row.Owner.SelectAudioTrack(_row.Track);
        else _row.Owner.SelectAudioClip(_row.Track, clip);
        // A clip's selection outline is this control's own rendering.
        InvalidateVisual();
    }

    private void RemoveSelected()
    {
        if (Selected is not { } clip || _row is null || Timeline is null || _row.Track.Mix.Locked) return;
        Timeline.RemoveClip(_row.Track, clip);
        Select(null);
    }

    private void SplitAtPlayhead()
    {
        if (_row is null || Timeline is null || _row.Track.Mix.Locked) return;
        // The playhead frame becomes a sample. The selected clip is split if it covers that
        // sample; otherwise whichever clip the track has there is split.
        var at = AudioTime.FrameToSample(_row.Owner.CurrentFrame, Fps);
        var target = Selected is { } clip && clip.Contains(at) ? clip : _row.Track.ClipAt(at);
        // The right half stays selected to keep editing.
        if (target is not null && Timeline.SplitClip(_row.Track, target, at) is { } halves)
            Select(halves.Item2);
    }

    private void ChangeSelected(Func<AudioClip, AudioClip> change)
    {
        if (Selected is not { } clip || _row is null || Timeline is null || _row.Track.Mix.Locked) return;
        // Selection moved to the new instance — a second gain/fade action keeps acting on what the user just
        // set instead of on the shape this control last saw.
        Select(Timeline.ReplaceClip(_row.Track, clip, change(clip)));
    }

    private void OpenMenu()
    {
        // The menu is built anew on every open, so each item reads the selection current at the
        // time of its click.
        var menu = new ContextMenu
        {
            ItemsSource = new object[]
            {
                Item("audio.clip.split", SplitAtPlayhead),
                Item("audio.clip.gain.reset", () => ChangeSelected(c => c with { GainDb = 0 })),
                Item("audio.clip.fades.clear", () => ChangeSelected(c => c with { FadeIn = 0, FadeOut = 0 })),
                // Fits the animation to the audio, not the other way round.
                Item("audio.clip.fit", () => _row?.Owner.FitAnimationTo(Selected?.End ?? 0)),
                new Separator(),
                Item("audio.clip.remove", RemoveSelected),
            },
        };
        menu.Open(this);
    }

    private static MenuItem Item(string key, Action action)
    {
        // The header text comes from the localization key.
        var menu = new MenuItem { Header = Loc.T(key) };
        menu.Click += (_, _) => action();
        return menu;
    }

    private IBrush LipBrush => ThemePaint.Brush(this, "AppTextBrush", 0.9);
    private IPen LipTick => ThemePaint.Pen(this, "AppTextBrush", 1, 0, 0, 0.6);

    /// <summary>Pixels between shape labels.</summary>
    private const double LipLabelGap = 22.0;

    /// <summary>
    /// Brush the cached lip labels were built with; they are rebuilt when it differs by reference.
    /// </summary>
    private IBrush? _lipLabelsBrush;

    /// <summary>Shape labels per mouth, rebuilt when the theme brush changes.</summary>
    private readonly Dictionary<Mouth, FormattedText> LipLabels = [];

    private FormattedText LipLabel(Mouth mouth)
    {
        // Rebuild the cache when the theme brush changes.
        if (!ReferenceEquals(_lipLabelsBrush, LipBrush))
        {
            LipLabels.Clear();
            _lipLabelsBrush = LipBrush;
        }
        if (LipLabels.TryGetValue(mouth, out var cached)) return cached;
        // Rest shows as a dot; every other mouth shows its enum name.
        var glyph = mouth == Mouth.Rest ? "·" : mouth.ToString();
        return LipLabels[mouth] = new FormattedText(glyph, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, LabelFace, 9.5, LipBrush);
    }

    private void DrawLips(DrawingContext context, AudioClip clip, Rect rect)
    {
        // Clips without lip data draw nothing here.
        if (clip.Lips is not { } lips) return;
        var lastX = double.MinValue;
        foreach (var shape in lips.Shapes)
        {
            // Only shapes inside the clip's source range [SourceIn, SourceIn + Length) are drawn.
            if (shape.Frame < clip.SourceIn || shape.Frame >= clip.SourceIn + clip.Length) continue;
            var x = PointX(clip, shape.Frame, rect);
            context.DrawLine(LipTick, new Point(x, rect.Y + 1), new Point(x, rect.Y + 6));
            // Every shape gets a tick, but a label only when it lies at least 22 px past the last
            // label. For example, shapes at x 10, 25 and 40 are labelled at 10 and 40. Starting
            // lastX at MinValue always labels the first shape.
            if (x - lastX < LipLabelGap) continue;
            context.DrawText(LipLabel(shape.Mouth), new Point(x + 2, rect.Y + 1));
            lastX = x;
        }
    }

    /// <summary>Label typeface, pinned to Inter rather than the system UI font.</summary>
    private static readonly Typeface LabelFace = new("Inter", FontStyle.Normal, FontWeight.Normal);
}
