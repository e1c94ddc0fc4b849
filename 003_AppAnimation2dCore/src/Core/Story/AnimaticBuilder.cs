namespace AppAnimation2d.Core.Story;

/// <summary>Turns a storyboard into a project, one layer for the sketches and one for the panel numbers.</summary>
/// <remarks>An animatic that was only said was an animatic nobody validated. Built from the vignettes it reads
/// the same as the panels, carries their order, and a toggle removes the numbers without touching either layer.
/// Keeping the numbers on their own layer is what lets it be toggled without discarding anything.</remarks>
public static class AnimaticBuilder
{
    /// <summary>
    /// Builds a new project from the storyboard of source and only reads source. When numbers is
    /// false, no badge layer is added at all.
    /// </summary>
    public static AnimationProject Build(AnimationProject source, bool numbers)
    {
        var board = source.Storyboard;
        var project = new AnimationProject(n => $"Animatic {n}") { Name = source.Name };
        project.Canvas.Resize(source.Canvas.Width, source.Canvas.Height);
        project.Canvas.SetBackground(0xFFFFFFFF);
        project.AuthorFps = source.AuthorFps;
        project.OutputFps = source.OutputFps;
        project.PerformanceProfile = source.PerformanceProfile;
        // Kept at one frame or more, so a storyboard with no frames still gives a project with a
        // frame to show.
        project.SetFrameCount(Math.Max(1, board.TotalFrames));

        var sketches = project.Layers[0];
        var badges = numbers ? project.AddLayer() : null;

        for (var i = 0; i < board.Count; i++)
        {
            var start = board.StartAt(i);
            // The end is inclusive. A panel that starts at 48 and lasts 24 frames covers frames 48
            // through 71.
            var end = start + board.Panels[i].DurationFrames - 1;
            var drawing = board.PeekDrawing(board.Panels[i].Id);
            if (drawing?.Strokes is { Count: > 0 })
                HoldDrawing(sketches, drawing.Strokes, start, end);

            if (badges is not null)
                HoldDrawing(badges, PanelNumberStrokes.For(i + 1, source.Canvas.Height), start, end);
        }

        // The built project opens with an empty history.
        project.History.Clear();
        return project;
    }

    /// <summary>A cel that is repeated frame after frame stores once with a hold, so a two-second panel is one
    /// vector cel and not hundreds of copies.</summary>
    private static void HoldDrawing(Layer layer, IReadOnlyList<Stroke> strokes, int start, int end)
    {
        layer.Cel(start).AddRange(strokes);
        // A one-frame panel has start equal to end and needs no hold.
        if (end > start) layer.Hold(start, end);
    }
}
