namespace AppAnimation2d.Core.Nodes;

/// <summary>
/// Everything a node's evaluation is entitled to know besides its own sockets:
/// the node it is evaluating and the moment. The frame, the tick, and both
/// seconds clocks travel together because they do not overlap - the frame
/// indexes a clip, the tick drives an animated parameter, the timer clock is
/// what an external reads, and the scene clock is what the scene's music hears
/// at its own tempo. They are sampled once per update, not per node, so a frame
/// cannot straddle two values.
///
/// <para>
/// Neither seconds clock is deterministic, so neither may reach a value that is
/// rendered: a clock input is resolved once, by the caller, before the graph
/// weighs where the value is needed and where it cannot be.
/// </para>
///
/// <para>
/// Stays in the tool rather than moving here: <see cref="Kind" /> is the
/// tool's own enum, and nothing shared needs a node's frame context.
/// What is here already is the contract that keeps the tool's per-node results
/// off the critical path - each node writes its output before it reads any
/// neighbour's - so the seam is the same whichever side of the move holds it.
/// </para>
/// </summary>
public readonly record struct NodeContext(NodeId Node, NodeKind Kind, int Frame, int Key, float Time = 0f,
    float SceneTime = 0f);
