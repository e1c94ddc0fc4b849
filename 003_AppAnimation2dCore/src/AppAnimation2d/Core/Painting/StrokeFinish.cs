namespace AppAnimation2d.Core;

/// <summary>
/// What happens to a stroke once it is drawn, in order:
/// <list type="number">
/// <item>End cleanup</item>
/// <item>Simplify</item>
/// <item>Snap</item>
/// <item>Auto taper</item>
/// </list>
/// </summary>
public static class StrokeFinish
{
    /// <summary>Runs the steps on a finished stroke. Snapping needs a layer and is skipped without one.</summary>
    public static Stroke Apply(Stroke stroke, Layer? layer, int frame, StrokeFinishOptions options)
    {
        // End cleanup sees the raw points, before they are thinned or fitted.
        Stroke result = Simplify(Ends(stroke), options.Simplify, options.FitTolerance, options.CornerSpan);
        if (layer != null)
            result = FreehandSnap.Apply(result, FreehandSnap.Targets(layer, frame), options.Snap,
                options.SnapTolerance);
        // Erasers are never tapered.
        if (!options.AutoTaper || result.IsEraser)
            return result;

        StrokeStyle taper = AutoTaper.Suggest(result.Snapshot());
        // A new stroke is only derived when the suggested style differs; otherwise the same
        // instance comes back.
        return taper == result.Style ? result
            : result.Derive(style: taper);
    }

    /// <summary>With a fit tolerance, freehand strokes are curve-fitted; erasers, curved strokes and
    /// everything without a tolerance get their points thinned out.</summary>
    public static Stroke Simplify(Stroke stroke, bool simplify, float fitTolerance, float cornerSpan)
    {
        if (!simplify)
            return stroke;

        StrokeSnapshot snapshot = stroke.Snapshot();
        return fitTolerance > 0 && !stroke.IsEraser && !StrokeCurve.IsCurved(snapshot)
            ? stroke.WithPoints(CurveFit.Fit(snapshot, fitTolerance, cornerSpan))
            : stroke.WithPoints(StrokeSimplifier.Simplify(snapshot));
    }

    /// <summary>Tidies the stroke's ends. Erasers and paths pass through.</summary>
    public static Stroke Ends(Stroke stroke)
    {
        StrokeSnapshot snapshot = stroke.Snapshot();
        return stroke.IsEraser || StrokeCurve.IsPath(snapshot)
            ? stroke
            : stroke.WithPoints(StrokeEnds.Clean(snapshot.Points, stroke.Size));
    }
}

/// <summary>
/// FitTolerance 0 means Simplify thins points and never curve-fits.
/// </summary>
public readonly record struct StrokeFinishOptions(
    bool Simplify,
    bool Snap,
    float SnapTolerance,
    bool AutoTaper,
    float FitTolerance = 0f,
    float CornerSpan = 0f);
