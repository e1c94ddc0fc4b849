using System.Numerics;

namespace AppAnimation2d.Core;

/// <summary>
/// Cuts the part of a stroke that passes through the stroke eraser. The rest of
/// the stroke is kept: with the object eraser the whole stroke goes, but with
/// the line eraser only what it runs over.
/// </summary>
public static class LineEraser
{
	private const int Refine = 10; // bisections to place a cut on the entry and exit

	/// <summary>
	/// The stroke's pieces left over: the parts the eraser did not reach. Each
	/// piece keeps the character of the original. Null when nothing overlapped.
	/// </summary>
	public static Stroke[]? Cut (Stroke stroke, EraserPath eraser)
	{
		StrokeSnapshot snap = stroke.Snapshot ();
		StrokePoint[] flat = StrokeCurve.Flatten (snap);
		// The stroke's half-width is passed as the margin, so an eraser that only grazes the
		// painted edge still counts as touching.
		if (flat.Length == 0 || !eraser.Touches (Bounds (flat), snap.Size / 2f)) return null;

		// A closed stroke repeats its start at the end: joint erasure counts as one.
		bool loop = snap.Closed && flat.Length > 2;
		// The closing segment back to the start is only tested if the first point is repeated at
		// the end.
		if (loop && !SamePlace (flat[0], flat[^1])) flat = [.. flat, flat[0]];

		List<List<StrokePoint>> runs = Runs (flat, eraser, out bool touched);
		if (!touched) return null;
		// A loop is still a loop: erasing through the joint does not split it in
		// two. The run at the start is the end's continuation.
		if (loop && runs.Count > 1 && StartsAtBeginning (runs[0], flat[0]) && EndsAtEnd (runs[^1], flat[^1]))
		{
			// Skip(1) drops the first run's opening point, which repeats the closing point already
			// at the end of the last run.
			runs[^1].AddRange (runs[0].Skip (1));
			runs.RemoveAt (0);
		}

		List<Stroke> pieces = new ();
		foreach (List<StrokePoint> run in runs)
		{
			// Single points and slivers shorter than MinPiece are dropped rather than kept as
			// pieces.
			if (run.Count < 2 || Length (run) < MinPiece) continue;
			Stroke piece = stroke.WithPoints (new PointSlice (run.ToArray (), run.Count), false);
			// Each stays with the stroke it came from: leaving an arc at the cut
			// would turn what is left straight at its end.
			pieces.Add (CurveRestore.Piece (stroke, snap.Fill ? piece.Derive (fill: false) : piece));
		}
		return [.. pieces];
	}

	// Smaller than a dab's smallest spacing, so no visible sliver survives.
	private const float MinPiece = 0.75f;

	/// <summary>Maximal runs of the polyline not covered by the eraser.</summary>
	private static List<List<StrokePoint>> Runs (StrokePoint[] flat, EraserPath eraser, out bool touched)
	{
		List<List<StrokePoint>> runs = new ();
		List<StrokePoint>? current = null;
		touched = false;
		// Sampling every quarter radius keeps the eraser from being skipped between samples. The
		// 0.25 floor bounds the count for tiny erasers. For example, radius 8 gives step 2, and a
		// gap of 5 gives ceil(2.5) = 3 samples.
		float step = MathF.Max (0.25f, eraser.Radius / 4f);

		bool prev = eraser.Contains (Pos (flat[0]));
		touched |= prev;
		if (!prev) current = [flat[0]];

		for (int i = 1; i < flat.Length; i++)
		{
			StrokePoint a = flat[i - 1], b = flat[i];
			float gap = Vector2.Distance (Pos (a), Pos (b));
			// At least one sample is taken, even when a and b coincide and the gap is 0.
			int steps = Math.Max (1, (int)MathF.Ceiling (gap / step));
			float from = 0f;
			for (int s = 1; s <= steps; s++)
			{
				float to = (float)s / steps;
				bool now = eraser.Contains (Pos (Lerp (a, b, to)));
				if (now != prev)
				{
					StrokePoint cut = Lerp (a, b, Boundary (a, b, from, to, prev, eraser));
					if (now)
					{
						// current is non-null exactly while prev is false, so entering the eraser
						// always has an open run to close.
						current!.Add (cut);
						runs.Add (current);
						current = null;
						touched = true;
					}
					else current = [cut];
					prev = now;
				}
				from = to;
			}
			// b joins a run only while outside; inside the eraser nothing is collected.
			if (!prev) current!.Add (b);
		}
		if (current is not null) runs.Add (current);
		return runs;
	}

	/// <summary>
	/// Where along a–b the coverage changes, between t0 (same as startInside) and t1.
	/// The answer is always the side outside the eraser.
	/// </summary>
	private static float Boundary (StrokePoint a, StrokePoint b, float t0, float t1, bool startInside, EraserPath eraser)
	{
		for (int i = 0; i < Refine; i++)
		{
			float mid = (t0 + t1) / 2f;
			bool inside = eraser.Contains (Pos (Lerp (a, b, mid)));
			if (inside == startInside) t0 = mid; else t1 = mid;
		}
		// After 10 halvings the interval is 1/1024 of the sample span, and the end returned always
		// lies outside the eraser.
		return startInside ? t1 : t0;
	}

	private static StrokePoint Lerp (StrokePoint a, StrokePoint b, float t) =>
		new (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t,
			 a.Pressure + (b.Pressure - a.Pressure) * t);

	private static Vector2 Pos (StrokePoint p) => new (p.X, p.Y);

	private static bool SamePlace (StrokePoint a, StrokePoint b) =>
		MathF.Abs (a.X - b.X) < 0.001f && MathF.Abs (a.Y - b.Y) < 0.001f;

	private static bool StartsAtBeginning (List<StrokePoint> run, StrokePoint first) => SamePlace (run[0], first);
	private static bool EndsAtEnd (List<StrokePoint> run, StrokePoint last) => SamePlace (run[^1], last);

	private static float Length (List<StrokePoint> run)
	{
		float len = 0f;
		for (int i = 1; i < run.Count; i++) len += Vector2.Distance (Pos (run[i - 1]), Pos (run[i]));
		return len;
	}

	private static (Vector2 Min, Vector2 Max) Bounds (StrokePoint[] points)
	{
		Vector2 min = new (float.MaxValue), max = new (float.MinValue);
		foreach (StrokePoint p in points) { min = Vector2.Min (min, Pos (p)); max = Vector2.Max (max, Pos (p)); }
		return (min, max);
	}
}
