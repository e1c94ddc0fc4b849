namespace AppAnimation2d.Core;

public enum ToolKind
{
    Brush,
    Eraser,
    Select,
    Anchor,
    Move,
    Bucket,
    Picker,
    Pen,
    Morph,
    Deform,
    Knife,
    Line,
    Rectangle,
    Ellipse,
    Triangle,
    Polygon,
    Star,
    Polyline,
    Arc,
    Pivot,
    Pencil,
    Focus,
    Width,
}
