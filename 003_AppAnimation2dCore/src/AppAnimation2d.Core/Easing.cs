namespace AppAnimation2d.Core;

/// <summary>Timing curve applied to a span of time.</summary>
public enum Easing
{
    Linear,
    EaseIn,
    EaseOut,
    EaseInOut,
}

public enum EaseMode { In, Out, InOut }

public enum CurveKind { Legacy, Bezier, Power, Back, Bounce, Elastic, Table }
