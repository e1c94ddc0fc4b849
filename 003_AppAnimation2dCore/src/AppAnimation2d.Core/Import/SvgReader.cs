using System.Numerics;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// Reads an SVG into a <see cref="VectorDocument"/>: every painted shape becomes one
/// <see cref="VectorItem"/> in document space (the root viewBox mapped onto the root's size,
/// each transform and each <c>&lt;use&gt;</c> instance baked in). Paint cascades the way the
/// browser does it for the parts a stroke can carry: presentation attributes, then
/// <c>.class</c> rules, then inline style. What a stroke cannot carry is counted in the
/// document's warnings instead: a gradient reads as its middle colour, a pattern as grey, text
/// and images are left out, clip paths and masks are not applied.
/// </summary>
public static class SvgReader
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    /// <summary>Where the root element has to show up.</summary>
    private const int HeadSize = 64 * 1024;

    // Guards against degenerate or adversarial input: a chain of <use> can multiply the
    // elements it walks with every link.
    private const int MaxItems = 500000;
    private const int MaxVisits = 2000000;
    private const int MaxDepth = 256;

    // The thinnest line an item is given.
    private const float MinWidth = 0.1f;

    // What a pattern fill is painted with.
    private const uint Grey = 0xFF808080;

    /// <summary>Elements that are only drawn when something refers to them, or never.</summary>
    private static readonly HashSet<string> NotDrawn =
    [
        "defs", "symbol", "clipPath", "mask", "pattern", "marker", "linearGradient", "radialGradient",
        "style", "title", "desc", "metadata", "script", "filter", "foreignObject", "font", "font-face",
        "cursor", "view",
    ];

    /// <summary>The presentation attributes the cascade reads.</summary>
    private static readonly HashSet<string> Presentation =
    [
        "fill", "stroke", "stroke-width", "opacity", "fill-opacity", "stroke-opacity", "fill-rule",
        "display", "visibility", "clip-path", "mask", "mix-blend-mode",
    ];

    /// <summary>True when the first element of the file is an <c>&lt;svg&gt;</c>, past the XML
    /// declaration, comments and a doctype.</summary>
    public static bool LooksLikeSvg(byte[] data)
    {
        var text = Head(data);
        int at = 0;
        while (true)
        {
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
            if (at >= text.Length || text[at] != '<') return false;

            if (Skip(text, ref at, "<?", "?>") || Skip(text, ref at, "<!--", "-->")) continue;
            if (string.CompareOrdinal(text, at, "<!DOCTYPE", 0, 9) == 0)
            {
                // The internal subset may hold '>' of its own.
                int depth = 0;
                for (at += 9; at < text.Length; at++)
                {
                    if (text[at] == '[') depth++;
                    else if (text[at] == ']') depth--;
                    else if (text[at] == '>' && depth <= 0) break;
                }
                if (at >= text.Length) return false;
                at++;
                continue;
            }

            int end = at + 1;
            while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] is not ('>' or '/')) end++;
            var name = text[(at + 1)..end];
            return name == "svg" || name.EndsWith(":svg", StringComparison.Ordinal);
        }
    }

    /// <summary>The file's shapes. Malformed XML is <see cref="VectorImportError.Damaged"/>, a root
    /// that is not <c>&lt;svg&gt;</c> <see cref="VectorImportError.NotVector"/>, and a file that
    /// paints nothing <see cref="VectorImportError.Empty"/>.</summary>
    public static VectorDocument Read(byte[] data)
    {
        XDocument xml;
        try
        {
            var settings = new XmlReaderSettings
            {
                // Illustrator declares its namespaces as entities of the internal subset; an
                // external DTD is never fetched.
                DtdProcessing = DtdProcessing.Parse,
                XmlResolver = null,
                MaxCharactersFromEntities = 1_000_000,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
            };
            using var stream = new MemoryStream(data, writable: false);
            using var reader = XmlReader.Create(stream, settings);
            xml = XDocument.Load(reader);
        }
        catch (XmlException e)
        {
            throw new VectorImportException(VectorImportError.Damaged, e.Message);
        }

        if (xml.Root is not { } root || root.Name.LocalName != "svg")
            throw new VectorImportException(VectorImportError.NotVector);

        var doc = new Walker(root).Run();
        if (doc.Items.Count == 0) throw new VectorImportException(VectorImportError.Empty);
        return doc;
    }

    private static string Head(byte[] data)
    {
        int length = Math.Min(data.Length, HeadSize);
        if (length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Encoding.Unicode.GetString(data, 2, length - 2);
        if (length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(data, 2, length - 2);
        int bom = length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? 3 : 0;
        return Encoding.UTF8.GetString(data, bom, length - bom);
    }

    private static bool Skip(string text, ref int at, string open, string close)
    {
        if (string.CompareOrdinal(text, at, open, 0, open.Length) != 0) return false;
        int end = text.IndexOf(close, at + open.Length, StringComparison.Ordinal);
        at = end < 0 ? text.Length : end + close.Length;
        return true;
    }

    /// <summary>What an element inherits from the ones around it.</summary>
    private readonly record struct Context(
        Matrix3x2 Ctm, SvgPaint Paint, string? Layer, int Group, bool Clipped, Vector2 Viewport, int Depth);

    private sealed class Walker
    {
        private readonly XElement _root;
        private readonly Dictionary<string, XElement> _byId = [];
        private readonly Dictionary<string, Dictionary<string, string>> _classes = [];
        private readonly List<VectorItem> _items = [];
        private readonly Dictionary<VectorWarning, int> _warnings = [];
        private int _groups;
        private int _visits;
        private bool _stopped;

        public Walker(XElement root)
        {
            _root = root;
            foreach (var element in root.DescendantsAndSelf())
            {
                if (element.Attribute("id")?.Value is { Length: > 0 } id) _byId.TryAdd(id, element);
                if (element.Name.LocalName != "style") continue;
                foreach (var (name, props) in SvgStyle.ParseCss(element.Value))
                {
                    if (!_classes.TryGetValue(name, out var bucket)) _classes[name] = bucket = [];
                    foreach (var (prop, value) in props) bucket[prop] = value;
                }
            }
        }

        public VectorDocument Run()
        {
            // The root's size is its width and height; missing or relative, the viewBox's.
            var box = ViewBox(_root);
            float? width = Attr(_root, "width") is { } w ? SvgStyle.Length(w) : null;
            float? height = Attr(_root, "height") is { } h ? SvgStyle.Length(h) : null;
            width ??= box?.Z;
            height ??= box?.W;

            var viewport = box is { } b ? new Vector2(b.Z, b.W) : new Vector2(width ?? 0, height ?? 0);
            var ctm = box is { } vb && width is > 0 && height is > 0
                ? Fit(vb, width.Value, height.Value, Attr(_root, "preserveAspectRatio"))
                : Matrix3x2.Identity;

            var (paint, props) = Style(_root, SvgPaint.Default);
            if (!paint.Hidden)
                Children(_root, Enter(_root, props, new Context(ctm, paint, null, 0, false, viewport, 0)));

            // No size anywhere: the artwork's own extent, from the origin.
            if (width is not > 0 || height is not > 0)
            {
                var max = new Vector2(1);
                foreach (var item in _items) max = Vector2.Max(max, VectorBounds.Of(item).Max);
                width = width is > 0 ? width : max.X;
                height = height is > 0 ? height : max.Y;
            }

            var doc = new VectorDocument(width!.Value, height!.Value);
            doc.Items.AddRange(_items);
            foreach (var (warning, count) in _warnings) doc.Warnings[warning] = count;
            return doc;
        }

        private void Children(XElement parent, Context context)
        {
            foreach (var child in parent.Elements())
            {
                if (_stopped) return;
                Element(child, context);
            }
        }

        private void Element(XElement e, Context context)
        {
            if (e.Name.Namespace != Svg && e.Name.Namespace != XNamespace.None) return;
            var name = e.Name.LocalName;
            if (NotDrawn.Contains(name)) return;
            if (++_visits > MaxVisits)
            {
                Stop();
                return;
            }
            if (context.Depth >= MaxDepth)
            {
                Warn(VectorWarning.TooMany);
                return;
            }

            var (paint, props) = Style(e, context.Paint);
            if (paint.Hidden) return;

            var local = Attr(e, "transform") is { } transform ? SvgTransform.Parse(transform) : Matrix3x2.Identity;
            var inner = Enter(e, props, context with { Ctm = local * context.Ctm, Paint = paint, Depth = context.Depth + 1 });

            switch (name)
            {
                case "g" or "a":
                    Children(e, Grouped(e, inner));
                    break;
                case "switch":
                    // Only the first child a viewer understands is drawn: here, the first one.
                    if (e.Elements().FirstOrDefault(c => c.Name.Namespace == Svg || c.Name.Namespace == XNamespace.None) is { } first)
                        Element(first, Grouped(e, inner));
                    break;
                case "svg":
                    Nested(e, Position(e, inner.Viewport), Size(e, "width", inner.Viewport.X),
                        Size(e, "height", inner.Viewport.Y), Grouped(e, inner));
                    break;
                case "use":
                    Use(e, inner);
                    break;
                case "path":
                    Shape(SvgPath.Parse(Attr(e, "d") ?? ""), inner, fill: true);
                    break;
                case "rect":
                    Shape(Rect(e, inner.Viewport), inner, fill: true);
                    break;
                case "circle":
                {
                    var r = Coord(e, "r", Diagonal(inner.Viewport));
                    Shape(Ellipse(Coord(e, "cx", inner.Viewport.X), Coord(e, "cy", inner.Viewport.Y), r, r), inner, fill: true);
                    break;
                }
                case "ellipse":
                    Shape(Ellipse(Coord(e, "cx", inner.Viewport.X), Coord(e, "cy", inner.Viewport.Y),
                        Coord(e, "rx", inner.Viewport.X), Coord(e, "ry", inner.Viewport.Y)), inner, fill: true);
                    break;
                case "line":
                {
                    var v = inner.Viewport;
                    var subpaths = new List<VectorSubpath>();
                    VectorSubpath? current = null;
                    var p = new Vector2(Coord(e, "x1", v.X), Coord(e, "y1", v.Y));
                    SvgPath.Line(ref current, ref p, new Vector2(Coord(e, "x2", v.X), Coord(e, "y2", v.Y)), subpaths);
                    // A line has no inside to fill.
                    Shape(subpaths, inner, fill: false);
                    break;
                }
                case "polyline":
                    Shape(SvgPath.Parse("M" + (Attr(e, "points") ?? "")), inner, fill: true);
                    break;
                case "polygon":
                    Shape(SvgPath.Parse("M" + (Attr(e, "points") ?? "") + "Z"), inner, fill: true);
                    break;
                case "text":
                    Warn(VectorWarning.Text);
                    break;
                case "image":
                    Warn(VectorWarning.Image);
                    break;
            }
        }

        /// <summary>What an element changes for everything drawn inside it, and the warnings for
        /// what it asks that a stroke cannot do.</summary>
        private Context Enter(XElement e, Dictionary<string, string> props, Context context)
        {
            if (props.TryGetValue("clip-path", out var clip) && clip.Trim() != "none")
            {
                Warn(VectorWarning.Clip);
                context = context with { Clipped = true };
            }
            if (props.TryGetValue("mask", out var mask) && mask.Trim() != "none") Warn(VectorWarning.SoftMask);
            if (props.TryGetValue("mix-blend-mode", out var blend) && blend.Trim() != "normal") Warn(VectorWarning.BlendMode);
            return context;
        }

        /// <summary>A group of its own, and a layer when the group is one: an Inkscape layer, or
        /// a named group straight under the root (Illustrator writes its layers that way).</summary>
        private Context Grouped(XElement e, Context context)
        {
            context = context with { Group = ++_groups };
            if (e.Name.LocalName != "g") return context;

            string? layer = null;
            if (Attr(e, "groupmode") == "layer")
                layer = Attr(e, "label") ?? Attr(e, "id");
            else if (e.Parent == _root)
                layer = Attr(e, "data-name") ?? Attr(e, "label") ?? Attr(e, "id");
            return layer is { Length: > 0 } ? context with { Layer = layer } : context;
        }

        /// <summary>An <c>&lt;svg&gt;</c> inside the document (or a <c>&lt;symbol&gt;</c> a
        /// <c>&lt;use&gt;</c> draws): a new viewport at x, y, its viewBox fitted into it.</summary>
        private void Nested(XElement content, Vector2 at, float? givenWidth, float? givenHeight, Context context)
        {
            var v = context.Viewport;
            var box = ViewBox(content);
            var width = givenWidth ?? box?.Z ?? v.X;
            var height = givenHeight ?? box?.W ?? v.Y;
            if (width <= 0 || height <= 0) return;

            var fit = box is { } vb ? Fit(vb, width, height, Attr(content, "preserveAspectRatio")) : Matrix3x2.Identity;
            Children(content, context with
            {
                Ctm = fit * Matrix3x2.CreateTranslation(at) * context.Ctm,
                Viewport = box is { } b ? new Vector2(b.Z, b.W) : new Vector2(width, height),
            });
        }

        /// <summary>An instance of another element, moved by x, y. A symbol draws its children in
        /// a viewport of the use's size; anything else is drawn as itself, in the use's place.</summary>
        private void Use(XElement use, Context context)
        {
            var href = use.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value ?? "";
            if (!href.StartsWith('#') || !_byId.TryGetValue(href[1..], out var target)) return;
            // An element that holds its own use would draw itself forever.
            if (use.AncestorsAndSelf().Contains(target)) return;

            var v = context.Viewport;
            var moved = context with
            {
                Ctm = Matrix3x2.CreateTranslation(Coord(use, "x", v.X), Coord(use, "y", v.Y)) * context.Ctm,
                Group = ++_groups,
            };

            switch (target.Name.LocalName)
            {
                case "symbol" or "svg":
                {
                    var (paint, props) = Style(target, moved.Paint);
                    if (paint.Hidden) return;
                    // The use's width and height win over the target's own; the use's x, y already
                    // moved it, so a symbol's viewport starts at its origin.
                    var symbol = target.Name.LocalName == "symbol";
                    Nested(target, symbol ? Vector2.Zero : Position(target, v),
                        Size(use, "width", v.X) ?? (symbol ? null : Size(target, "width", v.X)),
                        Size(use, "height", v.Y) ?? (symbol ? null : Size(target, "height", v.Y)),
                        Enter(target, props, moved with { Paint = paint, Depth = moved.Depth + 1 }));
                    break;
                }
                default:
                    Element(target, moved);
                    break;
            }
        }

        /// <summary>The paint of an element over its parent's, with any paint server resolved to a
        /// plain colour, and the properties it was worked out from.</summary>
        private (SvgPaint Paint, Dictionary<string, string> Props) Style(XElement e, SvgPaint parent)
        {
            var props = new Dictionary<string, string>();
            foreach (var attribute in e.Attributes())
            {
                if (attribute.Name.Namespace == XNamespace.None && Presentation.Contains(attribute.Name.LocalName))
                    props[attribute.Name.LocalName] = attribute.Value;
            }
            if (Attr(e, "class") is { } classes)
            {
                foreach (var name in classes.Split(' ', '\t', '\n', '\r'))
                {
                    if (name.Length == 0 || !_classes.TryGetValue(name, out var rules)) continue;
                    foreach (var (prop, value) in rules) props[prop] = value;
                }
            }
            if (Attr(e, "style") is { } style)
            {
                foreach (var (prop, value) in SvgStyle.ParseDeclarations(style)) props[prop] = value;
            }

            var paint = SvgStyle.Apply(parent, props);
            // Resolved here, so children inherit the colour and not the reference.
            if (paint.FillRef is { } fill) paint = paint with { Fill = Server(fill), FillRef = null };
            if (paint.StrokeRef is { } stroke) paint = paint with { Stroke = Server(stroke), StrokeRef = null };
            return (paint, props);
        }

        /// <summary>A gradient as its middle colour, a pattern as grey; a reference to nothing
        /// paints nothing.</summary>
        private uint? Server(string id)
        {
            if (!_byId.TryGetValue(id, out var server)) return null;
            switch (server.Name.LocalName)
            {
                case "linearGradient" or "radialGradient":
                    Warn(VectorWarning.Gradient);
                    return SvgGradient.MiddleColor(server, _byId) ?? Grey;
                case "pattern":
                    Warn(VectorWarning.Pattern);
                    return Grey;
                default:
                    return null;
            }
        }

        /// <summary>One item for a shape: its subpaths that draw anything, taken into document
        /// space, with the paint's opacity folded into both colours.</summary>
        private void Shape(List<VectorSubpath> subpaths, Context context, bool fill)
        {
            var paint = context.Paint;
            uint? fillColour = fill && paint.Fill is { } pf ? SvgStyle.WithAlpha(pf, paint.FillOpacity) : null;
            uint? strokeColour = paint.Stroke is { } ps ? SvgStyle.WithAlpha(ps, paint.StrokeOpacity) : null;
            if (fillColour is null && strokeColour is null) return;

            var drawn = new List<VectorSubpath>(subpaths.Count);
            foreach (var sub in subpaths)
            {
                if (sub.Segments.Count > 0) drawn.Add(Transformed(sub, context.Ctm));
            }
            if (drawn.Count == 0) return;

            if (_items.Count >= MaxItems)
            {
                Stop();
                return;
            }

            if (paint.Opacity < 1f)
            {
                fillColour = fillColour is { } f ? SvgStyle.WithAlpha(f, paint.Opacity) : null;
                strokeColour = strokeColour is { } s ? SvgStyle.WithAlpha(s, paint.Opacity) : null;
            }

            // A width is transformed as well, so scale it out along with the rest.
            var m = context.Ctm;
            var scale = MathF.Sqrt(MathF.Abs(m.M11 * m.M22 - m.M12 * m.M21));

            _items.Add(new VectorItem(drawn, fillColour, strokeColour, MathF.Max(MinWidth, paint.StrokeWidth * scale),
                paint.EvenOdd, context.Layer, context.Group, context.Clipped));
        }

        private static VectorSubpath Transformed(VectorSubpath sub, Matrix3x2 m)
        {
            var result = new VectorSubpath(Vector2.Transform(sub.Start, m)) { Closed = sub.Closed };
            foreach (var s in sub.Segments)
            {
                result.Segments.Add(new VectorSegment(
                    Vector2.Transform(s.C1, m), Vector2.Transform(s.C2, m), Vector2.Transform(s.End, m), s.Curve));
            }
            return result;
        }

        /// <summary>A rectangle, its corners rounded by rx/ry (either one standing for both),
        /// at most half the side.</summary>
        private static List<VectorSubpath> Rect(XElement e, Vector2 viewport)
        {
            var subpaths = new List<VectorSubpath>();
            float x = Coord(e, "x", viewport.X), y = Coord(e, "y", viewport.Y);
            float w = Coord(e, "width", viewport.X), h = Coord(e, "height", viewport.Y);
            if (w <= 0 || h <= 0) return subpaths;

            float? rx = Attr(e, "rx") is { } ax && ax != "auto" ? Coord(e, "rx", viewport.X) : null;
            float? ry = Attr(e, "ry") is { } ay && ay != "auto" ? Coord(e, "ry", viewport.Y) : null;
            float cx = Math.Clamp(rx ?? ry ?? 0, 0, w / 2), cy = Math.Clamp(ry ?? rx ?? 0, 0, h / 2);

            VectorSubpath? current = null;
            var p = new Vector2(x + cx, y);
            SvgPath.Ensure(ref current, p, subpaths);
            void Corner(Vector2 to)
            {
                if (cx > 0 && cy > 0) SvgArc.ArcTo(ref current, ref p, cx, cy, 0, false, true, to, subpaths);
            }

            SvgPath.Line(ref current, ref p, new Vector2(x + w - cx, y), subpaths);
            Corner(new Vector2(x + w, y + cy));
            SvgPath.Line(ref current, ref p, new Vector2(x + w, y + h - cy), subpaths);
            Corner(new Vector2(x + w - cx, y + h));
            SvgPath.Line(ref current, ref p, new Vector2(x + cx, y + h), subpaths);
            Corner(new Vector2(x, y + h - cy));
            SvgPath.Line(ref current, ref p, new Vector2(x, y + cy), subpaths);
            Corner(new Vector2(x + cx, y));
            current!.Closed = true;

            // Corners as round as the side leave zero-length edges between the arcs, and square
            // ones a last edge back to the start, which closing draws anyway.
            current.Segments.RemoveAll(s => !s.Curve && s.C1 == s.End);
            if (current.Segments is [.., { Curve: false } last] && last.End == current.Start)
                current.Segments.RemoveAt(current.Segments.Count - 1);
            return subpaths;
        }

        /// <summary>An ellipse as two half arcs, clockwise from its rightmost point.</summary>
        private static List<VectorSubpath> Ellipse(float cx, float cy, float rx, float ry)
        {
            var subpaths = new List<VectorSubpath>();
            if (rx <= 0 || ry <= 0) return subpaths;

            VectorSubpath? current = null;
            var p = new Vector2(cx + rx, cy);
            SvgPath.Ensure(ref current, p, subpaths);
            SvgArc.ArcTo(ref current, ref p, rx, ry, 0, false, true, new Vector2(cx - rx, cy), subpaths);
            SvgArc.ArcTo(ref current, ref p, rx, ry, 0, false, true, new Vector2(cx + rx, cy), subpaths);
            current!.Closed = true;
            return subpaths;
        }

        /// <summary>The map from a viewBox (x, y, width, height) into a width × height viewport,
        /// as <c>preserveAspectRatio</c> asks: by default uniform, the whole box shown, centred.</summary>
        private static Matrix3x2 Fit(Vector4 box, float width, float height, string? aspect)
        {
            if (box.Z <= 0 || box.W <= 0) return Matrix3x2.Identity;
            var words = (aspect ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w != "defer").ToArray();
            var align = words.Length > 0 ? words[0] : "xMidYMid";
            float sx = width / box.Z, sy = height / box.W;

            if (align == "none")
                return Matrix3x2.CreateScale(sx, sy) * Matrix3x2.CreateTranslation(-box.X * sx, -box.Y * sy);

            var s = words.Length > 1 && words[1] == "slice" ? MathF.Max(sx, sy) : MathF.Min(sx, sy);
            float spareX = width - box.Z * s, spareY = height - box.W * s;
            float ax = align.Contains("xMid", StringComparison.Ordinal) ? spareX / 2
                : align.Contains("xMax", StringComparison.Ordinal) ? spareX : 0;
            float ay = align.Contains("YMid", StringComparison.Ordinal) ? spareY / 2
                : align.Contains("YMax", StringComparison.Ordinal) ? spareY : 0;
            return Matrix3x2.CreateScale(s) * Matrix3x2.CreateTranslation(-box.X * s + ax, -box.Y * s + ay);
        }

        /// <summary>x, y, width, height of the viewBox, or null when there is none to use.</summary>
        private static Vector4? ViewBox(XElement e)
        {
            if (Attr(e, "viewBox") is not { } text) return null;
            var n = text.Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
                .Select(SvgStyle.Number).ToArray();
            return n is [{ } x, { } y, { } w, { } h] && w > 0 && h > 0 ? new Vector4(x, y, w, h) : null;
        }

        /// <summary>A coordinate or length; a percentage of <paramref name="reference"/>, the
        /// viewport's side; missing or unreadable, 0.</summary>
        private static float Coord(XElement e, string name, float reference)
        {
            if (Attr(e, name) is not { } text) return 0;
            text = text.Trim();
            if (text.EndsWith('%')) return (SvgStyle.Number(text[..^1]) ?? 0) * reference / 100f;
            return SvgStyle.Length(text) ?? 0;
        }

        private static Vector2 Position(XElement e, Vector2 viewport) =>
            new(Coord(e, "x", viewport.X), Coord(e, "y", viewport.Y));

        /// <summary>A width or height that was written, or null for the one the content brings.</summary>
        private static float? Size(XElement e, string name, float reference) =>
            Attr(e, name) is { } text && text.Trim() != "auto" ? Coord(e, name, reference) : null;

        /// <summary>What a radius in percent is a share of: the viewport's normalized diagonal.</summary>
        private static float Diagonal(Vector2 viewport) => viewport.Length() / MathF.Sqrt(2);

        /// <summary>An attribute by its local name, whatever namespace prefix it was written with.</summary>
        private static string? Attr(XElement e, string name) =>
            e.Attribute(name)?.Value ?? e.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

        private void Warn(VectorWarning warning) => _warnings[warning] = _warnings.GetValueOrDefault(warning) + 1;

        private void Stop()
        {
            if (!_stopped) Warn(VectorWarning.TooMany);
            _stopped = true;
        }
    }
}
