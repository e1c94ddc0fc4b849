/*
 * Deform modes and turn shapes with alias names, and a gizmo target: TryHit yields the handle id
 * that GetHandle and DragTo take.
 */
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

public enum DeformMode { Curve, Envelope, Bones, Lattice = Envelope, Skeleton = Bones }

public interface IGizmoTarget
{
    bool TryHit(Vector2 cursor, float radius, out int handleId, out float distance);

    Vector2 GetHandle(int handleId);

    void DragTo(int handleId, Vector2 world);
}

public enum TurnShape { Plane, Cylinder, Flat = Plane, Pin = Plane, Flex = Cylinder }
