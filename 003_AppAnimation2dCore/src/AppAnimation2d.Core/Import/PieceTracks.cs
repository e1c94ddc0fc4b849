using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>One garment piece followed around the whole turn. A view without the piece is absent
/// (<see langword="null"/>).</summary>
public sealed class PieceTrack
{
    public PieceTrack(int views) => Pieces = new ViewPiece[views];

    public ViewPiece?[] Pieces { get; }

    public int Count
    {
        get
        {
            int n = 0;
            foreach (var piece in Pieces) if (piece is not null) n++;
            return n;
        }
    }

    /// <summary>The nearest view around the ring that holds a piece (the earlier one on a tie), or the view
    /// itself when none does.</summary>
    public int Nearest(int v)
    {
        int ringViews = Pieces.Length;
        // d = 0 tests v itself. Going to half the ring reaches every view. The backward side is
        // tried first, so it wins ties.
        for (int d = 0; d <= ringViews / 2; d++)
        {
            if (Pieces[(v - d + ringViews) % ringViews] is not null) return (v - d + ringViews) % ringViews;
            if (Pieces[(v + d) % ringViews] is not null) return (v + d) % ringViews;
        }
        return v;
    }
}

public static class PieceTracks
{
    private const float ColorLimit = 0.12f;
    private const float MaxCost = 1.2f;
    private const float MaxDistance = 0.3f;
    private const float ThinDistance = 0.08f;
    private const float MaxSizeRatio = 3f;
    private const float ThinSizeRatio = 2f;
    public const float MaxAlignCost = 0.16f; // next-view fold cost above which a move within a piece counts as a shape change

    public static List<PieceTrack> Build(IReadOnlyList<TurnView> ring)
    {
        int ringViews = ring.Count;
        var tracks = new List<PieceTrack>();
        var trackOf = new Dictionary<ViewPiece, int>();
        // Each piece of view 0 opens its own track.
        foreach (var piece in ring[0].Pieces) Start(tracks, trackOf, piece, 0, ringViews);

        for (int v = 0; v + 1 < ringViews; v++)
        {
            var claimed = new HashSet<ViewPiece>();
            foreach (var (from, to) in Match(ring[v].Pieces, ring[v + 1].Pieces))
            {
                // trackOf[from] always exists, because every piece of view v was either matched or
                // started in the previous step.
                tracks[trackOf[from]].Pieces[v + 1] = to;
                trackOf[to] = trackOf[from];
                claimed.Add(to);
            }
            foreach (var piece in ring[v + 1].Pieces)
                if (!claimed.Contains(piece)) Start(tracks, trackOf, piece, v + 1, ringViews);
        }
        // With two views the seam pair is views 1 and 0, and the forward pass has already matched
        // those. With one view the seam would pair view 0 with itself.
        if (ringViews > 2) CloseRing(ring, tracks, trackOf);
        SplitByShape(tracks);
        return tracks;
    }

    private static void Start(List<PieceTrack> tracks, Dictionary<ViewPiece, int> trackOf, ViewPiece piece, int view, int ringViews)
    {
        var track = new PieceTrack(ringViews);
        track.Pieces[view] = piece;
        trackOf[piece] = tracks.Count;
        tracks.Add(track);
    }

    /// <summary>Pairs the pieces of two consecutive views greedily by ascending cost, each piece at most once.</summary>
    public static List<(ViewPiece From, ViewPiece To)> Match(IReadOnlyList<ViewPiece> a, IReadOnlyList<ViewPiece> b)
    {
        var candidates = new List<(float Cost, int I, int J)>();
        for (int i = 0; i < a.Count; i++)
            for (int j = 0; j < b.Count; j++)
            {
                float? cost = Alike(a[i], b[j]);
                // A null cost means the pair is incompatible.
                if (cost is { } c && c <= MaxCost) candidates.Add((c, i, j));
            }
        // Greedy by cost: the cheapest pair is fixed first, even if that leaves a costlier pairing
        // elsewhere.
        candidates.Sort((p, q) => p.Cost.CompareTo(q.Cost));

        var ua = new bool[a.Count];
        var ub = new bool[b.Count];
        var pairs = new List<(ViewPiece, ViewPiece)>();
        foreach (var (_, i, j) in candidates)
            if (!ua[i] && !ub[j])
            {
                ua[i] = ub[j] = true;
                pairs.Add((a[i], b[j]));
            }
        return pairs;
    }

    private static float? Alike(ViewPiece a, ViewPiece b)
    {
        float colour = ColorDistance(a.Fill, b.Fill);
        if (colour > ColorLimit) return null;
        // The area is floored so a zero area cannot divide by zero. The ratio is always at least
        // 1. Areas 2 and 5 give 2.5, which passes unless either piece is elongated (limit 2).
        float spanRatio = MathF.Max(a.Area, b.Area) / MathF.Max(1e-9f, MathF.Min(a.Area, b.Area));
        float distance = Vector2.Distance(a.Center, b.Center);
        bool thin = a.Elongated || b.Elongated;
        if (spanRatio >= (thin ? ThinSizeRatio : MaxSizeRatio) || distance >= (thin ? ThinDistance : MaxDistance)) return null;
        float centerX = MathF.Abs(a.Center.X - b.Center.X), centerY = MathF.Abs(a.Center.Y - b.Center.Y);
        // A vertical offset costs 2.5 times a horizontal one, and equal areas add nothing. Colour
        // 0.05, dx 0.1, dy 0.02 and equal areas give 0.2 + 0.12 + 0.06 = 0.38.
        return colour * 4 + centerX * 1.2f + centerY * 3 + MathF.Log(spanRatio) * 0.35f;
    }

