/*
 * Interprets a PDF page's content stream as a small graphics-state machine and turns its paths
 * into items on a vector document. Where it cannot draw something, such as text, images, shadings
 * or soft masks, it adds a warning instead. Read sets up a Y-flipping page-to-sheet matrix, then
 * Run lexes tokens, collects operands until an operator keyword and dispatches that operator to
 * the path, paint, colour or state handlers. Path operators build subpaths in sheet coordinates
 * through the current CTM, and each paint operator turns them into one item carrying colour,
 * alpha, width, layer, form-group number and clip flag. Form XObjects recurse into Run with state
 * and operands saved and restored, bounded by depth, item and stack limits.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Import.Pdf;

/// <summary>
/// Paints a page's content stream onto a <see cref="VectorDocument"/>.
/// </summary>
public sealed class PdfContent
{
    /// <summary>
    /// Blend mode in force where the current form was drawn; it applies to painted areas whose own
    /// blend is Normal, and RunForm sets and restores it around each nested form.
    /// </summary>
    private Blend _groupBlend;
    /// <summary>How far back a blend mode looks for the colour it mixes with.</summary>
    private const int MaxLookBack = 4000;

    // A gradient's sampled stop is its middle.
    private const float GradientMiddle = 0.5f;

    // Guards against degenerate or adversarial input.
    private const int MaxStack = 256;
    /// <summary>
    /// Forms drawn from forms recurse through Run; past this depth a further Form XObject is
    /// skipped.
    /// </summary>
    private const int MaxFormDepth = 16;
    /// <summary>
    /// Checked before each token in Run. A stream whose items reach this count stops there with a
    /// TooMany warning, and this holds inside forms as well, since all runs share one document.
    /// </summary>
    private const int MaxItems = 500000;

    // What a pattern without a colour of its own is painted with.
    private const uint Grey = 0x808080;

    // The thinnest line an item is given.
    private const float MinWidth = 0.1f;

    private readonly PdfFile _file;
    private readonly VectorDocument _doc;
    /// <summary>
    /// Saved graphics states for q and Q; since GState is a struct, pushing stores a copy that
    /// later changes to _state do not touch.
    /// </summary>
    private readonly Stack<GState> _stack = new();
    /// <summary>
    /// Layer names for nested marked content; each BMC or BDC pushes one entry and each EMC pops
    /// one, and the top entry is the layer given to painted items.
    /// </summary>
    private readonly Stack<string?> _layers = new();
    /// <summary>
    /// Operands read since the last operator; Run clears it after each operator, so handlers read
    /// it by position.
    /// </summary>
    private readonly List<PdfObject> _operands = new();
    /// <summary>
    /// Subpaths of the path under construction, already in sheet coordinates; cleared by EndPath
    /// after every paint or n.
    /// </summary>
    private readonly List<VectorSubpath> _path = new();
    private GState _state;
    /// <summary>
    /// Number given to painted items. It rises by one on entering each form and is never lowered,
    /// so items drawn before and after a form call carry different numbers.
    /// </summary>
    private int _group;
    /// <summary>
    /// Current form nesting level, compared with MaxFormDepth.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Set between BT and ET; text show operators are reported only while it holds.
    /// </summary>
    private bool _inText;
    /// <summary>
    /// Set by W or W*; the clip takes effect only when the path is next ended by a paint operator
    /// or n.
    /// </summary>
    private bool _pendingClip;

    private PdfContent(PdfFile file, VectorDocument doc, Matrix3x2 pageToSheet)
    {
        _file = file;
        _doc = doc;
        // Start state: the given page-to-sheet matrix as CTM, fully opaque fill and stroke, width
        // 1 and gray colour spaces for both.
        _state = new GState
        {
            Ctm = pageToSheet,
            FillAlpha = 1f,
            StrokeAlpha = 1f,
            Width = 1f,
            FillSpace = ColorSpace.Gray,
            StrokeSpace = ColorSpace.Gray,
        };
    }

    /// <summary>Renders the page. The document is whatever could be read of it.</summary>
    public static VectorDocument Read(PdfFile file, PdfFile.Page page)
    {
        var (x, y, w, h) = page.Box;
        // The Box's last two values are taken as the far corner. A box (0,0,612,792) gives a 612
        // by 792 sheet, and the mirror below maps a page point (10,20) to (10,772).
        var doc = new VectorDocument((float)(w - x), (float)(h - y));

        // PDF user space is Y-up; a sheet is Y-down.
        var mirror = new Matrix3x2(1, 0, 0, -1, (float)-x, (float)h);

        // A format error anywhere, including inside nested forms, ends the page early, but the
        // items already added stay in the returned document.
        try
        {
            new PdfContent(file, doc, mirror).Run(page.Content, page.Resources);
        }
        catch (PdfFormatException)
        {
            doc.Warn(VectorWarning.BrokenStream);
        }

        return doc;
    }

    // ---------- Interpreter ----------

    private void Run(byte[] content, PdfDict? resources)
    {
        var lexer = new PdfLexer(content);
        while (true)
        {
            var token = lexer.Next();
            if (token is null)
            {
                break;
            }

            // A page with no end to it still has to terminate.
            if (_doc.Items.Count >= MaxItems)
            {
                _doc.Warn(VectorWarning.TooMany);
                break;
            }

            // Anything that is not a keyword is an operand and waits for the next operator.
            if (token is not PdfKeyword keyword)
            {
                _operands.Add(token);
                continue;
            }

            // BI starts inline image data that cannot be read as tokens, so the position is moved
            // past that data here instead of executing anything.
            if (keyword.Value == "BI")
            {
                SkipInlineImage(lexer, content);
            }
            else
            {
                Execute(keyword.Value, resources);
            }

            // Clearing after every operator, known or not, keeps stray operands from reaching the
            // next one; an unknown operator is ignored together with its operands.
            _operands.Clear();
        }
    }

    private void Execute(string op, PdfDict? resources)
    {
        // Each of the three handlers reports whether it knew the operator, so the first match wins
        // and the switch below sees only the rest.
        if (PathOp(op) || PaintOp(op) || ColorOp(op, resources))
        {
            return;
        }

        switch (op)
        {
            case "q":
                // Beyond MaxStack saved states a further q saves nothing, while Q keeps restoring
                // what is saved; a Q with an empty stack leaves the state as it is.
                if (_stack.Count < MaxStack)
                {
                    _stack.Push(_state);
                }

                break;
            case "Q":
                if (_stack.Count > 0)
                {
                    _state = _stack.Pop();
                }

                break;
            case "cm":
                if (Matrix() is { } m)
                {
                    // Premultiplying applies the new matrix first and then the existing CTM: with
                    // cm 2 0 0 2 0 0, a point (1,1) becomes (2,2) in page space before the mirror
                    // maps it to the sheet.
                    _state.Ctm = m * _state.Ctm;
                }

                break;
            case "w":
                // A missing or non-numeric operand gives width 0, which Paint later raises to
                // MinWidth.
                _state.Width = Num(0);
                break;
            case "gs":
                ExtGState(resources);
                break;
            case "Do":
                XObject(resources);
                break;
            case "BDC":
                BeginMarked(resources);
                break;
            case "BMC":
                // BMC carries no layer of its own, so it repeats the enclosing one; that keeps
                // EMC's pop balanced.
                _layers.Push(_layers.Count > 0 ? _layers.Peek() : null);
                break;
            case "EMC":
                if (_layers.Count > 0)
                {
                    _layers.Pop();
                }

                break;
            case "BT":
                _inText = true;
                break;
            case "ET":
                _inText = false;
                break;
            // Text is not drawn, and show operators outside a BT block add no warning.
            case "Tj" or "TJ" or "\"" or "'":
                if (_inText)
                {
                    _doc.Warn(VectorWarning.Text);
                }

                break;
            case "sh":
                // The shading operator is only reported; nothing is painted for it.
                _doc.Warn(VectorWarning.Gradient);
                break;
        }
    }

    /// <summary>An inline image is raster data somewhere between the operators.</summary>
    private void SkipInlineImage(PdfLexer lexer, byte[] content)
    {
        _doc.Warn(VectorWarning.Image);

        // The data runs to a whitespace-delimited EI.
        var at = content.AsSpan(lexer.Position).IndexOf("ID"u8);
        // Without an ID keyword there is no data to find, so the rest of the stream is skipped.
        if (at < 0)
        {
            lexer.Position = content.Length;
            return;
        }

        // Scanning starts just after ID. A match needs whitespace before EI and whitespace or the
        // stream end after it, so EI inside a longer token does not end the data.
        var start = lexer.Position + at + 2;
        var end = start;
        while (end + 2 < content.Length)
        {
            if (PdfLexer.IsWhite(content[end])
                && content[end + 1] == (byte)'E'
                && content[end + 2] == (byte)'I'
                && (end + 3 >= content.Length || PdfLexer.IsWhite(content[end + 3])))
            {
                break;
            }

            end++;
        }

        // Moves just past EI. If none was found, the loop stops two bytes before the end and this
        // clamps to the stream length, which skips the rest.
        lexer.Position = Math.Min(content.Length, end + 3);
    }

    // ---------- Operands ----------

    private float Num(int i)
        => i < _operands.Count && _operands[i] is PdfNumber n ? (float)n.Value : 0f;

    /// <summary>
    /// The six operands in PDF order a b c d e f map onto M11, M12, M21, M22, M31, M32, matching
    /// System.Numerics' row-vector convention, where x' = a·x + c·y + e.
    /// </summary>
    private Matrix3x2? Matrix()
    {
        if (_operands.Count < 6)
        {
            return null;
        }

        var m = new Matrix3x2(Num(0), Num(1), Num(2), Num(3), Num(4), Num(5));
        // A NaN or infinity in any entry, or entries whose sum overflows, makes the sum non-finite
        // and rejects the whole matrix, so such a cm leaves the CTM unchanged.
        return float.IsFinite(m.M11 + m.M12 + m.M21 + m.M22 + m.M31 + m.M32) ? m : null;
    }

    /// <summary>
    /// Reads operand pair i, i+1 as a user-space point and maps it straight to sheet coordinates
    /// with the current CTM.
    /// </summary>
    private Vector2 Point(int i)
        => Vector2.Transform(new(Num(i), Num(i + 1)), _state.Ctm);

    // ---------- Path construction ----------

    private bool PathOp(string op)
    {
        switch (op)
        {
            case "m":
                MoveTo(Point(0));
                break;
            case "l":
                LineTo(Point(0));
                break;
            case "c":
                CurveTo(Point(0), Point(2), Point(4));
                break;
            case "v":
                // v takes its first control point from the current point.
                CurveTo(_point, Point(0), Point(2));
                break;
            case "y":
            {
                // y's second control point coincides with its end point.
                var end = Point(2);
                CurveTo(Point(0), end, end);
                break;
            }
            case "h":
                Close();
                break;
            case "re":
                Rectangle();
                break;
            // W and W* only mark the path as a clip; the even-odd distinction is not kept.
            case "W" or "W*":
                _pendingClip = true;
                break;
            default:
                return false;
        }

        return true;
    }

    private bool PaintOp(string op)
    {
        switch (op)
        {
            case "f" or "F":
                Paint(fill: true, stroke: false, evenOdd: false);
                break;
            case "f*":
                Paint(fill: true, stroke: false, evenOdd: true);
                break;
            case "S":
                Paint(fill: false, stroke: true, evenOdd: false);
                break;
            // The closing variants close only the last subpath before painting.
            case "s":
                Close();
                Paint(fill: false, stroke: true, evenOdd: false);
                break;
            case "B":
                Paint(fill: true, stroke: true, evenOdd: false);
                break;
            case "B*":
                Paint(fill: true, stroke: true, evenOdd: true);
                break;
            case "b":
                Close();
                Paint(fill: true, stroke: true, evenOdd: false);
                break;
            case "b*":
                Close();
                Paint(fill: true, stroke: true, evenOdd: true);
                break;
            // n paints nothing but still ends the path, which is where a pending clip is settled.
            case "n":
                EndPath();
                break;
            default:
                return false;
        }

        return true;
    }

    private void MoveTo(Vector2 p)
    {
        // Every m starts a new subpath even if the previous one is empty; Paint later drops
        // subpaths with no segments.
        _current = new VectorSubpath(p);
        _path.Add(_current);
        _point = p;
    }

    private void LineTo(Vector2 p)
    {
        // With no open subpath, such as right after a paint, a line starts a subpath at its end
        // point instead.
        if (_current is null)
        {
            MoveTo(p);
            return;
        }

        // A straight segment repeats its end point in both control slots, and Curve false tells it
        // apart from a curve.
        _current.Segments.Add(new VectorSegment(_point, p, p, Curve: false));
        _point = p;
    }

    private void CurveTo(Vector2 c1, Vector2 c2, Vector2 p)
    {
        // With no open subpath the curve only starts one at its end point, and its control points
        // are dropped.
        if (_current is null)
        {
            MoveTo(p);
            return;
        }

        _current.Segments.Add(new VectorSegment(c1, c2, p, Curve: true));
        _point = p;
    }

    private void Close()
    {
        if (_current is null)
        {
            return;
        }

        // The subpath stays current, so a later l or c continues it from its start point rather
        // than opening a new one.
        _current.Closed = true;
        _point = _current.Start;
    }

    private void Rectangle()
    {
        // Each corner goes through the CTM on its own, so a rotated rectangle stays one.
        Vector2 At(float px, float py) => Vector2.Transform(new(px, py), _state.Ctm);
        // re gives x, y, width and height; a negative width or height just walks the corners in
        // the other direction.
        var (x, y, w, h) = (Num(0), Num(1), Num(2), Num(3));

        MoveTo(At(x, y));
        LineTo(At(x + w, y));
        LineTo(At(x + w, y + h));
        LineTo(At(x, y + h));
        Close();
    }

    /// <summary>
    /// Subpath receiving segments, or null when no path is open.
    /// </summary>
    private VectorSubpath? _current;
    /// <summary>
    /// Current point in sheet coordinates: the start of the next segment and the first control
    /// point for v.
    /// </summary>
    private Vector2 _point;

    // ---------- Painting ----------

    private void Paint(bool fill, bool stroke, bool evenOdd)
    {
        // Subpaths made only by m have no segments and are left out of the item. If none remain,
        // nothing is added, but the path is still ended below.
        var subpaths = _path.Where(s => s.Segments.Count > 0).ToList();
        if (subpaths.Count > 0)
        {
            // A width is transformed as well, so scale it out along with the rest.
            var scale = MathF.Sqrt(MathF.Abs(_state.Ctm.M11 * _state.Ctm.M22 - _state.Ctm.M12 * _state.Ctm.M21));

            // The square root of the CTM's determinant is its area scale: with page units scaled
            // by 2 in both axes the determinant is 4, so a width of 1 becomes 2 on the sheet,
            // while the mirror's determinant of -1 leaves widths alone. Colours are blended before
            // alpha is packed in.
            _doc.Items.Add(new VectorItem(
                subpaths,
                fill ? WithAlpha(Blended(_state.Fill, subpaths), _state.FillAlpha) : null,
                stroke ? WithAlpha(Blended(_state.Stroke, subpaths), _state.StrokeAlpha) : null,
                MathF.Max(MinWidth, _state.Width * scale),
                evenOdd,
                _layers.Count > 0 ? _layers.Peek() : null,
                _group,
                _state.Clipped));
        }

        // Ending the path here resets it for the next operator and settles any W given before this
        // paint.
        EndPath();
    }

    private void EndPath()
    {
        // The area becomes the clip although no clip shape is followed.
        if (_pendingClip && !_state.Clipped && !CoversSheet())
        {
            _state.Clipped = true;
            _doc.Warn(VectorWarning.Clip);
        }

        _pendingClip = false;
        _path.Clear();
        _current = null;
    }

    private bool CoversSheet()
    {
        // Clipping to the page is what every page does; that is not a clip.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        void Grow(Vector2 p)
        {
            minX = MathF.Min(minX, p.X);
            minY = MathF.Min(minY, p.Y);
            maxX = MathF.Max(maxX, p.X);
            maxY = MathF.Max(maxY, p.Y);
        }

        // Only subpath starts and segment end points are measured; curve control points are
        // ignored.
        foreach (var sp in _path)
        {
            Grow(sp.Start);
            foreach (var seg in sp.Segments)
            {
                Grow(seg.End);
            }
        }

        // On a 612 by 792 sheet the path must span at least 581.4 wide and 752.4 high. An empty
        // path leaves the minimum above the maximum, so it never counts as covering.
        return maxX - minX >= _doc.Width * 0.95f && maxY - minY >= _doc.Height * 0.95f;
    }

    /// <summary>The blend modes that are mixed by hand.</summary>
    private enum Blend : byte
    {
        Normal,
        Multiply,
        Screen,
    }

    /// <summary>
    /// The colour a blend mode gives against the nearest filled area beneath the painted one,
    /// or against white where there is none.
    /// </summary>
    private uint Blended(uint rgb, IReadOnlyList<VectorSubpath> subpaths)
    {
        // The area's own blend mode wins; Normal there falls back to the mode under which the
        // enclosing form was drawn.
        var blend = _state.Blend != Blend.Normal ? _state.Blend : _groupBlend;
        if (blend == Blend.Normal)
        {
            return rgb;
        }

        _doc.Warn(VectorWarning.BlendMode);
        // The backdrop is sampled at one point only, the centre of the painted area's bounding
        // box.
        var at = Center(subpaths);

        // The nearest opaque area underneath is the closest thing to a backdrop there is.
        uint below = 0xFFFFFF;
        // Searches from the most recently added item backwards over at most MaxLookBack items and
        // takes the first filled item whose bounding box contains the point; stroke-only items are
        // passed over.
        for (var i = _doc.Items.Count - 1; i >= Math.Max(0, _doc.Items.Count - MaxLookBack); i--)
        {
            if (_doc.Items[i].Fill is { } candidate && Inside(_doc.Items[i].Subpaths, at))
            {
                below = candidate;
                break;
            }
        }

        // A candidate fill carries its alpha in the top byte, which Mix ignores by reading only
        // the three colour channels.
        return Mix(rgb, below, blend);
    }

    /// <summary>The blended pixel, per channel.</summary>
    private static uint Mix(uint top, uint below, Blend blend)
    {
        uint Channel(int shift)
        {
            // For one channel with top 0x80 and below 0x80, Multiply gives 0.502 × 0.502 ≈ 0.252,
            // times 255 rounding to 64. Screen gives 1 − 0.498 × 0.498 ≈ 0.752, rounding to 192.
            var t = (top >> shift & 0xFF) / 255f;
            var b = (below >> shift & 0xFF) / 255f;
            var m = blend == Blend.Multiply ? t * b : 1 - (1 - t) * (1 - b);
            return (uint)MathF.Round(m * 255f) << shift;
        }

        // Channels are rebuilt at their own shifts, so the result has a zero alpha byte until
        // WithAlpha adds one.
        return Channel(16) | Channel(8) | Channel(0);
    }

    private static Vector2 Center(IReadOnlyList<VectorSubpath> subpaths)
    {
        var (min, max) = Bounds(subpaths);
        return (min + max) / 2f;
    }

    /// <summary>Within the area's bounding box.</summary>
    private static bool Inside(IReadOnlyList<VectorSubpath> subpaths, Vector2 p)
    {
        // The bounding box alone decides, so a point in a ring's hole, or beside a diagonal shape,
        // still counts as inside.
        var (min, max) = Bounds(subpaths);
        return p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;
    }

    private static (Vector2 Min, Vector2 Max) Bounds(IReadOnlyList<VectorSubpath> subpaths)
    {
        // An empty list returns these extremes unchanged: a box with min above max that contains
        // no point.
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);
        foreach (var sub in subpaths)
        {
            min = Vector2.Min(min, sub.Start);
            max = Vector2.Max(max, sub.Start);
            foreach (var seg in sub.Segments)
            {
                min = Vector2.Min(min, seg.End);
                max = Vector2.Max(max, seg.End);
            }
        }

        return (min, max);
    }

    /// <summary>
    /// The PDF alpha is per instance of a painted area, not per channel. ARGB keeps them together.
    /// </summary>
    private static uint WithAlpha(uint rgb, float alpha)
        => (uint)Math.Clamp(MathF.Round(alpha * 0xFF), 0, 0xFF) << 24 | rgb & 0xFFFFFF;

    // ---------- Graphics state ----------

    private void ExtGState(PdfDict? resources)
    {
        // The operand names an entry in the resources' ExtGState dictionary; an unknown name or a
        // missing dictionary changes nothing.
        if (_operands.FirstOrDefault() is not PdfName name
            || _file.Dict(_file.Dict(resources?["ExtGState"])?[name.Value]) is not { } gs)
        {
            return;
        }

        if (_file.Resolve(gs["ca"]) is PdfNumber ca)
        {
            // ca sets fill alpha and CA stroke alpha, each clamped to 0 to 1, so 1.5 becomes fully
            // opaque.
            _state.FillAlpha = Math.Clamp((float)ca.Value, 0f, 1f);
        }

        if (_file.Resolve(gs["CA"]) is PdfNumber ca2)
        {
            _state.StrokeAlpha = Math.Clamp((float)ca2.Value, 0f, 1f);
        }

        if (_file.Resolve(gs["LW"]) is PdfNumber lw)
        {
            // LW is taken as is; Paint later floors the scaled width at MinWidth.
            _state.Width = (float)lw.Value;
        }

        // A soft mask is not applied; its presence is only reported, unless it is the name None.
        if (_file.Resolve(gs["SMask"]) is { } mask and not PdfName { Value: "None" })
        {
            _doc.Warn(VectorWarning.SoftMask);
        }

        // How it mixes against what is already there, kept for areas made while it holds.
        if (_file.Resolve(gs["BM"]) is { } bm)
        {
            _state.Blend = BlendOf(bm);
        }
    }

    private Blend BlendOf(PdfObject bm)
    {
        // A list is a preference order; its first entry is taken.
        var name = bm is PdfName n ? n.Value
            : bm is PdfArray { Items.Count: > 0 } a ? (_file.Resolve(a.Items[0]) as PdfName)?.Value ?? "Normal"
            : "Normal";

        // Only Multiply and Screen are mixed. Every other mode name, and anything that is not a
        // name, is treated as Normal.
        return name switch
        {
            "Multiply" => Blend.Multiply,
            "Screen" => Blend.Screen,
            _ => Blend.Normal,
        };
    }

    // ---------- XObjects ----------

    private void XObject(PdfDict? resources)
    {
        // The named XObject must resolve to a stream; anything else, or a missing name, is
        // ignored.
        if (_operands.FirstOrDefault() is not PdfName name
            || _file.Resolve(_file.Dict(resources?["XObject"])?[name.Value]) is not PdfStream xobject)
        {
            return;
        }

        var subtype = (_file.Resolve(xobject.Dict["Subtype"]) as PdfName)?.Value ?? "";
        switch (subtype)
        {
            case "Image":
                _doc.Warn(VectorWarning.Image);
                break;
            // A Form at MaxFormDepth or deeper, or any subtype other than Image or Form, falls
            // through and draws nothing without a warning.
            case "Form" when _depth < MaxFormDepth:
            {
                byte[] content;
                try
                {
                    // Only a failure reading this form's bytes is caught here; errors during the
                    // form's own run still reach Read.
                    content = _file.Bytes(xobject);
                }
                catch (PdfFormatException)
                {
                    _doc.Warn(VectorWarning.BrokenStream);
                    break;
                }

                RunForm(xobject, content, resources);
                break;
            }
        }
    }

    private void RunForm(PdfStream xobject, byte[] content, PdfDict? resources)
    {
        // A form has its own graphics state and gets copies of what it was called with.
        // Inside it operands belong to the inner content stream, so the ones around the Do
        // are set aside for its duration.
        var saved = _state;
        var held = _operands.ToArray();
        _operands.Clear();

        // The form's Matrix goes through the same operand reader as cm. An entry that is not a
        // number reads as 0, entries resolving to null drop out and leave fewer than six, and a
        // non-finite result leaves the CTM unchanged.
        if (_file.Resolve(xobject.Dict["Matrix"]) is PdfArray m && m.Items.Count == 6)
        {
            _operands.AddRange(m.Items.Select(_file.Resolve).OfType<PdfObject>());
            if (Matrix() is { } ctm)
            {
                _state.Ctm = ctm * _state.Ctm;
            }

            _operands.Clear();
        }

        // How the form's content mixes with what is beneath the whole form.
        var groupBlend = _groupBlend;
        // Only a non-Normal blend at the Do replaces the group blend, so a form drawn normally
        // inside a multiplying form keeps its parent's mode.
        if (saved.Blend != Blend.Normal)
        {
            _groupBlend = saved.Blend;
        }

        _depth++;
        _group++;
        // The form's own Resources are used when present, otherwise the caller's. Depth and group
        // blend are restored afterwards, though _group keeps its new value.
        Run(content, _file.Dict(xobject.Dict["Resources"]) ?? resources);
        _depth--;
        _groupBlend = groupBlend;

        // Restoring the saved copy discards every graphics-state change the form made, whether or
        // not its q and Q were balanced.
        _state = saved;
        _operands.Clear();
        _operands.AddRange(held);
    }

    private void BeginMarked(PdfDict? resources)
    {
        // Without a usable OC property the new entry repeats the enclosing layer, so items keep
        // their layer inside other marked content.
        var layer = _layers.Count > 0 ? _layers.Peek() : null;

        // BDC with /OC names a layer; a direct dictionary is inline content properties.
        if (_operands.Count >= 2 && _operands[0] is PdfName { Value: "OC" })
        {
            // A name operand is looked up in the resources' Properties; anything else is read as
            // the properties dictionary itself.
            PdfDict? properties = _operands[1] is PdfName key
                ? _file.Dict(_file.Dict(resources?["Properties"])?[key.Value])
                : _file.Dict(_operands[1]);

            // Only a Name string in the properties becomes the layer; otherwise the inherited one
            // is kept.
            if (_file.Resolve(properties?["Name"]) is PdfString named)
            {
                layer = named.Text;
            }
        }

        _layers.Push(layer);
    }

    // ---------- Colour ----------

    private bool ColorOp(string op, PdfDict? resources)
    {
        switch (op)
        {
            case "g":
                SetFill(ColorSpace.Gray);
                break;
            case "G":
                SetStroke(ColorSpace.Gray);
                break;
            case "rg":
                SetFill(ColorSpace.Rgb);
                break;
            case "RG":
                SetStroke(ColorSpace.Rgb);
                break;
            case "k":
                SetFill(ColorSpace.Cmyk);
                break;
            case "K":
                SetStroke(ColorSpace.Cmyk);
                break;
            case "cs":
                // Setting a space resets the colour to that space's initial colour, so a cs with
                // no later scn paints in it.
                _state.FillSpace = Space(_operands.FirstOrDefault(), resources);
                _state.Fill = _state.FillSpace.Initial;
                break;
            case "CS":
                _state.StrokeSpace = Space(_operands.FirstOrDefault(), resources);
                _state.Stroke = _state.StrokeSpace.Initial;
                break;
            case "sc" or "scn":
                // Converted through the current fill space; in a pattern space a trailing name
                // selects the pattern instead.
                _state.Fill = Value(_state.FillSpace, resources);
                break;
            case "SC" or "SCN":
                _state.Stroke = Value(_state.StrokeSpace, resources);
                break;
            default:
                return false;
        }

        return true;
    }

    private void SetFill(ColorSpace space)
    {
        _state.FillSpace = space;
        // The operator switches the space and sets the colour from all operands in one step.
        _state.Fill = space.ToRgb(Operands());
    }

    private void SetStroke(ColorSpace space)
    {
        _state.StrokeSpace = space;
        _state.Stroke = space.ToRgb(Operands());
    }

    private float[] Operands()
    {
        var values = new float[_operands.Count];
        for (var i = 0; i < values.Length; i++)
        {
            // Every operand becomes a float, and anything that is not a number keeps its slot as
            // 0.
            values[i] = Num(i);
        }

        return values;
    }

    /// <summary>
    /// What "scn" and "SCN" set. A name after them in a pattern space is a pattern.
    /// </summary>
    private uint Value(ColorSpace space, PdfDict? resources)
    {
        // The pattern name is expected last, after any components; in other spaces a name just
        // reads as 0 in Operands.
        if (space.Kind == ColorSpaceKind.Pattern && _operands.LastOrDefault() is PdfName name)
        {
            return Pattern(name.Value, resources);
        }

        return space.ToRgb(Operands());
    }

    /// <summary>
    /// A tiling pattern has no single colour to give and reads as grey. A gradient gives the
    /// colour at its middle.
    /// </summary>
    private uint Pattern(string name, PdfDict? resources)
    {
        // An unknown pattern name still yields a colour, the fallback grey, so painting goes on.
        if (_file.Dict(_file.Dict(resources?["Pattern"])?[name]) is not { } pattern)
        {
            return Grey;
        }

        if (_file.Resolve(pattern["PatternType"]) is PdfNumber type && type.Value == 1)
        {
            // A tiling pattern. Its shapes are its own and would need drawing once each.
            _doc.Warn(VectorWarning.Pattern);
            return Grey;
        }

        // Any pattern that is not type 1 is read as a shading pattern.
        _doc.Warn(VectorWarning.Gradient);
        var shading = _file.Dict(pattern["Shading"]);
        var space = Space(shading?["ColorSpace"], resources);
        // The shading's function is sampled once at GradientMiddle and converted through the
        // shading's colour space; when it yields nothing, the colour is grey.
        var at = PdfFunction.Evaluate(_file, shading?["Function"], GradientMiddle);
        return at is null ? Grey : space.ToRgb(at);
    }

    private ColorSpace Space(PdfObject? obj, PdfDict? resources, int depth = 0)
    {
        // Named and array spaces can refer to further spaces; beyond four levels the answer is
        // RGB, which also stops reference cycles.
        if (depth > 4)
        {
            return ColorSpace.Rgb;
        }

        switch (_file.Resolve(obj))
        {
            case PdfName { Value: "DeviceGray" or "G" or "CalGray" }:
                return ColorSpace.Gray;
            case PdfName { Value: "DeviceRGB" or "RGB" or "CalRGB" }:
                return ColorSpace.Rgb;
            case PdfName { Value: "DeviceCMYK" or "CMYK" }:
                return ColorSpace.Cmyk;
            case PdfName { Value: "Pattern" }:
                return new ColorSpace(ColorSpaceKind.Pattern, 0, null, ColorSpaceKind.Rgb, 0);
            // Any other name is looked up in the resources' ColorSpace dictionary and resolved
            // again one level deeper; an unknown name gives RGB.
            case PdfName name:
            {
                // A named space lives in the page's resources.
                var named = _file.Dict(resources?["ColorSpace"])?[name.Value];
                return named is null ? ColorSpace.Rgb : Space(named, resources, depth + 1);
            }
            case PdfArray { Items.Count: > 0 } array:
                return FromArray(array, resources, depth);
            default:
                return ColorSpace.Rgb;
        }
    }

    private ColorSpace FromArray(PdfArray array, PdfDict? resources, int depth)
    {
        switch (_file.Resolve(array.Items[0]) is PdfName name ? name.Value : "")
        {
            case "ICCBased":
            {
                // Only a direct N number in the profile's dictionary is read. Without it three
                // components are assumed, and counts other than 1 and 4 read as RGB.
                var components = _file.Dict(Arg(1))?["N"] is PdfNumber n ? (int)n.Value : 3;
                return components == 1 ? ColorSpace.Gray
                     : components == 4 ? ColorSpace.Cmyk
                     : ColorSpace.Rgb;
            }
            case "CalGray":
                return ColorSpace.Gray;
            case "CalRGB" or "Lab":
                // Three components, read as RGB.
                return ColorSpace.Rgb;
            case "Indexed":
                // Arguments 1 and 3 are the base space and the lookup table; argument 2 is not
                // read.
                return Indexed(Arg(1), Arg(3), resources, depth);
            case "Pattern":
                return new ColorSpace(ColorSpaceKind.Pattern, 0, null, ColorSpaceKind.Rgb, 0);
            case "DeviceN" or "Separation":
                // Argument 2 is the alternate space and argument 3 the tint transform.
                return Tint(Space(Arg(2), resources, depth + 1), Arg(3));
            default:
                return ColorSpace.Rgb;
        }

        // Defensive: a shorter array leaves the tail missing.
        PdfObject? Arg(int i) => i < array.Items.Count ? array.Items[i] : null;
    }

    private ColorSpace Indexed(PdfObject? baseSpace, PdfObject? lookup, PdfDict? resources, int depth)
    {
        var under = Space(baseSpace, resources, depth + 1);
        // A lookup given as a string or a stream supplies its bytes; anything else gives an empty
        // table.
        var bytes = _file.Resolve(lookup) is PdfString s ? s.Bytes
            : _file.Resolve(lookup) is PdfStream st ? _file.Bytes(st)
            : [];

        // The resulting space keeps only the base space's kind, not the base space itself,
        // alongside the table.
        return new ColorSpace(ColorSpaceKind.Indexed, 1, bytes, under.Kind, 0);
    }

    private ColorSpace Tint(ColorSpace alternate, PdfObject? function)
    {
        _doc.Warn(VectorWarning.SpotColor);

        // Full strength is the solid the ink actually lays down.
        var at = PdfFunction.Evaluate(_file, function, 1f);
        // The tint transform is evaluated once at full tint and the resulting colour is stored in
        // the space; when the function yields nothing, the stored colour is 0.
        return new ColorSpace(ColorSpaceKind.Tint, 1, null, ColorSpaceKind.Rgb,
            at is null ? 0 : alternate.ToRgb(at));
    }

    /// <summary>
    /// A plain value type: assigning it, pushing it for q or keeping it in RunForm copies all
    /// fields at once.
    /// </summary>
    private struct GState
    {
        public Matrix3x2 Ctm;
        public uint Fill;
        public uint Stroke;
        public float FillAlpha;
        public float StrokeAlpha;
        public float Width;
        public ColorSpace FillSpace;
        public ColorSpace StrokeSpace;
        /// <summary>
        /// Set once a clip smaller than the sheet is seen; it marks items and holds no clip shape.
        /// </summary>
        public bool Clipped;
        /// <summary>
        /// The ExtGState blend mode, Normal until a gs sets another.
        /// </summary>
        public Blend Blend;
    }
}
