using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace AppAnimation2d.Core.Nodes;

/// <summary>
///     A transform and an opacity applied ahead of drawn items, through their effect and
///     mask groups.
/// </summary>
public readonly record struct OrchestratorLook(Matrix3x2 Matrix, float Opacity) : IEquatable<OrchestratorLook>
{
    /// <summary>The change with nothing to say: identity and fully present.</summary>
    public static OrchestratorLook None { get; } = new(Matrix3x2.Identity, 1f);

    /// <summary>True exactly when <see cref="Apply" /> returns its argument.</summary>
    public bool IsNone => Matrix.IsIdentity && Opacity >= 1f;

    /// <summary>One item with the change ahead of it; identity and full opacity pass through.</summary>
    public DrawItem Apply(DrawItem item)
    {
        var moved = Matrix.IsIdentity ? item : Moved(item, Matrix);
        // An opacity above one is treated like one, so Apply never brightens.
        return Opacity >= 1f ? moved : Faded(moved, Opacity);
    }

    /// <summary>The matrix alone, applied through effect and mask groups to every item inside them.</summary>
    public static DrawItem Moved(DrawItem item, Matrix3x2 m)
    {
        switch (item)
        {
            case EffectItem e:
                var contained = e.Group with
                {
                    Content = Array.ConvertAll(e.Group.Content, inner => Moved(inner, m))
                };
                return e with { Group = contained };
            // Content and matte are moved by the same matrix, so the mask stays aligned with what
            // it masks.
            case MaskedItem masked:
                var content = masked.Group with
                {
                    Content = Array.ConvertAll(masked.Group.Content, inner => Moved(inner, m)),
                    Matte = Array.ConvertAll(masked.Group.Matte, inner => Moved(inner, m))
                };
                return masked with { Group = content };
            default:
                var tilt = item.Linear?.Tilt;
                // Row-vector convention: the item's own transform applies first, then m.
                return tilt is null
                    ? Placed(item, item.Transform * m)
                    : Tilted(item, tilt, in m);
        }
    }

    /// <summary>Every leaf item's opacity multiplied by the given one; mattes are left as they are.</summary>
    private static DrawItem Faded(DrawItem item, float opacity)
    {
        switch (item)
        {
            case EffectItem e:
                var contained = e.Group with
                {
                    Content = Array.ConvertAll(e.Group.Content, inner => Faded(inner, opacity))
                };
                return e with { Group = contained };
            // Only the content fades. The matte keeps its coverage, so the mask cuts the same
            // shape at any opacity.
            case MaskedItem m:
                var content = m.Group with
                {
                    Content = Array.ConvertAll(m.Group.Content, inner => Faded(inner, opacity))
                };
                return m with { Group = content };
            default:
                // Multiplies into what the item already has: 0.5 faded by 0.4 ends at 0.2.
                return item with { Opacity = item.Opacity * opacity };
        }
    }

    private static DrawItem Placed(DrawItem item, Matrix3x2 t)
    {
        return item with { Dx = t.M31, Dy = t.M32, Linear = LinearPart.Of(t) };
    }

    /// <summary>
    ///     A plane item under the affine: its plane matrix is rebuilt from the item's transform
    ///     and tilt, then the affine is applied to it.
    /// </summary>
    private static DrawItem Tilted(DrawItem item, PlaneTilt tilt, in Matrix3x2 m)
    {
        var pm = new Camera.PlaneMatrix(item.Transform, tilt.W, tilt.Keep).Then(m);
        // The plane matrix's top row supplies the offset, just as M31 and M32 do in Placed.
        return item with { Dx = pm.Top.M31, Dy = pm.Top.M32, Linear = LinearPart.Of(pm) };
    }
}

