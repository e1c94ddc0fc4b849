namespace AppAnimation2d.Core.Rig;

/// <summary>Las articulaciones del esqueleto de plantilla (<see cref="SkeletonTemplate"/>).</summary>
public enum SkeletonJoint
{
    Pelvis,
    Chest,
    Neck,
    HeadTop,
    ShoulderLeft,
    ElbowLeft,
    WristLeft,
    ShoulderRight,
    ElbowRight,
    WristRight,
    HipLeft,
    KneeLeft,
    AnkleLeft,
    HipRight,
    KneeRight,
    AnkleRight,
}

/// <summary>La prueba de movimiento que se le hace a un títere: saludar o caminar.</summary>
public enum PoseTestKind
{
    Wave,
    Walk,
}
