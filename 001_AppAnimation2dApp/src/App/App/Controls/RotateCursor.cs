using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AppAnimation2d.App.Controls;

/// The custom cursor for dragging a rotation: a light arc in a dark casing,
/// with an arrow point at each open end. Built once; if it cannot be built,
/// the plain hand cursor is used instead.
public static class RotateCursor
{
	private const int Size = 32;
	private static Cursor? _cursor;

	public static Cursor Get()
	{
		// A failed build leaves the cache empty, so later calls try again and fall back to a new
		// hand cursor each time.
		try { return _cursor ??= Build(); }
		catch (Exception) { return new Cursor(StandardCursorType.Hand); }
	}

	private static Cursor Build()
	{
		// An arc over the top, open below, with an arrow point under each
		// end. A light body over a dark casing keeps it visible on both light
		// and dark surfaces.
		var bitmap = new RenderTargetBitmap(
			new PixelSize(Size, Size), new Vector(96, 96));

		using (var g = bitmap.CreateDrawingContext())
		{
			Geometry ring = Geometry.Parse("M7,20 A11,11 0 0 1 25,20");
			// Two arrow points, one at each open end of the arc.
			Geometry arrows = Geometry.Parse(
				"M3,17 L7,23 L11,17 Z M21,17 L25,23 L29,17 Z");

			var casing = new Pen(
				new SolidColorBrush(Color.Parse("#1B2340")), 4.6,
				lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter, miterLimit: 10);
			var body = new SolidColorBrush(Color.Parse("#F2F5FC"));

			// Casing first, then the light body on top of it.
			g.DrawGeometry(null, casing, ring);
			g.DrawGeometry(body, new Pen(casing.Brush, 1.4,
				lineCap: PenLineCap.Flat, lineJoin: PenLineJoin.Round, miterLimit: 10), arrows);
			// The 2.0 body over the 4.6 casing leaves a dark edge of (4.6 - 2.0) / 2 = 1.3 pixels
			// each side.
			g.DrawGeometry(null, new Pen(body, 2.0,
				lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Miter, miterLimit: 10), ring);
		}

		// The hotspot sits at the centre of the bitmap.
		return new Cursor(bitmap, new PixelPoint(16, 16));
	}
}
