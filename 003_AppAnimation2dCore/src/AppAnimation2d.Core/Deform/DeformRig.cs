using System.Numerics;

namespace AppAnimation2d.Core.Deform;

/// <summary>
/// Estado vivo del rig de un grupo de trazos: el mallado del grupo, la máquina activa
/// (curva, envolvente o esqueleto) con su pipeline y su tirador de asas, y la vista previa
/// de trazos que entrega al editor. Los trazos de partida son de solo lectura para él.
/// </summary>
public sealed partial class DeformRig
{
    private readonly Dictionary<Stroke, Stroke> _preview = [];

    public DeformRig(IReadOnlyList<Stroke> strokes, RigData data, RigPose? pose = null)
    {
        Data = data;
        Group = StrokeGroupMesh.Create(strokes);
        Pipeline = new DeformPipeline(Group.Mesh);
        Dragger = new GizmoDragger();
        // Exactly one deformer is built per mode. Any mode other than Curve or Envelope goes to
        // bones.
        switch (data.Mode)
        {
            case DeformMode.Curve:
                Curve = new Deform.CurveDeformer(Group.Mesh, data.Curve, data.Options.RigidTip, data.Options.KeepLength);
                Register(Curve);
                break;
            case DeformMode.Envelope:
                var lattice = data.Lattice;
                Envelope = new FfdDeformer(Group.Mesh, new FfdLattice(lattice.Origin, lattice.Size, lattice.Columns, lattice.Rows));
                Register(Envelope);
                break;
            default:
                BuildBones(data);
                break;
        }

        // La disposición guardada vuelve a su lugar (paso 5.9c).
        if (pose is not null) ApplyPose(pose);
    }

    /// <summary>Datos de trabajo del grupo desfigurable. Es de solo lectura; rebobinar la malla no edita los datos.</summary>
    public RigData Data { get; }

    /// <summary>Mallado vivo del grupo y la vuelta del mallado a trazos hacia el editor.</summary>
    public StrokeGroupMesh Group { get; }

    /// <summary>Máquina compuesta del grupo: a ella señalan el arrastre en vivo y la estimación final.</summary>
    public DeformPipeline Pipeline { get; }

    /// <summary>Asas editables y sesión de arrastre del grupo, separadas del mallado (paso 5.8b).</summary>
    public GizmoDragger Dragger { get; }

    public CurveDeformer? Curve { get; private set; }

    public FfdDeformer? Envelope { get; private set; }

    public SkeletonDeformer? Bones { get; private set; }

    /// <summary>
    /// El marco ideal de un punto dado: el de la máquina activa (paso 6c). Lo
    /// pregunta el rig del <em>hijo</em> a la del <em>padre</em>.
    /// </summary>
    public AttachFrame AttachAt(AttachAnchor anchor)
    {
        // Curve wins over Envelope, and Envelope over Bones. With none of them set, for example in
        // bones mode with no bones, the anchor maps to itself.
        Deformer? active = (Deformer?)Curve ?? (Deformer?)Envelope ?? Bones;
        return active is null ? AttachFrame.Identity(anchor.Rest) : AttachSolver.Solve(active, anchor);
    }

    /// <summary>
    /// ¿Se ha movido el rig? El editor solo recoge la disposición de los grupos tocados.
    /// </summary>
    public bool Edited { get; private set; }

    /// <summary>Estimación vigente de este grupo, en trazos sustitutos; se rellena solo al cambiar.</summary>
    public IReadOnlyDictionary<Stroke, Stroke> Preview => _preview;

    private void Register(Deformer deformer)
    {
        Pipeline.Add(deformer);
        // The cast throws if a deformer does not implement IGizmoTarget.
        Dragger.Add((IGizmoTarget)deformer);
    }

