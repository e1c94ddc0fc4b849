using AppAnimation2d.Core;
using SkiaSharp;

namespace AppAnimation2d.Rendering;

public sealed partial class StrokeRenderer
{
    /// <summary>
    /// Fills the polygon the points trace, closed back to the first. A bucket fill bridges its holes
    /// into one outline, so it fills even-odd to leave them open; a drawn shape fills by winding.
    /// </summary>
    private void FillShape(SKCanvas canvas, PointSlice points, bool evenOdd)
    {
        _path.Rewind();
        _path.FillType = evenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
        _path.MoveTo(points[0].X, points[0].Y);
        for (int i = 1; i < points.Count; i++) _path.LineTo(points[i].X, points[i].Y);
        _path.Close();
        _paint.Style = SKPaintStyle.Fill;
        canvas.DrawPath(_path, _paint);
        _paint.Style = SKPaintStyle.Stroke;
        _path.FillType = SKPathFillType.Winding;
    }
}
