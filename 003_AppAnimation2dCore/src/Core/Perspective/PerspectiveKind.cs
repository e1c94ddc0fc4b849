namespace AppAnimation2d.Core.Perspective;

/// <summary>La clase de guía de perspectiva.</summary>
public enum PerspectiveKind
{
    OnePoint,
    TwoPoint,
    ThreePoint,
    /// <summary>Ojo de pez de cuatro puntos.</summary>
    Curvilinear4,
    /// <summary>Ojo de pez de cinco puntos.</summary>
    Curvilinear5,
    Isometric,
    Infinite,

    Fisheye4 = Curvilinear4,
    FisheyeSpherical = Curvilinear5,
}

/// <summary>La forma de una familia de líneas guía; el shader la recibe por número.</summary>
public enum FamilyKind
{
    /// <summary>Líneas que convergen en un punto de fuga.</summary>
    Radial = 0,
    Parallel = 1,
    Arcs = 2,

    Converging = Radial,
}
