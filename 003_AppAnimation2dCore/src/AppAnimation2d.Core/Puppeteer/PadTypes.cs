namespace AppAnimation2d.Core.Puppeteer;

/// <summary>Qué clase de pad de poses es: giro de cabeza, parpadeo, mirada, o libre.</summary>
public enum PadKind
{
    Turn,
    Blink,
    Gaze,
    Free,
    // The App's name for the one-row blink pad.
    Slider = Blink,
}

/// <summary>Cómo se mezclan las poses entre las celdas del pad.</summary>
public enum PadInterpolation
{
    Linear,
    Smooth,
    Step,
}

/// <summary>Qué mueve un objetivo del pad.</summary>
public enum PadTargetKind
{
    Drawing,
    Shape,
    Controller,
    LayerRig,
    Opacity,
    Depth,
}