    private void BuildBones(RigData data)
    {
        // With no bones nothing is registered, so the pipeline has no deformers and AttachAt falls
        // back to identity.
        if (data.Bones.Length == 0) return;
        var skeleton = BuildSkeleton(data.Bones);
        // Weights are assigned before the deformer that reads them is built.
        AutoWeights.Assign(Group.Mesh.Rest, skeleton, Group.Mesh.Weights, data.Options.LocalBones ? 4f : 2f);
        Bones = new SkeletonDeformer(Group.Mesh, skeleton, data.Options.KeepVolume);
        Register(Bones);
    }

    /// <summary>
    /// Esqueleto a partir de la plantilla guardada: un punto y un padre por hueso. Las
    /// longitudes y los ángulos de reposo se calculan a partir de esos puntos, lo que
    /// conserva la continuidad en cada articulación.
    /// </summary>
    internal static Skeleton BuildSkeleton(ReadOnlySpan<BoneSpec> specs)
    {
        var bones = new Bone[specs.Length];
        var worlds = new Matrix3x2[specs.Length];
        var worldAngles = new float[specs.Length];
        // A bone's parent must come earlier in specs, because its world matrix and angle are read
        // from entries already filled.
        for (int i = 0; i < bones.Length; i++)
        {
            var (head, tail, parent) = specs[i];
            var parentWorld = parent < 0 ? Matrix3x2.Identity : worlds[parent];
            // The head is stored in the parent's local space.
            Matrix3x2.Invert(parentWorld, out var parentInverse);
            float absolute = MathF.Atan2(tail.Y - head.Y, tail.X - head.X);
            // Example: a parent along +X (absolute 0) and a child from (10,0) to (10,10) give an
            // absolute angle of π/2 and a relative angle of π/2.
            float relative = absolute - (parent < 0 ? 0 : worldAngles[parent]);

            // El hueso apunta de su cabeza a su cola: longitud y dirección salen de esos dos
            // puntos, y la cadena [cola_padre → cabeza_hueso] no tiene hueso propio (paso 6a).
            bones[i] = Bone.At(parent, Vector2.Transform(head, parentInverse), relative, Vector2.Distance(head, tail));
            // In System.Numerics this local-times-parent order applies the bone first and then its
            // parent.
            worlds[i] = bones[i].RestLocal * parentWorld;
            worldAngles[i] = absolute;
        }

        return new Skeleton(bones);
    }

    private static float NormalizeAngle(float angle)
    {
        while (angle > MathF.PI) angle -= 2 * MathF.PI;
        while (angle < -MathF.PI) angle += 2 * MathF.PI;
        return angle;
    }

    public bool TryBegin(Vector2 cursor, float radius) => Dragger.TryBegin(cursor, radius);

    /// <summary>
    /// Arrastra el asa activa, marca el rig como editado y refresca la vista previa si el
    /// mallado cambió.
    /// </summary>
    public void Drag(Vector2 cursor)
    {
        // Without an active drag, nothing is marked as edited.
        if (!Dragger.IsDragging) return;
        Dragger.Drag(cursor);
        Edited = true;
        // The preview is refilled only when the pipeline actually recomposed.
        if (Pipeline.Update()) Group.FillStrokes(_preview);
    }

    /// <summary>Fin del arrastre: queda la última posición.</summary>
    public void End() => Dragger.End();

    /// <summary>Marca el rig como editado tras un cambio en sus máquinas y refresca la vista previa.</summary>
    internal void Touch()
    {
        Edited = true;
        if (Pipeline.Update()) Group.FillStrokes(_preview);
    }

    /// <summary>Aborta el arrastre y devuelve las máquinas a su última estimación.</summary>
    public void CancelDrag()
    {
        // Cancelling does not set Edited.
        Dragger.Cancel();
        if (Pipeline.Update()) Group.FillStrokes(_preview);
    }

    /// <summary>
    /// Trazos estimados por identidad del trazo de reposo. El editor los muestra en su lugar
    /// mientras el rig dura.
    /// </summary>
    public Dictionary<Stroke, Stroke> BuildStrokes() => Group.BuildStrokes();
}
