using System;
using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Turns bone skins and bone weights into deformed points. Linear blend skinning lerps the matrices, so
/// a strongly bent bone loses volume. Dual-quaternion skinning blends rigid transforms instead.
/// </summary>
public static class Skinning {
    /// <summary>
    /// Linear blend skinning: every vertex moved by a weight-wise sum of the bone skins, taken at the
    /// vertex's rest position. <paramref name="skin"/> must hold the skins of every bone
    /// <paramref name="weights"/> indexes.
    /// </summary>
    public static void Linear(ReadOnlySpan<Vector2> rest, ReadOnlySpan<BoneWeights> weights, ReadOnlySpan<Matrix3x2> skin, Span<Vector2> destination) {
        // Rest, weights and destination are index-aligned, one entry per vertex.
        if (weights.Length != rest.Length || destination.Length != rest.Length)
            throw new ArgumentException("Vértices, pesos y destino deben tener el mismo largo.");
        for (int v = 0; v < rest.Length; v++) {
            var bind = weights[v];
            if (!bind.IsBound) { destination[v] = rest[v]; continue; } // a vertex never bound does not move
            // The matrices are summed without renormalizing, so weights summing to other than one
            // scale the point.
            var m = default(Matrix3x2);
            for (int i = 0; i < 4; i++) {
                float w = bind.Weight(i);
                // Slots with a zero or negative weight are skipped before their bone index is
                // checked.
                if (w <= 0) continue; // the unused slots hold weight zero
                int b = bind.Bone(i);
                // The unsigned compare rejects negative bone indexes as well as ones past the
                // skins.
                if ((uint)b >= (uint)skin.Length) throw new ArgumentException($"El vértice {v} usa el hueso {b}, que no existe.");
                m += skin[b] * w;
            }
            destination[v] = Vector2.Transform(rest[v], m);
        }
    }

    /// <summary>The whole frame: every vertex at its rest position, moved by the bone skins it is bound to.</summary>
    public static void Apply(DeformMesh mesh, ReadOnlySpan<Matrix3x2> skin) => Linear(mesh.Rest, mesh.Weights, skin, mesh.Current);

    /// <summary>
    /// Dual-quaternion skinning: every vertex at its rest position, carried by the blend of
    /// the rigid transforms of the bones it is bound to, so twisting does not collapse the way a
    /// matrix blend does. <paramref name="rotors"/> and <paramref name="duals"/> are working space,
    /// one pair per bone of <paramref name="skin"/>; their contents do not matter when the call starts.
    /// </summary>
    public static void DualQuaternion(ReadOnlySpan<Vector2> rest, ReadOnlySpan<BoneWeights> weights, ReadOnlySpan<Matrix3x2> skin, Span<Vector2> rotors, Span<Vector2> duals, Span<Vector2> destination) {
        if (weights.Length != rest.Length || destination.Length != rest.Length || rotors.Length < skin.Length || duals.Length < skin.Length)
            throw new ArgumentException("Vértices, pesos, destino y espacio de trabajo no encajan.");

        // The bone skins as rotor and dual: cos/sin of half the angle, and half the product of the
        // translation with the conjugate rotor.
        for (int b = 0; b < skin.Length; b++) {
            // Half the bone's angle, because the vertex is turned by the rotor twice: a 90° bone
            // gives the rotor (cos 45°, sin 45°).
            float ang = MathF.Atan2(skin[b].M12, skin[b].M11) / 2;
            rotors[b] = new(MathF.Cos(ang), MathF.Sin(ang));
            // dual = ½ · translation · conjugate(rotor). Turning it back by the rotor and doubling
            // it restores the translation.
            duals[b] = .5f * Turn(new(skin[b].M31, skin[b].M32), Conjugate(rotors[b]));
        }

        for (int v = 0; v < rest.Length; v++) {
            var bind = weights[v];
            if (!bind.IsBound) { destination[v] = rest[v]; continue; }

            // Every influence is made to turn the way of the first one's rotor, so the blend takes the
            // short way round: rotors of opposite signs are the same rotation.
            var reference = rotors[bind.Bone(0)];

            // Blend, then one normalization for the pair: dividing rotor and dual by the same length keeps
            // it a rigid transform.
            var rot = Vector2.Zero;
            var dua = Vector2.Zero;
            for (int i = 0; i < 4; i++) {
                float w = bind.Weight(i);
                if (w <= 0) continue;
                int b = bind.Bone(i);
                if ((uint)b >= (uint)skin.Length) throw new ArgumentException($"El vértice {v} usa el hueso {b}, que no existe.");
                // A rotor pointing away from the reference is negated, so opposite-sign copies of
                // one rotation add up instead of cancelling.
                float s = Vector2.Dot(rotors[b], reference) < 0 ? -w : w;
                rot += rotors[b] * s;
                dua += duals[b] * s;
            }
            float len = rot.Length();

            // A blend that cancels out leaves the vertex where rest put it.
            if (len < 1e-6f) { destination[v] = rest[v]; continue; }
            // Rotor and dual are divided by the same length, so the blend stays rigid.
            rot /= len; dua /= len;

            // The translation a dual quaternion carries: twice the dual times the rotor.
            var trans = 2 * Turn(dua, rot);
            // Two half-angle turns make the full rotation; the translation is added after. For a
            // single bone this reproduces its skin exactly.
            destination[v] = Turn(Turn(rest[v], rot), rot) + trans;
        }
    }

    /// <summary><paramref name="v"/> turned by an angle given as its cosine and sine.</summary>
    static Vector2 Turn(Vector2 v, Vector2 rotor) => new(v.X * rotor.X - v.Y * rotor.Y, v.X * rotor.Y + v.Y * rotor.X);
    /// <summary>
    /// Negating the sine reverses the turn.
    /// </summary>
    static Vector2 Conjugate(Vector2 rotor) => new(rotor.X, -rotor.Y);
}