    /// <summary>Joins tracks across the seam between the last and the first view, when the two tracks share no
    /// view, so no track ever holds two pieces of one view.</summary>
    private static void CloseRing(IReadOnlyList<TurnView> ring, List<PieceTrack> tracks, Dictionary<ViewPiece, int> trackOf)
    {
        int last = ring.Count - 1;
        foreach (var (from, to) in Match(ring[last].Pieces, ring[0].Pieces))
        {
            int fi = trackOf[from], ti = trackOf[to];
            // Both ends are already in one track.
            if (fi == ti) continue;
            bool disjoint = true;
            for (int v = 0; v < ring.Count; v++)
                if (tracks[fi].Pieces[v] is not null && tracks[ti].Pieces[v] is not null) disjoint = false;
            if (!disjoint) continue;
            for (int v = 0; v < ring.Count; v++)
                if (tracks[ti].Pieces[v] is { } piece)
                {
                    tracks[fi].Pieces[v] = piece;
                    tracks[ti].Pieces[v] = null;
                    trackOf[piece] = fi;
                }
        }
        // Tracks emptied by a merge are dropped.
        tracks.RemoveAll(t => t.Count == 0);
    }

    /// <summary>
    /// Splits a track where two consecutive outlines align at a cost above <see cref="MaxAlignCost"/>; the
    /// rest of the track from that view on becomes a new track.
    /// </summary>
    private static void SplitByShape(List<PieceTrack> tracks)
    {
        for (int index = 0; index < tracks.Count; index++)
        {
            var pieces = tracks[index].Pieces;
            // The walk begins where the track resumes after a gap, so a run crossing the seam is
            // read as one.
            int start = FirstView(pieces);
            int cut = -1;
            Vector2[]? previous = null;
            for (int k = 0; k < pieces.Length && cut < 0; k++)
            {
                int v = (start + k) % pieces.Length;
                var p = pieces[v];
                // A gap resets the comparison, so pieces on either side of it are never aligned
                // with each other.
                if (p is null) { previous = null; continue; }
                if (previous is null) { previous = p.Outline; continue; }
                Outline.Align(previous, p.Outline, out float cost);
                if (cost <= MaxAlignCost) { previous = p.Outline; continue; }
                // cut counts steps from start and is not a view index.
                cut = k;
            }
            // A whole ring whose one change is the one it starts at is cut again at the seam, or halfway round
            // when that change is the seam itself.
            if (cut < 0 && pieces.Length > 2 && Array.TrueForAll(pieces, p => p is not null))
            {
                Outline.Align(pieces[(start + pieces.Length - 1) % pieces.Length]!.Outline, pieces[start]!.Outline, out float wrap);
                // With 8 views and start 3, cut is 5 and the split takes views 0..2. With start 0,
                // cut is 4 and the split takes views 4..7.
                if (wrap > MaxAlignCost) cut = start == 0 ? pieces.Length / 2 : pieces.Length - start;
            }
            if (cut < 0) continue;
            var split = new PieceTrack(pieces.Length);
            for (int w = cut; w < pieces.Length; w++)
            {
                int u = (start + w) % pieces.Length;
                split.Pieces[u] = pieces[u];
                pieces[u] = null;
            }
            // tracks.Count is re-read each pass, so the new track is itself checked for further
            // changes.
            tracks.Add(split);
        }
    }

    private static int FirstView(ViewPiece?[] pieces)
    {
        int n = pieces.Length;
        for (int v = 0; v < n; v++)
            if (pieces[v] is not null && pieces[(v + n - 1) % n] is null) return v;
        // There is no gap: either the track is empty or it fills every view.
        if (n == 0 || pieces[0] is null) return 0;
        for (int v = 0; v < n; v++)
        {
            Outline.Align(pieces[(v + n - 1) % n]!.Outline, pieces[v]!.Outline, out float cost);
            if (cost > MaxAlignCost) return v;
        }
        return 0;
    }

    private static float ColorDistance(uint p, uint q)
    {
        float dr = (int)(p >> 16 & 0xFF) - (int)(q >> 16 & 0xFF);
        float dg = (int)(p >> 8 & 0xFF) - (int)(q >> 8 & 0xFF);
        float db = (int)(p & 0xFF) - (int)(q & 0xFF);
        // 441 is about the largest RGB distance (black to white), so the result runs from 0 to
        // about 1. ColorLimit 0.12 is roughly 53 units.
        return MathF.Sqrt(dr * dr + dg * dg + db * db) / 441f;
    }
}
