namespace AppAnimation2d.Core;

/// <summary>Timing curve applied to a span of time.</summary>
public enum Easing
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,

    // The names the App's inspector and morph options give the same curves.
    In = EaseIn,
    Out = EaseOut,
    InOut = EaseInOut,
    /// <summary>
    /// In, Out, InOut and Smooth share values with the Ease names, so a switch can hold only one
    /// case for each curve.
    /// </summary>
    Smooth = EaseInOut,
}

public enum EaseMode { In, Out, InOut }

public enum CurveKind { Legacy, Bezier, Power, Back, Bounce, Elastic, Table }
