using System.Numerics;

namespace AppAnimation2d.Core.Import;

/// <summary>
/// Lo que cada pieza de cada pareja muestra en cada una de las seis vistas.
///
/// Las vistas siempre se ven; lo que va cambiando es qué pieza es la que se queda delante.
/// Donde no hay nada que mostrar la figura se forma con las que se ven, y plegada asoma una
/// cinta de su propio contorno, que es la punta del abanico. Sin ese borde la pieza escondida
/// desaparecía y el paso de una vista a otra cabeceaba.
/// </summary>
public static class TurnPoses
{
    /// <summary>
    /// La pieza escondida no se esconde de verdad: se queda justo detrás del sitio que le toca
    /// y lo que pasa por encima es ella con un borde doblado, que no se distingue porque a su
    /// lado esquina con esquina y no tiene hueco por donde asomar lo que tiene debajo. Con esto
    /// la ballena detrás del pulpo se ve tal cual es, y cerca del fondo donde no cabe asomar
    /// duerme escondida, que es donde estaría la cola de la ballena.
    ///
    /// Así no hay que responder a ninguna pregunta sobre quién se oculta detrás de quién, que
    /// fue de donde salió todo lo demás que estaba mal.
    /// </summary>
    private const float BehindSupport = 0.0005f;

    /// <summary>
    /// La pieza que la deja apoyada tiene que ser bastante más grande que ella, no un poco más:
    /// el ojo de una criatura es de lo que se ve detrás de otro y tiene tantas esquinas como él,
    /// y se lo estaba llevando a él.
    /// </summary>
    private const float SupportSizeRatio = 1.5f;

    /// <param name="tracks">Del mismo tamaño que <paramref name="ring"/>, el mismo orden en
    /// todas partes: el índice de una vista es el mismo que el de la pieza suya dentro de
    /// cada una de las figuras.</param>
    public static TurnPlan Build(IReadOnlyList<TurnView> ring, IReadOnlyList<PieceTrack> tracks)
    {
        var views = ring.Count;
        var poses = new ShapePose[tracks.Count][];
        var fills = new uint[tracks.Count];

        for (int i = 0; i < tracks.Count; i++)
        {
            poses[i] = AlignShown(tracks[i]);
            // Fills come from the first view in which the track has a piece. A track with no piece
            // in any view throws here.
            fills[i] = FirstPiece(tracks[i]).Fill;
        }

        // El borde entero de cada vista, que es donde se juntan los dos, apagados o sin mirar.
        // Con él la cinta del fondo queda por debajo y a su altura en cualquier vista: lo que
        // sale es de la pieza de delante y la de atrás solo se usa para ponerse a su altura.
        var box = new (Vector2 Min, Vector2 Max)[views];
        for (int v = 0; v < views; v++)
        {
            box[v] = FigureBox(ring[v]);
        }

        // Hidden reads the aligned poses of other tracks, so every track's shown views must be set
        // before any gap is filled. Shown poses are never replaced.
        for (int i = 0; i < tracks.Count; i++)
        {
            for (int v = 0; v < views; v++)
            {
                poses[i][v] ??= Hidden(tracks, poses, i, v, box);
            }
        }

        return new TurnPlan(ring, tracks, poses, fills);
    }

    /// <summary>
    /// Las piezas que se ven, alineadas del centro al borde con el mismo criterio que en
    /// maqueta: el de las <c>translate</c> y <c>rotate</c> entre ellas.
    ///
    /// La alineación es la del inicio del trazo, que buscaba la coincidencia punto a punto y
    /// era floja: en la ballena el ojo se medía bien y la boca mal y se quedaba a medio palmo.
    /// Aquí el desfase es lo que queda de la correspondencia de la figura, del orden de un
    /// pixel, porque los tres contornos son la misma línea vista desde otro lado.
    /// </summary>
    private static ShapePose[] AlignShown(PieceTrack track)
    {
        var views = track.Pieces.Length;
        var pose = new ShapePose[views];

        Vector2[]? reference = null;
        int origin = -1;

        for (int v = 0; v < views; v++)
        {
            var piece = track.Pieces[v];
            if (piece == null) continue;

            // Each shown piece aligns to the previous shown one, skipping gaps, so the chain
            // carries across views where the track has no piece.
            var points = reference == null ? piece.Outline : Outline.Align(reference, piece.Outline, out _);
            pose[v] = new ShapePose(points, piece.Z, PoseState.Shown);
            reference = points;

            if (origin < 0) origin = v;
        }

        // With a single shown view, the origin ends up aligned to its own outline.
        if (origin < 0 || reference == null) return pose;

        // La primera se alinea con la última de la cadena y desde ella se rehacen las que la
        // siguen sin hueco, cada una con la anterior.
        pose[origin] = pose[origin] with { Points = Outline.Align(reference, pose[origin].Points, out _) };

        for (int v = origin + 1; v < views; v++)
        {
            // Re-alignment stops at the first gap. Views past it keep their first-pass alignment.
            if (pose[v] == null) break;
            pose[v] = pose[v] with { Points = Outline.Align(pose[v - 1].Points, pose[v].Points, out _) };
        }

        return pose;
    }