/// <summary>
///     Evaluates an Orchestrator: gathers its inputs, then moves and fades the gathered
///     items by the orchestrator's settings.
/// </summary>
/// <remarks>
///     The raw gather and the last settings are remembered per node: while the gather
///     reports no change and the settings are the same object, the previous value stands.
/// </remarks>
internal sealed class OrchestratorNodeProcessor(AnimationProject project, GatherNodeProcessor gather)
    : IPortAwareProcessor, INodeProcessor
{
    private readonly ConcurrentDictionary<int, Last> _last = new();

    /// <summary>
    /// The shaping reads nothing from the time in the context. The timing settings are not applied
    /// here.
    /// </summary>
    public bool IsTimeVarying => false;

    public bool Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
    {
        // Without port information the ports and sources go down as empty spans.
        return Process(in context, inputs, default, default, ref value);
    }

    public bool Process(
        in NodeContext context,
        ReadOnlySpan<NodeValue> inputs,
        ReadOnlySpan<int> ports,
        ReadOnlySpan<NodeId> sources,
        ref NodeValue value)
    {
        // One memo per node index. The static factory captures nothing, so no closure is allocated
        // per call.
        var memo = _last.GetOrAdd(context.Node.Index, static _ => new Last());
        // The gather writes into the memo's own Raw slot, not into value. That keeps the unshaped
        // items around for the next call, while value only ever holds the shaped result.
        var moved = gather.Process(in context, inputs, ports, sources, ref memo.Raw);
        var settings = project.OrchestratorOf(context.Node);
        // Reuse needs three things: the gather reports no change, the settings are the very same
        // instance, and a value already exists. Reference equality is deliberate, so a fresh
        // record with equal fields still forces a recompute. The first evaluation always computes
        // because value.Data is still null.
        if (!moved && ReferenceEquals(memo.Settings, settings) && value.Data is not null)
        {
            return false;
        }

        // Recorded before shaping, so the next call compares against the settings this value was
        // built from.
        memo.Settings = settings;
        // Only draw-item arrays are shaped. Any other data, or plain settings, pass the raw gather
        // through unchanged.
        value.Data = memo.Raw.Data is DrawItem[] items && !settings.IsPlain
            ? Shape(items, settings, project.CanvasCenter)
            : memo.Raw.Data;
        return true;
    }

    /// <summary>
    ///     The gathered items moved by the settings' transform about the canvas centre and,
    ///     when faded, wrapped in one fade effect group at the settings' opacity.
    /// </summary>
    private static DrawItem[] Shape(DrawItem[] items, OrchestratorSettings settings, Vector2 center)
    {
        var moved = items;
        if (settings.Moves)
        {
            // Example: center (100,100), Scale 2, no mirror, Angle 0, X 10. The point (110,100)
            // becomes (10,0), then (20,0), then ends at (130,100).
            var m = settings.Transform(center);
            moved = Array.ConvertAll(items, item => OrchestratorLook.Moved(item, m));
        }

        // Opacity at or above one adds no group, and an empty gather is never wrapped in an empty
        // fade group.
        if (settings.Opacity >= 1f || moved.Length == 0)
        {
            return moved;
        }

        // Unlike OrchestratorLook.Faded, the opacity here is carried by one fade group around all
        // the items. It is not multiplied into each leaf.
        var grouped = new EffectGroup(moved, EffectSettings.Default(EffectKind.Fade) with
        {
            Opacity = settings.Opacity
        }, null);
        return [new EffectItem(grouped)];
    }

    bool IPortAwareProcessor.Process(
        in NodeContext context,
        ReadOnlySpan<NodeValue> inputs,
        ReadOnlySpan<int> ports,
        ReadOnlySpan<NodeId> sources,
        ref NodeValue value)
        => Process(in context, inputs, ports, sources, ref value);

    bool INodeProcessor.Process(in NodeContext context, ReadOnlySpan<NodeValue> inputs, ref NodeValue value)
        => Process(in context, inputs, ref value);

    /// <summary>
    /// A class rather than a struct, so the dictionary entry itself is updated when Raw is passed
    /// by ref and when Settings is assigned.
    /// </summary>
    private sealed class Last
    {
        public NodeValue Raw;
        public OrchestratorSettings? Settings;
    }
}

