namespace AppAnimation2d.Core.Nodes;

/// <summary>Qué hace un nodo de efecto.</summary>
public enum EffectKind
{
    Blur,
    Shadow,
    Glow,
    Shade,
    Fade,
    Color,
    Bloom,
    Tint,

    Drop = Shadow,
    Shading = Shade,
    Adjust = Color,
    ColorFilter = Color,
    Opacity = Fade,
}

/// <summary>Cómo desenfoca un efecto de desenfoque. Los pintores lo pasan a los shaders por número.</summary>
public enum BlurMode
{
    Gaussian,
    /// <summary>En una dirección (Angle), a lo largo de Radius.</summary>
    Directional,
    /// <summary>Hacia o desde un centro: un zoom.</summary>
    Radial,
    /// <summary>Alrededor de un centro: un giro.</summary>
    Spin,
    /// <summary>Una franja nítida y el resto desenfocado: miniatura.</summary>
    Band,
    /// <summary>El rastro del movimiento entre frames.</summary>
    Motion,
    Streak,
    None,

    // Los nombres con que la App llama a los mismos desenfoques.
    Off = None,
    Background = Gaussian,
    Linear = Directional,
    Center = Radial,
    Zoom = Radial,
    Rotational = Spin,
    Liquid = Spin,
    Focus = Band,
    Tilt = Band,
}

/// <summary>La calidad del desenfoque: Auto baja la calidad mientras se reproduce.</summary>
public enum BlurQuality
{
    Auto,
    Draft,
}

/// <summary>Las recetas de un efecto animado: entra, sale, o golpea.</summary>
public enum EffectRecipe
{
    In,
    Out,
    Impact,
}
