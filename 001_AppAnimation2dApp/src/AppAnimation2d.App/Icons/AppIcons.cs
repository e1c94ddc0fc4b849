/*
 * Builds the application's icon set as fixed path-data strings on a 24-unit grid, using SVG-style
 * commands (M, H, V, L, C, Q, A, Z). Each glyph hands IconGlyph three strings, in the outline,
 * fill and solid order given in the class docs. An empty string leaves that layer out. Reused
 * fragments are held as consts or static readonly strings. R, C, N and J turn numbers into figures
 * and join them into one path, while Bars and Cap derive two layers from one set of figures.
 * Static fields initialise in textual order, so a static readonly fragment must sit above every
 * glyph that reads it; consts have no such constraint.
 */
using System.Globalization;

namespace AppAnimation2d.App.Icons;

/// <summary>
/// The application's icon set. Every entry is an outline layer, an optional fill layer and an optional
/// solid layer, authored on a 24×24 grid.
/// </summary>
/// <remarks>
/// <para>Path figures are generated on construction through small, private, pure helpers —
/// <see cref="R"/> (rounded rect), <see cref="C"/> (circle), <see cref="J"/> (join path figures), <see cref="N"/>
/// (InvariantCulture number, trailing zeros dropped). <see cref="IconGlyph"/> values are shared by every consumer.</para>
/// </remarks>
public static class AppIcons
{
    /// <summary>A rising S-shaped motion path.</summary>
    private const string MotionPath = "M4,19 C8.5,19 8,11.5 12,11.5 C16,11.5 15.5,5 20,5";

    /// <summary>An axis rule with one or two bars against it (align / distribute).</summary>
    private static IconGlyph Bars(string axis, string a, string b)
    {
        // The outline holds the axis rule plus both bars, the fill holds only the bars, and there
        // is no solid layer. DistributeH and DistributeV pass an empty b, so they draw a single
        // bar and their joined strings end in a trailing space.
        return new IconGlyph(J(axis, a, b), J(a, b), "");
    }

    /// <summary>A stroke cap: the open outline, closed for the fill.</summary>
    private static IconGlyph Cap(string outline)
    {
        // Appending " Z" closes the open outline back to its first point. For CapRoundStart that
        // adds the right-hand edge from 20,16 up to 20,8, which gives the fill a closed area.
        return new IconGlyph(outline, outline + " Z", "");
    }

