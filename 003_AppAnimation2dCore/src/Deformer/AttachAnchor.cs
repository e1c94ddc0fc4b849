using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// A point that belongs to an image and rides a character's body: a stain on a
/// sleeve, a polka dot on a shirt, a pattern that has to stay with the limb it
/// was put on.
///
/// It lives in the image's rest space. <see cref="Bone"/> is the bone handed to
/// the deformer when the point is carried; it is -1 unless one is chosen.
/// </summary>
public readonly record struct AttachAnchor(Vector2 Rest, int Bone = -1);
