/*
 * Provides a custom cursor drawn into a 32x32 bitmap on first use and cached for later calls.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AppAnimation2d.App.Controls;

/// <summary>Cursor-tool cursor image: a kitchen knife with an orange handle.</summary>
public static class KnifeCursor
{
    private const int Size = 32;
    private static Cursor? _cursor;

    public static Cursor Get()
    {
        try
        {
            // The built cursor is cached. If building throws, a cross cursor is returned and
            // nothing is cached, so the next call tries again.
            return _cursor ??= Build();
        }
        catch (Exception)
        {
            return new Cursor(StandardCursorType.Cross);
        }
    }

    private static Cursor Build()
    {
        // At 96 DPI one drawing unit equals one pixel, so the geometry coordinates below map
        // directly onto the 32x32 grid.
        var bitmap = new RenderTargetBitmap(new PixelSize(Size, Size), new Vector(96, 96));
        using (var context = bitmap.CreateDrawingContext())
        {
            var steel = new SolidColorBrush(Color.Parse("#E6ECFA"));
            var ink = new SolidColorBrush(Color.Parse("#1B2340"));
            var pen = new Pen(ink, 1.4, lineJoin: PenLineJoin.Round);

            // Blade: tip at the bottom-left (hotspot 3,29), heel toward the top-right.
            context.DrawGeometry(steel, pen, Geometry.Parse("M3,29 L16,8 L21,12 L9,28 Z"));

            // Orange handle at the heel.
            context.DrawGeometry(new SolidColorBrush(Color.Parse("#FF8A3D")), pen,
                Geometry.Parse("M16,8 L21,12 L27,6 L23,2 Z"));
        }
        // The hotspot sits at the blade tip, so clicks land where the point is drawn.
        return new Cursor(bitmap, new PixelPoint(3, 29));
    }
}