    /// <summary>
    /// Formats a coordinate for path text with at most two decimals and no trailing zeros.
    /// InvariantCulture keeps the decimal point a '.' in every culture, because a ',' would collide
    /// with the comma that separates x from y.
    /// </summary>
    private static string N(double v)
    {
        // Examples: N(3) gives "3" and N(0.45) gives "0.45". The sum 2.8 + 3.4, which is not exact
        // in binary floating point, rounds to "6.2".
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns one closed rounded-rectangle figure with its top-left at x,y and corner radius r.
    /// The figure is traced clockwise from the end of the top-left corner. r is used as given, so
    /// it must not exceed half of w or h, or the straight runs between corners would run backwards.
    /// </summary>
    private static string R(double x, double y, double w, double h, double r)
    {
        // With a zero or negative radius the four corners are square. Film's fill, R(8, 5, 8, 14,
        // 0), gives "M8,5 H16 V19 H8 Z".
        if (r <= 0)
        {
            return $"M{N(x)},{N(y)} H{N(x + w)} V{N(y + h)} H{N(x)} Z";
        }

        // Each corner is a quarter arc: rotation 0, small-arc flag 0, sweep flag 1, which turns
        // clockwise on a y-down canvas. The same text is reused for all four corners.
        var arc = $"A{N(r)},{N(r)} 0 0 1";
        // Trace for Frame, R(3.5, 5, 17, 14, 3): M6.5,5 H17.5, arc to 20.5,8, V16, arc to 17.5,19,
        // H6.5, arc to 3.5,16, V8, arc back to 6.5,5, then Z.
        return $"M{N(x + r)},{N(y)} H{N(x + w - r)} {arc} {N(x + w)},{N(y + r)} V{N(y + h - r)} {arc} {N(x + w - r)},{N(y + h)} "
            + $"H{N(x + r)} {arc} {N(x)},{N(y + h - r)} V{N(y + r)} {arc} {N(x + r)},{N(y)} Z";
    }

    /// <summary>
    /// Returns a closed circle figure centred on cx,cy with radius r.
    /// </summary>
    private static string C(double cx, double cy, double r)
    {
        // The circle is two half-circle arcs, from the leftmost point to the rightmost and back. A
        // single arc whose start and end points are the same draws nothing in SVG path data.
        // Example: C(12, 12, 3) gives "M9,12 A3,3 0 1 0 15,12 A3,3 0 1 0 9,12 Z".
        return $"M{N(cx - r)},{N(cy)} A{N(r)},{N(r)} 0 1 0 {N(cx + r)},{N(cy)} A{N(r)},{N(r)} 0 1 0 {N(cx - r)},{N(cy)} Z";
    }

    /// <summary>
    /// Concatenates figures into one path string. Each part starts with its own M, so the parts
    /// stay separate subpaths.
    /// </summary>
    private static string J(params string[] parts)
    {
        // string.Join treats a null element as empty. A static readonly fragment read before its
        // initialiser has run is still null, so the figure would silently disappear instead of
        // throwing.
        return string.Join(' ', parts);
    }

    public static readonly IconGlyph ControlManipulator = new(J("M8.5,4.5 H15.5 M19.5,8.5 V15.5 M15.5,19.5 H8.5 M4.5,15.5 V8.5", "M8,15.5 C10,8.5 14,15.5 16,8.5"), "", J(R(2.8, 2.8, 3.4, 3.4, 0.8), R(17.8, 2.8, 3.4, 3.4, 0.8), R(17.8, 17.8, 3.4, 3.4, 0.8), R(2.8, 17.8, 3.4, 3.4, 0.8)));

    /// <summary>
    /// The closed quadrilateral is both the third outline figure and the whole fill. The two solid
    /// dots sit on its first and third vertices, 8.5,15.5 and 15.5,8.5.
    /// </summary>
    public static readonly IconGlyph ControlSelected = new(J("M4,8.5 V5.5 A1.5,1.5 0 0 1 5.5,4 H8.5 M15.5,4 H18.5 A1.5,1.5 0 0 1 20,5.5 V8.5", "M20,15.5 V18.5 A1.5,1.5 0 0 1 18.5,20 H15.5 M8.5,20 H5.5 A1.5,1.5 0 0 1 4,18.5 V15.5", "M8.5,15.5 L11,10.8 L15.5,8.5 L13.2,13 Z"), "M8.5,15.5 L11,10.8 L15.5,8.5 L13.2,13 Z", J(C(8.5, 15.5, 1.4), C(15.5, 8.5, 1.4)));

    /// <summary>
    /// The three solid dots sit on MotionPath's start point, the join between its two cubic
    /// segments, and its end point (4,19, 12,11.5 and 20,5). If MotionPath changes, the dots must
    /// move with it.
    /// </summary>
    public static readonly IconGlyph ControlShow = new(MotionPath, "", J(C(4, 19, 2), C(12, 11.5, 2), C(20, 5, 2)));

    public static readonly IconGlyph ControlHide = new("M3,9.5 C6.5,15 17.5,15 21,9.5 M6.2,13.4 L4.6,16 M12,15.1 V18.2 M17.8,13.4 L19.4,16", "", "");

    /// <summary>The project document.</summary>
    public static readonly IconGlyph ProjectFile = new("M6.5,3.5 H13.5 L18.5,8.5 V18.5 A2,2 0 0 1 16.5,20.5 H6.5 A2,2 0 0 1 4.5,18.5 V5.5 A2,2 0 0 1 6.5,3.5 Z M13.5,3.5 V8.5 H18.5", "M13.5,3.5 V8.5 H18.5 Z", "");

    /// <summary>
    /// The fill circle of radius 3 and the solid dot of radius 1.4 share the centre 12,6.5, so the
    /// solid dot sits inside the filled head.
    /// </summary>
    public static readonly IconGlyph DeformRest = new(J("M3,19 C8,12 16,12 21,19", "M12,9 V14.5"), C(12, 6.5, 3), C(12, 6.5, 1.4));

    /// <summary>A key diamond.</summary>
    private const string Diamond = "M12,3.5 L20.5,12 L12,20.5 L3.5,12 Z";

    /// <summary>The animation frame shell.</summary>
    private static readonly string Frame = R(3.5, 5, 17, 14, 3);

    /// <summary>The front square, shared by several marks.</summary>
    private static readonly string FrontSquare = R(9, 9, 11, 11, 2.5);

    /// <summary>The visible corner of a square behind <see cref="FrontSquare"/>.</summary>
    private static readonly string BackCorner = "M15,9 V6.5 A2.5,2.5 0 0 0 12.5,4 H6.5 A2.5,2.5 0 0 0 4,6.5 V12.5 A2.5,2.5 0 0 0 6.5,15 H9";

    /// <summary>The trash bin's body.</summary>
    private const string TrashBody = "M6.3,7.5 L7.2,18.3 A2.2,2.2 0 0 0 9.4,20.3 H14.6 A2.2,2.2 0 0 0 16.8,18.3 L17.7,7.5";

    /// <summary>The trash bin's lid rule and handle.</summary>
    private const string TrashLid = "M4.5,7.5 H19.5 M9.5,7.5 V5.6 A1.6,1.6 0 0 1 11.1,4 H12.9 A1.6,1.6 0 0 1 14.5,5.6 V7.5";

    /// <summary>A tilted pencil body — outline and fill share it.</summary>
    private const string PencilBody = "M5,19 L5.6,15.4 L15.2,5.8 A2,2 0 0 1 18,5.8 L18.2,6 A2,2 0 0 1 18.2,8.8 L8.6,18.4 Z";

    /// <summary>A pair of range brackets.</summary>
    private const string Brackets = "M7.5,5 H6 A1,1 0 0 0 5,6 V18 A1,1 0 0 0 6,19 H7.5 M16.5,5 H18 A1,1 0 0 1 19,6 V18 A1,1 0 0 1 18,19 H16.5";

    /// <summary>A centred X.</summary>
    private const string Cross = "M9.5,9.5 L14.5,14.5 M14.5,9.5 L9.5,14.5";

    /// <summary>The four corner ticks ("fit the stage").</summary>
    private const string Corners = "M4,9 V6.5 A2.5,2.5 0 0 1 6.5,4 H9 M15,4 H17.5 A2.5,2.5 0 0 1 20,6.5 V9 M20,15 V17.5 A2.5,2.5 0 0 1 17.5,20 H15 M9,20 H6.5 A2.5,2.5 0 0 1 4,17.5 V15";

    /// <summary>An eye outline (no pupil).</summary>
    private const string EyeShape = "M2.5,12 C5,7 8.5,5 12,5 C15.5,5 19,7 21.5,12 C19,17 15.5,19 12,19 C8.5,19 5,17 2.5,12 Z";

    /// <summary>
    /// One body shape serves as both outline part and fill for Lock and Unlock, so the two glyphs
    /// stay aligned.
    /// </summary>
    private static readonly string LockBody = R(5.5, 10.5, 13, 10, 2.6);

    /// <summary>
    /// The magnifier lens, a circle of radius 6.5 centred on 10.5,10.5, shared by the three zoom
    /// glyphs.
    /// </summary>
    private static readonly string Lens = C(10.5, 10.5, 6.5);

    /// <summary>A camera body shell (outline only).</summary>
    private static readonly string CameraBody = R(2.5, 6.5, 13, 11, 2.6);

    /// <summary>The camera's lens nose.</summary>
    private const string CameraNose = "M15.5,10.2 L20.3,7.4 A0.8,0.8 0 0 1 21.5,8.1 V15.9 A0.8,0.8 0 0 1 20.3,16.6 L15.5,13.8";

    /// <summary>A folder shell (folder-add / folder-remove add a +/– on top).</summary>
    private const string Folder = "M3,7.5 A2.5,2.5 0 0 1 5.5,5 H9.2 L11.2,7 H18.5 A2.5,2.5 0 0 1 21,9.5 V16.5 A2.5,2.5 0 0 1 18.5,19 H5.5 A2.5,2.5 0 0 1 3,16.5 Z";

    /// <summary>The image frame shell.</summary>
    private static readonly string Picture = R(3, 4.5, 18, 15, 3);

    /// <summary>A colour tile.</summary>
    private static readonly string Swatch = R(4, 4, 16, 16, 4);

    /// <summary>
    /// Teardrop whose lower part is an arc of radius 6.5 around 12,14.5, which puts its bottom at y
    /// = 21. Drop fills all of it; Opacity fills only the left half.
    /// </summary>
    private static readonly string DropShape = "M12,3.5 C12,3.5 5.5,10.3 5.5,14.5 A6.5,6.5 0 0 0 18.5,14.5 C18.5,10.3 12,3.5 12,3.5 Z";

    /// <summary>A floppy-disk shell.</summary>
    private const string Disk = "M6.5,4 H15.5 L20,8.5 V17.5 A2.5,2.5 0 0 1 17.5,20 H6.5 A2.5,2.5 0 0 1 4,17.5 V6.5 A2.5,2.5 0 0 1 6.5,4 Z";

    /// <summary>A clockwise turning arrow.</summary>
    private static readonly string TurnCw = "M20,12 A8,8 0 1 1 17.3,6 M17.8,2.4 V6.4 H13.8";

    /// <summary>A counter-clockwise turning arrow.</summary>
    private static readonly string TurnCcw = "M4,12 A8,8 0 1 0 6.7,6 M6.2,2.4 V6.4 H10.2";

    /// <summary>
    /// Closed six-sided outline reused unchanged as Hexagon's outline and fill.
    /// </summary>
    private static readonly string Hex = "M12,3 L19.8,7.5 V16.5 L12,21 L4.2,16.5 V7.5 Z";

    /// <summary>
    /// The top face of a layer stack, a closed rhombus. SingleLayer and Layers use it as outline
    /// and fill, with extra open strokes below.
    /// </summary>
    private static readonly string LayerTop = "M12,3.8 L20.5,8 L12,12.2 L3.5,8 Z";

    /// <summary>
    /// Closed palette outline shared by Palette's outline and fill layers.
    /// </summary>
    private static readonly string Palettes = "M12,3.5 C7,3.5 3.5,7 3.5,11.5 C3.5,15.5 6.5,16 8.2,15.6 C9.8,15.3 10.6,16.4 9.9,18 C9.2,19.6 10.3,20.5 12,20.5 C16.8,20.5 20.5,16.8 20.5,12 C20.5,7.2 16.8,3.5 12,3.5 Z";

    /// <summary>
    /// Solid-only glyph; outline and fill are empty.
    /// </summary>
    public static readonly IconGlyph Play = new("", "", "M8,5.8 V18.2 L18.5,12 Z");

    /// <summary>
    /// Two solid rounded bars, 3.5 wide and 13 tall, whose outer edges at 6.5 and 17.5 are
    /// symmetric about x = 12.
    /// </summary>
    public static readonly IconGlyph Pause = new("", "", J(R(6.5, 5.5, 3.5, 13, 1.2), R(14, 5.5, 3.5, 13, 1.2)));

    /// <summary>
    /// The outline bar at x = 6.5 stands just left of the solid triangle's tip at x = 10. NextFrame
    /// mirrors it about x = 12 (6.5 and 17.5, 10 and 14).
    /// </summary>
    public static readonly IconGlyph PrevFrame = new("M6.5,6 V18", "", "M17.5,6.8 V17.2 L10,12 Z");

    public static readonly IconGlyph NextFrame = new("M17.5,6 V18", "", "M6.5,6.8 V17.2 L14,12 Z");

    /// <summary>
    /// A bar plus two stacked solid triangles. LastFrame is the same layout mirrored about x = 12.
    /// </summary>
    public static readonly IconGlyph FirstFrame = new("M5.5,6 V18", "", "M12.5,6.8 V17.2 L6.8,12 Z M19,6.8 V17.2 L13.3,12 Z");

    public static readonly IconGlyph LastFrame = new("M18.5,6 V18", "", "M11.5,6.8 V17.2 L17.2,12 Z M5,6.8 V17.2 L10.7,12 Z");

    /// <summary>
    /// Record is a solid circle and RecordStop a solid rounded square; both have empty outline and
    /// fill.
    /// </summary>
    public static readonly IconGlyph Record = new("", "", C(12, 12, 5.5));

    public static readonly IconGlyph RecordStop = new("", "", R(7, 7, 10, 10, 2.2));

    /// <summary>
    /// Two open arrows, one per direction, drawn as strokes only.
    /// </summary>
    public static readonly IconGlyph Loop = new("M4.5,11.5 V10 A4,4 0 0 1 8.5,6 H19 M16,3 L19,6 L16,9 M19.5,12.5 V14 A4,4 0 0 1 15.5,18 H5 M8,21 L5,18 L8,15", "", "");

    /// <summary>
    /// A single half bracket on the left with a solid triangle pointing right. RangeOut mirrors it
    /// onto the right side.
    /// </summary>
    public static readonly IconGlyph RangeIn = new("M9,5 H6.5 A1.5,1.5 0 0 0 5,6.5 V17.5 A1.5,1.5 0 0 0 6.5,19 H9", "", "M12,8.2 V15.8 L18,12 Z");

    public static readonly IconGlyph RangeOut = new("M15,5 H17.5 A1.5,1.5 0 0 1 19,6.5 V17.5 A1.5,1.5 0 0 1 17.5,19 H15", "", "M6,8.2 V15.8 L12,12 Z");

    /// <summary>
    /// Brackets is the shared two-sided bracket, with a solid triangle placed between its sides.
    /// </summary>
    public static readonly IconGlyph RangePlay = new(Brackets, "", "M10,8.5 V15.5 L15.5,12 Z");

    /// <summary>
    /// Combines the bracket pair with the centred Cross in one outline; there is no fill or solid.
    /// </summary>
    public static readonly IconGlyph RangeClear = new(J(Brackets, Cross), "", "");

    /// <summary>A filmstrip.</summary>
    public static readonly IconGlyph Film = new(J(Frame, "M8,5 V19 M16,5 V19 M3.5,12 H8 M16,12 H20.5"), R(8, 5, 8, 14, 0), "");

    /// <summary>
    /// The clock face circle is both the first outline figure and the fill, and the hands are open
    /// strokes on top.
    /// </summary>
    public static readonly IconGlyph Clock = new(J(C(12, 12, 8.5), "M12,7.5 V12 L15,14"), C(12, 12, 8.5), "");

    /// <summary>Drawing.</summary>
    public static readonly IconGlyph Pencil = new(J(PencilBody, "M13.5,7.5 L16.5,10.5"), PencilBody, "");

    /// <summary>A flowing wave — smoothing.</summary>
    public static readonly IconGlyph Wave = new("M3,12 C6,4.5 9,4.5 12,12 C15,19.5 18,19.5 21,12", "", "");

    /// <summary>
    /// FrontSquare is the fill. The open second figure traces two sides of a square offset up and
    /// left, drawn only in outline.
    /// </summary>
    public static readonly IconGlyph Onion = new(J(FrontSquare, "M4,13 V6.5 A2.5,2.5 0 0 1 6.5,4 H13"), FrontSquare, "");

    /// <summary>
    /// Two rounded frames, 2.5–8.5 and 15.5–21.5, are both outlined and filled. Two tiny solid dots
    /// at 10.5 and 13.5 sit in the gap between them.
    /// </summary>
    public static readonly IconGlyph Inbetween = new(J(R(2.5, 6, 6, 12, 2), R(15.5, 6, 6, 12, 2)), J(R(2.5, 6, 6, 12, 2), R(15.5, 6, 6, 12, 2)), J(C(10.5, 12, 0.5), C(13.5, 12, 0.5)));

    /// <summary>
    /// Only the square is filled. The solid dot at 12,12 lies between the circle's right edge (6.5
    /// + 3.8 = 10.3) and the square's left edge at 14.
    /// </summary>
    public static readonly IconGlyph Morph = new(J(C(6.5, 12, 3.8), R(14, 8.2, 7.6, 7.6, 1.8)), R(14, 8.2, 7.6, 7.6, 1.8), C(12, 12, 0.45));

    /// <summary>
    /// Overlapping circle and square, with only the circle filled.
    /// </summary>
    public static readonly IconGlyph MorphPreview = new(J(C(9, 12, 5.5), R(10.5, 6.5, 11, 11, 2.5)), C(9, 12, 5.5), "");

    /// <summary>
    /// Frame is both outline and fill, and the plus is centred on 12,12. Frame spans y 5 to 19, so
    /// its vertical centre is also 12.
    /// </summary>
    public static readonly IconGlyph FrameAdd = new(J(Frame, "M12,9 V15 M9,12 H15"), Frame, "");

    public static readonly IconGlyph FrameClear = new(J(Frame, Cross), Frame, "");

    /// <summary>
    /// The filled narrow frame ends at x = 11, where the arrow shaft begins.
    /// </summary>
    public static readonly IconGlyph FrameExtend = new(J(R(3, 6, 8, 12, 2), "M11,12 H20 M17,9 L20,12 L17,15"), R(3, 6, 8, 12, 2), "");

    /// <summary>
    /// Two narrow filled frames at 3–8 and 16–21 leave the gap centred on x = 12 for a plus.
    /// FramesRemove shows a minus there instead.
    /// </summary>
    public static readonly IconGlyph FramesInsert = new(J(R(3, 6, 5, 12, 1.6), R(16, 6, 5, 12, 1.6), "M12,9 V15 M9,12 H15"), J(R(3, 6, 5, 12, 1.6), R(16, 6, 5, 12, 1.6)), "");

    public static readonly IconGlyph FramesRemove = new(J(R(3, 6, 5, 12, 1.6), R(16, 6, 5, 12, 1.6), "M9.5,12 H14.5"), J(R(3, 6, 5, 12, 1.6), R(16, 6, 5, 12, 1.6)), "");

    /// <summary>
    /// Key is the diamond as a solid only. KeyAdd, KeyRemove and KeyClear instead outline and fill
    /// it and add their mark as strokes.
    /// </summary>
    public static readonly IconGlyph Key = new("", "", Diamond);

    public static readonly IconGlyph KeyAdd = new(J(Diamond, "M12,8.5 V15.5 M8.5,12 H15.5"), Diamond, "");

    public static readonly IconGlyph KeyRemove = new(J(Diamond, "M8.5,12 H15.5"), Diamond, "");

    public static readonly IconGlyph KeyClear = new(J(Diamond, "M9.8,9.8 L14.2,14.2 M14.2,9.8 L9.8,14.2"), Diamond, "");

    /// <summary>
    /// The diamond fills the glyph, and the solid dot of radius 1.4 marks its centre at 12,12.
    /// </summary>
    public static readonly IconGlyph KeyRest = new(Diamond, Diamond, C(12, 12, 1.4));

    /// <summary>
    /// BackCorner starts at 15,9 and ends at 9,15, both on FrontSquare's edges, so the back square
    /// appears to pass behind the filled front one.
    /// </summary>
    public static readonly IconGlyph Copy = new(J(FrontSquare, BackCorner), FrontSquare, "");

    /// <summary>
    /// The plus is centred on 14.5,14.5, the centre of FrontSquare (9 + 11 / 2).
    /// </summary>
    public static readonly IconGlyph Duplicate = new(J(FrontSquare, BackCorner, "M14.5,12 V17 M12,14.5 H17"), FrontSquare, "");

    /// <summary>
    /// The outline is a clipboard with a gap at the top for the clip. The fill, R(5, 5, 14, 16,
    /// 2.5), covers the board behind it.
    /// </summary>
    public static readonly IconGlyph Paste = new(J("M8.8,5 H7.5 A2.5,2.5 0 0 0 5,7.5 V18.5 A2.5,2.5 0 0 0 7.5,21 H16.5 A2.5,2.5 0 0 0 19,18.5 V7.5 A2.5,2.5 0 0 0 16.5,5 H15.2", R(8.8, 3, 6.4, 4, 1.4), "M9,12 H15 M9,15.5 H13"), R(5, 5, 14, 16, 2.5), "");

    /// <summary>
    /// TrashBody is open at the top. " Z" closes it along y = 7.5, the same height as the lid rule
    /// in TrashLid.
    /// </summary>
    public static readonly IconGlyph Trash = new(J(TrashLid, TrashBody, "M10.2,11 V16.5 M13.8,11 V16.5"), TrashBody + " Z", "");

    public static readonly IconGlyph Plus = new("M12,5 V19 M5,12 H19", "", "");

    public static readonly IconGlyph Minus = new("M5,12 H19", "", "");

    public static readonly IconGlyph Close = new("M6.5,6.5 L17.5,17.5 M17.5,6.5 L6.5,17.5", "", "");

    public static readonly IconGlyph Check = new("M4.5,12.5 L9.5,17.5 L19.5,6.5", "", "");

    /// <summary>
    /// Three solid dots of radius 0.6, spaced 6 apart around the centre.
    /// </summary>
    public static readonly IconGlyph More = new("", "", J(C(6, 12, 0.6), C(12, 12, 0.6), C(18, 12, 0.6)));

    /// <summary>
    /// Each solid knob sits on one of the three track lines (y 6.5, 12, 17.5) at a different x.
    /// </summary>
    public static readonly IconGlyph Sliders = new("M4,6.5 H20 M4,12 H20 M4,17.5 H20", "", J(C(9, 6.5, 1.6), C(15, 12, 1.6), C(8, 17.5, 1.6)));

    /// <summary>
    /// Undo and RotateCcw share the TurnCcw string, and Redo and RotateCw share TurnCw, so they
    /// render identically.
    /// </summary>
    public static readonly IconGlyph Undo = new(TurnCcw, "", "");

    public static readonly IconGlyph Redo = new(TurnCw, "", "");

    public static readonly IconGlyph RotateCw = new(TurnCw, "", "");

    public static readonly IconGlyph RotateCcw = new(TurnCcw, "", "");

    /// <summary>
    /// A clockwise turning arrow with a check mark inside; strokes only.
    /// </summary>
    public static readonly IconGlyph SaveSync = new(J(TurnCw, "M8.8,12.3 L11,14.5 L15.2,10.2"), "", "");

    /// <summary>
    /// Disk is both the outline shell and the fill. The shutter and label are open strokes on top.
    /// </summary>
    public static readonly IconGlyph Bake = new(J(Disk, "M8,4 V8.5 H14 V4", "M7.5,20 V14.5 A1,1 0 0 1 8.5,13.5 H15.5 A1,1 0 0 1 16.5,14.5 V20"), Disk, "");

    /// <summary>
    /// Two upright books and one tilted, with only the first book filled.
    /// </summary>
    public static readonly IconGlyph Library = new(J(R(3, 4, 4.5, 16, 1.3), R(9, 4, 4.5, 16, 1.3), "M15,5.4 L18.6,4.5 L21.6,18.4 L18,19.3 Z"), R(3, 4, 4.5, 16, 1.3), "");

    public static readonly IconGlyph Import = new("M12,4 V14.5 M7.5,10 L12,14.5 L16.5,10 M5,19.5 H19", "", "");

    public static readonly IconGlyph Export = new("M12,14.5 V4 M7.5,8.5 L12,4 L16.5,8.5 M5,19.5 H19", "", "");

    public static readonly IconGlyph Link = new("M10,14 L14,10 M8.6,11.4 L6.9,13.1 A3.4,3.4 0 0 0 11.7,17.9 L13.4,16.2 M15.4,12.6 L17.1,10.9 A3.4,3.4 0 0 0 12.3,6.1 L10.6,7.8", "", "");

    public static readonly IconGlyph SingleLayer = new(J(LayerTop, "M3.5,14 H20.5"), LayerTop, "");

    public static readonly IconGlyph Layers = new(J(LayerTop, "M3.5,12 L12,16.2 L20.5,12", "M3.5,16 L12,20.2 L20.5,16"), LayerTop, "");

    /// <summary>
    /// The pupil circle of radius 3 is both part of the outline and the only fill. EyeOff drops the
    /// pupil and adds a diagonal slash.
    /// </summary>
    public static readonly IconGlyph Eye = new(J(EyeShape, C(12, 12, 3)), C(12, 12, 3), "");

    public static readonly IconGlyph EyeOff = new(J(EyeShape, "M4,20 L20,4"), "", "");

    /// <summary>
    /// The shackle ends at 15.5,8 and drops back into the body at 10.5. Unlock's arc stops at
    /// 15.3,6.8 without the second leg, which leaves it open. Both glyphs share the keyhole dot.
    /// </summary>
    public static readonly IconGlyph Lock = new(J(LockBody, "M8.5,10.5 V8 A3.5,3.5 0 0 1 15.5,8 V10.5"), LockBody, C(12, 15.5, 0.6));

    public static readonly IconGlyph Unlock = new(J(LockBody, "M8.5,10.5 V8 A3.5,3.5 0 0 1 15.3,6.8"), LockBody, C(12, 15.5, 0.6));

    /// <summary>
    /// The ring of radius 6 is outlined and filled. The four ticks from 3 to 6 and 18 to 21 stop
    /// outside it, and a solid dot marks the centre.
    /// </summary>
    public static readonly IconGlyph Solo = new(J(C(12, 12, 6), "M12,3 V6 M12,18 V21 M3,12 H6 M18,12 H21"), C(12, 12, 6), C(12, 12, 0.9));

    /// <summary>
    /// The fill follows the left curve of DropShape, arcs to the bottom point 12,21 and closes
    /// straight up to the tip. That fills the left half only.
    /// </summary>
    public static readonly IconGlyph Opacity = new(DropShape, "M12,3.5 C12,3.5 5.5,10.3 5.5,14.5 A6.5,6.5 0 0 0 12,21 Z", "");

    public static readonly IconGlyph Drop = new(DropShape, DropShape, "");

    public static readonly IconGlyph ChevronUp = new("M6.5,14.5 L12,9 L17.5,14.5", "", "");

    public static readonly IconGlyph ChevronDown = new("M6.5,9.5 L12,15 L17.5,9.5", "", "");

    public static readonly IconGlyph ChevronLeft = new("M14.5,6.5 L9,12 L14.5,17.5", "", "");

    public static readonly IconGlyph ChevronRight = new("M9.5,6.5 L15,12 L9.5,17.5", "", "");

    public static readonly IconGlyph ArrowLeft = new("M19,12 H5 M10.5,6.5 L5,12 L10.5,17.5", "", "");

    public static readonly IconGlyph ArrowRight = new("M5,12 H19 M13.5,6.5 L19,12 L13.5,17.5", "", "");

    public static readonly IconGlyph ArrowUp = new("M12,19 V5 M6.5,10.5 L12,5 L17.5,10.5", "", "");

    public static readonly IconGlyph ArrowDown = new("M12,5 V19 M6.5,13.5 L12,19 L17.5,13.5", "", "");

    public static readonly IconGlyph Arrange = new(J(R(3, 9.5, 6, 5, 1.5), R(15, 3.5, 6, 5, 1.5), R(15, 15.5, 6, 5, 1.5), "M9,12 H12 M12,6 V18 M12,6 H15 M12,18 H15"), R(3, 9.5, 6, 5, 1.5), "");

    public static readonly IconGlyph NodeSize = new(J(R(3, 4, 11, 7, 1.8), R(3, 14, 7, 5, 1.5), "M18,5 V19 M15.5,7.5 L18,5 L20.5,7.5 M15.5,16.5 L18,19 L20.5,16.5"), R(3, 4, 11, 7, 1.8), "");

    public static readonly IconGlyph Group = new(J(R(3, 4.5, 18, 4.5, 1.2), "M4.5,9 V18.5 A1.5,1.5 0 0 0 6,20 H18 A1.5,1.5 0 0 0 19.5,18.5 V9", R(9.5, 11.5, 5, 2.4, 1.2), "M14.5,4.5 L12,9"), "M4.5,9 H19.5 V18.5 A1.5,1.5 0 0 1 18,20 H6 A1.5,1.5 0 0 1 4.5,18.5 Z", "");

    public static readonly IconGlyph Scissors = new(J(C(6.5, 7, 2.6), C(6.5, 17, 2.6), "M8.7,8.5 L20,18.5 M8.7,15.5 L20,5.5"), J(C(6.5, 7, 2.6), C(6.5, 17, 2.6)), "");

    public static readonly IconGlyph Unplug = new(J("M2.5,12 H6 M18,12 H21.5 M12,4 V6 M12,18 V20", "M6,8 H8.5 A2,2 0 0 1 10.5,10 V14 A2,2 0 0 1 8.5,16 H6 Z", "M18,8 H15.5 A2,2 0 0 0 13.5,10 V14 A2,2 0 0 0 15.5,16 H18 Z"), J("M6,8 H8.5 A2,2 0 0 1 10.5,10 V14 A2,2 0 0 1 8.5,16 H6 Z", "M18,8 H15.5 A2,2 0 0 0 13.5,10 V14 A2,2 0 0 0 15.5,16 H18 Z"), "");

    public static readonly IconGlyph Cables = new("M3.5,6.5 C9,6.5 10,17.5 16,17.5 H20.5 M3.5,17.5 C9,17.5 10,6.5 16,6.5 H20.5", "", J(C(3.5, 6.5, 0.7), C(3.5, 17.5, 0.7), C(20.5, 6.5, 0.7), C(20.5, 17.5, 0.7)));

    /// <summary>
    /// Corners frames a small rounded square centred on 12,12. FitCenter swaps it for a filled dot.
    /// </summary>
    public static readonly IconGlyph Fit = new(J(Corners, R(8.5, 8.5, 7, 7, 1.5)), "", "");

    public static readonly IconGlyph FitCenter = new(J(Corners, C(12, 12, 2.2)), C(12, 12, 2.2), "");

    /// <summary>
    /// The handle starts at 15.3,15.3, about 6.8 from the lens centre, just outside the radius of
    /// 6.5. ZoomOut drops the vertical stroke of the plus, and ZoomSnap adds two small marks at the
    /// top right.
    /// </summary>
    public static readonly IconGlyph ZoomIn = new(J(Lens, "M15.3,15.3 L20,20 M10.5,8 V13 M8,10.5 H13"), Lens, "");

    public static readonly IconGlyph ZoomOut = new(J(Lens, "M15.3,15.3 L20,20 M8,10.5 H13"), Lens, "");

    public static readonly IconGlyph ZoomSnap = new(J(Lens, "M15.3,15.3 L20,20 M10.5,8 V13 M8,10.5 H13 M19,2.5 V5 M21.5,6.5 H19.5"), Lens, "");

    /// <summary>
    /// The two solid squares, 5–12 and 12–19, fill opposite quarters inside the outlined tile to
    /// form a checker.
    /// </summary>
    public static readonly IconGlyph Transparency = new(R(4, 4, 16, 16, 1.5), "", J("M5,5 H12 V12 H5 Z", "M12,12 H19 V19 H12 Z"));

    public static readonly IconGlyph Resize = new("M14,4 H20 V10 M20,4 L13.5,10.5 M10,20 H4 V14 M4,20 L10.5,13.5", "", "");

    public static readonly IconGlyph SafeZone = new(J(R(6.5, 2.5, 11, 19, 2.5), "M9.5,6.5 H11 M13,6.5 H14.5 M9.5,17.5 H11 M13,17.5 H14.5 M9.5,9 V11 M9.5,13 V15 M14.5,9 V11 M14.5,13 V15"), "", "");

    /// <summary>
    /// Rays fan from the vanishing point 12,8.5 on the horizon line. The fill is the triangle
    /// bounded by the outer rays, and the solid dot marks the vanishing point.
    /// </summary>
    public static readonly IconGlyph Perspective = new("M2.5,8.5 H21.5 M12,8.5 L3,20 M12,8.5 L8.5,20 M12,8.5 L15.5,20 M12,8.5 L21,20", "M12,8.5 L3,20 H21 Z", C(12, 8.5, 0.6));

    public static readonly IconGlyph Camera = new(J(CameraBody, CameraNose), CameraBody, "");

    /// <summary>
    /// The plus is centred on 9,12, the centre of CameraBody (2.5 + 13 / 2 and 6.5 + 11 / 2).
    /// </summary>
    public static readonly IconGlyph CameraAdd = new(J(CameraBody, CameraNose, "M9,9.5 V14.5 M6.5,12 H11.5"), CameraBody, "");

    /// <summary>
    /// PushIn fills only a small central square, while PullOut fills the whole outer frame. Their
    /// arrows point inwards and outwards respectively.
    /// </summary>
    public static readonly IconGlyph PushIn = new(J(R(3, 3, 18, 18, 3.5), "M7,7 L10.5,10.5 M10.5,7.5 V10.5 H7.5 M17,17 L13.5,13.5 M13.5,16.5 V13.5 H16.5"), R(9, 9, 6, 6, 1.2), "");

    public static readonly IconGlyph PullOut = new(J(R(3, 3, 18, 18, 3.5), "M10.5,10.5 L7,7 M7,10.5 V7 H10.5 M13.5,13.5 L17,17 M17,13.5 V17 H13.5"), R(3, 3, 18, 18, 3.5), "");

    public static readonly IconGlyph Dutch = new("M3.5,9 L18.5,5.5 L20.5,15 L5.5,18.5 Z", "M3.5,9 L18.5,5.5 L20.5,15 L5.5,18.5 Z", "");

    public static readonly IconGlyph Shake = new("M3,12 L6,8.5 L9,15.5 L12,6.5 L15,17.5 L18,9.5 L21,12", "", "");

    public static readonly IconGlyph Eyedropper = new(J("M15.4,4.2 A2.2,2.2 0 0 1 18.5,4.2 L19.8,5.5 A2.2,2.2 0 0 1 19.8,8.6 L17.6,10.8 L13.2,6.4 Z", "M14.3,7.5 L6.6,15.2 L5.8,18.2 L8.8,17.4 L16.5,9.7 M5.8,18.2 L4.3,19.7"), "M10.4,11.4 L6.6,15.2 L5.8,18.2 L8.8,17.4 L12.6,13.2 Z", "");

    /// <summary>
    /// The solid sun dot sits above the mountain line inside Picture, which is also the fill.
    /// </summary>
    public static readonly IconGlyph Image = new(J(Picture, "M3.5,16.5 L8.5,11.5 L12.5,15.5 L15,13 L20.5,18.5"), Picture, C(15.5, 9, 0.9));

    /// <summary>
    /// The fill closes the mountain silhouette along the frame's bottom corners with arcs of radius
    /// 3. That matches Picture's corner radius, so the fill stays inside the shell.
    /// </summary>
    public static readonly IconGlyph ImageBackground = new(J(Picture, "M3,15.5 L8,10.5 L12.5,15 M12,14.5 L15.5,11.5 L21,16.5"), "M3,15.5 L8,10.5 L12,14.5 L15.5,11.5 L21,16.5 A3,3 0 0 1 18,19.5 H6 A3,3 0 0 1 3,16.5 Z", C(16, 8, 0.8));

    /// <summary>
    /// As in ControlManipulator, the edges run through the handle centres at 5 and 19 and stop
    /// short of them. R(3.5, 3.5, 3, 3, 0.8) is centred on 5,5.
    /// </summary>
    public static readonly IconGlyph TransformBox = new("M7,5 H17 M7,19 H17 M5,7 V17 M19,7 V17", "", J(R(3.5, 3.5, 3, 3, 0.8), R(17.5, 3.5, 3, 3, 0.8), R(3.5, 17.5, 3, 3, 0.8), R(17.5, 17.5, 3, 3, 0.8)));

    public static readonly IconGlyph Scale = new(J(R(4, 13, 7, 7, 1.6), "M4,9.5 V6.5 A2.5,2.5 0 0 1 6.5,4 H17.5 A2.5,2.5 0 0 1 20,6.5 V17.5 A2.5,2.5 0 0 1 17.5,20 H14.5 M10.5,13.5 L16,8 M12,8 H16 V12"), R(4, 13, 7, 7, 1.6), "");

    /// <summary>
    /// The plus is centred on 12,13, halfway between the folder's upper edge at y 7 and its bottom
    /// at 19. FolderRemove keeps only the horizontal stroke.
    /// </summary>
    public static readonly IconGlyph FolderAdd = new(J(Folder, "M12,10.5 V15.5 M9.5,13 H14.5"), Folder, "");

    public static readonly IconGlyph FolderRemove = new(J(Folder, "M9.5,13 H14.5"), Folder, "");

    /// <summary>
    /// Four solid paint dots sit inside the filled palette shape.
    /// </summary>
    public static readonly IconGlyph Palette = new(Palettes, Palettes, J(C(8, 10, 0.6), C(12, 7.5, 0.6), C(16, 10, 0.6), C(16, 14.5, 0.6)));

    /// <summary>
    /// The plus is centred on 12,12, the centre of Swatch, which spans 4 to 20. SwatchRemove keeps
    /// only the horizontal stroke.
    /// </summary>
    public static readonly IconGlyph SwatchAdd = new(J(Swatch, "M12,8.5 V15.5 M8.5,12 H15.5"), Swatch, "");

    public static readonly IconGlyph SwatchRemove = new(J(Swatch, "M8.5,12 H15.5"), Swatch, "");

    public static readonly IconGlyph SwatchApply = new(J("M3.5,12 H13.5 M10,8.5 L13.5,12 L10,15.5", R(16.5, 4.5, 4, 15, 1.6)), R(16.5, 4.5, 4, 15, 1.6), "");

    public static readonly IconGlyph Harmony = new(J(C(12, 7.5, 3.3), C(7, 16, 3.3), C(17, 16, 3.3)), J(C(12, 7.5, 3.3), C(7, 16, 3.3), C(17, 16, 3.3)), "");

    /// <summary>
    /// "M12,17 V17.3" is a 0.3-long stroke that draws the question mark's dot.
    /// </summary>
    public static readonly IconGlyph Help = new(J(C(12, 12, 9), "M9.4,9.6 A2.7,2.7 0 1 1 13.3,12 C12.5,12.5 12,13 12,14 M12,17 V17.3"), C(12, 12, 9), "");

    /// <summary>
    /// An outer arc of radius 8 followed by an inner arc of radius 6.4 back to the start point,
    /// with opposite sweep flags. This cuts a crescent, used as both outline and fill.
    /// </summary>
    public static readonly IconGlyph Moon = new("M19.5,14.8 A8,8 0 1 1 9.2,4.5 A6.4,6.4 0 0 0 19.5,14.8 Z", "M19.5,14.8 A8,8 0 1 1 9.2,4.5 A6.4,6.4 0 0 0 19.5,14.8 Z", "");

    public static readonly IconGlyph Sun = new(J(C(12, 12, 4), "M12,2.5 V4.5 M12,19.5 V21.5 M2.5,12 H4.5 M19.5,12 H21.5 M5.3,5.3 L6.7,6.7 M17.3,17.3 L18.7,18.7 M5.3,18.7 L6.7,17.3 M17.3,6.7 L18.7,5.3"), C(12, 12, 4), "");

    public static readonly IconGlyph FeelRobotic = new("M4.5,19.5 L19.5,4.5", "", J(C(4.5, 19.5, 0.8), C(19.5, 4.5, 0.8)));

    public static readonly IconGlyph FeelOrganic = new("M4.5,19.5 C9,21 11,4 15.5,5.5 C17.5,6.2 18.5,7.5 19.5,7.5", "", J(C(4.5, 19.5, 0.8), C(19.5, 7.5, 0.8)));

    /// <summary>
    /// A large filled circle and a small solid dot side by side.
    /// </summary>
    public static readonly IconGlyph Size = new(C(15.5, 12, 5.5), C(15.5, 12, 5.5), C(5.5, 12, 1.2));

    public static readonly IconGlyph Smooth = new("M3,14 C6,6 9,6 12,12 C15,18 18,18 21,10", "", "");

    public static readonly IconGlyph Stabilizer = new("M4,19.5 L11,12 M14,7.5 C16.5,5.5 19,8.5 21,6", "", C(12.3, 10.6, 1.1));

    public static readonly IconGlyph Pressure = new(J("M4,20 L9,11 L13,15 Z", "M9,11 L17,3 L21,7 L13,15"), "M4,20 L9,11 L13,15 Z", "");

    /// <summary>
    /// The fill covers only the two pole tips, y 4.5 to 8, at the ends of both arms.
    /// </summary>
    public static readonly IconGlyph Magnet = new("M6,4.5 V12 A6,6 0 0 0 18,12 V4.5 H14.5 V12 A2.5,2.5 0 0 1 9.5,12 V4.5 Z", "M6,4.5 H9.5 V8 H6 Z M14.5,4.5 H18 V8 H14.5 Z", "");

    public static readonly IconGlyph SelectAll = new("M4,7 V5.5 A1.5,1.5 0 0 1 5.5,4 H7 M10.5,4 H13.5 M17,4 H18.5 A1.5,1.5 0 0 1 20,5.5 V7 M20,10.5 V13.5 M20,17 V18.5 A1.5,1.5 0 0 1 18.5,20 H17 M13.5,20 H10.5 M7,20 H5.5 A1.5,1.5 0 0 1 4,18.5 V17 M4,13.5 V10.5", R(4, 4, 16, 16, 1.5), "");

    /// <summary>
    /// The solid left triangle mirrors the outlined right one about the divider at x = 12 (9 with
    /// 15, 3.5 with 20.5). FlipV does the same about y = 12.
    /// </summary>
    public static readonly IconGlyph FlipH = new("M12,3.5 V20.5 M15,7 L20.5,12 L15,17 Z", "", "M9,7 L3.5,12 L9,17 Z");

    public static readonly IconGlyph FlipV = new("M3.5,12 H20.5 M7,15 L12,20.5 L17,15 Z", "", "M7,9 L12,3.5 L17,9 Z");

    /// <summary>
    /// The front square is filled, and only the visible part of the back square is stroked.
    /// SendBack reverses the roles, filling R(4, 4, 11, 11, 2.5) and stroking the front square's
    /// visible part.
    /// </summary>
    public static readonly IconGlyph BringFront = new(J(FrontSquare, "M9,15 H6.5 A2.5,2.5 0 0 1 4,12.5 V6.5 A2.5,2.5 0 0 1 6.5,4 H12.5 A2.5,2.5 0 0 1 15,6.5 V9"), FrontSquare, "");

    public static readonly IconGlyph SendBack = new(J(R(4, 4, 11, 11, 2.5), "M15,9 H17.5 A2.5,2.5 0 0 1 20,11.5 V17.5 A2.5,2.5 0 0 1 17.5,20 H11.5 A2.5,2.5 0 0 1 9,17.5 V15"), R(4, 4, 11, 11, 2.5), "");

    /// <summary>
    /// Both bars start at x = 7.5, a fixed gap right of the axis at x = 4. AlignRight ends its bars
    /// at 16.5 against the axis at 20.
    /// </summary>
    public static readonly IconGlyph AlignLeft = Bars("M4,3.5 V20.5", R(7.5, 6, 12, 4, 1.3), R(7.5, 14, 7.5, 4, 1.3));

    /// <summary>
    /// Both bars are centred on the axis: 5 + 14 / 2 = 12 and 7.5 + 9 / 2 = 12.
    /// </summary>
    public static readonly IconGlyph AlignCenterH = Bars("M12,3.5 V20.5", R(5, 6, 14, 4, 1.3), R(7.5, 14, 9, 4, 1.3));

    public static readonly IconGlyph AlignRight = Bars("M20,3.5 V20.5", R(4.5, 6, 12, 4, 1.3), R(9, 14, 7.5, 4, 1.3));

    public static readonly IconGlyph AlignTop = Bars("M3.5,4 H20.5", R(6, 7.5, 4, 12, 1.3), R(14, 7.5, 4, 7.5, 1.3));

    public static readonly IconGlyph AlignCenterV = Bars("M3.5,12 H20.5", R(6, 5, 4, 14, 1.3), R(14, 7.5, 4, 9, 1.3));

    public static readonly IconGlyph AlignBottom = Bars("M3.5,20 H20.5", R(6, 4.5, 4, 12, 1.3), R(14, 9, 4, 7.5, 1.3));

    /// <summary>
    /// A single bar, spanning 9.5 to 14.5 and centred on 12, between two axis rules.
    /// </summary>
    public static readonly IconGlyph DistributeH = Bars("M4,4 V20 M20,4 V20", R(9.5, 7, 5, 10, 1.3), "");

    public static readonly IconGlyph DistributeV = Bars("M4,4 H20 M4,20 H20", R(7, 9.5, 10, 5, 1.3), "");

    public static readonly IconGlyph Hexagon = new(Hex, Hex, "");

    /// <summary>
    /// Outline and fill share one rectangle. RectangleFill's solid is inset by 0.5 on each side,
    /// and RectangleLine keeps only the outline.
    /// </summary>
    public static readonly IconGlyph Rectangle = new(R(3.5, 5.5, 17, 13, 2), R(3.5, 5.5, 17, 13, 2), "");

    public static readonly IconGlyph RectangleFill = new("", "", R(4, 6, 16, 12, 2));

    public static readonly IconGlyph RectangleLine = new(R(3.5, 5.5, 17, 13, 2), "", "");

    /// <summary>
    /// The right half-circle arc is closed by Z straight down the centre line. That fills only the
    /// right half of the circle.
    /// </summary>
    public static readonly IconGlyph Shade = new(J(C(12, 12, 8), "M12,4 A8,8 0 0 1 12,20"), "M12,4 A8,8 0 0 1 12,20 Z", "");

    public static readonly IconGlyph Underlay = new(J(R(3.5, 5.5, 17, 13, 2), "M3.5,15 L11,8 M8,18.5 L19,8.5 M14.5,18.5 L20.5,13"), R(3.5, 5.5, 17, 13, 2), "");

    public static readonly IconGlyph Ellipse = new("M3,12 A9,7 0 1 0 21,12 A9,7 0 1 0 3,12 Z", "M3,12 A9,7 0 1 0 21,12 A9,7 0 1 0 3,12 Z", "");

    public static readonly IconGlyph Triangle = new("M12,4.5 L20.5,19 H3.5 Z", "M12,4.5 L20.5,19 H3.5 Z", "");

    public static readonly IconGlyph Star = new("M12,3 L14.6,9 L21,9.6 L16.2,13.9 L17.6,20.3 L12,17 L6.4,20.3 L7.8,13.9 L3,9.6 L9.4,9 Z", "M12,3 L14.6,9 L21,9.6 L16.2,13.9 L17.6,20.3 L12,17 L6.4,20.3 L7.8,13.9 L3,9.6 L9.4,9 Z", "");

    public static readonly IconGlyph Line = new("M4.5,19.5 L19.5,4.5", "", J(C(4.5, 19.5, 0.7), C(19.5, 4.5, 0.7)));

    public static readonly IconGlyph Polyline = new("M3.5,18 L9,8 L14,15 L20.5,5", "", J(C(9, 8, 0.6), C(14, 15, 0.6)));

    public static readonly IconGlyph PolylineSmooth = new("M3,18 C6,6 10,6 12,12 C14,18 18,18 21,6", "", "");

    /// <summary>The arc drawing tool.</summary>
    public static readonly IconGlyph Arc = new("M4,18 Q12,0 20,18", "", J(C(4, 18, 0.7), C(20, 18, 0.7)));

    /// <summary>
    /// Start caps are drawn open towards the right at x = 20; the matching end caps mirror them,
    /// open towards the left at x = 4.
    /// </summary>
    public static readonly IconGlyph CapRoundStart = Cap("M20,8 H11 A4,4 0 0 0 11,16 H20");

    public static readonly IconGlyph CapTaperStart = Cap("M20,8 C12,8 7,11 3,12 C7,13 12,16 20,16");

    public static readonly IconGlyph CapFlatStart = Cap("M20,8 H8 V16 H20");

    public static readonly IconGlyph CapRoundEnd = Cap("M4,8 H13 A4,4 0 0 1 13,16 H4");

    public static readonly IconGlyph CapTaperEnd = Cap("M4,8 C12,8 17,11 21,12 C17,13 12,16 4,16");

    public static readonly IconGlyph CapFlatEnd = Cap("M4,8 H16 V16 H4");

    /// <summary>
    /// Square caps are built directly rather than through Cap. The outline carries an extra divider
    /// stroke that the closed fill must not include.
    /// </summary>
    public static readonly IconGlyph CapSquareStart = new("M20,8 H4 V16 H20 M8,8 V16", "M20,8 H4 V16 H20 Z", "");

    public static readonly IconGlyph CapSquareEnd = new("M4,8 H20 V16 H4 M16,8 V16", "M4,8 H20 V16 H4 Z", "");

    public static readonly IconGlyph JoinRound = new("M4,20 L10,8 A2.5,2.5 0 0 1 14,8 L20,20", "", "");

    public static readonly IconGlyph JoinMiter = new("M4,20 L12,4 L20,20", "", "");

    public static readonly IconGlyph JoinBevel = new("M4,20 L10,7 H14 L20,20", "", "");

    /// <summary>The pixel eraser tool.</summary>
    public static readonly IconGlyph EraserPixel = new("M4,15 L12,5 L20,11 L13,19 H8 Z M9,10 L16,16", "M4,15 L9,10 L16,16 L13,19 H8 Z", "");

    /// <summary>The stroke eraser tool.</summary>
    public static readonly IconGlyph EraserStroke = new("M3,17 C7,6 11,20 15,10 C17,6 19,8 21,12 M4,4 L9,9 M9,4 L4,9", "", "");

    public static readonly IconGlyph KnifeTrim = new("M3,12 H21 M16,5 V19 M18,8 L21.5,4.5 M18,16 L21.5,19.5", "", "");

    public static readonly IconGlyph KnifeLine = new("M3,6 L21,18 M3,18 L21,6", "", "");

    public static readonly IconGlyph KnifeFree = new("M3,17 C6,5 10,5 12,12 C14,19 18,19 21,7", "", "");

    public static readonly IconGlyph KnifeSharpen = new("M3,12 C9,12 15,10 21,12 C15,14 9,12 3,12 Z M3,12 L8,9 M3,12 L8,15", "M3,12 C9,12 15,10 21,12 C15,14 9,12 3,12 Z", "");

    public static readonly IconGlyph SelectAnimate = new("M3,17 C8,17 8,7 13,7 M11,4 L14,7 L11,10 M16.5,12 H21 M16.5,16 H21 M16.5,20 H21", "", "");

    /// <summary>
    /// The solid handle R(10.5, 4.5, 3, 3, 0.6) is centred on 12,6, the apex of the corner.
    /// </summary>
    public static readonly IconGlyph NodeCorner = new("M4,19 L12,6 L20,19", "", R(10.5, 4.5, 3, 3, 0.6));

    /// <summary>
    /// The solid dot lies on the curve's midpoint. At t = 0.5 the cubic gives x = 12 and y = (17 +
    /// 3·5 + 3·5 + 17) / 8 = 8.
    /// </summary>
    public static readonly IconGlyph NodeSmooth = new("M3,17 C8,5 16,5 21,17", "", C(12, 8, 1));

    /// <summary>
    /// The larger centre dot at 12,12 is the midpoint of the handle line from 4,16 to 20,8, and the
    /// small dots mark its ends. NodeFree bends the line at the same centre point.
    /// </summary>
    public static readonly IconGlyph NodeSymmetric = new("M4,16 L20,8", "", J(C(12, 12, 1.1), C(4, 16, 0.7), C(20, 8, 0.7)));

    public static readonly IconGlyph NodeFree = new("M5,18 L12,12 L20,7", "", J(C(12, 12, 1.1), C(5, 18, 0.7), C(20, 7, 0.7)));

    public static readonly IconGlyph NodeAddMid = new("M3,17 H21 M12,4.5 V11 M8.8,7.8 H15.2", "", C(12, 17, 1));

    public static readonly IconGlyph NodeDelete = new(J(R(6, 6, 12, 12, 2.2), "M9.5,12 H14.5"), R(6, 6, 12, 12, 2.2), "");

    /// <summary>
    /// The large arc leaves a gap at the top between 14.2,4 and 9.8,4, and the solid dots mark
    /// those open ends. The fill is a slightly smaller full circle of radius 8.3.
    /// </summary>
    public static readonly IconGlyph PathClose = new("M14.2,4 A8.5,8.5 0 1 1 9.8,4", C(12, 12, 8.3), J(C(9.8, 4, 0.7), C(14.2, 4, 0.7)));

    public static readonly IconGlyph Tolerance = new("M3,12 L6,8 L9,14 L12,7 L15,15 L18,9 L21,12", "", "");

    public static readonly IconGlyph Simplify = new("M3,18 C5,8 7,16 9,8 C10,4 13,16 15,8 C16,4 19,14 21,6", "", "");

    public static readonly IconGlyph DeformCurve = new("M3,18 C8,2 16,22 21,6", "", J(C(3, 18, 0.7), C(21, 6, 0.7)));

    public static readonly IconGlyph DeformEnvelope = new(J(R(3.5, 3.5, 17, 17, 2), "M3.5,12 H20.5 M12,3.5 V20.5"), R(3.5, 3.5, 17, 17, 2), "");

    public static readonly IconGlyph DeformBones = new("M4,20 L8,14 L10,16 Z M10,16 L18,8 L20,4 L16,6 L8,14", "M10,16 L18,8 L20,4 L16,6 L8,14 Z", "");

    /// <summary>
    /// The dividers at 9.2 and 14.8 split the 17-wide box (3.5 to 20.5) into thirds: 3.5 + 17 / 3 ≈
    /// 9.17, rounded.
    /// </summary>
    public static readonly IconGlyph Columns = new(J(R(3.5, 4, 17, 16, 2.5), "M9.2,4 V20 M14.8,4 V20"), "", "");

    /// <summary>
    /// Same split vertically: the 16-tall box from 4 to 20 gives thirds at about 9.33 and 14.67,
    /// written as 9.3 and 14.7.
    /// </summary>
    public static readonly IconGlyph Rows = new(J(R(3.5, 4, 17, 16, 2.5), "M3.5,9.3 H20.5 M3.5,14.7 H20.5"), "", "");

    public static readonly IconGlyph MorphProximity = new(J(C(6, 18, 3), C(18, 6, 3), "M8.5,15.5 L15.5,8.5"), J(C(6, 18, 3), C(18, 6, 3)), "");

    public static readonly IconGlyph MorphOrder = new("M4,6 H8 M4,12 H8 M4,18 H8 M16,6 H20 M16,12 H20 M16,18 H20 M10,6 H14 M10,12 H14 M10,18 H14", "", "");

    public static readonly IconGlyph MorphAlign = new("M12,4 A8,8 0 1 1 4,12 M4,12 L2.5,9 M4,12 L7,10.5 M12,2.5 V6", "", "");

    public static readonly IconGlyph MorphReverse = new("M4,8.5 H18 M14.5,5 L18,8.5 L14.5,12 M20,15.5 H6 M9.5,12 L6,15.5 L9.5,19", "", "");

    public static readonly IconGlyph MorphColor = new(J(C(9, 12, 5.5), C(15, 12, 5.5)), J(C(9, 12, 5.5), C(15, 12, 5.5)), "");

    public static readonly IconGlyph MorphUnpaired = new("M3,12 H9 M12,12 H13 M16,12 H17 M20,12 H21 M6,7 V17", "", "");

    /// <summary>
    /// The fill closes the staircase down to the bottom corners at 21,20 and 3,20, which shades the
    /// area beneath the steps.
    /// </summary>
    public static readonly IconGlyph MorphStep = new("M3,18.5 H8 V12.5 H13 V6.5 H21", "M3,18.5 H8 V12.5 H13 V6.5 H21 V20 H3 Z", "");
}