/// <summary>
///     What is given to a lot of items: one orchestrator mirroring, moving, turning,
///     scaling, fading or starting them together.
/// </summary>
public sealed record OrchestratorSettings(
    float Opacity = 1f,
    bool Mirror = false,
    float X = 0f,
    float Y = 0f,
    float Angle = 0f,
    float Scale = 1f,
    bool AutoAttach = false,
    int Start = 0,
    int Cascade = 0,
    float Speed = 1f,
    int Loop = 0,
    CascadeOrder Order = CascadeOrder.Stack,
    int Seed = 0,
    bool HideBeforeStart = false)
{

    /// <summary>The change with nothing to say: full, unmoved, unturned, unscaled, at once and forever.</summary>
    public static OrchestratorSettings Plain { get; } = new();

    /// <summary>The opacity the gathered items are faded to; one is unfaded.</summary>
    public float Opacity
    {
        get;
        init;
    } = Opacity;

    /// <summary>Mirrored horizontally about the stage's centre, together with the scale and before the turn.</summary>
    public bool Mirror { get; init; } = Mirror;

    /// <summary>The whole stage dragged this far rightwards (negative leftwards), after the mirror and the turn.</summary>
    public float X { get; init; } = X;

    /// <summary>The whole stage dragged this far downwards (negative upwards).</summary>
    public float Y { get; init; } = Y;

    /// <summary>The whole stage turned by this many degrees about its centre; positive reads clockwise on screen.</summary>
    public float Angle { get; init; } = Angle;

    /// <summary>The whole stage grown or shrunk about its centre; one is unchanged.</summary>
    public float Scale { get; init; } = Scale;

    public bool AutoAttach { get; init; } = AutoAttach;

    /// <summary>True when the settings neither move nor fade anything.</summary>
    public bool IsPlain => Opacity >= 1f && !Mirror
                           && X == 0f && Y == 0f && Angle == 0f && Scale == 1f;

    /// <summary>True when placing through this orchestrator moves anything off the gather's place.</summary>
    public bool Moves => Mirror || X != 0f || Y != 0f || Angle != 0f || Scale != 1f;

    /// <summary>Where the walk starts, as frames from time zero; zero is at once.</summary>
    public int Start { get; init; } = Start;

    /// <summary>The stagger between consecutive items, in frames; zero starts them together.</summary>
    public int Cascade { get; init; } = Cascade;

    /// <summary>The rate of time through the walk; one is real time.</summary>
    public float Speed { get; init; } = Speed;

    /// <summary>How many times the cascade replays; zero forever.</summary>
    public int Loop { get; init; } = Loop;

    /// <summary>How the items come to bear within one pass.</summary>
    public CascadeOrder Order { get; init; } = Order;

    /// <summary>The seed of the random orders.</summary>
    public int Seed { get; init; } = Seed;

    public bool HideBeforeStart { get; init; } = HideBeforeStart;

    /// <summary>True when any timing setting differs from its default.</summary>
    public bool HasTime => Start != 0 || Cascade != 0 || Speed != 1f || Loop != 0;

    /// <summary>This record with every field inside its range.</summary>
    public OrchestratorSettings Normalized() => this with
    {
        Opacity = Finite(Opacity, 0f, 1f, 1f),
        X = Finite(X, -100_000f, 100_000f, 0f),
        Y = Finite(Y, -100_000f, 100_000f, 0f),
        Angle = Finite(Angle, -36_000f, 36_000f, 0f),
        Scale = Finite(Scale, .01f, 100f, 1f),
        Start = Math.Clamp(Start, 0, 100_000),
        Cascade = Math.Clamp(Cascade, 0, 10_000),
        Speed = Finite(Speed, MinSpeed, MaxSpeed, 1f),
        Loop = Math.Clamp(Loop, 0, 100_000),
        Order = Enum.IsDefined(Order) ? Order : CascadeOrder.Stack
    };

    /// <summary>The smallest and largest of <see cref="Speed" />.</summary>
    public const float MinSpeed = .1f;

    public const float MaxSpeed = 4f;

    /// <summary>
    ///     The whole stage about its centre: mirrored and scaled, then turned, then moved
    ///     by <see cref="X" /> and <see cref="Y" />.
    /// </summary>
    public Matrix3x2 Transform(Vector2 center) =>
        Matrix3x2.CreateTranslation(-center)
        * Matrix3x2.CreateScale(Mirror ? -Scale : Scale, Scale)
        * Matrix3x2.CreateRotation(Angle * MathF.PI / 180f)
        * Matrix3x2.CreateTranslation(center + new Vector2(X, Y));

    /// <summary>The time stage of the item at this position in the cascade.</summary>
    public TimeStage StageFor(int turn) => new(
        Start + (float)turn * Cascade, Speed, Loop);

    /// <summary>The value clamped to its range, or the fallback when it is not finite.</summary>
    private static float Finite(float value, float min, float max, float fallback)
        => !float.IsFinite(value) ? fallback : Math.Clamp(value, min, max);
}
