/*
 * Plain data for one bone: two end points and an integer parent reference.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

public readonly record struct BoneSpec(
    Vector2 Origin,
    Vector2 Tip,
    int Parent);