    /// <summary>
    /// La pieza que la deja muy pegada al fondo duerme escondida, que es donde estaría la cola
    /// de la ballena. Las colas valen como apoyo entre sí porque el borde doblado de una cae
    /// justo detrás de la otra: tapan pero no estorban, y si se tapasen se ocultaba la de
    /// delante y se veía solo una.
    /// </summary>
    private static ShapePose Hidden(IReadOnlyList<PieceTrack> tracks, ShapePose[][] poses, int i, int v, (Vector2 Min, Vector2 Max)[] figureBox)
    {
        var views = figureBox.Length;
        // near must be a view where the track has a piece. Its pose here, and its piece in
        // Support, are used without a null check.
        var near = tracks[i].Nearest(v);
        var here = poses[i][near];

        var support = Support(tracks, poses, i, near);
        var cage = support >= 0 ? Outline.Box(poses[support][near].Points) : figureBox[near];

        // This is the distance around the ring. With 6 views, near 0 and v 5 give min(5, 1) = 1,
        // so they count as adjacent.
        var around = Math.Min(Math.Abs(near - v), views - Math.Abs(near - v));
        var handOver = around == 1;
        var supportShown = support >= 0 && poses[support][v] is { State: PoseState.Shown };

        // Entre vistas contiguas la misma pieza se monta encima de sí misma alineándola, y el
        // instante en que las dos están a la vez los contornos siguen la misma curva desde
        // un sitio distinto y se cruzan en pares de lados: aspas y puntas de mentira.
        if (supportShown && handOver && !OutlineFit.AtEdge(here.Points, cage))
        {
            var weights = OutlineFit.RideWeights(here.Points, poses[support][near].Points);
            return new ShapePose(
                OutlineFit.Ride(here.Points, weights, poses[support][near].Points, poses[support][v].Points),
                here.Z,
                PoseState.Mounted);
        }

        var point = supportShown ? Outline.Box(poses[support][v].Points) : figureBox[v];
        // When the support's pose at v is not set yet, depth falls back to 0.
        var z = support >= 0 ? poses[support][v]?.Z ?? 0 : 0;

        // The folded piece sits BehindSupport below the support's depth, so it draws just behind
        // it.
        return new ShapePose(OutlineFit.Folded(here.Points, cage, point), z - BehindSupport, PoseState.Folded);
    }

    /// <summary>
    /// La pieza que la esconde en esta vista, o -1 si no hay ninguna que le sea apta.
    ///
    /// Tres requisitos y el de la caja en ambos ejes, que el que cuelga sea a la vez más
    /// pequeño y metido dentro demostró que sobra: <c>a</c> queda fuera del <c>b</c> de la
    /// segunda imagen, que a su vez va detrás del de la primera, y los tres a la vez salía así.
    /// </summary>
    private static int Support(IReadOnlyList<PieceTrack> tracks, ShapePose[][] poses, int i, int v)
    {
        var mine = tracks[i].Pieces[v]!;
        int best = -1;
        float bestArea = float.MaxValue;

        for (int k = 0; k < tracks.Count; k++)
        {
            if (k == i) continue;

            var other = tracks[k].Pieces[v];
            if (other == null) continue;
            // Only a piece with lower Z and more than 1.5 times this piece's area qualifies. For
            // an area of 10, the other needs more than 15.
            if (other.Z >= mine.Z) continue;
            if (other.Area <= mine.Area * SupportSizeRatio) continue;
            // Among the candidates the smallest area wins, so the tightest cover is taken.
            if (other.Area >= bestArea) continue;
            // This piece's centre must lie inside the other's box on both axes. Points on the edge
            // count as inside.
            if (mine.Center.X < other.Box.Min.X || mine.Center.X > other.Box.Max.X) continue;
            if (mine.Center.Y < other.Box.Min.Y || mine.Center.Y > other.Box.Max.Y) continue;

            best = k;
            bestArea = other.Area;
        }

        return best;
    }

    private static (Vector2 Min, Vector2 Max) FigureBox(TurnView view)
    {
        var min = new Vector2(float.MaxValue);
        var max = new Vector2(float.MinValue);

        foreach (var p in view.Pieces)
        {
            min = Vector2.Min(min, p.Box.Min);
            max = Vector2.Max(max, p.Box.Max);
        }

        // A view with no pieces leaves min above max and gets a zero box at the origin instead.
        return min.X <= max.X ? (min, max) : (Vector2.Zero, Vector2.Zero);
    }

    private static ViewPiece FirstPiece(PieceTrack track)
    {
        foreach (var piece in track.Pieces)
        {
            if (piece != null) return piece;
        }

        throw new InvalidOperationException("pista vacía");
    }
}
